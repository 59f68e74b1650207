/*
 * Converts between the raw register bytes of one point and a typed value, in both directions.
 * Reading starts in the constructor, which calls LazyGetValue, then GetDataCore, then the static
 * GetDataCore2. GetDataCore2 decodes by DataType, runs numeric results through CalFormula with the
 * polling formula, and sends bit ranges through ReadBitArray; the result is cached and GetData
 * hands it out. Writing uses From or FromString, which parse an entered value, apply the control
 * formula and write the bytes for the type into a pooled buffer before wrapping them in a new
 * instance. GetDataTypeLength sets the byte count the encoders produce, and the LiteDB attributes
 * let the stored fields go back through the BsonCtor constructor.
 */
using AutoMapper;
using CoreLib.Utils;
using Expressive;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.ViewModels;
using LiteDB;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ValmeTor.Internals
{
    /// <summary>
    /// Instances come from LiteDB through the BsonCtor constructor, from Clone, or from the static
    /// encoders. The cached value and the formula text are set once in the constructor, and rawData
    /// is replaced only by Dispose.
    /// </summary>
    internal class RawPointData : IDisposable
    {

        /// <summary>
        /// Bytes in device order. No byte swapping happens when they are stored; the AB_CD, CD_AB
        /// or DC_BA order of the type is applied only when GetDataCore2 reads them.
        /// </summary>
        private byte[] rawData;
        private readonly DataType dataType;
        /// <summary>
        /// Bit range S..E, read when the type is DT_多位, or DT_NONE with a range. The encoders store
        /// bitArrayItem.E here, so decoding extracts the same bits that were written.
        /// </summary>
        private readonly BitArrayDTO bitArray;
        private readonly string pollingFormula;
        private readonly bool? oldflag;

        /// <summary>
        /// The polling formula with %s already rewritten to [x]. It stays null when there is no
        /// formula, and CalFormula then only converts the number to double.
        /// </summary>
        private string expressive;

        /// <summary>
        /// The decoded value paired with the type it actually decoded as. For bit ranges this can
        /// differ from dataType, for example DT_多位 yielding DT_8位_无符号 or DT_16位_无符号.
        /// </summary>
        private (object? data, DataType) value;

        /// <summary>
        /// Set by the first Dispose call, so a second call does nothing.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// The parameter names raw, dt, ba, pf and of match the BsonField names below, which is how
        /// a stored document maps back onto this constructor.
        /// </summary>
        [BsonCtor]
        public RawPointData(byte[] raw, DataType dt, BitArrayDTO ba = null, string pf = null, bool? of = false)
        {
            // The array is kept as passed, not copied, so the caller and this instance share the
            // same bytes.
            rawData = raw;
            dataType = dt;
            bitArray = ba;
            pollingFormula = pf;
            // OldFlag is only stored, persisted and passed on by Clone; none of the decoding or
            // encoding paths here read it.
            oldflag = of;
            // Formulas use %s for the value, and Expressive reads it as the variable [x].
            if(pollingFormula != null) expressive = pollingFormula.Replace("%s", "[x]");
            // The value is decoded once here; later changes to the raw array are not reflected in
            // GetData.
            value = LazyGetValue();
        }

        /// <summary>
        /// Raw and RawMemory are BsonIgnore views over the same array; only RawDataBson is written
        /// to the database under the name raw.
        /// </summary>
        [BsonIgnore]
        public ReadOnlySpan<byte> Raw { get => rawData.AsSpan(); }
        [BsonIgnore]
        public ReadOnlyMemory<byte> RawMemory { get => rawData.AsMemory(); }
        [BsonField("raw")]
        public byte[] RawDataBson { get => rawData; }
        [BsonField("dt")]
        public DataType DataType { get => dataType; }
        [BsonField("ba")]
        public BitArrayDTO? BitArray { get => bitArray; }
        [BsonField("pf")]
        public string? PollingFormula { get => pollingFormula; }
        [BsonField("of")]
        public bool? OldFlag { get => oldflag; }

        /// <summary>
        /// The copy decodes again in its own constructor, so it gets its own cached value from the
        /// copied bytes.
        /// </summary>
        public RawPointData Clone()
        {
            // The byte array is copied, while the bit range object is passed by reference.
            return new RawPointData(rawData.ToArray(), dataType, bitArray, pollingFormula, oldflag);
        }

        /// <summary>
        /// Nothing is decoded here. The cached tuple is read, so repeated calls return the same
        /// boxed object, and later changes to the bytes do not show.
        /// </summary>
        public object? GetData(out DataType actualDataType)
        {
            actualDataType = value.Item2;
            return value.Item1;
        }

        /// <summary>
        /// The declared type is reported on failure, because the actual type cannot be known.
        /// </summary>
        public bool TryGetData(out object? data, out DataType? actualDataType)
        {
            // A failed decode is already stored as null data with the declared type, so in that
            // case this still returns true with data null. Callers that need to detect it must
            // check data for null.
            try
            {
                data = GetData(out DataType a);
                actualDataType = a;
                return true;
            }
            catch (Exception)
            {
                data = null;
                actualDataType = dataType;
                return false;
            }
        }

        /// <summary>
        /// Picks bits S..E (inclusive) out of the raw bytes. The bytes are reversed first so that
        /// BitArray index 0 is the lowest bit of the last byte. For {0x12, 0x34}, index 0 is the
        /// low bit of 0x34. One bit gives a bit type, up to 8 bits give a byte, and 9 to 16 bits
        /// give a 16-bit value.
        /// </summary>
        private static RawPointData? ReadBitArray(ReadOnlySpan<byte> rawData, BitArrayDTO? bitArray)
        {
            // A BitArray built from bytes orders the bits of each byte least significant first.
            // For raw {0x12, 0x34} the flattened list begins 0,0,1,0,1,1,0,0, which is 0x34 read
            // from low to high, and then continues with the bits of 0x12.
            var ba = new BitArray(rawData.ToArray().Reverse().AsEnumerable().ToArray()).Cast<bool>().ToArray();
            // A missing range throws here. When this runs during construction, LazyGetValue turns
            // the exception into a null value.
            if (bitArray == null) throw new ArgumentNullException("missing BitArray");
            // Skip and Take keep both ends of the range. With S = 2 and E = 5 on the list above,
            // indices 2..5 give 1,0,1,1.
            var sba = new BitArray(ba.Skip(bitArray.S).Take(bitArray.E - bitArray.S + 1).ToArray());
            // The selected bits are packed back into bytes, and the length of that array decides
            // which type is returned below.
            var bytes = sba.ConvertToBytes();
            if (bytes.Length == 1)
            {
                if (sba.Length == 1)
                    return new RawPointData(bytes, DataType.DT_EXT_Byte_Bit_0, null, null, false);
                else
                    return new RawPointData(bytes, DataType.DT_8位_无符号, null, null, false);
            }
            else if (bytes.Length == 2)
            {
                // The two bytes are reversed back to big-endian so that the 16-bit read returns
                // the value in the right order.
                return new RawPointData(bytes.Reverse().AsEnumerable().ToArray(), DataType.DT_16位_无符号, null, null, false);
            }
            // More than 16 selected bits fall back to an empty DT_NONE value.
            return From(DataType.DT_NONE, null, null, null);
        }

        /// <summary>
        /// Returns the type that ReadBitArray would produce for the current bytes, without building
        /// a new instance.
        /// </summary>
        private DataType ReadBitArrayDataType()
        {
            // This repeats the first steps of ReadBitArray on the instance's own bytes. Any change
            // to the bit selection or to the byte count cut-offs there must be mirrored here, or
            // GetActualDataType will disagree with the decoded value.
            var ba = new BitArray(rawData.Reverse().AsEnumerable().ToArray()).Cast<bool>().ToArray();
            if (bitArray == null) throw new ArgumentNullException("missing BitArray");
            var sba = new BitArray(ba.Skip(bitArray.S).Take(bitArray.E - bitArray.S + 1).ToArray());
            var bytes = sba.ConvertToBytes();
            if (bytes.Length == 1)
            {
                if (sba.Length == 1)
                    return DataType.DT_EXT_Byte_Bit_0;
                else
                    return DataType.DT_8位_无符号;
            }
            else if (bytes.Length == 2)
            {
                return DataType.DT_16位_无符号;
            }
            return DataType.DT_NONE;
        }

        /// <summary>
        /// Encodes an entered value into register bytes. The value is parsed, passed through the
        /// control formula and cast to the target type, then written in the byte order the type
        /// names. Returns null when the type has no fixed length (other than DT_NONE) or when no
        /// raw value is produced.
        /// </summary>
        internal static RawPointData? From(DataType dataType, string? controlFormula, object? value, BitArrayItem? bitArrayItem, ReadOnlyMemory<byte>? initBytes = default)
        {
            // rdataType starts as the requested type and is changed only for DT_位, so the returned
            // instance decodes with the type it was written for.
            var rdataType = dataType;
            var dataTypeLength = GetDataTypeLength(dataType);
            // Types mapped to 0 return null here, before value is parsed. DT_30字节_定位型 throws from
            // GetDataTypeLength instead of returning.
            if (dataTypeLength == 0 && dataType != DataType.DT_NONE) return null;
            // For numeric types, value is formatted through string interpolation and parsed back
            // as double, the control formula runs on that double, and Convert.ChangeType casts the
            // result to the register type. Integer targets round to nearest, with halves going to
            // even, and throw OverflowException when out of range. For example, 12.3 with %s*10
            // becomes 123 as a ushort. DT_位 matches strings exactly, so TRUE or " 1" throw
            // NotSupportedException. For DT_多位 a SelectValue on bitArrayItem wins over value.
            // DT_NONE gets a placeholder string, so raw is not null.
            var raw = dataType switch
            {
                DataType.DT_16位_无符号 => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(ushort)),
                DataType.DT_16位_有符号 => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(short)),
                DataType.DT_32位_有符号_AB_CD => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(int)),
                DataType.DT_32位_有符号_CD_AB => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(int)),
                DataType.DT_32位_有符号_DC_BA => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(int)),
                DataType.DT_32位_无符号_AB_CD => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(uint)),
                DataType.DT_32位_无符号_CD_AB => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(uint)),
                DataType.DT_32位_无符号_DC_BA => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(uint)),
                DataType.DT_32位_浮点数_AB_CD => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(float)),
                DataType.DT_32位_浮点数_CD_AB => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(float)),
                DataType.DT_32位_浮点数_DC_BA => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(float)),
                DataType.DT_64位_浮点数 => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(double)),
                DataType.DT_16位_BCD => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(ushort)),
                DataType.DT_32位_BCD => Convert.ChangeType(CalControlFormula<object, double>(double.Parse($"{value}"), controlFormula), typeof(uint)),
                DataType.DT_位 => value switch
                {
                    "false" => false,
                    "true" => true,
                    "False" => false,
                    "True" => true,
                    "0" => false,
                    "1" => true,
                    bool b => b,
                    double b => b == 1 ? true : b == 0 ? false : throw new NotSupportedException(),
                    int b => b is 1 ? true : b is 0 ? false : throw new NotSupportedException(),
                    _ => throw new NotSupportedException()
                },
                DataType.DT_多位 => bitArrayItem?.SelectValue ?? (value == null ? null : Convert.ChangeType(value, typeof(int))),
                DataType.DT_NONE => "NONE",
                DataType.DT_字符串 => value?.ToString(),
                DataType.DT_16位时分 => 0,
                DataType.DT_48位时分秒 => 0,
                DataType.DT_48位年月日时分秒 => 0,
                DataType.DT_录入型 => System.Text.Json.JsonSerializer.Serialize(value, new JsonSerializerOptions()
                {
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                }),
                _ => null
            };
            // DT_录入型 reports -1 from GetDataTypeLength, so its real length becomes the UTF-8 byte
            // count of the serialized JSON text.
            if (dataType == DataType.DT_录入型)
            {
                dataTypeLength = Encoding.UTF8.GetByteCount((string)raw);
            }
            // Null comes from types the value switch does not list, from a null DT_字符串 value, or
            // from DT_多位 with neither a selection nor a value.
            if (raw == null) return null;
            // At least 32 bytes are rented so the fixed offset writes below, such as Slice(4, 2),
            // always fit. Only the first dataTypeLength bytes are copied out at the end, so
            // anything past them in the pooled buffer is ignored.
            int bufferCapacity = new int[] { 32, dataTypeLength, initBytes?.Length ?? 0 }.Max();
            // The using declaration hands the block back to the pool when the method ends. Pooled
            // memory is not cleared on rent, so cases that write fewer bytes than they keep fill
            // with zero first.
            using var buffer = MemoryPool<byte>.Shared.Rent(bufferCapacity);
            switch (dataType)
            {
                case DataType.DT_16位_无符号:
                    // Big-endian: 0x1234 becomes {0x12, 0x34}, the order ReadUInt16BigEndian in
                    // GetDataCore2 expects.
                    BinaryPrimitives.WriteUInt16BigEndian(buffer.Memory.Span, (ushort)raw);
                    break;
                case DataType.DT_16位_有符号:
                    BinaryPrimitives.WriteInt16BigEndian(buffer.Memory.Span, (short)raw);
                    break;
                case DataType.DT_32位_有符号_AB_CD:
                    // AB_CD is plain big-endian: 0x11223344 is written as {0x11, 0x22, 0x33,
                    // 0x44}.
                    BinaryPrimitives.WriteInt32BigEndian(buffer.Memory.Span, (int)raw);
                    break;
                case DataType.DT_32位_有符号_CD_AB:
                    // Written by the matching extension, so ReadInt32LittleEndianSwap in
                    // GetDataCore2 gives the same number back.
                    BinaryPrimitivesExtensions.WriteInt32LittleEndianSwap(buffer.Memory.Span, (int)raw);
                    break;
                case DataType.DT_32位_有符号_DC_BA:
                    // DC_BA is fully little-endian: 0x11223344 is written as {0x44, 0x33, 0x22,
                    // 0x11}.
                    BinaryPrimitives.WriteInt32LittleEndian(buffer.Memory.Span, (int)raw);
                    break;
                case DataType.DT_32位_无符号_AB_CD:
                    BinaryPrimitives.WriteUInt32BigEndian(buffer.Memory.Span, (uint)raw);
                    break;
                case DataType.DT_32位_无符号_CD_AB:
                    BinaryPrimitivesExtensions.WriteUInt32LittleEndianSwap(buffer.Memory.Span, (uint)raw);
                    break;
                case DataType.DT_32位_无符号_DC_BA:
                    BinaryPrimitives.WriteUInt32LittleEndian(buffer.Memory.Span, (uint)raw);
                    break;
                case DataType.DT_32位_浮点数_AB_CD:
                    BinaryPrimitives.WriteSingleBigEndian(buffer.Memory.Span, (float)raw);
                    break;
                case DataType.DT_32位_浮点数_CD_AB:
                    BinaryPrimitivesExtensions.WriteSingleLittleEndianSwap(buffer.Memory.Span, (float)raw);
                    break;
                case DataType.DT_32位_浮点数_DC_BA:
                    BinaryPrimitives.WriteSingleLittleEndian(buffer.Memory.Span, (float)raw);
                    break;
                case DataType.DT_64位_浮点数:
                    // The 64-bit float has only a big-endian form here, matching
                    // ReadDoubleBigEndian on the read side.
                    BinaryPrimitives.WriteDoubleBigEndian(buffer.Memory.Span, (double)raw);
                    break;
                case DataType.DT_位:
                    buffer.Memory.Span[0] = (byte)((bool)raw == true ? 1 : 0);
                    // A single bit is stored in bit 0 of one byte, and the type is switched so
                    // that decoding reads exactly that bit back.
                    rdataType = DataType.DT_EXT_Byte_Bit_0;
                    break;
                case DataType.DT_多位:
                    int value1 = (int)raw;
                    int index1 = 0;
                    // When initBytes is given, the existing register content is copied in first,
                    // so bits outside S..E keep their current values.
                    if (initBytes != null)
                    {
                        // The zero fill runs before the copy because pooled memory can hold old
                        // bytes and initBytes may be shorter than dataTypeLength.
                        buffer.Memory.Span.Fill(0);
                        initBytes.Value.Span.CopyTo(buffer.Memory.Span);
                    }
                    else
                    {
                        buffer.Memory.Span.Fill(0);
                    }
                    // Only the range E of bitArrayItem is used. The same range is also stored on
                    // the result so that reading extracts these bits.
                    var bitRange = bitArrayItem!.E;
                    // Bit index item sits in byte dataTypeLength - 1 - item / 8, so bit 0 is the
                    // lowest bit of the last byte. With a length of 2, item 9 maps to byte 0, bit
                    // 1.
                    for (int item = bitRange.S; item < bitRange.E + 1; item++) //清除位,初始化已经赋值的数据
                    {
                        // Clearing first makes a 0 in the new value really become 0 instead of
                        // keeping an old 1. With S = 4, E = 6 and length 2, bits 4..6 of byte 1
                        // are cleared, which is an AND with 0b1000_1111.
                        buffer.Memory.Span[dataTypeLength - 1 - item / 8] = (byte)(buffer.Memory.Span[dataTypeLength - 1 - item / 8] & (byte)~(0b1 << (item % 8)));
                    }
                    // Convert.ToString(value, 2) puts the most significant bit first, and only the
                    // first E - S + 1 characters are kept. The last character goes to bit S. For
                    // value 5 ("101") with S = 4, bits 4 and 6 are set.
                    var bits = Convert.ToString(value1, 2).Select(i => i == '1').Take(bitRange.E - bitRange.S + 1).ToArray();
                    for (int j = bits.Length - 1; j >= 0; j--)
                    {
                        if (bits[j])
                        {
                            // For S = 7 and the value 3 ("11"), j = 1 gives tval 7, which is byte
                            // 1, bit 7. j = 0 gives tval 8, which lands in byte 0, bit 0 with a
                            // length of 2.
                            var tval = bitRange.S + bits.Length - 1 - j;
                            // An OR sets the bit and leaves the bits around it unchanged.
                            buffer.Memory.Span[dataTypeLength - 1 - tval / 8] = (byte)(buffer.Memory.Span[dataTypeLength - 1 - tval / 8] | (byte)(0b1 << (tval % 8)));//必须保留原数据
                        }
                    }
                    index1++;
                    break;
                case DataType.DT_NONE:
                    break;
                case DataType.DT_16位时分:
                    // The time types cast value, not raw, so value must already be a TimeOnly, or
                    // an InvalidCastException is thrown. Hour goes to byte 0 and minute to byte 1,
                    // the positions GetDataCore2 reads.
                    buffer.Memory.Span[0] = (byte)((TimeOnly)value).Hour;
                    buffer.Memory.Span[1] = (byte)((TimeOnly)value).Minute;
                    break;
                case DataType.DT_48位时分秒:
                    // Each field takes one big-endian 16-bit word: second at offset 0, minute at
                    // 2, hour at 4. GetDataCore2 reads them back in the same layout.
                    BinaryPrimitives.WriteUInt16BigEndian(buffer.Memory.Span.Slice(4, 2), (byte)((TimeOnly)value).Hour);
                    BinaryPrimitives.WriteUInt16BigEndian(buffer.Memory.Span.Slice(2, 2), (byte)((TimeOnly)value).Minute);
                    BinaryPrimitives.WriteUInt16BigEndian(buffer.Memory.Span.Slice(0, 2), (byte)((TimeOnly)value).Second);
                    break;
                case DataType.DT_48位年月日时分秒:
                    // The year is stored as an offset from 2000 in one byte, with month at 5, day
                    // at 2, hour at 3, minute at 0 and second at 1. GetDataCore2 adds 2000 back
                    // and reads the same positions.
                    buffer.Memory.Span[4] = (byte)(((DateTime)value).Year - 2000);
                    buffer.Memory.Span[5] = (byte)(((DateTime)value).Month);
                    buffer.Memory.Span[2] = (byte)(((DateTime)value).Day);
                    buffer.Memory.Span[3] = (byte)(((DateTime)value).Hour);
                    buffer.Memory.Span[0] = (byte)(((DateTime)value).Minute);
                    buffer.Memory.Span[1] = (byte)(((DateTime)value).Second);
                    break;
                case DataType.DT_8位_无符号:
                    buffer.Memory.Span[0] = (byte)value;
                    break;
                case DataType.DT_录入型:
                    // Only the first dataTypeLength bytes are kept, which is the exact UTF-8 count
                    // of the JSON, so no padding reaches the result.
                    buffer.Memory.Span.Fill(0);
                    Encoding.UTF8.GetBytes((string)raw, buffer.Memory.Span);
                    break;
                case DataType.DT_字符串:
                    byte[] rbytes = Encoding.UTF8.GetBytes((string)raw);
                    // At most the first 2 UTF-8 bytes of the text are written.
                    var selectBytes = rbytes.AsSpan(0, Math.Min(rbytes.Length, 2)); //PLC限制,最多只能传2字节
                    // The zero fill means a one-byte text leaves the second byte at 0, and
                    // GetDataCore2 decodes that byte as a trailing NUL character.
                    buffer.Memory.Span.Fill(0);
                    selectBytes.CopyTo(buffer.Memory.Span);
                    break;
                case DataType.DT_16位_BCD:
                    // Written by the BCD extension that ReadUBcd16 reads back in GetDataCore2.
                    BinaryPrimitivesExtensions.WriteUBcd16(buffer.Memory.Span, (ushort)raw);
                    break;
                case DataType.DT_32位_BCD:
                    BinaryPrimitivesExtensions.WriteUBcd32(buffer.Memory.Span, (uint)raw);
                    break;
                case DataType.DT_32位_时间戳:
                case DataType.DT_30字节_定位型:
                default:
                    break;
            }
            // Slice keeps exactly dataTypeLength bytes, and ToArray copies them out before the
            // pooled block is returned. No polling formula is attached, so decoding the result
            // gives the register number after the control formula, not the number as entered.
            return new RawPointData(buffer.Memory.Slice(0, dataTypeLength).ToArray(), rdataType, bitArrayItem?.E, null, false);
        }
        /// <summary>
        /// Works like From, but parses the text itself for each type and stores pollingFormula on
        /// the result so that reading applies it.
        /// </summary>
        internal static RawPointData? FromString(DataType dataType, string value, BitArrayItem? bitArrayItem, string? controlFormula, string? pollingFormula, ReadOnlyMemory<byte>? initBytes = default)
        {
            var rdataType = dataType;
            var dataTypeLength = GetDataTypeLength(dataType);
            if (dataTypeLength == 0 && dataType != DataType.DT_NONE) return null;
            // double.Parse and int.Parse use the current culture and throw FormatException on text
            // that is not a number. DT_多位 reads only the text and ignores any SelectValue on
            // bitArrayItem. DT_位 accepts only the six exact strings.
            var raw = dataType switch
            {
                DataType.DT_16位_无符号 => Convert.ChangeType(CalControlFormulaFromString<object, double>(double.Parse(value), controlFormula), typeof(ushort)),
                DataType.DT_16位_有符号 => Convert.ChangeType(CalControlFormulaFromString<object, double>(double.Parse(value), controlFormula), typeof(short)),
                DataType.DT_32位_有符号_AB_CD => Convert.ChangeType(CalControlFormulaFromString<object, double>(double.Parse(value), controlFormula), typeof(int)),
                DataType.DT_32位_有符号_CD_AB => Convert.ChangeType(CalControlFormulaFromString<object, double>(double.Parse(value), controlFormula), typeof(int)),
                DataType.DT_32位_有符号_DC_BA => Convert.ChangeType(CalControlFormulaFromString<object, double>(double.Parse(value), controlFormula), typeof(int)),
                DataType.DT_32位_无符号_AB_CD => Convert.ChangeType(CalControlFormulaFromString<object, double>(double.Parse(value), controlFormula), typeof(uint)),
                DataType.DT_32位_无符号_CD_AB => Convert.ChangeType(CalControlFormulaFromString<object, double>(double.Parse(value), controlFormula), typeof(uint)),
                DataType.DT_32位_无符号_DC_BA => Convert.ChangeType(CalControlFormulaFromString<object, double>(double.Parse(value), controlFormula), typeof(uint)),
                DataType.DT_32位_浮点数_AB_CD => Convert.ChangeType(CalControlFormulaFromString<object, double>(double.Parse(value), controlFormula), typeof(float)),
                DataType.DT_32位_浮点数_CD_AB => Convert.ChangeType(CalControlFormulaFromString<object, double>(double.Parse(value), controlFormula), typeof(float)),
                DataType.DT_32位_浮点数_DC_BA => Convert.ChangeType(CalControlFormulaFromString<object, double>(double.Parse(value), controlFormula), typeof(float)),
                DataType.DT_64位_浮点数 => Convert.ChangeType(CalControlFormulaFromString<object, double>(double.Parse(value), controlFormula), typeof(double)),
                DataType.DT_位 => value switch
                {
                    "false" => false,
                    "true" => true,
                    "False" => false,
                    "True" => true,
                    "0" => false,
                    "1" => true,
                    _ => throw new NotSupportedException()
                },
                DataType.DT_多位 => int.Parse(value),
                DataType.DT_NONE => "NONE",
                DataType.DT_字符串 => value,
                DataType.DT_16位时分 => 0,
                DataType.DT_48位时分秒 => 0,
                DataType.DT_48位年月日时分秒 => 0,
                DataType.DT_录入型 => System.Text.Json.JsonSerializer.Serialize(value, new JsonSerializerOptions()
                {
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                }),
                _ => null
            };
            // Serializing a .NET string gives a quoted JSON string, so the text ab is stored as
            // the 4 bytes of "ab" including the quotes.
            if (dataType == DataType.DT_录入型)
            {
                dataTypeLength = Encoding.UTF8.GetByteCount((string)raw);
            }
            if (raw == null) return null;
            // Same sizing rule as in From: at least 32 bytes, so the fixed offsets used by the
            // date and time cases fit.
            int bufferCapacity = new int[] { 32, dataTypeLength, initBytes?.Length ?? 0 }.Max();
            using var buffer = MemoryPool<byte>.Shared.Rent(bufferCapacity);
            switch (dataType)
            {
                case DataType.DT_16位_无符号:
                    BinaryPrimitives.WriteUInt16BigEndian(buffer.Memory.Span, (ushort)raw);
                    break;
                case DataType.DT_16位_有符号:
                    BinaryPrimitives.WriteInt16BigEndian(buffer.Memory.Span, (short)raw);
                    break;
                case DataType.DT_32位_有符号_AB_CD:
                    BinaryPrimitives.WriteInt32BigEndian(buffer.Memory.Span, (int)raw);
                    break;
                case DataType.DT_32位_有符号_CD_AB:
                    BinaryPrimitivesExtensions.WriteInt32LittleEndianSwap(buffer.Memory.Span, (int)raw);
                    break;
                case DataType.DT_32位_有符号_DC_BA:
                    BinaryPrimitives.WriteInt32LittleEndian(buffer.Memory.Span, (int)raw);
                    break;
                case DataType.DT_32位_无符号_AB_CD:
                    BinaryPrimitives.WriteUInt32BigEndian(buffer.Memory.Span, (uint)raw);
                    break;
                case DataType.DT_32位_无符号_CD_AB:
                    BinaryPrimitivesExtensions.WriteUInt32LittleEndianSwap(buffer.Memory.Span, (uint)raw);
                    break;
                case DataType.DT_32位_无符号_DC_BA:
                    BinaryPrimitives.WriteUInt32LittleEndian(buffer.Memory.Span, (uint)raw);
                    break;
                case DataType.DT_32位_浮点数_AB_CD:
                    BinaryPrimitives.WriteSingleBigEndian(buffer.Memory.Span, (float)raw);
                    break;
                case DataType.DT_32位_浮点数_CD_AB:
                    BinaryPrimitivesExtensions.WriteSingleLittleEndianSwap(buffer.Memory.Span, (float)raw);
                    break;
                case DataType.DT_32位_浮点数_DC_BA:
                    BinaryPrimitives.WriteSingleLittleEndian(buffer.Memory.Span, (float)raw);
                    break;
                case DataType.DT_64位_浮点数:
                    BinaryPrimitives.WriteDoubleBigEndian(buffer.Memory.Span, (double)raw);
                    break;
                case DataType.DT_位:
                    buffer.Memory.Span[0] = (byte)((bool)raw == true ? 1 : 0);
                    rdataType = DataType.DT_EXT_Byte_Bit_0;
                    break;
                case DataType.DT_多位:
                    int value1 = (int)raw;
                    int index1 = 0;
                    // As in From, initBytes supplies the current register bits, and only S..E are
                    // replaced.
                    if (initBytes != null)
                    {
                        buffer.Memory.Span.Fill(0);
                        initBytes.Value.Span.CopyTo(buffer.Memory.Span);
                    }
                    else
                    {
                        buffer.Memory.Span.Fill(0);
                    }
                    // The ! means a missing bitArrayItem throws NullReferenceException here for
                    // DT_多位.
                    var bitRange = bitArrayItem!.E;
                    for (int item = bitRange.S; item < bitRange.E + 1; item++) //清除位,初始化已经赋值的数据
                    {
                        buffer.Memory.Span[dataTypeLength - 1 - item / 8] = (byte)(buffer.Memory.Span[dataTypeLength - 1 - item / 8] & (byte)~(0b1 << (item % 8)));
                    }
                    var bits = Convert.ToString(value1, 2).Select(i => i == '1').Take(bitRange.E - bitRange.S + 1).ToArray();
                    for (int j = bits.Length - 1; j >= 0; j--)
                    {
                        if (bits[j])
                        {
                            var tval = bitRange.S + bits.Length - 1 - j;
                            buffer.Memory.Span[dataTypeLength - 1 - tval / 8] = (byte)(buffer.Memory.Span[dataTypeLength - 1 - tval / 8] | (byte)(0b1 << (tval % 8)));//必须保留原数据
                        }
                    }
                    index1++;
                    break;
                case DataType.DT_NONE:
                    break;
                case DataType.DT_16位时分:
                    // The time and date types parse the text here; the 0 set in the switch above
                    // is only a placeholder that keeps raw non-null.
                    TimeOnly tto = TimeOnly.Parse(value);
                    buffer.Memory.Span[0] = (byte)tto.Hour;
                    buffer.Memory.Span[1] = (byte)tto.Minute;
                    break;
                case DataType.DT_48位时分秒:
                    // TimeOnly.Parse follows the current culture; each field is written as a
                    // big-endian word, second at 0, minute at 2 and hour at 4.
                    TimeOnly tto1 = TimeOnly.Parse(value);
                    BinaryPrimitives.WriteUInt16BigEndian(buffer.Memory.Span.Slice(4, 2), (byte)tto1.Hour);
                    BinaryPrimitives.WriteUInt16BigEndian(buffer.Memory.Span.Slice(2, 2), (byte)tto1.Minute);
                    BinaryPrimitives.WriteUInt16BigEndian(buffer.Memory.Span.Slice(0, 2), (byte)tto1.Second);
                    break;
                case DataType.DT_48位年月日时分秒:
                    // The year byte holds Year - 2000, so 2024 is stored as 24, and GetDataCore2
                    // adds the 2000 back.
                    DateTime dt = DateTime.Parse(value);
                    buffer.Memory.Span[4] = (byte)(dt.Year - 2000);
                    buffer.Memory.Span[5] = (byte)dt.Month;
                    buffer.Memory.Span[2] = (byte)dt.Day;
                    buffer.Memory.Span[3] = (byte)dt.Hour;
                    buffer.Memory.Span[0] = (byte)dt.Minute;
                    buffer.Memory.Span[1] = (byte)dt.Second;
                    break;
                case DataType.DT_8位_无符号:
                    // byte.Parse throws for text outside 0..255.
                    buffer.Memory.Span[0] = byte.Parse(value);
                    break;
                case DataType.DT_录入型:
                    buffer.Memory.Span.Fill(0);
                    Encoding.UTF8.GetBytes((string)raw, buffer.Memory.Span);
                    break;
                case DataType.DT_字符串:
                    byte[] rbytes = Encoding.UTF8.GetBytes((string)raw);
                    var selectBytes = rbytes.AsSpan(0, Math.Min(rbytes.Length, 2)); //PLC限制,最多只能传2字节
                    buffer.Memory.Span.Fill(0);
                    selectBytes.CopyTo(buffer.Memory.Span);
                    break;
                case DataType.DT_16位_BCD:
                    BinaryPrimitivesExtensions.WriteUBcd16(buffer.Memory.Span, (ushort)raw);
                    break;
                case DataType.DT_32位_BCD:
                    BinaryPrimitivesExtensions.WriteUBcd32(buffer.Memory.Span, (uint)raw);
                    break;
                case DataType.DT_32位_时间戳:
                case DataType.DT_30字节_定位型:
                default:
                    break;
            }
            // For example, the text 12.3 as DT_16位_无符号 with control formula %s*10 writes 123, the
            // bytes {0x00, 0x7B}, and the polling formula travels with those bytes.
            return new RawPointData(buffer.Memory.Slice(0, dataTypeLength).ToArray(), rdataType, bitArrayItem?.E, pollingFormula, false);
        }

        /// <summary>
        /// Returns the byte length for each type: 2 bytes per register for the fixed strings. 0
        /// means no fixed length, and -1 for DT_录入型 means the length is taken from the encoded
        /// text.
        /// </summary>
        internal static int GetDataTypeLength(DataType dataType)
        {
            // Types mapped to 0, such as DT_96位年月日时分秒 or any type not listed, make From and
            // FromString return null. DT_30字节_定位型 throws NotImplementedException instead.
            return dataType switch
            {
                DataType.DT_8位_无符号 => 1,
                DataType.DT_EXT_Byte_Bit_0 => 1,
                DataType.DT_EXT_Byte_Bit_1 => 1,
                DataType.DT_EXT_Byte_Bit_2 => 1,
                DataType.DT_EXT_Byte_Bit_3 => 1,
                DataType.DT_EXT_Byte_Bit_4 => 1,
                DataType.DT_EXT_Byte_Bit_5 => 1,
                DataType.DT_EXT_Byte_Bit_6 => 1,
                DataType.DT_EXT_Byte_Bit_7 => 1,
                DataType.DT_16位_无符号 => 2,
                DataType.DT_16位_有符号 => 2,
                DataType.DT_32位_有符号_AB_CD => 4,
                DataType.DT_32位_有符号_CD_AB => 4,
                DataType.DT_32位_有符号_DC_BA => 4,
                DataType.DT_32位_无符号_AB_CD => 4,
                DataType.DT_32位_无符号_CD_AB => 4,
                DataType.DT_32位_无符号_DC_BA => 4,
                DataType.DT_32位_浮点数_AB_CD => 4,
                DataType.DT_32位_浮点数_CD_AB => 4,
                DataType.DT_32位_浮点数_DC_BA => 4,
                DataType.DT_64位_浮点数 => 8,
                DataType.DT_位 => 1,
                DataType.DT_多位 => 2,
                DataType.DT_NONE => 0,
                DataType.DT_16位_BCD => 2,
                DataType.DT_32位_BCD => 4,
                DataType.DT_32位_时间戳 => 4,
                DataType.DT_30字节_定位型 => throw new NotImplementedException(),
                DataType.DT_字符串 => 2,
                DataType.DT_16位时分 => 2,
                DataType.DT_48位时分秒 => 6,
                DataType.DT_48位年月日时分秒 => 6,
                DataType.DT_96位年月日时分秒 => 0,
                DataType.DT_48位字符串_3寄存器长度 => 3 * 2,
                DataType.DT_96位字符串_6寄存器长度 => 6 * 2,
                DataType.DT_128位字符串_8寄存器长度 => 8 * 2,
                DataType.DT_160位字符串_10寄存器长度 => 10 * 2,
                DataType.DT_192位字符串_12寄存器长度 => 12 * 2,
                DataType.DT_240位字符串_15寄存器长度 => 15 * 2,
                DataType.DT_录入型 => -1,
                _ => 0,
            };
        }

        public object? GetDataCore(out DataType actualDataType)
        {
            // This decodes again from the current bytes on every call, unlike GetData. After
            // Dispose the bytes are empty, and the types that index into them then throw.
            return GetDataCore2(dataType, Raw, bitArray, expressive, out actualDataType);
        }

        public DataType GetActualDataType()
        {
            // The result comes from the bytes and the range without decoding the value. For every
            // other type the declared type is returned, even when decoding would fail.
            return dataType switch
            {
                DataType.DT_NONE => bitArray != null ? ReadBitArrayDataType() : DataType.DT_NONE,
                DataType.DT_多位 => ReadBitArrayDataType(),
                _ => dataType,
            };
        }

        /// <summary>
        /// Evaluates the formula with the value bound to [x]. With no formula, the value is only
        /// converted, so a raw 1234 under "[x]/10" yields 123.4, and with a null formula it yields
        /// 1234.
        /// </summary>
        public static T? CalFormula<T>(T? value, string? expressive) => CalFormula<T, T>(value, expressive);

        public static TResult? CalFormula<T, TResult>(T? value, string? expressive)
        {
            // A new Expression is parsed on every call; nothing is cached between calls.
            var e = expressive != null ? new Expression(expressive, ExpressiveOptions.IgnoreCaseForParsing) : null;
            var a = e?.Evaluate(new Dictionary<string, dynamic>()
            {
                {"x", value }
            });
            // A formula that evaluates to null also falls back to converting the unscaled input
            // value.
            return a == null ? (TResult?)Convert.ChangeType(value, typeof(TResult)) : (TResult?)Convert.ChangeType(a, typeof(TResult));
        }

        /// <summary>
        /// Any decoding failure is kept as (null, declared type) rather than thrown, so GetData
        /// never throws for bad bytes.
        /// </summary>
        private (object? data, DataType dataType) LazyGetValue()
        {
            try
            {
                var d = GetDataCore(out DataType adt);
                return (d, adt);
            }
            catch (Exception)
            {
                // Any exception thrown while decoding lands here, including a missing bit range
                // and types that are not implemented.
                return (null, dataType);
            }
        }

        /// <summary>
        /// Decodes raw bytes by type. Numeric types pass through the polling formula and come back
        /// as double. Fixed strings end at the first zero byte.
        /// </summary>
        public static object? GetDataCore2(DataType dataType, ReadOnlySpan<byte> Raw, BitArrayDTO? bitArray, string? expressive, out DataType actualDataType)
        {
            // The declared type is the default. Only the bit-range branches overwrite it, with the
            // type of the value they extract.
            actualDataType = dataType;
            switch (dataType)
            {
                case DataType.DT_位:
                    // Only bit 0 of the first byte is read.
                    return (Raw[0] & 0b0000_0001) > 0;
                case DataType.DT_多位:
                    // The bits are extracted into a temporary instance whose constructor decodes
                    // them, and its cached value and type are returned. That instance has no
                    // polling formula, so bit ranges are never scaled.
                    return ReadBitArray(Raw, bitArray)?.GetData(out actualDataType);
                case DataType.DT_16位_无符号:
                    // Each numeric case reads in the byte order its type names and returns a
                    // double after the formula. With no formula, raw {0x01, 0x2C} gives 300.0.
                    return CalFormula<ushort, double>(BinaryPrimitives.ReadUInt16BigEndian(Raw), expressive);
                case DataType.DT_16位_有符号:
                    return CalFormula<short, double>(BinaryPrimitives.ReadInt16BigEndian(Raw), expressive);
                case DataType.DT_16位_BCD:
                    return CalFormula<ushort, double>(BinaryPrimitivesExtensions.ReadUBcd16(Raw), expressive);
                case DataType.DT_32位_有符号_AB_CD:
                    return CalFormula<int, double>(BinaryPrimitives.ReadInt32BigEndian(Raw), expressive);
                case DataType.DT_32位_有符号_CD_AB:
                    return CalFormula<int, double>(BinaryPrimitivesExtensions.ReadInt32LittleEndianSwap(Raw), expressive);
                case DataType.DT_32位_有符号_DC_BA:
                    return CalFormula<int, double>(BinaryPrimitives.ReadInt32LittleEndian(Raw), expressive);
                case DataType.DT_32位_无符号_AB_CD:
                    return CalFormula<uint, double>(BinaryPrimitives.ReadUInt32BigEndian(Raw), expressive);
                case DataType.DT_32位_无符号_CD_AB:
                    return CalFormula<uint, double>(BinaryPrimitivesExtensions.ReadUInt32LittleEndianSwap(Raw), expressive);
                case DataType.DT_32位_无符号_DC_BA:
                    return CalFormula<uint, double>(BinaryPrimitives.ReadUInt32LittleEndian(Raw), expressive);
                case DataType.DT_32位_浮点数_AB_CD:
                    return CalFormula<float, double>(BinaryPrimitives.ReadSingleBigEndian(Raw), expressive);
                case DataType.DT_32位_浮点数_CD_AB:
                    return CalFormula<float, double>(BinaryPrimitivesExtensions.ReadSingleLittleEndianSwap(Raw), expressive);
                case DataType.DT_32位_浮点数_DC_BA:
                    return CalFormula<float, double>(BinaryPrimitives.ReadSingleLittleEndian(Raw), expressive);
                case DataType.DT_32位_BCD:
                    return CalFormula<uint, double>(BinaryPrimitivesExtensions.ReadUBcd32(Raw), expressive);
                case DataType.DT_64位_浮点数:
                    return CalFormula<double, double>(BinaryPrimitives.ReadDoubleBigEndian(Raw), expressive);
                case DataType.DT_32位_时间戳:
                    // Returned as a plain Int32 with no formula and no conversion to a time.
                    return BinaryPrimitives.ReadInt32BigEndian(Raw);
                case DataType.DT_30字节_定位型:
                    // This type also throws from GetDataTypeLength, so it can be neither encoded
                    // nor decoded.
                    throw new NotImplementedException();
                case DataType.DT_字符串:
                    // Decoded as ASCII, so bytes above 0x7F do not keep their value.
                    return Encoding.ASCII.GetString(Raw);
                case DataType.DT_16位时分:
                    // Hour is read from byte 0 and minute from byte 1, the layout From writes.
                    // Out-of-range bytes make TimeOnly throw, and LazyGetValue turns that into
                    // null.
                    return new TimeOnly(Raw[0], Raw[1], 0);
                case DataType.DT_48位时分秒:
                    return new TimeOnly(BinaryPrimitives.ReadUInt16BigEndian(Raw.Slice(4, 2)),
                        BinaryPrimitives.ReadUInt16BigEndian(Raw.Slice(2, 2)),
                        BinaryPrimitives.ReadUInt16BigEndian(Raw.Slice(0, 2)));
                case DataType.DT_48位年月日时分秒:
                    // Year 2000 plus byte 4. A month or day byte of 0 makes DateTime throw, and
                    // the cached value becomes null.
                    return new DateTime(Raw[4] + 2000, Raw[5], Raw[2], Raw[3], Raw[0], Raw[1]);
                case DataType.DT_96位年月日时分秒:
                    // Six big-endian 16-bit words give the year, month, day, hour, minute and
                    // second, with the year stored in full.
                    return new DateTime(BinaryPrimitives.ReadUInt16BigEndian(Raw[0..]),
                        BinaryPrimitives.ReadUInt16BigEndian(Raw[2..]),
                        BinaryPrimitives.ReadUInt16BigEndian(Raw[4..]),
                        BinaryPrimitives.ReadUInt16BigEndian(Raw[6..]),
                        BinaryPrimitives.ReadUInt16BigEndian(Raw[8..]),
                        BinaryPrimitives.ReadUInt16BigEndian(Raw[10..]));
                case DataType.DT_48位字符串_3寄存器长度:
                    // A zero byte ends the text. With no zero byte the whole field is used, and a
                    // zero in the first position gives an empty string.
                    int s1 = Raw.IndexOf((byte)0);
                    if (s1 < 0) return Encoding.ASCII.GetString(Raw);
                    else if (s1 == 0) return "";
                    return Encoding.ASCII.GetString(Raw[..s1]);
                case DataType.DT_96位字符串_6寄存器长度:
                    // The same zero-terminated rule applies to every fixed string type below; only
                    // the field size given by GetDataTypeLength differs, from 6 to 30 bytes.
                    int s2 = Raw.IndexOf((byte)0);
                    if (s2 < 0) return Encoding.ASCII.GetString(Raw);
                    else if (s2 == 0) return "";
                    return Encoding.ASCII.GetString(Raw[..s2]);
                case DataType.DT_128位字符串_8寄存器长度:
                    int s3 = Raw.IndexOf((byte)0);
                    if (s3 < 0) return Encoding.ASCII.GetString(Raw);
                    else if (s3 == 0) return "";
                    return Encoding.ASCII.GetString(Raw[..s3]);
                case DataType.DT_160位字符串_10寄存器长度:
                    int s4 = Raw.IndexOf((byte)0);
                    if (s4 < 0) return Encoding.ASCII.GetString(Raw);
                    else if (s4 == 0) return "";
                    return Encoding.ASCII.GetString(Raw[..s4]);
                case DataType.DT_192位字符串_12寄存器长度:
                    int s5 = Raw.IndexOf((byte)0);
                    if (s5 < 0) return Encoding.ASCII.GetString(Raw);
                    else if (s5 == 0) return "";
                    return Encoding.ASCII.GetString(Raw[..s5]);
                case DataType.DT_240位字符串_15寄存器长度:
                    int s6 = Raw.IndexOf((byte)0);
                    if (s6 < 0) return Encoding.ASCII.GetString(Raw);
                    else if (s6 == 0) return "";
                    return Encoding.ASCII.GetString(Raw[..s6]);
                case DataType.DT_NONE:
                    // Without a range, DT_NONE decodes to null and actualDataType stays DT_NONE.
                    return bitArray != null ? ReadBitArray(Raw, bitArray)?.GetData(out actualDataType) : null;
                case DataType.DT_录入型:
                    // The stored JSON text is read back as a ValueWithTranslation.
                    return System.Text.Json.JsonSerializer.Deserialize<ValueWithTranslation>(Encoding.UTF8.GetString(Raw));
                default:
                    // Types with no case here throw NotImplementedException, which LazyGetValue
                    // stores as a null value.
                    throw new NotImplementedException();
                case DataType.DT_8位_无符号:
                    // Returned as a byte, without the polling formula.
                    return Raw[0];
                case DataType.DT_EXT_Byte_Bit_0:
                    // Each EXT bit type tests one bit of the first byte. DT_EXT_Byte_Bit_0 is the
                    // type that ReadBitArray and the DT_位 encoders produce.
                    return (Raw[0] & 0b0000_0001) > 0;
                case DataType.DT_EXT_Byte_Bit_1:
                    return (Raw[0] & 0b0000_0010) > 0;
                case DataType.DT_EXT_Byte_Bit_2:
                    return (Raw[0] & 0b0000_0100) > 0;
                case DataType.DT_EXT_Byte_Bit_3:
                    return (Raw[0] & 0b0000_1000) > 0;
                case DataType.DT_EXT_Byte_Bit_4:
                    return (Raw[0] & 0b0001_0000) > 0;
                case DataType.DT_EXT_Byte_Bit_5:
                    return (Raw[0] & 0b0010_0000) > 0;
                case DataType.DT_EXT_Byte_Bit_6:
                    return (Raw[0] & 0b0100_0000) > 0;
                case DataType.DT_EXT_Byte_Bit_7:
                    return (Raw[0] & 0b1000_0000) > 0;
            }
        }

        /// <summary>
        /// disposing is not checked: both paths do the same work, since only a managed array is
        /// dropped.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // The array is replaced with an empty one, so Raw becomes empty afterwards. The
                // cached decoded value is left as it was.
                rawData = new byte[0];
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Replaces %s with [x] so that the control formula uses the same variable name as
        /// CalFormula.
        /// </summary>
        internal static TResult? CalControlFormula<T, TResult>(T value, string? controlFormula)
        {
            string? s = controlFormula?.Replace("%s", "[x]");
            return CalFormula<T, TResult>(value, s);
        }

        /// <summary>
        /// Same steps as CalControlFormula. FromString calls this one and From calls the other.
        /// </summary>
        internal static TResult? CalControlFormulaFromString<T, TResult>(T value, string? controlFormula)
        {
            string? s = controlFormula?.Replace("%s", "[x]");
            return CalFormula<T, TResult>(value, s);
        }
    }
}
