/*
 * Keeps the latest real-time state for each station in memory and republishes each change.
 * Real-time packs are merged key by key into one stored pack per station, and an equipmentStatus
 * entry updates that station's online flag. Poll packs are summed into generation and consumption
 * totals per station. A product change clears all three stores for every station of that product.
 * Init must run after construction, because it swaps in empty data and monitor stores.
 */
using System.Collections.Concurrent;
using ValmeTor.Abstractions;
using ValmeTor.DataStorage;
using ValmeTor.Events;
using ValmeTor.Models;
using MessagePipe;
using Microsoft.Extensions.Logging;
using CoreLib;
using CoreLib.Events;

namespace ValmeTor.Internals;

internal class RealTimeDataCenter : IDisposable {
  #region Externals

  private readonly ILogger logger;
  private readonly IAsyncPublisher<MonitorChangedEventArgs> monitorPublisher;
  private readonly IAsyncPublisher<Guid, RawDataChangedEventArgs> rawDataChangedPublisher;
  private readonly IAsyncPublisher<StationProductChangedEventArgs> stationProductChangedPublisher;
  private readonly IAsyncPublisher<DeviceStatusChangedEventArgs<Guid>> deviceStatusChangedEventArgs;
  private readonly InfoLiteDbStoreage infoLiteDbStoreage;
  private readonly PointManager pointManager;

  #endregion

  #region Fields

  /// <summary>
  /// Both the real-time and the poll subscriptions come from the same keyed subscriber, selected by
  /// the RawDataEventIds key.
  /// </summary>
  private IDisposable rawDataSubscriber;
  private IDisposable pollDataSubscriber;
  private IDisposable productChangedSubscriber;

  private ConcurrentDictionary<Guid, StationMonitorDTO> monitors = new();
  private ConcurrentDictionary<Guid, RawDataPack> datas = new();
  /// <summary>
  /// The value is null for stations without a status point, and false or true once one is known.
  /// </summary>
  private ConcurrentDictionary<Guid, bool?> devicesStatus = new();

  #endregion

  public RealTimeDataCenter(
    ILogger<RealTimeDataCenter> logger,
    IAsyncPublisher<MonitorChangedEventArgs> monitorPublisher,
    IAsyncPublisher<Guid, RawDataChangedEventArgs> rawDataChangedPublisher,
    IAsyncPublisher<StationProductChangedEventArgs> stationProductChangedPublisher,
    IAsyncPublisher<DeviceStatusChangedEventArgs<Guid>> deviceStatusChangedEventArgs,

    IAsyncSubscriber<Guid, RawDataPack> rawDataSubscriber,
    IAsyncSubscriber<ProductChangedEventArgs> productChangedSubscriber,

    InfoLiteDbStoreage infoLiteDbStoreage,
    PointManager pointManager) {
    this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    this.monitorPublisher = monitorPublisher ?? throw new ArgumentNullException(nameof(monitorPublisher));
    this.rawDataChangedPublisher = rawDataChangedPublisher ?? throw new ArgumentNullException(nameof(rawDataChangedPublisher));
    this.stationProductChangedPublisher = stationProductChangedPublisher ?? throw new ArgumentNullException(nameof(stationProductChangedPublisher));
    this.deviceStatusChangedEventArgs = deviceStatusChangedEventArgs ?? throw new ArgumentNullException(nameof(deviceStatusChangedEventArgs));
    this.infoLiteDbStoreage = infoLiteDbStoreage ?? throw new ArgumentNullException(nameof(infoLiteDbStoreage));
    this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));

    // The subscriptions start here, so handlers can run before Init. Anything they store in datas
    // or monitors is dropped when Init replaces those stores.
    this.rawDataSubscriber = rawDataSubscriber.Subscribe(RawDataEventIds.RT_ID, OnRtUpdating);
    pollDataSubscriber = rawDataSubscriber.Subscribe(RawDataEventIds.Poll_ID, OnPollUpdating);
    this.productChangedSubscriber = productChangedSubscriber.Subscribe(OnProductChanged);
  }

  internal async Task Init() {
    monitors = new ConcurrentDictionary<Guid, StationMonitorDTO>();

    //init rt data
    var ids = (await infoLiteDbStoreage.GetStations())
      .Select(i => i.Id)
      .ToArray();
    datas = new ConcurrentDictionary<Guid, RawDataPack>();

    //init devices status
    foreach (var id in ids) {
      // Stations with a status point start as false, so they read as Offline until a real-time
      // pack says otherwise. TryAdd keeps any value already present.
      if (pointManager.CheckStationHasDeviceStatus(id)) {
        //设备是否在线初始化为false
        devicesStatus.TryAdd(id, false);
      }
      else {
        devicesStatus.TryAdd(id, null);
      }
    }
  }

  internal bool HasData(Guid id) {
    return datas.ContainsKey(id);
  }

  internal bool TryGetData(Guid id, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out RawDataPack? data) {
    if (datas.TryGetValue(id, out var rawDataPack)) {
      // Callers get a copy, so changing the returned pack never touches the stored one.
      data = rawDataPack.Clone();
      return true;
    }
    else {
      data = null;
      return false;
    }
  }

  internal bool TryGetMonitor(Guid id, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out StationMonitorDTO? data) {
    return monitors.TryGetValue(id, out data);
  }

  internal DeviceStatus? GetDeviceStatus(Guid id) {
    var hasDeviceStatus = pointManager.CheckStationHasDeviceStatus(id);
    var rt = devicesStatus.TryGetValue(id, out var value);
    if (hasDeviceStatus) {
      if (rt) {
        // Only a stored true gives Online. For a station with a status point, a missing entry,
        // null or false all give Offline.
        return value.HasValue && value.Value ? DeviceStatus.Online : DeviceStatus.Offline;
      } else {
        return DeviceStatus.Offline;
      }
    } else {
      return null;
    }
  }

  internal async Task DeleteStationRtData(Guid id) {
    if (datas.TryRemove(id, out var data)) {
      data.Dispose();
      // The event is raised only when data was actually present and removed.
      await rawDataChangedPublisher.PublishAsync(id, new RawDataChangedEventArgs(true, Array.Empty<string>(), true));
    }
  }

  internal async Task DeleteMonitors(Guid id) {
    if(monitors.TryRemove(id, out var _)) {
      await monitorPublisher.PublishAsync(new MonitorChangedEventArgs(
        id,
        MonitorChangedEventArgsType.GenDayPower |
        MonitorChangedEventArgsType.GenMonthPower |
        MonitorChangedEventArgsType.GenYearPower |
        MonitorChangedEventArgsType.GenTotalPower |
        MonitorChangedEventArgsType.CostDayPower |
        MonitorChangedEventArgsType.CostMonthPower |
        MonitorChangedEventArgsType.CostYearPower |
        MonitorChangedEventArgsType.CostTotalPower
      ));
    }
  }

  internal async Task DeleteDeviceStatus(Guid id) {
    if (devicesStatus.TryRemove(id, out var status)) {
      var hasDeviceStatus = pointManager.CheckStationHasDeviceStatus(id);
      // The removal is announced as Offline for stations with a status point, or null for stations
      // without one.
      await deviceStatusChangedEventArgs.PublishAsync(new DeviceStatusChangedEventArgs<Guid>(id, null, BoolToDeviceStatus(hasDeviceStatus, false))).AsTask();
    }
  }

  private async ValueTask OnRtUpdating(RawDataPack rawData, CancellationToken token) {
    var _id = rawData.Id;
    var keys = rawData.Keys;

    using var _rawData = rawData.Clone();
    // The add delegate stores a copy, because the clone itself is disposed (emptied) on return.
    datas.AddOrUpdate(_id, k => _rawData.Clone(), (k, v) => {
      foreach (var _val in _rawData) {
        v.AddOrUpdate(_val.Key, _val.Value, (_, old) => {  
          (old as IDisposable)?.Dispose();
          return _val.Value;
        });
      }

      // The clone is emptied after its values are moved into the stored pack, so disposing the
      // clone on return no longer holds those entries.
      _rawData.Clear();
      return v;
    });

    if (keys.Contains(SpecialIds.equipmentStatus)) {
      var online = (rawData[SpecialIds.equipmentStatus] as RawPointData).CheckStatusPointIsOnline();
      var update = false;
      // Change detection follows whichever delegate ran last. With a stored false and an incoming
      // online true, update becomes true and one event is published.
      devicesStatus.AddOrUpdate(_id,
        _ => {
          update = true;
          return online;
        },
        (_, v) => {
          update = v != online;
          return online;
        });

      if (update) {
        var hasDeviceStatus = pointManager.CheckStationHasDeviceStatus(_id);
        await deviceStatusChangedEventArgs.PublishAsync(new DeviceStatusChangedEventArgs<Guid>(_id, null, BoolToDeviceStatus(hasDeviceStatus, online))).AsTask();
      }
    }

    //广播
    await rawDataChangedPublisher.PublishAsync(_id,
      new RawDataChangedEventArgs(false, keys, false));
  }

  private async ValueTask OnPollUpdating(RawDataPack rawData, CancellationToken token) {
    try {
      //NOTE: only equipmentStatus & timestamp
      if(rawData.Count == 2 && rawData.TryGetValue(SpecialIds.equipmentStatus, out _) && rawData.TryGetValue("MT_Timestamp", out _)) {
        return;
      }

      var _id = rawData.Id;

      //全局监测数据
      var globalMonitor = HandleGlobalMonitoring(rawData);

      //广播
      await monitorPublisher.PublishAsync(new MonitorChangedEventArgs(
        _id,
        MonitorChangedEventArgsType.GenDayPower |
        MonitorChangedEventArgsType.GenMonthPower |
        MonitorChangedEventArgsType.GenYearPower |
        MonitorChangedEventArgsType.GenTotalPower |
        MonitorChangedEventArgsType.CostDayPower |
        MonitorChangedEventArgsType.CostMonthPower |
        MonitorChangedEventArgsType.CostYearPower |
        MonitorChangedEventArgsType.CostTotalPower) {
        GenDay = globalMonitor.GenDay,
        GenMonth = globalMonitor.GenMonth,
        GenYear = globalMonitor.GenYear,
        GenTotal = globalMonitor.GenTotal,
        CostDay = globalMonitor.CostDay,
        CostMonth = globalMonitor.CostMonth,
        CostYear = globalMonitor.CostYear,
        CostTotal = globalMonitor.CostTotal,
      });

      await rawDataChangedPublisher.PublishAsync(_id,
        new RawDataChangedEventArgs(
          true,
          Array.Empty<string>(),
          false));
    }
    catch (Exception ex) {
      logger.LogError(ex, "OnPollUpdating failed!");
    }
  }

  private async ValueTask OnProductChanged(ProductChangedEventArgs product, CancellationToken token) {
    // The station manager is resolved from the container when the event arrives, not at
    // construction.
    var stations = await GlobalHelper.Default.ExtraObject.ContainerHost
        .Resolve<IStationManager>()
      .GetStations();

    foreach (var sid in stations.Where(i => i.Product == product.ProductId)
               .Select(i => i.Id)) {

      // This removes the data first. The DeleteStationRtData call below then raises its change
      // event only if the data was still there.
      if (datas.TryRemove(sid, out var data)) {
        data.Dispose();
      }

      await DeleteStationRtData(sid);
      await DeleteMonitors(sid);
      await DeleteDeviceStatus(sid);
      await stationProductChangedPublisher.PublishAsync(new StationProductChangedEventArgs { StationId = sid });
    }
  }

  /// <summary>
  /// The day, month and year totals add up the numbered copies of each key, while each lifetime
  /// total is read from a single key.
  /// </summary>
  private StationMonitorDTO HandleGlobalMonitoring(RawDataPack rawData) {
    var _id = rawData.Id;
    double? genDay = null, genMonth = null, genYear = null, genTotal = null;
    genDay = SumPowerValue(SpecialIds.DAY_POWER_GENERATION);
    genMonth = SumPowerValue(SpecialIds.MONTH_POWER_GENERATION);
    genYear = SumPowerValue(SpecialIds.YEAR_POWER_GENERATION);
    if (rawData.TryGetValue(SpecialIds.TOTAL_POWER_GENERATION, out var rp1)) {
      genTotal = (double?) ((RawPointData) rp1).GetData(out _);
    }

    double? costDay = null, costMonth = null, costYear = null, costTotal = null;
    costDay = SumPowerValue(SpecialIds.DAY_POWER_CONSUMPTION);
    costMonth = SumPowerValue(SpecialIds.MONTH_POWER_CONSUMPTION);
    costYear = SumPowerValue(SpecialIds.YEAR_POWER_CONSUMPTION);
    if (rawData.TryGetValue(SpecialIds.TOTAL_POWER_CONSUMPTION, out var rp2)) {
      costTotal = (double?) ((RawPointData) rp2).GetData(out _);
    }

    // On first insert, a sum with no keys stays null. On later updates, a missing sum is stored as
    // 0.
    return monitors.AddOrUpdate(_id,
      k => new StationMonitorDTO {
        GenDay = genDay,
        GenMonth = genMonth,
        GenYear = genYear,
        GenTotal = genTotal,
        CostDay = costDay,
        CostMonth = costMonth,
        CostYear = costYear,
        CostTotal = costTotal
      },
      (k, v) => {
        v.GenDay = genDay ?? 0;
        v.GenMonth = genMonth ?? 0;
        v.GenYear = genYear ?? 0;
        v.GenTotal = genTotal ?? 0;
        v.CostDay = costDay ?? 0;
        v.CostMonth = costMonth ?? 0;
        v.CostYear = costYear ?? 0;
        v.CostTotal = costTotal ?? 0;
        return v;
      });

    double? SumPowerValue(string key) {
      double? value = null;
      // This checks 20 keys: the base key, then the same key with suffixes 1 through 19. For
      // example, dayPowerGeneration = 5 and dayPowerGeneration2 = 3 give 8.
      for (var i = 0; i <= 19; i++) {
        var _key = i == 0 ? key : $"{key}{i}";
        if (rawData.TryGetValue(_key, out var rp)) {
          var v = (double?) ((RawPointData) rp).GetData(out _);
          if (v.HasValue) {
            if (value.HasValue) {
              value += v.Value;
            } else {
              value = v.Value;
            }
          }
        }
      }

      return value;
    }
  }

  public void Dispose() { 
    // Disposing ends all three subscriptions. Stored packs are not disposed here.
    rawDataSubscriber.Dispose();
    pollDataSubscriber.Dispose();
    productChangedSubscriber.Dispose();
  }

  private DeviceStatus? BoolToDeviceStatus(bool hasDeviceStatus, bool value) {
    if (hasDeviceStatus) {
      return value ? DeviceStatus.Online : DeviceStatus.Offline;
    } else {
      return null;
    }
  }
}
