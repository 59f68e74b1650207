/*
 * Backs one station's battery settings page in WPF. Named point cells live in cellDict and point
 * definitions in pointDict, and both must be filled before VoltageLevelChanged runs, because it
 * indexes them directly. When the voltage level changes, it rebuilds the voltage level display
 * text and re-filters the battery type choices. It then computes default thresholds through
 * PointMapper and writes them into the "default_" cells and, depending on flags, the "current_"
 * cells. Commands for loading, reading, writing and resetting all hand off to Read, Write and
 * Reset. Boolean flags stop a command from running while its cell is being changed
 * programmatically.
 */
using AutoMapper;

using CoreLib;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using CoreLib.Wpf.Mvvm.Models;

using Expressive;

using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.ViewModels.Extension;

using Microsoft.Extensions.Logging;

using OxyPlot.Annotations;

using PeanutButter.INI;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ValmeTor.ViewModels
{
    internal partial class BatterySettingContent5ViewModel : BaseContentViewModel,
        ISettingContentViewModel,
        IExportSettingContentViewModel,
        IImportSettingContentViewModel
    {
        private readonly SimpleWindow ownerWin;
        private readonly Station station;
        private readonly RealTimeDataCenter realTimeDataCenter;
        private readonly PointManager pointManager;
        private readonly IStationManager stationManager;
        private readonly ILogger logger;
        /// <summary>
        /// Optional; the constructor leaves it null when no group is passed.
        /// </summary>
        private readonly string group;

        /// <summary>
        /// Set only for the length of Update, so a second Update call made while one is running
        /// returns at once.
        /// </summary>
        private bool loading;
        private string title = string.Empty;
        private List<PointCell> pointCells;

        /// <summary>
        /// Keys are a point code with a "current_" or "default_" prefix, e.g. "current_OVD" and
        /// "default_OVD". pointDict uses the bare code ("OVD") and supplies the Decimals used to
        /// format that cell's text.
        /// </summary>
        private Dictionary<string, PointCell> cellDict = new Dictionary<string, PointCell>();
        private Dictionary<string, CollectionPoint2> pointDict = new Dictionary<string, CollectionPoint2>();
        /// <summary>
        /// Handed to PointMapper.LevelToDisplay with the numeric level; it may be null.
        /// </summary>
        private double? actual_voltageLevel;
        private double? vlevel_filter;
        private bool voltageLevelEnable;
        private bool sysdeviceparareservel_visability;
        /// <summary>
        /// CanExecute of VoltageLevelChangedCommand reads this flag each time WPF queries it.
        /// </summary>
        private bool voltageLevelTextCanUpdate = true;
        /// <summary>
        /// Cleared while VoltageLevelChanged re-filters the battery type list, so
        /// BatteryTypeChangedCommand cannot execute during that window.
        /// </summary>
        private bool batteryTypeTextCanUpdate = true;
        /// <summary>
        /// Decides whether VoltageLevelChanged overwrites the "current_" thresholds with the
        /// computed defaults at its end. It starts true.
        /// </summary>
        private bool voltageLevelTextCanUpdate2 = true;
        private bool batteryTypeTextCanUpdate2 = true;
        private Visibility voltageLevelComboBoxVisibility, voltageLevelKeyBoardVisibility, voltageLevelFilterKeyBoardVisibility, voltageLevelTextBlockVisibility, voltageLevelFilterTextBlockVisibility;
        private string voltageLevelFilterDefault, voltageLevelFilterDisplay;

        /// <summary>
        /// Every dependency except group is required; a null one throws ArgumentNullException
        /// before any field is used.
        /// </summary>
        public BatterySettingContent5ViewModel(
            SimpleWindow ownerWin,
            Station station,
            RealTimeDataCenter realTimeDataCenter,
            PointManager pointManager,
            IStationManager stationManager,
            ILogger<BatterySettingContent5ViewModel> logger,
            string group = null)
        {
            this.ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));
            this.station = station ?? throw new ArgumentNullException(nameof(station));
            this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.group = group;
        }

        public string Title
        {
            get => title;
            set
            {
                SetProperty(ref title, value, nameof(Title));
            }
        }

        public List<PointCell> PointCells
        {
            get => pointCells;
            set
            {
                SetProperty(ref pointCells, value, nameof(PointCells));
            }
        }

        /// <summary>
        /// Each read of a command property creates a new command instance; a binding keeps the
        /// instance it read.
        /// </summary>
        public ICommand LoadedCommand => new AsyncAnotherCommandImplementation((_) => OnLoaded(_));
        public ICommand VoltageLevelChangedCommand => new AnotherCommandImplementation(x => VoltageLevelChanged(x), _ => voltageLevelTextCanUpdate);
        public ICommand BatteryTypeChangedCommand => new AnotherCommandImplementation(x => BatteryTypeChanged(x), _ => batteryTypeTextCanUpdate);
        public ICommand ReadCommand => new AsyncAnotherCommandImplementation((_) => Read(_));
        public ICommand WriteCommand => new AsyncAnotherCommandImplementation((_) => Write(_));
        public ICommand ResetCommand => new AsyncAnotherCommandImplementation((_) => Reset(_));

        /// <summary>
        /// Page load runs a read with the argument true.
        /// </summary>
        private Task OnLoaded(object obj)
        {
            return Read(true);
        }

        private void Update(object obj)
        {
            if (loading)
            {
                return;
            }

            // The finally block clears loading even when LoadPoints throws, so later updates are
            // not blocked forever.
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
        /// The command parameter is ignored. Every input is read from the current cells, so the
        /// cells must already hold the new level before this runs.
        /// </summary>
        private void VoltageLevelChanged(object obj)
        {
            var cLevelCell = cellDict.GetValueFromCellDict("current_VLEVEL");

            // A null current level leaves every cell unchanged.
            if (cLevelCell == null)
            {
                return;
            }

            //参数
            var p = pointDict["VLEVEL"];

            // double.Parse uses the current culture and throws FormatException on text that is not
            // a number.
            var lvlStr = double.Parse(
                cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString()
                );
            _ = cellDict["current_VLEVEL"];

            //设备电池类型
            var bt = pointDict["VTYPE"];
            var btCellStr = (cellDict.GetValueFromCellDict("current_VTYPE"))?.ToString();
            var btCell = cellDict["current_VTYPE"];

            // An empty battery type returns before anything is written, so default_VLEVEL also
            // keeps its old text.
            if (string.IsNullOrEmpty(btCellStr))
            {
                return;
            }

            var btStr = double.Parse(
                btCellStr);

            // With false this yields the level text shown to the user. The same call with true
            // further down yields the string used to filter battery types.
            var currentVoltageLevelStr = PointMapper.LevelToDisplay(lvlStr, actual_voltageLevel, p, App.Current.GetCurrentLang(), false);

            //更新电压等级的显示字符串
            cellDict["default_VLEVEL"].Value = currentVoltageLevelStr;

            try
            {
                // The battery type value is saved in a and set to null, the choice list is
                // filtered, and the saved value is put back. The selection therefore ends up the
                // same, and the command guard keeps that temporary null from triggering
                // BatteryTypeChanged.
                batteryTypeTextCanUpdate = false;

                var a = btCell.Value;
                btCell.Value = null;
                var voltageLevelFilter = PointMapper.LevelToDisplay(lvlStr, actual_voltageLevel, p, App.Current.GetCurrentLang(), true);
                // An automatic level passes false as the last BatteryTypeFilter argument and a
                // fixed level passes true. Apart from that, the two branches are the same.
                if (PointMapper.CheckIsAutoLevel(lvlStr, p))
                {
                    // The descriptions are filtered through the application dispatcher at Normal
                    // priority, since the UI binds to that collection.
                    Application.Current.Invoke(() =>
                    {
                        btCell.ValueDescriptions?.RePresent(i =>
                        PointMapper.BatteryTypeFilter(i.CaptionZHCN, voltageLevelFilter, false));
                    }, DispatcherPriority.Normal);
                }
                else
                {
                    Application.Current.Invoke(() =>
                    {
                        btCell.ValueDescriptions?.RePresent(i =>
                        PointMapper.BatteryTypeFilter(i.CaptionZHCN, voltageLevelFilter, true));
                    }, DispatcherPriority.Normal);
                }
                btCell.Value = a;
            }
            finally
            {
                // Re-enabled in finally, so a filtering failure does not leave
                // BatteryTypeChangedCommand disabled.
                batteryTypeTextCanUpdate = true;
            }

            // The battery type text is always taken in "zh-Hans", whatever the UI language, while
            // the level text comes from the current language. The same pair therefore keys the
            // defaults table in every language.
            var defaultValues = PointMapper.GetDefaultValues(
                PointMapper.BatteryTypeToDisplay(btStr, bt, "zh-Hans"),
                currentVoltageLevelStr);

            // Each default is formatted with its own point's Decimals. A null default leaves the
            // cell null because of the ?. operator.
            cellDict["default_OVD"].Value = defaultValues["OVD"]?.ToString(
                pointDict["OVD"].Decimals.DecimalsToFormatString());
            cellDict["default_CLV"].Value = defaultValues["CLV"]?.ToString(
                pointDict["CLV"].Decimals.DecimalsToFormatString());
            cellDict["default_OVR"].Value = defaultValues["OVR"]?.ToString(
                pointDict["OVR"].Decimals.DecimalsToFormatString());
            cellDict["default_ECV"].Value = defaultValues["ECV"]?.ToString(
                pointDict["ECV"].Decimals.DecimalsToFormatString());
            cellDict["default_BCV"].Value = defaultValues["BCV"]?.ToString(
                pointDict["BCV"].Decimals.DecimalsToFormatString());
            cellDict["default_FCV"].Value = defaultValues["FCV"]?.ToString(
                pointDict["FCV"].Decimals.DecimalsToFormatString());
            cellDict["default_BVR"].Value = defaultValues["BVR"]?.ToString(
                pointDict["BVR"].Decimals.DecimalsToFormatString());
            cellDict["default_LVR"].Value = defaultValues["LVR"]?.ToString(
                pointDict["LVR"].Decimals.DecimalsToFormatString());
            cellDict["default_UVR"].Value = defaultValues["UVR"]?.ToString(
                pointDict["UVR"].Decimals.DecimalsToFormatString());
            cellDict["default_UVW"].Value = defaultValues["UVW"]?.ToString(
                pointDict["UVW"].Decimals.DecimalsToFormatString());
            cellDict["default_LVD"].Value = defaultValues["LVD"]?.ToString(
                pointDict["LVD"].Decimals.DecimalsToFormatString());
            cellDict["default_DLV"].Value = defaultValues["DLV"]?.ToString(
                pointDict["DLV"].Decimals.DecimalsToFormatString());

            // Lithium and normal battery types copy each default into its current cell. A null
            // default falls back to the "SLA" value for the same level. For example, a null
            // default_OVD with an SLA OVD present gives current_OVD the SLA figure, while a
            // non-null default always wins.
            if (PointMapper.CheckIsLithium(btStr, bt) || PointMapper.CheckIsNomalBattery(btStr, bt))
            {
                var d = PointMapper
                    .GetDefaultValues(
                        "SLA",
                    currentVoltageLevelStr);

                cellDict["current_OVD"].Value = cellDict["default_OVD"].Value ?? d["OVD"]?.ToString(
                    pointDict["OVD"].Decimals.DecimalsToFormatString());
                cellDict["current_CLV"].Value = cellDict["default_CLV"].Value ?? d["CLV"]?.ToString(
                    pointDict["CLV"].Decimals.DecimalsToFormatString());
                cellDict["current_OVR"].Value = cellDict["default_OVR"].Value ?? d["OVR"]?.ToString(
                    pointDict["OVR"].Decimals.DecimalsToFormatString());
                cellDict["current_ECV"].Value = cellDict["default_ECV"].Value ?? d["ECV"]?.ToString(
                    pointDict["ECV"].Decimals.DecimalsToFormatString());
                cellDict["current_BCV"].Value = cellDict["default_BCV"].Value ?? d["BCV"]?.ToString(
                    pointDict["BCV"].Decimals.DecimalsToFormatString());
                cellDict["current_FCV"].Value = cellDict["default_FCV"].Value ?? d["FCV"]?.ToString(
                    pointDict["FCV"].Decimals.DecimalsToFormatString());
                cellDict["current_BVR"].Value = cellDict["default_BVR"].Value ?? d["BVR"]?.ToString(
                    pointDict["BVR"].Decimals.DecimalsToFormatString());
                cellDict["current_LVR"].Value = cellDict["default_LVR"].Value ?? d["LVR"]?.ToString(
                    pointDict["LVR"].Decimals.DecimalsToFormatString());
                cellDict["current_UVR"].Value = cellDict["default_UVR"].Value ?? d["UVR"]?.ToString(
                    pointDict["UVR"].Decimals.DecimalsToFormatString());
                cellDict["current_UVW"].Value = cellDict["default_UVW"].Value ?? d["UVW"]?.ToString(
                    pointDict["UVW"].Decimals.DecimalsToFormatString());
                cellDict["current_LVD"].Value = cellDict["default_LVD"].Value ?? d["LVD"]?.ToString(
                    pointDict["LVD"].Decimals.DecimalsToFormatString());
                cellDict["current_DLV"].Value = cellDict["default_DLV"].Value ?? d["DLV"]?.ToString(
                    pointDict["DLV"].Decimals.DecimalsToFormatString());
                // Only lithium types also set the temperature compensation coefficient, again with
                // the SLA fallback.
                if (PointMapper.CheckIsLithium(btStr, bt))
                {
                    cellDict["current_tempcmpcoe"].Value = cellDict["default_tempcmpcoe"].Value ?? d["tempcmpcoe"]?.ToString(
                    pointDict["tempcmpcoe"].Decimals.DecimalsToFormatString());
                }
            }

            // While this flag is true, every current threshold is overwritten by defaultValues
            // directly. That replaces the values the lithium and normal branch just wrote,
            // including any SLA fallback, and a null default leaves the current cell null.
            if (voltageLevelTextCanUpdate2)
            {
                cellDict["current_OVD"].Value = defaultValues["OVD"]?.ToString(
                    pointDict["OVD"].Decimals.DecimalsToFormatString());
                cellDict["current_CLV"].Value = defaultValues["CLV"]?.ToString(
                    pointDict["CLV"].Decimals.DecimalsToFormatString());
                cellDict["current_OVR"].Value = defaultValues["OVR"]?.ToString(
                    pointDict["OVR"].Decimals.DecimalsToFormatString());
                cellDict["current_ECV"].Value = defaultValues["ECV"]?.ToString(
                    pointDict["ECV"].Decimals.DecimalsToFormatString());
                cellDict["current_BCV"].Value = defaultValues["BCV"]?.ToString(
                    pointDict["BCV"].Decimals.DecimalsToFormatString());
                cellDict["current_FCV"].Value = defaultValues["FCV"]?.ToString(
                    pointDict["FCV"].Decimals.DecimalsToFormatString());
                cellDict["current_BVR"].Value = defaultValues["BVR"]?.ToString(
                    pointDict["BVR"].Decimals.DecimalsToFormatString());
                cellDict["current_LVR"].Value = defaultValues["LVR"]?.ToString(
                    pointDict["LVR"].Decimals.DecimalsToFormatString());
                cellDict["current_UVR"].Value = defaultValues["UVR"]?.ToString(
                    pointDict["UVR"].Decimals.DecimalsToFormatString());
                cellDict["current_UVW"].Value = defaultValues["UVW"]?.ToString(
                    pointDict["UVW"].Decimals.DecimalsToFormatString());
                cellDict["current_LVD"].Value = defaultValues["LVD"]?.ToString(
                    pointDict["LVD"].Decimals.DecimalsToFormatString());
                cellDict["current_DLV"].Value = defaultValues["DLV"]?.ToString(
                    pointDict["DLV"].Decimals.DecimalsToFormatString());
            }
        }
    }
}
