using CoreLib;
using CoreLib.Abstractions;
using CoreLib.DependencyInjection;

using ValmeTor.Configurations;
using ValmeTor.DependencyInjection;

namespace ValmeTor.Tests;

/// <summary>
/// The program's container (GlobalHelper's host can be built once per process), with the
/// registrations of Program.BuildContainer that need no WPF, and its data in a temp folder.
/// Use it through [Collection(ContainerFixture.Name)].
/// </summary>
public sealed class ContainerFixture
{
    public const string Name = "Container";

    /// <summary>
    /// Lazy, so the host is built once for every class in the collection. Host blocks until the
    /// build is done.
    /// </summary>
    private static readonly Lazy<Task<IOCContainerHost>> host = new(BuildAsync);

    /// <summary>
    /// One folder per process, so test runs never share data.
    /// </summary>
    public static string DataDir { get; } = Path.Combine(Path.GetTempPath(), "valmetor-tests-" + Guid.NewGuid().ToString("N"));

    public IOCContainerHost Host => host.Value.GetAwaiter().GetResult();

    public T Resolve<T>() => Host.Resolve<T>();

    private static async Task<IOCContainerHost> BuildAsync()
    {
        Directory.CreateDirectory(DataDir);
        // GlobalHelper's own host is used, because it can be built only once per process.
        var containerHost = GlobalHelper.Default.ExtraObject.ContainerHost;
        containerHost.RegisterDefault();
        containerHost.RegisterSerilogLogging();
        containerHost.RegisterLiteDbStorage();
        containerHost.RegisterStationManagement();
        containerHost.RegisterModbusDataTransceiverManagement();
        containerHost.RegisterQuartz();
        containerHost.RegisterAutoMapper();
        // The configs and the data folder are set before RunStations starts the stations.
        await containerHost.Build(async c =>
        {
            var configHelper = c.Resolve<CoreLib.Configurations.ConfigHelper>();
            configHelper.AddJsonFileConfig<PollDataConfig>("poll", "poll.json");
            configHelper.AddJsonFileConfig<DataExportConfig>("export", "export.json");
            _GlobalObject.SetDataBaseDir(DataDir);
            await c.RunStations();
        });
        return containerHost;
    }
}

/// <summary>
/// Classes marked [Collection(Name)] share one ContainerFixture and are not run in parallel with
/// each other.
/// </summary>
[CollectionDefinition(ContainerFixture.Name)]
public sealed class ContainerCollection : ICollectionFixture<ContainerFixture>
{
}
