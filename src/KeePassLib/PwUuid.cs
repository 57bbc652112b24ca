// 16-byte identifier of a group or entry, compared by value.
using System;

namespace KeePassLib
{
    public sealed class PwUuid
    {
        private readonly byte[] bytes;

        public PwUuid(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public override bool Equals(object obj)
        {
            PwUuid other = obj as PwUuid;
            // Two ids are equal when they hold the same bytes in the same order, even if they are
            // different arrays.
            return other != null && bytes.AsSpan().SequenceEqual(other.bytes);
        }

        public override int GetHashCode()
        {
            // Hashes the first 4 bytes, which equal ids always share.
            return BitConverter.ToInt32(bytes, 0);
        }
    }
}
