// Stands in for the Windows CNG key store (CngKey, ECDsaCng, RSACng) that Encryption keeps its
// ECDH and RSA keys in: a named key is a PKCS#8 file under LocalApplicationData/CngKeys, so a key made
// by one process opens in the next; the crypto is .NET's ECDsa and RSA. Only what Encryption calls.
using System.IO;

namespace System.Security.Cryptography
{
    internal enum CngExportPolicies { AllowPlaintextExport }

    internal enum CngKeyUsages { AllUsages }

    internal enum CngKeyCreationOptions { None, OverwriteExistingKey }

    internal sealed class CngProvider
    {
        public static readonly CngProvider MicrosoftSoftwareKeyStorageProvider = new CngProvider();
    }

    internal sealed class CngAlgorithm
    {
        public static readonly CngAlgorithm ECDsaP256 = new CngAlgorithm("ECDSA_P256");
        public static readonly CngAlgorithm Rsa = new CngAlgorithm("RSA");

        public string Algorithm { get; }

        private CngAlgorithm(string algorithm)
        {
            Algorithm = algorithm;
        }
    }

    internal sealed class CngKeyCreationParameters
    {
        public CngProvider Provider { get; set; }
        public CngExportPolicies ExportPolicy { get; set; }
        public CngKeyUsages KeyUsage { get; set; }
        public CngKeyCreationOptions KeyCreationOptions { get; set; }
    }

    internal sealed class CngKey : IDisposable
    {
        internal AsymmetricAlgorithm Key { get; }

        private CngKey(AsymmetricAlgorithm key)
        {
            Key = key;
        }

        private static string PathOf(string keyName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CngKeys", keyName);
        }

        public static bool Exists(string keyName)
        {
            return File.Exists(PathOf(keyName));
        }

        /// <summary>
        /// The file holds the algorithm name on its first line and the PKCS#8 key in Base64 on its second.
        /// </summary>
        public static CngKey Open(string keyName, CngProvider provider)
        {
            // The provider argument is ignored here, so a key file opens whatever provider is
            // passed.
            if (!Exists(keyName))
                throw new CryptographicException("The key '" + keyName + "' does not exist.");

            string[] lines = File.ReadAllLines(PathOf(keyName));
            AsymmetricAlgorithm key = lines[0] == CngAlgorithm.Rsa.Algorithm ? RSA.Create() : ECDsa.Create();
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(lines[1]), out _);
            return new CngKey(key);
        }

        /// <summary>
        /// Creation ignores Provider, ExportPolicy and KeyUsage, and it writes the private key as
        /// plain PKCS#8 Base64 into a readable file; a real CNG key stays inside its storage
        /// provider.
        /// </summary>
        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            if (Exists(keyName) && creationParameters.KeyCreationOptions != CngKeyCreationOptions.OverwriteExistingKey)
                throw new CryptographicException("The key '" + keyName + "' already exists.");

            AsymmetricAlgorithm key = algorithm == CngAlgorithm.Rsa ? RSA.Create(2048) : ECDsa.Create(ECCurve.NamedCurves.nistP256);
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(keyName)));
            File.WriteAllLines(PathOf(keyName), new[] { algorithm.Algorithm, Convert.ToBase64String(key.ExportPkcs8PrivateKey()) });
            return new CngKey(key);
        }

        public void Dispose()
        {
            Key.Dispose();
        }
    }

    internal sealed class ECDsaCng
    {
        private readonly ECDsa _ecdsa;

        public ECDsaCng(CngKey key)
        {
            _ecdsa = (ECDsa)key.Key;
        }

        public ECParameters ExportParameters(bool includePrivateParameters)
        {
            return _ecdsa.ExportParameters(includePrivateParameters);
        }
    }

    internal sealed class RSACng : IDisposable
    {
        private readonly RSA _rsa;

        public RSACng(CngKey key)
        {
            _rsa = (RSA)key.Key;
        }

        public byte[] Encrypt(byte[] data, RSAEncryptionPadding padding)
        {
            return _rsa.Encrypt(data, padding);
        }

        public byte[] Decrypt(byte[] data, RSAEncryptionPadding padding)
        {
            return _rsa.Decrypt(data, padding);
        }

        public void Dispose()
        {
            _rsa.Dispose();
        }
    }
}
