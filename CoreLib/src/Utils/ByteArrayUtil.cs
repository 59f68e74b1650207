/*
 * Formats bytes as text. The hex dump has 16 bytes per row, each row starting with a three-digit
 * row number and ending with the printable characters. A simpler one-line hex list is also
 * offered. The array and memory overloads slice their input and pass it on to span-based
 * formatters.
 */
using System;
using System.Buffers;
using System.Linq;
using System.Text;

namespace CoreLib.Utils
{
    public static partial class ByteArrayUtil
    {
        public static string ToHexString(this byte[] bytes, int index = 0, int? length = null)
        {
            // A null or empty array gives an empty string. An index or length outside the array
            // throws from Slice.
            if (bytes == null || !bytes.Any())
                return string.Empty;
            return new ReadOnlySpan<byte>(bytes).Slice(index, length ?? bytes.Length - index).ToHexString();
        }

        public static string ToHexString(this IMemoryOwner<byte> memory, int? length = null)
            => memory.Memory.Slice(0, length ?? memory.Memory.Length).ToHexString();

        public static string ToHexString(this Memory<byte> memory) => ((ReadOnlySpan<byte>)memory.Span).ToHexString();

        public static string ToHexString(this ReadOnlySpan<byte> span)
        {
            var builder = new StringBuilder(span.Length * 3);
            var take = 16;

            for (var i = 0; i < Math.Ceiling(span.Length / (double)take); i++)
            {
                // This is the row number, not the byte offset: the third row prints "002" but
                // starts at byte 32.
                builder.Append(i.ToString("D3")).Append(' ');

                var temp = span.Slice(i * take, Math.Min(take, span.Length - i * take));

                foreach (var b in temp)
                {
                    builder.Append(b.ToString("X2")).Append(' ');
                }

                // A short last row gets three spaces per missing byte so the character column
                // lines up. Example: with 20 bytes, row 001 has 4 bytes and 12 pads.
                for (var j = 0; j < take - temp.Length; j++)
                {
                    builder.Append("  ").Append(' ');
                }

                foreach (var b in temp)
                {
                    builder.Append(WashingChar((char)b));
                }

                builder.AppendLine();
            }

            // Removes the final newline and any trailing spaces.
            return builder.ToString().TrimEnd(' ', '\r', '\n');
        }

        public static string ToSimpleHexString(this byte[] bytes, int index = 0, int? length = null, string separator = " ")
        {
            // Unlike ToHexString, a null or empty array here gives "[]".
            if (bytes == null || !bytes.Any())
                return "[]";
            return ToSimpleHexString(new ReadOnlySpan<byte>(bytes).Slice(index, length ?? bytes.Length - index), separator);
        }

        public static string ToSimpleHexString(this Memory<byte> memory) => ToSimpleHexString((ReadOnlySpan<byte>)memory.Span, " ");

        /// <summary>
        /// 非打印字符用_替换
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private static char WashingChar(char c)
        {
            // Only characters from ' ' to '~' (0x20 to 0x7E) pass through. Bytes above 0x7E also
            // become '_'.
            if (c <= '~' && c >= ' ')
                return c;
            return '_';
        }
    }
}
