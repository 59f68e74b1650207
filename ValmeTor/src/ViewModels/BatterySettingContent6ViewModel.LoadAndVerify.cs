/*
 * Battery charging settings for one station: loading its setting points into an editable grid, and
 * checking and sending the edited values. LoadPoints fills pointDict from the point manager and
 * builds the grid cells in cellDict, keyed by a column prefix plus the point id; both verifiers
 * read user input back through the "current_" keys. Reset runs inside a progress dialog. Its guard
 * needs pointDict, so LoadPoints must have succeeded first; it then checks the voltage-level and
 * battery-type pair. Its work pauses the station's comm pool, verifies, writes, and reads back,
 * and always resumes the pool.
 */
#pragma warning disable CA1416 // 验证平台兼容性

using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.ComponentModel;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Mvvm.Models;
using CoreLib.Wpf.Mvvm.ViewModels;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using ValmeTor.ViewModels.Extension;
using Microsoft.Extensions.Logging;
using Language = ValmeTor.Resources.Language;
using System.Windows;
using static ValmeTor.ViewModels.Extension.PointsViewModelExtensions;

namespace ValmeTor.ViewModels;

/// <summary>
/// 电池充电设置视图模型-内容
/// </summary>
internal partial class BatterySettingContent6ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
{
    #region Methods

    /// <summary>
    /// Sends the current grid values to the station. The second delegate is a guard: it throws if
    /// the station does not allow communication or no points are loaded, and otherwise returns
    /// VerifyCore2's result. The first delegate does the work. Exceptions are turned into a
    /// friendly message with Text_Send_Failed as the fallback and logged; on success a message box
    /// reports the send.
    /// </summary>
    private async Task Reset(object obj)
    {
        await CoreLib.Wpf.ApplicationExtensions.ShowProgressDialogTask(Application.Current, async i =>
        {
            try
            {
                // The pool is suspended before any verify or write, and the finally block resumes
                // it on every path, including when VerifyCore3, WriteCore or ReadCore throws.
                await stationManager.SuspendPool(station.CommConfig.Value, false);
                await VerifyCore3();
                await WriteCore(true);
                // Both text-update flags are false only for the read-back. The finally block sets
                // them to true whatever they held before Reset ran.
                voltageLevelTextCanUpdate = false;
                batteryTypeTextCanUpdate = false;
                await ReadCore();
            }
            finally
            {
                voltageLevelTextCanUpdate = true;
                batteryTypeTextCanUpdate = true;
                stationManager.ResumePool(station.CommConfig.Value);
            }
        }, () =>
        {
            if (!station.AllowComm)
                throw new Exception("Communication is not allowed at the station.");
            if (pointDict == null)
                throw new VerifyException(Language.Resources.Err_Read_First);
            // VerifyCore2 throws rather than returning false, so the result it hands the dialog is
            // true whenever it returns at all.
            return Task.FromResult(VerifyCore2());
        }, exFormatter: ex => ExceptionsHelper.GetFriendlyError(ex, Language.Resources.Text_Send_Failed), exHandler: (ex, err) =>
        {
            LoggerExtensions.LogError(logger, ex, err);
        }, success: () => CoreLib.Wpf.ApplicationExtensions.ShowWindowsMessageBox(Application.Current, ownerWin, Language.Resources.Text_Send_Success));
    }

    /// <summary>
    /// Completes synchronously after Update(null); callers awaiting it see a finished task.
    /// </summary>
    internal override Task Loaded()
    {
        Update(null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Looks points up by station.Id, although the warning logs station.Name. On failure it returns
    /// without touching pointDict or cellDict, so a never-loaded view keeps pointDict null and the
    /// verifiers report Err_Read_First.
    /// </summary>
    private void LoadPoints()
    {
        var stationName = station.Id;
        if (!pointManager.TryGetPoints2(stationName, out var generalPoints, out var playloadPoints, out var actionPoints, out var gridPoints, out var batteryPoints))
        {
            LoggerExtensions.LogWarning(logger, "Station<{station}> do not has points.", station.Name);
            return;
        }

        // Battery points are filtered by group; a null group keeps all of them. The two named
        // general points are appended. ToDictionary throws ArgumentException if the same PointId
        // occurs twice across both sources.
        pointDict = batteryPoints.Cast<CollectionPoint2>()
            .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
            .Concat(generalPoints.Where(i => i.PointId == "crtrattedbatvolt" || i.PointId == "VLEVELFilter").Cast<CollectionPoint2>()).ToDictionary(i => i.PointId, i => i);

        #region 设置界面数据绑定
        // Only lithium-battery points get a row, and r advances only for rows that are added.
        // Displayed row numbers therefore stay contiguous.
        var r = 0;
        // Each qualifying point adds five cells in row r: label (column 0), default (1), current
        // value (2), unit (3) and info (4). Dictionary.Add throws if a key is already present, so
        // cellDict must not already hold this point's keys when LoadPoints runs.
        foreach (var item in pointDict.Values)
        {
            if (item.PointId.IsInLithiumBatteryPoints())
            {
                cellDict.Add("lb_" + item.PointId, new PointCell(item.PointId, item.Name) { Type = -1, Row = r, Column = 0, Value = item.Name, Visibility = item.PlatformDisplayConfig, Remark = item.Remark });

                cellDict.Add("default_" + item.PointId, new PointCell(item.PointId, item.Name) { Type = -1, Row = r, Column = 1, Value = null, Visibility = item.PlatformDisplayConfig });

                // When this returns an option list, the current cell gets ValueDescriptions
                // compared by Id, and its starting value is "".
                var ovs = item.GetDisplayValueViewModel();
                // Type is fixed at 402 for VLEVEL and VTYPE. Other points take ConvertToType plus
                // 1 when the platform does not allow editing. For example, a converted type of 100
                // becomes 101 for a read-only point. With no option list, types from 100 to 199
                // start at "False" and all others start empty. Only VLEVEL and VTYPE get a click
                // command.
                cellDict.Add("current_" + item.PointId, new PointCell(item.PointId, item.Name)
                {
                    Type = item.PointId switch
                    {
                        "VLEVEL" => 402,
                        "VTYPE" => 402,
                        _ => GroupTablePointViewModel.ConvertToType(item) + (item.PlatformEditConfig ? 0 : 1)
                    },
                    Row = r,
                    Column = 2,
                    Value = ovs is null && GroupTablePointViewModel.ConvertToType(item) + (item.PlatformEditConfig ? 0 : 1) is >= 100 and < 200 ? "False" : "",
                    ValueDescriptions = ovs == null ? null : new CacheableList<ComboxItemViewModel<string>>(ovs.ToList(), new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id)),
                    Visibility = item.PlatformDisplayConfig,
                    ClickCommand = item.PointId switch
                    {
                        "VLEVEL" => VoltageLevelChangedCommand,
                        "VTYPE" => BatteryTypeChangedCommand,
                        _ => null
                    }
                });
                cellDict.Add("unit_" + item.PointId, new PointCell(item.PointId, item.Name) { Row = r, Column = 3, Value = item.Unit ?? string.Empty, Visibility = item.PlatformDisplayConfig });

                cellDict.Add("info_" + item.PointId, new PointCell(item.PointId, item.Name) { Type = -6, Row = r, Column = 4, Value = string.Empty, Visibility = item.PlatformDisplayConfig });
                r++;
            }
        }
        // PointCells is a new list of the dictionary's values, taken once here. Cells added to
        // cellDict later do not appear in it until it is reassigned.
        PointCells = cellDict.Values.ToList();
        #endregion
    }

    /// <summary>
    /// Checks the twelve threshold cells in three passes. Any empty value fails before any
    /// non-numeric one, and the ordering rules run only after all twelve parse. It throws
    /// VerifyException with a localized message naming the first failing point or relation. The
    /// pointDict indexers throw KeyNotFoundException if a required point id was not loaded.
    /// </summary>
    private async Task<bool> VerifyCore()
    {
        if (pointDict == null)
            throw new VerifyException(Language.Resources.Err_Read_First);
        #region 值获取
        var pc_vlevel = pointDict["VLEVEL"];
        var cvlevel = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_VLEVEL")?.ToString();
        // double.Parse throws FormatException when the text is not a number. Empty or missing
        // VLEVEL and VTYPE cells are let through here.
        if (!string.IsNullOrEmpty(cvlevel))
            double.Parse(cvlevel);

        var cvtype = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_VTYPE")?.ToString();
        if (!string.IsNullOrEmpty(cvtype))
            double.Parse(cvtype);

        var ovd = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_" + "OVD")?.ToString();
        var clv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_" + "CLV")?.ToString();
        var ovr = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_" + "OVR")?.ToString();
        var ecv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_" + "ECV")?.ToString();
        var bcv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_" + "BCV")?.ToString();
        var fcv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_" + "FCV")?.ToString();
        var bvr = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_" + "BVR")?.ToString();
        var lvr = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_" + "LVR")?.ToString();
        var uvr = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_" + "UVR")?.ToString();
        var uvw = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_" + "UVW")?.ToString();
        var lvd = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_" + "LVD")?.ToString();
        var dlv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_" + "DLV")?.ToString();

        // Each message fills the localized "cannot be empty" template with the point's display
        // name. A null cell and an empty string both fail.
        ThrowHelper.CheckNullOrEmpty(ovd, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["OVD"].Name));
        ThrowHelper.CheckNullOrEmpty(clv, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["CLV"].Name));
        ThrowHelper.CheckNullOrEmpty(ovr, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["OVR"].Name));
        ThrowHelper.CheckNullOrEmpty(ecv, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["ECV"].Name));
        ThrowHelper.CheckNullOrEmpty(bcv, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["BCV"].Name));
        ThrowHelper.CheckNullOrEmpty(fcv, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["FCV"].Name));
        ThrowHelper.CheckNullOrEmpty(bvr, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["BVR"].Name));
        ThrowHelper.CheckNullOrEmpty(lvr, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["LVR"].Name));
        ThrowHelper.CheckNullOrEmpty(uvr, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["UVR"].Name));
        ThrowHelper.CheckNullOrEmpty(uvw, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["UVW"].Name));
        ThrowHelper.CheckNullOrEmpty(lvd, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["LVD"].Name));
        ThrowHelper.CheckNullOrEmpty(dlv, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["DLV"].Name));

        // CheckNumber returns the parsed value used by the comparisons below; the message fills
        // the "must be a number" template.
        var vOvd = ThrowHelper.CheckNumber(ovd, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["OVD"].Name));
        var vClv = ThrowHelper.CheckNumber(clv, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["CLV"].Name));
        var vOvr = ThrowHelper.CheckNumber(ovr, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["OVR"].Name));
        var vEcv = ThrowHelper.CheckNumber(ecv, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["ECV"].Name));
        var vBcv = ThrowHelper.CheckNumber(bcv, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["BCV"].Name));
        var vFcv = ThrowHelper.CheckNumber(fcv, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["FCV"].Name));
        var vBvr = ThrowHelper.CheckNumber(bvr, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["BVR"].Name));
        var vLvr = ThrowHelper.CheckNumber(lvr, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["LVR"].Name));
        var vUvr = ThrowHelper.CheckNumber(uvr, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["UVR"].Name));
        var vUvw = ThrowHelper.CheckNumber(uvw, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["UVW"].Name));
        var vLvd = ThrowHelper.CheckNumber(lvd, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["LVD"].Name));
        var vDlv = ThrowHelper.CheckNumber(dlv, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["DLV"].Name));
        #endregion

        #region 值检查
        // Together with the later checks, this enforces the chain OVD > CLV ≥ ECV ≥ BCV ≥ FCV >
        // BVR > LVR > LVD ≥ DLV. For example, 15, 14.4, 14.4, 14.2, 13.8, 13.2 passes this first
        // link, but CLV 14.4 with ECV 14.5 fails it.
        if (
            !(vOvd > vClv && vClv >= vEcv && vEcv >= vBcv && vBcv >= vFcv && vFcv > vBvr)
           )
        {
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}＞{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Charging_Limit")}≥{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Equilibrium_Voltage")}≥{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Voltage")}≥{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Floating_Voltage")}＞{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}");
        }
        // The overvoltage recovery value must sit strictly below the overvoltage disconnect value.
        // For example, OVD 15 with OVR 15 fails.
        if (!(vOvd > vOvr))
        {
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}＞{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Recover_Voltage")}");
        }
        // Low-voltage recovery must be strictly above the low-voltage disconnect value, which must
        // be at or above the discharge limit.
        if (!(vLvr > vLvd && vLvd >= vDlv))
        {
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}＞{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnection")}≥{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");
        }
        // The undervoltage alarm pair shares DLV as its lower bound with the low-voltage pair.
        // Lowering DLV can satisfy both checks, while raising it can break both.
        if (!(vUvr > vUvw && vUvw >= vDlv))
        {
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm_Recovery")}＞{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm")}≥{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");
        }
        // Links the two chains: BVR must exceed LVR. For example, BVR 12.0 with LVR 12.6 fails
        // even if each group is valid on its own.
        if (!(vBvr > vLvr))
        {
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}＞{App.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}");
        }
        #endregion
        // |= evaluates its right side every time, so every CheckGreatThanZero call is awaited one
        // after another. Any call returning true makes VerifyCore return false rather than throw.
        var flag = false;
        flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(ovd, station.Id, this.realTimeDataCenter, this.pointManager, this.stationManager, "OVD", this.pointDict, this.cellDict);
        flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(ovd, station.Id, this.realTimeDataCenter, this.pointManager, this.stationManager, "OVD", this.pointDict, this.cellDict);
        flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(clv, station.Id, this.realTimeDataCenter, this.pointManager, this.stationManager, "CLV", this.pointDict, this.cellDict);
        flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(ovr, station.Id, this.realTimeDataCenter, this.pointManager, this.stationManager, "OVR", this.pointDict, this.cellDict);
        flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(ecv, station.Id, this.realTimeDataCenter, this.pointManager, this.stationManager, "ECV", this.pointDict, this.cellDict);
        flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(bcv, station.Id, this.realTimeDataCenter, this.pointManager, this.stationManager, "BCV", this.pointDict, this.cellDict);
        flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(fcv, station.Id, this.realTimeDataCenter, this.pointManager, this.stationManager, "FCV", this.pointDict, this.cellDict);
        flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(bvr, station.Id, this.realTimeDataCenter, this.pointManager, this.stationManager, "BVR", this.pointDict, this.cellDict);
        flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(lvr, station.Id, this.realTimeDataCenter, this.pointManager, this.stationManager, "LVR", this.pointDict, this.cellDict);
        flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(uvr, station.Id, this.realTimeDataCenter, this.pointManager, this.stationManager, "UVR", this.pointDict, this.cellDict);
        flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(uvw, station.Id, this.realTimeDataCenter, this.pointManager, this.stationManager, "UVW", this.pointDict, this.cellDict);
        flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(lvd, station.Id, this.realTimeDataCenter, this.pointManager, this.stationManager, "LVD", this.pointDict, this.cellDict);
        flag |= await BatterySettingContent5ViewModel.CheckGreatThanZero(dlv, station.Id, this.realTimeDataCenter, this.pointManager, this.stationManager, "DLV", this.pointDict, this.cellDict);
        return !flag;
    }

    /// <summary>
    /// Throws VerifyException when either value is empty, and double.Parse throws FormatException
    /// when either is not numeric. It uses pointDict without a null check, which Reset's guard
    /// performs before calling it. PointMapper decides whether the level counts as automatic and
    /// the type as custom. That pair is rejected, and every other pair returns true.
    /// </summary>
    private bool VerifyCore2()
    {
        #region 值获取
        var pc_vlevel = pointDict["VLEVEL"];
        var cvlevel = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_VLEVEL")?.ToString();
        // An empty or null cell becomes a null level, so the CheckNull below reports it as empty
        // rather than letting Parse fail.
        double? vLevel = !string.IsNullOrEmpty(cvlevel) ? double.Parse(cvlevel) : null;

        var pc_vtype = pointDict["VTYPE"];
        var cvtype = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_VTYPE")?.ToString();
        double? vType = !string.IsNullOrEmpty(cvtype) ? double.Parse(cvtype) : null;

        ThrowHelper.CheckNull(vLevel, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pc_vlevel.Name));
        ThrowHelper.CheckNull(vType, string.Format(App.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pc_vtype.Name));
        #endregion
        // Both conditions must hold to reject. An automatic level with a non-custom type passes,
        // and so does a custom type with a fixed level.
        if (PointMapper.CheckIsAutoLevel(vLevel, pc_vlevel) && PointMapper.CheckIsCustomBatteryType(vType, pc_vtype))
        {
            throw new VerifyException(Language.Resources.Err_Battery_Type_Can_Not_Be_Custom);
        }
        return true;
    }
    #endregion
}
