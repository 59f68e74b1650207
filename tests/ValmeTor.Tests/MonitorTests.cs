using System.Reflection;
using System.Runtime.CompilerServices;

using CoreLib.Events;

using MessagePipe;

using Microsoft.Extensions.Logging;

using ModbusDevice;

using OxyPlot;

using ValmeTor.Abstractions;
using ValmeTor.DataStorage;
using ValmeTor.Events;
using ValmeTor.Internals;
using ValmeTor.Jobs;
using ValmeTor.Models;
using ValmeTor.ViewModels;
using ValmeTor.Views.Controls.OxyplotExtensions;

using static ValmeTor.Tests.DeviceStations;

namespace ValmeTor.Tests;

/// <summary>
/// Tests in this collection share one fixture and its container, so every station they add stays
/// visible to the others until it is deleted.
/// </summary>
[Collection(ContainerFixture.Name)]
public class MonitorTests(ContainerFixture fixture)
{
    [Fact]
    public async Task Real_time_values_reach_the_data_center_and_the_screens_subscription()
    {
        var manager = fixture.Resolve<IStationManager>();
        // The name gets eight hex digits of a new GUID because the store keeps one station per
        // name, and a second add under the same name would update the first.
        var id = await manager.AddStation(new Station(Guid.Empty, Guid.NewGuid()) { Name = "mon-" + Guid.NewGuid().ToString("N")[..8], CommId = 1 });
        var changed = new TaskCompletionSource<RawDataChangedEventArgs>();
        // The subscription is made before the pack is published, so the change event cannot fire
        // before anyone listens.
        using var sub = fixture.Resolve<IAsyncSubscriber<Guid, RawDataChangedEventArgs>>().Subscribe(id, (e, _) =>
        {
            // Events with All set are skipped. The test waits for one that lists the changed keys.
            if (!e.All) changed.TrySetResult(e);
            return ValueTask.CompletedTask;
        });
        try
        {
            var pack = new RawDataPack(id);
            pack.TryAdd("P1", RawPointData.From(DataType.DT_16位_无符号, null, (ushort)230, null)!);
            await fixture.Resolve<IAsyncPublisher<Guid, RawDataPack>>().PublishAsync(RawDataEventIds.RT_ID, pack);

            // The wait fails after 5 s rather than hanging when no change arrives.
            var e = await changed.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Contains("P1", e.Keys);
            Assert.True(fixture.Resolve<RealTimeDataCenter>().TryGetData(id, out var data));
            // The data taken from the data center is disposed after use.
            using (data)
                Assert.Equal(230, Convert.ToInt32(((RawPointData)data["P1"]).GetData(out _)));
        }
        finally
        {
            // The station is deleted even when an assertion fails, so later tests in the
            // collection never see it.
            await manager.DeleteStation(id);
        }
    }

    [Fact]
    public async Task A_polled_device_value_reaches_the_screens_subscription()
    {
        var name = UniqueName("monpoll");
        // Register 0 feeds the status point and register 30 feeds "power". The device below fills
        // both.
        var productId = await fixture.AddProduct(name, Point(SpecialIds.equipmentStatus, 0, status: true), Point("power", 30));
        var port = FreePort();
        var (stationId, _) = await fixture.AddStationOnTcpServer(name, productId, port, 3);
        var changed = new TaskCompletionSource();
        using var sub = fixture.Resolve<IAsyncSubscriber<Guid, RawDataChangedEventArgs>>().Subscribe(stationId, (e, _) =>
        {
            if (e.Keys.Contains("power")) changed.TrySetResult();
            return ValueTask.CompletedTask;
        });

        using var cts = new CancellationTokenSource();
        var device = new RtuDevice(3);
        (device.HoldingRegisters[0], device.HoldingRegisters[30]) = (1, 1500);
        // The dial task is not awaited. It runs until the token is cancelled.
        _ = device.DialTcpAsync("127.0.0.1", port, cts.Token);

        // 30 s covers the device dialling in as well as the first poll.
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(fixture.Resolve<RealTimeDataCenter>().TryGetData(stationId, out var data));
        using (data)
            Assert.Equal(1500, Convert.ToInt32(((RawPointData)data["power"]).GetData(out _)));
        cts.Cancel();
    }

    [Fact]
    public async Task Chart_sampling_job_publishes_a_sample_tick()
    {
        var ticks = 0;
        using var sub = fixture.Resolve<IAsyncSubscriber<ChartSamplingEventArgs>>().Subscribe((_, _) =>
        {
            // Interlocked keeps the count exact if the handler runs on another thread.
            Interlocked.Increment(ref ticks);
            return ValueTask.CompletedTask;
        });

        // The job is run directly twice with no context. The count below expects one tick per run.
        await fixture.Resolve<ChartSamplingJob>().Execute(null!);
        await fixture.Resolve<ChartSamplingJob>().Execute(null!);

        Assert.Equal(2, ticks);
    }

    [Fact]
    public async Task A_value_points_chart_series_gains_the_live_sample_on_a_chart_tick()
    {
        var name = UniqueName("chart");
        var product = await fixture.AddProduct(name, Point("volt", 10));
        var manager = fixture.Resolve<IStationManager>();
        var id = await manager.AddStation(new Station(Guid.Empty, product) { Name = name, CommId = 1 });
        // getStationFunc hands out a station with the stored id, so lookups by id find the station
        // added above.
        var station = new Station(id, product);
        try
        {
            // The panel's owner is a WPF element, which the tests cannot load: the view model is
            // built without its constructor, from the dependencies the constructor keeps.
            var chart = (ChartPanelViewModel)RuntimeHelpers.GetUninitializedObject(typeof(ChartPanelViewModel));
            // The field names must match the view model's private fields. A renamed field makes
            // GetField return null and SetValue throw.
            void Set(string field, object value) => typeof(ChartPanelViewModel).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(chart, value);
            Set("pointManager", fixture.Resolve<PointManager>());
            Set("getStationFunc", (Func<Station>)(() => station));
            Set("realTimeDataCenter", fixture.Resolve<RealTimeDataCenter>());
            Set("archiveDataLiteDbStoreage", fixture.Resolve<ArchiveDataLiteDbStoreage>());
            Set("logger", fixture.Resolve<ILogger<ChartPanelViewModel>>());

            // "volt" checked in the parameter popup, then both charts built, as the OK does.
            var tab = new SelectedArgsTabViewModel();
            // ValueGroups is set before the item is added, because the item reads the groups
            // through this lambda.
            chart.ValueGroups = new() { ["g"] = tab };
            tab.Items.Add(new SelectedArgsViewModel("volt", () => chart.ValueGroups) { Checked = true });
            // StatusGroups is set to an empty dictionary so GenStatusChart has groups to read.
            chart.StatusGroups = new();
            chart.GenValueChart();
            chart.GenStatusChart();
            // The charts are built asynchronously, so the test polls for both models instead of
            // reading them at once.
            await Until(() => chart.ValueChartModel != null && chart.StatusChartModel != null, "charts built", 5);
            var series = Assert.IsType<XBasedLineSeries>(Assert.Single(chart.ValueChartModel.Series));
            // The series starts with no points; only a chart tick adds samples.
            Assert.Empty(series.Points);

            var pack = new RawDataPack(id);
            pack.TryAdd("volt", RawPointData.From(DataType.DT_16位_无符号, null, (ushort)230, null)!);
            await fixture.Resolve<IAsyncPublisher<Guid, RawDataPack>>().PublishAsync(RawDataEventIds.RT_ID, pack);
            // UpdateChart reads the data center, so the value must land there before the tick.
            await Until(() => fixture.Value(id, "volt") == 230, "live value", 5);

            chart.UpdateChart(); // what the pages run on each chart tick
            Assert.Equal(230, Assert.Single(series.Points).Y);
        }
        finally
        {
            await manager.DeleteStation(id);
        }
    }

    [Fact]
    public void At_most_three_chart_arguments_are_checked()
    {
        var overflows = 0;
        var tab = new SelectedArgsTabViewModel();
        Dictionary<string, SelectedArgsTabViewModel> groups = new() { ["g"] = tab };
        foreach (var key in new[] { "a", "b", "c", "d" })
            tab.Items.Add(new SelectedArgsViewModel(key, () => groups, null, () => overflows++));

        foreach (var item in tab.Items)
            item.Checked = true;

        // Checking all four keeps only the first three. "d" is refused and the overflow callback
        // runs once.
        Assert.Equal(new[] { "a", "b", "c" }, tab.Items.Where(i => i.Checked).Select(i => i.Key));
        Assert.Equal(1, overflows);
        tab.Items[0].Checked = false;
        // Once "a" is unchecked there is room again, so "d" can be checked.
        tab.Items[3].Checked = true;
        Assert.True(tab.Items[3].Checked);
    }

    [Fact]
    public void Station_status_text_follows_the_device_status()
    {
        var vm = new StationMonitorViewModel();
        // A new view model shows the disconnected text before any status is set.
        Assert.Equal(Resources.Language.Resources.Text_Serial_DisConnected, vm.StatusText);
        vm.Status = DeviceStatus.Online;
        Assert.Equal(Resources.Language.Resources.Text_Serial_Connected, vm.StatusText);
        vm.Status = DeviceStatus.Offline;
        Assert.Equal(Resources.Language.Resources.Text_Serial_DisConnected, vm.StatusText);
    }

    [Fact]
    public void Chart_palette_repeats_every_six_series()
    {
        Assert.Equal(OxyColors.Red, OxyplotHelper.IntToOxyColor(0));
        // 7 mod 6 = 1 and 11 mod 6 = 5, so indexes 7 and 11 get the colours of slots 1 and 5.
        Assert.Equal(OxyColors.Green, OxyplotHelper.IntToOxyColor(7));
        Assert.Equal(OxyColors.Orange, OxyplotHelper.IntToOxyColor(11));
    }
}
