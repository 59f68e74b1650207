/*
 * Shows, checks and writes a battery settings grid for one station. LoadPoints selects the
 * station's battery points, plus two general points, into pointDict. It turns each lithium-battery
 * point into a row of five PointCell entries in cellDict, published through PointCells. VerifyCore
 * and VerifyCore2 read the user's values back from the "current_" cells and throw VerifyException
 * when a value is missing or breaks an ordering rule. Reset runs inside a progress dialog: it
 * suspends the station's communication pool, runs VerifyCore3, WriteCore(true) and ReadCore, and
 * restores the four text-update flags and the pool in a finally block.
 */
using System.Windows;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.ViewModels.Extension;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.ComponentModel;
using CoreLib.Wpf.Mvvm.Models;
using Microsoft.Extensions.Logging;
using Language = ValmeTor.Resources.Language;

namespace ValmeTor.ViewModels;

internal partial class BatterySettingContent5ViewModel : BaseContentViewModel
{
    /// <summary>
    /// Drives a write-and-reread cycle through ShowProgressDialogTask; the first delegate does the
    /// work, the second does the checks, and the named arguments set error formatting, logging,
    /// dialog layout and the success message.
    /// </summary>
    private async Task Reset(object obj)
    {
        await Application.Current.ShowProgressDialogTask(async ph =>
        {
            var id = station.Id;

            try
            {
                // The pool is suspended before any verify or write step; the matching ResumePool
                // sits in the finally block, so an exception from VerifyCore3, WriteCore or
                // ReadCore still resumes it.
                await stationManager.SuspendPool(station.CommConfig.Value, false);

                // An exception here skips both WriteCore and ReadCore, yet the finally block still
                // runs.
                await VerifyCore3();

                await WriteCore(true);

                // All four flags are cleared only for the ReadCore call and set back to true in
                // finally; if ReadCore or an earlier step throws, they still end up true.
                voltageLevelTextCanUpdate = false;
                batteryTypeTextCanUpdate = false;
                voltageLevelTextCanUpdate2 = false;
                batteryTypeTextCanUpdate2 = false;

                await ReadCore();
            }
            finally
            {
                voltageLevelTextCanUpdate = true;
                batteryTypeTextCanUpdate = true;
                voltageLevelTextCanUpdate2 = true;
                batteryTypeTextCanUpdate2 = true;

                stationManager.ResumePool(station.CommConfig.Value);
            }
        }, () =>
        {
            // A station that forbids communication fails with a plain Exception rather than a
            // VerifyException, and exFormatter then turns it into the message shown to the user.
            if (!station.AllowComm)
                throw new Exception("Communication is not allowed at the station.");

            // A null pointDict means LoadPoints never built the point table, for example because
            // the station had no points, so the user is asked to read first.
            if (pointDict is null)
                throw new VerifyException(Language.Resources.Err_Read_First);

            // VerifyCore2 returns true or throws, so this task only ever completes with true or
            // faults.
            return Task.FromResult(VerifyCore2());
        }, exFormatter: ex =>
        {
            // Builds the user-facing error text from the exception, with the send-failed text
            // passed as the fallback wording.
            return ex.GetFriendlyError(Language.Resources.Text_Send_Failed);
        }, exHandler: (ex, err) =>
        {
            logger.LogError(ex, err);
        }, showProcessPercent: true,
            startAfterTaskCompleted: true,
            startAfterWindowLoaded: true,
            fixedHeight: 100,
            isDeterminate: false,
            success: () =>
            {
                // Runs only through the success callback, after the dialog work has finished
                // without an exception.
                Application.Current.ShowWindowsMessageBox(ownerWin, Language.Resources.Text_Send_Success, "", MessageBoxButton.OK);
            });
    }

    /// <summary>
    /// Update(null) runs synchronously, so any work it does happens before the completed task is
    /// returned.
    /// </summary>
    internal override Task Loaded()
    {
        Update(null);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds pointDict and cellDict for the current station; if the point manager has no points,
    /// it logs a warning and returns, leaving pointDict and PointCells as they were, which may
    /// leave pointDict null.
    /// </summary>
    private void LoadPoints()
    {
        var id = station.Id;

        if (!pointManager.TryGetPoints2(id, out var generalPoints, out var threePhasePlayloadPoints, out var actionPoints, out var gridPoints, out var batteryPointCollectionPoints))
        {
            logger.LogWarning("Station<{station}> do not has points.", station.Name);
            return;
        }

        // A null group keeps every battery collection point; otherwise only points whose GroupName
        // equals group are kept. The two general points are appended, and ToDictionary throws
        // ArgumentException if two points share a PointId.
        this.pointDict = batteryPointCollectionPoints.Cast<CollectionPoint2>().Where(i => group is null || (group is not null && i.GroupName.Equals(group)))
            .Concat(generalPoints.Where(i => i.PointId == "crtrattedbatvolt" || i.PointId == "VLEVELFilter").Cast<CollectionPoint2>()).ToDictionary(i => i.PointId);
        var list = pointDict.Values;

        // row advances only for points that pass IsInLithiumBatteryPoints, so rows stay contiguous
        // even when other points are skipped.
        int row = 0;
        foreach (var point in list)
        {
            // Each accepted point gets five cells in columns 0 to 4, keyed by a prefix plus
            // PointId. cellDict is not cleared here, so a key that already exists makes Add throw
            // ArgumentException.
            if (point.PointId.IsInLithiumBatteryPoints())
            {
                cellDict.Add("lb_" + point.PointId,
                    new PointCell(point.PointId, point.Name)
                    {
                        Type = -1,
                        Row = row,
                        Column = 0,
                        Value = point.Name,
                        Visibility = point.PlatformDisplayConfig,
                        Remark = point.Remark
                    });

                // The default column starts with a null value and keeps the point's display
                // visibility.
                cellDict.Add("default_" + point.PointId,
                    new PointCell(point.PointId, point.Name)
                    {
                        Type = -1,
                        Row = row,
                        Column = 1,
                        Value = null,
                        Visibility = point.PlatformDisplayConfig
                    });

                // When the point has no display values and ConvertToType gives a type from 100 to
                // 199, the editable cell starts at "False"; otherwise it starts empty. VLEVEL and
                // VTYPE are pinned to type 402 and get click commands. Any other point takes
                // ConvertToType plus 1 when PlatformEditConfig is false, so a read-only point of
                // type 100 becomes 101.
                var valueDesc = point.GetDisplayValueViewModel();
                cellDict.Add("current_" + point.PointId,
                    new PointCell(point.PointId, point.Name)
                    {
                        Type = point.PointId switch
                        {
                            "VLEVEL" => 400 + 2,
                            "VTYPE" => 400 + 2,
                            _ => GroupTablePointViewModel.ConvertToType(point) + (point.PlatformEditConfig ? 0 : 1),
                        },
                        Row = row,
                        Column = 2,
                        Value = (valueDesc is null && GroupTablePointViewModel.ConvertToType(point) is >= 100 and < 200) ? "False" : "",
                        ValueDescriptions = valueDesc is null ? null : new(valueDesc.ToList(), new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id)),
                        Visibility = point.PlatformDisplayConfig,
                        ClickCommand = point.PointId switch
                        {
                            "VLEVEL" => VoltageLevelChangedCommand,
                            "VTYPE" => BatteryTypeChangedCommand,
                            _ => null
                        }
                    });

                // A null Unit becomes an empty string, so the unit column never shows null.
                cellDict.Add("unit_" + point.PointId,
                    new PointCell(point.PointId, point.Name)
                    {
                        Row = row,
                        Column = 3,
                        Value = point.Unit ?? string.Empty,
                        Visibility = point.PlatformDisplayConfig
                    });

                // The info column uses type -6 and starts empty for every point.
                cellDict.Add("info_" + point.PointId,
                    new PointCell(point.PointId, point.Name)
                    {
                        Type = -6,
                        Row = row,
                        Column = 4,
                        Value = string.Empty,
                        Visibility = point.PlatformDisplayConfig
                    });

                row++;
            }
        }

        // PointCells is a new list taken from cellDict.Values in the dictionary's enumeration
        // order; later changes to cellDict are not reflected in it until this line runs again.
        this.PointCells = cellDict.Values.ToList();
    }

    /// <summary>
    /// Checks the twelve voltage settings in three stages. First each must be present, then each
    /// must be numeric, then they must meet the ordering rules; the first failure throws
    /// VerifyException. It returns true only when no CheckGreatThanZero call returns true.
    /// </summary>
    private async Task<bool> VerifyCore()
    {
        if (pointDict is null)
            throw new VerifyException(Language.Resources.Err_Read_First);

        var vlevelPoint = pointDict["VLEVEL"];
        var vLevelStr = cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString();
        if (!string.IsNullOrEmpty(vLevelStr))
        {
            var vLevel = double.Parse(vLevelStr);
        }

        var vTypeStr = cellDict.GetValueFromCellDict("current_VTYPE")?.ToString();
        if (!string.IsNullOrEmpty(vTypeStr))
        {
            var vType = double.Parse(vTypeStr);
        }

        // GetValueFromCellDict may yield null, and ?.ToString() then leaves the string null, which
        // CheckNullOrEmpty rejects below.
        string? ovdStr = cellDict.GetValueFromCellDict("current_OVD")?.ToString();
        string? clvStr = cellDict.GetValueFromCellDict("current_CLV")?.ToString();
        string? ovrStr = cellDict.GetValueFromCellDict("current_OVR")?.ToString();
        string? ecvStr = cellDict.GetValueFromCellDict("current_ECV")?.ToString();
        string? bcvStr = cellDict.GetValueFromCellDict("current_BCV")?.ToString();
        string? fcvStr = cellDict.GetValueFromCellDict("current_FCV")?.ToString();
        string? bvrStr = cellDict.GetValueFromCellDict("current_BVR")?.ToString();
        string? lvrStr = cellDict.GetValueFromCellDict("current_LVR")?.ToString();
        string? uvrStr = cellDict.GetValueFromCellDict("current_UVR")?.ToString();
        string? uvwStr = cellDict.GetValueFromCellDict("current_UVW")?.ToString();
        string? lvdStr = cellDict.GetValueFromCellDict("current_LVD")?.ToString();
        string? dlvStr = cellDict.GetValueFromCellDict("current_DLV")?.ToString();

        // Each message names the point through pointDict, so the indexer throws
        // KeyNotFoundException if that point was not loaded; all presence checks run before any
        // number check.
        ThrowHelper.CheckNullOrEmpty(ovdStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["OVD"].Name));
        ThrowHelper.CheckNullOrEmpty(clvStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["CLV"].Name));
        ThrowHelper.CheckNullOrEmpty(ovrStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["OVR"].Name));
        ThrowHelper.CheckNullOrEmpty(ecvStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["ECV"].Name));
        ThrowHelper.CheckNullOrEmpty(bcvStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["BCV"].Name));
        ThrowHelper.CheckNullOrEmpty(fcvStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["FCV"].Name));
        ThrowHelper.CheckNullOrEmpty(bvrStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["BVR"].Name));
        ThrowHelper.CheckNullOrEmpty(lvrStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["LVR"].Name));
        ThrowHelper.CheckNullOrEmpty(uvrStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["UVR"].Name));
        ThrowHelper.CheckNullOrEmpty(uvwStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["UVW"].Name));
        ThrowHelper.CheckNullOrEmpty(lvdStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["LVD"].Name));
        ThrowHelper.CheckNullOrEmpty(dlvStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["DLV"].Name));

        // CheckNumber returns the parsed double, and these values feed the ordering checks that
        // follow.
        double ovd = ThrowHelper.CheckNumber(ovdStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["OVD"].Name));
        double clv = ThrowHelper.CheckNumber(clvStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["CLV"].Name));
        double ovr = ThrowHelper.CheckNumber(ovrStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["OVR"].Name));
        double ecv = ThrowHelper.CheckNumber(ecvStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["ECV"].Name));
        double bcv = ThrowHelper.CheckNumber(bcvStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["BCV"].Name));
        double fcv = ThrowHelper.CheckNumber(fcvStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["FCV"].Name));
        double bvr = ThrowHelper.CheckNumber(bvrStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["BVR"].Name));
        double lvr = ThrowHelper.CheckNumber(lvrStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["LVR"].Name));
        double uvr = ThrowHelper.CheckNumber(uvrStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["UVR"].Name));
        double uvw = ThrowHelper.CheckNumber(uvwStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["UVW"].Name));
        double lvd = ThrowHelper.CheckNumber(lvdStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["LVD"].Name));
        double dlv = ThrowHelper.CheckNumber(dlvStr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["DLV"].Name));

        // Requires the descending chain OVD > CLV >= ECV >= BCV >= FCV > BVR. For example, 15 >
        // 14.4 >= 14.4 >= 14.2 >= 13.8 > 13.2 passes, but OVD equal to CLV fails because the first
        // comparison is strict.
        if (!(ovd > clv && clv >= ecv && ecv >= bcv && bcv >= fcv && fcv > bvr))
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Charging_Limit")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Equilibrium_Voltage")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Voltage")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Floating_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}");

        // The recover value OVR must sit strictly below OVD; equal values fail.
        if (!(ovd > ovr))
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Recover_Voltage")}");

        // Requires LVR > LVD >= DLV. For example, 12.6 > 11.1 >= 10.8 passes, and LVD equal to DLV
        // is allowed.
        if (!(lvr > lvd && lvd >= dlv))
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnection")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");

        // The undervoltage pair follows the same pattern as the low-voltage pair and shares the
        // same lower bound DLV.
        if (!(uvr > uvw && uvw >= dlv))
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm_Recovery")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");

        // Links the two chains: BVR must exceed LVR. Together with the checks above this gives OVD
        // > ... > BVR > LVR > LVD >= DLV.
        if (!(bvr > lvr))
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}");


        // Every call is awaited in turn and its result ORed in, so all calls run even after one
        // returns true; the method returns false if any call returned true.
        var @continue = false;
        @continue |= await CheckGreatThanZero(ovdStr, station.Id, realTimeDataCenter, pointManager, stationManager, "OVD", pointDict, cellDict);
        @continue |= await CheckGreatThanZero(ovdStr, station.Id, realTimeDataCenter, pointManager, stationManager, "OVD", pointDict, cellDict);
        @continue |= await CheckGreatThanZero(clvStr, station.Id, realTimeDataCenter, pointManager, stationManager, "CLV", pointDict, cellDict);
        @continue |= await CheckGreatThanZero(ovrStr, station.Id, realTimeDataCenter, pointManager, stationManager, "OVR", pointDict, cellDict);
        @continue |= await CheckGreatThanZero(ecvStr, station.Id, realTimeDataCenter, pointManager, stationManager, "ECV", pointDict, cellDict);
        @continue |= await CheckGreatThanZero(bcvStr, station.Id, realTimeDataCenter, pointManager, stationManager, "BCV", pointDict, cellDict);
        @continue |= await CheckGreatThanZero(fcvStr, station.Id, realTimeDataCenter, pointManager, stationManager, "FCV", pointDict, cellDict);
        @continue |= await CheckGreatThanZero(bvrStr, station.Id, realTimeDataCenter, pointManager, stationManager, "BVR", pointDict, cellDict);
        @continue |= await CheckGreatThanZero(lvrStr, station.Id, realTimeDataCenter, pointManager, stationManager, "LVR", pointDict, cellDict);
        @continue |= await CheckGreatThanZero(uvrStr, station.Id, realTimeDataCenter, pointManager, stationManager, "UVR", pointDict, cellDict);
        @continue |= await CheckGreatThanZero(uvwStr, station.Id, realTimeDataCenter, pointManager, stationManager, "UVW", pointDict, cellDict);
        @continue |= await CheckGreatThanZero(lvdStr, station.Id, realTimeDataCenter, pointManager, stationManager, "LVD", pointDict, cellDict);
        @continue |= await CheckGreatThanZero(dlvStr, station.Id, realTimeDataCenter, pointManager, stationManager, "DLV", pointDict, cellDict);
        return !@continue;
    }

    /// <summary>
    /// Synchronous check used in Reset's check delegate. It reads VLEVEL and VTYPE from their
    /// "current_" cells, treats a missing or empty value as null and throws via CheckNull with the
    /// point's name. double.Parse throws FormatException on non-numeric text. It then rejects the
    /// combination of an automatic voltage level with a custom battery type, and returns true
    /// whenever it does not throw.
    /// </summary>
    private bool VerifyCore2()
    {
        var vlevelPoint = pointDict["VLEVEL"];
        var vLevelStr = cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString();
        var vLevel = !string.IsNullOrEmpty(vLevelStr) ? double.Parse(vLevelStr) : (double?)null;
        var vTypePoint = pointDict["VTYPE"];
        var vTypeStr = cellDict.GetValueFromCellDict("current_VTYPE")?.ToString();
        var vType = !string.IsNullOrEmpty(vTypeStr) ? double.Parse(vTypeStr) : (double?)null;

        ThrowHelper.CheckNull(vLevel, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), vlevelPoint.Name));
        ThrowHelper.CheckNull(vType, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), vTypePoint.Name));

        if (PointMapper.CheckIsAutoLevel(vLevel, vlevelPoint) && PointMapper.CheckIsCustomBatteryType(vType, vTypePoint))
            throw new VerifyException(Language.Resources.Err_Battery_Type_Can_Not_Be_Custom);

        return true;
    }
}
