// An entry of a group; its history is not kept.
using System;

namespace KeePassLib
{
    public class PwEntry
    {
        public ProtectedStringDictionary Strings { get; } = new ProtectedStringDictionary();

        public bool Expires { get; internal set; }

        public DateTime ExpiryTime { get; internal set; }

        public DateTime LastModificationTime { get; internal set; }

        /// <summary>"#RRGGBB", or an empty string when the entry has no colour.</summary>
        public string ForegroundColor { get; internal set; } = string.Empty;

        public PwGroup ParentGroup { get; internal set; }
    }
}
