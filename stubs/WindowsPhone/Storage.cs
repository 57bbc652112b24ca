// Stand-in for the Windows Phone 8.1 SDK: Windows.Storage's app data, files and folders, kept on
// this machine's disk in the phone's app data folder (WindowsPhone.Shell.AppData).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.Streams;
using WindowsPhone;

namespace Windows.Storage
{
    public enum FileAccessMode
    {
        Read = 0,
    }

    public enum CreationCollisionOption
    {
        ReplaceExisting = 1,
    }

    public interface IStorageItem
    {
        string Name { get; }

        string Path { get; }
    }

    public interface IStorageFile : IStorageItem
    {
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path)
        {
            Path = global::System.IO.Path.GetFullPath(path);
        }

        public string Name
        {
            get { return global::System.IO.Path.GetFileName(Path); }
        }

        public string Path { get; private set; }

        /// <summary>Reads the whole file at open; the stream keeps those bytes.</summary>
        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            // accessMode is ignored, and the whole file is read into memory at this call, where
            // the Windows API opens a stream on the file itself.
            return AsyncInfo.From(Task.FromResult<IRandomAccessStream>(new ByteStream(File.ReadAllBytes(Path), 0)));
        }
    }

    public sealed class StorageFolder
    {
        private readonly string path;

        internal StorageFolder(string path)
        {
            this.path = path;
            Directory.CreateDirectory(path);
        }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            var file = Path.Combine(path, desiredName);
            // The collision option is ignored: an existing file is always emptied, which matches
            // ReplaceExisting, and the work is done before the operation is returned.
            File.WriteAllBytes(file, new byte[0]);
            return AsyncInfo.From(Task.FromResult(new StorageFile(file)));
        }

        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            var file = Path.Combine(path, name);
            if (!File.Exists(file))
            {
                return AsyncInfo.From(Task.FromException<StorageFile>(new FileNotFoundException("The system cannot find the file specified.", file)));
            }
            return AsyncInfo.From(Task.FromResult(new StorageFile(file)));
        }
    }

    public static class FileIO
    {
        public static IAsyncAction WriteBytesAsync(IStorageFile file, byte[] buffer)
        {
            File.WriteAllBytes(file.Path, buffer);
            return AsyncInfo.From(Task.CompletedTask);
        }
    }

    public sealed class ApplicationData
    {
        private ApplicationData(string folder)
        {
            LocalSettings = new ApplicationDataContainer(new ApplicationDataContainerSettings(Path.Combine(folder, "settings.json")));
            LocalFolder = new StorageFolder(Path.Combine(folder, "LocalState"));
            TemporaryFolder = new StorageFolder(Path.Combine(folder, "TempState"));
        }

        /// <summary>The app data in the phone's app data folder.</summary>
        public static ApplicationData Current { get; } = new ApplicationData(Shell.AppData);

        public ApplicationDataContainer LocalSettings { get; private set; }

        public StorageFolder LocalFolder { get; private set; }

        public StorageFolder TemporaryFolder { get; private set; }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(IPropertySet values)
        {
            Values = values;
        }

        public IPropertySet Values { get; private set; }
    }

    /// <summary>
    /// Settings kept in a JSON file, written on every change. A missing key reads as null, as on
    /// the phone. Only bool and string values are kept, so that each comes back with its type.
    /// </summary>
    internal sealed class ApplicationDataContainerSettings : IPropertySet
    {
        private readonly string file;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public ApplicationDataContainerSettings(string file)
        {
            this.file = file;
            if (File.Exists(file))
            {
                foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)))
                {
                    values[pair.Key] = pair.Value.ValueKind == JsonValueKind.String ? pair.Value.GetString() : (object)pair.Value.GetBoolean();
                }
            }
        }

        public object this[string key]
        {
            get
            {
                object value;
                return values.TryGetValue(key, out value) ? value : null;
            }
            set
            {
                if (!(value is bool || value is string))
                {
                    throw new ArgumentException("Only bool and string settings are kept.", "value");
                }
                values[key] = value;
                Save();
            }
        }

        public ICollection<string> Keys => values.Keys;
        public ICollection<object> Values => values.Values;
        public int Count => values.Count;
        public bool IsReadOnly => false;

        public void Add(string key, object value)
        {
            if (values.ContainsKey(key))
            {
                throw new ArgumentException("An item with the same key has already been added.", "key");
            }
            this[key] = value;
        }

        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
        public bool ContainsKey(string key) => values.ContainsKey(key);
        public bool Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)values).Contains(item);
        public bool TryGetValue(string key, out object value) => values.TryGetValue(key, out value);
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)values).CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => values.GetEnumerator();

        public bool Remove(string key)
        {
            var removed = values.Remove(key);
            Save();
            return removed;
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            return Contains(item) && Remove(item.Key);
        }

        public void Clear()
        {
            values.Clear();
            Save();
        }

        private void Save()
        {
            File.WriteAllText(file, JsonSerializer.Serialize(values));
        }
    }
}

namespace Windows.Storage.Search
{
    /// <summary>Holds the namespace that App imports; nothing in it is called.</summary>
    internal static class Placeholder
    {
    }
}

namespace Windows.Storage.Pickers
{
    /// <summary>The phone shows the picker (Shell.Picker) and answers it by activating the app.</summary>
    public sealed class FileOpenPicker
    {
        public FileOpenPicker()
        {
            FileTypeFilter = new List<string>();
            ContinuationData = new ValueSet();
        }

        public IList<string> FileTypeFilter { get; private set; }

        public ValueSet ContinuationData { get; private set; }

        public void PickSingleFileAndContinue()
        {
            // FileTypeFilter is never read, so the pick command accepts a file of any type, where
            // the phone's picker offers only the listed ones.
            Shell.Picker = this;
        }
    }
}

namespace Windows.Storage.AccessCache
{
    public struct AccessListEntry
    {
        public string Token;
        public string Metadata;
    }

    public static class StorageApplicationPermissions
    {
        public static StorageItemMostRecentlyUsedList MostRecentlyUsedList { get; } = new StorageItemMostRecentlyUsedList();
    }

    /// <summary>
    /// The recently used files, most recent first, kept in a JSON file in the phone's app data
    /// folder: read and written on every call.
    /// </summary>
    public sealed class StorageItemMostRecentlyUsedList
    {
        private const int MaximumItemsAllowed = 25;

        internal StorageItemMostRecentlyUsedList()
        {
        }

        public IReadOnlyList<AccessListEntry> Entries
        {
            get { return Load().Select(e => new AccessListEntry { Token = e.Token, Metadata = e.Metadata }).ToList(); }
        }

        /// <summary>Puts the file first; a file already listed keeps its token.</summary>
        public string Add(IStorageItem file, string metadata)
        {
            var items = Load();
            var old = items.FirstOrDefault(e => e.Path == file.Path);
            var token = old != null ? old.Token : Guid.NewGuid().ToString("N").ToUpperInvariant();
            items.Remove(old);
            items.Insert(0, new Item { Token = token, Metadata = metadata, Path = file.Path });
            Save(items.Take(MaximumItemsAllowed).ToList());
            return token;
        }

        public IAsyncOperation<StorageFile> GetFileAsync(string token)
        {
            var item = Load().FirstOrDefault(e => e.Token == token);
            if (item == null)
            {
                return AsyncInfo.From(Task.FromException<StorageFile>(new ArgumentException("The token is not in the list.", "token")));
            }
            if (!File.Exists(item.Path))
            {
                return AsyncInfo.From(Task.FromException<StorageFile>(new FileNotFoundException("The system cannot find the file specified.", item.Path)));
            }
            return AsyncInfo.From(Task.FromResult(new StorageFile(item.Path)));
        }

        public void Clear()
        {
            Save(new List<Item>());
        }

        private static string FilePath
        {
            get { return Path.Combine(Shell.AppData, "mru.json"); }
        }

        private static List<Item> Load()
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(FilePath)) : new List<Item>();
        }

        private static void Save(List<Item> items)
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(items));
        }

        private sealed class Item
        {
            public string Token { get; set; }
            public string Metadata { get; set; }
            public string Path { get; set; }
        }
    }
}
