using System.Net;
using System.Net.Sockets;

using CoreLib.Events;

using ModbusDevice;

using ValmeTor.Abstractions;
using ValmeTor.DataStorage;
using ValmeTor.Internals;
using ValmeTor.Models;

namespace ValmeTor.Tests;

/// <summary>
/// The TCP-server link: the program listens, the device stand-in dials in and is polled, written
/// and, once it keeps silent, marked offline.
/// </summary>
[Collection(ContainerFixture.Name)]
public class TcpServerPollingTests(ContainerFixture fixture)
{
    private static GeneralCollectionPoint Point(string id, ushort address, RWRole role, bool status = false) => new()
    {
        PointId = id, NameZHCH = id, NameEN = id, Address = address, RWRole = role, StatusPoint = status,
        RegisterType = RegisterType.HoldingRegister, DataType = DataType.DT_16位_无符号,
    };

    private static async Task Until(Func<bool> condition, string what)
    {
        for (var i = 0; i < 150 && !condition(); i++) await Task.Delay(200);
        Assert.True(condition(), what);
    }

    [Fact]
    public async Task A_device_dialling_in_is_polled_written_and_marked_offline_when_silent()
    {
        var db = fixture.Resolve<InfoLiteDbStoreage>();
        var manager = fixture.Resolve<IStationManager>();
        var rt = fixture.Resolve<RealTimeDataCenter>();
        var name = "tcpserver" + Guid.NewGuid().ToString("N")[..8];
        var points = new[] { Point(SpecialIds.equipmentStatus, 0, RWRole.Read, true), Point("voltage", 10, RWRole.Read), Point("setpoint", 20, RWRole.Write) };
        var productId = await db.AddProducts((name, name), name + ".xlsx", points.Select(p => db.Mapper.ToDocument(p)), [], [], [], [], new HistoryHeader());
        await fixture.Resolve<PointManager>().UpdateProduct(productId);

        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var linkId = await manager.AddTcpServerSetting(new TcpSetting(Guid.Empty, name, new Uri($"tcp://127.0.0.1:{port}"), TcpType.Server, true));
        var stationId = await manager.AddStation(new Station(Guid.Empty, productId)
        {
            Name = name, CommId = 7, CommType = StationCommType.Tcp, CommConfig = linkId, AllowComm = true, IsRunning = true
        });

        using var cts = new CancellationTokenSource();
        var device = new RtuDevice(7);
        (device.HoldingRegisters[0], device.HoldingRegisters[10]) = (1, 2305);
        _ = device.DialTcpAsync("127.0.0.1", port, cts.Token);

        double? Voltage() => rt.TryGetData(stationId, out var pack) && pack.TryGetValue("voltage", out var v) && v is RawPointData d && d.GetData(out _) is { } value
            ? Convert.ToDouble(value) : null;
        await Until(() => Voltage() == 2305, "voltage polled");
        Assert.Equal(DeviceStatus.Online, rt.GetDeviceStatus(stationId));

        // A setting goes out as the view models send it: pause polling, write, resume.
        await manager.SuspendPool(linkId);
        try { await manager.Write(stationId, points[2], [0x01, 0x2C]); }
        finally { manager.ResumePool(linkId); }
        Assert.Equal(300, device.HoldingRegisters[20]);

        device.HoldingRegisters[10] = 2310;
        await Until(() => Voltage() == 2310, "polling resumed");

        device.UnitId = 99; // still connected, but no longer answers unit 7
        await Until(() => rt.GetDeviceStatus(stationId) == DeviceStatus.Offline, "marked offline");
        cts.Cancel();
    }
}
