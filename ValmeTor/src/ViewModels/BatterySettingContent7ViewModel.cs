/*
 * Drives a battery-parameter settings grid for one station. Battery points, optionally limited to
 * one group, become rows of label, value, unit and message cells that are filled from the device,
 * checked, written back, exported or imported. LoadPoints, reached through Loaded and Update, must
 * run first, because every other path looks up cells and points by fixed keys. Reads, exports and
 * imports take the voltage-level filter from the device and then the battery type, narrow the
 * battery-type choices to that level, and enable or disable the dependent cells by battery
 * category. Read and Write run in a progress dialog with the station's polling pool suspended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CoreLib;
using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm.Models;
using CoreLib.Wpf.Mvvm.ViewModels;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using ValmeTor.ViewModels.Extension;
using Microsoft.Extensions.Logging;
using CoreLib.Wpf.ComponentModel;
using System.Windows.Threading;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// Implements the settings, export and import contracts. ISettingContentViewModel.Loaded is
    /// routed explicitly to the base Loaded override below.
    /// </summary>
    internal class BatterySettingContent7ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        #region Fields
        /// <summary>
        /// Owner window for the message boxes shown after a manual read or a successful write.
        /// </summary>
        private readonly SimpleWindow ownerWin;
        /// <summary>
        /// Supplies the Id used for every point lookup and device access, and the CommConfig passed
        /// to SuspendPool and ResumePool. Its AllowComm must be true or the dialog's start check
        /// throws.
        /// </summary>
        private readonly Models.Station station;
        /// <summary>
        /// Only passed through to ReadOne and the VerifyHelper range checks; no member of this
        /// class calls it directly.
        /// </summary>
        private readonly RealTimeDataCenter realTimeDataCenter;
        private readonly PointManager pointManager;
        private readonly IStationManager stationManager;
        private readonly ILogger logger;
        /// <summary>
        /// Group filter for battery points. Null keeps every battery point; otherwise IsInGroup
        /// keeps only points whose GroupName equals it exactly.
        /// </summary>
        private readonly string group;

        private string title = string.Empty;
        /// <summary>
        /// True only while Update runs, so a call that arrives before Update has finished returns
        /// without doing anything.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Backing field for PointCells; null until LoadPoints runs.
        /// </summary>
        private List<PointCell> pointCells;

        /// <summary>
        /// Cells keyed as prefix plus PointId, with prefixes lb_, current_, unit_ and info_ for
        /// columns 0 to 3, so the VTYPE value cell is current_VTYPE. LoadPoints fills it, and the
        /// rest of the class indexes it directly, getting KeyNotFoundException for any cell
        /// LoadPoints never made.
        /// </summary>
        private Dictionary<string, PointCell> cellDict = new Dictionary<string, PointCell>();
        /// <summary>
        /// Points keyed by PointId. LoadPoints replaces the whole dictionary, and Read refuses to
        /// start unless all sixteen keys it lists are present.
        /// </summary>
        private Dictionary<string, CollectionPoint2> pointDict = new Dictionary<string, CollectionPoint2>();

        /// <summary>
        /// Last value read from the VLEVELFilter point, set by ReadCore, Export and Import.
        /// BatteryTypeChanged formats it as the level key, so 24 becomes "24V".
        /// BatteryTypeMatchLevel uses it as its filter, and while it is null no type matches there.
        /// </summary>
        private double? vlevel_filter;


        /// <summary>
        /// Returned as the CanExecute of BatteryTypeChangedCommand. It is set false around every
        /// bulk fill of the cells and restored in finally blocks, so it returns to true even when a
        /// read, export or import throws.
        /// </summary>
        private bool batteryTypeTextCanUpdate = true;

        /// <summary>
        /// Holds the last visibility given to the four sysdeviceparareservel cells; it is written
        /// and read only in SetSysDeviceParaReservelVisability.
        /// </summary>
        private bool sysdeviceparareservel_visability = false;
        #endregion
        #region Ctor
        /// <summary>
        /// Every dependency except group is required and throws ArgumentNullException when null. A
        /// null group means no group filter.
        /// </summary>
        public BatterySettingContent7ViewModel(SimpleWindow ownerWin, Models.Station station, RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager, ILogger<BatterySettingContent7ViewModel> logger, string? group = null)
        {
            this.ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));
            this.station = station ?? throw new ArgumentNullException(nameof(station));
            this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.group = group;
        }
        #endregion
        #region Props
        public string Title { get => this.title; set => SetProperty(ref this.title, value); }

        /// <summary>
        /// Flat list of every cell, assigned once at the end of LoadPoints. Later reads and edits
        /// change the same cell objects in place, so the list itself is not reassigned.
        /// </summary>
        public List<PointCell>? PointCells { get => this.pointCells; set => SetProperty(ref this.pointCells, value); }


        /// <summary>
        /// Each get builds a new command object. Loading reads with onLoaded set, so the automatic
        /// first read shows no success message box.
        /// </summary>
        public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(OnLoaded);

        /// <summary>
        /// Attached in LoadPoints as the ClickCommand of the VTYPE value cell. Its CanExecute is
        /// the batteryTypeTextCanUpdate flag, which is false during bulk fills.
        /// </summary>
        public ICommand BatteryTypeChangedCommand => new AnotherCommandImplementation(BatteryTypeChanged, _ => this.batteryTypeTextCanUpdate);

        /// <summary>
        /// Manual read. Unlike the load path, a successful read here ends with a message box.
        /// </summary>
        public ICommand ReadCommand => new AsyncAnotherCommandImplementation(Read);

        /// <summary>
        /// Verifies, writes and reads back, all inside one progress dialog.
        /// </summary>
        public ICommand WriteCommand => new AsyncAnotherCommandImplementation(Write);
        #endregion

        private async Task OnLoaded(object obj)
        {
            await Read(true);
        }

        /// <summary>
        /// Sets the title from the station name and builds the grid. The loading flag is cleared in
        /// finally, so a failure in LoadPoints does not leave later calls blocked.
        /// </summary>
        private void Update(object obj)
        {
            if (this.loading) return;

            try
            {
                this.loading = true;

                Title = this.station.Name;

                LoadPoints();
            }
            finally
            {
                this.loading = false;
            }
        }

        /// <summary>
        /// Refills the dependent cells after the user picks a battery type. The category checks
        /// decide which cells are editable and what the reserved parameter is set to. The defaults
        /// for the displayed type text and the current voltage level then overwrite the twelve
        /// voltage cells.
        /// </summary>
        private void BatteryTypeChanged(object obj)
        {
            var pointBatteryType = this.pointDict["VTYPE"];
            // The value from the current_VTYPE cell is parsed as a double. A null value throws
            // ArgumentNullException and non-numeric text throws FormatException.
            var value = double.Parse(this.cellDict.GetValueFromCellDict("current_VTYPE")?.ToString()!);
            var pcell = this.cellDict["current_VTYPE"];

            // The three checks are tried in order, and a type that matches none of them leaves
            // every enable state unchanged. A value with no matching description entry makes the
            // check throw VerifyException.
            if (PointMapper.CheckIsCustomBatteryType(value, pointBatteryType))
            {
                //电池类型选择用户自定义，12电池参数允许设置，温度补偿系数允许设置，设备保留值允许设置
                Set12BatteryEnable(true);
                SetTempCmpcoeEnable(true);
                SetSysDeviceParaReservelEnable(true);
                SetSysDeviceParaReservelVisability(true);
                // For a custom type the reserved-parameter cell is also set to its enable value.
                SetSysDeviceParaReservelValueEnable();
            }
            else if (PointMapper.CheckIsNomalBattery(value, pointBatteryType))
            {
                //电池类型选择铅酸，12电池参数不允许设置，温度补偿系数允许设置，设备保留值不允许设置
                Set12BatteryEnable(false);
                SetTempCmpcoeEnable(true);
                SetSysDeviceParaReservelEnable(false);
                SetSysDeviceParaReservelVisability(false);
                // Lead-acid types set the reserved parameter to its disable value.
                SetSysDeviceParaReservelValueDisable();
            }
            else if (PointMapper.CheckIsLithium(value, pointBatteryType))
            {
                //电池类型选择锂电，12电池参数不允许设置，温度补偿系数不允许设置，设备保留值不允许设置
                Set12BatteryEnable(false);
                SetTempCmpcoeEnable(false);
                SetSysDeviceParaReservelEnable(false);
                SetSysDeviceParaReservelVisability(false);
                // For lithium types the reserved parameter is hidden and disabled, but its value
                // is still set to the enable value.
                SetSysDeviceParaReservelValueEnable();
                //温度补偿系数 = 0 
                PointCell pointCell = cellDict["current_tempcmpcoe"];
                // Set here so the cell holds 0 even when the default lookup below is skipped
                // because ValueText is empty.
                pointCell.Value = 0;
            }

            // ValueText, the selected type's displayed text, is passed unchanged as the type key
            // to GetDefaultValues. When it is empty no defaults are applied and the voltage cells
            // keep their current values.
            if (!string.IsNullOrEmpty(pcell.ValueText))
            {
                // With vlevel_filter 24 the level key is "24V"; before any level has been read it
                // is just "V".
                var dict = PointMapper.GetDefaultValues(pcell.ValueText, $"{vlevel_filter}V");

                //过压断开
                PointCell ovd = cellDict["current_OVD"];
                var value_ = dict["OVD"];
                // Each default is formatted with its own point's Decimals, and a null default
                // leaves the cell value null. The dictionary indexer throws KeyNotFoundException
                // if a key is absent from the defaults.
                ovd.Value = value_?.ToString(pointDict["OVD"].Decimals.DecimalsToFormatString());
                //充电限制
                PointCell clv = cellDict["current_CLV"];
                value_ = dict["CLV"];
                clv.Value = value_?.ToString(pointDict["CLV"].Decimals.DecimalsToFormatString());
                //过压恢复
                PointCell ovr = cellDict["current_OVR"];
                value_ = dict["OVR"];
                ovr.Value = value_?.ToString(pointDict["OVR"].Decimals.DecimalsToFormatString());
                //均衡充电电压
                PointCell ecv = cellDict["current_ECV"];
                value_ = dict["ECV"];
                ecv.Value = value_?.ToString(pointDict["ECV"].Decimals.DecimalsToFormatString());
                //提升电压
                PointCell bcv = cellDict["current_BCV"];
                value_ = dict["BCV"];
                bcv.Value = value_?.ToString(pointDict["BCV"].Decimals.DecimalsToFormatString());
                //浮充电压
                PointCell fcv = cellDict["current_FCV"];
                value_ = dict["FCV"];
                fcv.Value = value_?.ToString(pointDict["FCV"].Decimals.DecimalsToFormatString());
                //浮充返充恢复电压
                PointCell bvr = cellDict["current_BVR"];
                value_ = dict["BVR"];
                bvr.Value = value_?.ToString(pointDict["BVR"].Decimals.DecimalsToFormatString());
                //欠压恢复
                PointCell lvr = cellDict["current_LVR"];
                value_ = dict["LVR"];
                lvr.Value = value_?.ToString(pointDict["LVR"].Decimals.DecimalsToFormatString());
                //欠压报警恢复
                PointCell uvr = cellDict["current_UVR"];
                value_ = dict["UVR"];
                uvr.Value = value_?.ToString(pointDict["UVR"].Decimals.DecimalsToFormatString());
                //欠压报警
                PointCell uvw = cellDict["current_UVW"];
                value_ = dict["UVW"];
                uvw.Value = value_?.ToString(pointDict["UVW"].Decimals.DecimalsToFormatString());
                //欠压断开
                PointCell lvd = cellDict["current_LVD"];
                value_ = dict["LVD"];
                lvd.Value = value_?.ToString(pointDict["LVD"].Decimals.DecimalsToFormatString());
                //放电限制
                PointCell dlv = cellDict["current_DLV"];
                value_ = dict["DLV"];
                dlv.Value = value_?.ToString(pointDict["DLV"].Decimals.DecimalsToFormatString());
                //温度补偿系数
                if (PointMapper.CheckIsLithium(value, pointBatteryType))
                {
                    PointCell tempcmpcoe = cellDict["current_tempcmpcoe"];
                    value_ = dict["tempcmpcoe"];
                    tempcmpcoe.Value = value_?.ToString(pointDict["tempcmpcoe"].Decimals.DecimalsToFormatString());
                }
            }
        }

        /// <summary>
        /// Button entry point; reads with the success message enabled.
        /// </summary>
        private Task Read(object obj) => Read(false);

        /// <summary>
        /// Runs inside ShowProgressDialogTask. The parameterless delegate throws unless the station
        /// allows communication, exFormatter turns failures into a localized read-failed message,
        /// and exHandler logs them. The success callback shows a message only for a manual read.
        /// </summary>
        private async Task Read(bool onLoaded)
        {
            await Application.Current.ShowProgressDialogTask(
                async ph =>
                {
                    var stationId = this.station!.Id;
                    // Only confirms that the station has points; the returned collections are not
                    // used here. A station without points logs a warning and ends the work without
                    // an error.
                    if (!this.pointManager.TryGetPoints2(stationId,
                            out var generalPoints,out var playloadPoints,out var actionPoints,out var gridPoints,out var batteryPoints))
                    {
                        this.logger.LogWarning("Station<{station}> do not has points.", this.station!.Name);
                        return;
                    }
                    // All sixteen keys must be present, or the read stops with a missing-points
                    // error before any device access. A group filter that drops one of these
                    // points is enough to trigger this.
                    if (!this.pointDict.TryGetValue("VTYPE", out _) ||
                        !this.pointDict.TryGetValue("VLEVELFilter", out _) ||
                        !this.pointDict.TryGetValue("OVD", out _) ||
                        !this.pointDict.TryGetValue("CLV", out _) ||
                        !this.pointDict.TryGetValue("OVR", out _) ||
                        !this.pointDict.TryGetValue("ECV", out _) ||
                        !this.pointDict.TryGetValue("BCV", out _) ||
                        !this.pointDict.TryGetValue("FCV", out _) ||
                        !this.pointDict.TryGetValue("BVR", out _) ||
                        !this.pointDict.TryGetValue("LVR", out _) ||
                        !this.pointDict.TryGetValue("UVR", out _) ||
                        !this.pointDict.TryGetValue("UVW", out _) ||
                        !this.pointDict.TryGetValue("LVD", out _) ||
                        !this.pointDict.TryGetValue("DLV", out _) ||
                        !this.pointDict.TryGetValue("tempcmpcoe", out _) ||
                        !this.pointDict.TryGetValue("sysdeviceparareservel", out _)
                    )
                    {
                        throw new CoreLib.Exceptions.VerifyException(Resources.Language.Resources.Err_Battery_Missing_Points);
                    }

                    try
                    {
                        this.batteryTypeTextCanUpdate = false; //电池类型选择变更自动计算，防止批量触发自动计算
                        // Cells are cleared before reading, so a read that fails partway leaves
                        // the remaining cells empty rather than showing earlier values.
                        this.cellDict.CleanValues();
                        // The pool for this communication config stays suspended for the whole
                        // read. ResumePool in finally runs whether or not ReadCore throws.
                        await this.stationManager.SuspendPool(station.CommConfig!.Value);
                        await ReadCore();
                    }
                    finally
                    {
                        this.batteryTypeTextCanUpdate = true;
                        this.stationManager.ResumePool(station.CommConfig!.Value);
                    }
                },
                () =>
                {
                    if (!this.station.AllowComm)
                        throw new Exception("Communication is not allowed at the station.");
                    return Task.FromResult(true);
                },
                exFormatter: ex => Exceptions.ExceptionsHelper.GetFriendlyError(ex, Resources.Language.Resources.Text_Read_Failed),
                exHandler: (ex, err) => this.logger.LogError(ex, err),
                startAfterTaskCompleted: true,
                startAfterWindowLoaded: true,
                showProcessPercent: true,
                fixedHeight: 100,
                success: () =>
                {
                    // onLoaded is true only for the automatic read started by LoadedCommand.
                    if (!onLoaded)
                    {
                        Application.Current.ShowWindowsMessageBox(this.ownerWin, Resources.Language.Resources.Text_Read_Success);
                    }
                });
        }

        /// <summary>
        /// Uses the same dialog setup as Read, with send-failed and send-success messages. All
        /// checks run before the first device write: VerifyCore throws on empty, non-numeric or
        /// out-of-order voltages and returns false when a range check fails, and VerifyCore2 checks
        /// the compensation factor. Only after both pass does WriteCore send the values and
        /// ReadCore refresh the grid.
        /// </summary>
        private Task Write(object obj)
        {
            return Application.Current.ShowProgressDialogTask(
                async ph =>
                {
                    var stationId = this.station!.Id;
                    try
                    {
                        await this.stationManager.SuspendPool(station.CommConfig!.Value);
                        // A false result means at least one range check failed. Its message is
                        // already in that point's info_ cell, and this exception stops the work
                        // before anything is written.
                        if (!await VerifyCore())
                        {
                            throw new CoreLib.Exceptions.VerifyException(Resources.Language.Resources.Error_Settings_Verify);
                        }
                        await VerifyCore2();
                        await WriteCore();
                        // The grid is cleared and read again after writing, so it shows the values
                        // read back from the device.
                        this.batteryTypeTextCanUpdate = false; //电池类型选择变更自动计算，防止批量触发自动计算
                        this.cellDict.CleanValues();
                        await ReadCore();
                    }
                    finally
                    {
                        this.batteryTypeTextCanUpdate = true;
                        this.stationManager.ResumePool(station.CommConfig!.Value);
                    }
                },
                () =>
                {
                    if (!this.station.AllowComm)
                        throw new Exception("Communication is not allowed at the station.");
                    return Task.FromResult(true);
                },
                exFormatter: ex => Exceptions.ExceptionsHelper.GetFriendlyError(ex, Resources.Language.Resources.Text_Send_Failed),
                exHandler: (ex, err) => this.logger.LogError(ex, err),
                startAfterTaskCompleted: true,
                startAfterWindowLoaded: true,
                showProcessPercent: true,
                fixedHeight: 100,
                success: () =>
                {
                    Application.Current.ShowWindowsMessageBox(this.ownerWin, Resources.Language.Resources.Text_Send_Success);
                });
        }

        #region Private Methods
        /// <summary>
        /// A null group accepts every point. Otherwise GroupName must equal the group under
        /// case-sensitive ordinal comparison, and a point with a null GroupName throws
        /// NullReferenceException.
        /// </summary>
        private bool IsInGroup(CollectionPoint2 i)
        {
            return this.group == null || this.group != null && i.GroupName.Equals(this.group);
        }
        #endregion
        #region IInternalQopSelectTable
        /// <summary>
        /// Builds the grid synchronously and returns a completed task. It does not read from the
        /// device; LoadedCommand does that.
        /// </summary>
        internal override Task Loaded()
        {
            Update(null);
            return Task.CompletedTask;
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Collects the station's battery points that pass IsInGroup, plus the general points
        /// crtrattedbatvolt and VLEVELFilter. It then adds a row of four cells for each point that
        /// IsInLithiumBatteryPoints accepts. Rows are numbered from 0 in pointDict enumeration
        /// order, and rejected points get no cells.
        /// </summary>
        private void LoadPoints()
        {
            var stationId = this.station!.Id;

            if (!this.pointManager.TryGetPoints2(stationId,
                    out var generalPoints,out var playloadPoints,out var actionPoints,out var gridPoints,out var batteryPoints))
            {
                this.logger.LogWarning("Station<{station}> do not has points.", this.station!.Name);
                return;
            }

            // ToDictionary throws ArgumentException if two selected points share a PointId, for
            // example a battery point that is also named VLEVELFilter.
            this.pointDict = batteryPoints.Cast<CollectionPoint2>().Where(i => IsInGroup(i))
                .Concat(generalPoints.Where(i =>
                    i.PointId == "crtrattedbatvolt" || i.PointId == "VLEVELFilter"
                ).Cast<CollectionPoint2>())
                .ToDictionary(i => i.PointId);

            int index = 0;
            var cps = this.pointDict.Values;
            // cellDict is added to but not cleared here, so it must start empty. A second run adds
            // existing keys, and Add throws ArgumentException.
            foreach (var cp in cps)
            {
                if (cp.PointId.IsInLithiumBatteryPoints())
                {
                    // Column 0 is a Type -1 label cell showing the point name; its visibility
                    // follows the point's display setting.
                    this.cellDict.Add($"lb_{cp.PointId}", new PointCell(cp.PointId, cp.Name)
                    {
                        Type = -1,
                        Row = index,
                        Column = 0,
                        Value = cp.Name,
                        Visibility = cp.PlatformDisplayConfig,
                        Remark = cp.Remark
                    });
                    // Non-null when the point has value descriptions. It becomes the cell's choice
                    // list and also decides the initial value below.
                    var cpValueList = cp.GetDisplayValueViewModel();
                    // Column 1 holds the editable value. VTYPE is forced to Type 402; other points
                    // use ConvertToType plus 1 when PlatformEditConfig is false. With no
                    // description list and a resulting Type from 100 to 199 the initial value is
                    // "False", otherwise it is empty. For example, ConvertToType 100 with editing
                    // off gives Type 101 and value "False". The choice list compares entries by
                    // Id.
                    this.cellDict.Add($"current_{cp.PointId}", new PointCell(cp.PointId, cp.Name)
                    {
                        Type = cp.PointId == "VTYPE" ? 402 : GroupTablePointViewModel.ConvertToType(cp) + (!cp.PlatformEditConfig ? 1 : 0),
                        Row = index,
                        Column = 1,
                        Value = cpValueList == null && GroupTablePointViewModel.ConvertToType(cp) + (!cp.PlatformEditConfig ? 1 : 0) >= 100 && GroupTablePointViewModel.ConvertToType(cp) + (!cp.PlatformEditConfig ? 1 : 0) < 200 ? "False" : "",
                        ValueDescriptions = cpValueList == null ? null : new CacheableList<ComboxItemViewModel<string>>(cpValueList.ToList(), new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id)),
                        Visibility = cp.PlatformDisplayConfig,
                        ClickCommand = cp.PointId == "VTYPE" ? BatteryTypeChangedCommand : null,
                    });
                    // Column 2 shows the unit text; a null unit shows as empty.
                    this.cellDict.Add($"unit_{cp.PointId}", new PointCell(cp.PointId, cp.Name)
                    {
                        Row = index,
                        Column = 2,
                        Value = cp.Unit ?? string.Empty,
                        Visibility = cp.PlatformDisplayConfig,
                    });
                    // Column 3, Type -6, starts empty and later receives range-check messages from
                    // VerifyPointValue.
                    this.cellDict.Add($"info_{cp.PointId}", new PointCell(cp.PointId, cp.Name)
                    {
                        Type = -6,
                        Row = index,
                        Column = 3,
                        Value = string.Empty,
                        Visibility = cp.PlatformDisplayConfig,
                    });
                    // The row index advances only for points that got cells, so the rows stay
                    // contiguous.
                    index++;
                }

            }

            // Snapshot of all cells in dictionary order, published once through PointCells.
            PointCells = this.cellDict.Values.ToList();
        }

        /// <summary>
        /// Checks the twelve voltage values in stages. Presence, numeric form and fixed ordering
        /// each throw VerifyException on the first failure. The per-point range checks at the end
        /// all run and only make the result false, so true means every stage passed.
        /// </summary>
        private async Task<bool> VerifyCore()
        {
            if (this.pointDict == null)
            {
                throw new CoreLib.Exceptions.VerifyException(Resources.Language.Resources.Err_Read_First);
            }

            var valueVTYPE = cellDict.GetValueFromCellDict("current_VTYPE")?.ToString();
            if (!string.IsNullOrEmpty(valueVTYPE))
            {
                double vtype = double.Parse(valueVTYPE);
            }
            var content_OVD = cellDict.GetValueFromCellDict("current_OVD")?.ToString();
            var content_CLV = cellDict.GetValueFromCellDict("current_CLV")?.ToString();
            var content_OVR = cellDict.GetValueFromCellDict("current_OVR")?.ToString();
            var content_ECV = cellDict.GetValueFromCellDict("current_ECV")?.ToString();
            var content_BCV = cellDict.GetValueFromCellDict("current_BCV")?.ToString();
            var content_FCV = cellDict.GetValueFromCellDict("current_FCV")?.ToString();
            var content_BVR = cellDict.GetValueFromCellDict("current_BVR")?.ToString();
            var content_LVR = cellDict.GetValueFromCellDict("current_LVR")?.ToString();
            var content_UVR = cellDict.GetValueFromCellDict("current_UVR")?.ToString();
            var content_UVW = cellDict.GetValueFromCellDict("current_UVW")?.ToString();
            var content_LVD = cellDict.GetValueFromCellDict("current_LVD")?.ToString();
            var content_DLV = cellDict.GetValueFromCellDict("current_DLV")?.ToString();

            // Each check throws with the point's name in the localized cannot-be-empty template,
            // so the first empty value in this sequence stops verification.
            CoreLib.Exceptions.ThrowHelper.CheckNullOrEmpty(content_OVD, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), this.pointDict["OVD"].Name));
            CoreLib.Exceptions.ThrowHelper.CheckNullOrEmpty(content_CLV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), this.pointDict["CLV"].Name));
            CoreLib.Exceptions.ThrowHelper.CheckNullOrEmpty(content_OVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), this.pointDict["OVR"].Name));
            CoreLib.Exceptions.ThrowHelper.CheckNullOrEmpty(content_ECV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), this.pointDict["ECV"].Name));
            CoreLib.Exceptions.ThrowHelper.CheckNullOrEmpty(content_BCV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), this.pointDict["BCV"].Name));
            CoreLib.Exceptions.ThrowHelper.CheckNullOrEmpty(content_FCV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), this.pointDict["FCV"].Name));
            CoreLib.Exceptions.ThrowHelper.CheckNullOrEmpty(content_BVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), this.pointDict["BVR"].Name));
            CoreLib.Exceptions.ThrowHelper.CheckNullOrEmpty(content_LVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), this.pointDict["LVR"].Name));
            CoreLib.Exceptions.ThrowHelper.CheckNullOrEmpty(content_UVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), this.pointDict["UVR"].Name));
            CoreLib.Exceptions.ThrowHelper.CheckNullOrEmpty(content_UVW, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), this.pointDict["UVW"].Name));
            CoreLib.Exceptions.ThrowHelper.CheckNullOrEmpty(content_LVD, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), this.pointDict["LVD"].Name));
            CoreLib.Exceptions.ThrowHelper.CheckNullOrEmpty(content_DLV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), this.pointDict["DLV"].Name));

            // CheckNumber returns the parsed value used by the ordering tests below, or throws
            // with the must-be-number template.
            double ovd = CoreLib.Exceptions.ThrowHelper.CheckNumber(content_OVD, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), this.pointDict["OVD"].Name));
            double clv = CoreLib.Exceptions.ThrowHelper.CheckNumber(content_CLV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), this.pointDict["CLV"].Name));
            double ovr = CoreLib.Exceptions.ThrowHelper.CheckNumber(content_OVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), this.pointDict["OVR"].Name));
            double ecv = CoreLib.Exceptions.ThrowHelper.CheckNumber(content_ECV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), this.pointDict["ECV"].Name));
            double bcv = CoreLib.Exceptions.ThrowHelper.CheckNumber(content_BCV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), this.pointDict["BCV"].Name));
            double fcv = CoreLib.Exceptions.ThrowHelper.CheckNumber(content_FCV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), this.pointDict["FCV"].Name));
            double bvr = CoreLib.Exceptions.ThrowHelper.CheckNumber(content_BVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), this.pointDict["BVR"].Name));
            double lvr = CoreLib.Exceptions.ThrowHelper.CheckNumber(content_LVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), this.pointDict["LVR"].Name));
            double uvr = CoreLib.Exceptions.ThrowHelper.CheckNumber(content_UVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), this.pointDict["UVR"].Name));
            double uvw = CoreLib.Exceptions.ThrowHelper.CheckNumber(content_UVW, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), this.pointDict["UVW"].Name));
            double lvd = CoreLib.Exceptions.ThrowHelper.CheckNumber(content_LVD, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), this.pointDict["LVD"].Name));
            double dlv = CoreLib.Exceptions.ThrowHelper.CheckNumber(content_DLV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), this.pointDict["DLV"].Name));

            // High-side order is OVD > CLV ≥ ECV ≥ BCV ≥ FCV > BVR. For example, 15, 14.4, 14.4,
            // 14.2, 13.8, 13.2 passes because equal neighbours are allowed where ≥ is used. OVD
            // equal to CLV fails, since that step is strict. The error message shows the same
            // chain with resource texts.
            if (ovd > clv && clv >= ecv && ecv >= bcv && bcv >= fcv && fcv > bvr)
            {
            }
            else
            {
                throw new VerifyException($"{Resources.Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Charging_Limit")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Equilibrium_Voltage")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Voltage")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Floating_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}");
            }
            // The over-voltage disconnect value must be strictly above its recovery value.
            if (ovd > ovr)
            {
            }
            else
            {
                throw new VerifyException($"{Resources.Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Recover_Voltage")}");
            }
            // Low-side order is LVR > LVD ≥ DLV. LVR 12.6, LVD 11.1, DLV 10.8 passes, while LVD
            // below DLV fails.
            if (lvr > lvd && lvd >= dlv)
            {
            }
            else
            {
                throw new VerifyException($"{Resources.Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnection")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");
            }
            // The under-voltage alarm chain UVR > UVW ≥ DLV shares DLV with the previous check as
            // its lower bound.
            if (uvr > uvw && uvw >= dlv)
            {

            }
            else
            {
                throw new VerifyException($"{Resources.Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm_Recovery")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");
            }
            // Links the two sides: BVR must stay strictly above LVR.
            if (bvr > lvr)
            {
            }
            else
            {
                throw new VerifyException($"{Resources.Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}");
            }
            // The |= operator does not short-circuit and each call is awaited anyway. Every point
            // is therefore range-checked and every failing cell gets its own message, instead of
            // stopping at the first failure.
            bool hasError = false;
            hasError |= await VerifyPointValue(content_OVD, station.Id, realTimeDataCenter, pointManager, stationManager, "OVD", pointDict, cellDict);
            hasError |= await VerifyPointValue(content_OVD, station.Id, realTimeDataCenter, pointManager, stationManager, "OVD", pointDict, cellDict);
            hasError |= await VerifyPointValue(content_CLV, station.Id, realTimeDataCenter, pointManager, stationManager, "CLV", pointDict, cellDict);
            hasError |= await VerifyPointValue(content_OVR, station.Id, realTimeDataCenter, pointManager, stationManager, "OVR", pointDict, cellDict);
            hasError |= await VerifyPointValue(content_ECV, station.Id, realTimeDataCenter, pointManager, stationManager, "ECV", pointDict, cellDict);
            hasError |= await VerifyPointValue(content_BCV, station.Id, realTimeDataCenter, pointManager, stationManager, "BCV", pointDict, cellDict);
            hasError |= await VerifyPointValue(content_FCV, station.Id, realTimeDataCenter, pointManager, stationManager, "FCV", pointDict, cellDict);
            hasError |= await VerifyPointValue(content_BVR, station.Id, realTimeDataCenter, pointManager, stationManager, "BVR", pointDict, cellDict);
            hasError |= await VerifyPointValue(content_LVR, station.Id, realTimeDataCenter, pointManager, stationManager, "LVR", pointDict, cellDict);
            hasError |= await VerifyPointValue(content_UVR, station.Id, realTimeDataCenter, pointManager, stationManager, "UVR", pointDict, cellDict);
            hasError |= await VerifyPointValue(content_UVW, station.Id, realTimeDataCenter, pointManager, stationManager, "UVW", pointDict, cellDict);
            hasError |= await VerifyPointValue(content_LVD, station.Id, realTimeDataCenter, pointManager, stationManager, "LVD", pointDict, cellDict);
            hasError |= await VerifyPointValue(content_DLV, station.Id, realTimeDataCenter, pointManager, stationManager, "DLV", pointDict, cellDict);

            return !hasError;
        }

        /// <summary>
        /// Runs the VerifyHelper range check for one point value. A VerifyException becomes a true
        /// return, and its message is copied into the point's info_ cell when that cell exists. Any
        /// other exception propagates to the caller. The info cell is not touched when the check
        /// passes.
        /// </summary>
        internal static async Task<bool> VerifyPointValue(string value, Guid id, RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager, string pointId, Dictionary<string, CollectionPoint2> pointDict, Dictionary<string, PointCell> cellDict)
        {
            bool hasError = false;
            try
            {
                await VerifyHelper.VerifyUpLo3(value, id, realTimeDataCenter, pointManager, stationManager, pointId, pointDict);
            }
            catch (CoreLib.Exceptions.VerifyException ex)
            {
                hasError = true;
                if (cellDict.TryGetValue("info_" + pointId, out var infoCell))
                {
                    infoCell.Value = ex.Message;
                }
            }
            return hasError;
        }

        /// <summary>
        /// Checks the temperature compensation factor apart from the voltages: it must be non-null,
        /// numeric and within VerifyUpLo2's limits. Any failure throws, so the method either
        /// returns true or does not return at all.
        /// </summary>
        private async Task<bool> VerifyCore2()
        {
            var pointTempcmpcoe = this.pointDict["tempcmpcoe"];
            var contentTempcmpcoe = cellDict.GetValueFromCellDict("current_tempcmpcoe")?.ToString();

            // CheckNull is used here rather than CheckNullOrEmpty, so this line does not reject an
            // empty string.
            CoreLib.Exceptions.ThrowHelper.CheckNull(contentTempcmpcoe, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointTempcmpcoe.Name));

            // The must-be-number message names the factor by a resource text, not by the point
            // name used in the line above.
            CoreLib.Exceptions.ThrowHelper.CheckNumber(contentTempcmpcoe, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), Application.Current.FindResourceSafe<string>("Text_BatteryContent_Temperature_Compensation_Factor")));

            await VerifyHelper.VerifyUpLo2(contentTempcmpcoe!, station.Id, realTimeDataCenter, pointManager, stationManager, this.pointDict["tempcmpcoe"]);
            return true;
        }

        /// <summary>
        /// Fills the cells from the device. VLEVELFilter is read first because the battery-type
        /// list filter depends on it. VTYPE comes next, since its category sets the enable states,
        /// and then every other point that has a current_ cell. ModelLimitations is read once and
        /// passed to each ReadCore2 call.
        /// </summary>
        private async Task ReadCore()
        {

            var stationId = this.station!.Id;

            var productValue = await StationManagerExtensions.ReadOne(stationId, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

            //先读取"VLEVELFilter"  
            var pointVLEVELFilter = this.pointDict["VLEVELFilter"];
            var pointVLEVELFilterValue = await stationManager.Read(stationId, pointVLEVELFilter);
            // Convert.ChangeType turns the raw data into a double. Null data throws here, because
            // null cannot be converted to a value type.
            this.vlevel_filter = (double)(Convert.ChangeType(pointVLEVELFilterValue.GetData(out _), typeof(double))!);
            //VTYPE
            var pointBatteryType = this.pointDict["VTYPE"];
            var pointBatteryTypeValue = await stationManager.Read(stationId, pointBatteryType);
            var pcell = cellDict["current_VTYPE"];
            var value_batteryType = (double)(Convert.ChangeType(pointBatteryTypeValue.GetData(out _), typeof(double))!);
            // The choice list is filtered again on the UI dispatcher, with each entry judged by
            // its CaptionZHCN. With a 12 V filter, "LFP4S" and "LNCM3S" pass and "LFP8S" does not,
            // while "User", "SLA", "GEL" and "FLD" pass at any level.
            Application.Current.Invoke(() =>
            {
                pcell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeMatchLevel(i.CaptionZHCN, this.vlevel_filter));
            }, DispatcherPriority.Normal);

            pointBatteryTypeValue.ReadCore2(pointBatteryType, pcell, productValue);

            // Uses the same category branches as BatteryTypeChanged, but only enable and
            // visibility states change here. The reserved parameter keeps the value read from the
            // device, and no defaults are applied.
            if (PointMapper.CheckIsCustomBatteryType(value_batteryType, pointBatteryType))
            {
                //电池类型选择用户自定义，12电池参数允许设置，温度补偿系数允许设置，设备保留值允许设置
                Set12BatteryEnable(true);
                SetTempCmpcoeEnable(true);
                SetSysDeviceParaReservelEnable(true);
                SetSysDeviceParaReservelVisability(true);
            }
            else if (PointMapper.CheckIsNomalBattery(value_batteryType, pointBatteryType))
            {
                //电池类型选择铅酸，12电池参数不允许设置，温度补偿系数允许设置，设备保留值不允许设置
                Set12BatteryEnable(false);
                SetTempCmpcoeEnable(true);
                SetSysDeviceParaReservelEnable(false);
                SetSysDeviceParaReservelVisability(false);
            }
            else if (PointMapper.CheckIsLithium(value_batteryType, pointBatteryType))
            {
                //电池类型选择锂电，12电池参数不允许设置，温度补偿系数不允许设置，设备保留值不允许设置
                Set12BatteryEnable(false);
                SetTempCmpcoeEnable(false);
                SetSysDeviceParaReservelEnable(false);
                SetSysDeviceParaReservelVisability(false);
            }

            var vs = this.pointDict.Values;
            foreach (var point in vs)
            {
                // VTYPE was already read and placed above.
                if (point.PointId == "VTYPE")
                {
                    continue;
                }
                // Points without a value cell, including those rejected by
                // IsInLithiumBatteryPoints, are not read. Each remaining point costs one device
                // read, awaited in turn.
                if (point.PointId.IsInLithiumBatteryPoints() && this.cellDict.TryGetValue("current_" + point.PointId, out var pcell_))
                {
                    var pointValue = await stationManager.Read(stationId, point);
                    pointValue.ReadCore2(point, pcell_, productValue);
                }
            }
        }

        /// <summary>
        /// Writes VTYPE first on its own, then the twelve voltages as one block ordered by address.
        /// The compensation factor and the reserved parameter follow, each written alone with a
        /// readback, and finally the points linked to the block are read back. A value that cannot
        /// be converted to raw data is logged and left out, and the write continues without it.
        /// </summary>
        private async Task WriteCore()
        {
            var stationId = this.station!.Id;
            var wType = new List<(CollectionPoint Point, RawPointData Raw)>();
            var pointBatteryType = this.pointDict["VTYPE"];
            // The selected type value must parse as a double; a null cell value throws
            // ArgumentNullException.
            var value_batteryType = double.Parse(this.cellDict.GetValueFromCellDict("current_VTYPE")?.ToString()!);

            // A null result from ConvertFromValue skips the VTYPE write with a warning.
            var rawBatteryType = await stationManager.ConvertFromValue(stationId, pointBatteryType, value_batteryType);
            if (rawBatteryType == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                await this.stationManager.Write(stationId, pointBatteryType, rawBatteryType!.Raw.ToArray());
            }
            var pointOVD = this.pointDict["OVD"];
            var content_OVD = cellDict.GetValueFromCellDict("current_OVD")!.ToString();
            // RawPointData.From encodes the number using the point's data type and control
            // formula, adding a bit-array item only when the point defines one. In Write and
            // Import these twelve texts have already passed VerifyCore's number check before
            // WriteCore runs.
            var valueBytesOVD = RawPointData.From(pointOVD.DataType, pointOVD.ControlFormula, double.Parse(content_OVD!), pointOVD.BitArray == null ? null : new BitArrayBox(pointOVD.BitArray, pointOVD.BitArrayDescription2).ToItem());
            if (valueBytesOVD == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                wType.Add((pointOVD, valueBytesOVD));
            }

            var pointCLV = this.pointDict["CLV"];
            var content_CLV = cellDict.GetValueFromCellDict("current_CLV")!.ToString();
            var valueBytesCLV = RawPointData.From(pointCLV.DataType, pointCLV.ControlFormula, double.Parse(content_CLV!), pointCLV.BitArray == null ? null : new BitArrayBox(pointCLV.BitArray, pointCLV.BitArrayDescription2).ToItem());
            if (valueBytesCLV == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                wType.Add((pointCLV, valueBytesCLV));
            }


            var pointOVR = this.pointDict["OVR"];
            var content_OVR = cellDict.GetValueFromCellDict("current_OVR")!.ToString();
            var valueBytesOVR = RawPointData.From(pointOVR.DataType, pointOVR.ControlFormula, double.Parse(content_OVR!), pointOVR.BitArray == null ? null : new BitArrayBox(pointOVR.BitArray, pointOVR.BitArrayDescription2).ToItem());
            if (valueBytesOVR == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                wType.Add((pointOVR, valueBytesOVR));
            }
            var pointECV = this.pointDict["ECV"];
            var content_ECV = cellDict.GetValueFromCellDict("current_ECV")!.ToString();
            var valueBytesECV = RawPointData.From(pointECV.DataType, pointECV.ControlFormula, double.Parse(content_ECV!), pointECV.BitArray == null ? null : new BitArrayBox(pointECV.BitArray, pointECV.BitArrayDescription2).ToItem());
            if (valueBytesECV == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                wType.Add((pointECV, valueBytesECV));
            }
            var pointBCV = this.pointDict["BCV"];
            var content_BCV = cellDict.GetValueFromCellDict("current_BCV")!.ToString();
            var valueBytesBCV = RawPointData.From(pointBCV.DataType, pointBCV.ControlFormula, double.Parse(content_BCV!), pointBCV.BitArray == null ? null : new BitArrayBox(pointBCV.BitArray, pointBCV.BitArrayDescription2).ToItem());
            if (valueBytesBCV == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                wType.Add((pointBCV, valueBytesBCV));
            }
            var pointFCV = this.pointDict["FCV"];
            var content_FCV = cellDict.GetValueFromCellDict("current_FCV")!.ToString();
            var valueBytesFCV = RawPointData.From(pointFCV.DataType, pointFCV.ControlFormula, double.Parse(content_FCV!), pointFCV.BitArray == null ? null : new BitArrayBox(pointFCV.BitArray, pointFCV.BitArrayDescription2).ToItem());
            if (valueBytesFCV == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                wType.Add((pointFCV, valueBytesFCV));
            }

            var pointBVR = this.pointDict["BVR"];
            var content_BVR = cellDict.GetValueFromCellDict("current_BVR")!.ToString();
            var valueBytesBVR = RawPointData.From(pointBVR.DataType, pointBVR.ControlFormula, double.Parse(content_BVR!), pointBVR.BitArray == null ? null : new BitArrayBox(pointBVR.BitArray, pointBVR.BitArrayDescription2).ToItem());
            if (valueBytesBVR == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                wType.Add((pointBVR, valueBytesBVR));
            }

            var pointLVR = this.pointDict["LVR"];
            var content_LVR = cellDict.GetValueFromCellDict("current_LVR")!.ToString();
            var valueBytesLVR = RawPointData.From(pointLVR.DataType, pointLVR.ControlFormula, double.Parse(content_LVR!), pointLVR.BitArray == null ? null : new BitArrayBox(pointLVR.BitArray, pointLVR.BitArrayDescription2).ToItem());
            if (valueBytesLVR == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                wType.Add((pointLVR, valueBytesLVR));
            }

            var pointUVR = this.pointDict["UVR"];
            var content_UVR = cellDict.GetValueFromCellDict("current_UVR")!.ToString();
            var valueBytesUVR = RawPointData.From(pointUVR.DataType, pointUVR.ControlFormula, double.Parse(content_UVR!), pointUVR.BitArray == null ? null : new BitArrayBox(pointUVR.BitArray, pointUVR.BitArrayDescription2).ToItem());
            if (valueBytesUVR == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                wType.Add((pointUVR, valueBytesUVR));
            }
            var pointUVW = this.pointDict["UVW"];
            var content_UVW = cellDict.GetValueFromCellDict("current_UVW")!.ToString();
            var valueBytesUVW = RawPointData.From(pointUVW.DataType, pointUVW.ControlFormula, double.Parse(content_UVW!), pointUVW.BitArray == null ? null : new BitArrayBox(pointUVW.BitArray, pointUVW.BitArrayDescription2).ToItem());
            if (valueBytesUVW == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                wType.Add((pointUVW, valueBytesUVW));
            }
            var pointLVD = this.pointDict["LVD"];
            var content_LVD = cellDict.GetValueFromCellDict("current_LVD")!.ToString();
            var valueBytesLVD = RawPointData.From(pointLVD.DataType, pointLVD.ControlFormula, double.Parse(content_LVD!), pointLVD.BitArray == null ? null : new BitArrayBox(pointLVD.BitArray, pointLVD.BitArrayDescription2).ToItem());
            if (valueBytesLVD == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                wType.Add((pointLVD, valueBytesLVD));
            }
            var pointDLV = this.pointDict["DLV"];
            var content_DLV = cellDict.GetValueFromCellDict("current_DLV")!.ToString();
            var valueBytesDLV = RawPointData.From(pointDLV.DataType, pointDLV.ControlFormula, double.Parse(content_DLV!), pointDLV.BitArray == null ? null : new BitArrayBox(pointDLV.BitArray, pointDLV.BitArrayDescription2).ToItem());
            if (valueBytesDLV == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                wType.Add((pointDLV, valueBytesDLV));
            }

            // OrderBy is deferred, so wTypeOrdered is sorted again each time it is enumerated. The
            // block write starts at the first entry's register type and address: if CLV sits at
            // address 3 and OVD at 5, the block starts at 3. First throws
            // InvalidOperationException if every conversion failed and wType is empty.
            var wTypeOrdered = wType.OrderBy(i => i.Item1.Address);
            await this.stationManager.WriteSome(stationId, wTypeOrdered.First().Item1.RegisterType, wTypeOrdered.First().Item1.Address, wTypeOrdered);


            //温补系数
            var pointTempcmpcoe = this.pointDict["tempcmpcoe"];
            // The factor is written by itself and then read back. No readback happens when
            // TryGetPoints2 finds no points for the station.
            var content_tempcmpcoe = cellDict.GetValueFromCellDict("current_tempcmpcoe")!.ToString();
            var valueBytesTempcmpcoe = RawPointData.From(pointTempcmpcoe.DataType, pointTempcmpcoe.ControlFormula, double.Parse(content_tempcmpcoe!), pointTempcmpcoe.BitArray == null ? null : new BitArrayBox(pointTempcmpcoe.BitArray, pointTempcmpcoe.BitArrayDescription2).ToItem());
            if (valueBytesTempcmpcoe == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                await this.stationManager.Write(stationId, pointTempcmpcoe, valueBytesTempcmpcoe.Raw.ToArray());
                if (this.pointManager.TryGetPoints2(stationId, out var generalPoints, out var playloadPoints, out var actionPoints, out var gridPoints, out var batteryPoints))
                {
                    await this.stationManager.ReadbackPoint(stationId, pointTempcmpcoe, generalPoints, playloadPoints, actionPoints, gridPoints, batteryPoints);
                }
            }

            //系统设备保留参数
            var pointSysdeviceparareservel = this.pointDict["sysdeviceparareservel"];
            // Unlike the voltages and the factor, this value has no verify step before writing.
            // Its text must already parse as a double, or double.Parse throws FormatException.
            var content_sysdeviceparareservel = cellDict.GetValueFromCellDict("current_sysdeviceparareservel")!.ToString();
            var value_BCValue = double.Parse(content_sysdeviceparareservel!);
            var valueBytes = RawPointData.From(pointSysdeviceparareservel.DataType, pointSysdeviceparareservel.ControlFormula, value_BCValue, pointSysdeviceparareservel.BitArray == null ? null : new BitArrayBox(pointSysdeviceparareservel.BitArray, pointSysdeviceparareservel.BitArrayDescription2).ToItem());
            if (valueBytes == null)
            {
                this.logger.LogWarning("can not get value to bytes");
            }
            else
            {
                await this.stationManager.Write(stationId, pointSysdeviceparareservel, valueBytes.Raw.ToArray());
                if (this.pointManager.TryGetPoints2(stationId, out var generalPoints, out var playloadPoints, out var actionPoints, out var gridPoints, out var batteryPoints))
                {
                    await this.stationManager.ReadbackPoint(stationId, pointSysdeviceparareservel, generalPoints, playloadPoints, actionPoints, gridPoints, batteryPoints);
                }
            }

            //回读关联点
            if (this.pointManager.TryGetPoints2(stationId, out var allGeneralPoints, out var allPlayloadPoints, out var allActionPoints, out var allGridPoints, out var allBatteryPoints))
            {
                // Readback targets come from each written block point's ReadbackPoint list and are
                // resolved against all of the station's points. A point whose conversion failed
                // was never added to wType, so its linked points are not read back.
                var allPoints = CollectionPointExtension.ConcatAllPoints(allGeneralPoints, allPlayloadPoints, allActionPoints, allGridPoints, allBatteryPoints);
                foreach (var register in wTypeOrdered.SelectMany(i => ((CollectionPoint2)i.Item1).ReadbackPoint))
                {
                    await this.stationManager.ReadbackPoint(stationId, register, allPoints);
                }
            }
        }

        /// <summary>
        /// Sets Enable on the value cells of all twelve voltage points at once; a missing cell
        /// throws KeyNotFoundException.
        /// </summary>
        private void Set12BatteryEnable(bool enable)
        {
            var pcell_OVD = cellDict["current_OVD"];
            pcell_OVD.Enable = enable;
            var pcell_CLV = cellDict["current_CLV"];
            pcell_CLV.Enable = enable;
            var pcell_OVR = cellDict["current_OVR"];
            pcell_OVR.Enable = enable;
            var pcell_ECV = cellDict["current_ECV"];
            pcell_ECV.Enable = enable;
            var pcell_BCV = cellDict["current_BCV"];
            pcell_BCV.Enable = enable;
            var pcell_FCV = cellDict["current_FCV"];
            pcell_FCV.Enable = enable;
            var pcell_BVR = cellDict["current_BVR"];
            pcell_BVR.Enable = enable;
            var pcell_LVR = cellDict["current_LVR"];
            pcell_LVR.Enable = enable;
            var pcell_UVR = cellDict["current_UVR"];
            pcell_UVR.Enable = enable;
            var pcell_UVW = cellDict["current_UVW"];
            pcell_UVW.Enable = enable;
            var pcell_LVD = cellDict["current_LVD"];
            pcell_LVD.Enable = enable;
            var pcell_DLV = cellDict["current_DLV"];
            pcell_DLV.Enable = enable;
        }

        private void SetTempCmpcoeEnable(bool enable)
        {
            PointCell pointCell = cellDict["current_tempcmpcoe"];
            pointCell.Enable = enable;
        }

        private void SetSysDeviceParaReservelEnable(bool enable)
        {
            //系统设备保留参数
            PointCell pointCell = cellDict["current_sysdeviceparareservel"];
            pointCell.Enable = enable;
        }

        /// <summary>
        /// Shows or hides the whole sysdeviceparareservel row, so the label, unit and message cells
        /// follow the value cell.
        /// </summary>
        private void SetSysDeviceParaReservelVisability(bool visability)
        {
            sysdeviceparareservel_visability = visability;
            PointCell pointCell_lb = cellDict["lb_sysdeviceparareservel"];
            pointCell_lb.Visibility = sysdeviceparareservel_visability;
            PointCell pointCell = cellDict["current_sysdeviceparareservel"];
            pointCell.Visibility = sysdeviceparareservel_visability;
            PointCell pointCell_unit = cellDict["unit_sysdeviceparareservel"];
            pointCell_unit.Visibility = sysdeviceparareservel_visability;
            PointCell pointCell_info = cellDict["info_sysdeviceparareservel"];
            pointCell_info.Visibility = sysdeviceparareservel_visability;
        }


        /// <summary>
        /// Sets the reserved parameter's cell to its enable value. With a description list this is
        /// the Id of the entry whose CaptionZHCN is the enable caption, and nothing changes if no
        /// such entry exists. Without descriptions, a bit-type point gets true and any other type
        /// gets the text "1".
        /// </summary>
        private void SetSysDeviceParaReservelValueEnable()
        {
            var point = pointDict["sysdeviceparareservel"];
            if (point.HasDescription())
            {
                var dsb = cellDict["current_sysdeviceparareservel"].ValueDescriptions?.FirstOrDefault(i => i.CaptionZHCN.Equals("使能"));
                if (dsb != null)
                {
                    cellDict["current_sysdeviceparareservel"].Value = dsb.Id;
                }
            }
            else
            {
                if (point.DataType == DataType.DT_位 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_0 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_1 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_2 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_3 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_4 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_5 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_6 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_7)
                {
                    cellDict["current_sysdeviceparareservel"].Value = true;
                }
                else
                {
                    cellDict["current_sysdeviceparareservel"].Value = "1";
                }
            }
        }

        /// <summary>
        /// Mirrors SetSysDeviceParaReservelValueEnable for the disable value: the entry with the
        /// disable caption, false for bit types, or "0" otherwise.
        /// </summary>
        private void SetSysDeviceParaReservelValueDisable()
        {
            var point = pointDict["sysdeviceparareservel"];
            if (point.HasDescription())
            {
                var dsb = cellDict["current_sysdeviceparareservel"].ValueDescriptions?.FirstOrDefault(i => i.CaptionZHCN.Equals("不使能"));
                if (dsb != null)
                {
                    cellDict["current_sysdeviceparareservel"].Value = dsb.Id;

                }
            }
            else
            {
                if (point.DataType == DataType.DT_位 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_0 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_1 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_2 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_3 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_4 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_5 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_6 ||
                    point.DataType == DataType.DT_EXT_Byte_Bit_7)
                {
                    cellDict["current_sysdeviceparareservel"].Value = false;
                }
                else
                {
                    cellDict["current_sysdeviceparareservel"].Value = "0";
                }
            }
        }

        /// <summary>
        /// Returns the enable value as text. With descriptions it is the matching entry's Id and
        /// throws if that entry is missing; otherwise it is "1". Unlike the setter, it does not
        /// look at the data type.
        /// </summary>
        private string GetSysDeviceParaReservelValueEnable()
        {
            var point = pointDict["sysdeviceparareservel"];
            if (point.HasDescription())
            {
                var dsb = cellDict["current_sysdeviceparareservel"].ValueDescriptions?.FirstOrDefault(i => i.CaptionZHCN.Equals("使能"));
                return dsb?.Id ?? throw new Exception("Missing SysDeviceParaReservel <使能>.");
            }
            else
            {
                return "1";
            }
        }

        /// <summary>
        /// Disable counterpart; returns "0" when the point has no descriptions.
        /// </summary>
        private string GetSysDeviceParaReservelValueDisable()
        {
            var point = pointDict["sysdeviceparareservel"];
            if (point.HasDescription())
            {
                var dsb = cellDict["current_sysdeviceparareservel"].ValueDescriptions?.FirstOrDefault(i => i.CaptionZHCN.Equals("不使能"));
                return dsb?.Id ?? throw new Exception("Missing SysDeviceParaReservel <不使能>.");
            }
            else
            {
                return "0";
            }
        }
        #endregion
        #region 
        /// <summary>
        /// Static helpers that classify battery types and supply defaults. They compare description
        /// captions such as "User", "SLA" or "LFP16S".
        /// </summary>
        internal static class PointMapper
        {
            /// <summary>
            /// Builds the default settings for a type and a level key. "User" takes the "SLA"
            /// defaults from BatteryHelper. Listed lithium types add compensation factor 0 and
            /// reserved value 1, "User" adds -3 and 1, and every other type adds -3 and null. For
            /// example, "LFP8S" at "24V" returns BatteryHelper's LFP8S values plus tempcmpcoe 0.
            /// Add throws ArgumentException if BatteryHelper's dictionary already holds either key.
            /// </summary>
            public static Dictionary<string, double?> GetDefaultValues(string type, string level)
            {
                var battery = type == "User" ? "SLA" : type;
                Dictionary<string, double?> dict = BatteryHelper.GetDefaultValues(battery, level);
                if ((new string[] { "LFP4S", "LFP8S", "LFP15S", "LFP16S", "LNCM3S", "LNCM6S", "LNCM7S", "LNCM13S", "LNCM14S" }).Contains(type))
                {
                    dict.Add("tempcmpcoe", 0);
                    dict.Add("sysdeviceparareservel", 1);
                }
                else
                {
                    if (type == "User")
                    {
                        dict.Add("tempcmpcoe", -3);
                        dict.Add("sysdeviceparareservel", 1);
                    }
                    else
                    {
                        dict.Add("tempcmpcoe", -3);
                        dict.Add("sysdeviceparareservel", null);
                    }
                }
                return dict;
            }

            /// <summary>
            /// Returns the text to show for a voltage level in the given locale, or empty when the
            /// level point has no descriptions. An "Auto" entry is replaced by the description
            /// whose CH text is the actual level plus "V", so 48 looks for "48V". With no actual
            /// level, or no matching entry, the result is empty. A level with no description entry
            /// throws VerifyException.
            /// </summary>
            public static string LevelToDisplay(double? voltageLevel, double? actual_voltageLevel, CollectionPoint2? cpLevel, string locale)
            {
                if (cpLevel == null || cpLevel.HasDescription() == false)
                    return string.Empty;

                var vI = cpLevel.GetDisplayValue(voltageLevel);
                if (vI == null)
                {
                    throw new CoreLib.Exceptions.VerifyException(Resources.Language.Resources.Err_Voltage_Level_Invalid);
                }
                string zhcn = vI.Value.Item2;
                string en = vI.Value.Item3;
                if (zhcn == "Auto")
                {
                    if (actual_voltageLevel == null)
                        return string.Empty;

                    var descItem = cpLevel.GetDescription()!.Values.FirstOrDefault(i => i.CH == $"{actual_voltageLevel}V");


                    if (descItem != null)
                    {
                        string ch = descItem.CH;
                        en = descItem.EN;
                        zhcn = ch;
                    }

                    else
                        return string.Empty;
                }

                // Only "zh-Hans" selects the Chinese text. Every other locale, including "en",
                // gets the English text, and a null text falls back to the raw level number.
                var localeV = locale switch
                {
                    "zh-Hans" => zhcn,
                    "en" => en,
                    _ => en
                };

                return localeV ?? $"{voltageLevel}";
            }

            /// <summary>
            /// Decides whether a battery type fits the voltage-level filter. With no filter nothing
            /// matches. The custom and lead-acid types match any level, and each listed lithium
            /// type matches exactly one level: 12, 24 or 48. Any other caption matches nothing,
            /// because the fallback compares a non-null filter with null. For example, filter 48
            /// accepts "LFP16S" and rejects "LNCM6S".
            /// </summary>
            public static bool BatteryTypeMatchLevel(string batteryTypeDesc, double? filter)
            {
                if (filter != null)
                {
                    if (batteryTypeDesc is "User" or "SLA" or "GEL" or "FLD")
                        return true;

                    return batteryTypeDesc switch
                    {
                        "LFP4S" => 12 == filter,
                        "LNCM3S" => 12 == filter,
                        "LFP8S" => 24 == filter,
                        "LNCM6S" => 24 == filter,
                        "LNCM7S" => 24 == filter,
                        "LFP15S" => 48 == filter,
                        "LFP16S" => 48 == filter,
                        "LNCM13S" => 48 == filter,
                        "LNCM14S" => 48 == filter,
                        _ => null == filter,
                    };
                }
                return false;
            }

            /// <summary>
            /// True when the description found for the value has the caption "User". Unlike the two
            /// checks below, it does not test HasDescription first and relies on GetDisplayValue
            /// alone, throwing VerifyException when no entry is found.
            /// </summary>
            public static bool CheckIsCustomBatteryType(double? batteryType, CollectionPoint2 cpType)
            {
                var vI = cpType.GetDisplayValue(batteryType);
                if (vI == null)
                {
                    throw new CoreLib.Exceptions.VerifyException(Resources.Language.Resources.Err_Battery_Type_Not_Matched);
                }
                return vI.Value.Item2 == "User";
            }

            /// <summary>
            /// Returns false for a point with no descriptions. Otherwise it returns true for "SLA",
            /// "GEL" or "FLD", and throws when the value has no description entry.
            /// </summary>
            public static bool CheckIsNomalBattery(double? batteryType, CollectionPoint2 cpType)
            {
                if (!cpType.HasDescription())
                    return false;

                var vI = cpType.GetDisplayValue(batteryType);
                if (vI == null)
                {
                    throw new CoreLib.Exceptions.VerifyException(Resources.Language.Resources.Err_Battery_Type_Not_Matched);
                }
                var batteryTypeDesc = vI.Value.Item2;
                return batteryTypeDesc.Equals("SLA") || batteryTypeDesc.Equals("GEL") || batteryTypeDesc.Equals("FLD");
            }

            /// <summary>
            /// Lithium means a caption starting with "LFP" or "LNCM", so both "LFP16S" and "LNCM7S"
            /// count.
            /// </summary>
            public static bool CheckIsLithium(double? batteryType, CollectionPoint2 cpType)
            {
                if (!cpType.HasDescription())
                    return false;

                var vI = cpType.GetDisplayValue(batteryType);
                if (vI == null)
                {
                    throw new CoreLib.Exceptions.VerifyException(Resources.Language.Resources.Err_Battery_Type_Not_Matched);
                }
                var batteryTypeDesc = vI.Value.Item2;
                return batteryTypeDesc.StartsWith("LFP") || batteryTypeDesc.StartsWith("LNCM");
            }


        }

        #endregion
        #region IExportSettingContentViewModel

        /// <summary>
        /// Explicit interface route to the base Loaded override, which builds the grid without
        /// reading.
        /// </summary>
        Task ISettingContentViewModel.Loaded() => Loaded();

        /// <summary>
        /// Reads the same points as ReadCore but returns them as formatted text instead of writing
        /// them into cells. It still refilters the battery-type list and updates enable and
        /// visibility states. Tuple element names are not part of the tuple type, so each entry is
        /// returned by position as PointId, Name, Value, Unit. It runs outside any progress dialog.
        /// </summary>
        public async Task<List<(string title, string value, string description, string defaultValue)>> Export()
        {
            try
            {
                batteryTypeTextCanUpdate = false;
                var stationId = this.station!.Id;
                // One entry per exported point: Id, name, formatted value and unit.
                var results = new List<(string PointId, string Name, string Value, string Unit)>();

                var productValue = await StationManagerExtensions.ReadOne(stationId, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
                //先读取"VLEVELFilter"  
                var pointVLEVELFilter = this.pointDict["VLEVELFilter"];
                var pointVLEVELFilterValue = await stationManager.Read(stationId, pointVLEVELFilter);
                this.vlevel_filter = (double)(Convert.ChangeType(pointVLEVELFilterValue.GetData(out _), typeof(double))!);
                //VTYPE
                var pointBatteryType = this.pointDict["VTYPE"];
                var pointBatteryTypeValue = await stationManager.Read(stationId, pointBatteryType);
                var pcell = cellDict["current_VTYPE"];
                var value_batteryType = (double)(Convert.ChangeType(pointBatteryTypeValue.GetData(out _), typeof(double))!);

                Application.Current.Invoke(() =>
                {
                    pcell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeMatchLevel(i.CaptionZHCN, this.vlevel_filter));
                }, DispatcherPriority.Normal);

                // VTYPE comes first in the results, formatted by ReadCore2ToString. The loop below
                // appends the other points in pointDict order.
                results.Add((pointBatteryType.PointId, pointBatteryType.Name, pointBatteryTypeValue.ReadCore2ToString(pointBatteryType, pcell, productValue), pointBatteryType.Unit));

                if (PointMapper.CheckIsCustomBatteryType(value_batteryType, pointBatteryType))
                {
                    //电池类型选择用户自定义，12电池参数允许设置，温度补偿系数允许设置，设备保留值允许设置
                    Set12BatteryEnable(true);
                    SetTempCmpcoeEnable(true);
                    SetSysDeviceParaReservelEnable(true);
                    SetSysDeviceParaReservelVisability(true);
                }
                else if (PointMapper.CheckIsNomalBattery(value_batteryType, pointBatteryType))
                {
                    //电池类型选择铅酸，12电池参数不允许设置，温度补偿系数允许设置，设备保留值不允许设置
                    Set12BatteryEnable(false);
                    SetTempCmpcoeEnable(true);
                    SetSysDeviceParaReservelEnable(false);
                    SetSysDeviceParaReservelVisability(false);
                }
                else if (PointMapper.CheckIsLithium(value_batteryType, pointBatteryType))
                {
                    //电池类型选择锂电，12电池参数不允许设置，温度补偿系数不允许设置，设备保留值不允许设置
                    Set12BatteryEnable(false);
                    SetTempCmpcoeEnable(false);
                    SetSysDeviceParaReservelEnable(false);
                    SetSysDeviceParaReservelVisability(false);
                }

                var vs = this.pointDict.Values;
                foreach (var point in vs)
                {
                    if (point.PointId == "VTYPE")
                    {
                        continue;
                    }
                    // Only points with a value cell are exported, at one device read each.
                    if (point.PointId.IsInLithiumBatteryPoints() && this.cellDict.TryGetValue("current_" + point.PointId, out var pcell_))
                    {
                        var pointValue = await stationManager.Read(stationId, point);
                        results.Add((point.PointId, point.Name, pointValue.ReadCore2ToString(point, pcell_, productValue), point.Unit));
                    }
                }

                return results;
            }
            finally
            {
                batteryTypeTextCanUpdate = true;
            }
        }

        /// <summary>
        /// Stages imported text into the cells, then verifies, writes and reads again as Write
        /// does. values is keyed by PointId and must hold VTYPE and every point with a value cell,
        /// or the indexer throws KeyNotFoundException. An entry may carry a unit suffix and a
        /// localized description instead of a raw value. Each staged value is range-checked before
        /// it is placed, so an out-of-range entry stops the import before any write.
        /// </summary>
        public async Task Import(string language, IDictionary<string, string> values)
        {
            var stationId = station.Id;
            if (!this.pointManager.TryGetPoints2(stationId,
                    out var generalPoints, out var playloadPoints, out var actionPoints, out var gridPoints, out var batteryPoints))
            {
                this.logger.LogWarning("Station<{station}> do not has points.", this.station!.Name);
                return;
            }

            try
            {
                this.batteryTypeTextCanUpdate = false;
                // ModelLimitations is still read from the device, even though the other values
                // come from the import.
                var productValue = await StationManagerExtensions.ReadOne(stationId, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
                //先读取"VLEVELFilter"  
                var pointVLEVELFilter = this.pointDict["VLEVELFilter"];
                var pointVLEVELFilterValue = await stationManager.Read(stationId, pointVLEVELFilter);
                // The voltage level comes from the device rather than from the import, so the
                // imported type is filtered against the device's level.
                this.vlevel_filter = (double)(Convert.ChangeType(pointVLEVELFilterValue.GetData(out _), typeof(double))!);
                //VTYPE
                var pointBatteryType = this.pointDict["VTYPE"];
                var val_pointBatteryType = values["VTYPE"];
                if (!string.IsNullOrEmpty(pointBatteryType.Unit))
                {
                    var temp = val_pointBatteryType;
                    // Cuts the text at the first occurrence of the unit. With Unit "V", "14.4V"
                    // becomes "14.4"; text without the unit is kept whole, and text that starts
                    // with the unit becomes empty.
                    var index = val_pointBatteryType.IndexOf(pointBatteryType.Unit);
                    var length = index < 0 ? val_pointBatteryType.Length : index;
                    val_pointBatteryType = temp[..length];
                }
                // Maps a description in the given language back to the stored value before the
                // range check.
                val_pointBatteryType = pointBatteryType.GetValueByDescription(val_pointBatteryType, language);
                await VerifyHelper.VerifyUpLo3(val_pointBatteryType, stationId, realTimeDataCenter, pointManager, stationManager, pointBatteryType);
                // Turning the text into RawPointData lets the same ReadCore2 call used for device
                // reads fill the cell, and gives the category checks a double.
                var pointBatteryTypeValue = RawPointData.FromString(pointBatteryType.DataType, val_pointBatteryType, pointBatteryType.BitArray == null ? null : new BitArrayBox(pointBatteryType.BitArray, pointBatteryType.BitArrayDescription2).ToItem(), pointBatteryType.ControlFormula, pointBatteryType.PollFormula);
                var pcell = cellDict["current_VTYPE"];
                var value_batteryType = (double)(Convert.ChangeType(pointBatteryTypeValue.GetData(out _), typeof(double))!);
                Application.Current.Invoke(() =>
                {
                    pcell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeMatchLevel(i.CaptionZHCN, this.vlevel_filter));
                }, DispatcherPriority.Normal);
                pointBatteryTypeValue.ReadCore2(pointBatteryType, pcell, productValue);

                if (PointMapper.CheckIsCustomBatteryType(value_batteryType, pointBatteryType))
                {
                    //电池类型选择用户自定义，12电池参数允许设置，温度补偿系数允许设置，设备保留值允许设置
                    Set12BatteryEnable(true);
                    SetTempCmpcoeEnable(true);
                    SetSysDeviceParaReservelEnable(true);
                    SetSysDeviceParaReservelVisability(true);
                }
                else if (PointMapper.CheckIsNomalBattery(value_batteryType, pointBatteryType))
                {
                    //电池类型选择铅酸，12电池参数不允许设置，温度补偿系数允许设置，设备保留值不允许设置
                    Set12BatteryEnable(false);
                    SetTempCmpcoeEnable(true);
                    SetSysDeviceParaReservelEnable(false);
                    SetSysDeviceParaReservelVisability(false);
                }
                else if (PointMapper.CheckIsLithium(value_batteryType, pointBatteryType))
                {
                    //电池类型选择锂电，12电池参数不允许设置，温度补偿系数不允许设置，设备保留值不允许设置
                    Set12BatteryEnable(false);
                    SetTempCmpcoeEnable(false);
                    SetSysDeviceParaReservelEnable(false);
                    SetSysDeviceParaReservelVisability(false);
                }

                var vs = this.pointDict.Values;
                foreach (var point in vs)
                {
                    if (point.PointId == "VTYPE")
                    {
                        continue;
                    }
                    if (point.PointId.IsInLithiumBatteryPoints() && this.cellDict.TryGetValue("current_" + point.PointId, out var pcell_))
                    {
                        var value_ = values[point.PointId];
                        if (!string.IsNullOrEmpty(point.Unit))
                        {
                            var temp = value_;
                            var index = value_.IndexOf(point.Unit);
                            var length = index < 0 ? value_.Length : index;
                            value_ = temp[..length];
                        }
                        value_ = point.GetValueByDescription(value_, language);
                        // Each value is checked against its limits before it reaches the cell. The
                        // first out-of-range entry throws and leaves the later points unstaged.
                        await VerifyHelper.VerifyUpLo3(value_, stationId, realTimeDataCenter, pointManager, stationManager, point);
                        RawPointData.FromString(point.DataType, value_, point.BitArray == null ? null : new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem(), point.ControlFormula, point.PollFormula).ReadCore2(point, pcell_, productValue);
                    }
                }
            }
            finally
            {
                this.batteryTypeTextCanUpdate = true;
            }

            //下发
            if (!await VerifyCore())
            {
                // Verification runs on the staged cells after the flag is restored. A false result
                // means the range messages are already in the info_ cells.
                throw new CoreLib.Exceptions.VerifyException(Resources.Language.Resources.Error_Settings_Verify);
            }
            await VerifyCore2();
            // WriteCore sends the staged values, and the read that follows replaces them with what
            // the device reports.
            await WriteCore();
            try
            {
                this.batteryTypeTextCanUpdate = false;
                this.cellDict.CleanValues();
                await ReadCore();
            }
            finally
            {
                this.batteryTypeTextCanUpdate = true;
            }
        }


        #endregion
    }
}
