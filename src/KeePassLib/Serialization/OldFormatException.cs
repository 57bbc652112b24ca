// Thrown when the file is a KeePass 1.x database.
using System;

namespace KeePassLib.Serialization
{
    public class OldFormatException : Exception
    {
        public OldFormatException()
            : base("The file is a KeePass 1.x database, which is not supported.")
        {
        }
    }
}
