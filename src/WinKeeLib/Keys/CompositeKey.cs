// The user's keys combined, and the AES key transformation of the KDBX 3.x format.
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using KeePassLib.Keys;

namespace WinKeeLib.Keys
{
    public class CompositeKey
    {
        private readonly List<IUserKey> keys = new List<IUserKey>();

        public void AddUserKey(IUserKey key)
        {
            keys.Add(key);
        }

        /// <summary>
        /// SHA-256 of the transformed composite key (the SHA-256 of all user keys' data).
        /// </summary>
        public byte[] GenerateKey32(byte[] transformSeed, ulong rounds, CancellationToken token)
        {
            MemoryStream all = new MemoryStream();
            foreach (IUserKey key in keys)
            {
                all.Write(key.KeyData, 0, key.KeyData.Length);
            }
            byte[] raw = SHA256.HashData(all.ToArray());
            return SHA256.HashData(TransformKeyManaged(raw, transformSeed, rounds, token));
        }

        /// <summary>
        /// Encrypts both 16-byte halves of key32 with AES-256-ECB, seed32 as the key, rounds
        /// times. Throws OperationCanceledException when the token is cancelled.
        /// </summary>
        public static byte[] TransformKeyManaged(byte[] key32, byte[] seed32, ulong rounds, CancellationToken token)
        {
            byte[] data = (byte[])key32.Clone();
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = seed32;
                using (ICryptoTransform transform = aes.CreateEncryptor())
                {
                    for (ulong i = 0; i < rounds; i++)
                    {
                        if ((i & 0xFFF) == 0)
                        {
                            token.ThrowIfCancellationRequested();
                        }
                        transform.TransformBlock(data, 0, 32, data, 0);
                    }
                }
            }
            return data;
        }
    }
}
