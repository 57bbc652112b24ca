// Rough password strength: length times log2 of the size of the character pool used.
using System;

namespace KeePassLib.Cryptography
{
    public static class QualityEstimation
    {
        public static uint EstimatePasswordBits(char[] password)
        {
            if (password == null || password.Length == 0)
            {
                return 0;
            }

            bool lower = false, upper = false, digit = false, space = false, special = false, other = false;
            foreach (char c in password)
            {
                if (c >= 'a' && c <= 'z') lower = true;
                else if (c >= 'A' && c <= 'Z') upper = true;
                else if (c >= '0' && c <= '9') digit = true;
                else if (c == ' ') space = true;
                else if (c > ' ' && c < 0x7F) special = true;
                else other = true;
            }

            // 32 ASCII punctuation characters; "other" counts as the 96 characters of Latin-1 A0-FF.
            int pool = (lower ? 26 : 0) + (upper ? 26 : 0) + (digit ? 10 : 0) + (space ? 1 : 0) +
                       (special ? 32 : 0) + (other ? 96 : 0);
            return (uint)(password.Length * Math.Log2(pool));
        }
    }
}
