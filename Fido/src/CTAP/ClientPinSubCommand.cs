namespace Fido.CTAP
{
    /// <summary>
    /// The sub-command for an AuthenticatorClientPin request
    /// </summary>
    public enum ClientPinSubCommand
    {
        /// <summary>
        /// Values run from 0x01 to 0x05 and must equal the bytes the authenticator expects.
        /// </summary>
        GetRetries = 0x01,
        GetKeyAgreement = 0x02,
        SetPin = 0x03,
        ChangePin = 0x04,
        GetPinToken = 0x05
    }
}
