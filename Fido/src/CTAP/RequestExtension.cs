using Fido.Encryption;
using PeterO.Cbor;
using System.Collections.Generic;

namespace Fido.CTAP
{
    /// <summary>
    /// The extensions of a GetAssertion request: the "hmac-secret" input {1: keyAgreement, 2: saltEnc, 3: saltAuth}.
    /// A missing or malformed entry throws, which the caller answers with CTAP1_ERR_INVALID_PARAMETER.
    /// </summary>
    public class RequestExtension
    {
        public COSE_KEY KeyAgreement { get; }
        public byte[] SaltEnc { get; }
        public byte[] SaltAuth { get; }

        public RequestExtension(Dictionary<string, CBORObject> extensions)
        {
            CBORObject hmacSecret = extensions["hmac-secret"];
            KeyAgreement = new COSE_KEY(hmacSecret[1].ToObject<Dictionary<int, CBORObject>>());
            SaltEnc = hmacSecret[2].GetByteString();
            SaltAuth = hmacSecret[3].GetByteString();
        }
    }
}
