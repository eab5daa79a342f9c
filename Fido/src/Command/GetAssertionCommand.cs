/*
 * Serves a CTAP2 getAssertion for the single credential tied to one stored security key. Process
 * parses the request, checks the PIN auth when the key has a PIN, and confirms the credential
 * matches the requested relying party and allow list. It then enforces the expiry time and
 * remaining-use budget in CheckOfflineAccess, builds authenticator data, signs it together with
 * the client data hash and returns the integer-keyed response map. HasOffline runs the same
 * eligibility checks without signing and reports any failure as false. Building a response
 * persists state: the signature counter always advances, and a request for user presence under PIN
 * protocol 1 also rotates the stored PIN token and spends one use.
 */
using Fido.CTAP;
using System.Collections.Generic;
using Fido.Utilities;
using System;
using Encryption;
using DB.Model;
using System.Linq;
using Fido.Constants;
using System.Security.Cryptography;
using System.Text;
using PeterO.Cbor;

namespace Fido.Command
{
    public class GetAssertionCommand : FidoCommand
    {
        // Required parameters
        private string rpID;
        private byte[] clientDataHash;

        // Optional parameters
        private PublicKeyCredentialDescriptor[] allowList; // Optional
        private RequestExtension extensions; // Optional
        private Dictionary<string, bool> options; // Optional
        private byte[] pinAuth; // Optional
        /// <summary>
        /// This is 0 when key 0x07 is absent. That value fails ValidateClientPin and skips both the
        /// uv shortcut and the token rotation.
        /// </summary>
        private int pinProtocol; //Optional

        readonly private string securityKeyId;

        public GetAssertionCommand(string securityKeyId)
        {
            this.securityKeyId = securityKeyId;
        }

        /// <summary>
        /// Every exception is caught, including CTAPExceptions from parsing and from
        /// CheckOfflineAccess, so any invalid request or exhausted key simply yields false.
        /// </summary>
        public bool HasOffline(CBORObject request, bool networkStatus)
        {
            try
            {
                // Get the RequestParams
                ExtractParams(request);

                SecurityKey securityKey = SecurityKey.FindById(securityKeyId);
                if (securityKey == null)
                {
                    return false;
                }

                Credential credential = securityKey.Credential;
                if (credential == null || credential.RPId != rpID)
                {
                    return false;
                }

                // With the network available, a credential that has no Token is deleted together
                // with its security key record, so this check has a persistent side effect.
                if (credential != null && credential.Token == null && networkStatus)
                {
                    Model<Credential>.Delete(credential.Id);
                    Model<SecurityKey>.Delete(securityKeyId);
                    
                    return false;
                }
                if(allowList != null)
                {
                    // Ids are compared as lower-cased strings, so case differences in the string
                    // form of the descriptor bytes do not matter.
                    if (!allowList.Any(descriptor => credential.Id.ToLower() == Utils.ByteArrayToString(descriptor.Id).ToLower()))
                    {
                        return false;
                    }
                }

                CheckOfflineAccess(securityKey);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// PIN validation runs before the null check on the key; the null-conditional makes a
        /// missing key skip the PIN check and fail below with NO_CREDENTIALS.
        /// </summary>
        public override CBORObject Process(CBORObject request)
        {
            SecurityKey securityKey = SecurityKey.FindById(securityKeyId);

            // Get the RequestParams
            ExtractParams(request);

            // Validate Client PIN Auth
            if (securityKey?.PinStatus == true)
            {
                ValidateClientPin();
            }

            if (securityKey == null)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_NO_CREDENTIALS);
            }

            Credential credential = securityKey.Credential;
            // Each security key holds at most one credential, and that credential must belong to
            // the requested relying party.
            if(credential == null || credential.RPId != rpID)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_NO_CREDENTIALS);
            }

            if(allowList != null)
            {
                if (!allowList.Any(descriptor => credential.Id.ToLower() == Utils.ByteArrayToString(descriptor.Id).ToLower()))
                {
                    throw new CTAPException(CtapStatusCode.CTAP2_ERR_NO_CREDENTIALS);
                }
            }

            // The expiry and use-budget checks come after the credential checks, so a wrong
            // relying party is reported as NO_CREDENTIALS rather than OPERATION_DENIED.
            CheckOfflineAccess(securityKey);

            RP rp = credential.RP;
            User user = credential.User;

            // Create the response
            return MakeResponse(credential, rp, user);
        }

        /// <summary>
        /// Only keys 0x01 and 0x02 are required. The optional keys come back as null, or as 0 for
        /// the PIN protocol, when they are absent.
        /// </summary>
        protected override CtapStatusCode ExtractParams(CBORObject request)
        {
            rpID = GetRPIDFromRequest(request);
            clientDataHash = GetClientDataHashFromRequest(request);
            allowList = GetAllowListFromRequest(request);
            extensions = GetExtensionsFromRequest(request);
            options = GetOptionsFromRequest(request);
            pinAuth = GetPinAuthFromRequest(request);
            pinProtocol = GetPinProtocolFromRequest(request);
            return CtapStatusCode.OK;
        }

        public static string GetRPIDFromRequest(CBORObject cbor)
        {
            if (cbor[0x01] == null)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_MISSING_PARAMETER);
            }
            try
            {
                return cbor[0x01].ToObject<string>();
            }
            catch
            {
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_PARAMETER);
            }
        }

        public static byte[] GetClientDataHashFromRequest(CBORObject cbor)
        {
            if (cbor[0x02] == null)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_MISSING_PARAMETER);
            }
            try
            {
                return cbor[0x02].ToObject<byte[]>();
            }
            catch
            {
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_PARAMETER);
            }
        }

        /// <summary>
        /// Each descriptor must have "type" and "id" entries; if either is missing, the null lookup
        /// throws and the request is rejected as CTAP1_ERR_INVALID_PARAMETER.
        /// </summary>
        public static PublicKeyCredentialDescriptor[] GetAllowListFromRequest(CBORObject request)
        {
            if (request[0x03] == null)
            {
                return null;
            }

            try
            {                 
                // PublicKeyCredentialDescriptor
                CBORObject[] publicKeyCredentialDescriptors = request[0x03].ToObject<CBORObject[]>();
                List<PublicKeyCredentialDescriptor> result = new List<PublicKeyCredentialDescriptor>();

                foreach(CBORObject cbor in publicKeyCredentialDescriptors)
                {
                    string type = cbor["type"].ToObject<string>();
                    byte[] id = cbor["id"].ToObject<byte[]>();
                    // Transports are not read from the request; every descriptor gets a
                    // one-element array holding the enum's default value.
                    AuthenticatorTransport[] transports = new AuthenticatorTransport[1];
                    result.Add(new PublicKeyCredentialDescriptor(type, id, transports));
                }

                return result.ToArray();
            }
            catch
            {
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_PARAMETER);
            }
        }

        /// <summary>
        /// The extension map is kept whole. Its presence alone sets the ED flag and triggers the
        /// hmac-secret output.
        /// </summary>
        public static RequestExtension GetExtensionsFromRequest(CBORObject cbor)
        {
            if (cbor[0x04] == null)
            {
                return null;
            }

            try
            {
                Dictionary<string, CBORObject> extensionMap = cbor[0x04].ToObject<Dictionary<string, CBORObject>>();
                return new RequestExtension(extensionMap);
            }
            catch
            {
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_PARAMETER);
            }
        }

        public static Dictionary<string, bool> GetOptionsFromRequest(CBORObject cbor)
        {
            if (cbor[0x05] == null)
            {
                return null;
            }

            try
            {
                return cbor[0x05].ToObject<Dictionary<string, bool>>();
            }
            catch
            {
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_PARAMETER);
            }
        }

        public static byte[] GetPinAuthFromRequest(CBORObject cbor)
        {
            if (cbor[0x06] == null)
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

        public static int GetPinProtocolFromRequest(CBORObject cbor)
        {
            if (cbor[0x07] == null)
            {
                return 0;
            }

            try
            {
                return cbor[0x07].ToObject<int>();
            }
            catch
            {
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_PARAMETER);
            }
        }

        /// <summary>
        /// The response map uses keys 0x01 for the credential, 0x02 for the authenticator data,
        /// 0x03 for the signature and 0x04 for the user.
        /// </summary>
        private CBORObject MakeResponse(Credential credential, RP rp, User user)
        {
            // Generate authData
            byte[] authenticatorData = GetAuthData(credential, rp);
            byte[] signature = GenerateSignature(credential, authenticatorData);
            Dictionary<string, object> responseCredential = GetCredentialResponse(credential);
            Dictionary<string, object> responseUser = GetUserResponse(user);

            Dictionary<int, object> responseParams = new Dictionary<int, object>
            {
                { 0x01, responseCredential },
                { 0x02, authenticatorData },
                { 0x03, signature},
                { 0x04, responseUser }
            };

            // The rotation only happens when "up" is present and true. A request that omits "up"
            // still gets the UP flag but spends no use and keeps the same PIN token.
            if (options != null && options.ContainsKey("up") && options["up"] && pinProtocol == 1)
            {
                // The new token replaces the one that the pinAuth of this request was checked
                // against, so the platform needs to fetch a token again before it can authorize
                // the next assertion.
                GeneratePinToken();
                UpdateMaxAttempts();
            }

            return CBORObject.FromObject(responseParams);
        }

        /// <summary>
        /// The layout is the 32-byte rpId hash, one flag byte, a 4-byte counter, and then the
        /// CBOR-encoded extension output, which is empty without extensions.
        /// </summary>
        private byte[] GetAuthData(Credential credential, RP rp)
        {
            byte[] rpIdHash = GetRPIdHash(rp); // 32 bytes
            byte flags = GetFlags(); // 1 byte
            // Reading the counter also stores its incremented value, so every assertion that is
            // built consumes a count even if the signature step fails later.
            byte[] signCount = GetSignCount(); // 4 bytes
            byte[] extensions = GetExtensions(credential.CredRandom);

            List<byte> result = new List<byte>();
            result.AddRange(rpIdHash);
            result.Add(flags);
            result.AddRange(signCount);
            result.AddRange(extensions);
            return result.ToArray();
        }

        /// <summary>
        /// The signed message is the authenticator data followed directly by the clientDataHash
        /// from the request.
        /// </summary>
        private byte[] GenerateSignature(Credential credential, byte[] authData)
        {
            ECDsaCrypto ecdsaCrypto = new ECDsaCrypto(credential.PrivateKey, credential.PublicKey);
            List<byte> message = new List<byte>();
            message.AddRange(authData);
            message.AddRange(clientDataHash);
            byte[] signedData = message.ToArray();
            return ecdsaCrypto.Sign(signedData);
        }

        /// <summary>
        /// The transports list is fixed at "usb", whatever the request contains.
        /// </summary>
        private Dictionary<string, object> GetCredentialResponse(Credential credential)
        {
            byte[] id = Utils.StringToByteArray(credential.Id);
            Dictionary<string, object> result = new Dictionary<string, object>();
            result["type"] = "public-key";
            result["transports"] = new string[] { "usb" };
            result["id"] = id;
            return result;
        }

        private Dictionary<string, object> GetUserResponse(User user)
        {
            return new Dictionary<string, object>
            {
                { "id", Utils.StringToByteArray(user.Id) },
                { "displayName", user.DisplayName },
                { "name", user.Name }
            };
        }

        private byte[] GetRPIdHash(RP rp)
        {
            if(rp.Id != null)
            {
                SHA256 sha256 = SHA256.Create();
                byte[] rpIdBytes = Encoding.UTF8.GetBytes(rp.Id);
                return sha256.ComputeHash(rpIdBytes);
            }
            return null;
        }

        /// <summary>
        /// The array lists the flags from WebAuthn bit 7 (ED) down to bit 0 (UP). AT stays 0
        /// because no attested credential data is included. For example, with extensions, user
        /// presence and a PIN under protocol 1, the array is {1,0,0,0,0,1,0,1}, which read as
        /// binary digits is 0x85.
        /// </summary>
        private byte GetFlags()
        {
            // https://w3c.github.io/webauthn/#flags
            byte up = 0;
            byte at = 0;
            byte uv = 0;
            byte ed = 0;

            SecurityKey securityKey = SecurityKey.FindById(securityKeyId);

            if (extensions != null)
            {
                ed = 1;
            }

            // UP is cleared only when "up" is explicitly false; when the option is absent, it
            // defaults to 1.
            if (options != null && options.ContainsKey("up") && !options["up"])
            {
                up = 0;
            }
            else
            {
                up = 1;
            }

            // With a PIN set, protocol 1 alone sets UV, because ValidateClientPin has already
            // checked pinAuth. Otherwise UV needs an explicit "uv": true option.
            if (securityKey.PinStatus == true)
            {
                if (pinProtocol == 1)
                {
                    uv = 1;
                }
                else if (options != null && options.ContainsKey("uv") && options["uv"])
                {
                    uv = 1;
                }
                else
                {
                    uv = 0;
                }
            }
            // Without a PIN nothing verifies the user, whatever the options ask: uv stays 0

            return (byte) Utils.ByteArrayToInteger(new byte[] { ed, at, 0, 0, 0, uv, 0, up });
        }

        private byte[] GetExtensions(string credRandom)
        {
            if (extensions == null)
            {
                return new byte[0];
            }

            AuthenticationHmacSecret hmacSecretExtension = new AuthenticationHmacSecret(extensions);
            byte[] credRandomBytes = Utils.StringToByteArray(credRandom);

            byte[] credRandomToUse;
            // The stored credRandom is split into two 32-byte halves: the second half is used when
            // a protocol-1 pinAuth came with the request, and the first half otherwise.
            if (pinProtocol == 1 && pinAuth != null)
            {
                credRandomToUse = credRandomBytes.Skip(32).ToArray();
            }
            else
            {
                // Without a PIN nothing verifies the user, whatever the options ask
                credRandomToUse = credRandomBytes.Take(32).ToArray();
            }

            byte[] hmacSecret = hmacSecretExtension.GetHMACSecret(credRandomToUse);

            // The output is a CBOR map with the single key "hmac-secret", and its encoded bytes
            // are appended directly after the counter.
            return CBORObject.FromObject(new Dictionary<string, byte[]>
            {
                { "hmac-secret", hmacSecret }
            }).EncodeToBytes();
        }

        /// <summary>
        /// The checks run in order: a missing pinAuth gives PIN_REQUIRED, a protocol other than 1
        /// gives PIN_AUTH_INVALID, and a tag mismatch also gives PIN_AUTH_INVALID.
        /// </summary>
        private CtapStatusCode ValidateClientPin()
        {
            // https://fidoalliance.org/specs/fido-v2.0-id-20180227/fido-client-to-authenticator-protocol-v2.0-id-20180227.html#authenticatorGetAssertion

            if (pinAuth == null)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_REQUIRED);
            }

            if (pinProtocol != 1)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_AUTH_INVALID);
            }

            bool result = ValidatePinAuth();
            if (result == false)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_AUTH_INVALID);
            }
            
            return CtapStatusCode.OK;
        }

        private bool ValidatePinAuth()
        {
            string pinToken = SecurityKey.FindById(securityKeyId).PinToken;

            // An empty pinAuth is reported as PIN_INVALID, not as a mismatch. A missing stored
            // token makes the method return false instead.
            if (pinAuth.Length == 0)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_PIN_INVALID);
            }

            if (pinToken == null || pinAuth == null || clientDataHash == null)
            {
                return false;
            }
            using HMACSHA256 hmac = new HMACSHA256(Utils.StringToByteArray(pinToken));
            // The expected tag is the first 16 bytes of HMAC-SHA256 over clientDataHash, keyed
            // with the stored PIN token's bytes.
            byte[] validHash = hmac.ComputeHash(clientDataHash).Take(16).ToArray();

            return pinAuth.SequenceEqual(validHash);
        }

        /// <summary>
        /// The key is usable only while ExpireTime, parsed and compared with local time, has not
        /// passed and MaxAttempts is above 0; otherwise the request gets OPERATION_DENIED.
        /// </summary>
        private void CheckOfflineAccess(SecurityKey securityKey)
        {
            // Check period and remaining credentials
            if (DateTime.Parse(securityKey.ExpireTime) < DateTime.Now)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_OPERATION_DENIED);
            }

            int credits = Convert.ToInt32(securityKey.MaxAttempts);
            if (credits <= 0)
            {
                throw new CTAPException(CtapStatusCode.CTAP2_ERR_OPERATION_DENIED);
            }
        }

        /// <summary>
        /// The random string is stored as it is and becomes the HMAC key that ValidatePinAuth uses
        /// for the next assertion.
        /// </summary>
        private string GeneratePinToken()
        {
            string token = Utils.GenerateRandomData(32);
            SecurityKey securityKey = SecurityKey.FindById(securityKeyId);
            securityKey.PinToken = token;
            securityKey.Save();
            return token;
        }
        
        /// <summary>
        /// The value returned is the count before the increment. For example, a stored "7" puts 7
        /// into the authenticator data and leaves "8" saved.
        /// </summary>
        private byte[] GetSignCount()
        {
            Credential credential = SecurityKey.FindById(securityKeyId).Credential;
            int signCount = Convert.ToInt32(credential.SignCount);
            credential.SignCount = (signCount + 1).ToString();
            credential.Save();
            return Utils.IntegerToByteArray(signCount, 4);
        }

        /// <summary>
        /// One use is taken from MaxAttempts. Once it reaches 0, CheckOfflineAccess denies every
        /// further assertion.
        /// </summary>
        private void UpdateMaxAttempts()
        {
            SecurityKey securityKey = SecurityKey.FindById(securityKeyId);
            int credits = Convert.ToInt32(securityKey.MaxAttempts);
            credits--;
            securityKey.MaxAttempts = credits.ToString();
            securityKey.Save();
        }
    }
}
