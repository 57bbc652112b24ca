/*
 * Wraps one KeePass group as a serializable record holding its name and its direct entries,
 * converted to PasswordEntry and ordered by title. Groups starts as an empty list; subgroups are
 * not read from the source group.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using KeePassLib;

namespace WinKee.Models
{
    [DataContract]
    public class PasswordGroup 
    {
        public PasswordGroup(PwGroup group)
        {
            this.GroupName = group.Name;

            this.Entries = group.Entries.Select(e => new PasswordEntry(e)).OrderBy(e => e.Title).ToList();
            this.Groups = new List<PasswordGroup>(); 

            // EntryCount is taken once here and does not follow later changes to Entries.
            this.EntryCount = this.Entries.Count;
        }

        [DataMember]
        public int EntryCount { get; set; }

        [DataMember]
        public string GroupName { get; set; }

        [DataMember]
        public IList<PasswordEntry> Entries
        {
            get;
            set;
        }

        [DataMember]
        public IList<PasswordGroup> Groups
        {
            get;
            set;
        }
    }
}
