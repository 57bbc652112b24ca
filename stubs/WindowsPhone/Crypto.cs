// Stand-in for the Windows Phone 8.1 SDK: Windows.Security.Cryptography's random buffers and
// Windows.Security.Cryptography.Core's key derivation, PBKDF2-SHA256 through
// System.Security.Cryptography.
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static IBuffer GenerateRandom(uint length)
        {
            return RandomNumberGenerator.GetBytes((int)length).AsBuffer();
        }
    }
}

namespace Windows.Security.Cryptography.DataProtection
{
    /// <summary>Holds the namespace that App imports; nothing in it is called.</summary>
    internal static class Placeholder
    {
    }
}

namespace Windows.Security.Cryptography.Core
{
    public static class KeyDerivationAlgorithmNames
    {
        public static string Pbkdf2Sha256
        {
            get { return "PBKDF2_SHA256"; }
        }
    }

    public sealed class KeyDerivationAlgorithmProvider
    {
        private KeyDerivationAlgorithmProvider()
        {
        }

        public static KeyDerivationAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            // Rejects every name but PBKDF2_SHA256 here; the platform also opens other PBKDF2
            // hashes and the SP800 derivation algorithms.
            if (algorithm != KeyDerivationAlgorithmNames.Pbkdf2Sha256)
            {
                throw new ArgumentException("Only " + KeyDerivationAlgorithmNames.Pbkdf2Sha256 + " is available.", "algorithm");
            }
            return new KeyDerivationAlgorithmProvider();
        }

        public CryptographicKey CreateKey(IBuffer keyMaterial)
        {
            return new CryptographicKey(keyMaterial.ToArray());
        }
    }

    public sealed class CryptographicKey
    {
        internal CryptographicKey(byte[] secret)
        {
            Secret = secret;
        }

        internal byte[] Secret { get; private set; }
    }

    public sealed class KeyDerivationParameters
    {
        private KeyDerivationParameters(byte[] salt, uint iterationCount)
        {
            Salt = salt;
            IterationCount = iterationCount;
        }

        internal byte[] Salt { get; private set; }

        internal uint IterationCount { get; private set; }

        public static KeyDerivationParameters BuildForPbkdf2(IBuffer pbkdf2Salt, uint iterationCount)
        {
            return new KeyDerivationParameters(pbkdf2Salt.ToArray(), iterationCount);
        }
    }

    public static class CryptographicEngine
    {
        public static IBuffer DeriveKeyMaterial(CryptographicKey key, KeyDerivationParameters parameters, uint desiredKeySize)
        {
            return Rfc2898DeriveBytes.Pbkdf2(key.Secret, parameters.Salt, (int)parameters.IterationCount, HashAlgorithmName.SHA256, (int)desiredKeySize).AsBuffer();
        }
    }
}
