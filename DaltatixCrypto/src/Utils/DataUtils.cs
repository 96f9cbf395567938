/*
 * Converts between byte arrays and hexadecimal text, writing upper-case digits and reading either
 * case.
 */
using System;
using System.Linq;

namespace Daltatix.Crypto.Utils
{
    public class DataUtils
    {
        // Summary:
        //     Convert a byte array to a hexadecimal string.
        public static string ByteArrayToHexString(byte[] bytes)
        {
            // Empty input throws just like null, so an empty array never yields an empty string.
            if (bytes == null || bytes.Length == 0)
            {
                throw new NullReferenceException("No data to convert. Check bytes input.");
            }
            string hexChars = "0123456789ABCDEF";

            var stringBuilder = new System.Text.StringBuilder(bytes.Length * 2);

            foreach (byte b in bytes)
            {
                // The high nibble comes first: 0x3C gives indexes 3 then 12, i.e. "3C".
                stringBuilder.Append(hexChars[b >> 4]);
                stringBuilder.Append(hexChars[b & 0xF]);
            }
            return stringBuilder.ToString();
        }

        //
        // Summary:
        //     Convert a hexadecimal string to byte array that data contains inside.
        //
        // Parameters:
        //  hex: data to convert.
        //
        //
        // Returns:
        //     Byte array result
        public static byte[] HexStringToByteArray(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                throw new NullReferenceException("No data to convert. Check Hex input.");
            }
            // This check must come first, since the table lookup below would index out of range on
            // non-hex characters.
            if (hex.Length % 2 != 0 || !hex.All(Uri.IsHexDigit))
            {
                throw new ArgumentException("Not a hex string. Check Hex input.", "hex");
            }

            byte[] bytes = new byte[hex.Length / 2];
            // Indexed by the upper-cased character minus '0': digits land at 0 to 9, the seven
            // characters between '9' and 'A' hold unused zeros at 10 to 16, and 'A' to 'F' sit at
            // 17 to 22.
            int[] hexValue = new int[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09,
                                         0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                         0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F };

            for (int x = 0, i = 0; i < hex.Length; i += 2, x += 1)
            {
                // For "3c", '3' gives 3 and 'C' gives index 19, value 0x0C, so the byte is 0x3C.
                bytes[x] = (byte)((hexValue[Char.ToUpper(hex[i + 0]) - '0'] << 4) |
                                   hexValue[Char.ToUpper(hex[i + 1]) - '0']);
            }
            return bytes;
        }
    }
}
