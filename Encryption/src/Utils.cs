/*
 * Converts between byte arrays and lower-case hex strings, two characters per byte. An odd-length
 * string is padded with a trailing zero digit.
 */
using System;
using System.Text;

namespace Encryption
{
    class Utils
    {
        public static byte[] StringToByteArray(string strByteArray)
        {
            if (string.IsNullOrEmpty(strByteArray))
                return new byte[] { };
                byte[] array = new byte[strByteArray.Length / 2];
                // An odd length gets a '0' appended, so "abc" becomes "abc0" and gives {0xAB,
                // 0xC0}.
                if (strByteArray.Length % 2 != 0)
                {
                    array = new byte[strByteArray.Length / 2 + 1];
                    strByteArray = strByteArray + "0";
                }
                for (int i = 0; i < strByteArray.Length; i += 2)
                {
                    // A non-hex character makes Convert.ToByte throw FormatException, which is not
                    // caught here.
                    array[i / 2] = Convert.ToByte(strByteArray.Substring(i, 2), 16);
                }
                return array;

        }


        public static string ByteArrayToString(byte[] byteArray)
        {
            try
            {
                var hex = new StringBuilder(byteArray.Length * 2);
                foreach (byte b in byteArray)
                    hex.AppendFormat("{0:x2}", b);

                return hex.ToString();
            }
            catch
            {
                // A null array fails at byteArray.Length and ends here, so the caller gets null
                // instead of an exception.
                return null;
            }
        }
    }
}
