using CoreLib.Events;

using ModbusDevice;

using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;

using static ValmeTor.Tests.DeviceStations;

namespace ValmeTor.Tests;

/// <summary>
/// The TCP-server link: the program listens, the device stand-in dials in and is polled, written
/// and, once it keeps silent, marked offline.
/// </summary>
[Collection(ContainerFixture.Name)]
public class TcpServerPollingTests(ContainerFixture fixture)
{
    [Fact]
    public async Task A_device_dialling_in_is_polled_written_and_marked_offline_when_silent()
    {
        var manager = fixture.Resolve<IStationManager>();
        var rt = fixture.Resolve<RealTimeDataCenter>();
        var name = UniqueName("tcpserver");
        // The status point is at register 0, "voltage" at 10, and "setpoint" at 20 is write-only.
        var points = new[] { Point(SpecialIds.equipmentStatus, 0, RWRole.Read, true), Point("voltage", 10), Point("setpoint", 20, RWRole.Write) };
        var productId = await fixture.AddProduct(name, points);

        var port = FreePort();
        // On this link the program listens on the port, and the device dials in below.
        var (stationId, linkId) = await fixture.AddStationOnTcpServer(name, productId, port, 7);

        using var cts = new CancellationTokenSource();
        var device = new RtuDevice(7);
        (device.HoldingRegisters[0], device.HoldingRegisters[10]) = (1, 2305);
        _ = device.DialTcpAsync("127.0.0.1", port, cts.Token);

        double? Voltage() => fixture.Value(stationId, "voltage");
        await Until(() => Voltage() == 2305, "voltage polled");
        Assert.Equal(DeviceStatus.Online, rt.GetDeviceStatus(stationId));

        // A setting goes out as the view models send it: pause polling, write, resume.
        await manager.SuspendPool(linkId);
        // 0x01, 0x2C is 0x012C = 300, the value checked in register 20 below.
        try { await manager.Write(stationId, points[2], [0x01, 0x2C]); }
        finally { manager.ResumePool(linkId); }
        Assert.Equal(300, device.HoldingRegisters[20]);

        device.HoldingRegisters[10] = 2310;
        await Until(() => Voltage() == 2310, "polling resumed");

        // The connection stays up, but requests for unit 7 go unanswered, which should mark the
        // station offline.
        device.UnitId = 99; // still connected, but no longer answers unit 7
        await Until(() => rt.GetDeviceStatus(stationId) == DeviceStatus.Offline, "marked offline");
        cts.Cancel();
    }

    [Fact]
    public async Task A_late_reply_does_not_shift_the_answers_that_follow()
    {
        var manager = fixture.Resolve<IStationManager>();
        var name = UniqueName("late");
        var productId = await fixture.AddProduct(name, Point(SpecialIds.equipmentStatus, 0, RWRole.Read, true), Point("voltage", 10), Point("current", 30));
        var port = FreePort();
        var (stationId, _) = await fixture.AddStationOnTcpServer(name, productId, port, 8);
        using var cts = new CancellationTokenSource();
        var device = new RtuDevice(8);
        (device.HoldingRegisters[0], device.HoldingRegisters[10], device.HoldingRegisters[30]) = (1, 2305, 40);
        _ = device.DialTcpAsync("127.0.0.1", port, cts.Token);
        try
        {
            await Until(() => fixture.Value(stationId, "voltage") == 2305, "voltage polled");

            // The device stalls past the read timeout, then answers the requests that timed out.
            lock (device.Sync)
            {
                // Holding device.Sync for 2.5 s stalls the device's replies, so the pending
                // requests time out.
                Thread.Sleep(2500);
                // The value changes while the device is stalled. The voltage only reaches 2310 if
                // each reply is matched to its own request, not to the one sent before it.
                device.HoldingRegisters[10] = 2310;
            }
            await Until(() => fixture.Value(stationId, "voltage") == 2310, "voltage read from its own reply", 10);
        }
        finally
        {
            // Cancelling first stops the dialling device before its station is deleted.
            cts.Cancel();
            await manager.DeleteStation(stationId);
        }
    }
}
