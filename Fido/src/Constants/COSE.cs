namespace Fido.Constants
{
    /// <summary>
    /// COSE key labels' values (RFC 8152) for the EC2 P-256 keys of CTAP2.
    /// </summary>
    public class COSE
    {
        public enum KeyType
        {
            EC2 = 2
        }

        public enum Algorithm
        {
            ES256 = -7
        }

        public enum EllipticCurve
        {
            P256 = 1
        }
    }
}
