using CoreLib.Events;

using ModbusDevice;

using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;

using static ValmeTor.Tests.DeviceStations;

namespace ValmeTor.Tests;

/// <summary>
/// The device history page's rule: the records the device keeps are read page by page (0xE3 then
/// 0xF3) and each is cut into the header's columns.
/// </summary>
[Collection(ContainerFixture.Name)]
public class BatteryAndHistoryTests(ContainerFixture fixture)
{
    [Fact]
    public async Task Device_history_records_are_read_and_split_into_columns()
    {
        var manager = fixture.Resolve<IStationManager>();
        var name = UniqueName("history");
        var productId = await fixture.AddProduct(name, Point(SpecialIds.equipmentStatus, 0, status: true));
        var port = FreePort();
        var (stationId, linkId) = await fixture.AddStationOnTcpServer(name, productId, port, 3);

        using var cts = new CancellationTokenSource();
        var device = new RtuDevice(3) { RecordPageSize = 2 };
        device.HoldingRegisters[0] = 1;
        device.Records[0] = [.. new ushort[] { 10, 20, 30 }.Select(v => { var r = new byte[device.RecordSize]; (r[2], r[3]) = ((byte)(v >> 8), (byte)v); return r; })];
        _ = device.DialTcpAsync("127.0.0.1", port, cts.Token);
        var rt = fixture.Resolve<RealTimeDataCenter>();
        for (var i = 0; i < 150 && rt.GetDeviceStatus(stationId) != DeviceStatus.Online; i++) await Task.Delay(200);

        var headers = new[] { new HistoryHeaderRecord { TableNameZ = "v", TableNameE = "v", ByteIndex = 2, ByteLength = 2, DataFormat = "16位 无符号" } };
        await manager.SuspendPool(linkId);
        try
        {
            var total = new TaskCompletionSource<int>();
            var (records, error) = await manager.ReadDeviceHistoryRecord(stationId, HistoryHeaderType.HIS, headers, total, cts.Token);
            Assert.Null(error);
            Assert.Equal(3, await total.Task);
            Assert.Equal(new[] { 10d, 20d, 30d }, records.Select(r => Convert.ToDouble(r[0])));

            // A device that counts more records than it returns: the read ends once every record was asked for.
            device.ReportedRecordCount = 5;
            var (cut, cutError) = await manager.ReadDeviceHistoryRecord(stationId, HistoryHeaderType.HIS, headers, new(), cts.Token).WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Null(cutError);
            Assert.Equal(new[] { 10d, 20d, 30d }, cut.Select(r => Convert.ToDouble(r[0])));

            // A station whose link has no transceiver reads nothing, and a caller waiting for the total is not left hanging.
            var orphan = await fixture.AddStation(UniqueName("history"), productId, StationCommType.Tcp, Guid.NewGuid(), 4);
            var orphanTotal = new TaskCompletionSource<int>();
            Assert.Empty((await manager.ReadDeviceHistoryRecord(orphan, HistoryHeaderType.HIS, headers, orphanTotal, cts.Token)).recodes);
            Assert.Equal(0, await orphanTotal.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            manager.ResumePool(linkId);
            cts.Cancel();
        }
    }
}
