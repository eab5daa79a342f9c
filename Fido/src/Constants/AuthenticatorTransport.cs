namespace Fido.Constants
{
    /// <summary>
    /// Specification and location of key from which an Authenticator can be
    /// accessed
    /// </summary>
    public enum AuthenticatorTransport
    {
        /// <summary>
        /// No explicit values, so USB is 0, NFC 1, BLE 2; reordering changes them.
        /// </summary>
        USB,
        NFC,
        BLE
    }
}
