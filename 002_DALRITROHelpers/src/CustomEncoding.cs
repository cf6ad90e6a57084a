/*
 * Transforms secret strings character by character so they are stored in a different form, and
 * reverses that form when reading them back. Only letters in the middle of the string are changed;
 * DecodedSecret undoes EncodedSecret. Both methods use the same position rule. A null argument
 * throws, and an empty string returns empty.
 */
using System;

namespace DALRITRO.Helpers
{
    public class CustomEncoding
    {
        public static string DecodedSecret(string safeSecret)
        {
            var cc = new char[safeSecret.Length];
            for (int i = 0; i < cc.Length; i++)
            {
                // The first 10 and the last 7 characters are copied unchanged. With length 20,
                // only indexes 10 to 12 change; strings of 17 characters or fewer come back
                // unchanged.
                if (i < 10 || i + 7 > cc.Length - 1)
                    cc[i] = safeSecret[i];
                else
                {
                    cc[i] = DecodeOp1(safeSecret[i]);
                }
            }
            return new String(cc);
        }
        public static string EncodedSecret(string actualSecret)
        {
            var cc = new char[actualSecret.Length];
            for (int i = 0; i < cc.Length; i++)
            {
                if (i < 10 || i + 7 > cc.Length - 1)
                    cc[i] = actualSecret[i];
                else
                {
                    cc[i] = EncodeOp1(actualSecret[i]);
                }
            }
            return new String(cc);
        }

        /// <summary>
        /// An uppercase letter becomes the lowercase letter one before it, wrapping 'A' to 'z'; 'B'
        /// becomes 'a'. A lowercase letter becomes its own uppercase.
        /// </summary>
        static char EncodeOp1(char c)
        {
            var ic = (int)c;
            if (ic >= 65 && ic <= 90) return ToLower(c, -1);           // A-Z (currently UPPER) 
            if (ic >= 97 && ic <= 122) return ToUpper(c, 0);         //a-z (lowercase) make UPPER 
            return c;
        }
        /// <summary>
        /// Exact inverse of EncodeOp1: uppercase returns to the same lowercase letter, and
        /// lowercase returns to the next uppercase letter, with 'z' wrapping to 'A'.
        /// </summary>
        static char DecodeOp1(char c)
        {
            var ic = (int)c;
            if (ic >= 65 && ic <= 90) return ToLower(c, 0);           // A-Z (currently UPPER) 
            if (ic >= 97 && ic <= 122) return ToUpper(c, 1);         //a-z (lowercase) make UPPER 
            return c;
        }



        static char ToUpper(char c, int offset)
        {
            var x = (char)c;
            bool isValidUpper = IsValidLower(x + offset);
            // Example: 'z' (122) with offset 1 gives 123, which is invalid, so 122 - 32 + 1 - 26 =
            // 65, 'A'.
            return Convert.ToChar(x - 32 + offset - (!isValidUpper ? 26 : 0));
        }

        static char ToLower(char c, int offset)
        {
            var x = (char)c;
            bool isValidUpper = IsValidUpper(x + offset);
            return Convert.ToChar(x + 32 + offset + (!isValidUpper ? 26 : 0));
        }
        static bool IsValidUpper(int i)
        {
            if (i < 65) return false;
            if (i > 90) return false;
            return true;
        }
        static bool IsValidLower(int i)
        {
            if (i < 97) return false;
            if (i > 122) return false;
            return true;
        }
    }
}
