/*
 * Shows a station's non-lithium battery points as a four-column grid of cells and moves their
 * values between the grid and the device. Loaded builds pointDict and cellDict from the station's
 * battery plan points. Every later step looks values up in those two dictionaries by PointId or by
 * a prefixed cell key, so Loaded must run first, or Read stops on its missing-points check. Read
 * and Write run inside a progress dialog and suspend the station's polling pool while they talk to
 * the device. Write and Import share one path: VerifyCore, WriteCore, clearing the cells, then
 * ReadCore, so the grid ends up showing what the device now holds.
 */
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
using System.Windows;
using System.Windows.Input;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// Battery page for products without lithium types and without default values: reads the
    /// voltage level, battery type and voltage thresholds, checks their order and per-point limits,
    /// writes them back and reads them again; import and export use the same points.
    /// </summary>
    internal class BatterySettingContent2ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        // Thresholds in the order they are checked and written.
        private static readonly string[] Thresholds = [SpecialIds.OVD, SpecialIds.CLV, SpecialIds.OVR, SpecialIds.ECV, SpecialIds.BCV, SpecialIds.FCV, SpecialIds.BVR, SpecialIds.LVR, SpecialIds.UVR, SpecialIds.UVW, SpecialIds.LVD, SpecialIds.DLV];

        private readonly SimpleWindow ownerWin;
        private readonly Station station;
        private readonly RealTimeDataCenter realTimeDataCenter;
        private readonly PointManager pointManager;
        private readonly IStationManager stationManager;
        private readonly ILogger logger;
        private readonly string group;
        /// <summary>
        /// Set only while Loaded runs, so a nested call returns at once instead of rebuilding the
        /// dictionaries mid-build.
        /// </summary>
        private bool loading;
        private string title = string.Empty;
        /// <summary>
        /// Flat list of every cell that is bound to the view; LoadPoints rebuilds it from
        /// cellDict.Values.
        /// </summary>
        private List<PointCell> pointCells;
        /// <summary>
        /// Keyed by prefix plus PointId (lb_, current_, unit_, info_). It starts empty, so lookups
        /// before Loaded find nothing.
        /// </summary>
        private Dictionary<string, PointCell> cellDict = new Dictionary<string, PointCell>();
        /// <summary>
        /// Starts empty, so Read before Loaded fails the missing-points check instead of reading
        /// nothing.
        /// </summary>
        private Dictionary<string, CollectionPoint2> pointDict = new Dictionary<string, CollectionPoint2>();

        public BatterySettingContent2ViewModel(SimpleWindow ownerWin, Station station, RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager, ILogger<BatterySettingContent2ViewModel> logger, string group = null)
        {
            this.ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));
            this.station = station ?? throw new ArgumentNullException(nameof(station));
            this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Null means every group is kept; otherwise LoadPoints keeps only points whose
            // GroupName equals this value exactly.
            this.group = group;
        }

        public string Title { get => title; set => SetProperty(ref title, value); }

        public List<PointCell> PointCells { get => pointCells; set => SetProperty(ref pointCells, value); }

        /// <summary>
        /// Each get builds a new command object that wraps the same method.
        /// </summary>
        public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(OnLoaded);
        public ICommand ReadCommand => new AsyncAnotherCommandImplementation(Read);
        public ICommand WriteCommand => new AsyncAnotherCommandImplementation(Write);

        /// <summary>
        /// Loaded passes true so the success message box is not shown when the page opens.
        /// </summary>
        async Task OnLoaded(object? obj) => await Read(true);

        async Task Read(object? obj) => await Read(false);

        async Task Read(bool onLoaded)
        {
            await Application.Current.ShowProgressDialogTask(async ph =>
            {
                // All twelve thresholds plus VLEVEL and VTYPE must be present before anything is
                // suspended or cleared. A station whose plan lacks one fails here, with the pool
                // untouched and the cells unchanged.
                if (!Thresholds.Append(SpecialIds.VLEVEL).Append(SpecialIds.VTYPE).All(pointDict.ContainsKey))
                    throw new VerifyException(Resources.Language.Resources.Err_Battery_Missing_Points);
                try
                {
                    // Clearing first means a read that fails part-way leaves empty cells rather
                    // than stale ones.
                    cellDict.CleanValues();
                    await stationManager.SuspendPool(station.CommConfig.Value, false);
                    await ReadCore();
                }
                finally
                {
                    // Runs even when SuspendPool or ReadCore throws, so polling is never left
                    // suspended by this method.
                    stationManager.ResumePool(station.CommConfig.Value);
                }
            }, () => CheckAllowComm(),
            exFormatter: ex => ex.GetFriendlyError(Resources.Language.Resources.Text_Read_Failed),
            exHandler: (ex, err) => logger.LogError(ex, err),
            success: () =>
            {
                if (!onLoaded)
                    Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Text_Read_Success);
            });
        }

        async Task Write(object? obj)
        {
            await Application.Current.ShowProgressDialogTask(async ph =>
            {
                try
                {
                    await stationManager.SuspendPool(station.CommConfig.Value, false);
                    // Verification runs after suspending, inside the try, so a failed check still
                    // reaches ResumePool. A false result means a per-point limit failed and its
                    // message is already in an info cell.
                    if (!await VerifyCore())
                        throw new VerifyException(Resources.Language.Resources.Error_Settings_Verify);
                    await WriteCore();
                    // The cells are cleared and re-read from the device, so after a successful
                    // write the grid shows device values, not the typed text.
                    cellDict.CleanValues();
                    await ReadCore();
                }
                finally
                {
                    stationManager.ResumePool(station.CommConfig.Value);
                }
            }, () => CheckAllowComm(),
            exFormatter: ex => ex.GetFriendlyError(Resources.Language.Resources.Text_Send_Failed),
            exHandler: (ex, err) => logger.LogError(ex, err),
            success: () => Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Text_Send_Success));
        }

        /// <summary>
        /// Used as the progress dialog's precondition. It returns true only when AllowComm is set;
        /// otherwise it throws with a fixed English message instead of returning false.
        /// </summary>
        Task<bool> CheckAllowComm()
        {
            if (!station.AllowComm)
                throw new Exception("Communication is not allowed at the station.");
            return Task.FromResult(true);
        }

        internal override Task Loaded()
        {
            if (loading)
                return Task.CompletedTask;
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
            return Task.CompletedTask;
        }

        /// <summary>
        /// The interface member forwards to the internal override, so both entry points share the
        /// same reentrancy guard.
        /// </summary>
        Task ISettingContentViewModel.Loaded() => Loaded();

        /// <summary>
        /// One row per non-lithium battery point: label, value, unit and info cells keyed lb_,
        /// current_, unit_ and info_ followed by the PointId.
        /// </summary>
        void LoadPoints()
        {
            // Only the fifth out value, the battery plan points, is used. Without points, both
            // dictionaries keep their previous contents.
            if (!pointManager.TryGetPoints2(station.Id, out _, out _, out _, out _, out var batteryPlanPoints))
            {
                logger.LogWarning("Station<{station}> do not has points.", station.Name);
                return;
            }

            // ToDictionary throws if two kept points share a PointId.
            pointDict = batteryPlanPoints.Cast<CollectionPoint2>()
                .Where(i => group == null || i.GroupName.Equals(group))
                .Where(i => i.PointId.IsInNonLithiumBatteryPoints())
                .ToDictionary(i => i.PointId);
            cellDict = new Dictionary<string, PointCell>();
            int row = 0;
            foreach (var point in pointDict.Values)
            {
                var vm = point.GetDisplayValueViewModel();
                var type = GroupTablePointViewModel.ConvertToType(point);
                cellDict.Add($"lb_{point.PointId}", new PointCell(point.PointId, point.Name) { Type = -1, Row = row, Column = 0, Value = point.Name, Visibility = point.PlatformDisplayConfig, Remark = point.Remark });
                cellDict.Add($"current_{point.PointId}", new PointCell(point.PointId, point.Name)
                {
                    // Level and type are shown read-only, as on pages 0 and 4.
                    Type = type + (point.PlatformEditConfig && !(point.PointId is SpecialIds.VLEVEL or SpecialIds.VTYPE) ? 0 : 1),
                    Row = row,
                    Column = 1,
                    Value = "",
                    ValueDescriptions = vm == null ? null : new CacheableList<ComboxItemViewModel<string>>(vm.ToList(), new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id)),
                    Visibility = point.PlatformDisplayConfig,
                });
                cellDict.Add($"unit_{point.PointId}", new PointCell(point.PointId, point.Name) { Row = row, Column = 2, Value = point.Unit ?? string.Empty, Visibility = point.PlatformDisplayConfig });
                // Type -6 marks the info cell that the limit check in VerifyCore writes its
                // failure text into.
                cellDict.Add($"info_{point.PointId}", new PointCell(point.PointId, point.Name) { Type = -6, Row = row, Column = 3, Value = string.Empty, Visibility = point.PlatformDisplayConfig });
                // One row per point, so the row index equals the point's position in
                // pointDict.Values.
                row++;
            }
            PointCells = cellDict.Values.ToList();
        }

        /// <summary>
        /// Every threshold must be a number; the charge chain OVD＞CLV≥ECV≥BCV≥FCV＞BVR＞LVR, OVD＞OVR,
        /// LVR＞LVD≥DLV and UVR＞UVW≥DLV must hold (else a VerifyException), and each value must lie
        /// within its point's limits (a failure is written to the point's info cell and false is
        /// returned).
        /// </summary>
        internal async Task<bool> VerifyCore()
        {
            // Numbers parsed from the cells. The order checks below read them from here, never
            // from the cells again.
            var v = new Dictionary<string, double>();
            foreach (var id in Thresholds)
            {
                var text = cellDict.GetValueFromCellDict(CellPrefix.Current + id)?.ToString();
                // The first empty or non-numeric threshold throws, naming that point, and no later
                // threshold is checked.
                ThrowHelper.CheckNullOrEmpty(text, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict[id].Name));
                v[id] = ThrowHelper.CheckNumber(text, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict[id].Name));
            }
            string T(string key) => Application.Current.FindResourceSafe<string>(key);
            // A passing set, for example: OVD 15.0 > CLV 14.8 ≥ ECV 14.6 ≥ BCV 14.4 ≥ FCV 13.8 >
            // BVR 13.2. Equal neighbours pass only where the relation is ≥; CLV equal to OVD
            // fails.
            if (!(v["OVD"] > v["CLV"] && v["CLV"] >= v["ECV"] && v["ECV"] >= v["BCV"] && v["BCV"] >= v["FCV"] && v["FCV"] > v["BVR"]))
                throw new VerifyException(Resources.Language.Resources.Text_Test_Not_Pass + T("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage") + "＞" + T("Text_BatteryContent_Battery_Charging_Limit") + "≥" + T("Text_BatteryContent_Battery_Equilibrium_Voltage") + "≥" + T("Text_BatteryContent_Battery_Hoist_Voltage") + "≥" + T("Text_BatteryContent_Battery_Floating_Voltage") + "＞" + T("Text_BatteryContent_Battery_Hoist_Recover_Voltage"));
            if (!(v["OVD"] > v["OVR"]))
                throw new VerifyException(Resources.Language.Resources.Text_Test_Not_Pass + T("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage") + "＞" + T("Text_BatteryContent_Battery_Overpressure_Disconnect_Recover_Voltage"));
            // For example, LVR 12.6 > LVD 11.1 ≥ DLV 10.8 passes. LVD equal to LVR fails.
            if (!(v["LVR"] > v["LVD"] && v["LVD"] >= v["DLV"]))
                throw new VerifyException(Resources.Language.Resources.Text_Test_Not_Pass + T("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery") + "＞" + T("Text_BatteryContent_Battery_Low_Voltage_Disconnection") + "≥" + T("Text_BatteryContent_Battery_Discharge_Limits"));
            // DLV is the lower bound of both the LVD chain and the UVW chain.
            if (!(v["UVR"] > v["UVW"] && v["UVW"] >= v["DLV"]))
                throw new VerifyException(Resources.Language.Resources.Text_Test_Not_Pass + T("Text_BatteryContent_Battery_Undervoltage_Alarm_Recovery") + "＞" + T("Text_BatteryContent_Battery_Undervoltage_Alarm") + "≥" + T("Text_BatteryContent_Battery_Discharge_Limits"));
            // This links the two chains: with BVR 13.2, LVR must be below 13.2, for example 12.6.
            if (!(v["BVR"] > v["LVR"]))
                throw new VerifyException(Resources.Language.Resources.Text_Test_Not_Pass + T("Text_BatteryContent_Battery_Hoist_Recover_Voltage") + "＞" + T("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery"));

            var hasError = false;
            // The loop never stops early, so every threshold outside its limits gets its own
            // info-cell message. A true result from the check counts as an error.
            foreach (var id in Thresholds)
                hasError |= await BatterySettingContent5ViewModel.CheckGreatThanZero($"{v[id]}", station.Id, realTimeDataCenter, pointManager, stationManager, id, pointDict, cellDict);
            return !hasError;
        }

        async Task ReadCore()
        {
            var id = station.Id;
            // The MODEL_LIMITATIONS value is read once and passed to every ReadCore2 call, which
            // takes it as an argument when filling each cell.
            var productValue = await StationManagerExtensions.ReadOne(id, i => i.PointId == SpecialIds.MODEL_LIMITATIONS, realTimeDataCenter, pointManager, stationManager);
            foreach (var point in pointDict.Values)
            {
                // LoadPoints gives every point a current_ cell, so a point is skipped here only if
                // cellDict was rebuilt without it.
                if (cellDict.TryGetValue(CellPrefix.Current + point.PointId, out var cell))
                    (await stationManager.Read(id, point)).ReadCore2(point, cell, productValue);
            }
        }

        /// <summary>
        /// Level and type are written one by one, merged into the register's current value as page
        /// 3 writes them; the thresholds in one batch from the lowest address, then the points
        /// each threshold lists for read-back are refreshed.
        /// </summary>
        async Task WriteCore()
        {
            var id = station.Id;
            foreach (var pointId in new[] { SpecialIds.VLEVEL, SpecialIds.VTYPE })
            {
                var point = pointDict[pointId];
                // VerifyCore does not check level and type, so an empty or non-numeric cell makes
                // double.Parse throw here, before any threshold is written.
                var raw = await stationManager.ConvertFromValue(id, point, double.Parse(cellDict.GetValueFromCellDict(CellPrefix.Current + pointId)?.ToString()!));
                // When no raw value can be produced, that point is skipped with a warning and the
                // loop goes on to the next one.
                if (raw == null)
                    logger.LogWarning("can not get value to bytes");
                else
                    await stationManager.Write(id, point, raw.Raw.ToArray());
            }
            // Thresholds whose text cannot be converted are dropped with a warning. Sorting by
            // Address makes batch[0] the lowest address; for example, points at 0x3004 and 0x3000
            // give a start of 0x3000.
            var batch = Thresholds.Select(i => (pointDict[i], ToRaw(pointDict[i]))).Where(i => i.Item2 != null)
                .Select(i => ((CollectionPoint)i.Item1, i.Item2!)).OrderBy(i => i.Item1.Address).ToList();
            if (batch.Count == 0)
                return;
            // The register type and start address both come from the lowest-addressed point.
            await stationManager.WriteSome(id, batch[0].Item1.RegisterType, batch[0].Item1.Address, batch);
            // The read-back runs against all five point groups, joined, because a threshold's
            // ReadbackPoint entries may name points outside the battery group. If no points are
            // found, the read-back is skipped.
            if (pointManager.TryGetPoints2(id, out var g, out var p, out var a, out var g2, out var b))
            {
                var points = CollectionPointExtension.ConcatAllPoints(g, p, a, g2, b);
                foreach (var cr in batch.SelectMany(i => ((CollectionPoint2)i.Item1).ReadbackPoint))
                    await stationManager.ReadbackPoint(id, cr, points);
            }
        }

        RawPointData? ToRaw(CollectionPoint2 point)
        {
            var text = cellDict.GetValueFromCellDict(CellPrefix.Current + point.PointId)?.ToString();
            // double.Parse throws on null or non-numeric text; Write reaches this only after
            // VerifyCore has parsed every threshold.
            var raw = RawPointData.From(point.DataType, point.ControlFormula, double.Parse(text), point.BitArray != null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
            if (raw == null)
                logger.LogWarning("can not get value to bytes");
            return raw;
        }

        /// <summary>
        /// Reads the device values of the page's points (pointId, name, value text, unit).
        /// </summary>
        public async Task<List<(string title, string value, string description, string defaultValue)>> Export()
        {
            // Values come from the device, not the cells, so the export reflects the device even
            // if the grid has unsent edits.
            var id = station.Id;
            var results = new List<(string title, string value, string description, string defaultValue)>();
            var productValue = await StationManagerExtensions.ReadOne(id, i => i.PointId == SpecialIds.MODEL_LIMITATIONS, realTimeDataCenter, pointManager, stationManager);
            foreach (var point in pointDict.Values)
            {
                // Rows follow the order of pointDict.Values; points without a current_ cell are
                // left out.
                if (cellDict.TryGetValue(CellPrefix.Current + point.PointId, out var cell))
                    results.Add((point.PointId, point.Name, (await stationManager.Read(id, point)).ReadCore2ToString(point, cell, productValue), point.Unit));
            }
            return results;
        }

        /// <summary>
        /// Fills the cells from the values (keyed by PointId, units and descriptions in the given
        /// language allowed), each checked against its limits, then verifies, writes and reads back.
        /// </summary>
        public async Task Import(string language, IDictionary<string, string> values)
        {
            // Unlike Read and Write, this neither suspends the polling pool nor shows its own
            // progress dialog.
            var id = station.Id;
            var productValue = await StationManagerExtensions.ReadOne(id, i => i.PointId == SpecialIds.MODEL_LIMITATIONS, realTimeDataCenter, pointManager, stationManager);
            foreach (var point in pointDict.Values)
            {
                if (!cellDict.TryGetValue(CellPrefix.Current + point.PointId, out var cell))
                    continue;
                // Indexing throws KeyNotFoundException when the input lacks a point's PointId, so
                // every point on the page must be supplied.
                var vs = values[point.PointId];
                if (!string.IsNullOrEmpty(point.Unit))
                    vs = vs.Substring(0, vs.IndexOf(point.Unit) < 0 ? vs.Length : vs.IndexOf(point.Unit));
                vs = point.GetValueByDescription(vs, language);
                // Each value is checked against its limits before it reaches a cell, so the first
                // out-of-range point stops the import with no cells changed after it.
                await VerifyHelper.VerifyUpLo3(vs, id, realTimeDataCenter, pointManager, stationManager, point);
                RawPointData.FromString(point.DataType, vs, point.BitArray != null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null, point.ControlFormula, point.PollFormula)
                    .ReadCore2(point, cell, productValue);
            }
            // The imported cells then go through the same order checks, write and read-back as
            // Write.
            if (!await VerifyCore())
                throw new VerifyException(Resources.Language.Resources.Error_Settings_Verify);
            await WriteCore();
            cellDict.CleanValues();
            await ReadCore();
        }
    }
}
