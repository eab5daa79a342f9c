/*
 * Produces random hex strings from a cryptographic random number generator, two lowercase hex
 * digits per requested byte, so length 6 gives 12 characters and length 0 an empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace BluetoothHandler
{
    public static class Utils
    {
        public static string GenerateRandomData(uint length)
        {
            var buf = new byte[length];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(buf);
            }

            var hex = new StringBuilder();
            foreach (var b in buf)
            {
                hex.AppendFormat("{0:x2}", b);
            }

            return hex.ToString();
        }
    }
}
