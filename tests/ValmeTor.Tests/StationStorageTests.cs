using System.IO.Ports;

using CoreLib.Exceptions;

using ModbusDevice;

using ValmeTor.Abstractions;
using ValmeTor.DataStorage;
using ValmeTor.Internals;
using ValmeTor.Models;

using static ValmeTor.Tests.DeviceStations;

namespace ValmeTor.Tests;

[Collection(ContainerFixture.Name)]
public class StationStorageTests(ContainerFixture fixture)
{
    /// <summary>
    /// Eight hex digits of a new GUID keep names apart across tests that share the store.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Station_and_link_are_added_edited_and_deleted_in_LiteDB()
    {
        var manager = fixture.Resolve<IStationManager>();
        var db = fixture.Resolve<InfoLiteDbStoreage>();
        var port = Unique("COM");
        var linkId = await manager.AddSerialSetting(new SerialSetting(Guid.Empty, port, 9600, Parity.None, StopBits.One, false));
        var name = Unique("station");

        // Guid.Empty asks the manager to assign the id, which AddStation returns.
        var id = await manager.AddStation(new Station(Guid.Empty, Guid.NewGuid())
        {
            Name = name, CommId = 3, CommType = StationCommType.Serial, CommConfig = linkId, AllowComm = false
        });
        var stored = await db.GetStation(id);
        Assert.Equal(name, stored!.Name);
        Assert.Equal(linkId, stored.CommConfig);
        // GetStationByDT lists the stations on a link as (id, stationId) pairs, where stationId is
        // the CommId.
        Assert.Contains(await manager.GetStationByDT(linkId), i => i.id == id && i.stationId == 3);

        // `with { }` edits a copy of the record, not the instance the manager returned.
        var station = (await manager.GetStation(id))! with { };
        station.Name = name + "-edited";
        station.CommId = 4;
        await manager.EditStation(station, false);
        Assert.Equal(name + "-edited", (await db.GetStation(id))!.Name);
        Assert.Equal(4, (await manager.GetStation(id))!.CommId);

        await manager.DeleteStation(id);
        Assert.Null(await db.GetStation(id));
        Assert.DoesNotContain(await manager.GetStations(), i => i.Id == id);

        await manager.DeleteSerialSetting(linkId);
        Assert.DoesNotContain(await db.GetSerialSetting(), i => i.Id == linkId);
    }

    /// <summary>
    /// The store keeps one station per name: a second add under that name updates the first, and
    /// renaming another station to that name is refused.
    /// </summary>
    [Fact]
    public async Task A_station_with_an_existing_name_is_not_stored_twice()
    {
        var manager = fixture.Resolve<IStationManager>();
        var name = Unique("dup");
        var id = await manager.AddStation(new Station(Guid.Empty, Guid.NewGuid()) { Name = name, CommId = 1 });

        var id2 = await manager.AddStation(new Station(Guid.Empty, Guid.NewGuid()) { Name = name, CommId = 2 });

        // The second add under the same name returns the first station's id instead of creating a
        // new one.
        Assert.Equal(id, id2);
        // The store still holds one station under that name, now with CommId 2 from the second
        // add.
        Assert.Equal(2, Assert.Single(await fixture.Resolve<InfoLiteDbStoreage>().GetStations(), i => i.Name == name).CommId);
        Assert.Single(await manager.GetStations(), i => i.Name == name);

        var otherId = await manager.AddStation(new Station(Guid.Empty, Guid.NewGuid()) { Name = Unique("other"), CommId = 5 });
        var renamed = (await manager.GetStation(otherId))! with { };
        renamed.Name = name;
        // Renaming another station to an existing name throws RecordAlreadyExistException.
        await Assert.ThrowsAsync<CoreLib.Exceptions.RecordAlreadyExistException>(() => manager.EditStation(renamed, false));
        // The refused rename leaves the stored name unchanged.
        Assert.NotEqual(name, (await fixture.Resolve<InfoLiteDbStoreage>().GetStation(otherId))!.Name);
        await manager.DeleteStation(otherId);
        await manager.DeleteStation(id);
    }

    /// <summary>
    /// The product-delete dialog's path: a product that a station still uses is refused, and the
    /// station keeps its points and goes on being polled.
    /// </summary>
    [Fact]
    public async Task A_refused_product_delete_leaves_the_stations_points_and_polling()
    {
        var name = Unique("inuse");
        var productId = await fixture.AddProduct(name, Point("voltage", 10));
        var port = FreePort();
        var (stationId, _) = await fixture.AddStationOnTcpServer(name, productId, port, 4);
        using var cts = new CancellationTokenSource();
        var device = new RtuDevice(4);
        device.HoldingRegisters[10] = 2305;
        _ = device.DialTcpAsync("127.0.0.1", port, cts.Token);
        await Until(() => fixture.Value(stationId, "voltage") == 2305, "voltage polled");

        // The delete is refused with a VerifyException because a station still uses the product.
        await Assert.ThrowsAsync<VerifyException>(() => fixture.Resolve<IStationManager>().DeleteProduct(productId));

        Assert.True(fixture.Resolve<PointManager>().TryGetPoints(stationId, out var generals, out _));
        Assert.Equal("voltage", Assert.Single(generals).PointId);
        // A new register value read after the refusal shows polling went on.
        device.HoldingRegisters[10] = 2310;
        await Until(() => fixture.Value(stationId, "voltage") == 2310, "still polled");
        cts.Cancel();
    }

    [Fact]
    public async Task Link_settings_are_written_and_read_back()
    {
        var manager = fixture.Resolve<IStationManager>();
        var port = Unique("ttyS");
        var serialId = await manager.AddSerialSetting(new SerialSetting(Guid.Empty, port, 19200, Parity.Even, StopBits.Two, true));
        var tcpName = Unique("tcp");
        var tcpId = await manager.AddTcpServerSetting(new TcpSetting(Guid.Empty, tcpName, new Uri("tcp://127.0.0.1:5020"), TcpType.Server, false));

        var serial = Assert.Single(await fixture.Resolve<InfoLiteDbStoreage>().GetSerialSetting(), i => i.Id == serialId);
        // Parity and StopBits are stored as ints, so the enums are cast before comparing.
        Assert.Equal((port, 19200, (int)Parity.Even, (int)StopBits.Two), (serial.Port, serial.BaudRate, serial.Parity, serial.StopBits));
        var tcp = Assert.Single(await manager.GetTcpSettings(), i => i.Id == tcpId);
        Assert.Equal((tcpName, "tcp://127.0.0.1:5020/", TcpType.Server), (tcp.Name, tcp.IPEndPoint.ToString(), tcp.Type));

        await manager.DeleteSerialSetting(serialId);
        await manager.DeleteTcpServerSetting(tcpId);
        Assert.DoesNotContain(await manager.GetTcpSettings(), i => i.Id == tcpId);
    }

    [Fact]
    public void Settings_map_to_their_export_DTOs_and_back()
    {
        var mapper = fixture.Resolve<AutoMapper.IMapper>();
        // The address is never dialled here; only the DTO round trip is checked.
        var tcp = new TcpSetting(Guid.NewGuid(), "t1", new Uri("tcp://10.0.0.2:502"), TcpType.Client, true);
        var back = mapper.Map<TcpSetting>(mapper.Map<TcpSettingSettingDTO>(tcp));
        Assert.Equal((tcp.Id, tcp.Name, tcp.IPEndPoint, tcp.Type, tcp.IsRunning), (back.Id, back.Name, back.IPEndPoint, back.Type, back.IsRunning));
        var serial = mapper.Map<SerialSettingSettingDTO>(new SerialSetting(Guid.NewGuid(), "COM9", 4800, Parity.Odd, StopBits.One, false));
        Assert.Equal(("COM9", 4800, Parity.Odd), (serial.Port, serial.BaudRate, serial.Parity));
        var station = mapper.Map<Station>(mapper.Map<StationSettingDTO>(new Station(Guid.NewGuid(), Guid.NewGuid()) { Name = "s", CommId = 7 }));
        Assert.Equal(("s", 7), (station.Name, station.CommId));
    }
}
