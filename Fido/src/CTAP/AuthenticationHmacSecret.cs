using Encryption;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Fido.CTAP
{
    /// <summary>
    /// The CTAP2 hmac-secret extension for GetAssertion: the salts come encrypted under the shared
    /// secret of the platform's keyAgreement and the authenticator's key (the one ClientPin hands out).
    /// </summary>
    public class AuthenticationHmacSecret
    {
        private readonly RequestExtension extension;

        public AuthenticationHmacSecret(RequestExtension extension)
        {
            this.extension = extension;
        }

        /// <summary>
        /// Returns AES-256-CBC(sharedSecret, HMAC-SHA-256(credRandom, salt1) [+ HMAC-SHA-256(credRandom, salt2)]).
        /// </summary>
        public byte[] GetHMACSecret(byte[] credRandom)
        {
            ECDsaCrypto ecdsaCrypto = new ECDsaCrypto(ECDsaCrypto.DH_KEY_ID);
            byte[] sharedSecret = ecdsaCrypto.GenerateSharedSecret(extension.KeyAgreement.ToString());

            HMACSHA256 hmac = new HMACSHA256(sharedSecret);
            if (!hmac.ComputeHash(extension.SaltEnc).Take(16).SequenceEqual(extension.SaltAuth))
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_AUTH_INVALID);
            }

            byte[] salts = ecdsaCrypto.Decrypt(extension.SaltEnc, PaddingMode.None);
            HMACSHA256 credHmac = new HMACSHA256(credRandom);
            List<byte> output = new List<byte>();
            for (int i = 0; i + 32 <= salts.Length; i += 32)
            {
                output.AddRange(credHmac.ComputeHash(salts, i, 32));
            }
            return ecdsaCrypto.Encrypt(output.ToArray(), PaddingMode.None);
        }
    }
}
