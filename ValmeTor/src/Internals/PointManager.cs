/*
 * Keeps an in-memory cache, filled from the info storage, that maps each station to its product,
 * each product to its readable collection points and history header, and each product and station
 * to whether it has a device status point. Init must run first: it loads stations and products,
 * then computes product flags and from them station flags. Point lookups go from station id to
 * product id to cached points, so a station resolves only when both maps hold an entry.
 * UpdateStation and UpdateProduct reload single entries from storage and recompute the matching
 * flags, while DeleteProduct removes a product from storage and then from the cache.
 */
using ValmeTor.DataStorage;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace ValmeTor.Internals
{
    /// <summary>
    /// 用于缓存Product和Points元数据定义，以及Product有无设备状态点
    /// </summary>
    internal class PointManager
    {
        #region Fields

        private readonly InfoLiteDbStoreage infoDBStorage;
        private readonly ILogger logger;
        private ConcurrentDictionary<Guid, Guid> stationProduct = new();// K: stationId, V: productId
        private ConcurrentDictionary<Guid, ProductWithPoints> productWithPoints = new(); // K: productId, V: product with points
        /// <summary>
        /// Derived from productWithPoints by UpdateProductStatusFlags: true when a product has at
        /// least one general point marked StatusPoint.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, bool> productHasDeviceStatusPoint = new();
        /// <summary>
        /// Derived per station from the flag of its mapped product by UpdateStationStatusFlags.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, bool> stationsHasDeviceStatusPoint = new();

        #endregion Fields

        #region Ctor

        public PointManager(InfoLiteDbStoreage infoDBStorage, ILogger<PointManager> logger)
        {
            this.infoDBStorage = infoDBStorage ?? throw new ArgumentNullException(nameof(infoDBStorage));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #endregion Ctor

        public async Task Init()
        {
            // ToDictionary throws if storage returns two stations with the same Id, which aborts
            // Init before any flags are computed.
            var stationProduct5 = (await infoDBStorage.GetStations()).ToDictionary(i => i.Id, i => i.Product);
            foreach (var item in stationProduct5)
            {
                // TryAdd keeps any entry already present, so a repeated Init does not overwrite
                // mappings already in the cache.
                stationProduct.TryAdd(item.Key, item.Value);
            }

            // Products whose points or header failed to load are absent here, so their stations
            // later resolve to no points and a false status flag.
            var productsWithPoints = (await GetProductsWithPoints()).ToDictionary(i => i.Product.Id);
            foreach (var item in productsWithPoints)
            {
                productWithPoints.TryAdd(item.Key, item.Value);
            }
            // Product flags must be computed first, because station flags are read from them.
            UpdateProductStatusFlags();
            UpdateStationStatusFlags();
        }

        /// <summary>
        /// 获取产品清单
        /// </summary>
        /// <returns></returns>
        public async Task<Product[]> GetProducts()
        {
            var prods = await infoDBStorage.GetProducts();
            // Projects each stored product into a new Product carrying only Id, both names and
            // ReferenceId.
            var productsQ = prods.Select(i => new Product()
            {
                Id = i.Id,
                NameZHCH = i.NameZHCH,
                NameEN = i.NameEN,
                ReferenceId = i.ReferenceId
            });
            // Sorted by the Chinese name in ascending order.
            return productsQ.OrderBy(i => i.NameZHCH).ToArray();
        }

        /// <summary>
        /// 根据电站ID获取产品ID
        /// </summary>
        /// <param name="id">电站Id</param>
        /// <param name="product">[输出]产品基本信息</param>
        /// <returns>获取标识</returns>
        public bool TryGetProductInfo(Guid id, out Product? product)
        {
            // Resolves station to product id from the cache, then reads the product from storage
            // on every call; the async read is waited on synchronously.
            if (!stationProduct.TryGetValue(id, out Guid productId))
            {
                product = null;
                return false;
            }
            var prod = infoDBStorage.GetProduct(productId).GetAwaiter().GetResult();
            if (prod == null)
            {
                product = null;
                return false;
            }

            // Returns a new Product copy holding the same four fields rather than the stored
            // object.
            product = new Product()
            {
                Id = prod.Id,
                NameZHCH = prod.NameZHCH,
                NameEN = prod.NameEN,
                ReferenceId = prod.ReferenceId
            };
            return true;
        }

        /// <summary>
        /// 获取方式
        /// </summary>
        /// <param name="id"></param>
        /// <param name="generals"></param>
        /// <param name="grids"></param>
        /// <returns></returns>
        public bool TryGetPoints(Guid id, [NotNullWhen(true)] out IReadOnlyList<GeneralCollectionPoint>? generals, [NotNullWhen(true)] out IReadOnlyList<GridCollectionPoint>? grids)
        {
            // Both lookups must succeed: a station whose product was left out of the cache, for
            // example after a failed header check at startup, yields false.
            if (!stationProduct.TryGetValue(id, out Guid productId) ||
                !productWithPoints.TryGetValue(productId, out ProductWithPoints? productPoints))
            {
                generals = default;
                grids = default;
                return false;
            }
            // The cached lists are handed out by reference, so every caller for the same product
            // receives the same list objects.
            generals = productPoints.Points;
            grids = productPoints.GridPoints;
            return true;
        }
        /// <summary>
        /// Same two-step lookup as TryGetPoints, also returning payload, action and battery points.
        /// </summary>
        public bool TryGetPoints2(Guid id, [NotNullWhen(true)] out IReadOnlyList<GeneralCollectionPoint>? generals,
            [NotNullWhen(true)] out IReadOnlyList<PlayloadCollectionPoint>? payloads,
            [NotNullWhen(true)] out IReadOnlyList<ActionCollectionPoint>? actions,
            [NotNullWhen(true)] out IReadOnlyList<GridCollectionPoint>? grids,
            [NotNullWhen(true)] out IReadOnlyList<BatteryCollectionPoint>? batteries)
        {
            if (!stationProduct.TryGetValue(id, out Guid productId) ||
                !productWithPoints.TryGetValue(productId, out ProductWithPoints? productPoints))
            {
                generals = default;
                payloads = default;
                actions = default;
                grids = default;
                batteries = default;
                return false;
            }
            generals = productPoints.Points;
            payloads = productPoints.PlayloadPoints;
            actions = productPoints.ActionPoints;
            grids = productPoints.GridPoints;
            batteries = productPoints.BatteryPoints;
            return true;
        }
        /// <summary>
        /// Same lookup as TryGetPoints2, adding the product's history header to the outputs.
        /// </summary>
        public bool TryGetPoints3(Guid id, [NotNullWhen(true)] out IReadOnlyList<GeneralCollectionPoint>? generals,
            [NotNullWhen(true)] out IReadOnlyList<PlayloadCollectionPoint>? payloads,
            [NotNullWhen(true)] out IReadOnlyList<ActionCollectionPoint>? actions,
            [NotNullWhen(true)] out IReadOnlyList<GridCollectionPoint>? grids,
            [NotNullWhen(true)] out IReadOnlyList<BatteryCollectionPoint>? batteries,
            [NotNullWhen(true)] out HistoryHeader? historyHeader)
        {
            if (!stationProduct.TryGetValue(id, out Guid productId) ||
                !productWithPoints.TryGetValue(productId, out ProductWithPoints? productPoints))
            {
                generals = default;
                payloads = default;
                actions = default;
                grids = default;
                batteries = default;
                historyHeader = default;
                return false;
            }
            generals = productPoints.Points;
            payloads = productPoints.PlayloadPoints;
            actions = productPoints.ActionPoints;
            grids = productPoints.GridPoints;
            batteries = productPoints.BatteryPoints;
            historyHeader = productPoints.HistoryHeader;
            return true;
        }

        /// <summary>
        /// 更新配置（从持久化文件中重新获取配置）
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task UpdateStation(Guid id)
        {
            // Reloads all stations to pick one; the indexer throws KeyNotFoundException if the id
            // is not in storage, and the cache is then left unchanged.
            var stationProduct5 = (await infoDBStorage.GetStations()).ToDictionary(i => i.Id, i => i.Product);
            var productId = stationProduct5[id];
            stationProduct.AddOrUpdate(id, productId, (k, v) => productId);
            // Station flags are recomputed for every station from the existing product flags;
            // product flags are not recomputed here.
            UpdateStationStatusFlags();
        }

        /// <summary>
        /// 更新产品（从持久化文件中重新获取配置）
        /// </summary>
        /// <param name="productId"></param>
        /// <returns></returns>
        public async Task UpdateProduct(Guid productId)
        {
            var _mapper = infoDBStorage.Mapper;
            var prod = await infoDBStorage.GetProduct(productId);
            // A product missing from storage leaves any cached entry for it untouched.
            if (prod == null)
            {
                return;
            }
            var product = new Product()
            {
                Id = prod.Id,
                NameZHCH = prod.NameZHCH,
                NameEN = prod.NameEN,
                ReferenceId = prod.ReferenceId
            };
            // As in the startup load, points here are filtered by RWRole.Read, so a refreshed
            // product exposes the same readable points that the startup load keeps.
            var (generals, payloads, actions, grids, batteries, historyHeader) = await infoDBStorage.GetPointsByProducts(product.ReferenceId);
            var pp = new ProductWithPoints(product,
                generals.Select(p => _mapper.ToObject<GeneralCollectionPoint>(p))
                        .OrderBy(p => p.RowOrder).Where(p => p.RWRole.HasFlag(RWRole.Read)),
                payloads.Select(p => _mapper.ToObject<PlayloadCollectionPoint>(p))
                        .OrderBy(p => p.RowOrder).Where(p => p.RWRole.HasFlag(RWRole.Read)),
                actions.Select(p => _mapper.ToObject<ActionCollectionPoint>(p))
                        .OrderBy(p => p.RowOrder).Where(p => p.RWRole.HasFlag(RWRole.Read)),
                grids.Select(p => _mapper.ToObject<GridCollectionPoint>(p))
                        .OrderBy(p => p.RowOrder).Where(p => p.RWRole.HasFlag(RWRole.Read)),
                batteries.Select(p => _mapper.ToObject<BatteryCollectionPoint>(p))
                        .OrderBy(p => p.RowOrder).Where(p => p.RWRole.HasFlag(RWRole.Read)),
                historyHeader
                );

            // Replaces any cached entry for the product in a single AddOrUpdate, so readers get
            // either the old or the new ProductWithPoints object.
            productWithPoints.AddOrUpdate(productId, pp, (k, v) => pp);
            // Recomputes flags for every cached product, not only this one.
            UpdateProductStatusFlags();
        }

        /// <summary>
        /// 删除产品，同时从持久化文件中删除
        /// </summary>
        /// <param name="productId"></param>
        /// <returns></returns>
        public async Task DeleteProduct(Guid productId)
        {
            // Storage refuses a product that stations still use; only then are its points dropped.
            await infoDBStorage.DeleteProduct(productId);
            // Runs only after the storage delete completes; if that delete throws, neither cache
            // entry is removed.
            productHasDeviceStatusPoint.TryRemove(productId, out var _);
            productWithPoints.TryRemove(productId, out var _);
        }

        public bool CheckProductHasDeviceStatus(Guid id)
        {
            // An id with no computed flag, such as an unknown or deleted product, reports false.
            if (productHasDeviceStatusPoint.TryGetValue(id, out bool hasStatus))
            {
                return hasStatus;
            }
            return false;
        }

        public bool CheckStationHasDeviceStatus(Guid id)
        {
            // An unknown station id reports false.
            if (stationsHasDeviceStatusPoint.TryGetValue(id, out bool hasStatus))
            {
                return hasStatus;
            }
            return false;
        }

        private async Task<List<ProductWithPoints>> GetProductsWithPoints()
        {
            var _mapper = infoDBStorage.Mapper;
            var products = await GetProducts();
            var pps = new List<ProductWithPoints>();
            foreach (var product in products)
            {
                // Each product is loaded inside its own try, so one failing product does not stop
                // the others from loading.
                try
                {
                    var (generals, payloads, actions, grids, batteries, historyHeader) = await infoDBStorage.GetPointsByProducts(product.ReferenceId);
                    // The header is checked before the product is added to the list, so a failure
                    // here logs a warning and leaves the product out of the cache.
                    historyHeader.Check();
                    historyHeader.GetList(HistoryHeaderType.HIS);
                    // Each point list is mapped, ordered by RowOrder, then filtered to readable
                    // points, so the kept points stay in row order.
                    pps.Add(new ProductWithPoints(product,
                        generals.Select(p => _mapper.ToObject<GeneralCollectionPoint>(p))
                        .OrderBy(p => p.RowOrder).Where(p => p.RWRole.HasFlag(RWRole.Read)),
                        payloads.Select(p => _mapper.ToObject<PlayloadCollectionPoint>(p))
                        .OrderBy(p => p.RowOrder).Where(p => p.RWRole.HasFlag(RWRole.Read)),
                        actions.Select(p => _mapper.ToObject<ActionCollectionPoint>(p))
                        .OrderBy(p => p.RowOrder).Where(p => p.RWRole.HasFlag(RWRole.Read)),
                        grids.Select(p => _mapper.ToObject<GridCollectionPoint>(p))
                        .OrderBy(p => p.RowOrder).Where(p => p.RWRole.HasFlag(RWRole.Read)),
                        batteries.Select(p => _mapper.ToObject<BatteryCollectionPoint>(p))
                        .OrderBy(p => p.RowOrder).Where(p => p.RWRole.HasFlag(RWRole.Read)),
                        historyHeader));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "load product <{name}> failed!", product.Name);
                }
            }
            return pps;
        }

        /// <summary>
        /// 更新缓存中缓存的产品有无设备状态点
        /// </summary>
        private void UpdateProductStatusFlags()
        {
            foreach (var item in productWithPoints)
            {
                // Only the general points are checked. Example: three general points with one
                // marked StatusPoint give Count 1 and a flag of true.
                var hasDeviceStatus = item.Value.Points.Count(i => i.StatusPoint) > 0;
                productHasDeviceStatusPoint.AddOrUpdate(item.Key, hasDeviceStatus, (_, _) => hasDeviceStatus);
            }
        }

        /// <summary>
        /// 更新缓存中缓存的电站有无设备状态点
        /// </summary>
        private void UpdateStationStatusFlags()
        {
            foreach (var station in stationProduct)
            {
                // A station whose product has no flag, for example a product that failed to load,
                // is set to false rather than left out.
                if (productHasDeviceStatusPoint.TryGetValue(station.Value, out var has))
                {
                    stationsHasDeviceStatusPoint.AddOrUpdate(station.Key, has, (_, _) => has);
                }
                else
                {
                    stationsHasDeviceStatusPoint.AddOrUpdate(station.Key, false, (_, _) => false);
                }
            }
        }
    }
}
