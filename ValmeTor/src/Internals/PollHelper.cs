/*
 * Maps configured collection points onto Modbus registers, coils and discrete inputs, and moves
 * their raw bytes between those and RawPointData, either through a FluentModbus client or directly
 * in a FluentModbus server's unit-0 buffers. MergePoints and MergePoints2 sort points, split them
 * by register type and cut each type into packs of exactly adjacent addresses, using
 * GetAddressLength as each point's width in registers. The batch readers size one buffer per pack,
 * fill it with requests of bounded size and slice it back per address; the batch writers build a
 * pack buffer from each point's bytes and send it in chunks. Every batch reader rethrows
 * ObjectDisposedException wrapped in BreakDoTimesException. The last region builds and checks
 * CRC-terminated frames for record reading and a device id exchange.
 */
using CoreLib.Utils;
using FluentModbus;
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ValmeTor.Internals
{
    /// <summary>
    /// 辅助连接
    /// </summary>
    internal static class PollHelper
    {
        /// <summary>
        /// Returns how many 16-bit registers a point spans, which MergePoints uses to decide
        /// whether the next address continues a pack and the batch readers use to size each slice.
        /// Holding and input registers share the same table; coils, discrete inputs and any other
        /// register type count as one address. For DT_多位 the value of BitArray.E is divided by 8,
        /// rounded up, passed through DecimalExtension.RoundEven with 2, then halved; a null
        /// BitArray throws NullReferenceException. Unlisted data types fall back to one register.
        /// </summary>
        private static int GetAddressLength(Models.CollectionPoint point)
        {
            return point switch
            {
                { RegisterType: Models.RegisterType.HoldingRegister } => point.DataType switch
                {
                    Models.DataType.DT_位 => 1,
                    Models.DataType.DT_多位 => DecimalExtension.RoundEven((int)Math.Ceiling((point.BitArray ?? throw new NullReferenceException("BitArray cannot be null then datatype is [多位].")).E / 8d), 2) / 2,
                    Models.DataType.DT_16位_无符号 => 1,
                    Models.DataType.DT_16位_有符号 => 1,
                    Models.DataType.DT_16位_BCD => 1,
                    Models.DataType.DT_32位_有符号_AB_CD => 2,
                    Models.DataType.DT_32位_有符号_CD_AB => 2,
                    Models.DataType.DT_32位_有符号_DC_BA => 2,
                    Models.DataType.DT_32位_无符号_AB_CD => 2,
                    Models.DataType.DT_32位_无符号_CD_AB => 2,
                    Models.DataType.DT_32位_无符号_DC_BA => 2,
                    Models.DataType.DT_32位_浮点数_AB_CD => 2,
                    Models.DataType.DT_32位_浮点数_CD_AB => 2,
                    Models.DataType.DT_32位_浮点数_DC_BA => 2,
                    Models.DataType.DT_32位_BCD => 2,
                    Models.DataType.DT_64位_浮点数 => 4,
                    Models.DataType.DT_32位_时间戳 => 2,
                    Models.DataType.DT_30字节_定位型 => 15,
                    Models.DataType.DT_字符串 => 1,
                    Models.DataType.DT_16位时分 => 1,
                    Models.DataType.DT_48位时分秒 => 3,
                    Models.DataType.DT_48位年月日时分秒 => 3,
                    Models.DataType.DT_48位字符串_3寄存器长度 => 3,
                    Models.DataType.DT_96位字符串_6寄存器长度 => 6,
                    Models.DataType.DT_128位字符串_8寄存器长度 => 8,
                    Models.DataType.DT_160位字符串_10寄存器长度 => 10,
                    Models.DataType.DT_192位字符串_12寄存器长度 => 12,
                    Models.DataType.DT_240位字符串_15寄存器长度 => 15,
                    _ => 1,
                },
                { RegisterType: Models.RegisterType.InputRegister } => point.DataType switch
                {
                    Models.DataType.DT_位 => 1,
                    Models.DataType.DT_多位 => DecimalExtension.RoundEven((int)Math.Ceiling((point.BitArray ?? throw new NullReferenceException("BitArray cannot be null then datatype is [多位].")).E / 8d), 2) / 2,
                    Models.DataType.DT_16位_无符号 => 1,
                    Models.DataType.DT_16位_有符号 => 1,
                    Models.DataType.DT_16位_BCD => 1,
                    Models.DataType.DT_32位_有符号_AB_CD => 2,
                    Models.DataType.DT_32位_有符号_CD_AB => 2,
                    Models.DataType.DT_32位_有符号_DC_BA => 2,
                    Models.DataType.DT_32位_无符号_AB_CD => 2,
                    Models.DataType.DT_32位_无符号_CD_AB => 2,
                    Models.DataType.DT_32位_无符号_DC_BA => 2,
                    Models.DataType.DT_32位_浮点数_AB_CD => 2,
                    Models.DataType.DT_32位_浮点数_CD_AB => 2,
                    Models.DataType.DT_32位_浮点数_DC_BA => 2,
                    Models.DataType.DT_32位_BCD => 2,
                    Models.DataType.DT_64位_浮点数 => 4,
                    Models.DataType.DT_32位_时间戳 => 2,
                    Models.DataType.DT_30字节_定位型 => 15,
                    Models.DataType.DT_字符串 => 1,
                    Models.DataType.DT_16位时分 => 1,
                    Models.DataType.DT_48位时分秒 => 3,
                    Models.DataType.DT_48位年月日时分秒 => 3,
                    Models.DataType.DT_48位字符串_3寄存器长度 => 3,
                    Models.DataType.DT_96位字符串_6寄存器长度 => 6,
                    Models.DataType.DT_128位字符串_8寄存器长度 => 8,
                    Models.DataType.DT_160位字符串_10寄存器长度 => 10,
                    Models.DataType.DT_192位字符串_12寄存器长度 => 12,
                    Models.DataType.DT_240位字符串_15寄存器长度 => 15,
                    _ => 1,
                },
                { RegisterType: Models.RegisterType.Coil } => 1,
                { RegisterType: Models.RegisterType.Input } => 1,
                _ => 1,
            };
        }

        /// <summary>
        /// Bytes to take for one point, two per register. Unknown types give 0 here but take 1
        /// register in GetAddressLength, so callers using this length copy nothing for them.
        /// </summary>
        private static int GetHoldingRegisterReadLength(Models.CollectionPoint point)
        {
            // Each listed type gives exactly twice its register count from GetAddressLength, e.g.
            // DT_64位_浮点数 gives 8 bytes for 4 registers; DT_多位 gives the RoundEven result itself,
            // without the halving. The same byte length serves the input register methods, and the
            // single-point client reads pass it as the element count of a byte-typed read.
            return point.DataType switch
            {
                Models.DataType.DT_位 => 2,
                Models.DataType.DT_多位 => DecimalExtension.RoundEven((int)Math.Ceiling((point.BitArray ?? throw new NullReferenceException("BitArray cannot be null then datatype is [多位].")).E / 8d), 2),
                Models.DataType.DT_16位_无符号 => 2,
                Models.DataType.DT_16位_有符号 => 2,
                Models.DataType.DT_16位_BCD => 2,
                Models.DataType.DT_32位_有符号_AB_CD => 4,
                Models.DataType.DT_32位_有符号_CD_AB => 4,
                Models.DataType.DT_32位_有符号_DC_BA => 4,
                Models.DataType.DT_32位_无符号_AB_CD => 4,
                Models.DataType.DT_32位_无符号_CD_AB => 4,
                Models.DataType.DT_32位_无符号_DC_BA => 4,
                Models.DataType.DT_32位_浮点数_AB_CD => 4,
                Models.DataType.DT_32位_浮点数_CD_AB => 4,
                Models.DataType.DT_32位_浮点数_DC_BA => 4,
                Models.DataType.DT_32位_BCD => 4,
                Models.DataType.DT_64位_浮点数 => 8,
                Models.DataType.DT_32位_时间戳 => 4,
                Models.DataType.DT_30字节_定位型 => 30,
                Models.DataType.DT_字符串 => 2,
                Models.DataType.DT_16位时分 => 2,
                Models.DataType.DT_48位时分秒 => 6,
                Models.DataType.DT_48位年月日时分秒 => 6,
                Models.DataType.DT_48位字符串_3寄存器长度 => 6,
                Models.DataType.DT_96位字符串_6寄存器长度 => 12,
                Models.DataType.DT_128位字符串_8寄存器长度 => 16,
                Models.DataType.DT_160位字符串_10寄存器长度 => 20,
                Models.DataType.DT_192位字符串_12寄存器长度 => 24,
                Models.DataType.DT_240位字符串_15寄存器长度 => 30,
                _ => 0,
            };
        }

        /// <summary>
        /// 合并点位
        /// </summary>
        internal static Dictionary<Models.RegisterType, List<List<(ushort Address, List<Models.CollectionPoint> Points)>>> MergePoints(IEnumerable<Models.CollectionPoint> points)
        {
            // Sorting by address before grouping matters: GroupBy keeps source order inside each
            // group, so every register type's points arrive in ascending address order, which the
            // adjacency walk below requires. Each dictionary value is a list of packs; a pack is a
            // list of (address, points at that address) entries with no gaps or overlaps between
            // them.
            var result = points
               .OrderBy(i => i.Address)
               .GroupBy(i => i.RegisterType)
               .Where(i => i.Any())
               .ToDictionary(i => i.Key, i =>
               {
                   // Points sharing one address become a single entry; only the first of them is
                   // used below to measure the width of that address.
                   var result = i.GroupBy(i => i.Address)
                   .Select(k => (k.Key, k.ToList()));

                   // Holds the first point of the last accepted address; it is null only before
                   // the first entry.
                   Models.CollectionPoint? prevPoint = null;
                   List<List<(ushort Address, List<Models.CollectionPoint> Points)>> packs = new();
                   List<(ushort Address, List<Models.CollectionPoint> Points)> pack = new();

                   foreach (var k in result)
                   {
                       if (prevPoint is null)
                       {
                           prevPoint = k.Item2.First();
                       }
                       else
                       {
                           var currPoint = k.Item2.First();
                           // An address continues the pack only when it starts exactly where the
                           // previous point ends. Example: holding points at 0 (32-bit, 2
                           // registers), 2 (16-bit) and 5 give 2 == 0 + 2, so 2 joins; then 5 != 2
                           // + 1, so the packs become [0, 2] and [5]. An address that falls inside
                           // the previous point's range also starts a new pack.
                           if (k.Item1 == prevPoint.Address + GetAddressLength(prevPoint))
                           {
                               prevPoint = currPoint;
                           }
                           else
                           {
                               prevPoint = k.Item2.First();
                               // The copy is stored because pack is cleared and reused for the
                               // next run; storing pack itself would leave every stored pack
                               // pointing at the same list.
                               packs.Add(pack.ToList());
                               pack.Clear();
                           }
                       }
                       pack.Add(k);
                   }

                   // Closes the last run. A register type group always holds at least one point,
                   // so this final pack is never empty.
                   packs.Add(pack.ToList());
                   pack.Clear();

                   return packs;
               });

            return result;
        }

        /// <summary>
        /// 合并点位
        /// </summary>
        internal static Dictionary<Models.RegisterType, List<List<(ushort Address, List<T> Points)>>> MergePoints2<T>(IEnumerable<T> points, Func<T, Models.CollectionPoint> pointFunc)
        {
            // Same packing as MergePoints for any element type T, with pointFunc projecting each
            // element to its CollectionPoint; the packs keep the original elements, so a caller
            // can carry data alongside each point, as the batch writers do with (point, data)
            // pairs. pointFunc is called several times per element, so it must return the same
            // point each time for the grouping to hold.
            var result = points.OrderBy(i => pointFunc(i).Address)
                .GroupBy(i => pointFunc(i).RegisterType)
                .Where(i => i.Any())
                .ToDictionary(i => i.Key, i =>
                {
                    // Elements are grouped by the projected address; OrderBy is stable, so order
                    // within an address follows the input order, which decides which element
                    // counts as first.
                    var result = i.GroupBy(d => pointFunc(d).Address).Select(k => (k.Key, k.ToList()));

                    Models.CollectionPoint? prevPoint = null;
                    List<List<(ushort Address, List<T> Points)>> packs = new();
                    List<(ushort Address, List<T> Points)> pack = new();

                    foreach (var k in result)
                    {
                        if (prevPoint is null)
                        {
                            prevPoint = pointFunc(k.Item2.First());
                        }
                        else
                        {
                            var currPoint = pointFunc(k.Item2.First());
                            if (k.Item1 == prevPoint.Address + GetAddressLength(prevPoint))
                            {
                                prevPoint = currPoint;
                            }
                            else
                            {
                                prevPoint = pointFunc(k.Item2.First());
                                packs.Add(pack.ToList());
                                pack.Clear();
                            }
                        }
                        pack.Add(k);
                    }

                    packs.Add(pack.ToList());
                    pack.Clear();

                    return packs;
                });

            return result;
        }

        /// <summary>
        /// 读取服务器缓存
        /// </summary>
        public static RawPointData ReadHoldingRegister(Models.CollectionPoint point, ModbusServer _server)
        {
            // Reads straight from the server's unit-0 holding register buffer with no request. The
            // byte offset is Address * 2, so a 32-bit point at address 10 takes bytes 20 to 23. A
            // window past the buffer end makes Slice throw ArgumentOutOfRangeException; an unknown
            // type yields an empty slice.
            var length = GetHoldingRegisterReadLength(point);

            Span<byte> bytes = MemoryMarshal.AsBytes(_server.GetHoldingRegisterBuffer(0)).Slice(point.Address * 2, length);

            // ToArray copies the bytes, so the returned RawPointData does not change when the
            // server buffer is written later. Bytes stay in buffer order, with no swapping here.
            return new RawPointData(bytes.ToArray(), point.DataType, point.BitArray, point.PollFormula);
        }

        /// <summary>
        /// 写入服务器缓存
        /// </summary>
        public static void WriteHoldingRegister(Models.CollectionPoint point, RawPointData _rv, ModbusServer _server)
        {
            // Writes into the same byte window that ReadHoldingRegister(point, server) reads, so a
            // value stored here is what that method returns afterwards.
            var length = GetHoldingRegisterReadLength(point);

            Span<byte> bytes = MemoryMarshal.AsBytes(_server.GetHoldingRegisterBuffer(0)).Slice(point.Address * 2, length);

            // Raw must fit in length bytes: a longer Raw makes the copy throw, a shorter one
            // leaves the tail of the window unchanged.
            _rv.Raw.CopyTo(bytes);
        }

        /// <summary>
        /// 读取保持寄存器
        /// </summary>
        public static async Task<RawPointData> ReadHoldingRegister(int commId, Models.CollectionPoint point, ModbusClient _client, CancellationToken token)
        {
            var regLength = GetHoldingRegisterReadLength(point);

            // The byte length is passed as the count of a byte-typed read, so a 32-bit point asks
            // for 4 bytes, two registers, starting at point.Address; the reply bytes go into the
            // RawPointData as received.
            var res = await _client.ReadHoldingRegistersAsync<byte>(commId, point.Address, regLength, token);

            return new RawPointData(res.ToArray(), point.DataType, point.BitArray, point.PollFormula);
        }

        /// <summary>
        /// Reads any number of points with as few requests as the packs allow; points of other
        /// register types are skipped and give no result. The result has one entry per occupied
        /// holding address, named by the PointId of the first point there; other points sharing
        /// that address get no entry.
        /// </summary>
        public static async Task<(string pointId, RawPointData data)[]> ReadHoldingRegister(int commId, Models.CollectionPoint[] points, ModbusClient _client, CancellationToken token)
        {
            try
            {
                // An empty array returns at once, before any merging or request.
                if (!points.Any()) return Array.Empty<(string pointId, RawPointData data)>();

                List<(string pointId, RawPointData data)> result = new();

                foreach (var item in MergePoints2(points, i => i))
                {
                    if (item.Key != Models.RegisterType.HoldingRegister) continue;

                    foreach (var pack in item.Value)
                    {
                        // The first point at the first and at the last address bound the pack;
                        // only their addresses and the last one's width enter the length.
                        var beginPoint = pack.First().Points.First();
                        var endPoint = pack.Last().Points.First();
                        var _startAddress = beginPoint.Address;
                        // Register count of the pack, from the first address to the end of the
                        // last point; the -1 and +1 cancel. Example: a pack starting at 10 and
                        // ending with a 2-register point at 14 gives 14 + 2 - 10 = 6 registers, so
                        // buffers holds 12 bytes.
                        var readLength = endPoint.Address + GetAddressLength(endPoint) - 1 - _startAddress + 1;
                        byte[] buffers = new byte[readLength * 2];
                        Memory<byte> mem = buffers.AsMemory();
                        // Chunk size in bytes, 125 registers per request. Each pass takes min(250,
                        // remaining) bytes, so 300 bytes need requests of 250 and 50; the loop
                        // ends through the break once position reaches the end. Buffer length and
                        // chunk size are both even, so _size / 2 is always a whole register count.
                        int size = 250;
                        int position = 0;
                        for (var i = 0; i < int.MaxValue; i++)
                        {
                            var _size = position + size <= buffers.Length ? size : buffers.Length - position;
                            if (_size == 0) break;
                            // The byte position halves to a register offset, so the second chunk
                            // of a pack at 10 starts at 10 + 125 = 135.
                            var _address = (_startAddress + (position / 2));
                            // commId is cast to byte, so only its low 8 bits go out as the unit
                            // id. The reply is copied into the matching byte window of the pack
                            // buffer.
                            var read = await _client.ReadHoldingRegistersAsync((byte)commId, (ushort)_address, (ushort)(_size / 2), token);
                            read.CopyTo(mem.Slice(position, _size));
                            position += _size;
                        }

                        // Each address slices its bytes at twice its offset from the pack's first
                        // address, taking GetAddressLength * 2 bytes; address 14 in a pack at 10
                        // takes bytes 8 to 11. ToArray detaches each result from the shared
                        // buffer. Data type, BitArray and PollFormula come from the first point at
                        // the address.
                        var treads = Enumerable.Range(0, pack.Count).Select(q => (pack[q].Points.First().PointId, new RawPointData(mem.Slice((pack[q].Address - pack[0].Address) * 2, GetAddressLength(pack[q].Points.First()) * 2).ToArray(), pack[q].Points.First().DataType, pack[q].Points.First().BitArray, pack[q].Points.First().PollFormula))).ToArray();

                        result.AddRange(treads);
                    }
                }

                return result.ToArray();
            }
            catch (ObjectDisposedException ex)
            {
                // Only ObjectDisposedException is converted; every other exception, cancellation
                // included, passes through unchanged.
                throw new CoreLib.Exceptions.BreakDoTimesException(ex);
            }
        }

        /// <summary>
        /// 读取多个保持寄存器
        /// </summary>
        public static async Task<(string pointId, RawPointData data)[]> ReadHoldingRegister(int commId, List<(ushort Address, List<Models.CollectionPoint> Points)> points, ModbusClient _client, CancellationToken token)
        {
            try
            {
                if (!points.Any()) return Array.Empty<(string pointId, RawPointData data)>();

                // Expects one contiguous pack sorted by address, such as an item from MergePoints;
                // the whole range is fetched by a single request with no chunking. Example:
                // entries at 100 (2 registers) and 102 (1 register) give 103 - 100 = 3 registers.
                var _startAddress = points.First().Address;
                var _endAddress = points.Last().Address + GetAddressLength(points.Last().Points.First());

                var readLength = _endAddress - _startAddress;

                // readLength is cast to ushort and commId to byte; the reply is indexed in bytes,
                // two per register.
                var res = await _client.ReadHoldingRegistersAsync((byte)commId, points[0].Address, (ushort)readLength, token);


                // Unlike the array overload, every point at an address gets its own entry with its
                // own data type, BitArray and PollFormula, but all of them read the same slice,
                // whose width comes from the first point there. In the pack above, a point at 102
                // takes bytes 4 and 5.
                return Enumerable.Range(0, points.Count)
                    .SelectMany(i => points[i].Points.Select(j => (j.PointId, new RawPointData(res.Slice((points[i].Address - points[0].Address) * 2, GetAddressLength(points[i].Points.First()) * 2).ToArray(), j.DataType, j.BitArray, j.PollFormula))))
                    .ToArray();


            }
            catch (ObjectDisposedException ex)
            {
                throw new CoreLib.Exceptions.BreakDoTimesException(ex);
            }
        }

        /// <summary>
        /// 写入保持寄存器
        /// </summary>
        public static async Task WriteHoldingRegister(int commId, Models.CollectionPoint point, RawPointData _rv, ModbusClient _client, CancellationToken token)
        {
            // Writes one register per request, GetAddressLength times, so a 4-register point takes
            // four requests, and if one fails the registers before it stay written. Raw must hold
            // at least twice that many bytes, or Slice throws.
            var regLength = GetAddressLength(point);
            for (var idx = 0; idx < regLength; idx++)
            {
                // Each byte pair of Raw becomes a short through BitConverter, in the machine's
                // byte order, before it is handed to the client.
                await _client.WriteSingleRegisterAsync(commId, point.Address + idx, BitConverter.ToInt16(_rv.Raw.Slice(idx * 2, 2)), token);
            }
        }

        /// <summary>
        /// 写入保持寄存器（多个）
        /// </summary>
        public static async Task WriteHoldingRegisters(int commId, ushort startAddress, IEnumerable<(Models.CollectionPoint point, RawPointData data)> _rv, ModbusClient _client, CancellationToken token)
        {
            // Packs the (point, data) pairs by point and writes only holding register packs;
            // entries of other register types are ignored. Each pack is assembled into one buffer
            // and sent in chunks, so adjacent points share requests.
            foreach (var item in MergePoints2(_rv, i => i.point))
            {
                if (item.Key != Models.RegisterType.HoldingRegister) continue;

                foreach (var pack in item.Value)
                {
                    var beginPoint = pack.First().Points.First().point;
                    var endPoint = pack.Last().Points.First().point;
                    var _startAddress = beginPoint.Address;
                    // Same register count as the batch read: the end of the last point minus the
                    // first address. Example: points at 20 (4 bytes) and 22 (2 bytes) give 22 + 1
                    // - 20 = 3 registers, a 6-byte buffer with the values at byte offsets 0 and 4.
                    var readLength = endPoint.Address + GetAddressLength(endPoint) - 1 - _startAddress + 1;

                    byte[] buffers = new byte[readLength * 2];
                    Memory<byte> mem = buffers.AsMemory();

                    // Entries are copied in address order, and in input order within one address,
                    // so when several share an address the later bytes overwrite the earlier ones.
                    foreach (var d in pack.SelectMany(i => i.Points))
                    {
                        var addr = (d.point.Address - _startAddress) * 2;
                        var length = GetHoldingRegisterReadLength(d.point);
                        // Raw must have at least length bytes. A length of 0, for an unknown type,
                        // copies nothing and leaves zeros in the buffer.
                        d.data.Raw[..length].CopyTo(mem.Span.Slice(addr, length));
                    }

                    // 246 bytes is 123 registers per request, and the even size keeps every chunk
                    // aligned to whole registers. Example: 300 bytes go out as 246 and then 54
                    // bytes, the second chunk starting at _startAddress + 123.
                    int size = 246;
                    int position = 0;
                    for (var i = 0; i < int.MaxValue; i++)
                    {
                        var _size = position + size <= buffers.Length ? size : buffers.Length - position;
                        if (_size == 0) break;

                        var datas = mem.Slice(position, _size).ToArray();
                        var _address = (_startAddress + (position / 2));
                        // datas is a fresh array per chunk, so each request carries only that
                        // chunk's bytes.
                        await _client.WriteMultipleRegistersAsync(commId, _address, datas, token);

                        position += _size;
                    }
                }
            }
        }

        /// <summary>
        /// 读取线圈
        /// </summary>
        public static RawPointData ReadCoil(Models.CollectionPoint point, ModbusServer _server)
        {
            // The whole byte holding the coil is returned and the data type picks its bit: address
            // 13 gives byte 1 and DT_EXT_Byte_Bit_0 + 5. This arithmetic relies on the eight bit
            // types following DT_EXT_Byte_Bit_0 in order.
            var coils = _server.GetCoilBuffer(0);
            return new RawPointData(coils.Slice(point.Address / 8, 1).ToArray(), (Models.DataType)((ushort)Models.DataType.DT_EXT_Byte_Bit_0 + (point.Address % 8)));
        }

        /// <summary>
        /// 写入线圈
        /// </summary>
        public static void WriteCoils(Models.CollectionPoint point, RawPointData _rv, ModbusServer _server)
        {
            var coils = _server.GetCoils(0);
            // GetData's result is cast to bool?, so null becomes false and a value of any other
            // type throws InvalidCastException.
            var b = (bool?)_rv.GetData(out _) ?? false;
            // Sets the coil at point.Address in the server's unit-0 coil storage.
            coils.Set(point.Address, b);
        }

        /// <summary>
        /// 读取线圈
        /// </summary>
        public static async Task<RawPointData> ReadCoil(int commId, Models.CollectionPoint point, ModbusClient _client, CancellationToken token)
        {
            // Reads one coil; its state sits in bit 0 of the reply byte, which the
            // DT_EXT_Byte_Bit_0 type selects.
            var coils = await _client.ReadCoilsAsync(commId, point.Address, 1, token);
            return new RawPointData(coils.ToArray(), Models.DataType.DT_EXT_Byte_Bit_0);
        }

        /// <summary>
        /// Merges the points, keeps only Coil packs, and returns one byte holding 0 or 1 per
        /// occupied address, named by the first point there. Each coil counts as one address, so a
        /// pack is a run of consecutive coil addresses.
        /// </summary>
        public static async Task<(string pointId, RawPointData data)[]> ReadCoils(int commId, Models.CollectionPoint[] points, ModbusClient _client, CancellationToken token)
        {
            try
            {
                if (!points.Any()) return Array.Empty<(string pointId, RawPointData data)>();

                List<(string pointId, RawPointData data)> result = new();

                var mpoints = MergePoints2(points, i => i);

                foreach (var item in mpoints)
                {
                    if (item.Key != Models.RegisterType.Coil) continue;

                    foreach (var pack in item.Value)
                    {
                        var beginPoint = pack.First().Points.First();
                        var endPoint = pack.Last().Points.First();
                        var _startAddress = beginPoint.Address;
                        var readLength = endPoint.Address + GetAddressLength(endPoint) - 1 - _startAddress + 1;

                        // One bool per coil in the pack; the length arithmetic reduces to last
                        // address - first address + 1, e.g. 7 for coils 3 to 9.
                        bool[] buffers = new bool[readLength];
                        Memory<bool> mem = buffers.AsMemory();

                        // Each request asks for at most 2000 coils, and the address advances by
                        // coil count rather than bytes.
                        int size = 2000;
                        int position = 0;
                        for (var i = 0; i < int.MaxValue; i++)
                        {
                            var _size = position + size <= buffers.Length ? size : buffers.Length - position;
                            if (_size == 0) break;

                            var _address = (_startAddress + position);
                            var read = await _client.ReadCoilsAsync(commId, _address, _size, token);
                            // The reply packs eight coils per byte with the lowest address in bit
                            // 0, which matches BitArray's bit order, so index n is coil _address +
                            // n.
                            BitArray bitArray = new(read.ToArray());
                            for (int n = 0; n < bitArray.Length; n++)
                            {
                                // The reply is padded to whole bytes, so a read of 10 coils yields
                                // 16 bits; this check drops bits past the pack's end.
                                if (position + n < buffers.Length)
                                {
                                    buffers[position + n] = bitArray[n];
                                }
                            }
                            position += _size;
                        }

                        // Each result is a new one-byte array holding 1 or 0, so the bit-0 data
                        // type reads the coil whatever its address.
                        var treads = Enumerable.Range(0, pack.Count).Select(q => (q, new RawPointData(new[] { (byte)(mem.Span[pack[q].Address - pack[0].Address] ? 1 : 0) }, Models.DataType.DT_EXT_Byte_Bit_0)))
                            .Select(w => (pack[w.q].Points.First().PointId, w.Item2))
                            .ToArray();

                        result.AddRange(treads);
                    }
                }

                return result.ToArray();
            }
            catch (ObjectDisposedException ex)
            {
                throw new CoreLib.Exceptions.BreakDoTimesException(ex);
            }
        }

        /// <summary>
        /// 读取线圈
        /// </summary>
        public static async Task<(string pointId, RawPointData data)[]> ReadCoils(int commId, List<(ushort Address, List<Models.CollectionPoint> Points)> points, ModbusClient _client, CancellationToken token)
        {
            try
            {
                if (!points.Any()) return Array.Empty<(string pointId, RawPointData data)>();

                // For a coil pack from MergePoints, with one coil per address, the entry count
                // equals the span from the first to the last address, so one request covers the
                // whole pack.
                var readLength = points.Count;

                var coils = await _client.ReadCoilsAsync(commId, points[0].Address, readLength, token);

                // Each point gets the reply byte holding its coil and a data type naming its bit
                // in that byte: offset 10 from the first address gives byte 1 and
                // DT_EXT_Byte_Bit_0 + 2. Every point at an address gets its own entry.
                return Enumerable.Range(0, points.Count)
                    .SelectMany(i => points[i].Points
                    .Select(j => (j.PointId, new RawPointData(new[] { coils.Span[(points[i].Address - points[0].Address) / 8] }, (Models.DataType)((ushort)Models.DataType.DT_EXT_Byte_Bit_0 + ((points[i].Address - points[0].Address) % 8))))))
                    .ToArray();
            }
            catch (ObjectDisposedException ex)
            {
                throw new CoreLib.Exceptions.BreakDoTimesException(ex);
            }
        }

        /// <summary>
        /// 写入线圈
        /// </summary>
        public static async Task WriteCoil(int commId, Models.CollectionPoint point, RawPointData _rv, ModbusClient _client, CancellationToken token)
        {
            // Same conversion as the server write: null becomes false, a value of another type
            // throws InvalidCastException.
            var b = (bool?)_rv.GetData(out _) ?? false;
            await _client.WriteSingleCoilAsync(commId, point.Address, b, token);
        }

        /// <summary>
        /// 写入线圈
        /// </summary>
        public static async Task WriteCoils(int commId, ushort startAddress, IEnumerable<(Models.CollectionPoint point, RawPointData data)> _rv, ModbusClient _client, CancellationToken token)
        {
            // Packs the (point, data) pairs and writes only coil packs, each as one run of bools
            // sent in chunks.
            var mpoints = MergePoints2(_rv, i => i.point);

            foreach (var item in mpoints)
            {
                if (item.Key != Models.RegisterType.Coil) continue;

                foreach (var pack in item.Value)
                {
                    var beginPoint = pack.First().Points.First();
                    var endPoint = pack.Last().Points.First();
                    var _startAddress = beginPoint.point.Address;
                    // Number of coils in the pack: last address + 1 - first address.
                    var readLength = endPoint.point.Address + GetAddressLength(endPoint.point) - 1 - _startAddress + 1;


                    // The offset map is built from this pack's entries, relative to its first
                    // address. When several entries share an address, the later one wins.
                    Dictionary<int, bool> _datas = pack.SelectMany(p => p.Points).Select(d => (d.point.Address - beginPoint.point.Address, d.data.GetData(out _)))
                        .Where(d => d.Item2 is bool)
                        .GroupBy(d => d.Item1)
                        .ToDictionary(s => s.Key, t => (bool)t.Last().Item2!);

                    // One bool per coil offset; an offset whose data is not a bool is written as
                    // false, so that coil is cleared rather than left as it was.
                    bool[] values = Enumerable.Range(0, readLength)
                        .Select(v =>
                        {
                            return _datas.TryGetValue(v, out bool _v) && _v;
                        })
                        .ToArray();

                    Memory<bool> mem = values.AsMemory();

                    // At most 1968 coils per request; 2000 coils go out as 1968 and then 32, the
                    // second request starting at _startAddress + 1968.
                    int size = 1968;
                    int position = 0;
                    for (var i = 0; i < int.MaxValue; i++)
                    {
                        var _size = position + size <= values.Length ? size : values.Length - position;
                        if (_size == 0) break;

                        var datas = mem.Slice(position, _size).ToArray();
                        var _address = (_startAddress + position);
                        // The start address is cast to ushort before the call.
                        await _client.WriteMultipleCoilsAsync(commId, (ushort)_address, datas, token);

                        position += _size;
                    }
                }
            }

        }

        /// <summary>
        /// 读取输入寄存器
        /// </summary>
        public static RawPointData ReadInputRegister(Models.CollectionPoint point, ModbusServer _server)
        {
            var length = GetHoldingRegisterReadLength(point);
            var b = _server.GetInputRegisters(0).GetBigEndian<short>(point.Address);
            // The byte window is Address * 2 with GetHoldingRegisterReadLength bytes, as for
            // holding registers, read from the unit-0 input register buffer; ToArray detaches the
            // result from it.
            Span<byte> bytes = MemoryMarshal.AsBytes(_server.GetInputRegisterBuffer(0)).Slice(point.Address * 2, length);
            return new RawPointData(bytes.ToArray(), point.DataType, point.BitArray, point.PollFormula);
        }

        /// <summary>
        /// 写入输入寄存器
        /// </summary>
        public static void WriteInputRegister(Models.CollectionPoint point, RawPointData _rv, ModbusServer _server)
        {
            // Input registers are set here on the server side, since Modbus clients can only read
            // them. Raw must fit in the window; a longer Raw makes the copy throw.
            var length = GetHoldingRegisterReadLength(point);

            Span<byte> bytes = MemoryMarshal.AsBytes(_server.GetInputRegisterBuffer(0)).Slice(point.Address * 2, length);

            _rv.Raw.CopyTo(bytes);
        }

        /// <summary>
        /// 读取输入寄存器
        /// </summary>
        public static async Task<RawPointData> ReadInputRegister(int commId, Models.CollectionPoint point, ModbusClient _client, CancellationToken token)
        {
            var regLength = GetHoldingRegisterReadLength(point);

            // A byte-typed read, so the byte length is also the element count, e.g. 6 bytes, three
            // registers, for DT_48位时分秒.
            var res = await _client.ReadInputRegistersAsync<byte>(commId, point.Address, regLength, token);

            return new RawPointData(res.ToArray(), point.DataType, point.BitArray, point.PollFormula);
        }

        /// <summary>
        /// Reads the given points with one request, without merging or chunking; the points must be
        /// input register points sorted by address, with points[0] first and the last point ending
        /// the range. One entry per point in array order, each sliced at twice its offset from
        /// points[0]. Example: points at 0 (2 registers) and 2 (1 register) read 3 registers, and
        /// the second takes bytes 4 and 5.
        /// </summary>
        public static async Task<(string pointId, RawPointData data)[]> ReadInputRegisters(int commId, Models.CollectionPoint[] points, ModbusClient _client, CancellationToken token)
        {
            try
            {
                if (!points.Any()) return Array.Empty<(string pointId, RawPointData data)>();

                var _startAddress = points.First().Address;
                var _endAddress = points.Last().Address + GetAddressLength(points.Last());

                var readLength = _endAddress - _startAddress;

                // The register count is cast to ushort and commId to byte before the request.
                var res = await _client.ReadInputRegistersAsync((byte)commId, points[0].Address, (ushort)readLength, token);


                return Enumerable.Range(0, points.Length)
                    .Select(i => (points[i].PointId, new RawPointData(res.Slice((points[i].Address - points[0].Address) * 2, GetAddressLength(points[i]) * 2).ToArray(), points[i].DataType, points[i].BitArray, points[i].PollFormula)))
                    .ToArray();
            }
            catch (ObjectDisposedException ex)
            {
                throw new CoreLib.Exceptions.BreakDoTimesException(ex);
            }
        }

        /// <summary>
        /// Same as the holding register pack overload but for input registers: one request for a
        /// contiguous pack, then one entry per point, with all points at an address sharing the
        /// slice sized by the first one.
        /// </summary>
        public static async Task<(string pointId, RawPointData data)[]> ReadInputRegisters(int commId, List<(ushort Address, List<Models.CollectionPoint> Points)> points, ModbusClient _client, CancellationToken token)
        {
            try
            {
                if (!points.Any()) return Array.Empty<(string pointId, RawPointData data)>();

                var _startAddress = points.First().Address;
                var _endAddress = points.Last().Address + GetAddressLength(points.Last().Points.First());

                var readLength = _endAddress - _startAddress;

                var res = await _client.ReadInputRegistersAsync((byte)commId, points[0].Address, (ushort)readLength, token);


                return Enumerable.Range(0, points.Count)
                    .SelectMany(i => points[i].Points.Select(j => (j.PointId, new RawPointData(res.Slice((points[i].Address - points[0].Address) * 2, GetAddressLength(points[i].Points.First()) * 2).ToArray(), j.DataType, j.BitArray, j.PollFormula))))
                    .ToArray();
            }
            catch (ObjectDisposedException ex)
            {
                throw new CoreLib.Exceptions.BreakDoTimesException(ex);
            }
        }

        /// <summary>
        /// 读取离散输入
        /// </summary>
        public static RawPointData ReadDiscreteInput(Models.CollectionPoint point, ModbusServer _server)
        {
            // Same bit addressing as ReadCoil on the server: the byte at Address / 8, and the bit
            // Address % 8 expressed as a data type.
            var inputs = _server.GetDiscreteInputBuffer(0);
            return new RawPointData(inputs.Slice(point.Address / 8, 1).ToArray(), (Models.DataType)((ushort)Models.DataType.DT_EXT_Byte_Bit_0 + (point.Address % 8)));
        }

        /// <summary>
        /// 写入离散输入
        /// </summary>
        [Obsolete("没用", true)]
        public static void WriteDiscreteInput(Models.CollectionPoint point, RawPointData _rv, ModbusServer _server)
        {
            // The Obsolete attribute with its error flag set makes any call to this method fail to
            // compile.
            var inputs = _server.GetDiscreteInputs(0);
            var b = (bool?)_rv.GetData(out _) ?? false;
            inputs.Set(point.Address, b);
        }

        /// <summary>
        /// 读取离散输入
        /// </summary>
        public static async Task<RawPointData> ReadDiscreteInput(int commId, Models.CollectionPoint point, ModbusClient _client, CancellationToken token)
        {
            // Reads one discrete input; its state is bit 0 of the reply byte.
            var inputs = await _client.ReadDiscreteInputsAsync(commId, point.Address, 1, token);
            return new RawPointData(inputs.ToArray(), Models.DataType.DT_EXT_Byte_Bit_0);
        }

        /// <summary>
        /// 读取离散输入
        /// </summary>
        public static async Task<(string pointId, RawPointData data)[]> ReadDiscreteInputs(int commId, Models.CollectionPoint[] points, ModbusClient _client, CancellationToken token)
        {
            try
            {
                if (!points.Any()) return Array.Empty<(string pointId, RawPointData data)>();
                // Reads from the lowest to the highest address. Each point's bit is located
                // by its distance from the lowest address.
                var startAddress = points.Min(p => (int)p.Address);
                // Example: addresses 3, 5 and 12 read 10 inputs starting at 3; address 12 has
                // offset 9, so it takes byte 1 with DT_EXT_Byte_Bit_0 + 1. Duplicate addresses
                // read the same bit.
                var readLength = points.Max(p => (int)p.Address) - startAddress + 1;
                var inputs = await _client.ReadDiscreteInputsAsync(commId, startAddress, readLength, token);
                // One entry per point in array order, whatever the order of the addresses, because
                // offsets are taken from the minimum rather than from points[0].
                return Enumerable.Range(0, points.Length)
                    .Select(i => (points[i].PointId, new RawPointData(new[] { inputs.Span[(points[i].Address - startAddress) / 8] }, (Models.DataType)((ushort)Models.DataType.DT_EXT_Byte_Bit_0 + ((points[i].Address - startAddress) % 8)))))
                    .ToArray();

            }
            catch (ObjectDisposedException ex)
            {
                throw new CoreLib.Exceptions.BreakDoTimesException(ex);
            }
        }

        /// <summary>
        /// 读取离散输入
        /// </summary>
        public static async Task<(string pointId, RawPointData data)[]> ReadDiscreteInputs(int commId, List<(ushort Address, List<Models.CollectionPoint> Points)> points, ModbusClient _client, CancellationToken token)
        {
            try
            {
                if (!points.Any()) return Array.Empty<(string pointId, RawPointData data)>();
                // The entry count is used as the input count, which equals the span for a
                // contiguous pack where each input takes one address; bits are then located as in
                // the coil pack overload.
                var readLength = points.Count;
                var inputs = await _client.ReadDiscreteInputsAsync(commId, points[0].Address, readLength, token);
                return Enumerable.Range(0, points.Count)
                    .SelectMany(i => points[i].Points
                    .Select(j => (j.PointId, new RawPointData(new[] { inputs.Span[(points[i].Address - points[0].Address) / 8] }, (Models.DataType)((ushort)Models.DataType.DT_EXT_Byte_Bit_0 + ((points[i].Address - points[0].Address) % 8))))))
                    .ToArray();

            }
            catch (ObjectDisposedException ex)
            {
                throw new CoreLib.Exceptions.BreakDoTimesException(ex);
            }
        }


        #region 历史记录协议

        /// <summary>
        /// Checks the history and device id frames: the last two bytes hold the CRC, low byte
        /// first, compared with FluentModbus's CRC of every byte before them. A frame under two
        /// bytes fails instead of throwing.
        /// </summary>
        internal static bool CheckCRC(Memory<byte> bytes)
        {
            if (bytes.Length < 2) return false;
            //CRC检测
            var crc_read = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Span[^2..]);
            var crc_calc = FluentModbus.ModbusUtils.CalculateCRC(bytes[..^2]);
            if (crc_read != crc_calc) return false;
            return true;
        }

        /// <summary>
        /// Builds the 8-byte info request: unit id at offset 0, the constant 0xE3 at offset 1, the
        /// header type byte at offset 3, the value 3 at offset 5, and the CRC in the last two
        /// bytes; bytes 2 and 4 are not set here. The CRC is written last because it covers the six
        /// bytes before it, so setting any byte after it would spoil the frame.
        /// </summary>
        internal static CoreLib.IO.Buffers.IMemoryBuffer CreateReadRecordInfoFrame(
            int unitId,
            Models.HistoryHeaderType historyHeaderType)
        {
            CoreLib.IO.Buffers.IMemoryBuffer buffer = CoreLib.IO.Buffers.MemoryBuffer.Create(8);
            buffer[0] = (byte)unitId;
            buffer[1] = 0xE3;
            buffer[3] = HistoryHeaderTypeToByte(historyHeaderType);
            buffer[5] = 3;//结束代码

            System.Memory<byte> mem = buffer.Memory;
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.Span[^2..], FluentModbus.ModbusUtils.CalculateCRC(mem[..^2]));
            return buffer;
        }

        /// <summary>
        /// After the CRC check, three big-endian 16-bit values at offsets 3, 5 and 7 are returned
        /// as RecordCount, MaxRecordTypeEach and TypeCount; these fields are big-endian while the
        /// CRC is little-endian. The fields end at byte 8, so a shorter frame that passes the CRC
        /// check makes Slice throw ArgumentOutOfRangeException.
        /// </summary>
        internal static (int RecordCount, int MaxRecordTypeEach, int TypeCount) DetectReadRecordInfoFrame(Memory<byte> bytes)
        {
            //CRC检测
            if (!CheckCRC(bytes)) throw new System.IO.IOException("DetectReadRecordInfoFrameCRC check failed.");

            var recordCount = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(3, 2).Span);
            var maxRecordTypeEach = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(5, 2).Span);
            var typeCount = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(7, 2).Span);

            return (recordCount, maxRecordTypeEach, typeCount);
        }

        /// <summary>
        /// Builds the 10-byte record request: unit id, the constant 0xF3 at offset 1, the header
        /// type byte at offset 3, then start id and count as big-endian 16-bit values at offsets 4
        /// and 6, then the CRC. Both values are cast to ushort, so 70000 is sent as 4464.
        /// </summary>
        internal static CoreLib.IO.Buffers.IMemoryBuffer CreateReadRecordFrame(
            int unitId,
            Models.HistoryHeaderType historyHeaderType,
            int startId,
            int count)
        {
            CoreLib.IO.Buffers.IMemoryBuffer buffer = CoreLib.IO.Buffers.MemoryBuffer.Create(10);
            buffer[0] = (byte)unitId;
            buffer[1] = 0xF3;
            buffer[3] = HistoryHeaderTypeToByte(historyHeaderType);
            BinaryPrimitives.WriteUInt16BigEndian(buffer.Span.Slice(4, 2), (ushort)startId);
            BinaryPrimitives.WriteUInt16BigEndian(buffer.Span.Slice(6, 2), (ushort)count);

            System.Memory<byte> mem = buffer.Memory;
            // Computed after every other byte is set, over the first eight bytes, and stored low
            // byte first as CheckCRC expects.
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.Span[^2..], FluentModbus.ModbusUtils.CalculateCRC(mem[..^2]));


            return buffer;
        }

        /// <summary>
        /// Returns the payload between the four-byte head and the CRC. The big-endian length at
        /// offsets 2 and 3 must equal that payload size: a 10-byte frame carries 4 payload bytes,
        /// so its length field must be 4, or a general Exception is thrown.
        /// </summary>
        internal static byte[] DetectReadRecordFrame(Memory<byte> bytes)
        {
            //CRC检测
            if (!CheckCRC(bytes)) throw new System.IO.IOException("DetectReadRecordFrameCRC check failed.");

            var length = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(2, 2).Span);
            if (length != bytes[4..^2].Length) throw new Exception("DetectReadRecordInfoFrame failed!");


            // ToArray copies the payload out of the caller's memory.
            return bytes[4..^2].ToArray();
        }

        private static byte HistoryHeaderTypeToByte(Models.HistoryHeaderType historyHeaderType)
        {
            // The eight header types map to 0 through 7; any other value throws
            // NotSupportedException, which both record frame builders pass on.
            return historyHeaderType switch
            {
                Models.HistoryHeaderType.HIS => 0x00,
                Models.HistoryHeaderType.HOURREPORT => 0x01,
                Models.HistoryHeaderType.DAYREPORT => 0x02,
                Models.HistoryHeaderType.MONTHREPORT => 0x03,
                Models.HistoryHeaderType.YEARREPORT => 0x04,
                Models.HistoryHeaderType.ERRORS => 0x05,
                Models.HistoryHeaderType.ALERTS => 0x06,
                Models.HistoryHeaderType.EVENTS => 0x07,
                _ => throw new NotSupportedException(),
            };
        }

        /// <summary>
        /// Returns a fixed eight-byte frame; no CRC is computed here, since every byte is stored as
        /// a constant.
        /// </summary>
        internal static CoreLib.IO.Buffers.IMemoryBuffer CreateReadOldDeviceIdFrame()
        {
            CoreLib.IO.Buffers.IMemoryBuffer buffer = CoreLib.IO.Buffers.MemoryBuffer.Create(8);
            buffer[0] = 0xF8;
            buffer[1] = 0x45;
            buffer[2] = 0x00;
            buffer[3] = 0x01;
            buffer[4] = 0x01;
            buffer[5] = 0xF8;
            buffer[6] = 0x89;
            buffer[7] = 0xBE;
            return buffer;
        }

        /// <summary>
        /// Accepts only a five-byte reply whose first two bytes are 0xF8 and 0x45, and returns byte
        /// 2. The CRC is checked first, so a reply with a bad CRC reports that failure even when
        /// its length is also wrong.
        /// </summary>
        internal static byte DetectReadOldDeviceIdFrame(Memory<byte> bytes)
        {
            if (!CheckCRC(bytes)) throw new System.IO.IOException("DetectReadOldDeviceIdFrame CRC check failed.");
            if (bytes.Length != 5) throw new System.IO.IOException("DetectReadOldDeviceIdFrame length check failed.");
            if (bytes.Span[0] != 0xF8 || bytes.Span[1] != 0x45) throw new System.IO.IOException("DetectReadOldDeviceIdFrame header check failed.");

            return bytes.Span[2];
        }

        /// <summary>
        /// Same first five bytes as the fixed read frame, with id in byte 5 cast to byte, so only
        /// its low 8 bits are sent; the CRC over the first six bytes fills the last two.
        /// </summary>
        internal static CoreLib.IO.Buffers.IMemoryBuffer CreateWriteOldDeviceIdFrame(int id)
        {
            CoreLib.IO.Buffers.IMemoryBuffer buffer = CoreLib.IO.Buffers.MemoryBuffer.Create(8);
            buffer[0] = 0xF8;
            buffer[1] = 0x45;
            buffer[2] = 0x00;
            buffer[3] = 0x01;
            buffer[4] = 0x01;
            buffer[5] = (byte)id;

            System.Memory<byte> mem = buffer.Memory;
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.Span[^2..], FluentModbus.ModbusUtils.CalculateCRC(mem[..^2]));
            return buffer;
        }

        /// <summary>
        /// Checks a reply exactly as DetectReadOldDeviceIdFrame does, in the same order, and
        /// returns its byte 2.
        /// </summary>
        internal static byte DetectWriteOldDeviceIdFrame(Memory<byte> bytes)
        {
            if (!CheckCRC(bytes)) throw new System.IO.IOException("DetectWriteOldDeviceIdFrame CRC check failed.");
            if (bytes.Length != 5) throw new System.IO.IOException("DetectWriteOldDeviceIdFrame length check failed.");
            if (bytes.Span[0] != 0xF8 || bytes.Span[1] != 0x45) throw new System.IO.IOException("DetectWriteOldDeviceIdFrame header check failed.");

            return bytes.Span[2];
        }


        #endregion
    }
}
