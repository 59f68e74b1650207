using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Numerics;

namespace CoreLib.Utils
{
    /// <summary>
    /// Readers and writers for packed BCD and two fixed byte-rearranging orders. The Read and Write
    /// pairs of each order are inverses.
    /// </summary>
    public static class BinaryPrimitivesExtensions
    {
        #region BCD16解析
        /// <summary>
        /// 以BCD16码方式解析<see cref="ushort"/>
        /// </summary>
        /// <param name="slice">数据切片</param>
        /// <exception cref="ArgumentOutOfRangeException">范围错误</exception>
        /// <returns></returns>
        public static ushort ReadUBcd16(ReadOnlySpan<byte> slice)
        {
            // Only the first two bytes are read, with the high nibble first. For example, 0x12
            // 0x34 gives 1234.
            if (slice.Length < 2)
            {
                throw new ArgumentOutOfRangeException("Length of slice must >= 2.");
            }

            ushort num = 0;
            for (var j = 0; j < 2; j++)
            {
                num *= 100;
                num += (ushort)((slice[j] >> 4) * 10);
                num += (ushort)(slice[j] & 0xF);
            }

            return num;
        }
        #endregion

        #region BCD32解析
        /// <summary>
        /// 以BCD32码方式解析<see cref="uint"/>
        /// </summary>
        /// <param name="slice">数据切片</param>
        /// <exception cref="ArgumentOutOfRangeException">范围错误</exception>
        /// <returns></returns>
        public static uint ReadUBcd32(ReadOnlySpan<byte> slice)
        {
            // Only the first four bytes are read. For example, 0x12 0x34 0x56 0x78 gives 12345678.
            if (slice.Length < 4)
            {
                throw new ArgumentOutOfRangeException("Length of slice must >= 4.");
            }

            uint num = 0;
            for (var j = 0; j < 4; j++)
            {
                num *= 100;
                num += (uint)((slice[j] >> 4) * 10);
                num += (uint)(slice[j] & 0xF);
            }

            return num;
        }
        #endregion

        #region BCD64解析
        /// <summary>
        /// 以BCD64码方式解析<see cref="ulong"/>
        /// </summary>
        /// <param name="slice">数据切片</param>
        /// <exception cref="ArgumentOutOfRangeException">范围错误</exception>
        /// <returns></returns>
        public static ulong ReadUBcd64(ReadOnlySpan<byte> slice)
        {
            // Only the first eight bytes are read, with two decimal digits per byte from the most
            // significant byte on.
            if (slice.Length < 8)
            {
                throw new ArgumentOutOfRangeException("Length of slice must >= 8.");
            }

            ulong num = 0;
            for (var j = 0; j < 8; j++)
            {
                num *= 100;
                num += (ulong)((slice[j] >> 4) * 10);
                num += (ulong)(slice[j] & 0xF);
            }

            return num;
        }
        #endregion

        #region 大端序读取
        /// <summary>
        /// Reads a structure of type <see cref="int"/> as big endian whith byte order swap.
        /// </summary>
        /// <param name="span">The readonly span from which to read.</param>
        /// <returns>The big endian representation of the value.</returns>
        public static int ReadInt32BigEndianSwap(ReadOnlySpan<byte> span)
            => ReverseEndiannessSwap(MemoryMarshal.Read<int>(span));

        /// <summary>
        /// Reads a structure of type <see cref="uint"/> as big endian whith byte order swap.
        /// </summary>
        /// <param name="span">The readonly span from which to read.</param>
        /// <returns>The big endian representation of the value.</returns>
        public static uint ReadUInt32BigEndianSwap(ReadOnlySpan<byte> span)
            => ReverseEndiannessSwap(MemoryMarshal.Read<uint>(span));

        /// <summary>
        /// Reads a structure of type <see cref="float"/> as big endian whith byte order swap.
        /// </summary>
        /// <param name="span">The readonly span from which to read.</param>
        /// <returns>The big endian representation of the value.</returns>
        public static float ReadSingleBigEndianSwap(ReadOnlySpan<byte> span)
            => BitConverter.Int32BitsToSingle(ReverseEndiannessSwap(MemoryMarshal.Read<int>(span)));

        /// <summary>
        /// Reads a structure of type <see cref="double"/> as big endian whith byte order swap.
        /// </summary>
        /// <param name="span">The readonly span from which to read.</param>
        /// <returns>The big endian representation of the value.</returns>
        public static double ReadDoubleBigEndianSwap(ReadOnlySpan<byte> span)
            => BitConverter.Int64BitsToDouble(ReverseEndiannessSwap(MemoryMarshal.Read<long>(span)));

        /// <summary>
        /// Reads a structure of type <see cref="long"/> as big endian whith byte order swap.
        /// </summary>
        /// <param name="span">The readonly span from which to read.</param>
        /// <returns>The big endian representation of the value.</returns>
        public static long ReadInt64BigEndianSwap(ReadOnlySpan<byte> span)
            => ReverseEndiannessSwap(MemoryMarshal.Read<long>(span));

        /// <summary>
        /// Reads a structure of type <see cref="ulong"/> as big endian whith byte order swap.
        /// </summary>
        /// <param name="span">The readonly span from which to read.</param>
        /// <returns>The big endian representation of the value.</returns>
        public static ulong ReadUInt64BigEndianSwap(ReadOnlySpan<byte> span)
            => ReverseEndiannessSwap(MemoryMarshal.Read<ulong>(span));
        #endregion

        #region 小端序读取

        /// <summary>
        /// Reads a structure of type <see cref="int"/> as little endian whith byte order swap.
        /// </summary>
        /// <param name="span">The readonly span from which to read.</param>
        /// <returns>The little endian representation of the value.</returns>
        public static int ReadInt32LittleEndianSwap(ReadOnlySpan<byte> span)
            => ReverseSwap(MemoryMarshal.Read<int>(span));

        /// <summary>
        /// Reads a structure of type <see cref="uint"/> as little endian whith byte order swap.
        /// </summary>
        /// <param name="span">The readonly span from which to read.</param>
        /// <returns>The little endian representation of the value.</returns>
        public static uint ReadUInt32LittleEndianSwap(ReadOnlySpan<byte> span)
            => ReverseSwap(MemoryMarshal.Read<uint>(span));

        /// <summary>
        /// Reads a structure of type <see cref="float"/> as little endian whith byte order swap.
        /// </summary>
        /// <param name="span">The readonly span from which to read.</param>
        /// <returns>The little endian representation of the value.</returns>
        public static float ReadSingleLittleEndianSwap(ReadOnlySpan<byte> span)
            => BitConverter.Int32BitsToSingle(ReverseSwap(MemoryMarshal.Read<int>(span)));

        /// <summary>
        /// Reads a structure of type <see cref="double"/> as little endian whith byte order swap.
        /// </summary>
        /// <param name="span">The readonly span from which to read.</param>
        /// <returns>The little endian representation of the value.</returns>
        public static double ReadDoubleLittleEndianSwap(ReadOnlySpan<byte> span)
            => BitConverter.Int64BitsToDouble(ReverseSwap(MemoryMarshal.Read<long>(span)));

        /// <summary>
        /// Reads a structure of type <see cref="long"/> as little endian whith byte order swap.
        /// </summary>
        /// <param name="span">The readonly span from which to read.</param>
        /// <returns>The little endian representation of the value.</returns>
        public static long ReadInt64LittleEndianSwap(ReadOnlySpan<byte> span)
            => ReverseSwap(MemoryMarshal.Read<long>(span));

        /// <summary>
        /// Reads a structure of type <see cref="ulong"/> as little endian whith byte order swap.
        /// </summary>
        /// <param name="span">The readonly span from which to read.</param>
        /// <returns>The little endian representation of the value.</returns>
        public static ulong ReadUInt64LittleEndianSwap(ReadOnlySpan<byte> span)
            => ReverseSwap(MemoryMarshal.Read<ulong>(span));
        #endregion

        #region BCD16写入

        /// <summary> 
        /// 以BCD16码方式写入<see cref="ushort"/>
        /// </summary>
        /// <param name="slice">数据切片</param>
        /// <param name="num">写入值</param>
        /// <exception cref="ArgumentOutOfRangeException">范围错误</exception>
        /// <exception cref="InvalidOperationException">不存在的类型</exception>
        /// <returns></returns>
        public static void WriteUBcd16(Span<byte> slice, ushort num)
        {
            // Four BCD digits fit in two bytes, so 9999 is the largest value that can be written.
            if (num >= 0 && num <= 9999)
            {
                if (slice.Length < 2)
                {
                    throw new ArgumentOutOfRangeException("Length of slice must >= 2.");
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("Number out of range.");
            }

            // The whole slice is zeroed first because the digits are OR-ed in. Bytes past the
            // first two end up zero.
            slice.Fill(0);
            ushort tmp = num;
            int i = 0;

            do
            {
                // Digits are taken from the least significant end. Odd steps fill the low nibble
                // and even steps the high nibble, moving toward byte 0. For example, 1234 gives
                // 0x12 0x34.
                tmp = (ushort)(num / (ushort)Math.Pow(10, i++));
                var single = tmp % 10;
                slice[(1 - ((i - 1) / 2))] |= (byte)((i % 2 == 0) ? single << 4 : single);
            }
            while (tmp >= 10);
        }
        #endregion

        #region BCD32写入
        /// <summary>
        /// 以BCD32码方式写入<see cref="uint"/>
        /// </summary>
        /// <param name="slice">数据切片</param>
        /// <param name="num">写入值</param>
        /// <exception cref="ArgumentOutOfRangeException">范围错误</exception>
        /// <exception cref="InvalidOperationException">不存在的类型</exception>
        /// <returns></returns>
        public static void WriteUBcd32(Span<byte> slice, uint num)
        {
            // Eight BCD digits fit in four bytes, so 99999999 is the largest value.
            if (num >= 0 && num <= 99999999)
            {
                if (slice.Length < 4)
                {
                    throw new ArgumentOutOfRangeException("Length of slice must >= 4.");
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("Number out of range.");
            }

            slice.Fill(0);
            uint tmp = num;
            int i = 0;

            do
            {
                // This works the same way as the 16-bit writer. For example, 12345678 gives 0x12
                // 0x34 0x56 0x78 in bytes 0 to 3.
                tmp = num / (uint)Math.Pow(10, i++);
                var single = (int)(tmp % 10);
                slice[(3 - ((i - 1) / 2))] |= (byte)((i % 2 == 0) ? single << 4 : single);
            }
            while (tmp >= 10);
        }
        #endregion

        #region BCD64写入
        /// <summary>
        /// 以BCD64码方式写入<see cref="ulong"/>
        /// </summary>
        /// <param name="num">写入值</param>
        /// <exception cref="ArgumentOutOfRangeException">范围错误</exception>
        /// <exception cref="InvalidOperationException">不存在的类型</exception>
        /// <returns></returns>
        public static void WriteUBcd64(ulong num, Span<byte> slice)
        {
            // Sixteen BCD digits fit in eight bytes. Note that the argument order here is num
            // first, then slice, unlike the 16 and 32-bit writers.
            if (num >= 0 && num <= 9999999999999999)
            {
                if (slice.Length < 8)
                {
                    throw new ArgumentOutOfRangeException("Length of slice must >= 8.");
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("Number out of range.");
            }

            slice.Fill(0);
            ulong tmp = num;
            int i = 0;

            do
            {
                // Math.Pow returns a double, and it is cast back before the integer division.
                tmp = num / (ulong)Math.Pow(10, i++);
                var single = (int)(tmp % 10);
                slice[(7 - ((i - 1) / 2))] |= (byte)((i % 2 == 0) ? single << 4 : single);
            }
            while (tmp >= 10);
        }
        #endregion

        #region 大端序写入

        /// <summary>
        /// Writes a value with byte order swap as big endian to a span.
        /// </summary>
        /// <param name="destination">The span to write the value to.</param>
        /// <param name="value">The value to be written.</param>
        public static void WriteInt64BigEndianSwap(Span<byte> destination, long value)
        {
            // The value is swapped first and then written in machine order, which mirrors
            // ReadInt64BigEndianSwap.
            value = ReverseEndiannessSwap(value);
            MemoryMarshal.Write(destination, ref value);
        }

        /// <summary>
        /// Writes a value with byte order swap as big endian to a span.
        /// </summary>
        /// <param name="destination">The span to write the value to.</param>
        /// <param name="value">The value to be written.</param>
        public static void WriteUInt64BigEndianSwap(Span<byte> destination, ulong value)
        {
            value = ReverseEndiannessSwap(value);
            MemoryMarshal.Write(destination, ref value);
        }

        /// <summary>
        /// Writes a value with byte order swap as big endian to a span.
        /// </summary>
        /// <param name="destination">The span to write the value to.</param>
        /// <param name="value">The value to be written.</param>
        public static void WriteInt32BigEndianSwap(Span<byte> destination, int value)
        {
            value = ReverseEndiannessSwap(value);
            MemoryMarshal.Write(destination, ref value);
        }

        /// <summary>
        /// Writes a value with byte order swap as big endian to a span.
        /// </summary>
        /// <param name="destination">The span to write the value to.</param>
        /// <param name="value">The value to be written.</param>
        public static void WriteUInt32BigEndianSwap(Span<byte> destination, uint value)
        {
            value = ReverseEndiannessSwap(value);
            MemoryMarshal.Write(destination, ref value);
        }

        /// <summary>
        /// Writes a value with byte order swap as big endian to a span.
        /// </summary>
        /// <param name="destination">The span to write the value to.</param>
        /// <param name="value">The value to be written.</param>
        public static void WriteDoubleBigEndianSwap(Span<byte> destination, double value)
        {
            // The IEEE bits are swapped, not the numeric value, so the round trip through
            // ReadDoubleBigEndianSwap is bit-exact.
            var temp = ReverseEndiannessSwap(BitConverter.DoubleToInt64Bits(value));
            MemoryMarshal.Write(destination, ref temp);
        }

        /// <summary>
        /// Writes a value with byte order swap as big endian to a span.
        /// </summary>
        /// <param name="destination">The span to write the value to.</param>
        /// <param name="value">The value to be written.</param>
        public static void WriteSingleBigEndianSwap(Span<byte> destination, float value)
        {
            var temp = ReverseEndiannessSwap(BitConverter.SingleToInt32Bits(value));
            MemoryMarshal.Write(destination, ref temp);
        }

        /// <summary>
        /// Flips the endianness of the given integer.
        /// </summary>
        /// <param name="value">The value to reverse endianness</param>
        /// <returns>New value with reversed endianness of the specified integer.</returns>
        public static int ReverseEndiannessSwap(int value) => (int)ReverseEndiannessSwap((uint)value);

        /// <summary>
        /// Flips the endianness of the given integer.
        /// </summary>
        /// <param name="value">The value to reverse endianness</param>
        /// <returns>New value with reversed endianness of the specified integer.</returns>
        public static uint ReverseEndiannessSwap(uint value) =>
            // This takes advantage of common architectures being little endian & having fast rotate operations
            // begin [aa bb cc dd]
            BitOperations.RotateRight(value & 0xFFFF0000u, 16) // [00 00 aa bb]
            + BitOperations.RotateLeft(value & 0x0000FFFFu, 16); // [cc dd aa bb]

        /// <summary>
        /// Flips the endianness of the given integer.
        /// </summary>
        /// <param name="value">The value to reverse endianness</param>
        /// <returns>New value with reversed endianness of the specified integer.</returns>
        public static long ReverseEndiannessSwap(long value) => (long)ReverseEndiannessSwap((ulong)value);

        /// <summary>
        /// Flips the endianness of the given integer.
        /// </summary>
        /// <param name="value">The value to reverse endianness</param>
        /// <returns>New value with reversed endianness of the specified integer.</returns>
        public static ulong ReverseEndiannessSwap(ulong value)
        {
            // Operation is same regardless of operand signedness therefore perform as ulong for constant folding.
            return ((ulong)ReverseEndiannessSwap((uint)value) << 32) +
                    ReverseEndiannessSwap((uint)(value >> 32));
        }
        #endregion

        #region 小端序写入

        /// <summary>
        /// Writes a value with byte order swap as little endian to a span.
        /// </summary>
        /// <param name="destination">The span to write the value to.</param>
        /// <param name="value">The value to be written.</param>
        public static void WriteInt64LittleEndianSwap(Span<byte> destination, long value)
        {
            // The bytes inside each 16-bit pair are swapped and then written in machine order,
            // which mirrors ReadInt64LittleEndianSwap.
            value = ReverseSwap(value);
            MemoryMarshal.Write(destination, ref value);
        }

        /// <summary>
        /// Writes a value with byte order swap as little endian to a span.
        /// </summary>
        /// <param name="destination">The span to write the value to.</param>
        /// <param name="value">The value to be written.</param>
        public static void WriteUInt64LittleEndianSwap(Span<byte> destination, ulong value)
        {
            value = ReverseSwap(value);
            MemoryMarshal.Write(destination, ref value);
        }

        /// <summary>
        /// Writes a value with byte order swap as little endian to a span.
        /// </summary>
        /// <param name="destination">The span to write the value to.</param>
        /// <param name="value">The value to be written.</param>
        public static void WriteInt32LittleEndianSwap(Span<byte> destination, int value)
        {
            value = ReverseSwap(value);
            MemoryMarshal.Write(destination, ref value);
        }

        /// <summary>
        /// Writes a value with byte order swap as little endian to a span.
        /// </summary>
        /// <param name="destination">The span to write the value to.</param>
        /// <param name="value">The value to be written.</param>
        public static void WriteUInt32LittleEndianSwap(Span<byte> destination, uint value)
        {
            value = ReverseSwap(value);
            MemoryMarshal.Write(destination, ref value);
        }

        /// <summary>
        /// Writes a value with byte order swap as little endian to a span.
        /// </summary>
        /// <param name="destination">The span to write the value to.</param>
        /// <param name="value">The value to be written.</param>
        public static void WriteDoubleLittleEndianSwap(Span<byte> destination, double value)
        {
            var temp = ReverseSwap(BitConverter.DoubleToInt64Bits(value));
            MemoryMarshal.Write(destination, ref temp);
        }

        /// <summary>
        /// Writes a value with byte order swap as little endian to a span.
        /// </summary>
        /// <param name="destination">The span to write the value to.</param>
        /// <param name="value">The value to be written.</param>
        public static void WriteSingleLittleEndianSwap(Span<byte> destination, float value)
        {
            var temp = ReverseSwap(BitConverter.SingleToInt32Bits(value));
            MemoryMarshal.Write(destination, ref temp);
        }


        /// <summary>
        /// Flips the endianness of the given integer.
        /// </summary>
        /// <param name="value">The value to reverse endianness</param>
        /// <returns>New value with reversed endianness of the specified integer.</returns>
        public static int ReverseSwap(int value) => (int)ReverseSwap((uint)value);

        /// <summary>
        /// Flips the endianness of the given integer.
        /// </summary>
        /// <param name="value">The value to reverse endianness</param>
        /// <returns>New value with reversed endianness of the specified integer.</returns>
        public static uint ReverseSwap(uint value) =>
            // This takes advantage of common architectures being little endian & having fast rotate operations
            // begin [aa bb cc dd]
            BitOperations.RotateRight(value & 0xFF00FF00u, 8) // [00 aa 00 cc]
            + BitOperations.RotateLeft(value & 0x00FF00FFu, 8); // [bb aa dd cc]

        /// <summary>
        /// Flips the endianness of the given integer.
        /// </summary>
        /// <param name="value">The value to reverse endianness</param>
        /// <returns>New value with reversed endianness of the specified integer.</returns>
        public static long ReverseSwap(long value) => (long)ReverseSwap((ulong)value);

        /// <summary>
        /// Flips the endianness of the given integer.
        /// </summary>
        /// <param name="value">The value to reverse endianness</param>
        /// <returns>New value with reversed endianness of the specified integer.</returns>
        public static ulong ReverseSwap(ulong value)
        {
            // Operation is same regardless of operand signedness therefore perform as ulong for constant folding.
            return ReverseSwap((uint)value) + ((ulong)ReverseSwap((uint)(value >> 32)) << 32);
        }
        #endregion

    }
}
