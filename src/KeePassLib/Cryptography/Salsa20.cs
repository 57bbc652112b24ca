// Salsa20/20 keystream with a 32-byte key and an 8-byte nonce, used for the protected values.
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace KeePassLib.Cryptography
{
    /// <summary>
    /// Keeps the 16-word input state and one 64-byte output block. The read position survives
    /// between Xor calls, so successive calls consume one continuous keystream.
    /// </summary>
    internal sealed class Salsa20
    {
        private readonly uint[] state = new uint[16];
        private readonly uint[] x = new uint[16];
        private readonly byte[] block = new byte[64];
        /// <summary>
        /// Starting at 64 marks the block as used up, so the first Xor computes block 0.
        /// </summary>
        private int used = 64;

        public Salsa20(byte[] key32, byte[] iv8)
        {
            // Fixed words sit at positions 0, 5, 10 and 15. The key fills words 1-4 and 11-14, the
            // nonce fills 6-7, and words 8-9 hold the block counter, which starts at zero.
            state[0] = 0x61707865;
            state[5] = 0x3320646E;
            state[10] = 0x79622D32;
            state[15] = 0x6B206574;
            for (int i = 0; i < 4; i++)
            {
                state[1 + i] = BinaryPrimitives.ReadUInt32LittleEndian(key32.AsSpan(4 * i));
                state[11 + i] = BinaryPrimitives.ReadUInt32LittleEndian(key32.AsSpan(16 + 4 * i));
            }
            state[6] = BinaryPrimitives.ReadUInt32LittleEndian(iv8.AsSpan(0));
            state[7] = BinaryPrimitives.ReadUInt32LittleEndian(iv8.AsSpan(4));
        }

        /// <summary>XORs the next data.Length keystream bytes into data.</summary>
        public void Xor(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (used == 64)
                {
                    NextBlock();
                }
                // For example, Xor on 70 bytes takes all 64 bytes of block 0 and 6 bytes of block
                // 1; the next call begins at byte 6 of block 1.
                data[i] ^= block[used++];
            }
        }

        private void NextBlock()
        {
            state.CopyTo(x, 0);
            // Each pass runs a column round and then a row round, so 10 passes give the 20 rounds.
            for (int i = 0; i < 10; i++)
            {
                Quarter(0, 4, 8, 12);
                Quarter(5, 9, 13, 1);
                Quarter(10, 14, 2, 6);
                Quarter(15, 3, 7, 11);
                Quarter(0, 1, 2, 3);
                Quarter(5, 6, 7, 4);
                Quarter(10, 11, 8, 9);
                Quarter(15, 12, 13, 14);
            }
            for (int i = 0; i < 16; i++)
            {
                // The output adds the original state to the mixed words and stores each sum
                // little-endian.
                BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(4 * i), x[i] + state[i]);
            }
            // Words 8 and 9 form a 64-bit counter: when word 8 wraps from 0xFFFFFFFF to 0, the
            // carry goes into word 9.
            if (++state[8] == 0)
            {
                state[9]++;
            }
            used = 0;
        }

        private void Quarter(int a, int b, int c, int d)
        {
            x[b] ^= BitOperations.RotateLeft(x[a] + x[d], 7);
            x[c] ^= BitOperations.RotateLeft(x[b] + x[a], 9);
            x[d] ^= BitOperations.RotateLeft(x[c] + x[b], 13);
            x[a] ^= BitOperations.RotateLeft(x[d] + x[c], 18);
        }
    }
}
