/*
 * A WPF view model that shows one station's battery setting points as a four-column grid of cells,
 * and reads, checks, writes, exports and imports their values over the station's communication
 * pool. Loaded fills pointDict (keyed by PointId) and cellDict (keyed by "lb_", "current_",
 * "unit_" or "info_" plus the PointId); every later operation indexes both dictionaries by those
 * keys, so Loaded must run first. Read and Write run inside a progress dialog, suspend the
 * station's pool before device access and resume it in a finally block. Write and Import share one
 * sequence: VerifyCore, WriteCore, CleanValues, then ReadCore, so the grid ends up showing what
 * the device returns after the write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.ComponentModel;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm.Models;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.ViewModels.Extension;
using Microsoft.Extensions.Logging;

namespace ValmeTor.ViewModels;

using static Extension.PointsViewModelExtensions;

/// <summary>
/// Primary constructor. Each dependency except group is null-checked in the field initializers
/// below, so a null argument throws ArgumentNullException during construction.
/// </summary>
internal class BatterySettingContent0ViewModel(
  SimpleWindow ownerWin,
  Station station,
  RealTimeDataCenter realTimeDataCenter,
  PointManager pointManager,
  IStationManager stationManager,
  ILogger<BatterySettingContent0ViewModel> logger,
  string? group = null)
  : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
{
  private readonly SimpleWindow ownerWin = ownerWin
                                          ?? throw new ArgumentNullException(nameof(ownerWin));

  private readonly Station station = station
                                    ?? throw new ArgumentNullException(nameof(station));

  private readonly RealTimeDataCenter realTimeDataCenter = realTimeDataCenter
                                                         ?? throw new ArgumentNullException(nameof(realTimeDataCenter));

  private readonly PointManager pointManager = pointManager
                                              ?? throw new ArgumentNullException(nameof(pointManager));

  private readonly IStationManager stationManager = stationManager
                                                   ?? throw new ArgumentNullException(nameof(stationManager));

  private readonly ILogger logger = logger
                                  ?? throw new ArgumentNullException(nameof(logger));

  /// <summary>
  /// When non-null, LoadPoints keeps only the points of the bs collection whose GroupName equals
  /// this value exactly (string.Equals is ordinal and case-sensitive). When null, no group filter
  /// is applied.
  /// </summary>
  private readonly string? group = group;

  /// <summary>
  /// Re-entrancy flag for Update. It is true only while a single synchronous Update call is
  /// running.
  /// </summary>
  private bool loading;
  private string title = string.Empty;
  private List<PointCell>? pointCells;
  /// <summary>
  /// Holds four cells per shown point under "lb_", "current_", "unit_" and "info_" prefixes. The
  /// "current_" cell carries the value that is read, verified and written, and the "info_" cell
  /// receives range-check messages. Entries are only added, in LoadPoints; elsewhere CleanValues
  /// resets values.
  /// </summary>
  private Dictionary<string, PointCell> cellDict = [];
  /// <summary>
  /// Replaced wholesale by LoadPoints. It starts empty, so a Read before Loaded fails the
  /// required-key check with a VerifyException.
  /// </summary>
  private Dictionary<string, CollectionPoint2> pointDict = [];

  public string Title
  {
    get => title;
    set => SetProperty(ref title, value);
  }

  public List<PointCell>? PointCells
  {
    get => pointCells;
    set => SetProperty(ref pointCells, value);
  }

  /// <summary>
  /// Each read of a command property creates a new AsyncAnotherCommandImplementation around the
  /// handler. The handlers keep their state in this instance, not in the command.
  /// </summary>
  public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(OnLoaded);

  public ICommand ReadCommand => new AsyncAnotherCommandImplementation(Read);

  public ICommand WriteCommand => new AsyncAnotherCommandImplementation(Write);

  /// <summary>
  /// The load-time read passes true, so a successful read shows no message box; failures are still
  /// reported through the dialog.
  /// </summary>
  private Task OnLoaded(object? obj) => Read(true);

  /// <summary>
  /// A nested call made while LoadPoints is running returns at once. The finally block clears the
  /// flag even when LoadPoints throws, so later calls are not blocked.
  /// </summary>
  private void Update(object? obj)
  {
    if (loading)
      return;

    try
    {
      loading = true;
      Title = station.Name;
      LoadPoints();
    }
    finally
    {
      loading = false;
    }
  }

  /// <summary>
  /// The read command passes false, so a successful read ends with a success message box.
  /// </summary>
  private Task Read(object? obj) => Read(false);

  /// <summary>
  /// Runs the read inside a progress dialog. The second delegate throws when the station does not
  /// allow communication. Exceptions are turned into a friendly message with the "read failed" text
  /// and logged through the error callback.
  /// </summary>
  private async Task Read(bool onLoaded)
  {
    var id = station.Id;
    await Application.Current.ShowProgressDialogTask(
      async ph =>
      {
        // When the point manager has no points for the station, only a warning is logged and the
        // callback returns without touching the device.
        if (!pointManager.TryGetPoints2(id, out _, out _, out _, out _, out _))
        {
          logger.LogWarning("Station<{station}> do not has points.", station.Name);
          return;
        }

        // All fourteen point ids must be present. VerifyCore indexes every one of them, and
        // ReadCore indexes VLEVEL and VTYPE directly, so this check turns a missing point into a
        // readable VerifyException instead of a KeyNotFoundException part way through.
        if (!pointDict.TryGetValue("VLEVEL", out _) || !pointDict.TryGetValue("VTYPE", out _)
                                                    || !pointDict.TryGetValue("OVD", out _)
                                                    || !pointDict.TryGetValue("CLV", out _)
                                                    || !pointDict.TryGetValue("OVR", out _)
                                                    || !pointDict.TryGetValue("ECV", out _)
                                                    || !pointDict.TryGetValue("BCV", out _)
                                                    || !pointDict.TryGetValue("FCV", out _)
                                                    || !pointDict.TryGetValue("BVR", out _)
                                                    || !pointDict.TryGetValue("LVR", out _)
                                                    || !pointDict.TryGetValue("UVR", out _)
                                                    || !pointDict.TryGetValue("UVW", out _)
                                                    || !pointDict.TryGetValue("LVD", out _)
                                                    || !pointDict.TryGetValue("DLV", out _))
        {
          throw new VerifyException(Resources.Language.Resources.Err_Battery_Missing_Points);
        }

        try
        {
          // Values are cleared before the pool is suspended; ReadCore then refills the current_
          // cells.
          cellDict.CleanValues();
          // The pool is suspended for the manual reads. ResumePool is in the finally block, so
          // polling restarts even when SuspendPool or ReadCore throws.
          await stationManager.SuspendPool(station.CommConfig!.Value, false);
          await ReadCore();
        }
        finally
        {
          stationManager.ResumePool(station.CommConfig!.Value);
        }
      },
      () =>
      {
        // Communication is allowed: the delegate reports success with a completed true task.
        if (!station.AllowComm)
        {
          throw new Exception(@"Communication is not allowed at the station.");
        }

        return Task.FromResult(true);
      },
      null,
      null,
      ex => ex.GetFriendlyError(Resources.Language.Resources.Text_Read_Failed),
      (ex, err) => logger.LogError(ex, err),
      success: () =>
      {
        // The success box is suppressed only for the automatic load-time read.
        if (!onLoaded)
          Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Text_Read_Success);
      });
  }

  /// <summary>
  /// Same dialog pattern as Read. Verification runs after the pool is suspended and before anything
  /// is sent; a failed check throws, so nothing is written. After a successful write the cells are
  /// cleared and read back from the device.
  /// </summary>
  private async Task Write(object? obj)
  {
    var id = station.Id;
    await Application.Current.ShowProgressDialogTask(
      async ph =>
      {
        try
        {
          await stationManager.SuspendPool(station.CommConfig!.Value, false);
          // VerifyCore returns false when any per-point range check failed. Those messages already
          // sit in the info_ cells; this throw only stops the write.
          if (!await VerifyCore())
          {
            throw new VerifyException(Resources.Language.Resources.Error_Settings_Verify);
          }

          await WriteCore();
          cellDict.CleanValues();
          await ReadCore();
        }
        finally
        {
          stationManager.ResumePool(station.CommConfig!.Value);
        }
      }
      , () =>
      {
        if (!station.AllowComm)
        {
          throw new Exception(@"Communication is not allowed at the station.");
        }

        return Task.FromResult(true);
      },
      null,
      null,
      ex => ex.GetFriendlyError(Resources.Language.Resources.Text_Send_Failed),
      (ex, err) => logger.LogError(ex, err),
      success: () => Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Text_Send_Success))!;
  }

  /// <summary>
  /// Builds the grid synchronously and completes at once. Reading the device happens separately,
  /// through LoadedCommand.
  /// </summary>
  internal override Task Loaded()
  {
    Update(null);
    return Task.CompletedTask;
  }

  /// <summary>
  /// Explicit interface implementation that forwards to the override above.
  /// </summary>
  Task ISettingContentViewModel.Loaded() => Loaded();

  /// <summary>
  /// Builds pointDict and the grid cells from the station's point collections. Each point accepted
  /// by IsInNonLithiumBatteryPoints gets one row holding a label, current value, unit and info
  /// cell. Points that are rejected keep no row but stay in pointDict.
  /// </summary>
  private void LoadPoints()
  {
    var id = station.Id;
    if (!pointManager.TryGetPoints2(id, out var gcs, out _, out _, out _, out var bs))
    {
      logger.LogWarning("Station<{station}> do not has points.", station.Name);
      return;
    }

    // pointDict combines the group-filtered bs points with the single gcs point whose id is
    // "crtrattedbatvolt"; that point is not group-filtered. ToDictionary throws ArgumentException
    // if two points share a PointId, and Cast throws InvalidCastException for an element that is
    // not a CollectionPoint2.
    this.pointDict = bs.Cast<CollectionPoint2>()
                       .Where(i => @group == null || (@group != null && i.GroupName.Equals(@group)))
                       .Concat(gcs.Where(i => i.PointId == "crtrattedbatvolt")
                                  .Cast<CollectionPoint2>())
                       .ToDictionary(i => i.PointId, i => i);

    // Row counter. It advances only for accepted points, so rows stay contiguous: the third
    // accepted point gets Row 2 however many points were skipped before it.
    var r = 0;
    foreach (var point in pointDict.Values)
    {
      if (!Extension.PointsViewModelExtensions.IsInNonLithiumBatteryPoints(point.PointId))
        continue;

      // Label cell in column 0, with Type -1. It carries the point's remark and follows the
      // point's display setting.
      cellDict.Add($"lb_{point.PointId}",
        new(point.PointId, point.Name)
        {
          Type = -1,
          Row = r,
          Column = 0,
          Value = point.Name,
          Visibility = point.PlatformDisplayConfig,
          Remark = point.Remark
        });

      // Option list for points that have display values, or null when there are none. It becomes
      // the cell's ValueDescriptions, compared by Id.
      var vd = point.GetDisplayValueViewModel();
      cellDict.Add($"current_{point.PointId}",
        new(point.PointId, point.Name)
        {
          Type = point.PointId switch
          {
            "VLEVEL" => GroupTablePointViewModel.ConvertToType(point) + 1,
            "VTYPE" => GroupTablePointViewModel.ConvertToType(point) + 1,
            _ => GroupTablePointViewModel.ConvertToType(point) + (!point.PlatformEditConfig ? 1 : 0)
          },
          Row = r,
          Column = 1,
          Value = point.GetDisplayValueViewModel() == null && GroupTablePointViewModel.ConvertToType(point) + (!point.PlatformEditConfig ? 1 : 0) is >= 100 and < 200 ? "False" : "",
          ValueDescriptions = vd == null
                                ? null
                                : new(vd.ToList(), new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id)),
          Visibility = point.PlatformDisplayConfig
        });

      // Unit cell in column 2. A null Unit becomes an empty string.
      cellDict.Add($"unit_{point.PointId}", new(point.PointId, point.Name)
      {
        Row = r,
        Column = 2,
        Value = point.Unit ?? string.Empty,
        Visibility = point.PlatformDisplayConfig
      });

      // Info cell in column 3 with Type -6. It starts empty and later receives VerifyUpLo3 error
      // messages for this point.
      cellDict.Add($"info_{point.PointId}", new(point.PointId, point.Name)
      {
        Type = -6,
        Row = r,
        Column = 3,
        Value = string.Empty,
        Visibility = point.PlatformDisplayConfig
      });
      ++r;
    }

    // Publishes the cells through SetProperty so the grid binding is notified.
    PointCells = cellDict.Values.ToList();
  }

  /// <summary>
  /// Checks the current_ cell values in three stages, each throwing VerifyException on the first
  /// failure: non-empty, numeric, then ordering between related points. After that, per-point range
  /// checks run; they do not throw but report through info_ cells and the boolean result. Write and
  /// Import call this before WriteCore, which relies on the values parsing.
  /// </summary>
  private async Task<bool> VerifyCore()
  {
    if (pointDict is null)
      throw new VerifyException(Resources.Language.Resources.Err_Read_First);

    var cpLevel = pointDict["VLEVEL"];
    var ovd = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_OVD")?.ToString();
    var clv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_CLV")?.ToString();
    var ovr = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_OVR")?.ToString();
    var ecv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_ECV")?.ToString();
    var bcv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_BCV")?.ToString();
    var fcv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_FCV")?.ToString();
    var bvr = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_BVR")?.ToString();
    var lvr = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_LVR")?.ToString();
    var uvr = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_UVR")?.ToString();
    var uvw = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_UVW")?.ToString();
    var lvd = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_LVD")?.ToString();
    var dlv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_DLV")?.ToString();

    var level = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_VLEVEL")?.ToString();
    if (!string.IsNullOrEmpty(level))
    {
      // VLEVEL and VTYPE are optional here. A non-empty value only has to parse as a double in the
      // current culture; the result is discarded, and a bad value throws FormatException rather
      // than VerifyException.
      _ = double.Parse(level);
    }

    var type = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_VTYPE")?.ToString();
    if (!string.IsNullOrEmpty(type))
    {
      _ = double.Parse(type);
    }

    // All twelve emptiness checks run before any number check. An empty field is therefore
    // reported with the "cannot be empty" template and the point's name, not as a non-number.
    ThrowHelper.CheckNullOrEmpty(ovd, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!.FormatTo(pointDict["OVD"].Name));
    ThrowHelper.CheckNullOrEmpty(clv, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!.FormatTo(pointDict["CLV"].Name));
    ThrowHelper.CheckNullOrEmpty(ovr, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!.FormatTo(pointDict["OVR"].Name));
    ThrowHelper.CheckNullOrEmpty(ecv, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!.FormatTo(pointDict["ECV"].Name));
    ThrowHelper.CheckNullOrEmpty(bcv, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!.FormatTo(pointDict["BCV"].Name));
    ThrowHelper.CheckNullOrEmpty(fcv, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!.FormatTo(pointDict["FCV"].Name));
    ThrowHelper.CheckNullOrEmpty(bvr, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!.FormatTo(pointDict["BVR"].Name));
    ThrowHelper.CheckNullOrEmpty(lvr, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!.FormatTo(pointDict["LVR"].Name));
    ThrowHelper.CheckNullOrEmpty(uvr, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!.FormatTo(pointDict["UVR"].Name));
    ThrowHelper.CheckNullOrEmpty(uvw, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!.FormatTo(pointDict["UVW"].Name));
    ThrowHelper.CheckNullOrEmpty(lvd, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!.FormatTo(pointDict["LVD"].Name));
    ThrowHelper.CheckNullOrEmpty(dlv, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!.FormatTo(pointDict["DLV"].Name));
    // CheckNumber returns the parsed value. These numbers feed the ordering rules below.
    var vovd = ThrowHelper.CheckNumber(ovd, Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!.FormatTo(pointDict["OVD"].Name));
    var vclv = ThrowHelper.CheckNumber(clv, Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!.FormatTo(pointDict["CLV"].Name));
    var vovr = ThrowHelper.CheckNumber(ovr, Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!.FormatTo(pointDict["OVR"].Name));
    var vecv = ThrowHelper.CheckNumber(ecv, Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!.FormatTo(pointDict["ECV"].Name));
    var vbcv = ThrowHelper.CheckNumber(bcv, Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!.FormatTo(pointDict["BCV"].Name));
    var vfcv = ThrowHelper.CheckNumber(fcv, Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!.FormatTo(pointDict["FCV"].Name));
    var vbvr = ThrowHelper.CheckNumber(bvr, Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!.FormatTo(pointDict["BVR"].Name));
    var vlvr = ThrowHelper.CheckNumber(lvr, Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!.FormatTo(pointDict["LVR"].Name));
    var vuvr = ThrowHelper.CheckNumber(uvr, Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!.FormatTo(pointDict["UVR"].Name));
    var vuvw = ThrowHelper.CheckNumber(uvw, Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!.FormatTo(pointDict["UVW"].Name));
    var vlvd = ThrowHelper.CheckNumber(lvd, Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!.FormatTo(pointDict["LVD"].Name));
    var vdlv = ThrowHelper.CheckNumber(dlv, Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!.FormatTo(pointDict["DLV"].Name));

    // Required chain: OVD > CLV >= ECV >= BCV >= FCV > BVR. Example: 60, 58, 58, 56, 54, 50
    // passes; raising CLV to 61 breaks the first comparison. The message lists the chain with
    // localized names.
    if (!(vovd > vclv && vclv >= vecv && vecv >= vbcv && vbcv >= vfcv && vfcv > vbvr))
    {
      throw new VerifyException(
        $"{Resources.Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Charging_Limit")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Equilibrium_Voltage")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Voltage")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Floating_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}");
    }

    // OVR must be strictly below OVD. It is not tied to the other values.
    if (!(vovd > vovr))
    {
      throw new VerifyException(
        $"{Resources.Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Recover_Voltage")}");
    }

    // Lower chain: LVR > LVD >= DLV.
    if (!(vlvr > vlvd && vlvd >= vdlv))
    {
      throw new VerifyException(
        $"{Resources.Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnection")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");
    }

    // Second lower chain sharing DLV: UVR > UVW >= DLV.
    if (!(vuvr > vuvw && vuvw >= vdlv))
    {
      throw new VerifyException(
        $"{Resources.Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm_Recovery")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");
    }

    // Links the upper chain to the lower one. With the earlier checks this gives OVD > CLV >= ECV
    // >= BCV >= FCV > BVR > LVR > LVD >= DLV.
    if (!(vbvr > vlvr))
    {
      throw new VerifyException(
        $"{Resources.Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}");
    }

    // Every range check runs even after one fails, so each out-of-range field gets its message in
    // one pass. |= keeps any failure.
    var hasError = false;
    hasError |= await VerifyUpLo3(ovd, station.Id, realTimeDataCenter, pointManager, stationManager,
      "OVD", pointDict, cellDict);
    hasError |= await VerifyUpLo3(ovd, station.Id, realTimeDataCenter, pointManager, stationManager,
      "OVD", pointDict, cellDict);
    hasError |= await VerifyUpLo3(clv, station.Id, realTimeDataCenter, pointManager, stationManager,
      "CLV", pointDict, cellDict);
    hasError |= await VerifyUpLo3(ovr, station.Id, realTimeDataCenter, pointManager, stationManager,
      "OVR", pointDict, cellDict);
    hasError |= await VerifyUpLo3(ecv, station.Id, realTimeDataCenter, pointManager, stationManager,
      "ECV", pointDict, cellDict);
    hasError |= await VerifyUpLo3(bcv, station.Id, realTimeDataCenter, pointManager, stationManager,
      "BCV", pointDict, cellDict);
    hasError |= await VerifyUpLo3(fcv, station.Id, realTimeDataCenter, pointManager, stationManager,
      "FCV", pointDict, cellDict);
    hasError |= await VerifyUpLo3(bvr, station.Id, realTimeDataCenter, pointManager, stationManager,
      "BVR", pointDict, cellDict);
    hasError |= await VerifyUpLo3(lvr, station.Id, realTimeDataCenter, pointManager, stationManager,
      "LVR", pointDict, cellDict);
    hasError |= await VerifyUpLo3(uvr, station.Id, realTimeDataCenter, pointManager, stationManager,
      "UVR", pointDict, cellDict);
    hasError |= await VerifyUpLo3(uvw, station.Id, realTimeDataCenter, pointManager, stationManager,
      "UVW", pointDict, cellDict);
    hasError |= await VerifyUpLo3(lvd, station.Id, realTimeDataCenter, pointManager, stationManager,
      "LVD", pointDict, cellDict);
    hasError |= await VerifyUpLo3(dlv, station.Id, realTimeDataCenter, pointManager, stationManager,
      "DLV", pointDict, cellDict);

    return !hasError;
  }

  /// <summary>
  /// Wraps VerifyHelper.VerifyUpLo3 so a VerifyException becomes a true result, with the message
  /// stored in the point's info_ cell when that cell exists. Without the cell the message is
  /// dropped but true is still returned. Any other exception propagates to the caller.
  /// </summary>
  internal static async Task<bool> VerifyUpLo3(string value, Guid id,
                                                    RealTimeDataCenter realTimeDataCenter,
                                                    PointManager pointManager,
                                                    IStationManager stationManager,
                                                    string pointId,
                                                    Dictionary<string, CollectionPoint2> pointDict,
                                                    Dictionary<string, PointCell> cellDict)
  {
    var hasError = false;
    try
    {
      await VerifyHelper.VerifyUpLo3(value, id, realTimeDataCenter, pointManager, stationManager,
        pointId, pointDict);
    }
    catch (VerifyException ex)
    {
      hasError = true;
      if (cellDict.TryGetValue($"info_{pointId}", out var cell))
        cell.Value = ex.Message;
    }

    return hasError;
  }

  /// <summary>
  /// Reads the device into the current_ cells, one awaited read per point. The ModelLimitations
  /// value is read first and passed to every ReadCore2 call. VLEVEL and VTYPE are read before the
  /// others and must have current_ cells, meaning LoadPoints accepted them; otherwise the indexer
  /// throws KeyNotFoundException.
  /// </summary>
  private async Task ReadCore()
  {
    var id = station.Id;
    // A view over pointDict's values, so it reflects whatever LoadPoints last stored.
    var pointList = this.pointDict.Values;
    var productValue = await StationManagerExtensions.ReadOne(id,
      i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
    var cpLevel = this.pointDict["VLEVEL"];
    var dataLevel = await stationManager.Read(id, cpLevel);
    var cellLevel = cellDict["current_VLEVEL"];
    PointsViewModelExtensions.ReadCore2(dataLevel, cpLevel, cellLevel, productValue);

    var cpType = this.pointDict["VTYPE"];
    var dataType = await stationManager.Read(id, cpType);
    var cellType = cellDict["current_VTYPE"];
    PointsViewModelExtensions.ReadCore2(dataType, cpType, cellType, productValue);

    // Same filters as LoadPoints, plus skipping the two points already read, so only points that
    // own a current_ cell are read.
    foreach (var point in pointList)
    {
      if (point.PointId == "VLEVEL" || point.PointId == "VTYPE")
        continue;

      if (!Extension.PointsViewModelExtensions.IsInNonLithiumBatteryPoints(point.PointId))
        continue;

      if (!cellDict.TryGetValue($"current_{point.PointId}", out var cell))
        continue;

      var data = await stationManager.Read(id, point);
      PointsViewModelExtensions.ReadCore2(data, point, cell, productValue);
    }
  }

  /// <summary>
  /// Converts the twelve voltage cells (not VLEVEL or VTYPE) into raw register data with each
  /// point's ControlFormula and optional bit array. It writes them in one WriteSome call, then
  /// reads back the linked readback points.
  /// </summary>
  private async Task WriteCore()
  {
    var id = station.Id;

    var l = new List<(CollectionPoint cp, RawPointData data)>();

    {
      var cp = this.pointDict["OVD"];
      var value = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_OVD")?.ToString();
      // double.Parse assumes VerifyCore has already accepted the value as non-empty and numeric;
      // called without it, an empty cell would throw here.
      var data = RawPointData.From(cp.DataType, cp.ControlFormula, double.Parse(value!),
        cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem());

      // A point whose value cannot be converted is only logged and left out of the write; the rest
      // are still sent.
      if (data == null)
      {
        this.logger.LogWarning("can not get value to bytes");
      }
      else
      {
        l.Add((cp, data));
      }
    }

    {
      var cp = this.pointDict["CLV"];
      var value = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_CLV")?.ToString();
      var data = RawPointData.From(cp.DataType, cp.ControlFormula, double.Parse(value!),
        cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem());

      if (data == null)
      {
        this.logger.LogWarning("can not get value to bytes");
      }
      else
      {
        l.Add((cp, data));
      }
    }

    {
      var cp = this.pointDict["OVR"];
      var value = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_OVR")?.ToString();
      var data = RawPointData.From(cp.DataType, cp.ControlFormula, double.Parse(value!),
        cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem());

      if (data == null)
      {
        this.logger.LogWarning("can not get value to bytes");
      }
      else
      {
        l.Add((cp, data));
      }
    }

    {
      var cp = this.pointDict["ECV"];
      var value = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_ECV")?.ToString();
      var data = RawPointData.From(cp.DataType, cp.ControlFormula, double.Parse(value!),
        cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem());

      if (data == null)
      {
        this.logger.LogWarning("can not get value to bytes");
      }
      else
      {
        l.Add((cp, data));
      }
    }
    {
      var cp = this.pointDict["BCV"];
      var value = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_BCV")?.ToString();
      var data = RawPointData.From(cp.DataType, cp.ControlFormula, double.Parse(value!),
        cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem());

      if (data == null)
      {
        this.logger.LogWarning("can not get value to bytes");
      }
      else
      {
        l.Add((cp, data));
      }
    }
    {
      var cp = this.pointDict["FCV"];
      var value = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_FCV")?.ToString();
      var data = RawPointData.From(cp.DataType, cp.ControlFormula, double.Parse(value!),
        cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem());

      if (data == null)
      {
        this.logger.LogWarning("can not get value to bytes");
      }
      else
      {
        l.Add((cp, data));
      }
    }

    {
      var cp = this.pointDict["BVR"];
      var value = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_BVR")?.ToString();
      var data = RawPointData.From(cp.DataType, cp.ControlFormula, double.Parse(value!),
        cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem());

      if (data == null)
      {
        this.logger.LogWarning("can not get value to bytes");
      }
      else
      {
        l.Add((cp, data));
      }
    }
    {
      var cp = this.pointDict["LVR"];
      var value = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_LVR")?.ToString();
      var data = RawPointData.From(cp.DataType, cp.ControlFormula, double.Parse(value!),
        cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem());

      if (data == null)
      {
        this.logger.LogWarning("can not get value to bytes");
      }
      else
      {
        l.Add((cp, data));
      }
    }

    {
      var cp = this.pointDict["UVR"];
      var value = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_UVR")?.ToString();
      var data = RawPointData.From(cp.DataType, cp.ControlFormula, double.Parse(value!),
        cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem());

      if (data == null)
      {
        this.logger.LogWarning("can not get value to bytes");
      }
      else
      {
        l.Add((cp, data));
      }
    }

    {
      var cp = this.pointDict["UVW"];
      var value = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_UVW")?.ToString();
      var data = RawPointData.From(cp.DataType, cp.ControlFormula, double.Parse(value!),
        cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem());

      if (data == null)
      {
        this.logger.LogWarning("can not get value to bytes");
      }
      else
      {
        l.Add((cp, data));
      }
    }

    {
      var cp = this.pointDict["LVD"];
      var value = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_LVD")?.ToString();
      var data = RawPointData.From(cp.DataType, cp.ControlFormula, double.Parse(value!),
        cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem());

      if (data == null)
      {
        this.logger.LogWarning("can not get value to bytes");
      }
      else
      {
        l.Add((cp, data));
      }
    }
    {
      var cp = this.pointDict["DLV"];
      var value = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_DLV")?.ToString();
      var data = RawPointData.From(cp.DataType, cp.ControlFormula, double.Parse(value!),
        cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem());

      if (data == null)
      {
        this.logger.LogWarning("can not get value to bytes");
      }
      else
      {
        l.Add((cp, data));
      }
    }


    // Sorted by address so the write starts at the lowest one. Example: addresses 105, 100 and 101
    // give a start address of 100. The register type of that first point is used for the whole
    // call. If every conversion returned null the list is empty, and First throws
    // InvalidOperationException.
    var dataList = l
                   .OrderBy(i => i.cp.Address);
    await stationManager.WriteSome(id, dataList.First().cp.RegisterType, dataList.First().cp.Address,
      dataList);

    // Readback
    if (pointManager.TryGetPoints2(id, out var rgcs,
          out var rpcs, out var racs, out var rgps, out var boxes))
    {
      // The readback lookup uses every point collection of the station, not only pointDict.
      var all = rgcs.ConcatAllPoints(rpcs, racs, rgps, boxes);
      // Each written point came from pointDict, which holds CollectionPoint2 values, so the cast
      // holds. Every entry in its ReadbackPoint list is read back in turn.
      foreach (var readbackCp in dataList.SelectMany(i => ((CollectionPoint2)i.cp).ReadbackPoint))
      {
        await stationManager.ReadbackPoint(id, readbackCp, all);
      }
    }
  }

  /// <summary>
  /// Produces one (PointId, Name, display text, Unit) tuple per point, read fresh from the device
  /// rather than from the cells. The order matches ReadCore: VLEVEL, VTYPE, then the accepted
  /// points in pointDict order. The cells only supply formatting context to ReadCore2ToString.
  /// </summary>
  public async Task<List<(string, string, string, string)>> Export()
  {
    var id = station.Id;
    var l =
      new List<(string, string, string, string)>();
    var pointList = this.pointDict.Values;
    var productValue = await StationManagerExtensions.ReadOne(id,
      i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
    var cpLevel = this.pointDict["VLEVEL"];
    var dataLevel = await stationManager.Read(id, cpLevel);
    var cellLevel = cellDict["current_VLEVEL"];
    l.Add((cpLevel.PointId, cpLevel.Name,
      PointsViewModelExtensions.ReadCore2ToString(dataLevel, cpLevel, cellLevel, productValue), cpLevel.Unit));

    var cpType = this.pointDict["VTYPE"];
    var dataType = await stationManager.Read(id, cpType);
    var cellType = cellDict["current_VTYPE"];
    l.Add((cpType.PointId, cpType.Name,
      PointsViewModelExtensions.ReadCore2ToString(dataType, cpType, cellType, productValue), cpType.Unit));

    foreach (var point in pointList)
    {
      if (point.PointId == "VLEVEL" || point.PointId == "VTYPE")
        continue;

      if (!Extension.PointsViewModelExtensions.IsInNonLithiumBatteryPoints(point.PointId))
        continue;

      if (!cellDict.TryGetValue($"current_{point.PointId}", out var cell))
        continue;

      var data = await stationManager.Read(id, point);
      l.Add((point.PointId, point.Name,
        PointsViewModelExtensions.ReadCore2ToString(data, point, cell, productValue), point.Unit));
    }

    return l;
  }

  /// <summary>
  /// Takes text values keyed by PointId, as Export produces them, and loads them into the current_
  /// cells. It then verifies, writes and reads back, as Write does. A key missing from values
  /// throws KeyNotFoundException. Each per-point range check throws at the first bad value, before
  /// VerifyCore runs.
  /// </summary>
  public async Task Import(string language, IDictionary<string, string> values)
  {
    if (!pointManager.TryGetPoints2(station.Id, out _, out _, out _, out _, out _))
    {
      logger.LogWarning("Station<{station}> do not has points.", station.Name);
      return;
    }

    var productValue = await StationManagerExtensions.ReadOne(station.Id,
                                  i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

    string value;
    {
      var cp = this.pointDict["VLEVEL"];
      value = values["VLEVEL"]!;
      // Strips the unit and anything after it. Example: Unit "V" and text "56.4V" give "56.4";
      // without the unit present, the whole text is kept.
      if(!string.IsNullOrEmpty(cp.Unit))
        value = value[..(value.IndexOf(cp.Unit!) < 0 ? value.Length : value.IndexOf(cp.Unit!))];
      // Maps a localized option description back to its stored value for the given language,
      // before range checking.
      value = CollectionPointExtension.GetValueByDescription(cp, value, language);
      await VerifyHelper.VerifyUpLo3(value, station.Id, realTimeDataCenter, pointManager, stationManager, cp);
      var data = RawPointData.FromString(cp.DataType, value, cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem(), cp.ControlFormula, cp.PollFormula);
      var cell = cellDict["current_VLEVEL"];
      PointsViewModelExtensions.ReadCore2(data, cp, cell, productValue);
    }

    {
      var cp = this.pointDict["VTYPE"];
      value = values["VTYPE"]!;
      if(!string.IsNullOrEmpty(cp.Unit))
        value = value[..(value.IndexOf(cp.Unit!) < 0 ? value.Length : value.IndexOf(cp.Unit!))];
      value = CollectionPointExtension.GetValueByDescription(cp, value, language);
      await VerifyHelper.VerifyUpLo3(value, station.Id, realTimeDataCenter, pointManager, stationManager, cp);
      var data = RawPointData.FromString(cp.DataType, value, cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem(), cp.ControlFormula, cp.PollFormula);
      var cell = cellDict["current_VTYPE"];
      PointsViewModelExtensions.ReadCore2(data, cp, cell, productValue);
    }

    // Uses the same filters as ReadCore, so exactly the points with current_ cells are imported.
    foreach (var cp in this.pointDict.Values)
    {
      if (cp.PointId == "VLEVEL" || cp.PointId == "VTYPE")
        continue;

      if (!Extension.PointsViewModelExtensions.IsInNonLithiumBatteryPoints(cp.PointId))
        continue;

      if (!cellDict.TryGetValue($"current_{cp.PointId}", out var cell))
        continue;
      
      value = values[cp.PointId]!;
      if(!string.IsNullOrEmpty(cp.Unit))
        value = value[..(value.IndexOf(cp.Unit!) < 0 ? value.Length : value.IndexOf(cp.Unit!))];
      value = CollectionPointExtension.GetValueByDescription(cp, value, language);
      await VerifyHelper.VerifyUpLo3(value, station.Id, realTimeDataCenter, pointManager, stationManager, cp);
      var data = RawPointData.FromString(cp.DataType, value, cp.BitArray is null ? null : new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem(), cp.ControlFormula, cp.PollFormula);
      PointsViewModelExtensions.ReadCore2(data, cp, cell, productValue);
    }

    // VerifyCore now checks the imported cell values. If any range check fails, nothing is written
    // and the info_ cells hold the messages.
    if (!await VerifyCore())
    {
      throw new VerifyException(Resources.Language.Resources.Error_Settings_Verify);
    }

    await WriteCore();
    cellDict.CleanValues();
    await ReadCore();
  }
  
  /// <summary>
  /// Turns a voltage-level number into its localized display text using the level point's display
  /// values.
  /// </summary>
  internal static class PointMapper
  {
    /// <summary>
    /// A null point gives an empty string, and a level with no display entry throws
    /// VerifyException. "zh-Hans" picks the second tuple element and any other locale the third. A
    /// null text falls back to the number itself, so level 48 with no text for the locale gives
    /// "48".
    /// </summary>
    public static string LevelToDisplay(double? voltageLevel, CollectionPoint2? cpLevel, string locale)
    {
      if (cpLevel == null)
        return string.Empty;

      var valueQ = cpLevel.GetDisplayValue(voltageLevel);
      if (valueQ == null)
        throw new VerifyException(Resources.Language.Resources.Err_Voltage_Level_Invalid);
      var (_, valueZh, valueEn) = valueQ.Value;

      var value = locale switch
      {
        "zh-Hans" => valueZh,
        "en" => valueEn,
        _ => valueEn
      };
      return value ?? $"{voltageLevel}";
    }
  }
}
