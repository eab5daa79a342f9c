/*
 * Holds an EC2 public key that is read from or written back to its COSE_Key integer-label map, and
 * also gives it as the uncompressed-point hex used for the shared secret.
 */
using PeterO.Cbor;
using System.Collections.Generic;
using Fido.Utilities;
using static Fido.Constants.COSE;

namespace Fido.Encryption
{
    /// <summary>
    /// An EC2 public key in its COSE_Key map form: 1 kty, 3 alg, -1 crv, -2 x, -3 y.
    /// </summary>
    public class COSE_KEY
    {
        public KeyType KeyType { get; }
        public Algorithm Algorithm { get; }
        public EllipticCurve Curve { get; }
        public byte[] X { get; }
        public byte[] Y { get; }

        /// <summary>
        /// All five labels must be present, or the dictionary indexer throws KeyNotFoundException.
        /// The enum casts accept any integer without checking that it is a defined value.
        /// </summary>
        public COSE_KEY(Dictionary<int, CBORObject> map)
            : this((KeyType)map[1].AsInt32Value(), (Algorithm)map[3].AsInt32Value(),
                  (EllipticCurve)map[-1].AsInt32Value(), map[-2].GetByteString(), map[-3].GetByteString())
        {
        }

        public COSE_KEY(KeyType keyType, Algorithm algorithm, EllipticCurve curve, byte[] x, byte[] y)
        {
            KeyType = keyType;
            Algorithm = algorithm;
            Curve = curve;
            X = x;
            Y = y;
        }

        /// <summary>
        /// Writes the enums as plain ints and the coordinates as raw byte arrays, under the same
        /// labels the map constructor reads.
        /// </summary>
        public Dictionary<int, object> GetDictionary()
        {
            return new Dictionary<int, object>
            {
                { 1, (int)KeyType },
                { 3, (int)Algorithm },
                { -1, (int)Curve },
                { -2, X },
                { -3, Y }
            };
        }

        /// <summary>
        /// The uncompressed point as hex, "04" + X + Y, which ECDsaCrypto takes.
        /// </summary>
        public override string ToString()
        {
            // X and Y are written as they are, without padding: two 32-byte coordinates give 2 +
            // 64 + 64 = 130 hex characters, and a shorter coordinate gives a shorter string.
            return "04" + Utils.ByteArrayToString(X) + Utils.ByteArrayToString(Y);
        }
    }
}
