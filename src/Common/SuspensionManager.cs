/*
 * Persists a static dictionary of session state to one XML file in the local folder and rebuilds
 * it on restart. Each frame registered under a name gets its own nested dictionary inside that
 * state, which page helpers fill. SaveAsync first writes every frame's navigation string into that
 * dictionary, then serializes the whole state. RestoreAsync replaces the state from the file and
 * then replays navigation, so frames must be registered before restoring and before asking for
 * their state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml.Controls;

namespace WinKee.Common
{
    /// <summary>
    /// Keeps the session state and the registered frames' navigation in a file in the local
    /// folder, so that a terminated app comes back where it was.
    /// </summary>
    public static class SuspensionManager
    {
        private const string SessionStateFileName = "_sessionState.xml";
        private static readonly Dictionary<Frame, string> Frames = new Dictionary<Frame, string>();

        static SuspensionManager()
        {
            SessionState = new Dictionary<string, object>();
            KnownTypes = new List<Type>();
        }

        public static Dictionary<string, object> SessionState { get; private set; }

        /// <summary>
        /// Types besides strings and dictionaries that the session state may hold.
        /// </summary>
        public static List<Type> KnownTypes { get; private set; }

        public static void RegisterFrame(Frame frame, string sessionStateKey)
        {
            // Registering the same frame again just replaces its name.
            Frames[frame] = sessionStateKey;
        }

        public static Dictionary<string, object> SessionStateForFrame(Frame frame)
        {
            // Asking for a frame that was never registered makes this indexer throw
            // KeyNotFoundException.
            var key = "_frameState_" + Frames[frame];
            if (!SessionState.ContainsKey(key))
            {
                // The new dictionary is stored, so every later caller for this frame shares it.
                SessionState[key] = new Dictionary<string, object>();
            }
            return (Dictionary<string, object>)SessionState[key];
        }

        public static async Task SaveAsync()
        {
            // Reading the navigation state makes the shown page save its own state first.
            foreach (var frame in Frames.Keys)
            {
                SessionStateForFrame(frame)["Navigation"] = frame.GetNavigationState();
            }

            using (var data = new MemoryStream())
            {
                // The state is serialized to memory before the file is touched. A value whose type
                // is neither listed nor built in makes WriteObject throw, and the previous file
                // stays in place.
                new DataContractSerializer(typeof(Dictionary<string, object>), KnownTypes).WriteObject(data, SessionState);
                var file = await ApplicationData.Current.LocalFolder.CreateFileAsync(SessionStateFileName, CreationCollisionOption.ReplaceExisting);
                await FileIO.WriteBytesAsync(file, data.ToArray());
            }
        }

        public static async Task RestoreAsync()
        {
            try
            {
                var file = await ApplicationData.Current.LocalFolder.GetFileAsync(SessionStateFileName);
                using (var stream = await file.OpenAsync(FileAccessMode.Read))
                {
                    var serializer = new DataContractSerializer(typeof(Dictionary<string, object>), KnownTypes);
                    // The loaded dictionary replaces SessionState as a whole, so frame
                    // dictionaries fetched earlier are no longer part of it.
                    SessionState = (Dictionary<string, object>)serializer.ReadObject(stream.GetInputStreamAt(0).AsStreamForRead());
                }

                foreach (var frame in Frames.Keys.ToList())
                {
                    object navigation;
                    if (SessionStateForFrame(frame).TryGetValue("Navigation", out navigation))
                    {
                        // Frames with no saved navigation string keep their current content.
                        frame.SetNavigationState((string)navigation);
                    }
                }
            }
            catch (Exception e)
            {
                // A missing file, unreadable XML or wrong types all surface as this one exception,
                // with the cause as InnerException.
                throw new SuspensionManagerException(e);
            }
        }
    }

    public class SuspensionManagerException : Exception
    {
        public SuspensionManagerException(Exception e)
            : base("SuspensionManager failed", e)
        {
        }
    }
}
