using System.IO.Ports;
using System.Net;

using CoreLib.Events;

using ModbusDevice;

using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;

using static ValmeTor.Tests.DeviceStations;

namespace ValmeTor.Tests;

/// <summary>
/// The serial and TCP client transceivers as StationManager runs them, against the device stand-in:
/// a product with a status point, a polled input register and a setting register.
/// </summary>
[Collection(ContainerFixture.Name)]
public class SerialAndTcpClientPollingTests(ContainerFixture fixture)
{
    /// <summary>
    /// Holding register 20 can be read and written. It is shared by the poll and the
    /// write/read-back checks.
    /// </summary>
    private static readonly GeneralCollectionPoint Setting = Point("setp", 20, RWRole.Read | RWRole.Write);

    private async Task<Guid> AddStation(StationCommType type, Guid link, int commId)
    {
        // The status point sits at holding register 100, and "volt" is an input register at 10.
        var product = await fixture.AddProduct(UniqueName("p"),
            Point("equipmentStatus", 100, status: true), Point("volt", 10, register: RegisterType.InputRegister), Setting);
        return await fixture.AddStation(UniqueName("s"), product, type, link, commId);
    }

    private static RtuDevice Device(byte unit)
    {
        var device = new RtuDevice(unit);
        (device.HoldingRegisters[100], device.InputRegisters[10], device.HoldingRegisters[20]) = (1, 1234, 42);
        return device;
    }

    private async Task PollsWritesAndGoesOffline(RtuDevice device, Guid station, Guid link)
    {
        var rt = fixture.Resolve<RealTimeDataCenter>();
        var manager = fixture.Resolve<IStationManager>();
        await Until(() => fixture.Value(station, "volt") == 1234, "volt polled", 20);
        Assert.Equal(DeviceStatus.Online, rt.GetDeviceStatus(station));

        // A setting written and read back as the setting views do it: pause, write, read, resume.
        await manager.SuspendPool(link);
        try
        {
            // The bytes 0x01, 0x2C form 0x012C = 256 + 44 = 300.
            await manager.Write(station, Setting, [0x01, 0x2C]);
            Assert.Equal(300, device.HoldingRegisters[20]);
            Assert.Equal(300d, (await manager.Read(station, Setting)).GetData(out _));
        }
        finally
        {
            // Resuming in finally keeps the link from staying paused when an assertion fails.
            manager.ResumePool(link);
        }

        // A new value that shows up later proves polling resumed after ResumePool.
        device.InputRegisters[10] = 1500;
        await Until(() => fixture.Value(station, "volt") == 1500, "polling resumed", 20);

        // With unit id 99 the device ignores requests for this station's unit, so the station
        // should go offline.
        device.UnitId = 99; // the device keeps silent for the station's unit id
        await Until(() => rt.GetDeviceStatus(station) == DeviceStatus.Offline, "offline when silent", 20);
    }

    [Fact]
    public async Task Tcp_client_link_polls_writes_and_reports_a_silent_device_offline()
    {
        using var cts = new CancellationTokenSource();
        var device = Device(5);
        // Port 0 lets the OS pick a free port, and the chosen port is read back from the listener.
        var port = ((IPEndPoint)device.ListenTcp(0, cts.Token).LocalEndpoint).Port;
        var manager = fixture.Resolve<IStationManager>();
        // TcpType.Client means the program dials the device's listener.
        var link = await manager.AddTcpServerSetting(new TcpSetting(Guid.Empty, "t" + port, new Uri($"tcp://127.0.0.1:{port}"), TcpType.Client, true));
        var station = await AddStation(StationCommType.Tcp, link, 5);
        try
        {
            await PollsWritesAndGoesOffline(device, station, link);
        }
        finally
        {
            await manager.DeleteStation(station);
            cts.Cancel();
        }
    }

    [Fact]
    public async Task Serial_link_over_a_pty_polls_writes_and_reports_a_silent_device_offline()
    {
        // The pty exists only on Linux. On other systems the test returns and counts as passed.
        if (!OperatingSystem.IsLinux()) return;
        using var cts = new CancellationTokenSource();
        var device = Device(7);
        // The pty path is used as the serial port name.
        var pty = device.OpenPty(cts.Token);
        var manager = fixture.Resolve<IStationManager>();
        var link = await manager.AddSerialSetting(new SerialSetting(Guid.Empty, pty, 9600, Parity.None, StopBits.One, true));
        var station = await AddStation(StationCommType.Serial, link, 7);
        try
        {
            await PollsWritesAndGoesOffline(device, station, link);
        }
        finally
        {
            await manager.DeleteStation(station);
            cts.Cancel();
        }
    }
}
