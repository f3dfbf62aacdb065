/*
 * Converts between byte arrays and hexadecimal strings, two digits per byte.
 */
using System;

namespace DZQZ.SignBase
{
    class StringUtil
    {
        //
        // Summary:
        //     convert bytes to hexstring
        //
        // Parameters:
        //   bytes:
        //     Byte array.
        //
        //   bytesLen:
        //     Byte array length.
        //
        // Returns:
        //     hexstring
        public static string ByteToHexStr(byte[] bytes, int bytesLen)
        {
            // Writes the first bytesLen bytes as two lowercase hex digits each, so {0x0A, 0xFF}
            // with length 2 gives "0aff". Null bytes yields an empty string, and a bytesLen above
            // bytes.Length throws IndexOutOfRangeException.
            string returnStr = "";
            if (bytes != null)
            {
                for (int i = 0; i < bytesLen; i++)
                {
                    returnStr += bytes[i].ToString("x2");
                }
            }
            return returnStr;
        }

        //
        // Summary:
        //     convert hexstring to bytes
        //
        // Parameters:
        //   hexString:
        //
        // Returns:
        //     bytes
        public static byte[] HexStrToByte(string hexString)
        {
            // Removes spaces first, so "0a ff" parses as {0x0A, 0xFF}. An odd digit count returns
            // null, and a non-hex pair makes Convert.ToByte throw FormatException.
            hexString = hexString.Replace(" ", "");
            if (hexString.Length % 2 != 0)
            {
                return null;
            }

            /* 分配byte[]空间 */
            byte[] resBytes = new byte[hexString.Length / 2];

            /* hex字符串转byte */
            for (int i = 0; i < resBytes.Length; i++)
            {
                resBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }

            return resBytes;
        }
    }
}
