/*
 * Stores serial settings, TCP server settings, products and stations in one LiteDB database, and
 * keeps each product's point tables in a file of its own. A product row carries a ReferenceId, and
 * that id is the key for both the devicePointDb cache and the product file p.{ReferenceId:N}.db,
 * which sits in the parent folder of the main database. Importing a product upserts its row by
 * Chinese name, then replaces every point collection, the history header and the stored Excel copy
 * in the product file. Reading points opens or reuses the product storage by ReferenceId. Deleting
 * a product is refused while a station refers to it; otherwise the row is removed, the cached
 * storage is closed and its file is deleted.
 */
using ValmeTor.Configurations;
using ValmeTor.Models;

using CoreLib.Abstractions;
using CoreLib.Configurations;
using CoreLib.DataStorage;

using LiteDB;

using Microsoft.Extensions.Logging;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CoreLib.Exceptions;
using ValmeTor.Resources.Language;
using static CoreLib.DataStorage.BaseLiteDbStorage;
using CoreLib.IO.Buffers;

namespace ValmeTor.DataStorage
{
    /// <summary>
    /// LiteDB数据库操作处理类
    /// </summary>
    internal class InfoLiteDbStoreage : BaseLiteDbStorage
    {
        #region VARIABLES

        /// <summary>
        /// Cache of product storages keyed by a product's ReferenceId, not by its row Id.
        /// ConcurrentDictionary.GetOrAdd keeps at most one stored instance per key, even when calls
        /// run at the same time.
        /// </summary>
        private ConcurrentDictionary<Guid, ProductDbStoreage> devicePointDb;

        #endregion VARIABLES

        #region CONSTRUCTOR

        public InfoLiteDbStoreage(ILogger<InfoLiteDbStoreage> logger, IEnvOption<InfoLiteDBConfig> dbConfig) : base(logger, dbConfig)
        {
            devicePointDb = new ConcurrentDictionary<Guid, ProductDbStoreage>();
        }

        #endregion CONSTRUCTOR

        #region PROPERTY

        /// <summary>
        /// Every product storage built in GetOrAddRtDb shares this mapper. If the config has no
        /// BsonMapper, any access throws NullReferenceException.
        /// </summary>
        public BsonMapper Mapper => dbConfig.Get().BsonMapper ?? throw new NullReferenceException();

        #endregion PROPERTY

        protected override void UpdateDb(int newVersion) { }

        protected override ConnectionString OnCreateConnectionString(ConnectionString conn)
        {
            return conn;
        }

        public Task<AddResult> AddSerialSetting(SerialSettingDTO data)
        {
            // The predicate matches an existing setting that has the same Port.
            return Add(data, x => x.Port == data.Port, true, true);
        }

        public Task<SerialSettingDTO[]> GetSerialSetting()
        {
            return QueryCore<SerialSettingDTO, SerialSettingDTO[]>((collection) =>
            {
                return collection.Query().ToArray();
            }, nameof(GetSerialSetting));
        }

        public Task DeleteSerialSetting(Guid id)
        {
            return Delete<SerialSettingDTO>(id);
        }

        public Task<AddResult> AddTcpServerSetting(TcpServerSettingDTO data)
        {
            // Same pattern as serial settings, but the matching key is Name.
            return Add(data, x => x.Name == data.Name, true, true);
        }

        public Task<TcpServerSettingDTO[]> GetTcpServerSetting()
        {
            return QueryCore<TcpServerSettingDTO, TcpServerSettingDTO[]>((collection) =>
            {
                return collection.Query().ToArray();
            }, nameof(GetTcpServerSetting));
        }

        public Task DeleteTcpServerSetting(Guid id)
        {
            return Delete<TcpServerSettingDTO>(id);
        }

        public async Task<Guid> AddProducts((string Name, string NameEN) name, string filePath, IEnumerable<BsonDocument> general, IEnumerable<BsonDocument> playload, IEnumerable<BsonDocument> action, IEnumerable<BsonDocument> grid, IEnumerable<BsonDocument> battery, HistoryHeader historyHeader)
        {
            // The product-row lookup and the product-file import run inside this one RunTransCore
            // call on the main database.
            return await RunTransCore((db) =>
            {
                var products = GetCollection<ProductDTO>();

                // Only NameZHCH is compared with name.Name. Importing the same Chinese name with a
                // different English name therefore reuses the existing row, its ReferenceId and so
                // its product file.
                var result = products.Query().Where(i => i.NameZHCH == name.Name).FirstOrDefault();

                if (result is null)
                {
                    // A fresh ReferenceId is created only here, on the first import of a name; it
                    // becomes the key for the product file.
                    var entity = new ProductDTO(name.Name, name.NameEN) { ReferenceId = Guid.NewGuid() };
                    products.Insert(entity);
                    result = entity;
                }

                var pdb = GetOrAddRtDb(result.ReferenceId);

                // The callback is synchronous, so it blocks on the product storage's own
                // transaction. The product file is fully written before this callback returns.
                pdb.AddProducts(name.Name, filePath, general, playload, action, grid, battery, historyHeader).GetAwaiter().GetResult();

                // Returns the row Id, which differs from ReferenceId. Reading points through
                // GetPointsByProducts needs ReferenceId instead.
                return result.Id;


            }, nameof(AddProducts));
        }

        public Task<ProductDTO[]> GetProducts()
        {
            return QueryCore<ProductDTO, ProductDTO[]>((collection) =>
            {
                return collection.Query().ToArray();
            }, nameof(GetProducts));
        }

        public Task<ProductDTO?> GetProduct(Guid id)
        {
            return FindIdCore<ProductDTO, ProductDTO?>(id, (e) => e, nameof(GetProduct));
        }

        /// <summary>
        /// Takes a ReferenceId. An id that is not cached yet gets a new storage from GetOrAddRtDb,
        /// pointed at p.{id:N}.db, rather than an error from this method.
        /// </summary>
        public async Task<(List<BsonDocument> points, List<BsonDocument> playload, List<BsonDocument> action, List<BsonDocument> grid, List<BsonDocument> battery, HistoryHeader historyHeader)> GetPointsByProducts(Guid referenceId)
        {
            var pdb = GetOrAddRtDb(referenceId);

            // The six reads run one after another as separate queries; general points come from
            // the "points" collection.
            var general = await pdb.GetGeneralPointsByProducts();
            var playload = await pdb.GetPlayloadPointsByProducts();
            var action = await pdb.GetActionPointsByProducts();
            var grid = await pdb.GetGridPointsByProducts();
            var battery = await pdb.GetBatteryPointsByProducts();
            var header = await pdb.GetHistoryHeader();

            return (general, playload, action, grid, battery, header);
        }

        public async Task DeleteProduct(Guid productId)
        {
            // This guard runs before the transaction: if any station's Product equals productId,
            // the method throws a VerifyException.
            if ((await GetStations()).Count(i => i.Product == productId) > 0)
            {
                throw new VerifyException(Resources.Language.Resources.Err_Product_Already_Has_Station);
            }
            await RunTransCore((db) =>
            {
                // The collection is opened here by the explicit name "products".
                var products = db.GetCollection<ProductDTO>("products");

                // The row is fetched before it is deleted so that its ReferenceId is still known
                // when the product file is removed.
                var result = products.FindById(productId);

                products.Delete(productId);

                // The product file is closed and deleted inside the same callback, after the row
                // delete.
                RemoveRtDb(result.ReferenceId);
            }, nameof(DeleteProduct));
        }

        public async Task<Guid> AddStation(StationDTO data)
        {
            // Converts the BsonValue Id of the AddResult to a Guid.
            return (await Add(data, s => s.Name == data.Name, true, true)).Id.AsGuid;
        }

        public async Task EditStation(StationDTO data)
        {
            // Passes the name predicate together with a predicate that picks out the stored
            // station with the same Id.
            await Add(data, x => x.Name == data.Name, oldData => oldData.Id == data.Id);
        }

        public Task<StationDTO[]> GetStations()
        {
            return QueryCore<StationDTO, StationDTO[]>((collection) =>
            {
                return collection.Query().ToArray();
            }, nameof(GetStations));
        }

        public Task<StationDTO?> GetStation(Guid id)
        {
            return FindIdCore<StationDTO, StationDTO?>(id, (e) => e, nameof(GetStation));
        }

        public Task DeleteStation(Guid id)
        {
            return Delete<StationDTO>(id);
        }

        #region PRIVATE

        /// <summary>
        /// The config lambda copies password, mapper and version from the main database config, so
        /// product files open with the same password and version.
        /// </summary>
        private ProductDbStoreage GetOrAddRtDb(Guid id) => devicePointDb.GetOrAdd(id, (k) => new ProductDbStoreage(logger, new GenericOption<LiteDBConfig>(() =>
        {
            // Example: a main DataBaseDir of data/info puts product files in data. Each file is
            // named "p.", then the 32 hex digits of the id without hyphens, then ".db". When
            // GetDirectoryName returns null, as for a root path, DataBaseDir itself is used.
            return new LiteDBConfig(dbConfig.Get().Password, Mapper)
            {
                DataBaseDir = Path.GetDirectoryName(dbConfig.Get().DataBaseDir) ?? dbConfig.Get().DataBaseDir,
                FileName = $"p.{id:N}.db",
                Version = dbConfig.Get().Version
            };
        }), id));

        /// <summary>
        /// Disposes the storage before deleting its file, so the file is no longer held open. Does
        /// nothing when the id is not in the cache.
        /// </summary>
        private void RemoveRtDb(Guid id)
        {
            if (devicePointDb.TryRemove(id, out var db))
            {
                db.Dispose();

                // The path is rebuilt from the same config that opened the file.
                File.Delete(Path.Combine(db.GetConfig.DataBaseDir, db.GetConfig.FileName));
            }
        }

        #endregion PRIVATE

        /// <summary>
        /// Cached product storages are disposed only when disposing is true.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var item in devicePointDb.Values)
                {
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Storage for one product file. Its collections hold the imported point tables and the
        /// history header, and its file storage holds the Excel copy.
        /// </summary>
        private class ProductDbStoreage : BaseLiteDbStorage
        {
            private readonly Guid id;

            public ProductDbStoreage(ILogger logger, IEnvOption<LiteDBConfig> dbConfig, Guid id) : base(logger, dbConfig)
            {
                this.id = id;
            }

            /// <summary>
            /// Exposes the resolved config: RemoveRtDb uses it to find the file, and AddProducts
            /// uses it to reach the mapper.
            /// </summary>
            public LiteDBConfig GetConfig => dbConfig.Get();

            protected override ConnectionString OnCreateConnectionString(ConnectionString conn)
            {
                return conn;
            }

            protected override void UpdateDb(int newVersion)
            {
            }

            public Task AddProducts(string name, string filePath, IEnumerable<BsonDocument> general, IEnumerable<BsonDocument> playload, IEnumerable<BsonDocument> action, IEnumerable<BsonDocument> grid, IEnumerable<BsonDocument> battery, HistoryHeader historyHeader)
            {
                // The async lambda goes to RunTransCore, so all six collection replacements and
                // the file copy run within that one call.
                return RunTransCore(async (db) =>
                {
                    var pointsCollection = "points";
                    // Each table is cleared and then refilled, so a re-import replaces points
                    // rather than merging them. InsertBulk writes in batches of 100.
                    if (db.CollectionExists(pointsCollection))
                    {
                        GetCollection(pointsCollection).DeleteAll();
                    }
                    GetCollection(pointsCollection).InsertBulk(general, 100);

                    var playloadCollection = "playload";
                    if (db.CollectionExists(playloadCollection))
                    {
                        GetCollection(playloadCollection).DeleteAll();
                    }
                    GetCollection(playloadCollection).InsertBulk(playload, 100);

                    var actionCollection = "action";
                    if (db.CollectionExists(actionCollection))
                    {
                        GetCollection(actionCollection).DeleteAll();
                    }
                    GetCollection(actionCollection).InsertBulk(action, 100);

                    var gridCollection = "grid";
                    if (db.CollectionExists(gridCollection))
                    {
                        GetCollection(gridCollection).DeleteAll();
                    }
                    GetCollection(gridCollection).InsertBulk(grid, 100);

                    var batteryCollection = "battery";
                    if (db.CollectionExists(batteryCollection))
                    {
                        GetCollection(batteryCollection).DeleteAll();
                    }
                    GetCollection(batteryCollection).InsertBulk(battery, 100);

                    var historyCollection = "history";
                    if (db.CollectionExists(historyCollection))
                    {
                        GetCollection(historyCollection).DeleteAll();
                    }

                    var historyHeaderCollection = GetCollection(historyCollection);
                    // With no mapper in the config, the history collection stays empty after
                    // clearing, and GetHistoryHeader then falls back to an empty header.
                    var historyDoc = GetConfig.BsonMapper?.ToDocument(historyHeader);
                    if (historyDoc != null)
                        historyHeaderCollection.Insert(historyDoc);

                    // Copies the source file into LiteDB file storage under the id "excel", with
                    // the product name as the file name.
                    using var fs = File.OpenRead(filePath);

                    using var lfs = db.FileStorage.OpenWrite("excel", name);

                    using var mem = MemoryBuffer.Create(4096, 0);

                    var length = 0;

                    // Reads until ReadAsync returns 0 and writes only the filled slice each time,
                    // so the last pass writes an empty slice. For example, with a 4,096-byte
                    // buffer a 10,000-byte file typically reads 4,096, 4,096, 1,808, then 0.
                    do
                    {
                        length = await fs.ReadAsync(mem.Memory);
                        await lfs.WriteAsync(mem.Memory[..length]);

                    } while (length > 0);

                }, nameof(AddProducts));
            }

            /// <summary>
            /// Each getter returns every document in one collection, under the collection names
            /// AddProducts writes.
            /// </summary>
            public Task<List<BsonDocument>> GetGeneralPointsByProducts()
            {
                return QueryCore("points", (docs) => docs.Query().ToList(), nameof(GetGeneralPointsByProducts));
            }

            public Task<List<BsonDocument>> GetPlayloadPointsByProducts()
            {
                return QueryCore("playload", (docs) => docs.Query().ToList(), nameof(GetPlayloadPointsByProducts));
            }

            public Task<List<BsonDocument>> GetActionPointsByProducts()
            {
                return QueryCore("action", (docs) => docs.Query().ToList(), nameof(GetActionPointsByProducts));
            }

            public Task<List<BsonDocument>> GetGridPointsByProducts()
            {
                return QueryCore("grid", (docs) => docs.Query().ToList(), nameof(GetGridPointsByProducts));
            }

            public Task<List<BsonDocument>> GetBatteryPointsByProducts()
            {
                return QueryCore("battery", (docs) => docs.Query().ToList(), nameof(GetBatteryPointsByProducts));
            }

            public async Task<HistoryHeader> GetHistoryHeader()
            {
                // Looks up the document whose id is Guid.Empty. If none is found, returns a new
                // empty HistoryHeader.
                return await FindIdCore<HistoryHeader, HistoryHeader?>(Guid.Empty, (e) => e, nameof(GetHistoryHeader)) ?? new HistoryHeader { };
            }
        }
    }
}
