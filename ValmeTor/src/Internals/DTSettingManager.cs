/*
 * Manages serial and TCP transceiver settings kept in a LiteDB-backed store, with an in-memory
 * copy of each list. Each add or delete writes to the store and then rebuilds that list's cache
 * from a fresh read. Reads load the cache lazily on first use and return a sorted array copy.
 * After an add, a parameter-change event is published under the stored record's id, which is how a
 * ChangeableDataTransceiver subscribed to that id picks up new parameters.
 */
using CoreLib;
using CoreLib.Utils;
using ValmeTor.Abstractions;
using ValmeTor.DataStorage;
using ValmeTor.Events;
using ValmeTor.Models;
using MessagePipe;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace ValmeTor.Internals
{
    /// <inheritdoc cref="IDTSettingManager" />
    internal class DTSettingManager : IDTSettingManager
    {
        private readonly Microsoft.Extensions.Logging.ILogger<DTSettingManager> logger;
        private readonly InfoLiteDbStoreage infoDBStorage;
        private readonly IAsyncPublisher<StationInfoChangedEventArgs> stationChangedPublisher;
        private readonly IAsyncPublisher<Guid, DTParamsChangedEventArgs> dTParamsChangedPublisher;
        private readonly IStationInfoManager stationInfoManager;

        /// <summary>
        /// Both caches are null until the first Get, Add or Delete for that kind. They are replaced
        /// wholesale on reload and never edited in place.
        /// </summary>
        private ConcurrentBag<SerialSetting>? cacheSerialSetting;
        private ConcurrentBag<TcpSetting>? cacheTcpSetting;

        /// <summary>
        /// ctor
        /// </summary>
        public DTSettingManager(Microsoft.Extensions.Logging.ILogger<DTSettingManager> logger,
                                    InfoLiteDbStoreage infoDBStorage,
                                    IAsyncPublisher<StationInfoChangedEventArgs> stationChangedPublisher,
                                    IAsyncPublisher<Guid, DTParamsChangedEventArgs> dTParamsChangedPublisher,
                                    IStationInfoManager stationInfoManager)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.infoDBStorage = infoDBStorage ?? throw new ArgumentNullException(nameof(infoDBStorage));
            this.stationChangedPublisher = stationChangedPublisher ?? throw new ArgumentNullException(nameof(stationChangedPublisher));
            this.dTParamsChangedPublisher = dTParamsChangedPublisher ?? throw new ArgumentNullException(nameof(dTParamsChangedPublisher));
            this.stationInfoManager = stationInfoManager ?? throw new ArgumentNullException(nameof(stationInfoManager));
        }

        /// <inheritdoc />
        public async Task<Guid> AddSerialSetting(SerialSetting serialSetting)
        {
            // A null Port throws before anything is stored. Parity and StopBits are stored as ints
            // and cast back to their enums in ReloadSerialSetting.
            var addRersult = await this.infoDBStorage.AddSerialSetting(new(
                    serialSetting.Port ?? throw new NullReferenceException(),
                    serialSetting.BaudRate,
                    (int)serialSetting.Parity,
                    (int)serialSetting.StopBits,
                    isRunning: serialSetting.IsRunning)
                    {
                        Id = serialSetting.Id
                    });
            // The cache is rebuilt before the event is published, so a subscriber that calls
            // GetSerialSettings sees the new entry.
            await ReloadSerialSetting();
            // The task from PublishAsync is not awaited, so the id is returned without waiting for
            // subscribers to finish handling the event. The id published and returned is the one
            // on the storage result.
            this.dTParamsChangedPublisher.PublishAsync(addRersult.Id.AsGuid,
                    new(serialSetting.Port,
                    serialSetting.BaudRate,
                    serialSetting.Parity,
                    serialSetting.StopBits));
            return addRersult.Id.AsGuid;
        }

        /// <inheritdoc />
        public async Task<SerialSetting[]> GetSerialSettings()
        {
            // The bag keeps no order, so each call sorts by Port with NumericStringComparer and
            // returns a new array. Callers cannot change the cache through it.
            if (this.cacheSerialSetting is not null)
            {
                return this.cacheSerialSetting
                           .OrderBy(i => i.Port, new NumericStringComparer())
                           .ToArray();
            }
            else
            {
                // The MemberNotNull attribute on the reload method lets the compiler treat the
                // cache as non-null after this await.
                await ReloadSerialSetting();

                return this.cacheSerialSetting
                           .OrderBy(i => i.Port, new NumericStringComparer())
                           .ToArray();
            }
        }

        /// <inheritdoc />
        public async Task DeleteSerialSetting(Guid id)
        {
            // No parameter-change event is published on delete; only the cache is rebuilt.
            await this.infoDBStorage.DeleteSerialSetting(id);
            await ReloadSerialSetting();
        }

        [MemberNotNull(nameof(cacheSerialSetting))]
        private async Task ReloadSerialSetting()
        {
            var serialSettings = await this.infoDBStorage.GetSerialSetting();

            // A setting whose stored IsRunning is missing is loaded as running.
            this.cacheSerialSetting = new ConcurrentBag<SerialSetting>(serialSettings.Select(i => new SerialSetting(
                     i.Id,
                     i.Port,
                     i.BaudRate,
                     (System.IO.Ports.Parity)i.Parity,
                     (System.IO.Ports.StopBits)i.StopBits,
                     i.IsRunning.GetValueOrDefault(true)
                     )));
        }

        /// <inheritdoc />
        public async Task<Guid> AddTcpServerSetting(TcpSetting tcpServerSetting)
        {
            // Name and IPEndPoint must be non-null or a NullReferenceException is thrown before
            // the store is touched. Type is stored so that later events can pick the transport.
            var addRersult = await this.infoDBStorage.AddTcpServerSetting(new(
                    tcpServerSetting.Name ?? throw new NullReferenceException(),
                    tcpServerSetting.IPEndPoint ?? throw new NullReferenceException(),
                    tcpServerSetting.Type,
                    isRunning: tcpServerSetting.IsRunning)
                    {
                        Id = tcpServerSetting.Id
                    });

            await ReloadTcpServerSetting();
            // The event carries Type and the endpoint. ChangeableDataTransceiver compares that
            // Type with its current transport to decide between updating and recreating.
            this.dTParamsChangedPublisher.PublishAsync(addRersult.Id.AsGuid,
                    new(tcpServerSetting.Type, tcpServerSetting.IPEndPoint));

            return addRersult.Id.AsGuid;
        }

        /// <inheritdoc />
        public async Task<TcpSetting[]> GetTcpSettings()
        {
            // Same lazy-load-then-sort pattern as GetSerialSettings, here ordered by Name.
            if (this.cacheTcpSetting is not null)
            {
                return this.cacheTcpSetting
                           .OrderBy(i => i.Name, new NumericStringComparer())
                           .ToArray();
            }
            else
            {
                await ReloadTcpServerSetting();

                return this.cacheTcpSetting
                           .OrderBy(i => i.Name, new NumericStringComparer())
                           .ToArray();
            }
        }

        /// <inheritdoc />
        public async Task DeleteTcpServerSetting(Guid id)
        {
            await this.infoDBStorage.DeleteTcpServerSetting(id);
            await ReloadTcpServerSetting();
        }

        [MemberNotNull(nameof(cacheTcpSetting))]
        private async Task ReloadTcpServerSetting()
        {
            var settings = await this.infoDBStorage.GetTcpServerSetting();

            // The stored Url fills the endpoint position of TcpSetting, and a missing IsRunning
            // again becomes true.
            this.cacheTcpSetting = new ConcurrentBag<TcpSetting>(settings.Select(i => new TcpSetting(
                i.Id,
                i.Name,
                i.Url,
                i.Type,
                i.IsRunning.GetValueOrDefault(true)
                )));
        }

        /// <inheritdoc />
        public async Task<(Guid id, int stationId, bool isOwner)[]> GetStationByDT(Guid id)
        {
            // Lists every station whose CommConfig equals the setting id, ordered by CommId. For
            // example, two stations with CommId 3 and 1 come back with CommId 1 first. The third
            // tuple element is filled from the station's IsRunning.
            var stations = await this.stationInfoManager.GetStations();
            return stations.Where(i => i.CommConfig == id)
                           .Select(i => (i.Id, i.CommId, i.IsRunning))
                           .OrderBy(i => i.CommId)
                           .ToArray();
        }
    }
}
