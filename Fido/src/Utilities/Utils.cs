using System;
using System.Security.Cryptography;

namespace Fido.Utilities
{
    public static class Utils
    {
        /// <summary>
        /// Lower-case hex, two characters per byte.
        /// </summary>
        public static string ByteArrayToString(byte[] byteArray)
        {
            return Convert.ToHexStringLower(byteArray);
        }

        /// <summary>
        /// Null or empty gives an empty array; an odd length gets a trailing '0'.
        /// </summary>
        public static byte[] StringToByteArray(string strByteArray)
        {
            if (string.IsNullOrEmpty(strByteArray))
                return new byte[0];
            return Convert.FromHexString(strByteArray.Length % 2 == 0 ? strByteArray : strByteArray + "0");
        }

        /// <summary>
        /// Hex of length random bytes.
        /// </summary>
        public static string GenerateRandomData(int length)
        {
            return ByteArrayToString(RandomNumberGenerator.GetBytes(length));
        }

        /// <summary>
        /// Bits given one per element (0 or 1), most significant first.
        /// </summary>
        public static int ByteArrayToInteger(byte[] bits)
        {
            int result = 0;
            foreach (byte bit in bits)
                result = (result << 1) | bit;
            return result;
        }

        /// <summary>
        /// Big-endian, left-padded with zeros to size bytes.
        /// </summary>
        public static byte[] IntegerToByteArray(int value, int size)
        {
            byte[] result = new byte[size];
            for (int i = size - 1; i >= 0 && value > 0; i--, value >>= 8)
                result[i] = (byte)value;
            return result;
        }
    }
}
