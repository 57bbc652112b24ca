// Entry string fields; protected values are already decrypted when the database is read.
using System.Collections.Generic;

namespace KeePassLib
{
    public class ProtectedString
    {
        private readonly string value;

        public ProtectedString(string value)
        {
            this.value = value;
        }

        public string ReadString()
        {
            return value;
        }
    }

    public class ProtectedStringDictionary
    {
        private readonly Dictionary<string, ProtectedString> strings = new Dictionary<string, ProtectedString>();

        public bool Exists(string key)
        {
            return strings.ContainsKey(key);
        }

        /// <summary>The field with this key, or null.</summary>
        public ProtectedString Get(string key)
        {
            ProtectedString value;
            strings.TryGetValue(key, out value);
            return value;
        }

        internal void Set(string key, ProtectedString value)
        {
            strings[key] = value;
        }
    }
}
