/*
 * Wraps one RSA key persisted in the software key storage provider under KEY_NAME, which is opened
 * if it exists and created otherwise, so every instance shares it. Encrypt turns ASCII text into
 * base64 ciphertext using PKCS#1 v1.5 padding, and Decrypt reverses it.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Encryption
{
    public class RSACrypto : IDisposable
    {
        public const string KEY_NAME = "com.daldabex.accesskey.default.rsa";//default name of the key
        CngKey _key;
        RSACng _rsa;

        public RSACrypto()
        {
            if (CngKey.Exists(KEY_NAME))
            {
                _key = CngKey.Open(KEY_NAME, CngProvider.MicrosoftSoftwareKeyStorageProvider);
            }
            else
            {
                // Generate new key if required.
                CngKeyCreationParameters cngParams = new CngKeyCreationParameters()
                {
                    Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                    ExportPolicy = CngExportPolicies.AllowPlaintextExport,
                    KeyUsage = CngKeyUsages.AllUsages,
                    KeyCreationOptions = CngKeyCreationOptions.None
                };
                _key = CngKey.Create(CngAlgorithm.Rsa, KEY_NAME, cngParams);
            }
        
            _rsa = new RSACng(_key);
        }

        public string Encrypt(string data)
        {
            // Characters outside ASCII become '?'. PKCS#1 v1.5 limits the plaintext to the key
            // size in bytes minus 11, for example 245 bytes with a 2048-bit key.
            byte[] dataBytes = Encoding.ASCII.GetBytes(data);
            byte[] cipherText = _rsa.Encrypt(dataBytes, RSAEncryptionPadding.Pkcs1);
            return Convert.ToBase64String(cipherText);
        }

        public string Decrypt(string base64EncodedData)
        {
            byte[] cipherText = Convert.FromBase64String(base64EncodedData);
            byte[] plainText = _rsa.Decrypt(cipherText, RSAEncryptionPadding.Pkcs1);
            return Encoding.ASCII.GetString(plainText);
        }

        public void Dispose()
        {
            // Releases the RSACng wrapper before the key handle it was built on.
            _rsa.Dispose();
            _key.Dispose();
        }
    }
}
