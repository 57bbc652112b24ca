// A group of the database tree.
using System.Collections.Generic;

namespace KeePassLib
{
    public class PwGroup
    {
        public string Name { get; internal set; }

        public PwUuid Uuid { get; internal set; }

        /// <summary>The containing group, or null for the root group.</summary>
        public PwGroup ParentGroup { get; internal set; }

        public List<PwGroup> Groups { get; } = new List<PwGroup>();

        public List<PwEntry> Entries { get; } = new List<PwEntry>();
    }
}
