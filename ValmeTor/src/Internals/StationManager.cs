/*
 * Manages stations, their communication links and point-table products. Station and link settings
 * are stored through the injected IStationInfoManager and IDTSettingManager. This class keeps one
 * DataTransceiver per link id in the transceivers map, shared by every station whose CommConfig
 * names that link. Adding, editing and deleting stations creates, replaces or stops those
 * transceivers, clears cached and archived data, and publishes change events through MessagePipe.
 * Device reads, writes and history downloads look up the station and route through its link's
 * transceiver, addressing the device by the station's CommId. It also imports point tables from
 * spreadsheets and exports history to them, and Start launches a background loop that evaluates
 * calculated points, pausing a second between passes until Dispose cancels it.
 */
using AutoMapper;
using Autofac;
using CoreLib;
using CoreLib.Abstractions;
using CoreLib.Events;
using CoreLib.Exceptions;
using CoreLib.Utils;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Expressive;
using ValmeTor.Abstractions;
using ValmeTor.DataStorage;
using ValmeTor.Events;
using ValmeTor.Models;
using LiteDB;
using MessagePipe;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CollectionPoint = ValmeTor.Models.CollectionPoint;

namespace ValmeTor.Internals
{
    /// <summary>
    /// 管理好所有站点，包括电站信息与通信服务
    /// </summary>
    internal class StationManager : IStationManager, IStationInfoManager, IDTSettingManager, IDisposable
    {
        private readonly ILogger<StationManager> logger;
        /// <summary>
        /// Store for product point tables. AddProduct writes imported tables here, and its Mapper
        /// turns the parsed rows into BsonDocuments.
        /// </summary>
        private readonly InfoLiteDbStoreage infoDBStorage;
        [Obsolete("弃用实时数据库", true)]
        private readonly DataLiteDbStoreage dataDBStorage;
        /// <summary>
        /// Archived history per station. It is cleared when a station is deleted or its product
        /// changes, and ExportArchiveData reads it in full.
        /// </summary>
        private readonly ArchiveDataLiteDbStoreage archiveDataLiteDbStoreage;
        /// <summary>
        /// Station records are kept here. This class implements the same interface and forwards to
        /// it, adding transceiver, point and event work around adds, edits and deletes.
        /// </summary>
        private readonly IStationInfoManager stationInfoManager;
        /// <summary>
        /// Serial and TCP link settings are kept here. CreateTransceiver reads them, and
        /// GetStationByDT tells whether any station still uses a link.
        /// </summary>
        private readonly IDTSettingManager dTSettingManager;
        /// <summary>
        /// Change events: ProductChanged after an import, StationInfoChanged after an add, edit or
        /// delete, StationProductChanged after an edit with the product flag, and StationDelete
        /// after DeleteStation.
        /// </summary>
        private readonly IAsyncPublisher<ProductChangedEventArgs> productChangedPublisher;
        private readonly IAsyncPublisher<StationInfoChangedEventArgs> stationChangedPublisher;
        private readonly IAsyncPublisher<StationProductChangedEventArgs> stationProductChangedPublisher;
        private readonly IAsyncPublisher<StationDeleteEventArgs> stationDeletePublisher;
        /// <summary>
        /// Holds the loaded point tables per station and product. It is refreshed after station or
        /// product changes and queried by the calculation loop and ExportArchiveData.
        /// </summary>
        private readonly PointManager pointManager;
        /// <summary>
        /// Cache of real-time values, monitors and device status per station. Entries are dropped
        /// when a station is deleted, its product changes, or its link is switched off.
        /// </summary>
        private readonly RealTimeDataCenter realTimeDataCenter;
        /// <summary>
        /// Carries the calculated values of each station under the key RawDataEventIds.RT_ID.
        /// </summary>
        private readonly IAsyncPublisher<Guid, RawDataPack> rowDataPublisher;

        /// <summary>
        /// Dispose cancels this token, which ends the calculation loop started by Start.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new();

        /// <summary>
        /// One transceiver per link setting id, which is a station's CommConfig. Several stations
        /// may share one entry, so an entry is removed and stopped only when GetStationByDT reports
        /// no station left on that link.
        /// </summary>
        private ConcurrentDictionary<Guid, DataTransceiver> transceivers = new();

        /// <summary>
        /// Each dependency that is kept in a field is required, and a null one throws
        /// ArgumentNullException.
        /// </summary>
        public StationManager(
            ILogger<StationManager> logger,
            InfoLiteDbStoreage infoDBStorage,
            ArchiveDataLiteDbStoreage archiveDataLiteDbStoreage,
            IStationInfoManager stationInfoManager,
            IDTSettingManager dTSettingManager,
            IAsyncSubscriber<DTStatusChangedEventArgs> dtStateSubscriber,
            IAsyncSubscriber<DeviceStatusChangedEventArgs<Guid>> deviceStatusSubscriber,
            IAsyncPublisher<ProductChangedEventArgs> productChangedPublisher,
            IAsyncPublisher<StationInfoChangedEventArgs> stationChangedPublisher,
            IAsyncPublisher<StationProductChangedEventArgs> stationProductChangedPublisher,
            IAsyncPublisher<StationDeleteEventArgs> stationDeletePublisher,
            PointManager pointManager,
            RealTimeDataCenter realTimeDataCenter,
            IAsyncPublisher<Guid, RawDataPack> rowDataPublisher)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.infoDBStorage = infoDBStorage ?? throw new ArgumentNullException(nameof(infoDBStorage));
            this.archiveDataLiteDbStoreage = archiveDataLiteDbStoreage ?? throw new ArgumentNullException(nameof(archiveDataLiteDbStoreage));
            this.stationInfoManager = stationInfoManager ?? throw new ArgumentNullException(nameof(stationInfoManager));
            this.dTSettingManager = dTSettingManager ?? throw new ArgumentNullException(nameof(dTSettingManager));
            this.productChangedPublisher = productChangedPublisher ?? throw new ArgumentNullException(nameof(productChangedPublisher));
            this.stationChangedPublisher = stationChangedPublisher ?? throw new ArgumentNullException(nameof(stationChangedPublisher));
            this.stationProductChangedPublisher = stationProductChangedPublisher ?? throw new ArgumentNullException(nameof(stationProductChangedPublisher));
            this.stationDeletePublisher = stationDeletePublisher ?? throw new ArgumentNullException(nameof(stationDeletePublisher));
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
            this.rowDataPublisher = rowDataPublisher ?? throw new ArgumentNullException(nameof(rowDataPublisher));

        }

        #region 通信设置
        /// <summary>
        /// The link-setting members in this region forward straight to dTSettingManager and never
        /// touch the transceivers map.
        /// </summary>
        public Task<Guid> AddSerialSetting(SerialSetting serialSetting)
        {
            return dTSettingManager.AddSerialSetting(serialSetting);
        }

        public Task<SerialSetting[]> GetSerialSettings()
        {
            return dTSettingManager.GetSerialSettings();
        }

        public Task DeleteSerialSetting(Guid id)
        {
            return dTSettingManager.DeleteSerialSetting(id);
        }

        public Task<Guid> AddTcpServerSetting(TcpSetting tcpServerSetting)
        {
            return dTSettingManager.AddTcpServerSetting(tcpServerSetting);
        }

        public Task<TcpSetting[]> GetTcpSettings()
        {
            return dTSettingManager.GetTcpSettings();
        }

        public Task DeleteTcpServerSetting(Guid id)
        {
            return dTSettingManager.DeleteTcpServerSetting(id);
        }

        /// <summary>
        /// Returns the stations bound to a link id. This class treats an empty result as meaning
        /// the link has no station left.
        /// </summary>
        public Task<(Guid id, int stationId, bool isOwner)[]> GetStationByDT(Guid id)
        {
            return dTSettingManager.GetStationByDT(id);
        }

        #endregion
        #region 站点信息

        /// <summary>
        /// Saves the new station, refreshes its points, makes sure its link has a running
        /// transceiver, and then announces it. Returns the id assigned by stationInfoManager.
        /// </summary>
        public async Task<Guid> AddStation(Station station)
        {
            var id = await stationInfoManager.AddStation(station);

            await pointManager.UpdateStation(id);

            // Both kinds of setting are loaded into dictionaries keyed by id, so CreateTransceiver
            // can look up CommConfig in whichever kind CommType selects.
            var serialSettings = (await dTSettingManager.GetSerialSettings()).ToDictionary(i => i.Id);
            var tcpServerSettings = (await dTSettingManager.GetTcpSettings()).ToDictionary(i => i.Id);

            // CommConfig is taken to have a value whenever AllowComm is set. An existing
            // transceiver for the link is reused as it is, so a second station on the same link
            // opens no new connection.
            if (station.AllowComm)
            {
                if (!transceivers.TryGetValue(station.CommConfig!.Value, out DataTransceiver? dt))
                {
                    var _dt = CreateTransceiver(station.CommType, station.CommConfig!.Value, serialSettings, tcpServerSettings);
                    // CreateTransceiver returns null when no setting of the station's CommType has
                    // that id. The station then stays saved without a transceiver.
                    if (_dt != null)
                    {
                        // TryAdd fails only if another caller inserted a transceiver for the same
                        // link between the lookup and this line. The new one is then not started,
                        // and the method throws after the station is already saved.
                        if (transceivers.TryAdd(station.CommConfig!.Value, _dt))
                        {
                            _dt.Start();
                        }
                        else
                        {
                            throw new Exception("transceiver already exists");
                        }
                    }
                }
            }

            // The event goes out through MethodExtensions.TryDoAsync, only after the storage and
            // transceiver work are done.
            await MethodExtensions.TryDoAsync(async () =>
            {
                await stationChangedPublisher.PublishAsync(new()
                {
                    NewStation = id
                });
            });

            return id;
        }

        /// <summary>
        /// Saves the edited station and reconciles transceivers: the new link gets a running
        /// transceiver if it has none, and the old link's transceiver is stopped once no station
        /// uses it. With isFireProductChangedEvent, the station's real-time, monitor, device-status
        /// and archive data are cleared before StationProductChangedEventArgs is published.
        /// </summary>
        public async Task EditStation(Station station, bool isFireProductChangedEvent)
        {
            // The stored record is read before the edit so that its old CommConfig is still known
            // afterwards.
            var old = await stationInfoManager.GetStation(station.Id);
            var oldDt = old?.CommConfig;
            await stationInfoManager.EditStation(station, isFireProductChangedEvent);

            await pointManager.UpdateStation(station.Id);

            var serialSettings = (await dTSettingManager.GetSerialSettings()).ToDictionary(i => i.Id);
            var tcpServerSettings = (await dTSettingManager.GetTcpSettings()).ToDictionary(i => i.Id);

            if (station.AllowComm)
            {
                // As in AddStation, an existing transceiver on the new link is kept unchanged.
                if (!transceivers.TryGetValue(station.CommConfig!.Value, out DataTransceiver? dt))
                {
                    var _dt = CreateTransceiver(station.CommType, station.CommConfig!.Value, serialSettings, tcpServerSettings);
                    if (_dt is not null)
                    {
                        // AddOrUpdate also covers an entry inserted since the lookup. That older
                        // transceiver is stopped synchronously inside the update callback and
                        // replaced by the new one, which is then started.
                        transceivers.AddOrUpdate(station.CommConfig.Value, _dt, (k, v) =>
                        {
                            v.Stop().GetAwaiter().GetResult();

                            return _dt;
                        });
                        _dt.Start();
                    }
                    else
                    {
                        // With no matching setting, any entry under the key is removed and its
                        // transceiver stopped.
                        if (transceivers.TryRemove(station.CommConfig!.Value, out DataTransceiver? _dt2))
                        {
                            _dt2.Stop().GetAwaiter().GetResult();
                        }
                    }
                }
            }

            // This runs even when the link is unchanged, and GetStationByDT then still lists this
            // station, so the transceiver stays. Example: moving the only station from link X to
            // link Y leaves X with no station, so X's transceiver is removed and stopped.
            if (oldDt != null)
            {
                var hasAnyStation = (await dTSettingManager.GetStationByDT(oldDt.Value)).Any();
                if (!hasAnyStation)
                {
                    if (transceivers.TryRemove(oldDt.Value, out DataTransceiver? _dt2))
                    {
                        await _dt2.Stop();
                    }
                }
            }

            // The station's cached and archived data are dropped only when the edit carries the
            // product flag.
            if (isFireProductChangedEvent)
            {
                await realTimeDataCenter.DeleteStationRtData(station.Id);
                await realTimeDataCenter.DeleteMonitors(station.Id);
                await realTimeDataCenter.DeleteDeviceStatus(station.Id);
                await archiveDataLiteDbStoreage.Delete(station.Id);
            }

            // StationInfoChanged is published first and StationProductChanged second. Only the
            // first goes through TryDoAsync.
            await MethodExtensions.TryDoAsync(async () =>
            {
                await stationChangedPublisher.PublishAsync(new()
                {
                    UpdateStation = station.Id
                });
            });

            if (isFireProductChangedEvent)
            {
                await stationProductChangedPublisher.PublishAsync(new()
                {
                    StationId = station.Id
                });
            }
        }

        /// <summary>
        /// Persists the station with the product flag off. It refreshes no points, touches no
        /// transceiver and publishes no event.
        /// </summary>
        public async Task EditStationStatus(Station station)
        {
            await stationInfoManager.EditStation(station, false);
        }

        /// <summary>
        /// Deletes the station, stops its link's transceiver when no other station uses the link,
        /// clears all of its cached and archived data, then publishes the change and deletion
        /// events.
        /// </summary>
        public async Task DeleteStation(Guid id)
        {
            var item = await stationInfoManager.GetStation(id);

            // The record is read first because its CommConfig is still needed after deletion. Once
            // the station is deleted, GetStationByDT no longer counts it.
            await stationInfoManager.DeleteStation(id);

            if (item.AllowComm)
            {
                // Example: with two stations on link X, deleting one leaves the other listed, so X
                // keeps running; deleting the last one stops X.
                var hasAnyStation = (await dTSettingManager.GetStationByDT(item.CommConfig!.Value)).Any();
                if (!hasAnyStation)
                {
                    if (transceivers.TryRemove(item.CommConfig!.Value, out DataTransceiver? dt))
                    {
                        await dt.Stop();
                    }
                    else
                    {
                        // Nothing was running for this link, which can happen when
                        // CreateTransceiver found no setting for it.
                        logger.LogDebug("Not found transceiver for {id}.", id);
                    }
                }
            }

            // Real-time values, monitors, device status and archive are cleared whether or not the
            // station had communication enabled.
            await realTimeDataCenter.DeleteStationRtData(id);
            await realTimeDataCenter.DeleteMonitors(id);
            await realTimeDataCenter.DeleteDeviceStatus(id);

            await archiveDataLiteDbStoreage.Delete(item.Id);

            // Unlike AddStation and EditStation, these two publishes are not wrapped in
            // MethodExtensions.TryDoAsync. They run after all the deletion work is done.
            await stationChangedPublisher.PublishAsync(new()
            {
                OldStation = id
            });
            await stationDeletePublisher.PublishAsync(new(id));
        }

        public Task<Station[]> GetStations()
        {
            return stationInfoManager.GetStations();
        }

        public Task<Station?> GetStation(Guid id)
        {
            return stationInfoManager.GetStation(id);
        }

        #endregion
        #region 点表管理
        /// <summary>
        /// 添加一组点表，文件名格式需求：年份#厂家#型号
        /// </summary>
        /// <param name="filePath">完整文件路径</param>
        /// <returns></returns>
        public async Task AddProduct(string filePath)
        {
            // Opens the workbook read-only and parses the known sheets by name: Sheet1 into
            // general points, the other named sheets into their point kinds, and the
            // history-header sheet into a HistoryHeader. Sheets with any other name are ignored.
            using var doc = SpreadsheetDocument.Open(filePath, false);

            List<BsonDocument>? general = null;
            List<BsonDocument>? playload = null;
            List<BsonDocument>? action = null;
            List<BsonDocument>? grid = null;
            List<BsonDocument>? battery = null;
            HistoryHeader? historyHeader = null;

            // All text cells are resolved through the first shared string table. First throws if
            // the workbook has none.
            var sharedStringTable = doc.WorkbookPart!.GetPartsOfType<SharedStringTablePart>().First().SharedStringTable;
            var sheets = doc.WorkbookPart!.Workbook?.Sheets?.Cast<Sheet>() ?? throw new NullReferenceException();
            foreach (var item in sheets)
            {
                var cur = (doc.WorkbookPart!.GetPartById(item.Id!) as WorksheetPart)!.Worksheet;
                if (item.Name == "Sheet1")
                {
                    general = getCollection<GeneralCollectionPoint>(filePath, cur);
                }
                else if (item.Name == "负载")
                {
                    playload = getCollection<PlayloadCollectionPoint>(filePath, cur);
                }
                else if (item.Name == "动作")
                {
                    action = getCollection<ActionCollectionPoint>(filePath, cur);
                }
                else if (item.Name == "并网")
                {
                    grid = getCollection<GridCollectionPoint>(filePath, cur);
                }
                else if (item.Name == "APP离线、SCADA")
                {
                    battery = getCollection<BatteryCollectionPoint>(filePath, cur);
                }
                else if (item.Name == "历史文件表头")
                {
                    historyHeader = getHistoryHeader(filePath, cur);
                }
            }
            doc.Dispose();

            // Parses one point sheet into BsonDocuments of type T. The first row supplies the
            // field names, and each later row becomes one point.
            List<BsonDocument>? getCollection<T>(string filePath, Worksheet worksheet) where T : CollectionPoint, new()
            {
                var rows = worksheet.Descendants<Row>();
                var dataValidationAll = worksheet.Descendants<DataValidation>().ToArray();
                // A sheet with only a header row, or no rows at all, yields an empty list, not
                // null. An empty Sheet1 therefore still counts as present.
                if (rows.Count() <= 1)
                {
                    return new();
                }
                // Maps each header cell's column index to its text. A header cell without text
                // throws VerifyException and rejects the file.
                var headers = rows.First().GetCellEnumerator().ToDictionary(i => i.GetIndex(),
                    i => i.GetText(sharedStringTable) ?? throw new VerifyException(Resources.Language.Resources.Err_File_Format_Missing_Header));

                var records = new List<T>();
                foreach (var item in rows.Skip(1))
                {
                    var data = new T();
                    // Keeps the spreadsheet row number, or 0 when the row carries none.
                    data.RowOrder = item.RowIndex?.Value ?? 0;

                    foreach (var cell in item.GetCellEnumerator())
                    {
                        var index = cell.GetIndex();
                        // Cells past the header width end the row. With 5 header cells, any cell
                        // at index 6 or more stops the scan.
                        if (index >= headers.Count + 1)
                        {
                            break;
                        }
                        // A cell inside that width whose column has no header, such as a gap in
                        // the header row, rejects the whole file.
                        if (!headers.TryGetValue(cell.GetIndex(), out var mapKey))
                        {
                            throw new VerifyException(Resources.Language.Resources.Err_File_Format_Missing_Header);
                        }
                        try
                        {
                            // A value comes either from a data-validation list, as an index, or as
                            // plain text. A failing cell is logged and skipped, so that field is
                            // not set from it, and the row is still kept.
                            var ret = cell.TryGetValueIndexByDataValidationOrText(dataValidationAll, sharedStringTable, out int indexValue, out string strValue);
                            data.AddField(mapKey, ret, indexValue, strValue);
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning(ex, "read cell failed! file:[{file}] sheet:[{sheet}] cell:[{cell}] col:[{colName}]",
                                Path.GetFileNameWithoutExtension(filePath), typeof(T), cell.CellReference, mapKey);
                        }
                    }
                    // The argument type overrides the sheet's data type. Input points become 录入型,
                    // and Calculate points become 64-bit floating-point holding registers, the
                    // type the calculation loop writes its results as.
                    if (data.ArgsType == ArgsType.Input)
                    {
                        data.DataType = DataType.DT_录入型;
                    }
                    if (data.ArgsType == ArgsType.Calculate)
                    {
                        data.DataType = DataType.DT_64位_浮点数;
                        data.RegisterType = RegisterType.HoldingRegister;
                    }
                    // Rows with neither GroupName nor Name are dropped, which discards blank rows.
                    if (!string.IsNullOrEmpty(data.GroupName) || !string.IsNullOrEmpty(data.Name))
                    {
                        records.Add(data);
                    }

                }

                // Each typed point is converted to a BsonDocument with the LiteDB mapper of
                // infoDBStorage.
                return records.Select(i => infoDBStorage.Mapper.ToDocument(i)).ToList();
            }


            // Reads the history-header sheet. An empty sheet gives an empty HistoryHeader.
            HistoryHeader? getHistoryHeader(string filePath, Worksheet worksheet)
            {
                var rows = worksheet.Descendants<Row>();
                if (rows.Count() <= 0)
                {
                    return new();
                }

                JsonSerializerOptions options = new()
                {
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    WriteIndented = false
                };

                HistoryHeader data = new();
                // Only the first cell of each of the first 8 rows is read.
                foreach (var item in rows.Take(8))
                {
                    foreach (var cell in item.GetCellEnumerator().Take(1))
                    {
                        var v = cell.GetText(sharedStringTable);
                        // Any non-empty cell text must deserialize as a JSON array of
                        // HistoryHeaderRecord, with comments allowed. Otherwise the JsonException
                        // aborts the import.
                        if (!string.IsNullOrEmpty(v))
                        {
                            var samples = System.Text.Json.JsonSerializer.Deserialize<HistoryHeaderRecord[]>(v, options)!;
                        }

                        // The cell reference picks the field, from A1 for His through A8 for
                        // Events. If a row's column A is empty and its first stored cell is, say,
                        // B3, that row sets no field.
                        if ("A1" == (string)cell.CellReference!)
                        {
                            data.His = v;
                        }
                        else if ("A2" == (string)cell.CellReference!)
                        {
                            data.HourReport = v;
                        }
                        else if ("A3" == (string)cell.CellReference!)
                        {
                            data.DayReport = v;
                        }
                        else if ("A4" == (string)cell.CellReference!)
                        {
                            data.MonthReport = v;
                        }
                        else if ("A5" == (string)cell.CellReference!)
                        {
                            data.YearReport = v;
                        }
                        else if ("A6" == (string)cell.CellReference!)
                        {
                            data.Errors = v;
                        }
                        else if ("A7" == (string)cell.CellReference!)
                        {
                            data.Alerts = v;
                        }
                        else if ("A8" == (string)cell.CellReference!)
                        {
                            data.Events = v;
                        }
                    }
                }

                return data;
            }

            // The product key is the first and last '#' segment of the file name. "a#b#c" gives
            // ("a", "c"), and a name without '#' gives the whole name for both.
            var productInfo = Path.GetFileNameWithoutExtension(filePath).Split("#");
            var head = productInfo.First();
            var tail = productInfo.Last();
            // Sheet1 is required, and its absence throws VerifyException. Any other missing sheet
            // becomes an empty list or an empty HistoryHeader.
            var id = await infoDBStorage.AddProducts((head, tail), filePath,
                general ?? throw new VerifyException($"{Resources.Language.Resources.Err_File_Format_Product_Not_Found} [Sheet1]"),
                playload ?? new List<BsonDocument>() ?? throw new Exception($"{Resources.Language.Resources.Err_File_Format_Product_Not_Found} [负载]"),
                action ?? new List<BsonDocument>() ?? throw new Exception($"{Resources.Language.Resources.Err_File_Format_Product_Not_Found} [动作]"),
                grid ?? new List<BsonDocument>() ?? throw new Exception($"{Resources.Language.Resources.Err_File_Format_Product_Not_Found} [并网]"),
                battery ?? new List<BsonDocument>() ?? throw new Exception($"{Resources.Language.Resources.Err_File_Format_Product_Not_Found} [APP离线/SCADA]"),
                historyHeader ?? new HistoryHeader() ?? throw new Exception($"{Resources.Language.Resources.Err_File_Format_Product_Not_Found} [历史文件表头]"));

            // The point manager reloads the stored product before ProductChangedEventArgs
            // announces it.
            await pointManager.UpdateProduct(id);
            await productChangedPublisher.PublishAsync(new(id));
        }

        /// <summary>
        /// Deletion goes through pointManager alone, and no ProductChangedEventArgs is published
        /// here.
        /// </summary>
        public async Task DeleteProduct(Guid id)
        {
            await pointManager.DeleteProduct(id);
        }

        public async Task<Product[]> GetProducts()
        {
            return await pointManager.GetProducts();
        }
        #endregion
        #region 实时数据
        [Obsolete("数据库不在记录监控数据", true)]
        public async Task<StationMonitor[]> GetStationMonitors()
        {
            return (await dataDBStorage.GetStationMonitors()).Select(i => new StationMonitor
            {
                Id = i.Id,

                GenDay = i.GenDay,
                GenMonth = i.GenMonth,
                GenYear = i.GenYear,
                GenTotal = i.GenTotal,

                CostDay = i.CostDay,
                CostMonth = i.CostMonth,
                CostYear = i.CostYear,
                CostTotal = i.CostTotal
            }).ToArray();
        }

        [Obsolete("数据库不在记录监控数据", true)]
        public async Task<StationMonitor?> GetStationMonitor(Guid id)
        {
            var item = await dataDBStorage.GetStationMonitor(id);

            if (item == null)
            {
                return null;
            }

            return new StationMonitor
            {
                Id = item.Id,

                GenDay = item.GenDay,
                GenMonth = item.GenMonth,
                GenYear = item.GenYear,
                GenTotal = item.GenTotal,

                CostDay = item.CostDay,
                CostMonth = item.CostMonth,
                CostYear = item.CostYear,
                CostTotal = item.CostTotal
            };
        }

        [Obsolete("数据库不在记录实时数据", true)]
        public Task<RawDataPack> GetStationLatestData(Guid id)
        {
            return dataDBStorage.GetStationLatestData(id);
        }
        #endregion
        #region 历史记录
        /// <summary>
        /// Writes a station's whole archive, from 0 to long.MaxValue, to an Excel file. General
        /// points come first and grid points after them. Throws when pointManager holds no points
        /// for the station, and the station record is expected to exist for its name.
        /// </summary>
        public async Task ExportArchiveData(string filePath, Guid id)
        {
            if (!pointManager.TryGetPoints(id, out var generals, out var grids))
            {
                throw new Exception("No points found.");
            }
            var station = await stationInfoManager.GetStation(id);
            var ret = await archiveDataLiteDbStoreage.GetData(id, 0, long.MaxValue);

            var points = generals.Cast<CollectionPoint2>().Concat(grids);
            ExcelHelper.GenHistoryExcel(filePath, points, ret, station!.Name);
        }

        /// <summary>
        /// Builds a one-sheet workbook whose sheet is named "data". It has a header row with the
        /// number label followed by the names of the selected headers, and then one row per record
        /// in datas.
        /// </summary>
        public void ExportArchiveData3(string filePath, List<Dictionary<int, object>> datas,
            IReadOnlyList<HistoryHeaderRecord> headers, int[] headerIds)
        {

            // Create a spreadsheet document by supplying the filepath.
            // By default, AutoSave = true, Editable = true, and Type = xlsx.
            using var spreadsheetDocument = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook);
            // Save runs in finally, so a failure while building still writes whatever was appended
            // before the exception propagates.
            try
            {
                // Add a WorkbookPart to the document.
                WorkbookPart workbookpart = spreadsheetDocument.AddWorkbookPart();
                WorksheetPart worksheetPart = workbookpart.AddNewPart<WorksheetPart>();
                WorkbookStylesPart stylesPart = workbookpart.AddNewPart<WorkbookStylesPart>();

                workbookpart.Workbook = new Workbook();
                worksheetPart.Worksheet = new Worksheet();
                stylesPart.Stylesheet = new Stylesheet();

                Sheets sheets = spreadsheetDocument.WorkbookPart!.Workbook.AppendChild(new Sheets());
                Columns columns = worksheetPart.Worksheet.AppendChild(new Columns());
                SheetData sheetData = worksheetPart.Worksheet.AppendChild(new SheetData());

                // Append a new worksheet and associate it with the workbook.
                Sheet sheet = new()
                {
                    Name = "data",
                    SheetId = 1,
                    Id = spreadsheetDocument.WorkbookPart.GetIdOfPart(worksheetPart)
                };
                sheets.Append(sheet);


                // Keeps only the headers whose position in headers appears in headerIds, in the
                // order of headers.
                var headers2 = headers.Where((e, i) => headerIds.Contains(i)).ToList();

                Row row = new();
                string v = Resources.Language.Resources.Text_Number;
                row.Append(new Cell() { DataType = CellValues.String, CellValue = new CellValue(v) });
                for (int i = 0; i < headers2.Count; i++)
                {
                    var col = headers2[i];
                    var item = col.TableNameWithUnit;
                    row.Append(new Cell() { DataType = CellValues.String, CellValue = new CellValue(item) });
                }
                sheetData.Append(row);

                int rid = 0;
                foreach (var item in datas)
                {
                    int id = 0;
                    // The first cell holds a running-number formula. The first data row sits in
                    // sheet row 2, so ROW(A2)-1 gives 1, the next row gives 2, and so on.
                    Row row2 = new(new Cell() { DataType = CellValues.String, CellFormula = new CellFormula($"ROW(A{rid + 2})-1") });
                    id++;
                    foreach (var data in headerIds)
                    {
                        // Values are looked up by each id in headerIds, in that order, and a
                        // record lacking a key throws KeyNotFoundException. Text passes through
                        // ReplaceHexadecimalSymbolsinString before it is written.
                        row2.Append(new Cell() { DataType = CellValues.String, CellValue = new CellValue($"{item[data]}".ReplaceHexadecimalSymbolsinString()) });
                        id++;
                    }
                    sheetData.Append(row2);
                    rid++;
                }

                // Column widths are set from the written content by the AutoFitColumn extension.
                worksheetPart.Worksheet.AutoFitColumn();
            }
            finally
            {
                spreadsheetDocument.Save();
            }
        }
        #endregion
        #region 通信管理
        /// <summary>
        /// Returns null when the link id has no transceiver.
        /// </summary>
        public DTStatus? GetDTStatus(Guid id)
        {
            if (transceivers.TryGetValue(id, out var dt))
            {
                return dt.Status;
            }

            return default;
        }

        /// <summary>
        /// Switches a link's transceiver on or off while its polling is paused. An unknown link id
        /// does nothing.
        /// </summary>
        public async Task ChangeDTRunningStatus(Guid id, bool running)
        {
            if (transceivers.TryGetValue(id, out var dt))
            {
                try
                {
                    try
                    {
                        // A VerifyException from the pause is ignored, and the switch goes ahead.
                        await dt.SuspendPool(false, CancellationToken.None);
                    }
                    catch (VerifyException)
                    {
                    }

                    dt.ChangeRunningStatus(running);
                    // When switching off, the cached real-time data, monitors and device status of
                    // every station on the link are dropped.
                    if (!running)
                    {
                        var stations = await GetStationByDT(id);
                        foreach (var item in stations)
                        {
                            await realTimeDataCenter.DeleteStationRtData(item.id);
                            await realTimeDataCenter.DeleteMonitors(item.id);
                            await realTimeDataCenter.DeleteDeviceStatus(item.id);
                        }
                    }
                }
                finally
                {
                    // Resuming in finally runs even if the switch or the cleanup throws.
                    dt.ResumePool();
                }
            }
        }

        /// <summary>
        /// Reports the in-memory transceiver state. Null means there is no transceiver, as distinct
        /// from false for a stopped one.
        /// </summary>
        public bool? GetDTRunningStatus(Guid id)
        {
            if (transceivers.TryGetValue(id, out var dt))
            {
                return dt.IsRunning;
            }

            return null;
        }

        /// <summary>
        /// Reads the stored settings, not the transceiver. Serial settings are checked first, then
        /// TCP, and an id found in neither gives false.
        /// </summary>
        public async Task<bool> GetRealDTRunningStatus(Guid id)
        {
            var serials = await dTSettingManager.GetSerialSettings();
            var s = serials.FirstOrDefault(i => i.Id == id);
            if (s != null)
            {
                return s.IsRunning;
            }
            var tcps = await dTSettingManager.GetTcpSettings();
            var t = tcps.FirstOrDefault(i => i.Id == id);
            if (t != null)
            {
                return t.IsRunning;
            }
            return false;
        }

        /// <summary>
        /// Maps the transceiver's concrete type to a DTAccessorTypes value, giving -1 for an
        /// unknown link or type. A ChangeableDataTransceiver reports its current inner type through
        /// CurrentType.
        /// </summary>
        public int GetDTType(Guid id)
        {
            if (transceivers.TryGetValue(id, out var dt))
            {
                switch (dt)
                {
                    case ModbusRtuSerialClientTransceiver _:
                        return DTAccessorTypes.SerialServer;
                    case ModbusRtuTcpClientTransceiver _:
                        return DTAccessorTypes.TcpClient;
                    case ModbusRtuTcpServerTransceiver _:
                        return DTAccessorTypes.TcpServer;
                    case ChangeableDataTransceiver changeableDataTransceiver:
                        return changeableDataTransceiver.CurrentType();
                    default:
                        return -1;
                }
            }
            else
            {
                return -1;
            }
        }
        #endregion
        #region 业务
        /// <summary>
        /// Initialises the point and real-time stores, builds a transceiver for each stored station
        /// that allows communication, and starts the calculation loop.
        /// </summary>
        public async Task Start()
        {
            await pointManager.Init();
            await realTimeDataCenter.Init();

            //初始环境中的通信服务
            var stations = await stationInfoManager.GetStations();
            var serialSettings = (await dTSettingManager.GetSerialSettings()).ToDictionary(i => i.Id);
            var tcpServerSettings = (await dTSettingManager.GetTcpSettings()).ToDictionary(i => i.Id);


            // Stations sharing a link produce a single transceiver: the first station creates it,
            // and later ones find it in the map. A TryAdd failure here is ignored.
            foreach (var item in stations.Where(i => i.CommConfig.HasValue))
            {
                if (item.AllowComm)
                {
                    if (!transceivers.TryGetValue(item.CommConfig!.Value, out DataTransceiver? dt))
                    {
                        var _dt = CreateTransceiver(item.CommType, item.CommConfig!.Value, serialSettings, tcpServerSettings);
                        if (_dt != null)
                        {
                            transceivers.TryAdd(item.CommConfig!.Value, _dt);
                            _dt.Start();
                        }
                    }
                }
            }

            StartCalculation();
        }

        /// <summary>
        /// Cancelling ends the calculation loop at its next loop check or during its pending delay.
        /// </summary>
        public void Dispose()
        {
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Resolves a link-specific transceiver from the global Autofac container by registration
        /// name and wraps it in a ChangeableDataTransceiver with the same id. Serial links use
        /// port, baud rate, parity and stop bits, and TCP links use the IPEndPoint with client or
        /// server chosen by Type. Returns null when no setting of the given CommType has the id; an
        /// unrecognised TcpType throws NotSupportedException.
        /// </summary>
        private DataTransceiver? CreateTransceiver(StationCommType commType, Guid dtId,
            Dictionary<Guid, SerialSetting> serialSettings, Dictionary<Guid, TcpSetting> tcpServerSettings)
        {
            switch (commType)
            {
                case StationCommType.Serial:
                    if (serialSettings.TryGetValue(dtId, out var serialSetting))
                    {
                        var dt = CoreLib.GlobalHelperCore<BaseGlobalHelperExtraObject>.Default.ExtraObject.ContainerHost
                            .ResolveNamed<DataTransceiver>("modbus rtu client dt",
                            new NamedParameter("id", dtId),
                            new NamedParameter("port", serialSetting.Port),
                            new NamedParameter("baudRate", serialSetting.BaudRate),
                            new NamedParameter("parity", serialSetting.Parity),
                            new NamedParameter("stopBits", serialSetting.StopBits),
                            new NamedParameter("isRunning", serialSetting.IsRunning));
                        // The wrapper receives the inner transceiver as initInnerDt, together with
                        // the same link id.
                        return CoreLib.GlobalHelperCore<BaseGlobalHelperExtraObject>.Default.ExtraObject.ContainerHost.Resolve<ChangeableDataTransceiver>(new NamedParameter("id", dtId), new NamedParameter("initInnerDt", dt));
                    }
                    break;
                case StationCommType.Tcp:
                    if (tcpServerSettings.TryGetValue(dtId, out var tcpServerSetting))
                    {
                        switch (tcpServerSetting.Type)
                        {
                            case TcpType.Client:
                                {
                                    var dt = CoreLib.GlobalHelperCore<BaseGlobalHelperExtraObject>.Default.ExtraObject.ContainerHost
                                        .ResolveNamed<DataTransceiver>("modbus rtu over tcp client dt",
                                        new NamedParameter("id", dtId),
                                        new NamedParameter("host", tcpServerSetting.IPEndPoint),
                                        new NamedParameter("isRunning", tcpServerSetting.IsRunning));
                                    return CoreLib.GlobalHelperCore<BaseGlobalHelperExtraObject>.Default.ExtraObject.ContainerHost
                                        .Resolve<ChangeableDataTransceiver>(new NamedParameter("id", dtId), new NamedParameter("initInnerDt", dt));
                                }
                            case TcpType.Server:
                                {
                                    var dt = CoreLib.GlobalHelperCore<BaseGlobalHelperExtraObject>.Default.ExtraObject.ContainerHost
                                        .ResolveNamed<DataTransceiver>("modbus rtu over tcp server dt",
                                        new NamedParameter("id", dtId),
                                        new NamedParameter("host", tcpServerSetting.IPEndPoint),
                                        new NamedParameter("isRunning", tcpServerSetting.IsRunning));
                                    return CoreLib.GlobalHelperCore<BaseGlobalHelperExtraObject>.Default.ExtraObject.ContainerHost
                                        .Resolve<ChangeableDataTransceiver>(new NamedParameter("id", dtId), new NamedParameter("initInnerDt", dt));
                                }
                            default:
                                throw new NotSupportedException();
                        }
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// Pauses polling on a link and passes io through, throwing when the link has no
        /// transceiver. The calculation loop balances each pause with ResumePool in a finally
        /// block.
        /// </summary>
        public async Task SuspendPool(Guid id, bool io = false, CancellationToken? cancellationToken = null)
        {
            if (transceivers.TryGetValue(id, out var dt))
            {
                await dt.SuspendPool(io, cancellationToken ?? CancellationToken.None);
            }
            else
            {
                throw new Exception("No dt found.");
            }
        }

        /// <summary>
        /// Restarts polling on a link paused by SuspendPool, throwing when the link has no
        /// transceiver.
        /// </summary>
        public void ResumePool(Guid id)
        {
            if (transceivers.TryGetValue(id, out var dt))
            {
                dt.ResumePool();
            }
            else
            {
                throw new Exception("No dt found.");
            }
        }

        /// <summary>
        /// Routes the read to the transceiver of the station's link, addressing the device by
        /// station.CommId. Throws when communication is disabled for the station or its link has no
        /// transceiver.
        /// </summary>
        public async Task<RawPointData> Read(Guid id, Models.CollectionPoint point)
        {
            var station = await stationInfoManager.GetStation(id);
            if (station.AllowComm)
            {
                if (transceivers.TryGetValue(station.CommConfig!.Value, out var dt))
                {
                    return await dt.Read(station.CommId, point);
                }
                else
                {
                    throw new Exception("No dt found.");
                }
            }
            else
            {
                throw new Exception("Communication is not allowed at the station.");
            }
        }

        /// <summary>
        /// Uses the same routing and checks as Read, passing register type, start address and
        /// points through. Results are keyed by string.
        /// </summary>
        public async Task<Dictionary<string, RawPointData>> ReadSome(Guid id,
            RegisterType registerType, ushort address, IEnumerable<CollectionPoint> points)
        {
            var station = await stationInfoManager.GetStation(id);
            if (station.AllowComm)
            {
                if (transceivers.TryGetValue(station.CommConfig!.Value, out var dt))
                {
                    return await dt.ReadSome(station.CommId, registerType, address, points);
                }
                else
                {
                    throw new Exception("No dt found.");
                }
            }
            else
            {
                throw new Exception("Communication is not allowed at the station.");
            }
        }

        /// <summary>
        /// Uses the same routing and checks as Read, and sends the raw bytes for one point.
        /// </summary>
        public async Task Write(Guid id, CollectionPoint point, byte[] bytes)
        {
            var station = await stationInfoManager.GetStation(id);
            if (station.AllowComm)
            {
                if (transceivers.TryGetValue(station.CommConfig!.Value, out var dt))
                {
                    await dt.Write(station.CommId, point, bytes);
                }
                else
                {
                    throw new Exception("No dt found.");
                }
            }
            else
            {
                throw new Exception("Communication is not allowed at the station.");
            }
        }

        /// <summary>
        /// Uses the same routing and checks as Read, writing several point values from the given
        /// register type and start address.
        /// </summary>
        public async Task WriteSome(Guid id, RegisterType registerType, ushort address,
            IEnumerable<(CollectionPoint point, RawPointData data)> datas)
        {
            var station = await stationInfoManager.GetStation(id);
            if (station.AllowComm)
            {
                if (transceivers.TryGetValue(station.CommConfig!.Value, out var dt))
                {
                    await dt.WriteSome(station.CommId, registerType, address, datas);
                }
                else
                {
                    throw new Exception("No dt found.");
                }
            }
            else
            {
                throw new Exception("Communication is not allowed at the station.");
            }
        }

        /// <summary>
        /// Asks the link's transceiver for the device communication id. Unlike the read and write
        /// calls, station.CommId is not passed.
        /// </summary>
        public async Task<int> GetCommIdCommand(Guid id)
        {
            var station = await stationInfoManager.GetStation(id);
            if (station.AllowComm)
            {
                if (transceivers.TryGetValue(station.CommConfig!.Value, out var dt))
                {
                    return await dt.GetCommIdCommand();
                }
                else
                {
                    throw new Exception("No dt found.");
                }
            }
            else
            {
                throw new Exception("Communication is not allowed at the station.");
            }
        }

        /// <summary>
        /// Unlike the other routed calls, a missing transceiver here is ignored without error.
        /// Disabled communication still throws.
        /// </summary>
        public async Task ChangeCommIdCommand(Guid id, int newId)
        {
            var station = await stationInfoManager.GetStation(id);
            if (station.AllowComm)
            {
                if (transceivers.TryGetValue(station.CommConfig!.Value, out var dt))
                {
                    await dt.ChangeCommIdCommand(newId);
                }
            }
            else
            {
                throw new Exception("Communication is not allowed at the station.");
            }
        }

        /// <summary>
        /// 读取历史记录
        /// </summary>
        /// <param name="id"></param>
        /// <param name="historyHeaderType"></param>
        /// <param name="headers"></param>
        /// <param name="totalWaiter"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<(List<Dictionary<int, object>> recodes, Exception? exception)> ReadDeviceHistoryRecord(Guid id,
            HistoryHeaderType historyHeaderType, IReadOnlyList<HistoryHeaderRecord> headers,
            TaskCompletionSource<int> totalWaiter, CancellationToken cancellationToken)
        {
            // AllowComm is checked before the try block, so this exception reaches the caller
            // directly and totalWaiter receives nothing.
            var station = await stationInfoManager.GetStation(id);
            if (!station.AllowComm)
            {
                throw new Exception("Communication is not allowed at the station.");
            }
            List<Dictionary<int, object>> rawDatas = new();
            try
            {
                if (transceivers.TryGetValue(station.CommConfig!.Value, out var dt))
                {
                    logger.LogDebug("Start ReadRecordInfo");

                    // ReadRecordInfo runs through MethodExtensions.DoTimes with a count of 2,
                    // logging each failure. It yields the total record count, s bytes per record,
                    // and m records at most per page.
                    var (total, s, m) = await MethodExtensions.DoTimes(async () =>
                    {
                        return await dt.ReadRecordInfo(station.CommId, historyHeaderType, cancellationToken);
                    }, 2, (ex, times) =>
                    {
                        logger.LogWarning(ex, "{name}:ReadRecordInfo failed by times {times}! {detials}",
                       station.Name, times, ex.Message);
                    });
                    // totalWaiter is completed as soon as the total is known, so a waiting caller
                    // gets it before any page is read.
                    totalWaiter.TrySetResult(total);
                    // With no records, an empty list is returned without requesting any page.
                    if (total == 0)
                    {
                        return (new(), null);
                    }

                    var rid = 0;
                    var recvCount = 0;
                    logger.LogDebug("End ReadRecordInfo s:{s} maxsize:{m} total:{t}", s, m, total);
                    do
                    {
                        byte[]? bytes = null;
                        // Worked example: total 25, m 10 and s 16 request 10, 10 and then 5
                        // records at offsets 0, 10 and 20, and a full 10-record page is 160 bytes.
                        var pageSize = Math.Min(m, total - recvCount);
                        logger.LogDebug("Start ReadRecordPage offset:{rid} size:{pageSize}", rid, pageSize);
                        bytes = await MethodExtensions.DoTimes(async () =>
                        {
                            return await dt.ReadRecordPage(station.CommId, historyHeaderType,
                            rid, pageSize, cancellationToken);
                        }, 2, (ex, times) =>
                        {
                            logger.LogWarning(ex, "{name}:ReadRecordInfo failed by times {times}! {detials}",
                           station.Name, times, ex.Message);
                        });
                        rid += pageSize;
                        // The record count comes from the bytes actually returned divided by the
                        // record size s, not from pageSize. A short reply therefore keeps the loop
                        // going until recvCount reaches total, every record up to total has been
                        // asked for, or cancellation is requested.
                        var _recvCount = bytes.Length / s;
                        recvCount += _recvCount;
                        logger.LogDebug("End ReadRecordPage offset:{rid} recvdCount:{_recvCount}", rid, _recvCount);
                        if (bytes != null)
                        {
                            var ss = bytes.AsMemory();
                            var rcount = bytes.Length / s;
                            // Each s-byte record is decoded column by column. Keys are header
                            // positions 0, 1, 2 and so on, in headers order.
                            for (var i = 0; i < rcount; i++)
                            {
                                var bb = ss.Slice(i * s, s);
                                var colId = 0;
                                var data = new Dictionary<int, object>();
                                foreach (var col in headers)
                                {
                                    try
                                    {
                                        // Each column reads ByteLength bytes at ByteIndex within
                                        // the record. A slice beyond the record or a parse error
                                        // is logged with the record in hex and rethrown, which
                                        // ends the whole read.
                                        var bbb = bb.Slice(col.ByteIndex, col.ByteLength);
                                        var val = col.ReadData(bbb.Span);
                                        data.Add(colId, val);
                                    }
                                    catch (Exception ex)
                                    {
                                        data.Add(colId, DBNull.Value);

                                        logger.LogWarning(ex, "Parse data failed! LocalTitle:{LocalTitle} DataType:{DataType} Multiple:{Multiple} ByteIndex:{ByteIndex} ByteLength:{ByteLength} value:{value}",
                                            col.TableName, col.DataFormat, col.Multiple, col.ByteIndex, col.ByteLength, ByteArrayUtil.ToSimpleHexString(bb));
                                        throw;
                                    }

                                    colId++;
                                }

                                rawDatas.Add(data);
                            }
                        }
                    } while (!cancellationToken.IsCancellationRequested && recvCount < total && rid < total);
                }
                else
                {
                    // No transceiver serves the link: nothing is read, and a caller waiting on the
                    // total is told 0.
                    totalWaiter.TrySetResult(0);
                }
            }
            catch (Exception ex)
            {
                // On any failure, the rows decoded so far are returned together with the exception
                // instead of being thrown. TrySetException has no effect if the total was already
                // set.
                logger.LogWarning("Read history failed!");

                totalWaiter.TrySetException(ex);

                return (rawDatas, ex);
            }

            return (rawDatas, null);
        }
        #endregion
        #region 计算

        /// <summary>
        /// The loop runs detached on the thread pool, and if the token is already cancelled the
        /// task never starts.
        /// </summary>
        private void StartCalculation()
        {
            logger.LogDebug("Start caculation task.");

            _ = Task.Run(CulculateLoop, cancellationTokenSource.Token);
        }

        /// <summary>
        /// In each pass, all stations are loaded. Those with a link, communication allowed,
        /// IsRunning set and a status other than Offline have their calculated general points
        /// evaluated, and the results are published. Any failure is logged, and the next pass
        /// follows a one-second pause.
        /// </summary>
        private async Task CulculateLoop()
        {
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    var stations = await stationInfoManager.GetStations();
                    foreach (var station in stations
                        .Where(i => i.CommConfig != null).Where(i => i.AllowComm).Where(i => i.IsRunning))
                    {
                        // Stations whose device status is Offline are skipped, so no calculation or
                        // link suspension happens for them.
                        if (realTimeDataCenter.GetDeviceStatus(station.Id) != DeviceStatus.Offline)
                        {
                            // Stations for which pointManager holds no points are skipped.
                            if (pointManager.TryGetPoints2(station.Id,
                                out var generals, out var playloads, out var actions, out var grids, out var batteries))
                            {
                                // Points from all tables are gathered so that an argument can
                                // refer to a point of any kind.
                                var allPoints = generals.ConcatAllPoints(playloads, actions, grids, batteries);
                                // A calculated point needs ArgsType Calculate, at least one
                                // argument and a non-empty formula.
                                var allCalPoints = generals.Where(i =>
                               {
                                   if (i.ArgsType == ArgsType.Calculate && i.CalculationArgs?.Any() == true)
                                   {
                                       return !string.IsNullOrEmpty(i.CalculationFormula);
                                   }
                                   return false;
                               }).ToArray();
                                //不允许通信时直接计算
                                var onlyReal = allCalPoints.NullOrEmpty() || allCalPoints.Select(calculationPoint =>
                                                calculationPoint.CalculationArgs!.All(i =>
                                                    allPoints.Single(j => j.PointId == i).RWRole == RWRole.Read)).And(i => i);
                                // onlyReal holds when there are no calculated points, or when each
                                // argument of each one refers to a Read-role point. Single throws
                                // if an argument id matches no point or several, and the outer
                                // catch logs that, skipping the remaining stations in this pass.
                                // Otherwise the loop waits 10 seconds and then suspends the link's
                                // polling, resuming it in finally.
                                try
                                {
                                    if (!onlyReal)
                                    {
                                        await Task.Delay(10000, cancellationTokenSource.Token);
                                        await SuspendPool(station.CommConfig!.Value);
                                    }
                                    // Collects this station's calculated values for a single
                                    // publish.
                                    var rtDataPack = new RawDataPack(station.Id);
                                    foreach (var calculationPoint in allCalPoints)
                                    {
                                        try
                                        {
                                            // Argument values arrive in argument order and are
                                            // keyed A, B, C by position, so the formula must call
                                            // the first argument A and the second B.
                                            var tt = ReadCalculationArgs(calculationPoint.CalculationArgs!, onlyReal, station.Id,
                                                station.CommConfig!.Value, realTimeDataCenter, pointManager);
                                            //这里同时读取计算表达式中指定的变量
                                            var items = await tt.ToDictionaryAsync(i =>
                                            {
                                                return ToVariableName(i.index);
                                            }, i => i.value);
                                            // Any missing argument value makes the point publish
                                            // as DT_NONE instead of a number, replacing any
                                            // earlier entry in the pack.
                                            if (items.Values.Any(i => !i.HasValue))
                                            {
                                                logger.LogWarning("Point {k} tation {station} get null value, cannot be calculated.",
                                                    calculationPoint.PointId, station.Name);
                                                var _data_ = RawPointData.From(DataType.DT_NONE, default, default, default, default);
                                                rtDataPack.AddOrUpdate(calculationPoint.PointId, _data_, (k, v) => _data_);
                                                continue;
                                            }
                                            var p = ExpressiveOptions.IgnoreCase;
                                            // Wraps every variable letter in brackets so
                                            // Expressive treats it as a parameter. Keys are "A",
                                            // "B", "C"... from ToVariableName, and only a letter
                                            // standing alone as a word is wrapped, so a function
                                            // name such as Abs is left as it is. With keys A and
                                            // B, "A*2+B" becomes "[A]*2+[B]".
                                            string expressStr = new[] { calculationPoint.CalculationFormula! }.Concat(items.Keys).Aggregate((s, a) => Regex.Replace(s, $@"\b{a}\b", "[" + a + "]"));
                                            // IgnoreCase makes Expressive match variable and
                                            // function names regardless of letter case.
                                            var e = new Expression(expressStr, p);
                                            // Each bracketed variable is given its argument's
                                            // value as a boxed double.
                                            var value = e.Evaluate(items.ToDictionary(i => i.Key, i => (object)i.Value!.Value));

                                            // The result is converted to double. A non-numeric
                                            // result throws and is logged like any other
                                            // calculation failure, leaving the point out of the
                                            // pack.
                                            var data = RawPointData.From(DataType.DT_64位_浮点数, default, Convert.ChangeType(value, typeof(double)), default, default);
                                            rtDataPack.AddOrUpdate(calculationPoint.PointId, data, (k, v) => data);
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.LogWarning(ex, "Calculate failed!");
                                        }
                                    }

                                    //至少包含一个计算数据
                                    if (rtDataPack.Count > 1)
                                    {
                                        // The pack is published under RawDataEventIds.RT_ID, and
                                        // the publish stops if the loop's token is cancelled.
                                        await rowDataPublisher.PublishAsync(RawDataEventIds.RT_ID, rtDataPack, cancellationTokenSource.Token);
                                    }
                                }
                                finally
                                {
                                    if (!onlyReal)
                                    {
                                        // Polling resumes only when this pass suspended it, that
                                        // is, when onlyReal is false.
                                        ResumePool(station.CommConfig!.Value);
                                    }

                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in a pass, including one from the point lookups, is logged and
                    // does not end the loop.
                    logger.LogWarning(ex, "Calculate failed!");
                }
                finally
                {
                    // The one-second pause follows every pass, including a failed one. If the
                    // token is cancelled during the pause it throws, and the loop ends.
                    await Task.Delay(1000, cancellationTokenSource.Token);
                }
            }
        }

        /// <summary>
        /// Adds the ASCII offset 65, so 0 gives "A", 1 gives "B", and 25 gives "Z".
        /// </summary>
        internal static string ToVariableName(int i)
        {
            return ((char)(i + 65)).ToString();
        }

        /// <summary>
        /// Yields one value per calculation argument together with its position. A value that
        /// cannot be obtained is yielded as null, never skipped, so the positions stay aligned with
        /// the variable letters.
        /// </summary>
        private async IAsyncEnumerable<(string calculationArg, int index, double? value)> ReadCalculationArgs(
            IEnumerable<string> calculationArgs,
            bool onlyReal, Guid stationId, Guid dtId,
            RealTimeDataCenter realTimeDataCenter, PointManager pointManager)
        {
            foreach (var (calculationArg, index) in calculationArgs.Select((k, i) => (k, i)))
            {
                // The cached real-time value is tried first.
                var real = StationManagerExtensions.ReadOneFromReal(stationId, p => p.PointId == calculationArg,
                    realTimeDataCenter, pointManager, this);
                if (real.HasValue)
                {
                    yield return (calculationArg, index, real.Value);
                    continue;
                }
                // In onlyReal mode a missing cached value yields null rather than a device read,
                // because the link was not suspended for this pass.
                if (onlyReal)
                {
                    yield return (calculationArg, index, default);
                    continue;
                }
                // Otherwise the point is read through StationManagerExtensions.ReadOne while the
                // link's polling is suspended.
                var item = await StationManagerExtensions.ReadOne(stationId, p => p.PointId == calculationArg,
                    realTimeDataCenter, pointManager, this);
                if (item.HasValue)
                {
                    yield return (calculationArg, index, item.Value);
                    continue;
                }
                yield return (calculationArg, index, default);
            }
        }
        #endregion
    }
}
