/*
 * Shows one station's battery setting points as a grid of four cells per point (label, editable
 * value, unit, info), reads their values from the device, checks edited values and writes them
 * back. LoadPoints fills pointDict by PointId and cellDict by prefixed keys such as "current_OVD";
 * every later read, check, write, export and import looks values up through those two
 * dictionaries. Read and Write run their device traffic inside a progress dialog, with the
 * station's polling pool suspended and then resumed in a finally block. Write and Import follow
 * the same order: VerifyCore, VerifyCore2, WriteCore, clear the cells, then ReadCore, so the grid
 * ends up showing what the device reports. The VTYPE value, whether read or imported, decides
 * whether the sysdeviceparareservel row is visible and whether WriteCore writes it.
 */
using CoreLib.Exceptions;
using CoreLib.Utils;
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
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// View model for one station's battery settings page. Besides the grid commands, it serves the
    /// setting-content interfaces through Loaded, Export and Import, which share the same
    /// dictionaries and the same cached VTYPE flag as the commands.
    /// </summary>
    internal class BatterySettingContent4ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        private readonly ILogger logger;
        private readonly SimpleWindow ownerWin;

        /// <summary>
        /// All collaborators except group are required. When group is given, LoadPoints keeps only
        /// the battery plan points whose GroupName equals it; null keeps every point.
        /// </summary>
        public BatterySettingContent4ViewModel(SimpleWindow ownerWin, Station station, RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager, ILogger<BatterySettingContent4ViewModel> logger,
            string group = null)
        {
            // Each required argument is checked before any field is assigned, so a null argument
            // throws ArgumentNullException naming that parameter and no instance is produced.
            ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));
            station = station ?? throw new ArgumentNullException(nameof(station));
            realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
            pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            logger = logger ?? throw new ArgumentNullException(nameof(logger));

            this.ownerWin = ownerWin;
            this.station = station;
            this.realTimeDataCenter = realTimeDataCenter;
            this.pointManager = pointManager;
            this.stationManager = stationManager;
            this.logger = logger;
            this.group = group;
        }

        /// <summary>
        /// Set only while Update runs, so a call made while another Update is in progress returns
        /// at once instead of adding the same keys to cellDict a second time.
        /// </summary>
        private bool loading;
        private string title = string.Empty;
        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        /// <summary>
        /// Flat list of every cell in cellDict, rebuilt at the end of LoadPoints. It holds the same
        /// PointCell objects as cellDict, so later changes made through cellDict (values,
        /// visibility, info messages) act on the cells in this list.
        /// </summary>
        List<PointCell> pointCells;
        public List<PointCell> PointCells
        {
            get => pointCells;
            set => SetProperty(ref pointCells, value);
        }

        /// <summary>
        /// Cells keyed by a prefix plus a PointId: for point OVD the keys are "lb_OVD",
        /// "current_OVD", "unit_OVD" and "info_OVD". ReadCore, Export and Import index some of
        /// these keys directly, so those points must have passed the IsInLithiumBatteryPoints
        /// filter in LoadPoints or the lookup throws KeyNotFoundException.
        /// </summary>
        Dictionary<string, PointCell> cellDict = new Dictionary<string, PointCell>();
        /// <summary>
        /// Points shown on this page, keyed by PointId. It starts empty, so a Read before
        /// LoadPoints fails the key check in Read with the missing-points error. LoadPoints
        /// replaces it with a new dictionary.
        /// </summary>
        Dictionary<string, CollectionPoint2> pointDict = new Dictionary<string, CollectionPoint2>();
        private readonly Station station;
        private readonly RealTimeDataCenter realTimeDataCenter;
        private readonly PointManager pointManager;
        private readonly IStationManager stationManager;
        private readonly string group;
        /// <summary>
        /// Last value read from the crtrattedbatvolt point, converted to double. ReadCore, Export
        /// and Import refresh it.
        /// </summary>
        double? actual_voltageLevel;
        /// <summary>
        /// True when the current VTYPE value maps to a description whose default text is "User". It
        /// drives the Visibility of the four sysdeviceparareservel cells and decides whether
        /// WriteCore writes that point. It keeps its last value between reads.
        /// </summary>
        bool sysdeviceparareservel_visability=false;

        /// <summary>
        /// Each get builds a new command object around the same method, so these properties hold no
        /// state between accesses.
        /// </summary>
        public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(OnLoaded);
        public ICommand ReadCommand => new AsyncAnotherCommandImplementation(Read);
        public ICommand WriteCommand => new AsyncAnotherCommandImplementation(Write);

        /// <summary>
        /// Reads with onLoaded set to true, which suppresses the success message box that a
        /// user-triggered read shows.
        /// </summary>
        async Task OnLoaded(object? obj)
        {
            await Read(true);
        }
        /// <summary>
        /// Sets the title from the station and builds the grid, guarded by the loading flag.
        /// </summary>
        void Update(object? obj)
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
                // Reset in finally, so an exception from LoadPoints (for example a duplicate
                // PointId in ToDictionary) does not leave the guard set and block every later
                // Update.
                loading = false;
            }
        }

        /// <summary>
        /// Command entry for the read button. Passing false makes a successful read end with the
        /// success message box.
        /// </summary>
        async Task Read(object? obj)
        {
            await Read(false);
        }

        /// <summary>
        /// Runs the read inside ShowProgressDialogTask. The first delegate does the work and the
        /// second throws when station.AllowComm is false. Exceptions are turned into a friendly
        /// message based on Text_Read_Failed and logged, and the success callback shows a message
        /// box only for user reads.
        /// </summary>
        async Task Read(bool onLoaded)
        {
            await Application.Current.ShowProgressDialogTask(
               async (ph) =>
               {
                   var id = station.Id;
                   // Only the success of TryGetPoints2 matters here. When the station has no
                   // points, a warning is logged and the work delegate returns without reading or
                   // throwing.
                   if (!pointManager.TryGetPoints2(id, out var g, out var p, out var a, out var g2, out var b))
                   {
                       logger.LogWarning("Station<{station}> do not has points.", station.Name);
                       return;
                   }

                   // All seventeen PointIds that ReadCore and WriteCore index directly must be in
                   // pointDict. Checking them up front turns a later KeyNotFoundException into the
                   // localized missing-points VerifyException. Points that are in pointDict but
                   // were filtered out of cellDict are not covered by this check.
                   if (!(pointDict.TryGetValue("VLEVEL", out _) && 
                       pointDict.TryGetValue("crtrattedbatvolt", out _) &&
                       pointDict.TryGetValue("VTYPE", out _) &&
                       pointDict.TryGetValue("OVD", out _) &&
                       pointDict.TryGetValue("CLV", out _) &&
                       pointDict.TryGetValue("OVR", out _) &&
                       pointDict.TryGetValue("ECV", out _) &&
                       pointDict.TryGetValue("BCV", out _) &&
                       pointDict.TryGetValue("FCV", out _) &&
                       pointDict.TryGetValue("BVR", out _) &&
                       pointDict.TryGetValue("LVR", out _) &&
                       pointDict.TryGetValue("UVR", out _) &&
                       pointDict.TryGetValue("UVW", out _) &&
                       pointDict.TryGetValue("LVD", out _) &&
                       pointDict.TryGetValue("DLV", out _) &&
                       pointDict.TryGetValue("tempcmpcoe", out _) &&
                       pointDict.TryGetValue("sysdeviceparareservel", out _)
                       ))
                   {
                       throw new VerifyException(ValmeTor.Resources.Language.Resources.Err_Battery_Missing_Points);
                   }
                   try
                   {
                       //cleanCells
                       PointsViewModelExtensions.CleanValues(this.cellDict);
                       // CleanValues runs on cellDict before any device read, and the station's
                       // pool stays suspended for the whole of ReadCore.
                       await stationManager.SuspendPool(station.CommConfig.Value, false);
                       await ReadCore();
                   }
                   finally
                   {
                       // Runs in finally so the pool is resumed even when ReadCore throws part way
                       // through the points.
                       stationManager.ResumePool(station.CommConfig.Value);
                   }
               },
               () =>
               {
                   // Precondition delegate: throws when AllowComm is false, otherwise returns a
                   // completed true result.
                   if (!station.AllowComm)
                       throw new Exception("Communication is not allowed at the station.");

                   return Task.FromResult(true);
               },
               exFormatter: ex => ex.GetFriendlyError(ValmeTor.Resources.Language.Resources.Text_Read_Failed),
                exHandler: (ex, err) => logger.LogError(ex, err),
                success: () =>
                {
                    // Reads triggered by LoadedCommand stay silent on success; only a read started
                    // from ReadCommand shows Text_Read_Success.
                    if (!onLoaded)
                        Application.Current.ShowWindowsMessageBox(ownerWin, ValmeTor.Resources.Language.Resources.Text_Read_Success);
                });
        }

        /// <summary>
        /// Sends the edited values using the same progress-dialog, AllowComm and error-reporting
        /// arrangement as Read, then shows Text_Send_Success.
        /// </summary>
        async Task Write(object? obj)
        {
            await Application.Current.ShowProgressDialogTask(
                async (ph) =>
                {
                    var id = station.Id;

                    try
                    {
                        // The pool is suspended before verification, so the limit checks and the
                        // write that follows all run while it is suspended.
                        await stationManager.SuspendPool(station.CommConfig.Value, false);

                        // VerifyCore throws on empty, non-numeric or misordered values. It returns
                        // false when any per-point limit check failed, after writing the reasons
                        // into the info cells. A false result stops the write with
                        // Error_Settings_Verify.
                        if (!await VerifyCore())
                        {
                            throw new VerifyException(Resources.Language.Resources.Error_Settings_Verify);
                        }
                        // Checks tempcmpcoe, which VerifyCore does not cover. Its result is not
                        // read, so only an exception from it stops the write.
                        await VerifyCore2();
                        await WriteCore();
                        // After writing, the cells are cleared and read back so the grid shows the
                        // values the device reports rather than the values that were typed.
                        PointsViewModelExtensions.CleanValues(this.cellDict);
                        await ReadCore();
                    }
                    finally
                    {
                        // Resumed in finally, so a failed verification or write still releases the
                        // pool.
                        stationManager.ResumePool(station.CommConfig.Value);
                    }
                },
                () =>
                {
                    if (!station.AllowComm)
                        throw new Exception("Communication is not allowed at the station.");

                    return Task.FromResult(true);
                },
                exFormatter: ex => ex.GetFriendlyError(ValmeTor.Resources.Language.Resources.Text_Send_Failed),
                exHandler: (ex, err) => logger.LogError(ex, err),
                success: () => Application.Current.ShowWindowsMessageBox(ownerWin, ValmeTor.Resources.Language.Resources.Text_Send_Success));
        }

        /// <summary>
        /// Builds the grid without any device access; values are read separately through
        /// LoadedCommand.
        /// </summary>
        internal override Task Loaded()
        {
            Update(null);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds pointDict and cellDict for the station from the battery plan points (filtered by
        /// group when set) plus the crtrattedbatvolt point from the statistical points. cellDict is
        /// filled with Add, so this must run once on an empty dictionary; a repeated key throws
        /// ArgumentException.
        /// </summary>
        void LoadPoints()
        {
            Guid id =station.Id;
            // Only the first output (statistical points) and the last (battery plan points) are
            // used here. When the station has no points, a warning is logged and both dictionaries
            // stay as they were.
            if (!pointManager.TryGetPoints2(id, out var statisticalMaterials, out var _, out var _, out var _, out var batteryPlanPoints))
            {
                logger.LogWarning("Station<{station}> do not has points.", station.Name);
                return;
            }

            // Cast requires every battery plan element and every selected statistical element to
            // be a CollectionPoint2. ToDictionary requires PointIds to be unique across both
            // sources, so a crtrattedbatvolt present in both lists would throw ArgumentException.
            pointDict = batteryPlanPoints
                .Cast<CollectionPoint2>()
                .Where(i => group == null || (group != null&& i.GroupName.Equals(group)))
                .Concat(statisticalMaterials
                .Where(i=>i.PointId== "crtrattedbatvolt")
                .Cast<CollectionPoint2>())
                .ToDictionary(i => i.PointId);

            var pointList = pointDict.Values;

            // The row counter advances only for points that pass the filter below, so rows stay
            // contiguous. With points A, X and B in enumeration order, where only X is filtered
            // out, A gets row 0 and B gets row 1.
            int index = 0;
            foreach (var point in pointList)
            {
                // Points outside the lithium battery list stay in pointDict but get no cells, and
                // the later loops over pointList skip them.
                if (!PointsViewModelExtensions.IsInLithiumBatteryPoints(point.PointId))
                    continue;

                // Each kept point gets four cells in one row: a label in column 0 (Type -1,
                // carrying the remark), the value in column 1, the unit in column 2, and an info
                // cell in column 3 (Type -6) where VerifyCore writes limit errors. All four take
                // PlatformDisplayConfig as their Visibility. The value cell starts as "False" when
                // the point has no display-value list and its computed type falls in 100 to 199;
                // otherwise it starts empty. For example, type 100 plus 1 for a non-editable point
                // gives 101 and "False".
                cellDict.Add($"lb_{point.PointId}", new PointCell(point.PointId, point.Name)
                {
                    Type = -1,
                    Row = index,
                    Column = 0,
                    Value = point.Name,
                    Visibility=point.PlatformDisplayConfig,
                    Remark = point.Remark,
                });

                // When vm is not null, it becomes the value cell's ValueDescriptions list, with
                // items compared by Id. The value cell's Type is ConvertToType plus an offset.
                // Other points add 1 only when PlatformEditConfig is false, while VLEVEL and VTYPE
                // always add 1, so they get the type a non-editable point would. For example, with
                // ConvertToType returning 5, an editable OVD gets 5, a non-editable one gets 6,
                // and VLEVEL gets 6 either way.
                var vm = point.GetDisplayValueViewModel();

                //can edit
                cellDict.Add($"current_{point.PointId}", new PointCell(point.PointId, point.Name)
                {
                    Type = point.PointId switch{
                        "VLEVEL" => GroupTablePointViewModel.ConvertToType(point)+1,
                        "VTYPE" =>GroupTablePointViewModel.ConvertToType(point)+1,
                        _ => GroupTablePointViewModel.ConvertToType(point)+(point.PlatformEditConfig ? 0 : 1)
                    },
                    Row = index,
                    Column = 1,
                    Value = (point.GetDisplayValueViewModel() == null && GroupTablePointViewModel.ConvertToType(point) + (point.PlatformEditConfig ? 0 : 1) >= 100 && GroupTablePointViewModel.ConvertToType(point) + (point.PlatformEditConfig ? 0 : 1) < 200) ? "False" : "",//nullvalue
                    ValueDescriptions = vm == null ? null : new CacheableList<ComboxItemViewModel<string>>(vm.ToList(), new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>( i => i.Id)),
                    Visibility = point.PlatformDisplayConfig,
                });

                //cant edit
                cellDict.Add($"unit_{point.PointId}", new PointCell(point.PointId, point.Name)
                {
                    Row = index,
                    Column = 2,
                    Value = point.Unit ?? string.Empty,
                    Visibility = point.PlatformDisplayConfig,
                });

                ////info
                cellDict.Add($"info_{point.PointId}", new PointCell(point.PointId, point.Name)
                {
                    Type = -6,
                    Row = index,
                    Column = 3,
                    Value = string.Empty,
                    Visibility = point.PlatformDisplayConfig,
                });

                index++;
            }

            // Built after the loop so the list contains every cell at once. The list itself is
            // new, but the cells inside it are the ones held in cellDict.
            PointCells = cellDict.Values.ToList();
        }

        /// <summary>
        /// Validates the edited values in stages. VLEVEL and VTYPE must parse when present. The
        /// twelve points OVD to DLV must be non-empty and numeric, and their numbers must satisfy
        /// the ordering rules below, where the ordering stage throws VerifyException. Finally, each
        /// point is checked against its limits; that stage catches VerifyException, records every
        /// failure in the point's info cell, and makes the method return false.
        /// </summary>
        async Task<bool> VerifyCore()
        {
            if (pointDict == null)
                throw new VerifyException(ValmeTor.Resources.Language.Resources.Err_Read_First);

            var levelPoint = pointDict["VLEVEL"];
            // Empty VLEVEL or VTYPE text is accepted here; non-empty text must parse as a double,
            // or double.Parse throws FormatException.
            var level = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_VLEVEL")?.ToString();
            if (!string.IsNullOrEmpty(level))
                double.Parse(level);

            var type = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_VTYPE")?.ToString();
            if (!string.IsNullOrEmpty(type))
                double.Parse(type);

            // Values are taken as text from the "current_" cells; a missing cell value becomes
            // null through the ?. chain.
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

            // Each message is the resource template filled with the point's Name from pointDict,
            // so the user sees which field is empty.
            ThrowHelper.CheckNullOrEmpty(ovd, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"),pointDict["OVD"].Name));
            ThrowHelper.CheckNullOrEmpty(clv, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["CLV"].Name));
            ThrowHelper.CheckNullOrEmpty(ovr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["OVR"].Name));
            ThrowHelper.CheckNullOrEmpty(ecv, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["ECV"].Name));
            ThrowHelper.CheckNullOrEmpty(bcv, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["BCV"].Name));
            ThrowHelper.CheckNullOrEmpty(fcv, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["FCV"].Name));
            ThrowHelper.CheckNullOrEmpty(bvr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["BVR"].Name));
            ThrowHelper.CheckNullOrEmpty(lvr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["LVR"].Name));
            ThrowHelper.CheckNullOrEmpty(uvr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["UVR"].Name));
            ThrowHelper.CheckNullOrEmpty(uvw, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["UVW"].Name));
            ThrowHelper.CheckNullOrEmpty(lvd, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["LVD"].Name));
            ThrowHelper.CheckNullOrEmpty(dlv, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["DLV"].Name));

            // CheckNumber returns the numbers used by the ordering rules below. Its message
            // template is filled with the same point Name.
            var OVD = ThrowHelper.CheckNumber(ovd, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["OVD"].Name));
            var CLV = ThrowHelper.CheckNumber(clv, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["CLV"].Name));
            var OVR = ThrowHelper.CheckNumber(ovr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["OVR"].Name));
            var ECV = ThrowHelper.CheckNumber(ecv, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["ECV"].Name));
            var BCV = ThrowHelper.CheckNumber(bcv, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["BCV"].Name));
            var FCV = ThrowHelper.CheckNumber(fcv, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["FCV"].Name));
            var BVR = ThrowHelper.CheckNumber(bvr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["BVR"].Name));
            var LVR = ThrowHelper.CheckNumber(lvr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["LVR"].Name));
            var UVR = ThrowHelper.CheckNumber(uvr, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["UVR"].Name));
            var UVW = ThrowHelper.CheckNumber(uvw, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["UVW"].Name));
            var LVD = ThrowHelper.CheckNumber(lvd, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["LVD"].Name));
            var DLV = ThrowHelper.CheckNumber(dlv, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["DLV"].Name));
            // Charging-side chain: OVD > CLV ≥ ECV ≥ BCV ≥ FCV > BVR. For example, 58, 57, 56.4,
            // 56.4, 54, 50 passes because equal ECV and BCV are allowed, while CLV 58 fails
            // because OVD must be strictly greater. The message joins the localized labels with
            // the same ＞ and ≥ signs as the check.
            if (!(OVD > CLV && CLV >= ECV && ECV >= BCV && BCV >= FCV && FCV > BVR)){
                throw new VerifyException(Resources.Language.Resources.Text_Test_Not_Pass + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}" + "＞" + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Charging_Limit")}" + "≥" + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Equilibrium_Voltage")}" + "≥" + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Voltage")}" + "≥" + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Floating_Voltage")}" + "＞" + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}");
            }
            // OVR must be strictly below OVD. With OVD 58, OVR 55 passes and OVR 58 fails.
            if (!(OVD > OVR))
                throw new VerifyException(Resources.Language.Resources.Text_Test_Not_Pass + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}"+ "＞"
                 + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Recover_Voltage")}");
            // Discharge-side chain LVR > LVD ≥ DLV, for example 48 > 46 ≥ 44.
            if (!(LVR > LVD && LVD >= DLV))
                throw new VerifyException(Resources.Language.Resources.Text_Test_Not_Pass + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}" + "＞"
                     + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnection")}" + "≥"+ $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");
            // UVR > UVW ≥ DLV, so DLV is the lower bound for both the LVD chain and the UVW chain;
            // for example 49 > 47 ≥ 44 with the DLV above.
            if (!(UVR > UVW && UVW >= DLV))
                throw new VerifyException(Resources.Language.Resources.Text_Test_Not_Pass + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm_Recovery")}" + "＞"
                    + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm")}" + "≥" + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");
            // Links the two sides: BVR, the bottom of the charging chain, must exceed LVR. With
            // the numbers above, the whole set runs 58 > 57 ≥ 56.4 ≥ 56.4 ≥ 54 > 50 > 48 > 46 ≥
            // 44.
            if (!(BVR > LVR))
                throw new VerifyException(Resources.Language.Resources.Text_Test_Not_Pass + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}" + "＞"
                     + $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}");

            // Returns true when the point failed its limit check, the reverse of the outer
            // method's result. Only VerifyException is caught, and its message goes into the
            // point's "info_" cell when that cell exists. A passing check leaves the info cell
            // unchanged. The parameters shadow the fields of the same names.
            async Task<bool> VerifyPointLimits(string value, Guid id, RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager, string pointId, Dictionary<string, CollectionPoint2> pointDict, Dictionary<string, PointCell> cellDict)
            {
                var hasError = false;
                try
                {
                    await VerifyHelper.VerifyUpLo3(value, id, realTimeDataCenter, pointManager, stationManager, pointId, pointDict);                                  
                }
                catch (VerifyException ex)
                {
                    hasError = true;
                    if (cellDict.TryGetValue($"info_{pointId}", out var rcell))
                    {
                        rcell.Value = ex.Message;
                    }
                }
                return hasError;
            }

            // Failures are OR-ed together instead of returning at the first one, so every failing
            // point gets its message in the info column in a single pass. Each call is awaited in
            // turn.
            var hasError = false;
            hasError |= await VerifyPointLimits(ovd, station.Id, realTimeDataCenter, pointManager, stationManager, "OVD", pointDict, cellDict);               
            hasError |= await VerifyPointLimits(ovd, station.Id, realTimeDataCenter, pointManager, stationManager, "OVD", pointDict, cellDict);               
            hasError |= await VerifyPointLimits(clv, station.Id, realTimeDataCenter, pointManager, stationManager, "CLV", pointDict, cellDict);             
            hasError |= await VerifyPointLimits(ovr, station.Id, realTimeDataCenter, pointManager, stationManager, "OVR", pointDict, cellDict);              
            hasError |= await VerifyPointLimits(ecv, station.Id, realTimeDataCenter, pointManager, stationManager, "ECV", pointDict, cellDict);             
            hasError |= await VerifyPointLimits(bcv, station.Id, realTimeDataCenter, pointManager, stationManager, "BCV", pointDict, cellDict);               
            hasError |= await VerifyPointLimits(fcv, station.Id, realTimeDataCenter, pointManager, stationManager, "FCV", pointDict, cellDict);             
            hasError |= await VerifyPointLimits(bvr, station.Id, realTimeDataCenter, pointManager, stationManager, "BVR", pointDict, cellDict);            
            hasError |= await VerifyPointLimits(lvr, station.Id, realTimeDataCenter, pointManager, stationManager, "LVR", pointDict, cellDict);               
            hasError |= await VerifyPointLimits(uvr, station.Id, realTimeDataCenter, pointManager, stationManager, "UVR", pointDict, cellDict);              
            hasError |= await VerifyPointLimits(uvw, station.Id, realTimeDataCenter, pointManager, stationManager, "UVW", pointDict, cellDict);               
            hasError |= await VerifyPointLimits(lvd, station.Id, realTimeDataCenter, pointManager, stationManager, "LVD", pointDict, cellDict);              
            hasError |= await VerifyPointLimits(dlv, station.Id, realTimeDataCenter, pointManager, stationManager, "DLV", pointDict, cellDict);
            // True only when no limit check failed.
            return !hasError;
        }

        /// <summary>
        /// Checks the tempcmpcoe value on its own: it must not be null and must be numeric, and
        /// VerifyHelper.VerifyUpLo2 then checks it against its limits. None of these calls is
        /// wrapped in a catch, so a failure reaches the caller as an exception.
        /// </summary>
        async Task<bool> VerifyCore2()
        {
            var tempcmpcoeCP = pointDict["tempcmpcoe"];
            var tempcmpcoe = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_tempcmpcoe")?.ToString();
            // The number check's message takes its field label from a resource, rather than from
            // the point Name used in the null check.
            ThrowHelper.CheckNull(tempcmpcoe, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), tempcmpcoeCP.Name));
            ThrowHelper.CheckNumber(tempcmpcoe, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), Application.Current.FindResourceSafe<string>("Text_BatteryContent_Temperature_Compensation_Factor")));
            await VerifyHelper.VerifyUpLo2(tempcmpcoe, station.Id, realTimeDataCenter, pointManager, stationManager, pointDict["tempcmpcoe"]);
            return true;
        }

        /// <summary>
        /// Reads every displayed point from the device into its cell. VLEVEL, crtrattedbatvolt and
        /// VTYPE are read first and in that order, because the VTYPE result sets the
        /// sysdeviceparareservel visibility. The loop then reads the remaining points one at a
        /// time.
        /// </summary>
        async Task ReadCore()
        {
            Guid id = station.Id;
            var pointList = pointDict.Values;
            // The ModelLimitations value is read once and passed to every ReadCore2 call, along
            // with the point, its raw data and its cell.
            var productValue = await StationManagerExtensions.ReadOne(id, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

            //Level
            var cpLevel = pointDict["VLEVEL"];
            var levelData = await stationManager.Read(id, cpLevel);
            var levelCell = cellDict["current_VLEVEL"];
            PointsViewModelExtensions.ReadCore2(levelData, cpLevel, levelCell, productValue);

            ////get actual_voltageLevel
            var cppcrtrattedbatvolt = pointDict["crtrattedbatvolt"];
            var voltData = await stationManager.Read(id, cppcrtrattedbatvolt);
            // Convert.ChangeType needs an IConvertible value, so a null result from GetData throws
            // InvalidCastException and aborts the read.
            actual_voltageLevel = (double)Convert.ChangeType(voltData.GetData(out var _), typeof(double));

            //Type
            var cpType = pointDict["VTYPE"];
            var typeData = await stationManager.Read(id, cpType);
            var typeCell = cellDict["current_VTYPE"];
            PointsViewModelExtensions.ReadCore2(typeData, cpType, typeCell, productValue);
            // CheckIsCustomBatteryType throws VerifyException when the VTYPE value has no matching
            // description; otherwise it returns true only for the "User" description.
            sysdeviceparareservel_visability = PointMapper.CheckIsCustomBatteryType((double)Convert.ChangeType(typeData.GetData(out var _), typeof(double)), cpType);

            // These four keys exist only when sysdeviceparareservel passed the lithium battery
            // filter in LoadPoints; otherwise this indexing throws KeyNotFoundException.
            cellDict["lb_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
            cellDict["current_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
            cellDict["unit_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
            cellDict["info_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;

            // VLEVEL and VTYPE are skipped because they were read above. Points without cells are
            // skipped as well, so every read in this loop has a cell to fill.
            foreach (var point in pointList)
            {
                if (point.PointId=="VLEVEL"||point.PointId=="VTYPE")
                    continue;

                if (!PointsViewModelExtensions.IsInLithiumBatteryPoints(point.PointId))
                    continue;

                if (!cellDict.TryGetValue("current_" + point.PointId, out var  cell)) continue;

                PointsViewModelExtensions.ReadCore2(await stationManager.Read(id, point), point, cell, productValue);
            }
        }

        /// <summary>
        /// Maps numeric VLEVEL and VTYPE values to entries of the point's description list through
        /// GetDisplayValue, whose tuple supplies a default text and an English text.
        /// </summary>
        internal static class PointMapper
        {
            /// <summary>
            /// Returns the text to show for a level value in the given locale. When the level's
            /// description is "Auto", the text comes instead from the description whose CH text
            /// equals the actual voltage followed by "V"; an actual value of 48 looks for "48V". No
            /// match, or no actual value, gives an empty string.
            /// </summary>
            public static string LevelToDisplay(double? voltageLevel, double? actual_voltageLevel, CollectionPoint2 cpLevel, string locale)
            {
                // A point without descriptions has nothing to display, so the empty string is
                // returned instead of the raw number.
                if (cpLevel == null || !cpLevel.HasDescription())
                {
                    return string.Empty;
                }

                // A level value that is missing from the descriptions throws
                // Err_Voltage_Level_Invalid.
                var temp = cpLevel.GetDisplayValue(voltageLevel)
                    ?? throw new VerifyException(Resources.Language.Resources.Err_Voltage_Level_Invalid);
                var (_, valueDefault, valueEN) = (temp.Item1, temp.Item2, temp.Item3);

                if (valueDefault == "Auto")
                {
                    // The actual voltage is formatted with the current culture, so a fractional
                    // value such as 48.5 must match the CH text exactly as that culture writes it.
                    if (actual_voltageLevel == null) return string.Empty;
                    //try get voltageLevel by actual_voltageLevel
                    var desc = cpLevel.GetDescription().Values.FirstOrDefault(i => i.CH == $"{actual_voltageLevel}V");
                    if (desc != null)
                    {
                        var _ = actual_voltageLevel;
                        string st = desc.CH;
                        valueEN = desc.EN;
                        valueDefault = st;
                    }
                    else return string.Empty;  // return no value if actual_voltageLevel is mismatched;
                }
                // Only "zh-Hans" selects the default text; "en" and any other locale get the
                // English text. A null choice falls back to the level number itself, such as "2"
                // for level 2.
                return locale switch
                {
                    "zh-Hans" => valueDefault,
                    "en" => valueEN,
                    _ => valueEN
                } ?? $"{voltageLevel}";
            }

            /// <summary>
            /// True when the level's description default text is "Auto"; a value with no
            /// description throws VerifyException.
            /// </summary>
            public static bool CheckIsAutoLevel(double? voltageLevel, CollectionPoint2 cpLevel) => (cpLevel.GetDisplayValue(voltageLevel) ?? throw new VerifyException(Resources.Language.Resources.Err_Battery_Type_Not_Matched)).Item2 == "Auto";
            /// <summary>
            /// True only for the "User" description. ReadCore, Export and Import use it to set
            /// sysdeviceparareservel_visability.
            /// </summary>
            public static bool CheckIsCustomBatteryType(double? batteryType, CollectionPoint2 cpType) => (cpType.GetDisplayValue(batteryType) ?? throw new VerifyException(Resources.Language.Resources.Err_Battery_Type_Not_Matched)).Item2 == "User";
        }


        /// <summary>
        /// Writes the edited values in three steps: the twelve points OVD to DLV as one batch
        /// sorted by address, then tempcmpcoe on its own, then sysdeviceparareservel when it is
        /// visible, with readback of the written points. It expects VerifyCore to have passed,
        /// since each value is parsed with double.Parse and empty text would throw.
        /// </summary>
        async Task WriteCore()
        {
            var id = station.Id;
            // Batch of point and raw-data pairs. A value whose conversion returns null is logged
            // and left out of the batch rather than stopping the write.
            var pll = new List<(CollectionPoint, RawPointData)>();
           
            // Each of the twelve blocks below follows the same pattern: read the cell text, parse
            // it as a double in the current culture, and convert it into raw register data using
            // the point's DataType, ControlFormula and optional BitArray box.
            string? ovd = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_OVD")?.ToString();
            var pl_ovd = RawPointData.From(pointDict["OVD"].DataType, pointDict["OVD"].ControlFormula, double.Parse(ovd), pointDict["OVD"].BitArray != null ? new BitArrayBox(pointDict["OVD"].BitArray, pointDict["OVD"].BitArrayDescription2).ToItem() : null);
            if (pl_ovd == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                pll.Add((pointDict["OVD"], pl_ovd));
            }

            string? clv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_CLV")?.ToString();
            var pl_clv = RawPointData.From(pointDict["CLV"].DataType, pointDict["CLV"].ControlFormula, double.Parse(clv), pointDict["CLV"].BitArray != null ? new BitArrayBox(pointDict["CLV"].BitArray, pointDict["CLV"].BitArrayDescription2).ToItem() : null);
            if (pl_clv == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                pll.Add((pointDict["CLV"], pl_clv));
            }

            string? ovr = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_OVR")?.ToString();
            var pl_ovr = RawPointData.From(pointDict["OVR"].DataType, pointDict["OVR"].ControlFormula, double.Parse(ovr), pointDict["OVR"].BitArray != null ? new BitArrayBox(pointDict["OVR"].BitArray, pointDict["OVR"].BitArrayDescription2).ToItem() : null);
            if (pl_ovr == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                pll.Add((pointDict["OVR"], pl_ovr));
            }

            string? ecv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_ECV")?.ToString();
            var pl_ecv = RawPointData.From(pointDict["ECV"].DataType, pointDict["ECV"].ControlFormula, double.Parse(ecv), pointDict["ECV"].BitArray != null ? new BitArrayBox(pointDict["ECV"].BitArray, pointDict["ECV"].BitArrayDescription2).ToItem() : null);
            if (pl_ecv == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                pll.Add((pointDict["ECV"], pl_ecv));
            }

            string? bcv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_BCV")?.ToString();
            var pl_bcv = RawPointData.From(pointDict["BCV"].DataType, pointDict["BCV"].ControlFormula, double.Parse(bcv), pointDict["BCV"].BitArray != null ? new BitArrayBox(pointDict["BCV"].BitArray, pointDict["BCV"].BitArrayDescription2).ToItem() : null);
            if (pl_bcv == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                pll.Add((pointDict["BCV"], pl_bcv));
            }

            string? fcv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_FCV")?.ToString();
            var pl_fcv = RawPointData.From(pointDict["FCV"].DataType, pointDict["FCV"].ControlFormula, double.Parse(fcv), pointDict["FCV"].BitArray != null ? new BitArrayBox(pointDict["FCV"].BitArray, pointDict["FCV"].BitArrayDescription2).ToItem() : null);
            if (pl_fcv == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                pll.Add((pointDict["FCV"], pl_fcv));
            }

            string? hoe = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_BVR")?.ToString();
            var pl_hoe = RawPointData.From(pointDict["BVR"].DataType, pointDict["BVR"].ControlFormula, double.Parse(hoe), pointDict["BVR"].BitArray != null ? new BitArrayBox(pointDict["BVR"].BitArray, pointDict["BVR"].BitArrayDescription2).ToItem() : null);
            if (pl_hoe == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                pll.Add((pointDict["BVR"], pl_hoe));
            }

            string? lvr = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_LVR")?.ToString();
            var pl_lvr = RawPointData.From(pointDict["LVR"].DataType, pointDict["LVR"].ControlFormula, double.Parse(lvr), pointDict["LVR"].BitArray != null ? new BitArrayBox(pointDict["LVR"].BitArray, pointDict["LVR"].BitArrayDescription2).ToItem() : null);
            if (pl_lvr == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                pll.Add((pointDict["LVR"], pl_lvr));
            }

            string? uvr = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_UVR")?.ToString();
            var pl_uvr = RawPointData.From(pointDict["UVR"].DataType, pointDict["UVR"].ControlFormula, double.Parse(uvr), pointDict["UVR"].BitArray != null ? new BitArrayBox(pointDict["UVR"].BitArray, pointDict["UVR"].BitArrayDescription2).ToItem() : null);
            if (pl_uvr == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                pll.Add((pointDict["UVR"], pl_uvr));
            }

            string? uvw = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_UVW")?.ToString();
            var pl_uvw = RawPointData.From(pointDict["UVW"].DataType, pointDict["UVW"].ControlFormula, double.Parse(uvw), pointDict["UVW"].BitArray != null ? new BitArrayBox(pointDict["UVW"].BitArray, pointDict["UVW"].BitArrayDescription2).ToItem() : null);
            if (pl_uvw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                pll.Add((pointDict["UVW"], pl_uvw));
            }

            string? lvd = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_LVD")?.ToString();
            var pl_lvd = RawPointData.From(pointDict["LVD"].DataType, pointDict["LVD"].ControlFormula, double.Parse(lvd), pointDict["LVD"].BitArray != null ? new BitArrayBox(pointDict["LVD"].BitArray, pointDict["LVD"].BitArrayDescription2).ToItem() : null);
            if (pl_lvd == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                pll.Add((pointDict["LVD"], pl_lvd));
            }

            string? dlv = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_DLV")?.ToString();
            var pl_dlv = RawPointData.From(pointDict["DLV"].DataType, pointDict["DLV"].ControlFormula, double.Parse(dlv), pointDict["DLV"].BitArray != null ? new BitArrayBox(pointDict["DLV"].BitArray, pointDict["DLV"].BitArrayDescription2).ToItem() : null);
            if (pl_dlv == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                pll.Add((pointDict["DLV"], pl_dlv));
            }

            // OrderBy is deferred, so ordered re-sorts pll on each use; pll no longer changes, so
            // every use sees the same order. For example, addresses 120, 100 and 110 are written
            // starting at 100. If every conversion returned null, the batch is empty and First
            // throws InvalidOperationException.
            var ordered = pll.OrderBy(i => i.Item1.Address);
            // The whole batch is written from the lowest address using that point's RegisterType,
            // so it is sent under a single register type.
            await stationManager.WriteSome(id, ordered.First().Item1.RegisterType, ordered.First().Item1.Address, ordered);


            // tempcmpcoe is written on its own with Write rather than in the batch, then read back
            // through ReadbackPoint using all of the station's point collections.
            var tempcmpcoeCP = pointDict["tempcmpcoe"];
            string? tempcmpcoe = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_tempcmpcoe")?.ToString();
            var ct = RawPointData.From(tempcmpcoeCP.DataType, tempcmpcoeCP.ControlFormula, double.Parse(tempcmpcoe), tempcmpcoeCP.BitArray != null ? new BitArrayBox(tempcmpcoeCP.BitArray, tempcmpcoeCP.BitArrayDescription2).ToItem() : null);
            if (ct == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                await stationManager.Write(id, tempcmpcoeCP, ct.Raw.ToArray());
                if (pointManager.TryGetPoints2(id, out var statisticalMaterials, out var playloadCollectionPoints, out var actionPoints, out var gridCollectionPoints, out var batteryPlanPoints))
                {
                    await stationManager.ReadbackPoint(id, tempcmpcoeCP, statisticalMaterials, playloadCollectionPoints, actionPoints, gridCollectionPoints, batteryPlanPoints);
                }
            }
            CollectionPoint2? tempCP = null;
            // sysdeviceparareservel is written only while the last read or imported VTYPE maps to
            // "User". Its cell text is parsed directly, because neither verification method checks
            // it.
            if (sysdeviceparareservel_visability)
            {
                tempCP = pointDict["sysdeviceparareservel"];
                double batteryType = double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_sysdeviceparareservel")?.ToString());
                var ctt = RawPointData.From(tempCP.DataType, tempCP.ControlFormula, batteryType, tempCP.BitArray != null ? new BitArrayBox(tempCP.BitArray, tempCP.BitArrayDescription2).ToItem() : null);
                if (ctt == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    await stationManager.Write(id, tempCP, ctt.Raw.ToArray());
                    if (pointManager.TryGetPoints2(id, out var statisticalMaterials, out var playloadCollectionPoints, out var actionPoints, out var gridCollectionPoints, out var batteryPlanPoints))
                    {
                        await stationManager.ReadbackPoint(id, tempCP, statisticalMaterials, playloadCollectionPoints, actionPoints, gridCollectionPoints, batteryPlanPoints);
                    }
                }
                tempCP = null;
            }

            // After the batch, the ReadbackPoint entries of each batch point are read back using
            // all of the station's points combined.
            if (pointManager.TryGetPoints2(id, out var g, out var p, out var a, out var g2, out var b))
            {
                var points = CollectionPointExtension.ConcatAllPoints(g, p, a, g2, b);
                // The cast to CollectionPoint2 holds because every batch entry came from
                // pointDict.
                foreach (var cr in from pl in ordered
                                   from cr in ((CollectionPoint2)pl.Item1).ReadbackPoint
                                   select cr)
                {
                    await stationManager.ReadbackPoint(id, cr, points);
                }
            }
        }

        #region import/export
        /// <summary>
        /// Explicit interface member that forwards to the internal override, so the interface and
        /// the base class share one implementation.
        /// </summary>
        Task ISettingContentViewModel.Loaded()
        {
            return Loaded();
        }

        /// <summary>
        /// Reads each displayed point from the device and returns its text for export, in the same
        /// order as ReadCore. The local tuple's names differ from the return type's, but tuples
        /// convert by position, so callers get title = PointId, value = Name, description =
        /// formatted value and defaultValue = Unit.
        /// </summary>
        public async Task<List<(string title, string value, string description, string defaultValue)>> Export()
        {
            Guid id = station.Id;
            var pointList = pointDict.Values;
            var results = new List<(string Address, string Name, string Value, string Unit)>();
            var productValue = await StationManagerExtensions.ReadOne(id, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

            ////Level
            var cpLevel = pointDict["VLEVEL"];
            var data = await stationManager.Read(id, cpLevel);
            var cell = cellDict["current_VLEVEL"];
            results.Add((cpLevel.PointId, cpLevel.Name, PointsViewModelExtensions.ReadCore2ToString(data, cpLevel, cell, productValue), cpLevel.Unit));

            ////get actual_voltageLevel
            var cppcrtrattedbatvolt = pointDict["crtrattedbatvolt"];
            var data2 = await stationManager.Read(id, cppcrtrattedbatvolt);
            // As in ReadCore, Export refreshes actual_voltageLevel here and the
            // sysdeviceparareservel visibility below, so exporting changes the same state that a
            // read does.
            actual_voltageLevel = (double)Convert.ChangeType(data2.GetData(out var _), typeof(double));

            //Type
            var cpType = pointDict["VTYPE"];
            var data3 = await stationManager.Read(id, cpType);
            var cell2 = cellDict["current_VTYPE"];
            results.Add((cpType.PointId, cpType.Name, PointsViewModelExtensions.ReadCore2ToString(data3, cpType, cell2, productValue), cpType.Unit));
            sysdeviceparareservel_visability = PointMapper.CheckIsCustomBatteryType((double)Convert.ChangeType(data3.GetData(out var _), typeof(double)), cpType);

            cellDict["lb_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
            cellDict["current_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
            cellDict["unit_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
            cellDict["info_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;

            foreach (var point in pointList)
            {
                if (point.PointId == "VLEVEL" || point.PointId == "VTYPE")
                    continue;

                if (!PointsViewModelExtensions.IsInLithiumBatteryPoints(point.PointId))
                    continue;

                if (!cellDict.TryGetValue("current_" + point.PointId, out var cell3)) continue;

                var data4 = await stationManager.Read(id, point);
                results.Add((point.PointId, point.Name, PointsViewModelExtensions.ReadCore2ToString(data4, point, cell3, productValue), point.Unit));
            }
            return results;
        }

        /// <summary>
        /// Puts imported texts into the grid, verifies them and writes them to the device. Texts
        /// are keyed by PointId, and every displayed point needs an entry or the indexer throws
        /// KeyNotFoundException. Unlike Write, no progress dialog or pool suspension wraps this
        /// sequence.
        /// </summary>
        public async Task Import(string language, IDictionary<string, string> values)
        {
            Guid id = station.Id;
            // Only whether the station has points matters here; the outputs are discarded.
            if (!pointManager.TryGetPoints2(id, out var _, out var _, out var _, out var _, out var _))
            {
                logger.LogWarning("Station<{station}> do not has points.", station.Name);
                return;
            }
            var pointList = pointDict.Values;
            var productValue = await StationManagerExtensions.ReadOne(id, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

            // Get the level value.
            {
                var cp = pointDict["VLEVEL"];
                var vs = values["VLEVEL"];
                if (!string.IsNullOrEmpty(cp.Unit))
                {
                    // A trailing unit is cut off at its first occurrence: with Unit "V", "57.6V"
                    // becomes "57.6". Text that does not contain the unit is kept whole.
                    vs = vs.Substring(0, vs.IndexOf(cp.Unit) < 0 ? vs.Length : vs.IndexOf(cp.Unit));
                }
                // GetValueByDescription turns described text in the given language back into a
                // value before the limit check.
                vs = cp.GetValueByDescription(vs, language);
                // This check is not wrapped in a catch, so any exception from it ends the import
                // before anything is written.
                await VerifyHelper.VerifyUpLo3(vs, id, realTimeDataCenter, pointManager, stationManager, cp);
                // FromString builds raw data from the text using both ControlFormula and
                // PollFormula. ReadCore2 then fills the cell from it just as it would from a
                // device read.
                var raw = RawPointData.FromString(
                    cp.DataType,
                    vs,
                    cp.BitArray != null ? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem() : null, 
                    cp.ControlFormula,
                    cp.PollFormula);
                var data = raw;
                ////Level
                {
                    var cell = cellDict["current_VLEVEL"];
                    PointsViewModelExtensions.ReadCore2(data, cp, cell, productValue);
                }
                // Calculate actual_voltageLevel after set level value
                {
                    // get actual_voltageLevel
                    var cppcrtrattedbatvolt = pointDict["crtrattedbatvolt"];
                    // actual_voltageLevel is refreshed from the device here, not from the imported
                    // texts.
                    var data2 = await stationManager.Read(id, cppcrtrattedbatvolt);
                    actual_voltageLevel = (double)Convert.ChangeType(data2.GetData(out var _), typeof(double));                
                }
            }
            // Get the type value.
            {
                var cp = pointDict["VTYPE"];
                var vs = values["VTYPE"];
                if (!string.IsNullOrEmpty(cp.Unit))
                {
                    vs = vs.Substring(0, vs.IndexOf(cp.Unit) < 0 ? vs.Length : vs.IndexOf(cp.Unit));
                }
                vs = cp.GetValueByDescription(vs, language);
                await VerifyHelper.VerifyUpLo3(vs, id, realTimeDataCenter, pointManager, stationManager, cp);
                var raw = RawPointData.FromString(
                    cp.DataType,
                    vs,
                    cp.BitArray != null? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2).ToItem():null,
                    cp.ControlFormula,
                    cp.PollFormula);
                var data = raw;
                ////Type
                {
                    var cell = cellDict["current_VTYPE"];
                    PointsViewModelExtensions.ReadCore2(data, cp, cell, productValue);
                    // The imported VTYPE, not the device's, decides the sysdeviceparareservel
                    // visibility and therefore whether WriteCore writes that point.
                    sysdeviceparareservel_visability = PointMapper.CheckIsCustomBatteryType((double)Convert.ChangeType(data.GetData(out var _), typeof(double)), cp);

                    cellDict["lb_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
                    cellDict["current_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
                    cellDict["unit_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
                    cellDict["info_sysdeviceparareservel"].Visibility = sysdeviceparareservel_visability;
                    
                }
            }
            // Regenerate cellDict exclude level & type value by new value.
            foreach (var point in pointList)
            {
                if (point.PointId == "VLEVEL" || point.PointId == "VTYPE")
                    continue;

                if (!PointsViewModelExtensions.IsInLithiumBatteryPoints(point.PointId))
                    continue;

                if (!cellDict.TryGetValue("current_" + point.PointId, out var cell))
                    continue;

                // Each remaining displayed point needs its own entry in values.
                var vs = values[point.PointId];
                if (!string.IsNullOrEmpty(point.Unit))
                {
                    vs = vs.Substring(0, vs.IndexOf(point.Unit) < 0 ? vs.Length : vs.IndexOf(point.Unit));
                }
                vs = point.GetValueByDescription(vs, language);
                await VerifyHelper.VerifyUpLo3(vs, id, realTimeDataCenter, pointManager, stationManager, point);
                var raw = RawPointData.FromString(
                    point.DataType,
                    vs,
                    point.BitArray != null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null, 
                    point.ControlFormula,
                    point.PollFormula);
                // The imported value goes into the cell, so the later VerifyCore and WriteCore act
                // on imported values exactly as they would on hand-edited ones.
                PointsViewModelExtensions.ReadCore2(raw, point, cell, productValue);
            }

            // Same verify, write, clear and read-back order as Write. A failed limit check leaves
            // messages in the info cells and throws Error_Settings_Verify.
            if (!await VerifyCore())
            {
                throw new VerifyException(Resources.Language.Resources.Error_Settings_Verify);
            }
            await VerifyCore2();
            await WriteCore();

            //cleanCells
            PointsViewModelExtensions.CleanValues(this.cellDict);
            // Cells are cleared before this read-back so the grid shows device values after the
            // import.
            await ReadCore();
        }
        #endregion
    }
}
