/*
 * Keeps two kinds of data. Station monitor totals are stored as StationMonitorDTO records in this
 * class's own LiteDB database. The latest realtime pack for each station goes in an "rt"
 * collection inside a LiteDB file per station. The per-station stores are cached by Guid and
 * created lazily, and their files are named and placed the same way as the archive stores. The
 * class and most of its public members carry Obsolete with error set to true, so code that
 * references them does not compile.
 */
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using CoreLib.Abstractions;
using CoreLib.Configurations;
using CoreLib.DataStorage;

using ValmeTor.Configurations;
using ValmeTor.Events;
using ValmeTor.Internals;
using ValmeTor.Models;

using LiteDB;

using Microsoft.Extensions.Logging;

namespace ValmeTor.DataStorage
{
    /// <summary>
    /// 实时监控储存器
    /// </summary>
    [Obsolete("弃用实时数据库", true)]
    internal class DataLiteDbStoreage : BaseLiteDbStorage
    {
        /// <summary>
        /// Maps a station id to its realtime store. It is filled by GetOrAddRtDb, emptied one entry
        /// at a time by RemoveRtDb, and walked on dispose.
        /// </summary>
        private ConcurrentDictionary<System.Guid, RtDataDbStoreage> deviceRtDb;

        public DataLiteDbStoreage(ILogger<DataLiteDbStoreage> logger, IEnvOption<DataLiteDBConfig> dbConfig) : base(logger, dbConfig)
        {
            deviceRtDb = new ConcurrentDictionary<Guid, RtDataDbStoreage>();
        }

        /// <summary>
        /// Also used when each per-station config is read, so a missing mapper surfaces there as
        /// NullReferenceException.
        /// </summary>
        public BsonMapper Mapper => dbConfig.Get().BsonMapper ?? throw new NullReferenceException();

        protected override void UpdateDb(int newVersion)
        {
        }

        protected override ConnectionString OnCreateConnectionString(ConnectionString conn)
        {
            return conn;
        }

        #region 监控数据

        [Obsolete("数据库不在记录监控数据", true)]
        public Task<StationMonitorDTO[]> GetStationMonitors()
        {
            return QueryCore<StationMonitorDTO, StationMonitorDTO[]>(collection =>
            {
                return collection.Query().ToArray();
            }, nameof(GetStationMonitors));
        }

        [Obsolete("数据库不在记录监控数据", true)]
        public Task<StationMonitorDTO?> GetStationMonitor(Guid id)
        {
            return FindIdCore<StationMonitorDTO, StationMonitorDTO>(new BsonValue(id), e => e, nameof(GetStationMonitor));
        }

        /// <summary>
        /// A new record takes every argument regardless of type, with null stored as 0. An existing
        /// record changes only the flagged fields. Example: type=GenDayPower|CostDayPower,
        /// genDay=5, costDay=null gives GenDay=5 and CostDay=0, and leaves the other six fields
        /// untouched.
        /// </summary>
        [Obsolete("数据库不在记录监控数据", true)]
        public async Task UpdateStationMonitor(
            Guid id, MonitorChangedEventArgsType type,
            double? genDay, double? genMonth, double? genYear, double? genTotal,
            double? costDay, double? costMonth, double? costYear, double? costTotal)
        {
            await RunTransCore(db =>
            {
                var cdb = GetCollection<StationMonitorDTO>();

                var item = cdb.FindById(id);
                if (item == null) // 新建
                {
                    _ = cdb.Insert(new StationMonitorDTO
                    {
                        Id = id,
                        GenDay = genDay ?? 0,
                        GenMonth = genMonth ?? 0,
                        GenYear = genYear ?? 0,
                        GenTotal = genTotal ?? 0,
                        CostDay = costDay ?? 0,
                        CostMonth = costMonth ?? 0,
                        CostYear = costYear ?? 0,
                        CostTotal = costTotal ?? 0,
                    });
                    return;
                }

                // A flagged field whose argument is null is reset to 0 rather than left unchanged.
                if (type.HasFlag(MonitorChangedEventArgsType.GenDayPower))
                    item.GenDay = genDay ?? 0;

                if (type.HasFlag(MonitorChangedEventArgsType.GenMonthPower))
                    item.GenMonth = genMonth ?? 0;

                if (type.HasFlag(MonitorChangedEventArgsType.GenYearPower))
                    item.GenYear = genYear ?? 0;

                if (type.HasFlag(MonitorChangedEventArgsType.GenTotalPower))
                    item.GenTotal = genTotal ?? 0;

                if (type.HasFlag(MonitorChangedEventArgsType.CostDayPower))
                    item.CostDay = costDay ?? 0;

                if (type.HasFlag(MonitorChangedEventArgsType.CostMonthPower))
                    item.CostMonth = costMonth ?? 0;

                if (type.HasFlag(MonitorChangedEventArgsType.CostYearPower))
                    item.CostYear = costYear ?? 0;

                if (type.HasFlag(MonitorChangedEventArgsType.CostTotalPower))
                    item.CostTotal = costTotal ?? 0;

                _ = cdb.Update(item);
            }, nameof(UpdateStationMonitor));
        }

        [Obsolete("数据库不在记录监控数据", true)]
        public Task DeleteStationMonitor(Guid id)
        {
            return Delete<StationMonitorDTO>(id);
        }

        #region 实时数据

        [Obsolete("数据库不在记录实时数据", true)]
        public Task<RawDataPack?> GetStationLatestData(Guid id)
        {
            return GetOrAddRtDb(id).GetStationLatestData();
        }

        [Obsolete("数据库不在记录实时数据", true)]
        public async Task<(Guid Id, RawDataPack? DataPacks)[]> GetStationLatestDatas(Guid[] ids)
        {
            // Queries every id concurrently and pairs each id with its result. Ids with no stored
            // data are dropped from the returned array.
            var dt = await Task.WhenAll(ids.Select(i => GetStationLatestData(i).ContinueWith(t => (i, t.Result))));
            return dt?.Where(i => i.Item2 != null).Select(i => (i.Item1, i.Item2)).ToArray() ?? Array.Empty<(Guid, RawDataPack?)>();
        }

        [Obsolete("数据库不在记录实时数据", true)]
        public Task RemoveStationRt(Guid id)
        {
            // Ensures an entry exists, so RemoveRtDb finds one to dispose and its file gets
            // deleted even if the store had not been opened yet.
            var db = GetOrAddRtDb(id);
            RemoveRtDb(id);
            return Task.CompletedTask;
        }

        private RtDataDbStoreage GetOrAddRtDb(Guid id)
        {
            return deviceRtDb.GetOrAdd(id, k =>
            {
                var config = new GenericOption<LiteDBConfig>(() =>
                {
                    // Same layout as the archive stores: the parent directory of the configured
                    // DataBaseDir, or the value itself when that parent is null, plus the id in
                    // "N" format with ".db".
                    return new LiteDBConfig(dbConfig.Get().Password, Mapper)
                    {
                        DataBaseDir = Path.GetDirectoryName(dbConfig.Get().DataBaseDir) ?? dbConfig.Get().DataBaseDir,
                        FileName = $"{id:N}.db",
                        Version = dbConfig.Get().Version,
                    };
                });
                return new RtDataDbStoreage(logger, config, id);
            });
        }

        private void RemoveRtDb(Guid id)
        {
            // Disposes the store and then deletes its file. An id that is not cached is ignored.
            if (deviceRtDb.TryRemove(id, out var value))
            {
                value.Dispose();

                // 删除数据库
                File.Delete(Path.Combine(value.GetConfig.DataBaseDir, value.GetConfig.FileName));
            }
        }

        [Obsolete("数据库不在记录实时数据", true)]
        public async Task SaveData(RawDataPack data)
        {
            // 儲存实时数据
            try
            {
                await GetOrAddRtDb(data.Id).SaveData(data);
            }
            catch (Exception ex)
            {
                // The failure is only logged, and the caller's task completes normally.
                logger.LogError(ex, "SaveData failed");
            }
        }

        #endregion 实时数据

        #endregion 监控数据

        /// <summary>
        /// Runs only the child cleanup here. Each cached per-station store is disposed when
        /// disposing is true.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var storage in deviceRtDb.Values)
                {
                    storage.Dispose();
                }
            }
        }

        // 保存监控数据
        private class RtDataDbStoreage : BaseLiteDbStorage
        {
            private readonly Guid id;

            public BsonMapper Mapper => dbConfig.Get().BsonMapper ?? throw new NullReferenceException();

            public RtDataDbStoreage(ILogger logger, IEnvOption<LiteDBConfig> dbConfig, Guid id) : base(logger, dbConfig)
            {
                this.id = id;
            }

            public LiteDBConfig GetConfig => dbConfig.Get();

            protected override ConnectionString OnCreateConnectionString(ConnectionString conn)
            {
                return conn;
            }

            protected override void UpdateDb(int newVersion)
            {
            }

            public Task<RawDataPack?> GetStationLatestData()
            {
                // Returns null when the "rt" collection is empty. Otherwise the document with the
                // highest MT_Timestamp becomes a RawDataPack for this station.
                return QueryCore("rt", collection =>
                {
                    // 最近一筆
                    var doc = collection.Query()
                        .OrderByDescending("$.MT_Timestamp")                        
                        .FirstOrDefault();
                    if (doc == null) return null;

                    var t = new RawDataPack(id, true);
                    foreach (var item in doc)
                    {
                        // 删除_id
                        if (item.Key == "_id") continue;

                        // 数据转换
                        if (item.Key == "MT_Timestamp")
                        {
                            // The timestamp is read back as Int64, and every other non-_id field
                            // is mapped from its sub-document to RawPointData. This mirrors how
                            // SaveData writes them.
                            t.AddOrUpdate(item.Key, item.Value.AsInt64, (k, v) => item.Value.AsInt64);
                        }
                        else
                        {
                            var vobj = Mapper.ToObject<RawPointData>(item.Value.AsDocument);
                            t.AddOrUpdate(item.Key, vobj, (k, v) => vobj);
                        }
                    }

                    return t;
                }, nameof(GetStationLatestData));
            }

            public async Task RemoveStationRt()
            {
                await Task.Run(() => RemoveCollection("rt"));
            }

            public async ValueTask SaveData(RawDataPack rawData)
            {
                await RunTransCore(async db =>
                {
                    var values = rawData.ToDictionary(i => i.Key, i =>
                    {
                        // RawPointData values are serialised through the mapper into documents,
                        // and any other value is wrapped directly as a BsonValue.
                        return i.Value is RawPointData ? Mapper.ToDocument<object>(i.Value) : new BsonValue(i.Value);
                    });
                    // Every saved document carries the same _id, Guid.Empty. Dictionary.Add throws
                    // if the pack already contains an "_id" key.
                    values.Add("_id", new BsonValue(Guid.Empty));
                    var doc = new BsonDocument(values);

                    await Add(doc, "rt");
                }, nameof(SaveData));
            }
        }
    }
}
