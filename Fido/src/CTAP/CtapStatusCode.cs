namespace Fido.CTAP
{
    /// <summary>
    /// The status byte that leads every CTAP 2.0 response; the CTAP1 values are also the CTAPHID
    /// error codes.
    /// </summary>
    public enum CtapStatusCode : byte
    {
        OK = 0x00,
        CTAP1_ERR_INVALID_COMMAND = 0x01,
        CTAP1_ERR_INVALID_PARAMETER = 0x02,
        CTAP2_ERR_MISSING_PARAMETER = 0x14,
        CTAP2_ERR_OPERATION_DENIED = 0x27,
        CTAP2_ERR_KEEPALIVE_CANCEL = 0x2D,
        CTAP2_ERR_NO_CREDENTIALS = 0x2E,
        CTAP2_ERR_USER_ACTION_TIMEOUT = 0x2F,
        CTAP2_ERR_PIN_INVALID = 0x31,
        CTAP2_ERR_PIN_BLOCKED = 0x32,
        CTAP2_ERR_PIN_AUTH_INVALID = 0x33,
        CTAP2_ERR_PIN_AUTH_BLOCKED = 0x34,
        CTAP2_ERR_PIN_REQUIRED = 0x36,
        CTAP2_ERR_PIN_POLICY_VIOLATION = 0x37,
        CTAP1_ERR_OTHER = 0x7F,
        ERR_OTHER = CTAP1_ERR_OTHER
    }
}
