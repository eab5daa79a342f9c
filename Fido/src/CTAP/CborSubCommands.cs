/*
 * Maps CTAP CBOR sub-command names to their one-byte command codes.
 */
namespace Fido.CTAP
{
    public enum CborSubCommands
    {
        MakeCredential = 0x01,
        GetAssertion = 0x02,
        GetInfo = 0x04,
        AuthenticatorClientPin = 0x06,
        Reset = 0x07,
        GetNextAssertion = 0x08
    }
}
