using System.IO.Ports;

using CoreLib.Exceptions;

using ModbusDevice;

using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;

using static ValmeTor.Tests.DeviceStations;

namespace ValmeTor.Tests;

/// <summary>
/// The rules under the launcher's dialogs (ChangeDeviceId, SettingTcp/EditTcp, SettingSerial/EditSerial),
/// run through the station manager as the view models call it.
/// </summary>
[Collection(ContainerFixture.Name)]
public class DialogTests(ContainerFixture fixture)
{
    /// <summary>A product with one status point and one read point at register 10, and a station on a new TCP-server link.</summary>
    private async Task<(Guid station, Guid link, Func<double?> voltage, string name)> StationOnTcpServer(int port, int commId)
    {
        // A unique name per call keeps these stations and links apart.
        var name = UniqueName("dlg");
        var productId = await fixture.AddProduct(name, Point(SpecialIds.equipmentStatus, 0, status: true), Point("voltage", 10));
        var (station, link) = await fixture.AddStationOnTcpServer(name, productId, port, commId);
        return (station, link, () => fixture.Value(station, "voltage"), name);
    }

    [Fact]
    public async Task Changing_a_stations_bus_id_reaches_the_device_and_polling_follows()
    {
        var manager = fixture.Resolve<IStationManager>();
        var port = FreePort();
        var (stationId, link, voltage, _) = await StationOnTcpServer(port, 7);
        using var cts = new CancellationTokenSource();
        // The device answers at unit id 7, the station's CommId. Register 0 is the status point
        // and register 10 the voltage.
        var device = new RtuDevice(7);
        (device.HoldingRegisters[0], device.HoldingRegisters[10]) = (1, 2305);
        _ = device.DialTcpAsync("127.0.0.1", port, cts.Token);
        await Until(() => voltage() == 2305, "polled at id 7");

        // As ChangeDeviceIdViewModel: read, write the new id, then store it, with polling paused.
        await manager.SuspendPool(link);
        try
        {
            // The id is read from the device, written to it, and only then stored, so polling
            // addresses the new id.
            Assert.Equal(7, await manager.GetCommIdCommand(stationId));
            await manager.ChangeCommIdCommand(stationId, 12);
            var s = await manager.GetStation(stationId);
            s.CommId = 12;
            await manager.EditStation(s, false);
        }
        finally { manager.ResumePool(link); }
        // The device itself now answers at 12.
        Assert.Equal(12, device.UnitId);

        // This new value can only arrive if polling now uses id 12.
        device.HoldingRegisters[10] = 2310;
        await Until(() => voltage() == 2310, "polled at id 12");
        cts.Cancel();
    }

    /// <summary>
    /// Rejected: an octet above 255, a host name, and ports outside 1 to 65535.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1", 502, true)]
    [InlineData("300.1.2.3", 502, false)]
    [InlineData("plc", 502, false)]
    [InlineData("127.0.0.1", 0, false)]
    [InlineData("127.0.0.1", 65536, false)]
    public void A_tcp_links_host_and_port_are_checked_as_the_dialogs_do(string host, int port, bool valid)
    {
        var check = () =>
        {
            ThrowHelper.CheckIpAddress(host, "host", false);
            ThrowHelper.CheckInt32(port, "port", 1, 65535);
        };
        if (valid) check();
        else Assert.Throws<VerifyException>(check);
    }

    [Fact]
    public async Task Editing_a_tcp_link_under_its_id_moves_the_station_to_the_new_port()
    {
        var manager = fixture.Resolve<IStationManager>();
        // The first port is never dialled, so a polled value proves the station moved to the new
        // port.
        var (_, link, voltage, name) = await StationOnTcpServer(FreePort(), 5);
        var port = FreePort();

        // As EditTcpViewModel: the same id, a new endpoint.
        await manager.AddTcpServerSetting(new TcpSetting(link, name, new Uri($"tcp://127.0.0.1:{port}"), TcpType.Server, true));
        // The same id replaces the link, so exactly one entry is saved under it.
        var saved = (await manager.GetTcpSettings()).Where(i => i.Id == link).ToArray();
        Assert.Equal(port, Assert.Single(saved).IPEndPoint.Port);

        using var cts = new CancellationTokenSource();
        var device = new RtuDevice(5);
        (device.HoldingRegisters[0], device.HoldingRegisters[10]) = (1, 1234);
        _ = device.DialTcpAsync("127.0.0.1", port, cts.Token);
        await Until(() => voltage() == 1234, "polled on the new port");
        cts.Cancel();
    }

    [Fact]
    public async Task Editing_a_serial_link_under_its_id_replaces_its_settings()
    {
        var manager = fixture.Resolve<IStationManager>();
        // A random name from COM100 to COM998 keeps runs from colliding.
        var port = "COM" + Random.Shared.Next(100, 999);
        var id = await manager.AddSerialSetting(new SerialSetting(Guid.Empty, port, 115200, Parity.None, StopBits.One, true));

        // As EditSerialViewModel: the same id, new line settings.
        await manager.AddSerialSetting(new SerialSetting(id, port, 9600, Parity.Even, (StopBits)2, true));
        var s = Assert.Single((await manager.GetSerialSettings()).Where(i => i.Id == id));
        Assert.Equal((port, 9600, Parity.Even, StopBits.Two), (s.Port, s.BaudRate, s.Parity, s.StopBits));
    }
}
