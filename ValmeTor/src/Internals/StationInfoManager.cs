/*
 * Keeps an in-memory cache of stations in front of the info storage. Each add, edit or delete
 * writes a StationDTO to storage and then rebuilds the whole cache from a fresh storage read, so
 * reads made after the call returns include the change. The cache is loaded lazily on the first
 * read. Reads return stations sorted by CommId, and GetStation returns a new Station object built
 * from the cached one.
 */
using ValmeTor.Abstractions;
using ValmeTor.DataStorage;
using ValmeTor.Models;

using Microsoft.Extensions.Logging;

using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace ValmeTor.Internals
{
    internal class StationInfoManager : IStationInfoManager
    {
        private readonly ILogger<StationInfoManager> logger;
        private readonly InfoLiteDbStoreage infoDBStorage;

        /// <summary>
        /// Stays null until the first ReloadStation. Each reload swaps in a whole new bag rather
        /// than changing the old one, so a sort already running keeps its earlier snapshot.
        /// </summary>
        private ConcurrentBag<Station> cacheStation;

        public StationInfoManager(ILogger<StationInfoManager> logger, InfoLiteDbStoreage infoDBStorage)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.infoDBStorage = infoDBStorage ?? throw new ArgumentNullException(nameof(infoDBStorage));
        }

        public async Task<Guid> AddStation(Station station)
        {
            // The DTO keeps the caller's station Id, but the Guid returned is the one the storage
            // reports. CommType is stored as its int value.
            var id = await infoDBStorage.AddStation(new StationDTO(station.Name, station.CommId, station.OwnerName, station.OwnerPhone, station.OwnerUnit, station.OwnerRemark, station.Date, station.Location, station.Product, station.Image, station.AllowComm, (int)station.CommType, station.CommConfig, station.IsRunning)
            {
                Id = station.Id
            });

            // Rebuilds the cache from storage so the new row shows up in later reads.
            await ReloadStation();

            return id;
        }

        public async Task EditStation(Station station, bool isFireProductChangedEvent)
        {
            await infoDBStorage.EditStation(new StationDTO(station.Name, station.CommId, station.OwnerName, station.OwnerPhone, station.OwnerUnit, station.OwnerRemark, station.Date, station.Location, station.Product, station.Image, station.AllowComm, (int)station.CommType, station.CommConfig, station.IsRunning)
            {
                Id = station.Id
            });

            await ReloadStation();
        }

        public Task EditStationStatus(Station station)
        {
            // Stores status changes through the same full edit path, passing false for the flag.
            return EditStation(station, false);
        }

        public async Task DeleteStation(Guid id)
        {
            await infoDBStorage.DeleteStation(id);

            await ReloadStation();
        }

        public async Task<Station[]> GetStations()
        {
            // On a cache hit, sorts by CommId into a new array, so callers never get the bag
            // itself.
            if (cacheStation != null)
            {
                return [.. cacheStation.OrderBy(i => i.CommId)];
            }

            // Runs on the first call only, while the cache is still null.
            await ReloadStation();

            return [.. cacheStation.OrderBy(i => i.CommId)];
        }

        public async Task<Station?> GetStation(Guid id)
        {
            var station = (await GetStations()).FirstOrDefault(i => i.Id == id);
            if (station == null)
            {
                return null;
            }

            // Copies the fields into a new object, so setting properties on the result does not
            // change the cached station.
            return new Station(station.Id, station.Product)
            {
                Name = station.Name,
                CommId = station.CommId,
                OwnerName = station.OwnerName,
                OwnerPhone = station.OwnerPhone,
                OwnerUnit = station.OwnerUnit,
                OwnerRemark = station.OwnerRemark,
                Date = station.Date,
                Location = station.Location,
                Image = station.Image,
                AllowComm = station.AllowComm,
                CommType = station.CommType,
                CommConfig = station.CommConfig,
                IsRunning = station.IsRunning
            };
        }

        [MemberNotNull(nameof(cacheStation))]
        private async Task ReloadStation()
        {
            // The int CommType is cast back to the enum. A null IsRunning counts as true, so a row
            // with no stored value is treated as running.
            var items = (await infoDBStorage.GetStations()).Select(i => new Station(i.Id, i.Product)
            {
                Name = i.Name,
                CommId = i.CommId,
                OwnerName = i.OwnerName,
                OwnerPhone = i.OwnerPhone,
                OwnerUnit = i.OwnerUnit,
                OwnerRemark = i.OwnerRemark,
                Date = i.Date,
                Location = i.Location,
                Image = i.Image,
                AllowComm = i.AllowComm,
                CommType = (StationCommType)i.CommType,
                CommConfig = i.CommConfig,
                IsRunning = i.IsRunning ?? true
            });

            var list = new ConcurrentBag<Station>(items);

            cacheStation = list;
        }
    }
}
