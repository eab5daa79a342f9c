namespace Fido.Constants
{
    /// <summary>
    /// Defines the range of capabilities that may (or may not) be supported by
    /// a FIDO Authenticator
    /// </summary>
    /// <remarks>
    /// https://fidoalliance.org/specs/fido-v2.0-ps-20150904/
    /// fido-client-to-authenticator-protocol-v2.0-ps-20150521.
    /// html#authenticator-apdu-get-info
    /// </remarks>
    public enum CapabilityFlag
    {
        /// <summary>
        /// Each value is one bit, so a capability byte is tested with bitwise AND.
        /// </summary>
        Wink = 0x01,
        Cbor = 0x04,
        Nmsg = 0x08
    }
}
