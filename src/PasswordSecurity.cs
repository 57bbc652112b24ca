using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Storage.Streams;

namespace WinKee
{
    static class PasswordSecurity
    {
        public static string ProtectAppPassword(string password)
        {
            // PBKDF2-SHA256, 10000 iterations, 32 bytes, with a random 16-byte salt for each PIN, so
            // equal PINs give different hashes. Returned as the salt and the hash in Base64, joined
            // by ':'.
            KeyDerivationAlgorithmProvider objAlgProv = KeyDerivationAlgorithmProvider.OpenAlgorithm(KeyDerivationAlgorithmNames.Pbkdf2Sha256);

            // Encode salt string and contruct KeyDerivationParameters object using salt, iteration count and hashed password.
            IBuffer buffSalt = CryptographicBuffer.GenerateRandom(16);
            IBuffer buffCred = System.Text.Encoding.UTF8.GetBytes(password).AsBuffer();

            CryptographicKey objKey = objAlgProv.CreateKey(buffCred);

            IBuffer deriveKeyMaterial = CryptographicEngine.DeriveKeyMaterial(objKey, KeyDerivationParameters.BuildForPbkdf2(buffSalt, 10000), 32);

            String generatedHash = Convert.ToBase64String(deriveKeyMaterial.ToArray());

            return Convert.ToBase64String(buffSalt.ToArray()) + ":" + generatedHash;
        }

        /// <summary>
        /// Must use exactly the same algorithm, salt, iteration count and length as
        /// ProtectAppPassword or no stored hash will ever match. The salt is the part before the
        /// ':'; a hash stored without one was made with the fixed salt string.
        /// </summary>
        public static bool VerifyAppPassword(string password, string targetHash)
        {
            KeyDerivationAlgorithmProvider objAlgProv = KeyDerivationAlgorithmProvider.OpenAlgorithm(KeyDerivationAlgorithmNames.Pbkdf2Sha256);

            // Encode salt string and contruct KeyDerivationParameters object using salt, iteration count and hashed password.
            string[] parts = (targetHash ?? string.Empty).Split(':');
            IBuffer buffSalt = parts.Length == 2 ? Convert.FromBase64String(parts[0]).AsBuffer() : System.Text.Encoding.UTF8.GetBytes("WinKee@CodePlex").AsBuffer();
            IBuffer buffCred = System.Text.Encoding.UTF8.GetBytes(password).AsBuffer();

            CryptographicKey objKey = objAlgProv.CreateKey(buffCred);

            IBuffer deriveKeyMaterial = CryptographicEngine.DeriveKeyMaterial(objKey, KeyDerivationParameters.BuildForPbkdf2(buffSalt, 10000), 32);

            String generatedHash = Convert.ToBase64String(deriveKeyMaterial.ToArray());

            // Plain string equality on the Base64 text; a null targetHash simply returns false.
            return generatedHash == parts[parts.Length - 1];
        }
    }
}
