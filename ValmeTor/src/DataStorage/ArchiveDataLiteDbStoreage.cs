/*
 * Keeps archived data packs in a separate LiteDB file for each device Guid and serves windowed
 * reads, cutoff deletes and whole-file removal. The outer class caches one nested
 * ArchiveDataDbStoreage per id in a concurrent dictionary and creates it on first use by any read,
 * save or cutoff delete. Each store's file is named after its id and placed in the parent
 * directory of the configured DataBaseDir. SaveData logs failures and does not rethrow them.
 * Dispose disposes every cached store.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using CoreLib.Abstractions;
using CoreLib.Configurations;
using CoreLib.DataStorage;

using ValmeTor.Configurations;
using ValmeTor.Internals;

using LiteDB;

using Microsoft.Extensions.Logging;

namespace ValmeTor.DataStorage
{
    /// <summary>
    /// 存档数据监控储存器
    /// </summary>
    internal class ArchiveDataLiteDbStoreage : IDisposable
    {
        /// <summary>
        /// 实时数据库数据保存最大数量
        /// </summary>
        private const int HISTORY_LIMIT = 60000;

        private readonly ILogger<ArchiveDataLiteDbStoreage> logger;
        private readonly IEnvOption<ArchiveDataLiteDBConfig> dbConfig;
        /// <summary>
        /// Keyed by device id. GetOrAddRtDb adds entries and DeleteRtDb removes them. Dispose walks
        /// the values but leaves the dictionary as it is.
        /// </summary>
        private ConcurrentDictionary<System.Guid, ArchiveDataDbStoreage> deviceArchiveDb;
        private bool disposedValue;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ArchiveDataLiteDbStoreage(ILogger<ArchiveDataLiteDbStoreage> logger, IEnvOption<ArchiveDataLiteDBConfig> dbConfig)
        {
            this.logger = logger;
            this.dbConfig = dbConfig;
            this.deviceArchiveDb = new ConcurrentDictionary<System.Guid, ArchiveDataDbStoreage>();
        }

        /// <summary>
        /// The window includes startDatetime and excludes endDatetime. With the defaults, every row
        /// except one stamped exactly long.MaxValue qualifies.
        /// </summary>
        internal Task<List<ArchiveDataPack>> GetData(System.Guid id, long startDatetime = 0, long endDatetime = long.MaxValue)
        {
            return GetOrAddRtDb(id).GetData(ArchiveDataLiteDbStoreage.HISTORY_LIMIT, startDatetime, endDatetime);
        }

        /// <summary>
        /// Completes at once, because the removal and the file delete run synchronously.
        /// </summary>
        internal Task Delete(System.Guid id)
        {
            DeleteRtDb(id);
            return Task.CompletedTask;
        }

        internal Task Delete(System.Guid id, long datetime)
        {
            return GetOrAddRtDb(id).Delete(datetime);
        }

        private ArchiveDataDbStoreage GetOrAddRtDb(System.Guid id)
        {
            // If callers race, the factory can run more than once, but only one instance is stored
            // and returned to all of them.
            return deviceArchiveDb.GetOrAdd(id, k =>
            {
                // The delegate rebuilds the LiteDBConfig from the current archive config each time
                // the option is read. Example: a DataBaseDir of "data/archive.db" yields directory
                // "data" and file name "<32 hex digits>.db".
                var config = new GenericOption<LiteDBConfig>(() =>
                {
                    return new LiteDBConfig(dbConfig.Get().Password, dbConfig.Get().BsonMapper)
                    {
                        DataBaseDir = Path.GetDirectoryName(dbConfig.Get().DataBaseDir) ?? dbConfig.Get().DataBaseDir,
                        FileName = $"{id:N}.db",
                        Version = dbConfig.Get().Version,
                    };
                });
                return new ArchiveDataDbStoreage(logger, config, id);
            });
        }

        private void DeleteRtDb(System.Guid id)
        {
            // If the id is not cached, nothing happens, so a file already on disk for an uncached
            // id is left in place.
            if (deviceArchiveDb.TryRemove(id, out var value))
            {
                // The store is disposed before its file is deleted, and it is removed from the
                // cache first so that later calls build a fresh store.
                value.Dispose();

                // 删除数据库
                File.Delete(Path.Combine(value.GetConfig.DataBaseDir, value.GetConfig.FileName));
            }
        }

        public async Task SaveData(RawDataPack rawData)
        {
            try
            {
                await GetOrAddRtDb(rawData.Id).SaveData(ArchiveDataPack.FromRawDataPack(rawData));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "SaveData<{station}> failed", rawData.Id);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    foreach (var storage in deviceArchiveDb.Values)
                    {
                        storage.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // 保存监控数据
        private class ArchiveDataDbStoreage : BaseLiteDbStorage
        {
            private readonly Guid id;

            /// <summary>
            /// Throws NullReferenceException when the config carries no BsonMapper.
            /// </summary>
            public BsonMapper Mapper => dbConfig.Get().BsonMapper ?? throw new NullReferenceException();

            public ArchiveDataDbStoreage(ILogger logger, IEnvOption<LiteDBConfig> dbConfig, Guid id) : base(logger, dbConfig)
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

            internal async Task<List<ArchiveDataPack>> GetData(int limit, long startDatetime, long endDatetime)
            {
                // The rows are copied into the list inside the transaction callback, because
                // ToEnumerable and Select are lazy and would otherwise be enumerated after the
                // callback returns.
                var result = new List<ArchiveDataPack>(limit);
                await RunTransCore(db =>
                {
                    // Returns rows newest first. Example: start=100 and end=200 returns the stamps
                    // from 199 down to 100, capped at limit rows.
                    var rs = GetCollection("data")
                        .Query()
                        .OrderByDescending("$.MT_Timestamp")
                        .Where($"$.MT_Timestamp < INT64('{endDatetime}') and $.MT_Timestamp >= INT64('{startDatetime}')")
                        .Limit(limit)
                        .ToEnumerable()
                        .Select(doc =>
                        {
                            // Every field except _id is copied as its raw BsonValue. Keys within a
                            // document are unique, so the update delegate only matters for keys
                            // the pack already holds.
                            var t = new ArchiveDataPack();
                            foreach (var item in doc)
                            {
                                // 删除_id
                                if (item.Key == "_id") continue;

                                // 数据转换
                                t.AddOrUpdate(item.Key, item.Value, (k, v) => item.Value);
                            }
                            return t;
                        });

                    result.AddRange(rs);
                }, nameof(GetData));
                return result;
            }

            public async ValueTask SaveData(ArchiveDataPack archiveData)
            {
                await RunTransCore(db =>
                {
                    var cdb = GetCollection("data");
                    // A pack with zero or one entry is not inserted.
                    if (archiveData.Count > 1)
                    {
                        _ = cdb.Insert(new BsonDocument(archiveData));
                    }
                }, nameof(SaveData));
            }

            public async Task Delete(long datetime)
            {
                await RunTransCore(db =>
                {
                    var cdb = GetCollection("data");
                    // Removes every row stamped strictly before datetime. Rebuild runs only after
                    // the transaction has finished.
                    _ = cdb.DeleteMany($"$.MT_Timestamp < INT64('{datetime}')");
                }, nameof(Delete));

                Rebuild();
            }
        }
    }
}
