namespace Fido.CTAP
{
    /// <summary>
    /// Defines commands used in the USB-HID version of the CTAP Protocol
    /// </summary>
    public enum CtapHidCommands
    {
        Init = 0x86,
        Msg = 0x83,
        Ping = 0x81,
        Cbor = 0x90,
        /// <summary>
        /// Cancel and KeepAlive differ from the Bluetooth values; pick the enum by
        /// transport.
        /// </summary>
        Cancel = 0x91,
        Error = 0xBF,
        KeepAlive = 0xBB
    }
}
