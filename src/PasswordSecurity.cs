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
            // PBKDF2-SHA256, 10000 iterations, 32 bytes, returned as Base64 (44 characters). The
            // salt is a fixed string, so equal PINs always give equal hashes.
            KeyDerivationAlgorithmProvider objAlgProv = KeyDerivationAlgorithmProvider.OpenAlgorithm(KeyDerivationAlgorithmNames.Pbkdf2Sha256);

            // Encode salt string and contruct KeyDerivationParameters object using salt, iteration count and hashed password.
            IBuffer buffSalt = System.Text.Encoding.UTF8.GetBytes("WinKee@CodePlex").AsBuffer();
            IBuffer buffCred = System.Text.Encoding.UTF8.GetBytes(password).AsBuffer();

            CryptographicKey objKey = objAlgProv.CreateKey(buffCred);

            IBuffer deriveKeyMaterial = CryptographicEngine.DeriveKeyMaterial(objKey, KeyDerivationParameters.BuildForPbkdf2(buffSalt, 10000), 32);

            String generatedHash = Convert.ToBase64String(deriveKeyMaterial.ToArray());

            return generatedHash;
        }

        /// <summary>
        /// Must use exactly the same algorithm, salt, iteration count and length as
        /// ProtectAppPassword or no stored hash will ever match.
        /// </summary>
        public static bool VerifyAppPassword(string password, string targetHash)
        {
            KeyDerivationAlgorithmProvider objAlgProv = KeyDerivationAlgorithmProvider.OpenAlgorithm(KeyDerivationAlgorithmNames.Pbkdf2Sha256);

            // Encode salt string and contruct KeyDerivationParameters object using salt, iteration count and hashed password.
            IBuffer buffSalt = System.Text.Encoding.UTF8.GetBytes("WinKee@CodePlex").AsBuffer();
            IBuffer buffCred = System.Text.Encoding.UTF8.GetBytes(password).AsBuffer();

            CryptographicKey objKey = objAlgProv.CreateKey(buffCred);

            IBuffer deriveKeyMaterial = CryptographicEngine.DeriveKeyMaterial(objKey, KeyDerivationParameters.BuildForPbkdf2(buffSalt, 10000), 32);

            String generatedHash = Convert.ToBase64String(deriveKeyMaterial.ToArray());

            // Plain string equality on the Base64 text; a null targetHash simply returns false.
            return generatedHash == targetHash;
        }
    }
}
