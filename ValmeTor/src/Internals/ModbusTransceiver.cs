/*
 * Declares the Modbus transceiver contracts and PollHelper, which turns one poll group of (start
 * address, points) pairs into a single Modbus read addressed to unit id 1. Each returned word or
 * bit becomes a (point id, RawPointData) pair. The raw value is replaced by its EnumValues entry
 * when one exists, and otherwise by its decimal text.
 */
using FluentModbus;
using ValmeTor.Models;
using Quartz;
using System.Buffers.Binary;
using System.Linq;
using System.Net.Sockets;

namespace ValmeTor.Internals;

record UpdRawPoint(RawPointData rawData, ushort point);

#region ModbusTransceiver

internal interface IModbusTransceiver
{
    event EventHandler<RawData> OnNewRawData;
}

internal interface IModbusTransceiverWithDevCtrl
{
    ValueTask ControlDeviceAsync(DeviceControl control);
}

static class PollHelper
{
    /// <summary>
    /// With several entries, one contiguous block is read from the first pt through the last pt,
    /// and each point picks its word by OffsetIndex. With a single entry, points.Count registers
    /// are read from pt and point i takes word i. The block form needs pm ordered by ascending pt,
    /// and an empty pm makes First() throw.
    /// </summary>
    public static async Task<(string id, RawPointData rawData)[]> ReadHoldingRegister(int commId, List<(ushort pt, List<CollectionPoint> points)> pm, ModbusClient _client, CancellationToken cancellationToken)
    {
        if (pm.Count > 1)
        {
            // Example: entries at 10, 12 and 15 read 15 - 10 + 1 = 6 registers, so words 0 to 5
            // cover addresses 10 to 15, and OffsetIndex must be counted from the first pt.
            var read = await _client.ReadHoldingRegistersAsync<ushort>(1, pm.First().pt, (ushort)(pm.Last().pt - pm.First().pt + 1), cancellationToken);

            return pm.SelectMany(_ => _.points)
                   .Select(_ =>
                   {
                       var value = read.Span[_.OffsetIndex];

                       return (_.Id, new RawPointData(commId, _.Id, _.EnumValues.TryGetValue(value, out var ev) ? ev : value.ToString()));
                   })
                   .ToArray();
        }
        else
        {
            var (pt, points) = pm.First();
            var read = await _client.ReadHoldingRegistersAsync<ushort>(1, pt, (ushort)points.Count, cancellationToken);

            return points.Select((_, i) =>
                  {
                      var value = read.Span[i];

                      return (_.Id, new RawPointData(commId, _.Id, _.EnumValues.TryGetValue(value, out var ev) ? ev : value.ToString()));
                  })
                  .ToArray();
        }
    }

    /// <summary>
    /// Only the first entry of pm is read, and any further entries are ignored.
    /// </summary>
    public static async Task<(string id, RawPointData rawData)[]> ReadCoils(int commId, List<(ushort pt, List<CollectionPoint> points)> pm, ModbusClient _client, CancellationToken cancellationToken)
    {
        var (pt, points) = pm.First();
        var read = await _client.ReadCoilsAsync(1, pt, (ushort)points.Count, cancellationToken);
        return points.Select((_, i) =>
        {
            // Bits arrive packed eight to a byte, lowest bit first, so point i = 10 reads bit 2 of
            // byte 1 and gets 0 or 1.
            var value = (read.Span[i / 8] >> (i % 8)) & 1;

            return (_.Id, new RawPointData(commId, _.Id, _.EnumValues.TryGetValue(value, out var ev) ? ev : value.ToString()));
        })
              .ToArray();
    }
    /// <summary>
    /// Same single-entry layout and bit unpacking as ReadCoils.
    /// </summary>
    public static async Task<(string id, RawPointData rawData)[]> ReadDiscreteInputs(int commId, List<(ushort pt, List<CollectionPoint> points)> pm, ModbusClient _client, CancellationToken cancellationToken)
    {
        var (pt, points) = pm.First();
        var read = await _client.ReadDiscreteInputsAsync(1, pt, (ushort)points.Count, cancellationToken);
        return points.Select((_, i) =>
        {
            var value = (read.Span[i / 8] >> (i % 8)) & 1;

            return (_.Id, new RawPointData(commId, _.Id, _.EnumValues.TryGetValue(value, out var ev) ? ev : value.ToString()));
        })
              .ToArray();
    }

    /// <summary>
    /// Uses the same two layouts and ascending-pt rule as ReadHoldingRegister, applied to input
    /// registers.
    /// </summary>
    public static async Task<(string id, RawPointData rawData)[]> ReadInputRegisters(int commId, List<(ushort pt, List<CollectionPoint> points)> pm, ModbusClient _client, CancellationToken cancellationToken)
    {
        if (pm.Count > 1)
        {
            var read = await _client.ReadInputRegistersAsync<ushort>(1, pm.First().pt, (ushort)(pm.Last().pt - pm.First().pt + 1), cancellationToken);

            return pm.SelectMany(_ => _.points)
                   .Select(_ =>
                   {
                       var value = read.Span[_.OffsetIndex];

                       return (_.Id, new RawPointData(commId, _.Id, _.EnumValues.TryGetValue(value, out var ev) ? ev : value.ToString()));
                   })
                   .ToArray();
        }
        else
        {
            var (pt, points) = pm.First();
            var read = await _client.ReadInputRegistersAsync<ushort>(1, pt, (ushort)points.Count, cancellationToken);

            return points.Select((_, i) =>
                  {
                      var value = read.Span[i];

                      return (_.Id, new RawPointData(commId, _.Id, _.EnumValues.TryGetValue(value, out var ev) ? ev : value.ToString()));
                  })
                  .ToArray();
        }
    }
}
#endregion

record PollRawPointResult(
    string commName,
    string devAddr,
    decimal dataValue) : IRawPointData;
