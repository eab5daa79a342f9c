// Stands in for the byte[] overload of starkbank-ecdsa's Ecdsa.sign that Encryption's ECDsaCrypto.Sign calls (the
// served 1.3.3 has only sign(string, PrivateKey)): ECDSA over SHA-256 by .NET, returned as the package's
// Signature (DER), as WebAuthn expects. Declared in Encryption's own namespace, where it comes before the
// package's Ecdsa, so no EllipticCurve namespace leaves Encryption (Fido has its own COSE.EllipticCurve).
using EllipticCurve;
using System.Security.Cryptography;

namespace Encryption
{
    internal static class Ecdsa
    {
        public static Signature sign(byte[] message, PrivateKey privateKey)
        {
            using (ECDsa ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = privateKey.toString() }))
            {
                return Signature.fromDer(ecdsa.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
            }
        }
    }
}
