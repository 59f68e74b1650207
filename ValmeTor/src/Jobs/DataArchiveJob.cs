/*
 * Daily archive export: for each station it reads one day of archived samples, writes them to an
 * Excel workbook under a dated folder, then calls the store's Delete with the window's end time.
 * Per station, the work starts only once a global switch named after the station id is set, and
 * that switch is closed again in a finally block. A failure for one station is logged and the loop
 * goes on to the next.
 */
using System.IO;
using System.Windows;

using CoreLib;
using CoreLib.Configurations;
using CoreLib.Wpf;

using ValmeTor.Abstractions;
using ValmeTor.Configurations;
using ValmeTor.DataStorage;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;

using Microsoft.Extensions.Logging;

using Quartz;

using static ValmeTor.Jobs.KeysHelper;

namespace ValmeTor.Jobs;

[DisallowConcurrentExecution]
class DataArchiveJob(ILogger<DataArchiveJob> logger, IStationManager stationManager, ArchiveDataLiteDbStoreage archiveDataLiteDbStoreage, PointManager pointManager, ConfigHelper configHelper) : BaseJob(logger)
{
    private readonly IStationManager stationManager = stationManager;
    private readonly ArchiveDataLiteDbStoreage archiveDataLiteDbStoreage = archiveDataLiteDbStoreage ?? throw new ArgumentNullException(nameof(archiveDataLiteDbStoreage));
    private readonly PointManager pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
    private readonly ConfigHelper configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
    /// <summary>
    /// Used when the "export" JSON config is missing or has no Path.
    /// </summary>
    public static readonly string DEFAULT_PATH = Path.Combine(AppContext.BaseDirectory, "history");

    protected override async Task OnExecute()
    {
        var exportConfig = await configHelper.GetJsonFileConfigAsync<DataExportConfig>("export");
        var path = exportConfig?.Path ?? DEFAULT_PATH;

        var stations = await stationManager.GetStations();

        var toDt = DateTimeOffset.UtcNow;
        // Drops the minutes and seconds of the current UTC time: at 12:34:56 the window ends at
        // 12:00:00 and starts at 12:00:00 the previous day.
        var endDatetime = toDt.AddMinutes(-toDt.Minute).AddSeconds(-toDt.Second);
        var startDatetime =endDatetime.AddDays(-1);
        // Both format strings come from the language resources, read through the application's
        // Invoke helper; the first names the folder, the second the file.
        var (dirDateFormat, dateFormat) = Application.Current.Invoke( ()=>{
            return (Resources.Language.Resources.Format_Date, Resources.Language.Resources.Format_Date_History);
        });

        foreach (var station in stations)
        {
            try
            {
                // Spins, yielding with Thread.Sleep(0), until SetSwitch succeeds; the loop is left
                // by the break after an export or by an exception, so each station is exported at
                // most once per run.
                while (true)
                {
                    if (!GlobalHelperCore<BaseGlobalHelperExtraObject>.Default.SetSwitch($"archive_db_lock_{station.Id}"))
                    {
                        Thread.Sleep(0);
                        continue;
                    }
                    logger.LogInformation($"Station {{n}} export to excell. Query params startDatetime:{{start}} endDatetime{{end}}", station.Name, startDatetime, endDatetime);
                    try
                    {
                        // Missing points throw, which the outer catch logs; that station is
                        // skipped and nothing is deleted.
                        if (!pointManager.TryGetPoints(station.Id, out var generals, out var grids))
                            throw new Exception("No points found.");
                        var data = await archiveDataLiteDbStoreage.GetData(station.Id, startDatetime.ToUnixTimeMilliseconds(), endDatetime.ToUnixTimeMilliseconds());
                        // The file name is stamped with the local time of the run, the folder with
                        // the UTC end of the window.
                        DateTimeOffset now = DateTime.Now;
                        var fileName = station.Name + "_" + now.ToString(dateFormat) + ".xlsx";
                        var subPath = Path.Combine(path, endDatetime.ToString(dirDateFormat));
                        var filePath = Path.Combine(subPath, fileName);
                        Directory.CreateDirectory(subPath);

                        // An empty result only logs a warning; the workbook is still written and
                        // Delete still runs.
                        if (!data.Any())
                        {
                            logger.LogWarning($"Station {{n}} No data to export to excell. Query params startDatetime:{{start}} endDatetime{{end}}", station.Name, startDatetime, endDatetime);
                        }
                        // General points come first, then grid points, as one sequence of
                        // CollectionPoint2.
                        var points = generals.Cast<CollectionPoint2>().Concat(grids);
                        ExcelHelper.GenHistoryExcel(filePath,points, data, station.Name);
                        // Reached only after the workbook was generated, so an exception while
                        // exporting skips this delete.
                        await archiveDataLiteDbStoreage.Delete(station.Id, endDatetime.ToUnixTimeMilliseconds());
                        break;
                    }
                    finally{
                        GlobalHelperCore<BaseGlobalHelperExtraObject>.Default.CloseSwitch($"archive_db_lock_{station.Id}");
                        logger.LogInformation($"Station {{n}} export to excell finished.", station.Name);
                    }
                    

                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, $"export history excell failed. {{id}}",station.Id);
            }
        }
    }
}
