/*
 * Holds one P-256 key pair and uses it for key agreement, AES encryption and signing. The key is
 * either persisted in the Windows software key storage provider (opened or created by name) or
 * built in memory from hex strings, and _isCng records which. GenerateSharedSecret stores a
 * SHA-256-derived ECDH secret in _secret, and Encrypt and Decrypt use it as their AES-256 key, so
 * it must run first. Public keys travel as 130-character hex strings: a two-character prefix, then
 * 64 characters each for X and Y.
 */
using EllipticCurve;
using EllipticCurve.Utils;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Encryption
{
    public class ECDsaCrypto
    {
        public const string KEY_NAME = "com.daldabex.ecdh.default";//default name of the key
        public const string DH_KEY_ID = "com.daldabex.ecdh.fido";
        /// <summary>
        /// Name of the persisted key, reused by GenerateNewKeyPair so the replacement is stored
        /// under the same name.
        /// </summary>
        string CngKeyID;
        CngKey _key;
        ECDsaCng _ecdsaCng;
        ECDsa _ecdsa;
        /// <summary>
        /// Stays null until GenerateSharedSecret runs; Encrypt and Decrypt throw while it is null.
        /// </summary>
        byte[] _secret = null;
        /// <summary>
        /// One shared 16-byte IV matching the 128-bit block size, passed to both Encrypt and
        /// Decrypt so their settings pair up.
        /// </summary>
        static byte[] defaultIV = new byte[16];
        /// <summary>
        /// Recomputed on every read, so it reflects a key replaced by GenerateNewKeyPair.
        /// </summary>
        public string PublicKey
        {
            get
            {
                return ExtractPublicKey();
            }
        }
        /// <summary>
        /// Returns the stored array itself, not a copy, and is null before GenerateSharedSecret
        /// runs.
        /// </summary>
        public byte[] SharedSecret
        {
            get
            {
                return _secret;
            }
        }
        private string ExtractPublicKey()
        {

            ECParameters ecdsaPublic;
            if (_isCng)
                ecdsaPublic = _ecdsaCng.ExportParameters(false);
            else
                ecdsaPublic = _ecdsa.ExportParameters(false);
            // Builds exactly the form GetECDsaParams parses: the uncompressed-point prefix 04,
            // then X, then Y.
            return "04" + Utils.ByteArrayToString(ecdsaPublic.Q.X) + Utils.ByteArrayToString(ecdsaPublic.Q.Y);
        }

        /// <summary>
        /// Only the two-string constructor clears this, and it decides whether _ecdsaCng or _ecdsa
        /// holds the key.
        /// </summary>
        bool _isCng = true;
        /// <summary>
        /// Plaintext export is allowed on creation because GenerateSharedSecret and Sign export the
        /// private scalar with ExportParameters(true).
        /// </summary>
        public ECDsaCrypto(string cngKeyId = KEY_NAME)
        {
            CngKeyID = cngKeyId;
            if (CngKey.Exists(CngKeyID))
            {
                _key = CngKey.Open(CngKeyID, CngProvider.MicrosoftSoftwareKeyStorageProvider);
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
                // Persisted under CngKeyID, so later instances given the same name open this key
                // instead of creating another.
                _key = CngKey.Create(CngAlgorithm.ECDsaP256, CngKeyID, cngParams);
            }
          
            _ecdsaCng = new ECDsaCng(_key);
        }

        /// <summary>
        /// Builds an in-memory key that is never persisted, so GenerateNewKeyPair leaves it
        /// unchanged.
        /// </summary>
        public ECDsaCrypto(string privateKey, string publicKey)
        {
            _isCng = false;
            _ecdsa = ECDsa.Create(GetECDsaParams(privateKey, publicKey));
        }

        /// <summary>
        /// With the default PaddingMode.None, data must be a multiple of 16 bytes long. The bytes
        /// pass through Latin1 because it maps each byte 0 to 255 to one character and back
        /// unchanged.
        /// </summary>
        public byte[] Encrypt(byte[] data, PaddingMode padding = PaddingMode.None)
        {
            if (_secret == null)
            {
                throw new NullReferenceException("Can't Encrypt while shared secret is null.");
            }

            byte[] encrypted;

            using (var aesAlg = new AesManaged())
            {
                aesAlg.KeySize = 256;
                aesAlg.BlockSize = 128;
                aesAlg.Padding = padding;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(_secret, defaultIV);

                using (MemoryStream mStream = new MemoryStream())
                {
                    using (CryptoStream encryptBoxStream = new CryptoStream(mStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter encryptWriter = new StreamWriter(encryptBoxStream, Encoding.Latin1))
                        {
                            encryptWriter.Write(Encoding.Latin1.GetString(data));
                        }

                        // Read only after the writer's using block has disposed the CryptoStream,
                        // which writes the final block; reading earlier would miss it.
                        encrypted = mStream.ToArray();
                    }
                }
            }

            return encrypted;
        }

        /// <summary>
        /// Mirrors Encrypt, with the same key, IV and padding, and uses Latin1 so every decrypted
        /// byte survives the text round trip.
        /// </summary>
        public byte[] Decrypt(byte[] cipherText, PaddingMode padding = PaddingMode.None)
        {
            if (_secret == null)
            {
                throw new NullReferenceException("Can't decrypt while shared secret is null.");
            }

            string original = null;

            using (var aesAlg = new AesManaged())
            {
                aesAlg.KeySize = 256;
                aesAlg.BlockSize = 128;
                aesAlg.Padding = padding;

                var decryptor = aesAlg.CreateDecryptor(_secret, defaultIV);

                using (var msDecrypt = new MemoryStream(cipherText))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // Passing false turns off byte-order-mark detection, so leading plaintext
                        // bytes that look like a BOM stay in the output.
                        using (var srDecrypt = new StreamReader(csDecrypt, Encoding.Latin1, false))
                        {
                            original = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            return Encoding.Latin1.GetBytes(original);
        }

        /// <summary>
        /// Hex in and hex out: the ciphertext string is decoded as hex, and the plaintext is
        /// returned as hex.
        /// </summary>
        public string Decrypt(string cipherText, PaddingMode padding = PaddingMode.None)
        {
            var cipherbytes = Utils.StringToByteArray(cipherText);
            return Utils.ByteArrayToString(Decrypt(cipherbytes, padding));
        }

        /// <summary>
        /// The message is read as hex, not as text; for example, "0a1b" encrypts the two bytes 0x0A
        /// and 0x1B.
        /// </summary>
        public string Encrypt(string message, PaddingMode padding = PaddingMode.None)
        {
            var messageBytes = Utils.StringToByteArray(message);
            return Utils.ByteArrayToString(Encrypt(messageBytes, padding));
        }


        /// <summary>
        /// The ECDSA parameters are reused for ECDH because both sides are on P-256.
        /// DeriveKeyFromHash hashes the raw shared secret with SHA-256, which gives the 32 bytes
        /// AES-256 needs, and the result overwrites any earlier secret.
        /// </summary>
        public byte[] GenerateSharedSecret( string publicKey)
        {
            using ECDiffieHellman otherPartyDH = ECDiffieHellman.Create(GetECDsaParams(publicKey));
            ECDiffieHellman ourDH;
            if (_isCng)
                ourDH = ECDiffieHellman.Create(_ecdsaCng.ExportParameters(true));
            else
                ourDH = ECDiffieHellman.Create(_ecdsa.ExportParameters(true));

            using (ourDH)
            {
                _secret = ourDH.DeriveKeyFromHash(otherPartyDH.PublicKey, HashAlgorithmName.SHA256);
            }
            return _secret;
        }

        /// <summary>
        /// Expects "04" plus 64 + 64 hex characters, so 130 in total: X is taken from index 2 and Y
        /// from index 66. The prefix characters themselves are skipped without being checked.
        /// </summary>
        public static ECParameters GetECDsaParams(string key)
        {
            if (key.Length != 130)
            {
                throw new IndexOutOfRangeException("Key lenth is not valid");
            }
            string X = key.Substring(2, 64);
            string Y = key.Substring(66, 64);
            var point = new ECPoint()
            {
                X = Utils.StringToByteArray(X),
                Y = Utils.StringToByteArray(Y)
            };

            return new ECParameters()
            {
                Q = point,
                Curve = ECCurve.NamedCurves.nistP256
            };
        }

        /// <summary>
        /// Same parsing as the one-argument overload, with the hex private scalar added as D; its
        /// length is not checked.
        /// </summary>
        public static ECParameters GetECDsaParams(string privateKey,string publicKey)
        {
            if (publicKey.Length != 130)
            {
                throw new IndexOutOfRangeException("PublicKey lenth is not valid");
            }
            string X = publicKey.Substring(2, 64);
            string Y = publicKey.Substring(66, 64);
            var point = new ECPoint()
            {
                X = Utils.StringToByteArray(X),
                Y = Utils.StringToByteArray(Y)
            };

            return new ECParameters()
            {
                Q = point,
                D = Utils.StringToByteArray(privateKey),
                Curve = ECCurve.NamedCurves.nistP256
            };
        }

        /// <summary>
        /// Acts only on a persisted key that already exists, and OverwriteExistingKey replaces it
        /// under the same name. _secret is not cleared, so a secret derived from the old key
        /// remains.
        /// </summary>
        public void GenerateNewKeyPair()
        {
            if (_isCng)
            {
                if (CngKey.Exists(CngKeyID))
                {
                    CngKeyCreationParameters cngParams = new CngKeyCreationParameters()
                    {
                        Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                        ExportPolicy = CngExportPolicies.AllowPlaintextExport,
                        KeyUsage = CngKeyUsages.AllUsages,
                        KeyCreationOptions = CngKeyCreationOptions.OverwriteExistingKey
                    };
                    _key = CngKey.Create(CngAlgorithm.ECDsaP256, CngKeyID, cngParams);
                    _ecdsaCng = new ECDsaCng(_key);
                }
            }
        }

        /// <summary>
        /// Exports the private scalar and hands it to the EllipticCurve library. The base64 round
        /// trip returns the signature bytes in the library's own serialization.
        /// </summary>
        public byte[] Sign(byte[] digest)
        {
            byte[] privKey;
            if (!_isCng)
                privKey = _ecdsa.ExportParameters(true).D;
            else
                privKey = _ecdsaCng.ExportParameters(true).D;
            PrivateKey privateKey = PrivateKey.fromString(privKey, "p256");

            var signature = Ecdsa.sign( digest, privateKey).toBase64();
            return Convert.FromBase64String(signature);
        }
    }
}
