/*
 * Backs a WPF battery settings page for one station, holding its point cells and exposing commands
 * for loading, reading, writing, resetting and reacting to changes of voltage level or battery
 * type. Cells are looked up in cellDict by keys with current_ and default_ prefixes, while
 * pointDict holds the point definitions keyed by the bare code, which supply the decimal
 * formatting. When the voltage level changes, VoltageLevelChanged recomputes three things in
 * order: the displayed level, the battery-type options filtered by that level, and the default
 * values. It then writes those defaults into the current_ cells.
 */
using AutoMapper;
using CoreLib.Wpf;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm.Models;
using ValmeTor.Abstractions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using static ValmeTor.ViewModels.Extension.PointsViewModelExtensions;
using static ValmeTor.Models.CollectionPointExtension;
using ValmeTor.Internals;

namespace ValmeTor.ViewModels;

using CoreLib.Wpf.Controls;

using ValmeTor.Models;

partial class BatterySettingContent6ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
{
    /// <summary>
    /// All dependencies except group are required, and each null one throws ArgumentNullException.
    /// group is optional and may stay null.
    /// </summary>
    public BatterySettingContent6ViewModel(
      CoreLib.Wpf.Controls.SimpleWindow ownerWin,
        ValmeTor.Models.Station station,
      RealTimeDataCenter realTimeDataCenter,
      PointManager pointManager,
      IStationManager stationManager,
      ILogger<BatterySettingContent6ViewModel> logger, string group = null)
        
    {
        this.ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));
        this.station = station ?? throw new ArgumentNullException(nameof(station));
        this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
        this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
        this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.group = group;
    }

    #region 属性
    private readonly CoreLib.Wpf.Controls.SimpleWindow ownerWin;
    private readonly Station station;
    private readonly RealTimeDataCenter realTimeDataCenter;
    private readonly PointManager pointManager;
    private readonly IStationManager stationManager;
    private readonly ILogger logger;
    private readonly string group;
    /// <summary>
    /// Re-entry guard for Update. It is true only while Update is loading points.
    /// </summary>
    private bool loading;
    private string title = string.Empty;
    public string Title
    {
        get => title;
        set => SetProperty(ref title, value);
    }

    private List<PointCell> pointCells;
    /// <summary>
    /// Cells keyed as current_CODE or default_CODE. The indexers below throw KeyNotFoundException
    /// if a key is absent.
    /// </summary>
    private Dictionary<string, PointCell> cellDict = new();
    /// <summary>
    /// Point definitions keyed by bare code such as VLEVEL or OVD. Each supplies the Decimals used
    /// to format the matching cells.
    /// </summary>
    private Dictionary<string, CollectionPoint2> pointDict = new();
    /// <summary>
    /// Passed with the selected level to PointMapper.LevelToDisplay when the level text and its
    /// filter value are built.
    /// </summary>
    private double? actual_voltageLevel;
    private double? vlevel_filter;
    private bool voltageLevelEnable;
    private bool sysdeviceparareservel_visability;
    private string voltageLevelText;
    private bool filterLevelEnable, vlevel12visabilityenable;
    public List<PointCell> PointCells
    {
        get => pointCells;
        set => SetProperty(ref pointCells, value);
    }
    #endregion

    #region 命令

    /// <summary>
    /// Each command getter builds a new command instance on every access. Loading simply runs Read
    /// with true as its argument.
    /// </summary>
    public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(OnLoaded);

    /// <summary>
    /// These flags are the can-execute predicates of the two change commands. While one is false,
    /// its command reports that it cannot execute.
    /// </summary>
    bool voltageLevelTextCanUpdate = true;
    bool batteryTypeTextCanUpdate = true;
    public ICommand VoltageLevelChangedCommand => new AnotherCommandImplementation(VoltageLevelChanged, _ => voltageLevelTextCanUpdate);

    public ICommand BatteryTypeChangedCommand => new AnotherCommandImplementation(BatteryTypeChanged, _ =>batteryTypeTextCanUpdate);

    public ICommand ReadCommand => new AsyncAnotherCommandImplementation(Read);

    public ICommand WriteCommand => new AsyncAnotherCommandImplementation(Write);

    public ICommand ResetCommand => new AsyncAnotherCommandImplementation(Reset);

    #endregion

    Task OnLoaded(object obj) => Read(true);

    void Update(object obj)
    {
        // A nested call made while loading is in progress returns at once. The finally block
        // clears the flag even if LoadPoints throws.
        if (loading) return;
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
    /// voltageLevelTextCanUpdate2 decides whether the last step of VoltageLevelChanged overwrites
    /// the current_ cells with the type-specific defaults.
    /// </summary>
    bool voltageLevelTextCanUpdate2 = true;
    bool batteryTypeTextCanUpdate2 = true;
    private void VoltageLevelChanged(object obj)
    {
        // Without a selected voltage level there is nothing to derive, so no cell is touched.
        if (cellDict.GetValueFromCellDict("current_VLEVEL") == null) return;

        var vlevelPoint = pointDict["VLEVEL"];
        // The cell value is parsed with double.Parse, so a value of "48" becomes 48.0. A
        // non-numeric value throws FormatException.
        var vlevel = double.Parse(cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString());
        var vlevelCell = cellDict["current_VLEVEL"];
        
        var cpTypePoint = pointDict["VTYPE"];
        var cpTypeValue = cellDict.GetValueFromCellDict("current_VTYPE")?.ToString();
        var cpTypeCell = cellDict["current_VTYPE"];
        // Without a battery type no defaults can be looked up. The method stops here, before the
        // level label or the option list is changed.
        if (string.IsNullOrEmpty(cpTypeValue)) return;
        var cpType = double.Parse(cpTypeValue);

        // With the last argument false, LevelToDisplay builds the text for the default_VLEVEL
        // label. The same call with true builds the filter key used below.
        var actural_vlevel_display = PointMapper.LevelToDisplay(vlevel, actual_voltageLevel, vlevelPoint, Application.Current.GetCurrentLang(), false);

        //更新实际电压值标签
        cellDict["default_VLEVEL"].Value = actural_vlevel_display;

        //更新电池类型选项
        try
        {
            // Disables BatteryTypeChangedCommand while the type cell is cleared, filtered and
            // restored. This keeps these programmatic value changes from counting as a user change
            // of battery type.
            batteryTypeTextCanUpdate = false;
            var backup = cpTypeCell.Value;
            // The selected type is cleared before the options are re-presented and put back
            // afterwards. This lets the selection survive the re-filtering.
            cpTypeCell.Value = null;
            // This is the filter form of the level, as opposed to the display text written to
            // default_VLEVEL above.
            var voltageLevelFilter = PointMapper.LevelToDisplay(vlevel, actual_voltageLevel, vlevelPoint, Application.Current.GetCurrentLang(), true);
            #region 按电压等级过滤电池类型
            // The two branches differ only in the last argument to BatteryTypeFilter: false when
            // the level counts as automatic, true otherwise. Each option is matched by its
            // CaptionZHCN caption.
            if (PointMapper.CheckIsAutoLevel(vlevel, vlevelPoint))
            {
                Application.Current.Invoke(() =>
                {
                    cpTypeCell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeFilter(i.CaptionZHCN, voltageLevelFilter, false));
                }, DispatcherPriority.Normal);
            }
            else
            {
                Application.Current.Invoke(() =>
                {
                    cpTypeCell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeFilter(i.CaptionZHCN, voltageLevelFilter, true));
                }, DispatcherPriority.Normal);
            }
            #endregion
            // The backup is restored even if the filtered list no longer contains it. Nothing here
            // checks the value against the remaining options.
            cpTypeCell.Value = backup;
        }
        finally
        {
            // Re-enables the battery-type command even if filtering throws.
            batteryTypeTextCanUpdate = true;
        }


        //更新默认值
        var default_values = PointMapper.GetDefaultValues(
             PointMapper.BatteryTypeToDisplay(cpType, cpTypePoint, "zh-Hans"),
             actural_vlevel_display);
        // Defaults are looked up with the battery type rendered in zh-Hans, while the level text
        // uses the current UI language. Each value is formatted with its own point's Decimals. A
        // null default leaves the cell null because of ?.
        cellDict["default_OVD"].Value = default_values["OVD"]?.ToString(pointDict["OVD"].Decimals.DecimalsToFormatString());
        cellDict["default_CLV"].Value = default_values["CLV"]?.ToString(pointDict["CLV"].Decimals.DecimalsToFormatString());
        cellDict["default_OVR"].Value = default_values["OVR"]?.ToString( pointDict["OVR"].Decimals.DecimalsToFormatString());
        cellDict["default_ECV"].Value = default_values["ECV"]?.ToString( pointDict["ECV"].Decimals.DecimalsToFormatString());
        cellDict["default_BCV"].Value = default_values["BCV"]?.ToString( pointDict["BCV"].Decimals.DecimalsToFormatString());
        cellDict["default_FCV"].Value = default_values["FCV"]?.ToString( pointDict["FCV"].Decimals.DecimalsToFormatString());
        cellDict["default_BVR"].Value = default_values["BVR"]?.ToString( pointDict["BVR"].Decimals.DecimalsToFormatString());
        cellDict["default_LVR"].Value = default_values["LVR"]?.ToString( pointDict["LVR"].Decimals.DecimalsToFormatString());
        cellDict["default_UVR"].Value = default_values["UVR"]?.ToString( pointDict["UVR"].Decimals.DecimalsToFormatString());
        cellDict["default_UVW"].Value = default_values["UVW"]?.ToString( pointDict["UVW"].Decimals.DecimalsToFormatString());
        cellDict["default_LVD"].Value = default_values["LVD"]?.ToString( pointDict["LVD"].Decimals.DecimalsToFormatString());
        cellDict["default_DLV"].Value = default_values["DLV"]?.ToString( pointDict["DLV"].Decimals.DecimalsToFormatString());

        // For lithium or normal batteries, each current_ value becomes the type default when that
        // default is present. Otherwise it falls back to the SLA default for the same level.
        if (PointMapper.CheckIsLithium(cpType, cpTypePoint) || PointMapper.CheckIsNomalBattery(cpType, cpTypePoint))
        {
            var slaDefaultValues = PointMapper.GetDefaultValues("SLA", actural_vlevel_display);
            // If default_OVD is null and the SLA table holds a value for OVD, current_OVD receives
            // the SLA value formatted with OVD's decimals.
            cellDict["current_OVD"].Value = cellDict["default_OVD"].Value ?? slaDefaultValues["OVD"]?.ToString(pointDict["OVD"].Decimals.DecimalsToFormatString());
            cellDict["current_CLV"].Value = cellDict["default_CLV"].Value ?? slaDefaultValues["CLV"]?.ToString(pointDict["CLV"].Decimals.DecimalsToFormatString());
            cellDict["current_OVR"].Value = cellDict["default_OVR"].Value ?? slaDefaultValues["OVR"]?.ToString( pointDict["OVR"].Decimals.DecimalsToFormatString());
            cellDict["current_ECV"].Value = cellDict["default_ECV"].Value ?? slaDefaultValues["ECV"]?.ToString( pointDict["ECV"].Decimals.DecimalsToFormatString());
            cellDict["current_BCV"].Value = cellDict["default_BCV"].Value ?? slaDefaultValues["BCV"]?.ToString(pointDict["BCV"].Decimals.DecimalsToFormatString());
            cellDict["current_FCV"].Value = cellDict["default_FCV"].Value ?? slaDefaultValues["FCV"]?.ToString(pointDict["FCV"].Decimals.DecimalsToFormatString());
            cellDict["current_BVR"].Value = cellDict["default_BVR"].Value ?? slaDefaultValues["BVR"]?.ToString(pointDict["BVR"].Decimals.DecimalsToFormatString());
            cellDict["current_LVR"].Value = cellDict["default_LVR"].Value ?? slaDefaultValues["LVR"]?.ToString(pointDict["LVR"].Decimals.DecimalsToFormatString());
            cellDict["current_UVR"].Value = cellDict["default_UVR"].Value ?? slaDefaultValues["UVR"]?.ToString(pointDict["UVR"].Decimals.DecimalsToFormatString());
            cellDict["current_UVW"].Value = cellDict["default_UVW"].Value ?? slaDefaultValues["UVW"]?.ToString(pointDict["UVW"].Decimals.DecimalsToFormatString());
            cellDict["current_LVD"].Value = cellDict["default_LVD"].Value ?? slaDefaultValues["LVD"]?.ToString(pointDict["LVD"].Decimals.DecimalsToFormatString());
            cellDict["current_DLV"].Value = cellDict["default_DLV"].Value ?? slaDefaultValues["DLV"]?.ToString(pointDict["DLV"].Decimals.DecimalsToFormatString());
            // The temperature compensation coefficient is filled only for lithium types, again
            // preferring the type default over the SLA one.
            if (PointMapper.CheckIsLithium(cpType, cpTypePoint))
            {
                cellDict["current_tempcmpcoe"].Value = cellDict["default_tempcmpcoe"].Value ?? slaDefaultValues["tempcmpcoe"]?.ToString( pointDict["tempcmpcoe"].Decimals.DecimalsToFormatString());
            }
        }

            // This block runs after the fallback above and replaces the same twelve current_
            // values with the type defaults, nulls included. The SLA fallback therefore remains
            // only when the flag is false. current_tempcmpcoe is not rewritten here.
            if (voltageLevelTextCanUpdate2)
            {
            // The same per-point decimal format is used as for the default_ cells, so matching
            // current_ and default_ cells show identical text.
            cellDict["current_OVD"].Value = default_values["OVD"]?.ToString( pointDict["OVD"].Decimals.DecimalsToFormatString());
            cellDict["current_CLV"].Value = default_values["CLV"]?.ToString( pointDict["CLV"].Decimals.DecimalsToFormatString());
            cellDict["current_OVR"].Value = default_values["OVR"]?.ToString( pointDict["OVR"].Decimals.DecimalsToFormatString());
            cellDict["current_ECV"].Value = default_values["ECV"]?.ToString( pointDict["ECV"].Decimals.DecimalsToFormatString());
            cellDict["current_BCV"].Value = default_values["BCV"]?.ToString( pointDict["BCV"].Decimals.DecimalsToFormatString());
            cellDict["current_FCV"].Value = default_values["FCV"]?.ToString(pointDict["FCV"].Decimals.DecimalsToFormatString());
            cellDict["current_BVR"].Value = default_values["BVR"]?.ToString(pointDict["BVR"].Decimals.DecimalsToFormatString());
            cellDict["current_LVR"].Value = default_values["LVR"]?.ToString( pointDict["LVR"].Decimals.DecimalsToFormatString());
            cellDict["current_UVR"].Value = default_values["UVR"]?.ToString( pointDict["UVR"].Decimals.DecimalsToFormatString());
            cellDict["current_UVW"].Value = default_values["UVW"]?.ToString( pointDict["UVW"].Decimals.DecimalsToFormatString());
            cellDict["current_LVD"].Value = default_values["LVD"]?.ToString(pointDict["LVD"].Decimals.DecimalsToFormatString());
            cellDict["current_DLV"].Value = default_values["DLV"]?.ToString(pointDict["DLV"].Decimals.DecimalsToFormatString());
        }
    }
}
