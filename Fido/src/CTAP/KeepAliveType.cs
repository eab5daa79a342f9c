namespace Fido.CTAP
{
    /// <summary>
    /// Identifies the current state of an /Os CTAP 2.0 Response
    /// </summary>
    /// <remarks>
    /// Identifies a CBOR Response Payload (not the overall status as in
    /// the USB-HID and BLE systems).
    /// https://fidoalliance.org/specs/fido-v2.0-ps-20150904/
    /// fido-client-to-authenticator-protocol-v2.0-ps-20150521.
    /// html#authenticator-responses
    /// </remarks>
    public enum KeepAliveType
    {
        /// <summary>
        /// Only two states exist; casting any other status byte yields a value with no named
        /// member.
        /// </summary>
        ProcessPending = 0x01,
        UpNeeded = 0x02
    }
}
