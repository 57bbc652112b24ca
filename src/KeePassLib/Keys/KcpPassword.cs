// Password part of the composite key: SHA-256 of the UTF-8 password.
using System.Security.Cryptography;
using System.Text;

namespace KeePassLib.Keys
{
    public class KcpPassword : IUserKey
    {
        public KcpPassword(string password)
        {
            KeyData = SHA256.HashData(Encoding.UTF8.GetBytes(password));
        }

        public byte[] KeyData { get; private set; }
    }
}
