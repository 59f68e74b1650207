/*
 * Quartz job that takes each station holding real-time data, snapshots that data at the current
 * UTC time in milliseconds and writes the snapshot to archive storage. Stations are processed in
 * parallel. Writes for one station are serialized through a named switch built from the station
 * id, set before the save and closed after it. The attribute stops Quartz from running this job
 * definition twice at once. Failures are logged with the station id rather than ending the run for
 * the other stations.
 */
using CoreLib;
using CoreLib.Utils;
using ValmeTor.Abstractions;
using ValmeTor.DataStorage;
using ValmeTor.Internals;
using Microsoft.Extensions.Logging;
using Quartz;

namespace ValmeTor.Jobs;

/// <summary>光伏数据保存任务.</summary>
[DisallowConcurrentExecution]
internal class RtDataSaveJob : BaseJob
{
    private readonly IStationManager stationManager;
    private readonly RealTimeDataCenter realTimeDataCenter;
    private readonly PointManager pointManager;
    private readonly ArchiveDataLiteDbStoreage archiveDataLiteDbStoreage;

    /// <summary>光伏数据保存任务.</summary>
    public RtDataSaveJob(
        ILogger<RtDataSaveJob> logger,
        IStationManager stationManager,
        RealTimeDataCenter realTimeDataCenter,
        PointManager pointManager,
        ArchiveDataLiteDbStoreage archiveDataLiteDbStoreage) : base(logger)
    {
        this.stationManager = stationManager;
        this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
        this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
        this.archiveDataLiteDbStoreage = archiveDataLiteDbStoreage ?? throw new ArgumentNullException(nameof(archiveDataLiteDbStoreage));
    }

    protected override async Task OnExecute()
    {
        // Where is lazy, so HasData is checked only as Parallel.ForEachAsync pulls each station.
        // TryGetData below can still come back false if the data changed in between.
        var stations = (await this.stationManager.GetStations()).Where(station => this.realTimeDataCenter.HasData(station.Id));
        // With 8 processors this allows 5 stations at once; with 1 processor it allows 1, because
        // 1 / 2 is 0 in integer division.
        var parallelOptions = new ParallelOptions()
        {
            MaxDegreeOfParallelism = (Environment.ProcessorCount / 2) + 1
        };
        await Parallel.ForEachAsync(stations, parallelOptions, async (station, token) =>
        {
            // 为了复用代码, 在内部创建Task.Run,
            // 即使当前方法所在线程已经被Run包装过了,
            // Task.Run时会创建新的线程，所以会导致线程利用率降低，
            // 这里的代码执行后就已经分线程处理了，已经和ParallelOptions的设置无关了，
            // 所以不要再次使用Task.Run
            await Task.Run(async () =>
            {
                if (this.realTimeDataCenter.TryGetData(station.Id, out var data))
                {
                    // The snapshot is disposed first by its own using, then data is disposed once
                    // this station's save is finished.
                    using (data)
                    {

                        #region 存储原始值

                        while (true)
                        {
                            // The loop waits 1 ms and retries until SetSwitch returns true for
                            // this station's key. The finally block runs CloseSwitch on every path
                            // once the switch was taken, including when snapshot or save throws.
                            if (GlobalHelperCore<BaseGlobalHelperExtraObject>.Default.SetSwitch($"archive_db_lock_{station.Id}"))
                            {
                                try
                                {
                                    using (var _data = data.GetSnapshot(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
                                    {
                                        await this.archiveDataLiteDbStoreage.SaveData(_data).Coverup(e =>
                                        {
                                            this.logger.LogWarning(e, "save archive data failed. {id}", station.Id);
                                        });
                                    }
                                }
                                finally
                                {
                                    GlobalHelperCore<BaseGlobalHelperExtraObject>.Default.CloseSwitch($"archive_db_lock_{station.Id}");
                                }
                                // break leaves the loop after a single save attempt, whether or
                                // not the save succeeded; a failure is only logged through the
                                // Coverup handler.
                                break;
                            }
                            else
                            {
                                await Task.Delay(1);
                            }
                        }

                        #endregion

                    }
                }
            }, token).Coverup(e =>
            {
                this.logger.LogWarning(e, "save rt or archive data failed. {id}", station.Id);
            });
        });
    }
}
