// Key file part of the composite key.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace KeePassLib.Keys
{
    public class KcpKeyFile : IUserKey
    {
        /// <summary>
        /// Reads the stream from its current position to the end into memory.
        /// </summary>
        public KcpKeyFile(Stream stream)
        {
            MemoryStream ms = new MemoryStream();
            stream.CopyTo(ms);
            KeyData = Load(ms.ToArray());
        }

        public byte[] KeyData { get; private set; }

        // XML key file, 32 raw bytes, 64 hex characters, or else the hash of the whole file.
        private static byte[] Load(byte[] data)
        {
            // Data that is not XML throws XmlException and falls through to the raw formats, as
            // does XML without a Data element.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(new MemoryStream(data));
                XmlNode node = doc.SelectSingleNode("/KeyFile/Key/Data");
                if (node != null)
                {
                    // The Data text is base64 and is returned decoded, whatever its length.
                    return Convert.FromBase64String(node.InnerText);
                }
            }
            catch (XmlException)
            {
            }

            if (data.Length == 32)
            {
                return data;
            }

            string text = Encoding.ASCII.GetString(data);
            // Exactly 64 hex characters decode to 32 key bytes.
            if (data.Length == 64 && text.All(Uri.IsHexDigit))
            {
                return Convert.FromHexString(text);
            }

            // Any other content is hashed to 32 bytes.
            return SHA256.HashData(data);
        }
    }
}
