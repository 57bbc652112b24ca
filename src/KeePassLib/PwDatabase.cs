// Reads a KDBX 2.x/3.x database: header, key derivation, decryption and the XML tree.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using KeePassLib.Cryptography;
using KeePassLib.Interfaces;
using WinKeeLib.Keys;

namespace KeePassLib
{
    /// <summary>
    /// Open runs the full read in order: header, master key, AES-CBC decryption, start-bytes check,
    /// hashed blocks, optional gzip, XML, unprotecting values, and finally the group tree.
    /// ReadHeader stops after the header, so it needs no key.
    /// </summary>
    public class PwDatabase
    {
        private const uint Signature1 = 0x9AA2D903;
        private const uint Signature2 = 0xB54BFB67;
        /// <summary>
        /// A file whose first signature matches but whose second word is this value is a 1.x file,
        /// which gets its own exception.
        /// </summary>
        private const uint OldSignature2 = 0xB54BFB65;
        private static readonly byte[] AesCipherId = Convert.FromHexString("31C1F2E6BF714350BE5805216AFC5AFF");
        /// <summary>
        /// The inner keystream always uses this fixed nonce; only its key comes from the file.
        /// </summary>
        private static readonly byte[] InnerStreamIv = { 0xE8, 0x30, 0x09, 0x4B, 0x97, 0x20, 0x5D, 0x2A };

        // Header field IDs.
        private const int CipherId = 2, CompressionFlags = 3, MasterSeed = 4, TransformSeed = 5,
            TransformRounds = 6, EncryptionIv = 7, ProtectedStreamKey = 8, StreamStartBytes = 9,
            InnerRandomStreamId = 10;

        public PwGroup RootGroup { get; private set; }

        public bool RecycleBinEnabled { get; private set; }

        public PwUuid RecycleBinUuid { get; private set; }

        public ulong KeyEncryptionRounds { get; private set; }

        /// <summary>Reads only the outer header and sets KeyEncryptionRounds.</summary>
        public void ReadHeader(Stream stream)
        {
            ReadHeaderFields(stream);
        }

        public void Open(Stream stream, CompositeKey key, IStatusLogger logger, CancellationToken token)
        {
            Dictionary<int, byte[]> header = ReadHeaderFields(stream);
            // The cipher field must equal the AES identifier byte for byte; any other cipher is
            // refused.
            if (!Field(header, CipherId).AsSpan().SequenceEqual(AesCipherId))
            {
                throw new FormatException("The cipher is not supported.");
            }
            // Only stream ID 2 is accepted, because protected values below are always decoded with
            // Salsa20.
            if (BitConverter.ToUInt32(Field(header, InnerRandomStreamId), 0) != 2)
            {
                throw new FormatException("The inner random stream is not supported.");
            }

            // This is the slow step, running KeyEncryptionRounds encryption passes. It checks the
            // token, so a cancelled open throws OperationCanceledException here.
            byte[] transformed = key.GenerateKey32(Field(header, TransformSeed), KeyEncryptionRounds, token);
            byte[] masterSeed = Field(header, MasterSeed);
            byte[] masterKey = new byte[masterSeed.Length + 32];
            masterSeed.CopyTo(masterKey, 0);
            transformed.CopyTo(masterKey, masterSeed.Length);
            // The master key is SHA-256 of the master seed followed by the transformed key; a
            // 32-byte seed makes a 64-byte input.
            masterKey = SHA256.HashData(masterKey);

            MemoryStream encrypted = new MemoryStream();
            // Everything after the header's end marker is ciphertext.
            stream.CopyTo(encrypted);
            byte[] plain;
            using (Aes aes = Aes.Create())
            {
                aes.Key = masterKey;
                try
                {
                    plain = aes.DecryptCbc(encrypted.ToArray(), Field(header, EncryptionIv), PaddingMode.PKCS7);
                }
                catch (CryptographicException)
                {
                    // A wrong key mostly produces invalid padding, so a padding failure is
                    // reported as a wrong key.
                    throw new InvalidCompositeKeyException();
                }
            }
            // When a wrong key happens to yield valid padding, the decrypted start bytes must
            // still equal the header's copy, which catches it.
            if (plain.Length < 32 || !plain.AsSpan(0, 32).SequenceEqual(Field(header, StreamStartBytes)))
            {
                throw new InvalidCompositeKeyException();
            }

            Stream xml = new MemoryStream(ReadHashedBlocks(plain, 32));
            // Only flag value 1 turns on gzip; any other value is read as uncompressed.
            if (BitConverter.ToUInt32(Field(header, CompressionFlags), 0) == 1)
            {
                xml = new GZipStream(xml, CompressionMode.Decompress);
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(xml);
            // Values are unprotected before the tree is read, so entries receive plain text. The
            // keystream key is SHA-256 of the header's protected stream key.
            Unprotect(doc, new Salsa20(SHA256.HashData(Field(header, ProtectedStreamKey)), InnerStreamIv));

            XmlElement meta = doc.DocumentElement["Meta"];
            RecycleBinEnabled = IsTrue(meta["RecycleBinEnabled"]);
            RecycleBinUuid = ReadUuid(meta["RecycleBinUUID"]);
            RootGroup = ReadGroup(doc.DocumentElement["Root"]["Group"], null);
        }

        private Dictionary<int, byte[]> ReadHeaderFields(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            // A file shorter than 12 bytes gets zero signatures, so it fails as an invalid
            // signature rather than with an index error.
            byte[] start = reader.ReadBytes(12);
            uint sig1 = start.Length == 12 ? BitConverter.ToUInt32(start, 0) : 0;
            uint sig2 = start.Length == 12 ? BitConverter.ToUInt32(start, 4) : 0;
            if (sig1 == Signature1 && sig2 == OldSignature2)
            {
                throw new Serialization.OldFormatException();
            }
            if (sig1 != Signature1 || sig2 != Signature2)
            {
                throw new FormatException("The file signature is invalid.");
            }
            // The top 16 bits are compared: 0x00030001 gives 3 and is read, while 0x00040000 gives
            // 4 and is refused.
            if (BitConverter.ToUInt32(start, 8) >> 16 > 3)
            {
                throw new FormatException("The file version is not supported.");
            }

            Dictionary<int, byte[]> fields = new Dictionary<int, byte[]>();
            while (true)
            {
                int id = reader.ReadByte();
                // Each field is an ID byte, a 2-byte length and that many bytes; a repeated ID
                // keeps the last data.
                byte[] data = reader.ReadBytes(reader.ReadUInt16());
                // ID 0 ends the header. Its data has already been read, so the stream now stands
                // at the ciphertext.
                if (id == 0)
                {
                    break;
                }
                fields[id] = data;
            }
            // Reading the rounds here is what makes ReadHeader enough to learn them; a header
            // without that field throws.
            KeyEncryptionRounds = BitConverter.ToUInt64(Field(fields, TransformRounds), 0);
            return fields;
        }

        private static byte[] Field(Dictionary<int, byte[]> fields, int id)
        {
            byte[] data;
            if (!fields.TryGetValue(id, out data))
            {
                throw new FormatException("The file header is incomplete.");
            }
            return data;
        }

        // Blocks of: index (4 bytes), SHA-256 of the data (32), data size (4), data; size 0 ends.
        private static byte[] ReadHashedBlocks(byte[] plain, int pos)
        {
            MemoryStream content = new MemoryStream();
            while (true)
            {
                // The size follows the 4-byte index and 32-byte hash. For the first block, at 32,
                // the hash is at 36, the size at 68 and the data from 72.
                int size = BitConverter.ToInt32(plain, pos + 36);
                if (size == 0)
                {
                    return content.ToArray();
                }
                // Every block's data must hash to the stored value, or the file is reported
                // corrupted.
                if (!SHA256.HashData(plain.AsSpan(pos + 40, size)).AsSpan().SequenceEqual(plain.AsSpan(pos + 4, 32)))
                {
                    throw new InvalidDataException("The file is corrupted.");
                }
                content.Write(plain, pos + 40, size);
                pos += 40 + size;
            }
        }

        // The keystream runs over all protected values in document order, history included.
        private static void Unprotect(XmlDocument doc, Salsa20 stream)
        {
            // Each value uses exactly its decoded length of keystream: a 5-byte value followed by
            // a 3-byte one takes bytes 0-4 and 5-7. Skipping one value would misdecode every later
            // one.
            foreach (XmlElement element in doc.SelectNodes("//*[@Protected='True']"))
            {
                byte[] data = Convert.FromBase64String(element.InnerText);
                stream.Xor(data);
                element.InnerText = Encoding.UTF8.GetString(data);
            }
        }

        private static PwGroup ReadGroup(XmlElement element, PwGroup parent)
        {
            PwGroup group = new PwGroup { Name = Text(element["Name"]), Uuid = ReadUuid(element["UUID"]), ParentGroup = parent };
            // Children are walked in file order, so groups and entries keep their order; other
            // elements are skipped.
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child.Name == "Group")
                {
                    group.Groups.Add(ReadGroup((XmlElement)child, group));
                }
                else if (child.Name == "Entry")
                {
                    group.Entries.Add(ReadEntry((XmlElement)child, group));
                }
            }
            return group;
        }

        private static PwEntry ReadEntry(XmlElement element, PwGroup parent)
        {
            XmlElement times = element["Times"];
            PwEntry entry = new PwEntry
            {
                ParentGroup = parent,
                ForegroundColor = Text(element["ForegroundColor"]),
                Expires = IsTrue(times["Expires"]),
                ExpiryTime = ReadTime(times["ExpiryTime"]),
                LastModificationTime = ReadTime(times["LastModificationTime"])
            };
            // Only direct String children are read, so history entries nested deeper are not
            // built, though their values were unprotected above.
            foreach (XmlNode field in element.ChildNodes)
            {
                if (field.Name == "String")
                {
                    // A repeated key keeps the last value.
                    entry.Strings.Set(Text(field["Key"]), new ProtectedString(Text(field["Value"])));
                }
            }
            return entry;
        }

        private static string Text(XmlElement element)
        {
            return element == null ? string.Empty : element.InnerText;
        }

        private static bool IsTrue(XmlElement element)
        {
            // Matches True in any letter case; anything else, or a missing element, is false.
            return string.Equals(Text(element), "True", StringComparison.OrdinalIgnoreCase);
        }

        private static PwUuid ReadUuid(XmlElement uuid)
        {
            // A missing UUID element yields a zero-filled 16-byte id rather than null.
            return new PwUuid(uuid == null ? new byte[16] : Convert.FromBase64String(uuid.InnerText));
        }

        private static DateTime ReadTime(XmlElement element)
        {
            string text = Text(element);
            // A missing or empty time becomes DateTime.MinValue; otherwise it is parsed and
            // returned as UTC.
            return text.Length == 0 ? DateTime.MinValue : XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Utc);
        }
    }
}
