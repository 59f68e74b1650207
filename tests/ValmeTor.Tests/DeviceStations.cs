using System.Net;
using System.Net.Sockets;

using ValmeTor.Abstractions;
using ValmeTor.DataStorage;
using ValmeTor.Internals;
using ValmeTor.Models;

namespace ValmeTor.Tests;

/// <summary>
/// The set-up the device tests share: a product of 16-bit register points, a station on a link as
/// the launcher adds it, and waiting for what polling brings.
/// </summary>
internal static class DeviceStations
{
    public static GeneralCollectionPoint Point(string id, ushort address, RWRole role = RWRole.Read, bool status = false,
        RegisterType register = RegisterType.HoldingRegister) => new()
    {
        PointId = id, NameZHCH = id, NameEN = id, Address = address, RWRole = role, StatusPoint = status,
        RegisterType = register, DataType = DataType.DT_16位_无符号,
    };

    public static string UniqueName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    public static async Task<Guid> AddProduct(this ContainerFixture fixture, string name, params GeneralCollectionPoint[] points)
    {
        var db = fixture.Resolve<InfoLiteDbStoreage>();
        var productId = await db.AddProducts((name, name), name + ".xlsx", points.Select(p => db.Mapper.ToDocument(p)), [], [], [], [], new HistoryHeader());
        await fixture.Resolve<PointManager>().UpdateProduct(productId);
        return productId;
    }

    public static Task<Guid> AddStation(this ContainerFixture fixture, string name, Guid productId, StationCommType type, Guid link, int commId)
        => fixture.Resolve<IStationManager>().AddStation(new Station(Guid.Empty, productId)
        {
            Name = name, CommId = commId, CommType = type, CommConfig = link, AllowComm = true, IsRunning = true
        });

    /// <summary>A TCP-server link on 127.0.0.1:<paramref name="port"/> and a station of the product on it.</summary>
    public static async Task<(Guid station, Guid link)> AddStationOnTcpServer(this ContainerFixture fixture, string name, Guid productId, int port, int commId)
    {
        var link = await fixture.Resolve<IStationManager>().AddTcpServerSetting(new TcpSetting(Guid.Empty, name, new Uri($"tcp://127.0.0.1:{port}"), TcpType.Server, true));
        return (await fixture.AddStation(name, productId, StationCommType.Tcp, link, commId), link);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task Until(Func<bool> condition, string what, int seconds = 30)
    {
        for (var i = 0; i < seconds * 5 && !condition(); i++) await Task.Delay(200);
        Assert.True(condition(), what);
    }

    /// <summary>The station's real-time value of a point, or null while there is none.</summary>
    public static double? Value(this ContainerFixture fixture, Guid station, string pointId)
        => fixture.Resolve<RealTimeDataCenter>().TryGetData(station, out var pack) && pack.TryGetValue(pointId, out var v) && v is RawPointData d && d.GetData(out _) is { } value
            ? Convert.ToDouble(value) : null;
}
