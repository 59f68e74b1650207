/*
 * Converts integers to and from text in any base up to the length of a digit alphabet, and rounds
 * integers up to an even number. Encoding divides by the radix again and again and fills a char
 * buffer from its end. Decoding checks the text against a regex built from the allowed digits,
 * then folds the characters back into a long.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace CoreLib.Utils
{
    public static class DecimalExtension
    {
        /// <summary>
        /// 将10进制数字转换为任意进制
        /// </summary>
        /// <param name="decimalNumber">创建的 64 位有符号整数，或整数表示的数字不在指定范围内。</param>
        /// <param name="radix">指定年进制数字</param>
        /// <param name="digits">字符集</param>
        /// <returns>转换结果</returns>
        public static string DecimalToArbitrarySystem(this int decimalNumber, int radix, string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ")
            => DecimalToArbitrarySystem((long)decimalNumber, radix, digits);

        /// <summary>
        /// 将10进制数字转换为任意进制
        /// </summary>
        /// <param name="decimalNumber">创建的 64 位有符号整数，或整数表示的数字不在指定范围内。</param>
        /// <param name="radix">指定年进制数字</param>
        /// <param name="digits">字符集</param>
        /// <returns>转换结果</returns>
        public static string DecimalToArbitrarySystem(this long decimalNumber, int radix, string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ")
        {
            // The radix may not exceed the alphabet length, because every remainder must index a
            // character in digits.
            if (radix < 2 || radix > digits.Length)
                throw new ArgumentException("The radix must be >= 2 and <= " + digits.Length.ToString());

            if (decimalNumber == 0)
                return "0";

            // Filling backwards from slot 63 leaves the most significant digit first. 64 slots
            // hold even the base-2 form of a long's magnitude.
            int index = 63;

            long tmpNum = Math.Abs(decimalNumber);
            char[] Buffer = new char[64];

            // Example: 255 in radix 16 gives remainder 15 ('F') and quotient 15, then 'F' again,
            // so the result is "FF".
            for (; tmpNum != 0; tmpNum /= radix)
            {
                int mod = (int)(tmpNum % radix);
                Buffer[index--] = digits[mod];
            }

            string result = new string(Buffer, index + 1, 64 - index - 1);

            // Digits encode only the magnitude, so the sign is added as a prefix.
            if (decimalNumber < 0)
                result = "-" + result;

            return result;
        }

        /// <summary>
        /// 将任意进制数转换为10进制数字
        /// </summary>
        /// <param name="value">待转换的字符串	</param>
        /// <param name="radix">指定x进制数字</param>
        /// <param name="digits">字符集</param>
        /// <returns>转换结果</returns>
        public static long ArbitrarySystemToDecimal(this string value, int radix, string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ")
        {
            // The accepted characters are the first radix characters of digits; any other
            // character throws FormatException.
            Regex regex = new Regex("^(?:" + string.Join("|", digits.Take(radix).Select(c => Regex.Escape(c.ToString()))) + ")+$");

            if (!regex.IsMatch(value))
                throw new FormatException();

            // Example: "FF" in radix 16 gives 0*16+15 = 15, then 15*16+15 = 255. A '-' fails the
            // regex unless it is one of the digits.
            return value.Aggregate(0L, (result, i) => result * radix + digits.IndexOf(i));
        }

        public static int RoundEven(this int value, int least = default)
        {
            // Returns least when value is at or below it. Examples: 3 gives 4, -1 gives 0, and
            // RoundEven(5, 6) gives 6. An odd least such as 3 is returned unchanged.
            if (value <= least)
            {
                return least;
            }

            if (value % 2 == 0)
            {
                return value;
            }
            else
            {
                return value + 1;
            }
        }
    }
}
