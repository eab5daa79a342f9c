/*
 * Handles the CTAP2 clientPIN command for one stored security key. Process reads the integer-keyed
 * CBOR request into fields, rejects any PIN protocol other than 1, refreshes the shared secret
 * when a key agreement is present, and then dispatches on the subcommand. The ECDsaCrypto instance
 * holds the authenticator's key-agreement pair and the shared secret that the subcommands use to
 * check HMAC tags and to decrypt or encrypt PIN data. SetPin and ChangePin store the first 16
 * bytes of the SHA-256 of the new PIN and reset the retry counter to 8, while ChangePin and
 * GetPinToken lower that counter on a wrong PIN hash. Every subcommand relies on ExtractParams
 * having filled the fields earlier in the same Process call.
 */
using DB.Model;
using Encryption;
using Fido.Constants;
using Fido.CTAP;
using Fido.Encryption;
using Fido.Utilities;
using PeterO.Cbor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using static Fido.Constants.COSE;

namespace Fido.Command
{
    public class ClientPinCommand : FidoCommand
    {
        /// <summary>
        /// These request fields are overwritten by ExtractParams on every Process call; the
        /// optional ones are null when the request omits their key, so nothing carries over from an
        /// earlier request.
        /// </summary>
        private int pinProtocol; // Required
        private ClientPinSubCommand subCommand; // Required
        /// <summary>
        /// The platform's public key, which is used to derive the shared secret that protects
        /// pinAuth, newPinEnc and pinHashEnc.
        /// </summary>
        private COSE_KEY keyAgreement; // Optional
        private byte[] pinAuth; // Optional
        private byte[] newPinEnc; // Optional
        private byte[] pinHashEnc; // Optional

        /// <summary>
        /// Each subcommand looks up the SecurityKey record with this id and reads or saves its PIN
        /// hash, retry counter and PIN token.
        /// </summary>
        readonly private string securityKeyId;
        readonly private ECDsaCrypto ecdsaCrypto;

        public ClientPinCommand(string securityKeyId)
        {
            this.securityKeyId = securityKeyId;
            // The key-agreement pair is selected by ECDsaCrypto.DH_KEY_ID, and GetKeyAgreement
            // reports the public half of whatever pair this instance holds.
            ecdsaCrypto = new ECDsaCrypto(ECDsaCrypto.DH_KEY_ID);
        }

        /// <summary>
        /// Any failure reaches the caller as a thrown CTAPException. SetPin and ChangePin also end
        /// with a thrown CTAPException, one carrying CtapStatusCode.OK, instead of returning a map.
        /// </summary>
        public override CBORObject Process(CBORObject request)
        {
            // Get the RequestParams
            ExtractParams(request);

            // Our current implementation only supports pinProtocol 1
            if (pinProtocol != 1)
            {
                // The check runs after parsing, so a missing or malformed protocol or subcommand
                // is reported as a parameter error before this protocol check.
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_OPERATION_DENIED);
            }

            // Update the shared secret
            if (keyAgreement != null)
            {
                // The secret is recomputed for each request that carries a key agreement, so later
                // steps work with a secret that matches the platform's current public key.
                ecdsaCrypto.GenerateSharedSecret(keyAgreement.ToString());
            }

            // Process the subcommand
            switch (subCommand)
            {
                case ClientPinSubCommand.GetRetries:
                    return GetRetries();
                case ClientPinSubCommand.GetKeyAgreement:
                    return GetKeyAgreement();
                case ClientPinSubCommand.SetPin:
                    return SetPin();
                case ClientPinSubCommand.ChangePin:
                    return ChangePin();
                case ClientPinSubCommand.GetPinToken:
                    return GetPinToken();
                default:
                    // GetSubCommandFromRequest casts any integer to the enum without checking it,
                    // so an unknown value such as 99 ends up here as CTAP1_ERR_OTHER.
                    throw new CTAPException(CtapStatusCode.CTAP1_ERR_OTHER);
            }
        }

        /// <summary>
        /// The two required keys are read first, so a request without 0x01 or 0x02 fails before the
        /// optional keys are parsed. The returned status is not used by Process.
        /// </summary>
        protected override CtapStatusCode ExtractParams(CBORObject request)
        {
            pinProtocol = GetPinProtocolFromRequest(request);
            subCommand = GetSubCommandFromRequest(request);
            keyAgreement = GetKeyAgreementFromRequest(request);
            pinAuth = GetPinAuthFromRequest(request);
            newPinEnc = GetNewPinEncFromRequest(request);
            pinHashEnc = GetPinHashEncFromRequest(request);
            return CtapStatusCode.OK;
        }

        /// <summary>
        /// Every extractor below follows one pattern. A required key that is absent throws
        /// CTAP2_ERR_MISSING_PARAMETER, an optional key that is absent yields null, and any
        /// conversion failure becomes CTAP1_ERR_INVALID_PARAMETER.
        /// </summary>
        public static int GetPinProtocolFromRequest(CBORObject cbor)
        {
            if(cbor[0x01] == null)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_MISSING_PARAMETER);
            }

            try
            {
                return cbor[0x01].ToObject<int>();
            }
            catch
            {
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_PARAMETER);
            }
        }

        public static ClientPinSubCommand GetSubCommandFromRequest(CBORObject cbor)
        {
            if(cbor[0x02] == null)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_MISSING_PARAMETER);
            }

            try
            {
                return (ClientPinSubCommand)cbor[0x02].ToObject<int>();
            }
            catch
            {
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_PARAMETER);
            }
        }

        /// <summary>
        /// Key 0x03 must be a map with integer labels; it is wrapped as a COSE_KEY and later turned
        /// into a string for GenerateSharedSecret.
        /// </summary>
        public static COSE_KEY GetKeyAgreementFromRequest(CBORObject cbor)
        {
            if(cbor[0x03] == null)
            {
                return null;
            }

            try
            {
                Dictionary<int, CBORObject> keyMap = cbor[0x03].ToObject<Dictionary<int, CBORObject>>();
                return new COSE_KEY(keyMap);
            }
            catch
            {
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_PARAMETER);
            }
        }

        public static byte[] GetPinAuthFromRequest(CBORObject cbor)
        {
            if(cbor[0x04] == null)
            {
                return null;
            }

            try
            {
                return cbor[0x04].ToObject<byte[]>();
            }
            catch
            {
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_PARAMETER);
            }
        }

        public static byte[] GetNewPinEncFromRequest(CBORObject cbor)
        {
            if(cbor[0x05] == null)
            {
                return null;
            }

            try
            {
                return cbor[0x05].ToObject<byte[]>();
            }
            catch
            {
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_PARAMETER);
            }
        }

        public static byte[] GetPinHashEncFromRequest(CBORObject cbor)
        {
            if(cbor[0x06] == null)
            {
                return null;
            }

            try
            {
                return cbor[0x06].ToObject<byte[]>();
            }
            catch
            {
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_PARAMETER);
            }
        }

        /// <summary>
        /// Retries is stored as a string and is converted here; the result is returned as the map
        /// {0x03: retries}.
        /// </summary>
        private CBORObject GetRetries()
        {
            int retries = Convert.ToInt32(SecurityKey.FindById(securityKeyId).Retries);
            Dictionary<int, int> responseParams = new Dictionary<int, int>
            {
                { 0x03, retries } // Retries
            };
            return CBORObject.FromObject(responseParams);
        }

        private CBORObject GetKeyAgreement()
        {
            // Only the X and Y coordinates are taken from the public key, and they are labelled as
            // an EC2 P-256 key with ES256. The key is returned under response key 0x01.
            ECParameters publicKey = ECDsaCrypto.GetECDsaParams(ecdsaCrypto.PublicKey);
            COSE_KEY responseKeyAgreement = new COSE_KEY(KeyType.EC2, Algorithm.ES256,
                EllipticCurve.P256, publicKey.Q.X, publicKey.Q.Y);
            Dictionary<int, object> responseParams = new Dictionary<int, object>
            {
                { 0x01, responseKeyAgreement.GetDictionary() } // KeyAgreement
            };
            return CBORObject.FromObject(responseParams);
        }

        /// <summary>
        /// A PIN can only be set once: when a PIN hash is already stored, the request is refused
        /// with CTAP2_ERR_PIN_AUTH_INVALID.
        /// </summary>
        private CBORObject SetPin()
        {
            if (newPinEnc == null)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_MISSING_PARAMETER);
            }

            SecurityKey securityKey = SecurityKey.FindById(securityKeyId);
            if (securityKey.Pin != null)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_AUTH_INVALID);
            }

            // The tag is HMAC-SHA256 over newPinEnc alone, keyed with a freshly derived shared
            // secret, and only its first 16 bytes are compared with pinAuth.
            HMACSHA256 hmac = new HMACSHA256(ecdsaCrypto.GenerateSharedSecret(keyAgreement.ToString()));
            if (!hmac.ComputeHash(newPinEnc).Take(16).ToArray().SequenceEqual(pinAuth))
            {
                // Something wrong with the transmission
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_AUTH_INVALID);
            }

            // PaddingMode.None leaves the zero fill in place, so the loop below takes the PIN as
            // the bytes before the first zero byte.
            byte[] newPin = ecdsaCrypto.Decrypt(newPinEnc, PaddingMode.None);
            int actualLength = 0;
            for (int i = 0; i < newPin.Length; i++)
            {
                if (newPin[i] == 0)
                {
                    break;
                }
                actualLength++;
            }
            string decryptedPin = Encoding.UTF8.GetString(newPin.Take(actualLength).ToArray());

            // The minimum is counted in UTF-8 bytes. For example, a decrypted block of "123"
            // followed by zeros gives actualLength 3 and is rejected, while "1234" gives 4 and is
            // accepted.
            if (actualLength < 4)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_POLICY_VIOLATION);
            }

            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(decryptedPin));

            // The stored PIN is the first 16 bytes of SHA-256 over the PIN text, which is the same
            // form that ChangePin and GetPinToken compare against the decrypted pinHashEnc.
            securityKey.Pin = Utils.ByteArrayToString(hash.Take(16).ToArray());
            securityKey.Retries = "8";
            securityKey.Save();
            // Success is signalled by throwing a CTAPException that carries CtapStatusCode.OK, so
            // no response map is returned.
            throw new CTAPException(CtapStatusCode.OK);
        }

        /// <summary>
        /// pinAuth here must match the first 16 bytes of HMAC-SHA256 over newPinEnc followed by
        /// pinHashEnc, keyed with the shared secret.
        /// </summary>
        private CBORObject ChangePin()
        {
            if (newPinEnc == null)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_MISSING_PARAMETER);
            }
            if (pinHashEnc == null)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_MISSING_PARAMETER);
            }

            SecurityKey securityKey = SecurityKey.FindById(securityKeyId);

            // Get number of retries
            int retries = Convert.ToInt32(securityKey.Retries);
            // The lockout check comes before any cryptographic work, so a blocked key is reported
            // even when the tag is also wrong.
            if (retries <= 0)
            {
                // Fail closed if 0
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_BLOCKED);
            }

            // The shared secret is derived again here, so the HMAC key matches the keyAgreement
            // sent with this request.
            ecdsaCrypto.GenerateSharedSecret(keyAgreement.ToString());
            HMACSHA256 hmac = new HMACSHA256(ecdsaCrypto.SharedSecret);
            List<byte> message = new List<byte>();
            message.AddRange(newPinEnc);
            message.AddRange(pinHashEnc);
            byte[] pinAuthData = message.ToArray();
            byte[] validHash = hmac.ComputeHash(pinAuthData).Take(16).ToArray();

            if (!pinAuth.SequenceEqual(validHash))
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_AUTH_INVALID);
            }

            // Decrypt pin hash
            byte[] decryptedPinHash = ecdsaCrypto.Decrypt(pinHashEnc, PaddingMode.None);
            // The decrypted hash must equal, byte for byte, the 16-byte value stored by SetPin or
            // a previous ChangePin.
            byte[] currentPin = Utils.StringToByteArray(securityKey.Pin);
            if (!currentPin.SequenceEqual(decryptedPinHash))
            {
                // Not equal - regenerate key agreement
                ecdsaCrypto.GenerateNewKeyPair();

                // This should never exceed the limit
                retries--;
                // The lowered counter and SyncRequired are saved before the error is thrown, so
                // the failed attempt is recorded even though the call fails.
                securityKey.Retries = retries.ToString();
                securityKey.SyncRequired = true;
                securityKey.Save();

                if (retries <= 0)
                {
                    throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_BLOCKED);
                }

                // Example: a stored count of 6 drops to 5 and gives CTAP2_ERR_PIN_AUTH_BLOCKED; 1
                // drops to 0 and gives CTAP2_ERR_PIN_BLOCKED; 3 drops to 2 and gives
                // CTAP2_ERR_PIN_INVALID.
                if (retries == 5)
                {
                    throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_AUTH_BLOCKED);
                }
                else
                {
                    throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_INVALID);
                }
            }
            // else continue

            byte[] newPin = ecdsaCrypto.Decrypt(newPinEnc, PaddingMode.None);
            // The new PIN is trimmed at its first zero byte and held to the same 4-byte minimum as
            // in SetPin.
            int actualLength = 0;
            for (int i = 0; i < newPin.Length; i++)
            {
                if (newPin[i] == 0)
                {
                    break;
                }
                actualLength++;
            }
            string decryptedPin = Encoding.UTF8.GetString(newPin.Take(actualLength).ToArray());

            if (actualLength < 4)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_POLICY_VIOLATION);
            }

            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(decryptedPin));

            // The new hash replaces the old one and the counter goes back to 8, which also clears
            // any earlier failed attempts.
            securityKey.Pin = Utils.ByteArrayToString(hash.Take(16).ToArray());
            securityKey.Retries = "8";
            securityKey.Save();
            throw new CTAPException(CtapStatusCode.OK);
        }

        /// <summary>
        /// Unlike ChangePin, this subcommand checks no pinAuth tag; it relies only on the decrypted
        /// pinHashEnc matching the stored PIN hash.
        /// </summary>
        private CBORObject GetPinToken()
        {
            SecurityKey securityKey = SecurityKey.FindById(securityKeyId);

            // Get number of retries
            int retries = Convert.ToInt32(securityKey.Retries);
            if (retries <= 0)
            {
                // Fail closed if 0
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_BLOCKED);
            }

            // A missing pinHashEnc or keyAgreement throws from inside ValidatePinHashEnc, before
            // the counter is lowered, so missing parameters cost no retry.
            if (!ValidatePinHashEnc(securityKey.Pin))
            {
                // Not equal - regenerate key agreement
                ecdsaCrypto.GenerateNewKeyPair();

                // This should never exceed the limit
                retries--;
                securityKey.Retries = retries.ToString();
                securityKey.SyncRequired = true;
                securityKey.Save();

                // The outcome is the same as in ChangePin: a count of 5 gives AUTH_BLOCKED, 0 or
                // less gives PIN_BLOCKED, and any other value gives PIN_INVALID.
                if (retries == 5)
                {
                    throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_AUTH_BLOCKED);
                }
                else if (retries <= 0)
                {
                    throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_BLOCKED);
                }
                else
                {
                    throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_INVALID);
                }
            }
            // else continue

            securityKey.Retries = "8";

            // A token is only generated when none is stored. Once a token is stored, later calls
            // reuse it, until GetAssertionCommand replaces it after an assertion.
            if (securityKey.PinToken == null)
            {
                securityKey.PinToken = Utils.ByteArrayToString(GeneratePinToken());
            }
            securityKey.Save();

            string pinToken = securityKey.PinToken;
            // The token goes back encrypted under the shared secret, in response key 0x02.
            byte[] encryptedPinToken = EncryptPinToken(pinToken);

            Dictionary<int, byte[]> responseParams = new Dictionary<int, byte[]>
            {
                { 0x02, encryptedPinToken }
            };
            return CBORObject.FromObject(responseParams);
        }

        /// <summary>
        /// The method returns false only on a hash mismatch; missing inputs throw instead, which
        /// lets the caller decide whether to spend a retry.
        /// </summary>
        private bool ValidatePinHashEnc(string currentPin)
        {
            if (pinHashEnc == null)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_MISSING_PARAMETER);
            }
            if (keyAgreement == null)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_MISSING_PARAMETER);
            }

            // Decrypt pin hash
            byte[] decryptedPinHash = ecdsaCrypto.Decrypt(pinHashEnc, PaddingMode.None);
            byte[] currentPinHash = Utils.StringToByteArray(currentPin);

            return currentPinHash.SequenceEqual(decryptedPinHash);
        }

        /// <summary>
        /// The 32 random bytes are saved on the key record before they are returned, so the token
        /// survives even though the caller saves its own instance afterwards.
        /// </summary>
        private byte[] GeneratePinToken()
        {
            byte[] token = Utils.StringToByteArray(Utils.GenerateRandomData(32));
            SecurityKey securityKey = SecurityKey.FindById(securityKeyId);
            securityKey.PinToken = Utils.ByteArrayToString(token);
            securityKey.Save();
            return token;
        }

        /// <summary>
        /// The secret is derived again from keyAgreement; this is only reached after
        /// ValidatePinHashEnc has confirmed that keyAgreement is present.
        /// </summary>
        private byte[] EncryptPinToken(string pinToken)
        {
            ecdsaCrypto.GenerateSharedSecret(keyAgreement.ToString());
            return ecdsaCrypto.Encrypt(Utils.StringToByteArray(pinToken), PaddingMode.None);
        }
    }
}
