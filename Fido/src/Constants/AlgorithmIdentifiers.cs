namespace Fido.Constants
{
    /// <summary>
    /// Values to specify cryptographic algorithms to be used to generate new
    /// Credentials
    /// </summary>
    public enum AlgorithmIdentifiers
    {
        /// <summary>
        /// Values are signed and mostly negative, so the underlying type must stay signed to hold
        /// -65535.
        /// </summary>
        RSA_SHA1 = -65535,
        RSA_SHA512 = -259,
        RSA_SHA384 = -258,
        RSA_SHA256 = -257,
        ECDH_SHA256 = -25,
        ECDSA_SHA256 = -7,
        AES_256KW = -5,
        AES_192KW = -4,
        AES_128KW = -3,
        /// <summary>
        /// Positive and negative identifiers interleave with gaps, so the numbers cannot be derived
        /// arithmetically.
        /// </summary>
        AES_128GCM = 1,
        AES_192GCM = 2,
        AES_256GCM = 3,
        HMAC_SHA256 = 5,
        HMAC_SHA384 = 6,
        HMAC_SHA512 = 7,
        AES_MAC128_64 = 14,
        AES_MAC256_64 = 15,
        CHACHA = 24,
        AES_MAC128_128 = 25,
        AES_MAC256_128 = 26
    }
}
