namespace Fido.CTAP
{
    /// <summary>
    /// Defines commands used in the Bluetooth Lower Energy version of the
    /// CTAP Protocol
    /// </summary>
    public enum CtapBleCommands
    {
        Init = 0x86,
        Msg = 0x83,
        Ping = 0x81,
        Cbor = 0x90,
        /// <summary>
        /// Cancel and KeepAlive differ from CtapHidCommands, so the two enums are not
        /// interchangeable.
        /// </summary>
        Cancel = 0xBE,
        Error = 0xBF,
        KeepAlive = 0x82
    }
}
