using MessagePipe;

using ValmeTor.Abstractions;
using ValmeTor.DataStorage;
using ValmeTor.DependencyInjection;
using ValmeTor.Events;
using ValmeTor.Internals;
using ValmeTor.Jobs;
using ValmeTor.Models;

namespace ValmeTor.Tests;

[Collection(ContainerFixture.Name)]
public class JobTests(ContainerFixture fixture)
{
    [Fact]
    public async Task Real_time_save_job_writes_the_live_data_to_the_archive()
    {
        var manager = fixture.Resolve<IStationManager>();
        // No product points are needed, because the data is published directly.
        var id = await manager.AddStation(new Station(Guid.Empty, Guid.NewGuid()) { Name = "rt-" + Guid.NewGuid().ToString("N")[..8], CommId = 1 });
        var pack = new RawDataPack(id);
        pack.TryAdd("P1", RawPointData.From(DataType.DT_16位_无符号, null, (ushort)42, null)!);
        // A pack published under RT_ID lands in RealTimeDataCenter.
        await fixture.Resolve<IAsyncPublisher<Guid, RawDataPack>>().PublishAsync(RawDataEventIds.RT_ID, pack);
        Assert.True(fixture.Resolve<RealTimeDataCenter>().HasData(id));

        // Called directly with a null context, so the job must not read it.
        await fixture.Resolve<RtDataSaveJob>().Execute(null!);

        var saved = Assert.Single(await fixture.Resolve<ArchiveDataLiteDbStoreage>().GetData(id));
        Assert.Equal(42, saved["P1"].AsInt32);
        // The archive row gets a timestamp added to the point values.
        Assert.True(saved.ContainsKey("MT_Timestamp"));

        // Deleting the station also removes its archive rows.
        await manager.DeleteStation(id);
        Assert.Empty(await fixture.Resolve<ArchiveDataLiteDbStoreage>().GetData(id));
    }

    [Fact]
    public async Task Archive_purge_keeps_only_newer_data()
    {
        var archive = fixture.Resolve<ArchiveDataLiteDbStoreage>();
        var id = Guid.NewGuid();
        foreach (var t in new long[] { 1000, 2000, 3000 })
        {
            var pack = new RawDataPack(id, false) { ["MT_Timestamp"] = t, ["P1"] = 7 };
            await archive.SaveData(pack);
        }

        // Rows older than 2500 go, so only 3000 remains. The final Delete without a time removes
        // the rest.
        await archive.Delete(id, 2500);

        Assert.Equal(3000, Assert.Single(await archive.GetData(id))["MT_Timestamp"].AsInt64);
        await archive.Delete(id);
    }

    [Fact]
    public async Task Jobs_are_scheduled_under_their_keys()
    {
        var scheduler = fixture.Resolve<Quartz.IScheduler>();
        // Registers the triggers. The finally block clears the scheduler so no jobs outlive the
        // test.
        await fixture.Host.SchedulerJobs();
        try
        {
            foreach (var key in new[] { KeysHelper.RT_DATA_SAVE_TRIGGER, KeysHelper.ARCHIVE_DATA_SAVE_TRIGGER, KeysHelper.CHART_SAMPLING_TRIGGER })
                Assert.NotNull(await scheduler.GetTrigger(key));
            var cron = (Quartz.ICronTrigger)(await scheduler.GetTrigger(KeysHelper.ARCHIVE_DATA_SAVE_TRIGGER))!;
            // Quartz cron: second 0, minute 0, hour 12, every day.
            Assert.Equal("0 0 12 * * ? *", cron.CronExpressionString);
        }
        finally
        {
            await scheduler.Clear();
        }
    }
}
