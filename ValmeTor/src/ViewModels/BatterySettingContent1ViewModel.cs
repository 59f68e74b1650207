/*
 * A view model for a station's battery settings page. It builds a grid of cells for the station's
 * battery points, fills the cells from the device, and checks and writes edited values or table
 * defaults back. It also exports and imports the settings as text. Loaded runs Update and
 * LoadPoints, which fill pointDict and cellDict; every later step indexes those two dictionaries,
 * so LoadPoints must run first. Read, Write, Reset and Import all finish with ReadCore. The flag
 * batteryTypeTextCanUpdate is cleared whenever code sets the type cell itself, so the type command
 * does not overwrite values that were just loaded. The nested PointMapper turns level and type
 * numbers into display text, allowed type lists and default tables.
 */
using AutoMapper;
using CoreLib.Exceptions;
using CoreLib.Wpf.ComponentModel;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm.Models;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using Language = ValmeTor.Resources.Language;
using ValmeTor.ViewModels.Extension;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Input;

using static CoreLib.Wpf.ApplicationExtensions;

namespace ValmeTor.ViewModels;

/// <summary>
/// The settings page uses this class through ISettingContentViewModel, and export and import go
/// through the other two interfaces. The interface's Loaded is mapped explicitly onto the internal
/// override further down.
/// </summary>
internal class BatterySettingContent1ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
{
    /// <summary>
    /// Owner window for the success message boxes that Read, Write and Reset show.
    /// </summary>
    private readonly SimpleWindow ownerWin;
    /// <summary>
    /// Supplies Id, Name, AllowComm and CommConfig. CommConfig is dereferenced with the
    /// null-forgiving operator around every suspend and resume of the pool.
    /// </summary>
    private readonly Station station;
    private readonly RealTimeDataCenter realTimeDataCenter;
    private readonly PointManager pointManager;
    private readonly IStationManager stationManager;
    private readonly ILogger logger;
    /// <summary>
    /// Null keeps every battery point. Otherwise only points whose GroupName equals this string
    /// exactly are kept, using the ordinal, case-sensitive string.Equals.
    /// </summary>
    private readonly string? group;
    /// <summary>
    /// Used only by Update to ignore a nested call while the grid is being built.
    /// </summary>
    private bool loading;
    private string title = string.Empty;
    /// <summary>
    /// The flat list of every cell in cellDict, handed to the view. Each cell carries its own Row
    /// and Column.
    /// </summary>
    private List<PointCell>? pointCells;
    /// <summary>
    /// Cells keyed by a prefix and a PointId: "lb_", "default_", "current_", "unit_" or "info_".
    /// For example, "current_OVD" is the editable value cell of point OVD.
    /// </summary>
    private Dictionary<string, PointCell> cellDict = new();
    /// <summary>
    /// Points keyed by PointId. Filled by LoadPoints and then read by every verify, read, write,
    /// export and import step.
    /// </summary>
    private Dictionary<string, CollectionPoint2> pointDict = new();
    /// <summary>
    /// Serves as the can-execute predicate of the type command. The lambda reads the field each
    /// time, so the command instance stored in the type cell sees every change.
    /// </summary>
    private bool batteryTypeTextCanUpdate = true;

    public BatterySettingContent1ViewModel(SimpleWindow ownerWin, Station station,
        RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager,
        ILogger<BatterySettingContent1ViewModel> logger, string? group = null)
    {
        this.ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));
        this.station = station ?? throw new ArgumentNullException(nameof(station));
        this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
        this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
        this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.group = group;
    }

    /// <summary>
    /// Set to the station name by Update. SetProperty raises the change notification.
    /// </summary>
    public string Title { get => title; set => SetProperty(ref title, value); }

    /// <summary>
    /// Assigned once LoadPoints has built all cells, so the view receives the finished list in one
    /// notification.
    /// </summary>
    public List<PointCell>? PointCells { get => pointCells; set => SetProperty(ref pointCells, value); }

    /// <summary>
    /// Each get returns a new command instance.
    /// </summary>
    public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(OnLoaded);

    /// <summary>
    /// LoadPoints stores one instance of this command in the VTYPE cell's ClickCommand. Later gets
    /// of this property return unrelated instances.
    /// </summary>
    public ICommand BatteryTypeChangedCommand => new AnotherCommandImplementation(BatteryTypeChanged, _ => batteryTypeTextCanUpdate);

    /// <summary>
    /// Read, Write and Reset all run their work inside a progress dialog, with a pre-check, an
    /// error formatter, a logger and a success callback.
    /// </summary>
    public ICommand ReadCommand => new AsyncAnotherCommandImplementation(Read);

    public ICommand WriteCommand => new AsyncAnotherCommandImplementation(Write);

    public ICommand ResetCommand => new AsyncAnotherCommandImplementation(Reset);

    /// <summary>
    /// 加载完毕
    /// </summary>
    private Task OnLoaded(object obj) => Read(true);

    /// <summary>
    /// The object argument is ignored. Loaded passes null.
    /// </summary>
    private void Update(object obj)
    {
        // This guards against re-entry: a second Update while loading is ignored. The finally
        // block resets the flag.
        if (loading)
        {
            return; // 不允许重复加载
        }
        try
        {
            loading = true;

            // The title is refreshed on every Update, before the points are loaded.
            this.Title = station.Name;

            // LoadPoints adds cells with Dictionary.Add, which throws on a key that is already
            // present. It therefore expects cellDict to be empty.
            LoadPoints();
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>
    /// 根据电池类型更新默认值
    /// </summary>
    private void BatteryTypeChanged(object obj)
    {
        // The indexer throws KeyNotFoundException when VTYPE is missing, so LoadPoints must have
        // found that point.
        CollectionPoint2 cpType = pointDict["VTYPE"];
        // current_VTYPE must hold a number here. double.Parse throws on an empty or non-numeric
        // value.
        double batteryType = double.Parse(cellDict.GetValueFromCellDict("current_VTYPE")?.ToString()!);
        PointCell cpTypeCell = cellDict["current_VTYPE"];
        // The default column shows the type in the UI language. A "User" type is shown as "SLA"
        // through BatteryTypeToDisplayOrDefault.
        string batteryTypeDisplay = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, cpType, Application.Current.GetCurrentLang());
        cellDict["default_VTYPE"].Value = batteryTypeDisplay;

        // Only tested for empty. The level used for the lookup comes from the default column on
        // the next line.
        string? value = cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString();
        // The level comes from the default column, because ReadCore and Import store the level's
        // display text there.
        string current_VLEVEL_VTYPE = cellDict["default_VLEVEL"].Value?.ToString()!;
        // With no voltage level chosen there is no default table to look up, so only the type
        // display is refreshed.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        // The defaults lookup always uses the zh-Hans display name of the type, whatever the UI
        // language, so the lookup key does not change when the language changes.
        Dictionary<string, double?> valueDefaults = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans"), current_VLEVEL_VTYPE);
        // Each default is formatted with the point's Decimals. A null default gives a null cell
        // value through ?., so that cell shows nothing. The indexer throws if the table has no
        // entry for the key.
        cellDict["default_OVD"].Value = valueDefaults["OVD"]?.ToString(pointDict["OVD"].Decimals.DecimalsToFormatString());
        cellDict["default_CLV"].Value = valueDefaults["CLV"]?.ToString(pointDict["CLV"].Decimals.DecimalsToFormatString());
        cellDict["default_OVR"].Value = valueDefaults["OVR"]?.ToString(pointDict["OVR"].Decimals.DecimalsToFormatString());
        cellDict["default_ECV"].Value = valueDefaults["ECV"]?.ToString(pointDict["ECV"].Decimals.DecimalsToFormatString());
        cellDict["default_BCV"].Value = valueDefaults["BCV"]?.ToString(pointDict["BCV"].Decimals.DecimalsToFormatString());
        cellDict["default_FCV"].Value = valueDefaults["FCV"]?.ToString(pointDict["FCV"].Decimals.DecimalsToFormatString());
        cellDict["default_BVR"].Value = valueDefaults["BVR"]?.ToString(pointDict["BVR"].Decimals.DecimalsToFormatString());
        cellDict["default_LVR"].Value = valueDefaults["LVR"]?.ToString(pointDict["LVR"].Decimals.DecimalsToFormatString());
        cellDict["default_UVR"].Value = valueDefaults["UVR"]?.ToString(pointDict["UVR"].Decimals.DecimalsToFormatString());
        cellDict["default_UVW"].Value = valueDefaults["UVW"]?.ToString(pointDict["UVW"].Decimals.DecimalsToFormatString());
        cellDict["default_LVD"].Value = valueDefaults["LVD"]?.ToString(pointDict["LVD"].Decimals.DecimalsToFormatString());
        cellDict["default_DLV"].Value = valueDefaults["DLV"]?.ToString(pointDict["DLV"].Decimals.DecimalsToFormatString());
        // Picking a battery type also replaces the editable current values with that type's
        // defaults, not just the default column. Any manual edits are lost.
        cellDict["current_OVD"].Value = valueDefaults["OVD"]?.ToString(pointDict["OVD"].Decimals.DecimalsToFormatString());
        cellDict["current_CLV"].Value = valueDefaults["CLV"]?.ToString(pointDict["CLV"].Decimals.DecimalsToFormatString());
        cellDict["current_OVR"].Value = valueDefaults["OVR"]?.ToString(pointDict["OVR"].Decimals.DecimalsToFormatString());
        cellDict["current_ECV"].Value = valueDefaults["ECV"]?.ToString(pointDict["ECV"].Decimals.DecimalsToFormatString());
        cellDict["current_BCV"].Value = valueDefaults["BCV"]?.ToString(pointDict["BCV"].Decimals.DecimalsToFormatString());
        cellDict["current_FCV"].Value = valueDefaults["FCV"]?.ToString(pointDict["FCV"].Decimals.DecimalsToFormatString());
        cellDict["current_BVR"].Value = valueDefaults["BVR"]?.ToString(pointDict["BVR"].Decimals.DecimalsToFormatString());
        cellDict["current_LVR"].Value = valueDefaults["LVR"]?.ToString(pointDict["LVR"].Decimals.DecimalsToFormatString());
        cellDict["current_UVR"].Value = valueDefaults["UVR"]?.ToString(pointDict["UVR"].Decimals.DecimalsToFormatString());
        cellDict["current_UVW"].Value = valueDefaults["UVW"]?.ToString(pointDict["UVW"].Decimals.DecimalsToFormatString());
        cellDict["current_LVD"].Value = valueDefaults["LVD"]?.ToString(pointDict["LVD"].Decimals.DecimalsToFormatString());
        cellDict["current_DLV"].Value = valueDefaults["DLV"]?.ToString(pointDict["DLV"].Decimals.DecimalsToFormatString());
    }

    /// <summary>
    /// 读取测试
    /// </summary>
    private Task Read(object obj) => Read(false);

    /// <summary>
    /// 读取测试
    /// </summary>
    private async Task Read(bool onLoaded)
    {
        // The first delegate is the device work. The second is the pre-check and fails at once
        // when the station may not communicate. Errors pass through GetFriendlyError with the
        // read-failed text and are then logged.
        await Application.Current.ShowProgressDialogTask
        (
            async ph =>
            {
                Guid stationId = station.Id;
                // Only the presence of points matters here. The reads use pointDict as filled by
                // LoadPoints.
                if (!pointManager.TryGetPoints2(stationId, out _, out _, out _, out _, out var batteryPoints))
                {
                    logger.LogWarning("Station<{station}> do not has points.", station.Name);
                    return;
                }
                // All fourteen points must be present before anything is read, because ReadCore
                // and WriteCore index pointDict directly.
                if (!pointDict.TryGetValue("VLEVEL", out _)
                 || !pointDict.TryGetValue("VTYPE", out _)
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
                    // Raised inside the work, so it reaches the user through exFormatter like any
                    // read error.
                    throw new VerifyException(Language.Resources.Err_Battery_Missing_Points);
                }

                try
                {
                    // Clearing this flag disables BatteryTypeChangedCommand while cells are filled
                    // from the device. Otherwise setting the type cell would overwrite the values
                    // just read with defaults.
                    batteryTypeTextCanUpdate = false;
                    cellDict.CleanValues();
                    // Polling is suspended during the direct reads so they do not interleave with
                    // the pool's traffic on the same connection.
                    await stationManager.SuspendPool(station.CommConfig!.Value);
                    // ReadCore fills the level, the type, then the thresholds, one device read at
                    // a time.
                    await ReadCore();
                }
                finally
                {
                    // The flag is restored and the pool resumed in finally, so a failed read still
                    // re-enables the type selector and polling.
                    batteryTypeTextCanUpdate = true;
                    stationManager.ResumePool(station.CommConfig!.Value);
                }
            },
            () =>
            {
                if (!station.AllowComm)
                {
                    // A plain Exception with fixed English text. It is formatted like any other
                    // error.
                    throw new Exception("Communication is not allowed at the station.");
                }
                return Task.FromResult(true);
            },
            exFormatter: ex => ex.GetFriendlyError(Language.Resources.Text_Read_Failed),
            exHandler: (ex, err) => logger.LogError(ex, err),
            success: () =>
            {
                if (!onLoaded)
                {
                    // The success box appears only for a manual read, not for the automatic read
                    // on load.
                    Application.Current.ShowWindowsMessageBox(this.ownerWin, Language.Resources.Text_Read_Success, string.Empty);
                }
            }
        );
    }

    /// <summary>
    /// 写入测试
    /// </summary>
    private async Task Write(object obj)
    {
        // Write works in this order: suspend polling, check the cells, write them, then read back
        // into the cleared cells. If the check fails, nothing is sent.
        await Application.Current.ShowProgressDialogTask
        (
            async ph =>
            {
                Guid stationId = station.Id;
                try
                {
                    await stationManager.SuspendPool(station.CommConfig!.Value);
                    // VerifyCore throws on an empty field, a non-numeric field or a broken
                    // ordering. It returns false when a range check failed, and those messages are
                    // already in the info cells.
                    if (!await VerifyCore())
                    {
                        throw new VerifyException(Language.Resources.Error_Settings_Verify);
                    }
                    // Uses the edited cell values (isDefault is false). The battery type is sent
                    // first on its own, then the thresholds as one batch.
                    await WriteCore();

                    // 刷新
                    batteryTypeTextCanUpdate = false;
                    cellDict.CleanValues();
                    await ReadCore();
                }
                finally
                {
                    batteryTypeTextCanUpdate = true;
                    stationManager.ResumePool(station.CommConfig!.Value);
                }
            },
            () =>
            {
                if (!station.AllowComm)
                {
                    throw new Exception("Communication is not allowed at the station.");
                }
                return Task.FromResult(true);
            },
            exFormatter: ex => ex.GetFriendlyError(Language.Resources.Text_Send_Failed),
            exHandler: (ex, err) => logger.LogError(ex, err),
            success: () => Application.Current.ShowWindowsMessageBox(this.ownerWin, Language.Resources.Text_Send_Success, string.Empty)
        );
    }

    /// <summary>
    /// 恢复设置
    /// </summary>
    private async Task Reset(object obj)
    {
        // Reset needs a level and a type, which the pre-check enforces. It then checks the table
        // defaults, writes them, and re-reads.
        await Application.Current.ShowProgressDialogTask
        (
            async ph =>
            {
                Guid stationId = station.Id;
                try
                {
                    await stationManager.SuspendPool(station.CommConfig!.Value);

                    // Reset checks that every default is within its limits before anything is
                    // sent. If any default fails, nothing is written.
                    await VerifyCore3();
                    // With true, the thresholds come from the defaults table. The battery type is
                    // still taken from the current cell.
                    await WriteCore(true);

                    // 刷新
                    batteryTypeTextCanUpdate = false;
                    // No CleanValues here, so the cells keep their values until the read
                    // overwrites them.
                    await ReadCore();
                }
                finally
                {
                    batteryTypeTextCanUpdate = true;
                    stationManager.ResumePool(station.CommConfig!.Value);
                }
            },
            () =>
            {
                if (!station.AllowComm)
                {
                    throw new Exception("Communication is not allowed at the station.");
                }
                if (pointDict == null)
                {
                    throw new VerifyException(Language.Resources.Err_Read_First);
                }
                // This check runs before the progress work: a reset needs both a level and a type
                // to choose the default table.
                return Task.FromResult(VerifyCore2());
            },
            exFormatter: ex => ex.GetFriendlyError(Language.Resources.Text_Send_Failed),
            exHandler: (ex, err) => logger.LogError(ex, err),
            success: () => Application.Current.ShowWindowsMessageBox(this.ownerWin, Language.Resources.Text_Send_Success, string.Empty)
        );
    }

    /// <summary>
    /// Builds the grid only. The first device read comes from LoadedCommand, which calls
    /// Read(true).
    /// </summary>
    internal override Task Loaded()
    {
        Update(null!);
        return Task.CompletedTask;
    }

    private void LoadPoints()
    {
        Guid stationId = station.Id;
        // generalPoints is used only to pick up the rated battery voltage point.
        if (!pointManager.TryGetPoints2(stationId, out var generalPoints, out _, out _, out _, out var batteryPoints))
        {
            logger.LogWarning("Station<{station}> do not has points.", station.Name);
            return;
        }
        // Battery points are limited to the group when one is given, and the rated battery voltage
        // point from the general points is added to them.
        var points = batteryPoints
            .Cast<CollectionPoint2>()
            .Where(i => group == null || (group != null && i.GroupName.Equals(group)))
            .Concat(generalPoints
                .Where(i => i.PointId == "crtrattedbatvolt")
                .Cast<CollectionPoint2>());
        // ToDictionary throws if two points share a PointId.
        pointDict = points.ToDictionary(i => i.PointId);
        // Counts rows actually added, so points filtered out below leave no gaps in the row
        // numbers.
        int row = 0;
        foreach (var point in pointDict.Values)
        {
            // Only non-lithium battery points get a row. Each row has five cells: label, default,
            // current, unit and info, in columns 0 to 4.
            if (point.PointId.IsInNonLithiumBatteryPoints())
            {
                // The label cell also carries the point's Remark. All five cells of a row share
                // the point's PlatformDisplayConfig as their Visibility.
                cellDict.Add($"lb_{point.PointId}", new PointCell(point.PointId, point.Name) { Type = -1, Row = row, Column = 0, Value = point.Name, Visibility = point.PlatformDisplayConfig, Remark = point.Remark });
                cellDict.Add($"default_{point.PointId}", new PointCell(point.PointId, point.Name) { Type = -1, Row = row, Column = 1, Value = null, Visibility = point.PlatformDisplayConfig });
                // The current cell's Type is ConvertToType plus 1 for VLEVEL, a fixed 402 for
                // VTYPE, and ConvertToType plus 1 for other points that are not editable. For
                // example, base 100 on a read-only point gives 101. The initial Value is "False"
                // only when the point has no display values and that type is from 100 to 199;
                // otherwise it is "". Only the VTYPE cell gets the type command.
                cellDict.Add($"current_{point.PointId}", new PointCell(point.PointId, point.Name)
                {
                    Type = point.PointId == "VLEVEL"
                      ? GroupTablePointViewModel.ConvertToType(point) + 1
                      : point.PointId == "VTYPE" ? 402 : GroupTablePointViewModel.ConvertToType(point) + (!point.PlatformEditConfig ? 1 : 0),
                    Row = row,
                    Column = 2,
                    Value = point.GetDisplayValueViewModel() == null && GroupTablePointViewModel.ConvertToType(point) + (!point.PlatformEditConfig ? 1 : 0) is int t && t >= 100 && t < 200 ? "False" : "",
                    ValueDescriptions = point.GetDisplayValueViewModel() is { } d
                        ? new CacheableList<ComboxItemViewModel<string>>(d.ToList(), new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id))
                        : null,
                    Visibility = point.PlatformDisplayConfig,
                    ClickCommand = point.PointId == "VTYPE" ? BatteryTypeChangedCommand : null,
                });
                // Interpolation turns a null Unit into an empty string.
                cellDict.Add($"unit_{point.PointId}", new PointCell(point.PointId, point.Name) { Row = row, Column = 3, Value = $"{point.Unit}", Visibility = point.PlatformDisplayConfig });
                // VerifyValue writes its range messages into this cell.
                cellDict.Add($"info_{point.PointId}", new PointCell(point.PointId, point.Name) { Type = -6, Row = row, Column = 4, Value = string.Empty, Visibility = point.PlatformDisplayConfig });
                row++;
            }
        }
        PointCells = cellDict.Values.ToList();
    }

    /// <summary>
    /// VerifyCore checks in four stages: presence, then number format, then ordering across fields,
    /// then the range of each point. The first three stages throw at the first failure; the last
    /// collects every failure.
    /// </summary>
    private async Task<bool> VerifyCore()
    {
        if (pointDict == null)
        {
            throw new VerifyException(Language.Resources.Err_Read_First);
        }
        CollectionPoint2 cpLevel = pointDict["VLEVEL"];
        string? voltageLevelDisplay = cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString();
        // The level and type cells must be empty or numeric. double.Parse throws FormatException
        // on other text, before any of the friendly checks run.
        double? value_VLEVEL = !string.IsNullOrEmpty(voltageLevelDisplay) ? double.Parse(voltageLevelDisplay) : null;
        string? batteryTypeDisplay = cellDict.GetValueFromCellDict("current_VTYPE")?.ToString();
        double? value_VTYPE = !string.IsNullOrEmpty(batteryTypeDisplay) ? double.Parse(batteryTypeDisplay) : null;
        string? value_OVD = cellDict.GetValueFromCellDict("current_OVD")?.ToString();
        string? value_CLV = cellDict.GetValueFromCellDict("current_CLV")?.ToString();
        string? value_OVR = cellDict.GetValueFromCellDict("current_OVR")?.ToString();
        string? value_ECV = cellDict.GetValueFromCellDict("current_ECV")?.ToString();
        string? value_BCV = cellDict.GetValueFromCellDict("current_BCV")?.ToString();
        string? value_FCV = cellDict.GetValueFromCellDict("current_FCV")?.ToString();
        string? value_BVR = cellDict.GetValueFromCellDict("current_BVR")?.ToString();
        string? value_LVR = cellDict.GetValueFromCellDict("current_LVR")?.ToString();
        string? value_UVR = cellDict.GetValueFromCellDict("current_UVR")?.ToString();
        string? value_UVW = cellDict.GetValueFromCellDict("current_UVW")?.ToString();
        string? value_LVD = cellDict.GetValueFromCellDict("current_LVD")?.ToString();
        string? value_DLV = cellDict.GetValueFromCellDict("current_DLV")?.ToString();

        // Each message fills the resource template with the point's Name. The checks run in a
        // fixed order: OVD, CLV, OVR, ECV, BCV, FCV, BVR, LVR, UVR, UVW, LVD, DLV.
        value_OVD.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["OVD"].Name));
        value_CLV.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["CLV"].Name));
        value_OVR.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["OVR"].Name));
        value_ECV.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["ECV"].Name));
        value_BCV.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["BCV"].Name));
        value_FCV.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["FCV"].Name));
        value_BVR.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["BVR"].Name));
        value_LVR.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["LVR"].Name));
        value_UVR.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["UVR"].Name));
        value_UVW.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["UVW"].Name));
        value_LVD.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["LVD"].Name));
        value_DLV.CheckNullOrEmpty(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), pointDict["DLV"].Name));

        // CheckNumber runs only after all the empty checks, so the first error reported is an
        // empty field before any format error.
        var v1 = value_OVD.CheckNumber(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["OVD"].Name));
        var v2 = value_CLV.CheckNumber(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["CLV"].Name));
        var v3 = value_OVR.CheckNumber(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["OVR"].Name));
        var v4 = value_ECV.CheckNumber(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["ECV"].Name));
        var v5 = value_BCV.CheckNumber(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["BCV"].Name));
        var v6 = value_FCV.CheckNumber(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["FCV"].Name));
        var v7 = value_BVR.CheckNumber(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["BVR"].Name));
        var v8 = value_LVR.CheckNumber(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["LVR"].Name));
        var v9 = value_UVR.CheckNumber(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["UVR"].Name));
        var v10 = value_UVW.CheckNumber(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["UVW"].Name));
        var v11 = value_LVD.CheckNumber(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["LVD"].Name));
        var v12 = value_DLV.CheckNumber(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number"), pointDict["DLV"].Name));

        // The charge thresholds must form one descending chain: OVD > CLV ≥ ECV ≥ BCV ≥ FCV > BVR.
        // For example, 16.0 > 15.5 ≥ 14.8 ≥ 14.6 ≥ 13.8 > 13.2 passes, but setting FCV to 14.7
        // above BCV 14.6 fails. The message lists the same chain.
        if (!(v1 > v2 && v2 >= v4 && v4 >= v5 && v5 >= v6 && v6 > v7))
        {
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}＞" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Charging_Limit")}≥" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Equilibrium_Voltage")}≥" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Voltage")}≥" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Floating_Voltage")}＞" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}");
        }
        // The over-voltage recovery has to sit strictly below the over-voltage disconnect.
        if (!(v1 > v3))
        {
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}＞" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Recover_Voltage")}");
        }
        // Discharge chain: the low-voltage recovery must be strictly above the disconnect, and the
        // disconnect must be at or above the discharge limit, for example 12.6 > 11.1 ≥ 10.8.
        if (!(v8 > v11 && v11 >= v12))
        {
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}＞" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnection")}≥" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");
        }
        // Alarm chain: the undervoltage recovery must be strictly above the alarm, and the alarm
        // must be at or above the same discharge limit, DLV.
        if (!(v9 > v10 && v10 >= v12))
        {
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm_Recovery")}＞" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm")}≥" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");
        }
        // BVR > LVR links the charge chain to the discharge chains, so every charge threshold
        // stays above every discharge threshold.
        if (!(v7 > v8))
        {
            throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}＞" +
                $"{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}");
        }
        {
            // The range checks use |=, so every point is checked even after one fails. Each
            // failure message goes into that point's info cell, and the method returns false
            // rather than throwing.
            bool hasError = false;
            hasError |= await VerifyValue(value_OVD, station.Id, realTimeDataCenter, pointManager, stationManager, "OVD", pointDict, cellDict);
            hasError |= await VerifyValue(value_OVD, station.Id, realTimeDataCenter, pointManager, stationManager, "OVD", pointDict, cellDict);
            hasError |= await VerifyValue(value_CLV, station.Id, realTimeDataCenter, pointManager, stationManager, "CLV", pointDict, cellDict);
            hasError |= await VerifyValue(value_OVR, station.Id, realTimeDataCenter, pointManager, stationManager, "OVR", pointDict, cellDict);
            hasError |= await VerifyValue(value_ECV, station.Id, realTimeDataCenter, pointManager, stationManager, "ECV", pointDict, cellDict);
            hasError |= await VerifyValue(value_BCV, station.Id, realTimeDataCenter, pointManager, stationManager, "BCV", pointDict, cellDict);
            hasError |= await VerifyValue(value_FCV, station.Id, realTimeDataCenter, pointManager, stationManager, "FCV", pointDict, cellDict);
            hasError |= await VerifyValue(value_BVR, station.Id, realTimeDataCenter, pointManager, stationManager, "BVR", pointDict, cellDict);
            hasError |= await VerifyValue(value_LVR, station.Id, realTimeDataCenter, pointManager, stationManager, "LVR", pointDict, cellDict);
            hasError |= await VerifyValue(value_UVR, station.Id, realTimeDataCenter, pointManager, stationManager, "UVR", pointDict, cellDict);
            hasError |= await VerifyValue(value_UVW, station.Id, realTimeDataCenter, pointManager, stationManager, "UVW", pointDict, cellDict);
            hasError |= await VerifyValue(value_LVD, station.Id, realTimeDataCenter, pointManager, stationManager, "LVD", pointDict, cellDict);
            hasError |= await VerifyValue(value_DLV, station.Id, realTimeDataCenter, pointManager, stationManager, "DLV", pointDict, cellDict);
            // True only when no point failed its range check.
            return !hasError;
        }

        // Returns true when the point failed its range check. Only a VerifyException is caught and
        // shown in the "info_" cell. Any other exception still propagates.
        static async Task<bool> VerifyValue(string? value, Guid id, RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager, string pointId, Dictionary<string, CollectionPoint2> pointDict, Dictionary<string, PointCell> cellDict)
        {
            bool hasError = false;
            try
            {
                // value is non-null here, because the empty checks above have already thrown for
                // any empty threshold.
                await VerifyHelper.VerifyUpLo3(value!, id, realTimeDataCenter, pointManager, stationManager,
                   pointId, pointDict);
            }
            catch (VerifyException ex)
            {
                hasError = true;
                // A missing info cell only loses the message. The point still counts as failed.
                if (cellDict.TryGetValue($"info_{pointId}", out var cell))
                {
                    cell.Value = ex.Message;
                }
            }
            return hasError;
        }
    }

    /// <summary>
    /// The level and type must be present. CheckNull reports the first empty one by its point name.
    /// The method returns true whenever no check throws, and Reset's pre-check passes that result
    /// on.
    /// </summary>
    private bool VerifyCore2()
    {
        CollectionPoint2 cpLevel = pointDict["VLEVEL"];
        CollectionPoint2 cpType = pointDict["VTYPE"];
        string? voltageLevelDisplay = cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString();
        double? value_VLEVEL = !string.IsNullOrEmpty(voltageLevelDisplay) ? double.Parse(voltageLevelDisplay) : null;
        string? batteryTypeDisplay = cellDict.GetValueFromCellDict("current_VTYPE")?.ToString();
        double? value_VTYPE = !string.IsNullOrEmpty(batteryTypeDisplay) ? double.Parse(batteryTypeDisplay) : null;
        value_VLEVEL.CheckNull(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), cpLevel.Name));
        value_VTYPE.CheckNull(string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), cpType.Name));
        return true;
    }

    /// <summary>
    /// VerifyCore3 checks the table defaults, not the cell values. It throws at the first failing
    /// point and writes nothing into the info cells.
    /// </summary>
    private async Task<bool> VerifyCore3()
    {
        // The level is taken as display text from the default column, which is the key format
        // GetDefaultValues expects.
        string? voltageLevelDisplay = cellDict["default_VLEVEL"].Value?.ToString();
        CollectionPoint2 cpType = pointDict["VTYPE"];
        string? value_VTYPE = cellDict.GetValueFromCellDict("current_VTYPE")?.ToString();
        double batteryType = double.Parse(value_VTYPE!);
        // The plain BatteryTypeToDisplay is used here, so no "User"-to-"SLA" substitution is
        // applied before the table lookup.
        string batteryTypeDisplay = PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans");
        var defaultValues = PointMapper.GetDefaultValues(batteryTypeDisplay, voltageLevelDisplay!);
        // Every threshold must have a default for this level and type. A single missing one aborts
        // the reset.
        if (defaultValues.Count(i => i.Value.HasValue) != defaultValues.Count)
        {
            throw new VerifyException(Language.Resources.Err_Not_Have_Default_Value_In_Current_Battery_Settings);
        }

        // Interpolating a double? formats it with the current culture and no fixed number of
        // decimals. A null would become an empty string, but the check above has already rejected
        // missing defaults.
        await VerifyHelper.VerifyUpLo2($"{defaultValues["OVD"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "OVD", pointDict);
        await VerifyHelper.VerifyUpLo2($"{defaultValues["CLV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "CLV", pointDict);
        await VerifyHelper.VerifyUpLo2($"{defaultValues["OVR"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "OVR", pointDict);
        await VerifyHelper.VerifyUpLo2($"{defaultValues["ECV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "ECV", pointDict);
        await VerifyHelper.VerifyUpLo2($"{defaultValues["BCV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "BCV", pointDict);
        await VerifyHelper.VerifyUpLo2($"{defaultValues["FCV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "FCV", pointDict);
        await VerifyHelper.VerifyUpLo2($"{defaultValues["BVR"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "BVR", pointDict);
        await VerifyHelper.VerifyUpLo2($"{defaultValues["LVR"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "LVR", pointDict);
        await VerifyHelper.VerifyUpLo2($"{defaultValues["UVR"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "UVR", pointDict);
        await VerifyHelper.VerifyUpLo2($"{defaultValues["UVW"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "UVW", pointDict);
        await VerifyHelper.VerifyUpLo2($"{defaultValues["LVD"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "LVD", pointDict);
        await VerifyHelper.VerifyUpLo2($"{defaultValues["DLV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "DLV", pointDict);
        // Every failure throws, so true is the only value returned.
        return true;
    }

    /// <summary>
    /// ReadCore reads ModelLimitations first, then the level, then the type, because the level
    /// chooses the allowed types and both choose the default table. The other points follow.
    /// </summary>
    private async Task ReadCore()
    {
        Guid id = station.Id;
        // The ModelLimitations reading is passed to every ReadCore2 call and may be null when the
        // device does not provide it.
        double? productValue = await StationManagerExtensions.ReadOne(id, p => p.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

        CollectionPoint2 cpLevel = pointDict["VLEVEL"];
        // ReadCore2 turns the raw reading into the cell's value, given the point and the
        // ModelLimitations value.
        var levelRaw = await stationManager.Read(id, cpLevel);
        PointCell cpLevelCell = cellDict["current_VLEVEL"];
        levelRaw.ReadCore2(cpLevel, cpLevelCell, productValue);
        // The raw value is converted to double so that it can be mapped to its description.
        double voltageLevel = (double)Convert.ChangeType(levelRaw.GetData(out _), typeof(double));
        // Throws a VerifyException for a level that has no description, so an unknown level stops
        // the whole read.
        string voltageLevelDisplay = PointMapper.LevelToDisplay(voltageLevel, cpLevel, Application.Current.GetCurrentLang());
        // The level's display text goes into the default column. BatteryTypeChanged, VerifyCore3
        // and WriteCore read it back as the level key for the defaults table.
        cellDict["default_VLEVEL"].Value = voltageLevelDisplay;

        CollectionPoint2 cpType = pointDict["VTYPE"];
        var typeRaw = await stationManager.Read(id, cpType);
        PointCell cpTypeCell = cellDict["current_VTYPE"];
        typeRaw.ReadCore2(cpType, cpTypeCell, productValue);
        double batteryType = (double)Convert.ChangeType(typeRaw.GetData(out _), typeof(double));
        // OrDefault makes a "User" type show as "SLA" in the default column.
        string batteryTypeDisplay = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, cpType, Application.Current.GetCurrentLang());
        cellDict["default_VTYPE"].Value = batteryTypeDisplay;
        // ValueDescriptions and Value are set on the UI thread. The list is set first, so the
        // value can match an entry.
        Application.Current.Invoke(() =>
        {
            // The choice list holds only the types allowed for the level just read.
            cpTypeCell.ValueDescriptions = PointMapper.GetBatteryTypes(voltageLevel, cpLevel, cpType);
            cpTypeCell.Value = batteryType;
        });

        // The defaults use the zh-Hans type name, as in BatteryTypeChanged, but the level display
        // comes from the current language.
        var defaultValues = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans"), voltageLevelDisplay);
        // Points are read one after another, each awaited, in the order of pointDict.Values.
        foreach (var point in pointDict.Values)
        {
            if (point.PointId == "VLEVEL" || point.PointId == "VTYPE")
            {
                continue;
            }
            if (point.PointId.IsInNonLithiumBatteryPoints())
            {
                if (cellDict.TryGetValue($"default_{point.PointId}", out PointCell? cellDef))
                {
                    // Every point with a default cell needs a key in the table. Otherwise the
                    // indexer throws KeyNotFoundException.
                    cellDef.Value = defaultValues[point.PointId]?.ToString(point.Decimals.DecimalsToFormatString());
                }
            }
            // Points without a current cell are skipped, so a point missing from cellDict is never
            // read.
            if (point.PointId.IsInNonLithiumBatteryPoints()
             && cellDict.TryGetValue($"current_{point.PointId}", out PointCell? cell))
            {
                var raw = await stationManager.Read(id, point);
                raw.ReadCore2(point, cell, productValue);
            }
        }
    }

    /// <summary>
    /// WriteCore runs in three stages: write the type alone, convert the thresholds and send them
    /// as one batch, then read back the linked points.
    /// </summary>
    private async Task WriteCore(bool isDefault = false)
    {
        Guid id = station.Id;
        // Only successfully converted points go into this list, so a null Raw never reaches
        // WriteSome.
        List<(CollectionPoint Point, RawPointData? Raw)> items = new();
        // 电池类型
        {
            // The battery type is written on its own, before the thresholds, with a separate
            // write.
            CollectionPoint2 cp = pointDict["VTYPE"];
            // The type comes from the current cell even when isDefault is true. It is sent right
            // away, before any threshold is converted.
            var raw = await stationManager.ConvertFromValue(id, cp, double.Parse(cellDict.GetValueFromCellDict("current_VTYPE")?.ToString()!));
            if (raw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                // The raw bytes are copied into an array for Write.
                await stationManager.Write(id, cp, raw.Raw.ToArray());
            }
        }
        // The level key is the display text that ReadCore or Import stored in the default column.
        string current_VLEVEL_VTYPE = cellDict["default_VLEVEL"].Value?.ToString()!;
        // The defaults are resolved from the type as it stands in the cell, after that type has
        // been written.
        Dictionary<string, double?> valueDefaults = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(double.Parse(cellDict.GetValueFromCellDict("current_VTYPE")?.ToString()!), pointDict["VTYPE"], "zh-Hans"), current_VLEVEL_VTYPE);
        // 过压断开电压
        {
            // Each threshold block does the same steps. It reads the value from the table or the
            // cell, converts it with the point's DataType, ControlFormula and optional bit-array
            // item, and queues the result. A failed conversion is only logged, and that point is
            // left out of the batch.
            CollectionPoint2 cp = pointDict["OVD"];
            // With isDefault, the table default is written instead of the cell text, so the cells
            // need not be parsable on reset.
            double? value = isDefault ? valueDefaults["OVD"] : double.Parse(cellDict.GetValueFromCellDict("current_OVD")?.ToString()!);
            RawPointData? raw = RawPointData.From(cp.DataType, cp.ControlFormula, value, (cp.BitArray != null ? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2) : null)?.ToItem());
            if (raw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                items.Add(new(cp, raw));
            }
        }
        // 充电限制电压
        {
            // The order of these blocks does not set the send order, because the batch is sorted
            // by Address before sending.
            CollectionPoint2 cp = pointDict["CLV"];
            double? value = isDefault ? valueDefaults["CLV"] : double.Parse(cellDict.GetValueFromCellDict("current_CLV")?.ToString()!);
            RawPointData? raw = RawPointData.From(cp.DataType, cp.ControlFormula, value, (cp.BitArray != null ? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2) : null)?.ToItem());
            if (raw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                items.Add(new(cp, raw));
            }
        }
        // 过压恢复电压
        {
            CollectionPoint2 cp = pointDict["OVR"];
            double? value = isDefault ? valueDefaults["OVR"] : double.Parse(cellDict.GetValueFromCellDict("current_OVR")?.ToString()!);
            RawPointData? raw = RawPointData.From(cp.DataType, cp.ControlFormula, value, (cp.BitArray != null ? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2) : null)?.ToItem());
            if (raw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                items.Add(new(cp, raw));
            }
        }
        // 均衡充电电压
        {
            CollectionPoint2 cp = pointDict["ECV"];
            double? value = isDefault ? valueDefaults["ECV"] : double.Parse(cellDict.GetValueFromCellDict("current_ECV")?.ToString()!);
            RawPointData? raw = RawPointData.From(cp.DataType, cp.ControlFormula, value, (cp.BitArray != null ? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2) : null)?.ToItem());
            if (raw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                items.Add(new(cp, raw));
            }
        }
        // 提升充电电压
        {
            CollectionPoint2 cp = pointDict["BCV"];
            double? value = isDefault ? valueDefaults["BCV"] : double.Parse(cellDict.GetValueFromCellDict("current_BCV")?.ToString()!);
            RawPointData? raw = RawPointData.From(cp.DataType, cp.ControlFormula, value, (cp.BitArray != null ? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2) : null)?.ToItem());
            if (raw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                items.Add(new(cp, raw));
            }
        }
        // 浮充充电电压
        {
            CollectionPoint2 cp = pointDict["FCV"];
            double? value = isDefault ? valueDefaults["FCV"] : double.Parse(cellDict.GetValueFromCellDict("current_FCV")?.ToString()!);
            RawPointData? raw = RawPointData.From(cp.DataType, cp.ControlFormula, value, (cp.BitArray != null ? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2) : null)?.ToItem());
            if (raw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                items.Add(new(cp, raw));
            }
        }
        // 提升充电恢复电压
        {
            // BVR has to stay above LVR, the top of the discharge side, by VerifyCore's ordering
            // checks. A reset skips those checks and relies on the table.
            CollectionPoint2 cp = pointDict["BVR"];
            double? value = isDefault ? valueDefaults["BVR"] : double.Parse(cellDict.GetValueFromCellDict("current_BVR")?.ToString()!);
            RawPointData? raw = RawPointData.From(cp.DataType, cp.ControlFormula, value, (cp.BitArray != null ? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2) : null)?.ToItem());
            if (raw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                items.Add(new(cp, raw));
            }
        }
        // 低压断开恢复电压
        {
            CollectionPoint2 cp = pointDict["LVR"];
            double? value = isDefault ? valueDefaults["LVR"] : double.Parse(cellDict.GetValueFromCellDict("current_LVR")?.ToString()!);
            RawPointData? raw = RawPointData.From(cp.DataType, cp.ControlFormula, value, (cp.BitArray != null ? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2) : null)?.ToItem());
            if (raw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                items.Add(new(cp, raw));
            }
        }
        // 欠压告警恢复电压
        {
            CollectionPoint2 cp = pointDict["UVR"];
            double? value = isDefault ? valueDefaults["UVR"] : double.Parse(cellDict.GetValueFromCellDict("current_UVR")?.ToString()!);
            RawPointData? raw = RawPointData.From(cp.DataType, cp.ControlFormula, value, (cp.BitArray != null ? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2) : null)?.ToItem());
            if (raw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                items.Add(new(cp, raw));
            }
        }
        // 欠压告警电压
        {
            CollectionPoint2 cp = pointDict["UVW"];
            double? value = isDefault ? valueDefaults["UVW"] : double.Parse(cellDict.GetValueFromCellDict("current_UVW")?.ToString()!);
            RawPointData? raw = RawPointData.From(cp.DataType, cp.ControlFormula, value, (cp.BitArray != null ? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2) : null)?.ToItem());
            if (raw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                items.Add(new(cp, raw));
            }
        }
        // 低压断开电压
        {
            CollectionPoint2 cp = pointDict["LVD"];
            double? value = isDefault ? valueDefaults["LVD"] : double.Parse(cellDict.GetValueFromCellDict("current_LVD")?.ToString()!);
            RawPointData? raw = RawPointData.From(cp.DataType, cp.ControlFormula, value, (cp.BitArray != null ? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2) : null)?.ToItem());
            if (raw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                items.Add(new(cp, raw));
            }
        }
        // 放电限制电压
        {
            // DLV is the lower bound shared by the low-voltage and alarm chains in VerifyCore.
            CollectionPoint2 cp = pointDict["DLV"];
            double? value = isDefault ? valueDefaults["DLV"] : double.Parse(cellDict.GetValueFromCellDict("current_DLV")?.ToString()!);
            RawPointData? raw = RawPointData.From(cp.DataType, cp.ControlFormula, value, (cp.BitArray != null ? new BitArrayBox(cp.BitArray, cp.BitArrayDescription2) : null)?.ToItem());
            if (raw == null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                items.Add(new(cp, raw));
            }
        }
        // The batch is sent as one WriteSome starting at the lowest address, using the register
        // type of that first point. It assumes the addresses form a block the device accepts in
        // one request. First throws if no value converted.
        var writeItems = items.OrderBy(i => i.Point.Address);
        // OrderBy is deferred, so each enumeration sorts again: the two First calls, WriteSome,
        // and the readback loop below.
        await stationManager.WriteSome(id, writeItems.First().Point.RegisterType, writeItems.First().Point.Address, writeItems);

        // 回读确认
        if (pointManager.TryGetPoints2(id, out var generalPoints, out var playloadPoints, out var actionPoints, out var gridPoints, out var batteryPoints))
        {
            // All five point groups are joined, so a readback target is found whatever group it
            // belongs to.
            var points = CollectionPointExtension.ConcatAllPoints(generalPoints, playloadPoints, actionPoints, gridPoints, batteryPoints);
            // After writing, each point's configured readback points are read again, so the
            // device's stored values are confirmed.
            foreach (var r in writeItems.SelectMany(i => ((CollectionPoint2)i.Point).ReadbackPoint))
            {
                // The readback points are read sequentially, in the sorted order of the written
                // points.
                await stationManager.ReadbackPoint(id, r, points);
            }
        }
    }

    /// <summary>
    /// Maps the interface member onto the internal override, which builds the grid synchronously.
    /// </summary>
    Task ISettingContentViewModel.Loaded() => Loaded();

    /// <summary>
    /// Export reads every value straight from the device, not from the cells. Each tuple is
    /// positional, so the returned elements are PointId, Name, the formatted value and Unit, in
    /// that order, whatever the element names say.
    /// </summary>
    public async Task<List<(string title, string value, string description, string defaultValue)>> Export()
    {
        try
        {
            // The flag blocks the type command while the type cell is refreshed during export.
            batteryTypeTextCanUpdate = false;
            Guid id = station.Id;
            List<(string pointId, string name, string value, string unit)> result = new();
            // Passed to every ReadCore2ToString call, as in ReadCore.
            double? productValue = await StationManagerExtensions.ReadOne(id, p => p.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

            CollectionPoint2 cpLevel = pointDict["VLEVEL"];
            var levelRaw = await stationManager.Read(id, cpLevel);
            PointCell cpLevelCell = cellDict["current_VLEVEL"];
            // The export text is formatted from the device value by ReadCore2ToString, so it
            // matches the on-screen form Import parses back.
            result.Add((cpLevel.PointId, cpLevel.Name, levelRaw.ReadCore2ToString(cpLevel, cpLevelCell, productValue), cpLevel.Unit));
            double voltageLevel = (double)Convert.ChangeType(levelRaw.GetData(out _), typeof(double));
            string voltageLevelDisplay = PointMapper.LevelToDisplay(voltageLevel, cpLevel, Application.Current.GetCurrentLang());

            CollectionPoint2 cpType = pointDict["VTYPE"];
            var typeRaw = await stationManager.Read(id, cpType);
            PointCell cpTypeCell = cellDict["current_VTYPE"];
            result.Add((cpType.PointId, cpType.Name, typeRaw.ReadCore2ToString(cpType, cpTypeCell, productValue), cpType.Unit));
            double batteryType = (double)Convert.ChangeType(typeRaw.GetData(out _), typeof(double));
            string batteryTypeDisplay = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, cpType, Application.Current.GetCurrentLang());
            // The export updates the type cell's choice list and value on the UI thread. That is
            // why the flag is cleared for the whole method.
            Application.Current.Invoke(() =>
            {
                cpTypeCell.ValueDescriptions = PointMapper.GetBatteryTypes(voltageLevel, cpLevel, cpType);
                cpTypeCell.Value = batteryType;
            });

            // Uses the same filter as ReadCore, so the exported ids are the keys Import looks up.
            foreach (var point in pointDict.Values)
            {
                if (point.PointId == "VLEVEL" || point.PointId == "VTYPE")
                {
                    continue;
                }
                if (point.PointId.IsInNonLithiumBatteryPoints()
                    && cellDict.TryGetValue($"current_{point.PointId}", out PointCell? cell))
                {
                    var raw = await stationManager.Read(id, point);
                    result.Add((point.PointId, point.Name, raw.ReadCore2ToString(point, cell, productValue), point.Unit));
                }
            }
            // The order is VLEVEL, VTYPE, then the other points in the order of pointDict.Values.
            return result;
        }
        finally
        {
            batteryTypeTextCanUpdate = true;
        }
    }

    /// <summary>
    /// language is the language of the exported text, used to turn descriptions back into values.
    /// values is keyed by PointId.
    /// </summary>
    public async Task Import(string language, IDictionary<string, string?> values)
    {
        Guid id = station.Id;
        // Only a presence check. The points themselves come from pointDict.
        if (!pointManager.TryGetPoints2(id, out _, out _, out _, out _, out _))
        {
            logger.LogWarning("Station<{station}> do not has points.", station.Name);
            return;
        }
        try
        {
            batteryTypeTextCanUpdate = false;
            double? productValue = await StationManagerExtensions.ReadOne(id, p => p.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

            var cpLevel = pointDict["VLEVEL"];
            // The file must contain VLEVEL, VTYPE and every non-lithium point. The indexer throws
            // on a missing key.
            string strLevelDisplay = values["VLEVEL"]!;
            if (!string.IsNullOrEmpty(cpLevel.Unit))
            {
                // A trailing unit is cut off before parsing. For example, "24V" with unit "V"
                // becomes "24". When the unit is not found, the whole text is kept.
                strLevelDisplay = strLevelDisplay[0..(strLevelDisplay.IndexOf(cpLevel.Unit) is int i && i < 0 ? strLevelDisplay.Length : i)];
            }
            // Text exported as a description is turned back into its stored value in the language
            // of the file.
            strLevelDisplay = cpLevel.GetValueByDescription(strLevelDisplay, language);
            // Each imported value is range-checked before it is placed in a cell. The first
            // failure throws and stops the import.
            await VerifyHelper.VerifyUpLo3(strLevelDisplay, id, realTimeDataCenter, pointManager, stationManager, cpLevel);
            // The imported text is converted as though it had been read from the device. ReadCore2
            // shows it in the cell, and nothing is sent until WriteCore.
            RawPointData rawLevel = RawPointData.FromString(cpLevel.DataType, strLevelDisplay, (cpLevel.BitArray != null ? new BitArrayBox(cpLevel.BitArray, cpLevel.BitArrayDescription2) : null)?.ToItem(), cpLevel.ControlFormula, cpLevel.PollFormula);
            PointCell cellLevel = cellDict["current_VLEVEL"];
            rawLevel.ReadCore2(cpLevel, cellLevel, productValue);
            double voltageLevel = (double)Convert.ChangeType(rawLevel.GetData(out _), typeof(double));
            string voltageLevelDisplay = PointMapper.LevelToDisplay(voltageLevel, cpLevel, Application.Current.GetCurrentLang());
            // The level's display text is stored the same way ReadCore stores it, so the default
            // lookup and WriteCore find it.
            cellDict["default_VLEVEL"].Value = voltageLevelDisplay;

            var cpType = pointDict["VTYPE"];
            string strTypeDisplay = values["VTYPE"]!;
            if (!string.IsNullOrEmpty(cpType.Unit))
            {
                // The same unit trimming as for the level. A text without the unit is kept whole.
                strTypeDisplay = strTypeDisplay[0..(strTypeDisplay.IndexOf(cpType.Unit) is int i && i < 0 ? strTypeDisplay.Length : i)];
            }
            // A described type such as a name in the file's language becomes its stored number
            // before the range check.
            strTypeDisplay = cpType.GetValueByDescription(strTypeDisplay, language);
            await VerifyHelper.VerifyUpLo3(strTypeDisplay, id, realTimeDataCenter, pointManager, stationManager, cpType);
            RawPointData rawType = RawPointData.FromString(cpType.DataType, strTypeDisplay, (cpType.BitArray != null ? new BitArrayBox(cpType.BitArray, cpType.BitArrayDescription2) : null)?.ToItem(), cpType.ControlFormula, cpType.PollFormula);
            PointCell cpTypeCell = cellDict["current_VTYPE"];
            rawType.ReadCore2(cpType, cpTypeCell, productValue);
            double batteryType = (double)Convert.ChangeType(rawType.GetData(out _), typeof(double));
            string batteryTypeDisplay = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, cpType, Application.Current.GetCurrentLang());
            cellDict["default_VTYPE"].Value = batteryTypeDisplay;
            Application.Current.Invoke(() =>
            {
                cpTypeCell.ValueDescriptions = PointMapper.GetBatteryTypes(voltageLevel, cpLevel, cpType);
                cpTypeCell.Value = batteryType;
            });

            // The defaults are looked up with the imported type in zh-Hans and the level in the
            // current language, as in ReadCore.
            var defaultValues = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans"), voltageLevelDisplay);
            foreach (var point in pointDict.Values)
            {
                if (point.PointId == "VLEVEL" || point.PointId == "VTYPE")
                {
                    continue;
                }
                if (point.PointId.IsInNonLithiumBatteryPoints()
                    && cellDict.TryGetValue($"default_{point.PointId}", out PointCell? cellDef))
                {
                    // Defaults are refreshed for the imported level and type before that point's
                    // current value is set.
                    cellDef.Value = defaultValues[point.PointId]?.ToString(point.Decimals.DecimalsToFormatString());
                }

                if (point.PointId.IsInNonLithiumBatteryPoints()
                    && cellDict.TryGetValue($"current_{point.PointId}", out PointCell? cell))
                {
                    string strDisplay = values[point.PointId]!;
                    if (!string.IsNullOrEmpty(point.Unit))
                    {
                        strDisplay = strDisplay[0..(strDisplay.IndexOf(point.Unit) is int i && i < 0 ? strDisplay.Length : i)];
                    }
                    strDisplay = point.GetValueByDescription(strDisplay, language);
                    // The first value out of range throws and ends the import. Cells already
                    // filled keep the imported text.
                    await VerifyHelper.VerifyUpLo3(strDisplay, id, realTimeDataCenter, pointManager, stationManager, point);
                    var raw = RawPointData.FromString(point.DataType, strDisplay, (point.BitArray != null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2) : null)?.ToItem(), point.ControlFormula, point.PollFormula);
                    raw.ReadCore2(point, cell, productValue);
                }
            }
        }
        finally
        {
            batteryTypeTextCanUpdate = true;
        }

        // The cross-field checks run only after all cells are filled. The import is written to the
        // device only when they pass, and then the cells are re-read from the device.
        if (!await VerifyCore())
        {
            throw new VerifyException(Language.Resources.Error_Settings_Verify);
        }
        // Sends the imported cell values. An import with an invalid ordering or range never
        // reaches the device.
        await WriteCore();

        try
        {
            batteryTypeTextCanUpdate = false;
            // The cells are refilled from the device, so what the page shows is what was stored.
            cellDict.CleanValues();
            await ReadCore();
        }
        finally
        {
            batteryTypeTextCanUpdate = true;
        }
    }

    /// <summary>
    /// 各数值数据映射
    /// </summary>
    internal static class PointMapper
    {
        /// <summary>
        /// The type and level are display strings, and BatteryHelper does the lookup. The callers
        /// expect an entry for every threshold id.
        /// </summary>
        public static Dictionary<string, double?> GetDefaultValues(string type, string level)
        {
            return BatteryHelper.GetDefaultValues(type, level);
        }

        /// <summary>
        /// The lookup is by exact string. A level not listed here returns an empty array.
        /// </summary>
        private static string[] GetBatteryTypes(string level)
        {
            // Each if replaces the list. The level strings are distinct, so at most one matches.
            // For example, "48V" gives seven types, while "48v" gives none because Equals compares
            // ordinally and case-sensitively.
            var list = new List<string>();
            if (level.Equals("12V"))
            {
                list = new List<string> { "SLA", "GEL", "FLD", "LFP4S", "LNCM3S" };
            }
            if (level.Equals("24V"))
            {
                list = new List<string> { "SLA", "GEL", "FLD", "LFP8S", "LNCM6S", "LNCM7S" };
            }
            if (level.Equals("36V"))
            {
                list = new List<string> { "SLA", "GEL", "FLD" };
            }
            if (level.Equals("48V"))
            {
                list = new List<string> { "SLA", "GEL", "FLD", "LFP15S", "LFP16S", "LNCM13S", "LNCM14S" };
            }
            if (level.Equals("96V"))
            {
                list = new List<string> { "SLA", "GEL", "FLD" };
            }
            if (level.Equals("110V"))
            {
                list = new List<string> { "SLA", "GEL", "FLD" };
            }
            if (level.Equals("220V"))
            {
                list = new List<string> { "SLA", "GEL", "FLD" };
            }
            if (level.Equals("240V"))
            {
                list = new List<string> { "SLA", "GEL", "FLD" };
            }
            return list.ToArray();
        }

        /// <summary>
        /// The string argument makes the call resolve to the private overload, not to this one.
        /// </summary>
        public static CacheableList<ComboxItemViewModel<string>> GetBatteryTypes(double? voltageLevel, CollectionPoint2 cpLevel, CollectionPoint2 cpType)
        {
            // The level is rendered in zh-Hans so that it matches the "12V"-style keys in the
            // private GetBatteryTypes.
            var batteryTypes = GetBatteryTypes(LevelToDisplay(voltageLevel, cpLevel, "zh-Hans"));
            if (!cpType.HasDescription())
            {
                // Returns an empty list, with the same comparer, when the type point has no
                // descriptions.
                return new(new List<ComboxItemViewModel<string>>(), new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id));
            }
            // Descriptions are ordered by OD. They are then joined on their zh-Hans text against
            // the types allowed for the level, so only types valid for that level appear. An
            // unknown level yields an empty list.
            return new(cpType.GetDescription().OrderBy(i => i.Value.OD)
                .Join(batteryTypes, i => i.Value.CH, i => i, (o, i) => new ComboxItemViewModel<string>(o.Key, o.Value.CH, o.Value.EN)).ToList(),
                new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id));
        }

        /// <summary>
        /// LevelToDisplay returns an empty string for a null point instead of throwing. It throws
        /// only when the point has no description for the value.
        /// </summary>
        public static string LevelToDisplay(double? voltageLevel, CollectionPoint2? cpLevel, string locale)
        {
            if (cpLevel == null)
            {
                return string.Empty;
            }
            // The description is a nullable triple. Its first element is not used here.
            var value = cpLevel.GetDisplayValue(voltageLevel);
            if (!value.HasValue)
            {
                // A level value without a description is treated as invalid input, not shown as a
                // number.
                throw new VerifyException(Language.Resources.Err_Voltage_Level_Invalid);
            }
            // For example, level 24 in zh-Hans with no zh text falls back to "24" through the ??
            // below.
            var (_, voltageLevelZh, voltageLevelEn) = value.Value;
            // When the description has no text for the locale, the raw number is shown instead.
            // Any locale other than zh-Hans uses the English text.
            return (locale switch { "zh-Hans" => voltageLevelZh, "en" => voltageLevelEn, _ => voltageLevelEn }) ?? $"{voltageLevel}";
        }

        /// <summary>
        /// Works like LevelToDisplay but raises the type-mismatch error, so an unknown type stops
        /// ReadCore, Import, WriteCore and VerifyCore3.
        /// </summary>
        public static string BatteryTypeToDisplay(double? batteryType, CollectionPoint2? cpType, string locale)
        {
            if (cpType == null)
            {
                return string.Empty;
            }
            var value = cpType.GetDisplayValue(batteryType);
            if (!value.HasValue)
            {
                throw new VerifyException(Language.Resources.Err_Battery_Type_Not_Matched);
            }
            var (_, batteryTypeZh, batteryTypeEn) = value.Value;
            return (locale switch { "zh-Hans" => batteryTypeZh, "en" => batteryTypeEn, _ => batteryTypeEn }) ?? $"{batteryType}";
        }

        /// <summary>
        /// The text is compared in the requested locale, so the fallback applies only when that
        /// locale's text is exactly "User".
        /// </summary>
        public static string BatteryTypeToDisplayOrDefault(double? batteryType, CollectionPoint2? cpType, string locale)
        {
            string display = BatteryTypeToDisplay(batteryType, cpType, locale);
            // "User" has no default table of its own, so its defaults and display fall back to
            // those of "SLA".
            if (display == "User")
            {
                display = "SLA";
            }
            return display;
        }
    }
}
