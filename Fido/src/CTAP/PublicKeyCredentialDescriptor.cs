/*
 * Carries one allowList entry's type, credential id and transports as given; the arrays are stored
 * by reference, not copied.
 */
using Fido.Constants;

namespace Fido.CTAP
{
    /// <summary>
    /// One entry of a request's allowList.
    /// </summary>
    public class PublicKeyCredentialDescriptor
    {
        public string Type { get; }
        public byte[] Id { get; }
        public AuthenticatorTransport[] Transports { get; }

        public PublicKeyCredentialDescriptor(string type, byte[] id, AuthenticatorTransport[] transports)
        {
            Type = type;
            Id = id;
            Transports = transports;
        }
    }
}
