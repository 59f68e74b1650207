using CoreLib.Exceptions;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.ComponentModel;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm.Models;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.ViewModels.Extension;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Language = ValmeTor.Resources.Language;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// 电池参数设定 ViewModel 3
    /// </summary>
    internal class BatterySettingContent3ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {
        /// <summary>
        /// Stateless helpers that turn raw type and level codes into captions, decide which list
        /// items to offer, and fetch default threshold tables. Every test on type or level works on
        /// the zhcn caption of the matching description, so the literal captions "Auto", "User",
        /// "SLA", "GEL" and "FLD" must appear exactly as written in the points' descriptions.
        /// </summary>
        internal static class PointMapper
        {
            /// <summary>
            /// User batteries take their default thresholds from the SLA table. The temperature
            /// compensation default is -3 for every type, and it is added here, so the returned
            /// dictionary always contains "tempcmpcoe".
            /// </summary>
            public static Dictionary<string, double?> GetDefaultValues(string type, string level)
            {
                // t is the table key and type stays the caption the caller passed, so a User
                // request reads the SLA table while the original caption is kept for the check
                // below.
                string t = type;  
                if (t == "User")
                {
                    t = "SLA";
                }
                // The table is indexed later by the twelve threshold ids, so a key it lacks makes
                // those indexers throw KeyNotFoundException in the callers. Dictionary.Add below
                // throws on a repeated key, so the table must not already hold "tempcmpcoe".
                Dictionary<string, double?> dv = BatteryHelper.GetDefaultValues(t, level);
                if (type == "User")
                {
                    dv.Add("tempcmpcoe", -3);
                }
                else
                {
                    dv.Add("tempcmpcoe", -3);
                }
                // For a type caption "GEL" and a level "24V", the caller gets the GEL table for
                // 24V plus "tempcmpcoe" set to -3.
                return dv;
            }
            /// <summary>
            /// This maps a raw level code to its display text in the given locale. When the code
            /// stands for Auto, the level the controller actually detected is shown instead, looked
            /// up by its "&lt;n&gt;V" caption; if there is none, an empty string is returned. A
            /// code with no description throws VerifyException.
            /// </summary>
            public static string? LevelToDisplay(double? voltageLevel, double? actual_voltageLevel, CollectionPoint2 cpLevel, string locale)
            {
                // A missing level point gives an empty caption rather than an exception, which the
                // callers then store in the default_VLEVEL cell and pass on as the level key.
                if (cpLevel is null)
                {
                    return string.Empty;
                }
                (object? raw, string zhcn, string en)? rawdv2 = cpLevel.GetDisplayValue(voltageLevel);
                if (rawdv2 is null)
                {
                    throw new VerifyException(Language.Resources.Err_Voltage_Level_Invalid);
                }
                (object? raw, string zhcn, string en) rawdv = rawdv2.Value;

                // Both captions are taken before the Auto test, because for Auto they are replaced
                // by the captions of the detected level.
                string zhcn = rawdv.zhcn;
                string en = rawdv.en;

                // Auto is recognised only by its zhcn caption, the same test CheckIsAutoLevel
                // makes, so the English caption plays no part in this decision.
                if (zhcn == "Auto")
                {
                    // actual_voltageLevel stays null until a read, export or import has fetched
                    // crtrattedbatvolt, so an Auto level shown before that has no caption.
                    if (actual_voltageLevel == null)
                    {
                        return string.Empty;
                    }
                    else
                    {
                        // Descriptions are matched on the CH caption in the form "<value>V". For
                        // example, a detected level of 24 matches the caption "24V".
                        var dv = cpLevel.GetDescription().Values.FirstOrDefault(i => i.CH == $"{actual_voltageLevel}V");
                        // A detected level with no matching "<n>V" caption, such as 36 when only
                        // 12V, 24V and 48V are listed, leaves the level caption empty instead of
                        // falling back to Auto.
                        if (dv != null)
                        {
                            var value = actual_voltageLevel;
                            // The captions of the detected level replace those of Auto, so with
                            // locale "en" an Auto level on a controller that reports 24 returns
                            // the English caption of the 24V entry.
                            zhcn = dv.CH;
                            en = dv.EN;
                            rawdv = (value, zhcn, en);
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }

                // Any locale other than zh-Hans falls back to English.
                return (locale switch
                {
                    "zh-Hans" => zhcn,
                    "en" => en,
                    _ => en,
                }) ?? $"{voltageLevel}"; ;
            }
            /// <summary>
            /// Maps a type code to its caption in the given locale. A missing type point gives an
            /// empty string and an unmatched code throws VerifyException. Callers pass "zh-Hans"
            /// when the caption is used as the key for GetDefaultValues, so the table lookup does
            /// not depend on the UI language, and the current language when the caption is only
            /// displayed.
            /// </summary>
            public static string? BatteryTypeToDisplay(double? batteryType, CollectionPoint2? cpType, string locale)
            {
                // An empty caption is returned here, and GetDefaultValues then receives it as the
                // type key.
                if (cpType is null)
                {
                    return string.Empty;
                }
                (object? raw, string zhcn, string en)? rawdv = cpType.GetDisplayValue(batteryType);
                // GetDisplayValue returns null when the code has no description, and that is
                // treated as a type that cannot be matched.
                if (rawdv == null)
                {
                    throw new VerifyException(Language.Resources.Err_Battery_Type_Not_Matched);
                }
                // A null caption falls back to the raw number as text, so a code of 2 with no
                // caption in that language is shown as "2".
                return (locale switch
                {
                    "zh-Hans" => rawdv.Value.zhcn,
                    "en" => rawdv.Value.en,
                    _ => rawdv.Value.en,
                }) ?? $"{batteryType}";
            }

            /// <summary>
            /// This is the same as BatteryTypeToDisplay, except that the caption "User" is replaced
            /// with "SLA", because that is the table User defaults come from.
            /// </summary>
            public static string? BatteryTypeToDisplayOrDefault(double? batteryType, CollectionPoint2? cpType, string locale)
            {
                // The comparison is ordinal on the caption in the requested locale, so only a
                // caption spelled exactly "User" is swapped for "SLA".
                var str = BatteryTypeToDisplay(batteryType, cpType, locale);
                if (str == "User")
                {
                    str = "SLA";
                }
                return str;
            }
            /// <summary>
            /// 检查是否为自动电压
            /// </summary>
            /// <param name="voltageLevel">电压值</param>
            /// <param name="cpLevel"></param>
            /// <returns></returns>
            /// <exception cref="VerifyException"></exception>
            public static bool CheckIsAutoLevel(double? voltageLevel, CollectionPoint2? cpLevel)
            {
                (object? raw, string zhcn, string en)? rawdv = cpLevel.GetDisplayValue(voltageLevel);
                // The level code is looked up in the level point's descriptions, and a code that
                // has none throws before any Auto test.
                if (rawdv == null)
                {
                    throw new VerifyException(Language.Resources.Err_Battery_Type_Not_Matched);
                }

                // Only the zhcn caption "Auto" counts, so a level listed as "12V" or "24V" returns
                // false.
                if (rawdv.Value.zhcn == "Auto")
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// 检查是否为自定义电池
            /// </summary>
            /// <param name="batteryType"></param>
            /// <param name="cpType"></param>
            /// <returns></returns>
            /// <exception cref="VerifyException"></exception>
            public static bool CheckIsCustomBatteryType(double? batteryType, CollectionPoint2? cpType)
            {
                (object? raw, string zhcn, string en)? rawdv = cpType.GetDisplayValue(batteryType);
                // An unmatched type code throws here, so callers reach the "User" test only for
                // codes that have a description.
                if (rawdv == null)
                {
                    throw new VerifyException(Language.Resources.Err_Battery_Type_Not_Matched);
                }

                // Only the zhcn caption "User" marks a custom battery; every other listed type
                // returns false.
                if (rawdv.Value.zhcn == "User")
                {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// 检查是否为普通电池
            /// </summary>
            /// <param name="batteryType"></param>
            /// <param name="cpType"></param>
            /// <returns></returns>
            /// <exception cref="VerifyException"></exception>
            public static bool CheckIsNomalBattery(double? batteryType, CollectionPoint2? cpType)
            {
                // A type point with no descriptions is never treated as a normal battery.
                if (!cpType.HasDescription())
                {
                    return false;
                }

                (object? raw, string zhcn, string en)? rawdv = cpType.GetDisplayValue(batteryType);
                // The description check above comes first, so a point with descriptions but no
                // entry for this code is the case that throws.
                if (rawdv == null)
                {
                    throw new VerifyException(Language.Resources.Err_Battery_Type_Not_Matched);
                }

                // The zhcn caption is compared because the type captions are kept in that form,
                // independent of the UI language.
                var zhcn = rawdv.Value.zhcn;
                // string.Equals is ordinal and case-sensitive here, so "SLA", "GEL" and "FLD"
                // count as normal batteries and "sla" or "Lithium" do not.
                return zhcn.Equals("SLA") || zhcn.Equals("GEL") || zhcn.Equals("FLD");
            }

            /// <summary>
            /// This decides whether a level caption stays in the list. Auto always stays.
            /// "&lt;n&gt;V" stays only if n is at or below the device limit. When there is no
            /// limit, every caption stays; when a caption cannot be parsed, it is hidden. For
            /// example, with a limit of 24, "12V" and "24V" stay and "48V" is hidden.
            /// </summary>
            public static bool VoltageLevelFilter(string level, double? filter)
            {
                // filter is null before VLEVELFilter has been read, and then the full list is
                // offered.
                if (filter.HasValue)
                {
                    // Auto is kept ahead of the numeric test because its caption cannot be parsed
                    // as a number.
                    if ("Auto".Equals(level))
                    {
                        return true;
                    }
                    // TrimEnd strips trailing 'v' or 'V', so "48V" parses to 48, while "12.5V"
                    // fails int.TryParse and falls through to false.
                    if (int.TryParse(level.TrimEnd('v', 'V'), out int v))
                    {
                        // filter has a value here, so this is a plain numeric comparison, and a
                        // caption equal to the limit, such as "24V" with a limit of 24, stays.
                        return v <= filter;
                    }
                    // Any caption that is neither Auto nor "<integer>V" is hidden whenever a limit
                    // is known.
                    return false;
                }
                else
                {
                    // With no limit known, Auto and every numeric caption stay.
                    return true;
                }
            }

            /// <summary>
            /// This works like VoltageLevelFilter, but Auto is always hidden. It is used for custom
            /// batteries, which cannot be combined with Auto.
            /// </summary>
            public static bool VoltageLevelFilter2(string level, double? filter)
            {
                // Auto is removed first, so the limit test below only decides about the numeric
                // captions.
                if ("Auto".Equals(level))
                {
                    return false;
                }
                return VoltageLevelFilter(level, filter);
            }

            /// <summary>
            /// This hides the User type from the list while the level is Auto.
            /// </summary>
            public static bool BatteryTypeFilter(string type)
            {
                // Any caption other than exactly "User" stays in the type list.
                if ("User".Equals(type))
                {
                    return false;
                }

                return true;
            }
        }
        #region 字段
        /// <summary>
        /// The window that owns the success message boxes from Read, Write and Reset.
        /// </summary>
        private readonly SimpleWindow ownerWin;
        /// <summary>
        /// Supplies Id for every point lookup and device call, Name for the title and log messages,
        /// CommConfig for suspending and resuming polling, and AllowComm for the prechecks.
        /// </summary>
        private readonly Station station;
        /// <summary>
        /// Passed to ReadOne and to the range helpers in VerifyHelper, never used directly in this
        /// class.
        /// </summary>
        private readonly RealTimeDataCenter realTimeDataCenter;
        /// <summary>
        /// Source of the station's point lists through TryGetPoints2, used for loading, for
        /// presence checks and for the read-backs after a write.
        /// </summary>
        private readonly PointManager pointManager;
        /// <summary>
        /// Performs the device reads and writes, the block write and the read-backs, and pauses and
        /// resumes polling around Read, Write and Reset.
        /// </summary>
        private readonly IStationManager stationManager;
        /// <summary>
        /// Receives the warnings for missing points and unconvertible values, and the errors
        /// reported by the progress dialog.
        /// </summary>
        private readonly ILogger logger;
        /// <summary>
        /// When set, only battery points whose GroupName equals it are loaded; null loads every
        /// battery point.
        /// </summary>
        private readonly string? group;

        /// <summary>
        /// 所有正在加载时不允许新提交的数据，本质是个开关。
        /// </summary>
        private bool loading;

        #endregion

        #region 属性

        /// <summary>
        /// Backing list for PointCells; it holds the same PointCell objects as cellDict, so changes
        /// to a cell through either are the same change.
        /// </summary>
        private List<PointCell>? pointCells;
        private string title = string.Empty;

        /// <summary>
        /// 当前界面的点的批量设置数据的字典
        /// </summary>
        private readonly Dictionary<string, PointCell> cellDict = [];
        /// <summary>
        /// 当前界面的点字典数据
        /// </summary>
        private Dictionary<string, CollectionPoint2> pointDict = [];
        /// <summary>
        /// The controller's detected level from crtrattedbatvolt, used to show an Auto level as a
        /// real value; null until the first read, export or import.
        /// </summary>
        private double? actual_voltageLevel;
        /// <summary>
        /// The highest level to offer, read from VLEVELFilter; while it is null, VoltageLevelFilter
        /// keeps every caption.
        /// </summary>
        private double? vlevel_filter;

        /// <summary>
        /// Set from station.Name each time Update runs.
        /// </summary>
        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }
        /// <summary>
        /// 与该视图绑定的PointCell的数据
        /// </summary>
        public List<PointCell>? PointCells
        {
            get => pointCells;
            set => SetProperty(ref pointCells, value);
        }
        #endregion

        #region 视图绑定的命令
        /// <summary>
        /// 当加载UserControl的时候进行的操作，就是加载远方的数据
        /// </summary>
        public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(OnLoaded);

        /// <summary>
        /// 放电截止电压变化
        /// </summary>
        public ICommand VoltageLevelChangedCommand => new AnotherCommandImplementation(VoltageLevelChanged, _ => voltageLevelTextCanUpdate);

        /// <summary>
        /// 电池类型变化
        /// </summary>
        public ICommand BatteryTypeChangedCommand => new AnotherCommandImplementation(BatteryTypeChanged, _ => batteryTypeTextCanUpdate);

        /// <summary>
        /// 读取按钮对应的命令
        /// </summary>
        public ICommand ReadCommand => new AsyncAnotherCommandImplementation(Read);

        /// <summary>
        /// 设置按钮对应的命令
        /// </summary>
        public ICommand WriteCommand => new AsyncAnotherCommandImplementation(Write);

        /// <summary>
        /// 按算法计算缺省值后 写入按钮 对应的命令
        /// </summary>
        public ICommand ResetCommand => new AsyncAnotherCommandImplementation(Reset);
        #endregion

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ownerWin"></param>
        /// <param name="station"></param>
        /// <param name="realTimeDataCenter"></param>
        /// <param name="pointManager"></param>
        /// <param name="stationManager"></param>
        /// <param name="logger"></param>
        /// <param name="group"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public BatterySettingContent3ViewModel(SimpleWindow ownerWin, Station station, RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager, ILogger<BatterySettingContent3ViewModel> logger, string? group = null)
        {
            // Each dependency is checked at construction, so a null argument fails here rather
            // than on the first command.
            this.ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));
            this.station = station ?? throw new ArgumentNullException(nameof(station));
            this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // group is the only optional argument and is stored as given, including null.
            this.group = group;
        }

        #region Command委托
        /// <summary>
        /// The load path passes true so that the success message box is not shown when the view
        /// first opens.
        /// </summary>
        private Task OnLoaded(object obj) => Read(true);
        /// <summary>
        /// Sets the title and builds the cells and point dictionary; Loaded calls it with no
        /// argument.
        /// </summary>
        private void Update(object? obj)
        {
            // A call that arrives while a load is running is ignored rather than building the
            // cells twice.
            if (loading)
            {
                return;
            }
            try
            {
                // The flag is raised before LoadPoints, so a second call arriving during the build
                // returns at the check above.
                loading = true;
                Title = station.Name;
                LoadPoints();
            }
            finally
            {
                // The flag is cleared even when LoadPoints throws, for example on a duplicate
                // PointId, so a later call can try again.
                loading = false;
            }
        }

        /// <summary>
        /// These flags suppress the change handlers while code is rewriting the level and type
        /// cells. The "2" flags also stop the handlers from overwriting the current thresholds with
        /// defaults during read, write, import and export. Every method that clears them sets them
        /// back to true in a finally block.
        /// </summary>
        private bool voltageLevelTextCanUpdate = true;
        private bool batteryTypeTextCanUpdate = true;
        /// <summary>
        /// The two plain flags act through the commands' CanExecute delegates and through the
        /// guards in the handlers, while the "2" flags are tested inside the handler bodies, so a
        /// handler that does run with a "2" flag false still refreshes the defaults and only skips
        /// the overwrite of the current thresholds.
        /// </summary>
        private bool voltageLevelTextCanUpdate2 = true;
        private bool batteryTypeTextCanUpdate2 = true;

        /// <summary>
        /// Runs when the level cell changes. It reads the level and type codes from the cells,
        /// refilters the type list, writes the level caption and the type-and-level defaults into
        /// the default column, and then writes the current thresholds unless
        /// voltageLevelTextCanUpdate2 is false.
        /// </summary>
        private void VoltageLevelChanged(object obj)
        {
            // An empty level cell, as after CleanValues, ends the handler before any parsing.
            if (cellDict.GetValueFromCellDict("current_VLEVEL") is null)
            {
                return;
            }

            #region 电压值
            CollectionPoint2 cpLevel = pointDict["VLEVEL"];
            // The level cell must hold a number here; text that is not numeric makes double.Parse
            // throw FormatException.
            double voltageLevel = double.Parse(cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString());
            PointCell cpLevelCell = cellDict["current_VLEVEL"];
            #endregion
            #region 电池类型
            // pointDict and cellDict both have to hold the VTYPE entries, which Read checks and
            // LoadPoints creates.
            CollectionPoint2 cpType = pointDict["VTYPE"];
            string? batteryTypeStr = cellDict.GetValueFromCellDict("current_VTYPE")?.ToString();
            PointCell cpTypeCell = cellDict["current_VTYPE"];
            // Without a type, neither the filter nor the default tables can be chosen, so nothing
            // is changed.
            if (string.IsNullOrEmpty(batteryTypeStr))
            {
                return;
            }
            double batteryType = double.Parse(batteryTypeStr);
            #endregion

            try
            {
                // Clearing this flag disables BatteryTypeChangedCommand, so the null and the
                // restore of the type cell below do not run BatteryTypeChanged.
                batteryTypeTextCanUpdate = false;

                // The selected value is cleared before the list is refiltered and then restored
                // afterwards. This makes the combo box match the new item set again, and the flag
                // above keeps that restore from triggering BatteryTypeChanged.
                var cpTypePrevValue = cpTypeCell.Value;
                cpTypeCell.Value = null;

                // With Auto selected, User is removed from the type list; any other level offers
                // every type.
                if (PointMapper.CheckIsAutoLevel(voltageLevel, cpLevel))
                {
                    Application.Current.Invoke(() =>
                    {
                        cpTypeCell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeFilter(i.CaptionZHCN));
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
                else
                {
                    Application.Current.Invoke(() =>
                    {
                        cpTypeCell.ValueDescriptions?.RePresent(i => true);
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }

                // Restoring the old code after the rebuild lets the combo select the same type
                // again if it is still offered.
                cpTypeCell.Value = cpTypePrevValue;
            }
            finally
            {
                // The flag is restored in finally even if the Auto check throws for an unmatched
                // level.
                batteryTypeTextCanUpdate = true;
            }

            // The caption in the current UI language, for example "24V" or, for Auto, the detected
            // level's caption, is what GetDefaultValues receives as the level key.
            string? current_voltageLevel = PointMapper.LevelToDisplay(voltageLevel, actual_voltageLevel, cpLevel, Application.Current.GetCurrentLang());

            #region 更新相关默认值
            // The default column shows the level as a caption rather than the raw code, and
            // BatteryTypeChanged, WriteCore and VerifyCore3 read it back from this cell as their
            // level key.
            cellDict["default_VLEVEL"].Value = current_voltageLevel;

            // The type caption is always requested in zh-Hans, while the level caption follows the
            // UI language.
            Dictionary<string, double?> dv = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans"), current_voltageLevel);
            #region 默认值

            // Each default is formatted with the format string derived from its own point's
            // Decimals, and a null default leaves the default cell null.
            cellDict["default_OVD"].Value = dv["OVD"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["OVD"].Decimals));
            cellDict["default_CLV"].Value = dv["CLV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["CLV"].Decimals));
            cellDict["default_OVR"].Value = dv["OVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["OVR"].Decimals));

            cellDict["default_ECV"].Value = dv["ECV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["ECV"].Decimals));
            cellDict["default_BCV"].Value = dv["BCV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["BCV"].Decimals));
            cellDict["default_FCV"].Value = dv["FCV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["FCV"].Decimals));
            cellDict["default_BVR"].Value = dv["BVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["BVR"].Decimals));

            cellDict["default_LVR"].Value = dv["LVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["LVR"].Decimals));
            cellDict["default_UVR"].Value = dv["UVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["UVR"].Decimals));
            cellDict["default_UVW"].Value = dv["UVW"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["UVW"].Decimals));
            cellDict["default_LVD"].Value = dv["LVD"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["LVD"].Decimals));
            cellDict["default_DLV"].Value = dv["DLV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["DLV"].Decimals));
            #endregion
            #endregion

            #region 写现在值
            // For the SLA, GEL and FLD types, each current value comes from the matching default,
            // falling back to the SLA table where the type's table has no entry.
            if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
            {
                Dictionary<string, double?> dv2 = PointMapper.GetDefaultValues("SLA", current_voltageLevel);

                // The ?? only applies where the default cell is null, so a value from the type's
                // own table always wins over the SLA table.
                cellDict["current_OVD"].Value = cellDict["default_OVD"].Value ?? dv2["OVD"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["OVD"].Decimals));
                cellDict["current_CLV"].Value = cellDict["default_CLV"].Value ?? dv2["CLV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["CLV"].Decimals));
                cellDict["current_OVR"].Value = cellDict["default_OVR"].Value ?? dv2["OVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["OVR"].Decimals));

                cellDict["current_ECV"].Value = cellDict["default_ECV"].Value ?? dv2["ECV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["ECV"].Decimals));
                cellDict["current_BCV"].Value = cellDict["default_BCV"].Value ?? dv2["BCV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["BCV"].Decimals));
                cellDict["current_FCV"].Value = cellDict["default_FCV"].Value ?? dv2["FCV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["FCV"].Decimals));
                cellDict["current_BVR"].Value = cellDict["default_BVR"].Value ?? dv2["BVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["BVR"].Decimals));

                cellDict["current_LVR"].Value = cellDict["default_LVR"].Value ?? dv2["LVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["LVR"].Decimals));
                cellDict["current_UVR"].Value = cellDict["default_UVR"].Value ?? dv2["UVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["UVR"].Decimals));
                cellDict["current_UVW"].Value = cellDict["default_UVW"].Value ?? dv2["UVW"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["UVW"].Decimals));
                cellDict["current_LVD"].Value = cellDict["default_LVD"].Value ?? dv2["LVD"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["LVD"].Decimals));
                cellDict["current_DLV"].Value = cellDict["default_DLV"].Value ?? dv2["DLV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["DLV"].Decimals));
            }

            // Unless a read or import is in progress, a level change resets every threshold to the
            // defaults for the new type and level, which overwrites values the user has entered.
            if (voltageLevelTextCanUpdate2)
            {
                // This block runs after the normal-battery block, so when both run these values
                // win, including null for a threshold the type's table leaves empty.
                cellDict["current_OVD"].Value = dv["OVD"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["OVD"].Decimals));
                cellDict["current_CLV"].Value = dv["CLV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["CLV"].Decimals));
                cellDict["current_OVR"].Value = dv["OVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["OVR"].Decimals));

                cellDict["current_ECV"].Value = dv["ECV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["ECV"].Decimals));
                cellDict["current_BCV"].Value = dv["BCV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["BCV"].Decimals));
                cellDict["current_FCV"].Value = dv["FCV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["FCV"].Decimals));
                cellDict["current_BVR"].Value = dv["BVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["BVR"].Decimals));

                cellDict["current_LVR"].Value = dv["LVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["LVR"].Decimals));
                cellDict["current_UVR"].Value = dv["UVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["UVR"].Decimals));
                cellDict["current_UVW"].Value = dv["UVW"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["UVW"].Decimals));
                cellDict["current_LVD"].Value = dv["LVD"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["LVD"].Decimals));
                cellDict["current_DLV"].Value = dv["DLV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["DLV"].Decimals));
            }
            #endregion
        }

        /// <summary>
        /// Runs when the type cell changes. It refilters the level list for the new type, sets the
        /// default type caption and the editable state, recomputes the defaults from the level
        /// caption in the default column, and writes the current thresholds unless
        /// batteryTypeTextCanUpdate2 is false.
        /// </summary>
        private void BatteryTypeChanged(object obj)
        {
            #region 电池类型
            CollectionPoint2 cpType = pointDict["VTYPE"];
            // Unlike the level handler, there is no empty check: the type cell must hold a number,
            // and a null cell makes double.Parse throw ArgumentNullException.
            double batteryType = double.Parse(cellDict.GetValueFromCellDict("current_VTYPE")?.ToString());
            PointCell cpTypeCell = cellDict["current_VTYPE"];
            #endregion

            try
            {
                // This disables VoltageLevelChangedCommand while the level cell is nulled and
                // restored, so the level handler does not run in the middle.
                voltageLevelTextCanUpdate = false;

                PointCell cpLevelCell = cellDict["current_VLEVEL"];
                var prevValue = cpLevelCell.Value;

                // Normal types offer Auto plus every level up to the limit, User offers the levels
                // up to the limit without Auto, and any other type offers the whole list.
                if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
                {
                    Application.Current.Invoke(() =>
                    {
                        cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter(i.CaptionZHCN, vlevel_filter));
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
                else if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                {
                    Application.Current.Invoke(() =>
                    {
                        cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter2(i.CaptionZHCN, vlevel_filter));
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
                else
                {
                    // This branch covers types that are neither normal nor User, for which the
                    // list is shown unfiltered.
                    Application.Current.Invoke(() =>
                    {
                        cpLevelCell.ValueDescriptions?.RePresent(i => true);
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }

                int prevV = 0;
                // This counts how many items in the refiltered list match the previous level. If
                // the previous level is still listed, setting null and then the old value makes
                // the combo select it again. If it has been filtered out, the raw value is kept
                // and shown as text.
                int currentV = cpLevelCell.ValueDescriptions?.Count(i => i.Id.Equals($"{prevValue}")) ?? 0;

                if (prevV < currentV)
                {
                    cpLevelCell.Value = null;
                    cpLevelCell.Value = prevValue;
                }
                else
                {
                    cpLevelCell.Value = prevValue;
                    // ValueText carries the raw code, for example "48" for a level no longer
                    // offered, so the cell still shows something when the combo has no matching
                    // item.
                    cpLevelCell.ValueText = $"{prevValue}";
                }
            }
            finally
            {
                // The level command is re-enabled in finally, even if a check above throws for an
                // unmatched type.
                voltageLevelTextCanUpdate = true;
            }

            #region 电压值
            CollectionPoint2 cpLevel = pointDict["VLEVEL"];
            string? voltageLevelStr = cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString();
            // An empty level stops the handler after the list refilter, so neither the defaults
            // nor the current thresholds change.
            if (string.IsNullOrEmpty(voltageLevelStr))
            {
                return;
            }
            double voltageLevel = double.Parse(voltageLevelStr);
            #endregion

            #region 默认相关数值
            // For a User type the default column reads "SLA", naming the table its defaults come
            // from.
            string? current_VTYPE_T = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, cpType, Application.Current.GetCurrentLang());
            cellDict["default_VTYPE"].Value = current_VTYPE_T;

            // User batteries make the 12 thresholds editable. The normal types lock them to their
            // defaults, and other types leave the enable state as it is.
            if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
            {
                Set12BatteryEnable(true);
                SetTempCmpcoeEnable(true);
                // The formatted -3 is the same compensation default that GetDefaultValues adds for
                // every type.
                cellDict["default_tempcmpcoe"].Value = (-3d).ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["tempcmpcoe"].Decimals));
            }
            else if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
            {
                // Normal types lock all twelve thresholds to their defaults but leave the
                // compensation factor editable, as for User.
                Set12BatteryEnable(false);
                SetTempCmpcoeEnable(true);
            }

            // The defaults are derived from the level shown in the default column rather than the
            // raw code, so Auto resolves to the detected level.
            var current_VLEVEL_T = cellDict["default_VLEVEL"].Value?.ToString();
            Dictionary<string, double?> dv = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans"), current_VLEVEL_T);

            #region 更新相关默认值
            // Same formatting as in VoltageLevelChanged: each value uses its point's Decimals, and
            // a missing default gives a null cell.
            cellDict["default_OVD"].Value = dv["OVD"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["OVD"].Decimals));
            cellDict["default_CLV"].Value = dv["CLV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["CLV"].Decimals));
            cellDict["default_OVR"].Value = dv["OVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["OVR"].Decimals));

            cellDict["default_ECV"].Value = dv["ECV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["ECV"].Decimals));
            cellDict["default_BCV"].Value = dv["BCV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["BCV"].Decimals));
            cellDict["default_FCV"].Value = dv["FCV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["FCV"].Decimals));
            cellDict["default_BVR"].Value = dv["BVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["BVR"].Decimals));

            cellDict["default_LVR"].Value = dv["LVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["LVR"].Decimals));
            cellDict["default_UVR"].Value = dv["UVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["UVR"].Decimals));
            cellDict["default_UVW"].Value = dv["UVW"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["UVW"].Decimals));
            cellDict["default_LVD"].Value = dv["LVD"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["LVD"].Decimals));
            cellDict["default_DLV"].Value = dv["DLV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["DLV"].Decimals));

            // The compensation default is written without a format string, so -3 becomes "-3"; a
            // null value would give an empty string.
            cellDict["default_tempcmpcoe"].Value = dv["tempcmpcoe"].ToString();
            #endregion

            #region 写现在值
            if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
            {
                // current_VLEVEL_T may be null if the default level cell is empty, and it is then
                // passed as the level key for the SLA table too.
                Dictionary<string, double?> dv2 = PointMapper.GetDefaultValues("SLA", current_VLEVEL_T);

                cellDict["current_OVD"].Value = cellDict["default_OVD"].Value ?? dv2["OVD"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["OVD"].Decimals));
                cellDict["current_CLV"].Value = cellDict["default_CLV"].Value ?? dv2["CLV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["CLV"].Decimals));
                cellDict["current_OVR"].Value = cellDict["default_OVR"].Value ?? dv2["OVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["OVR"].Decimals));

                cellDict["current_ECV"].Value = cellDict["default_ECV"].Value ?? dv2["ECV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["ECV"].Decimals));
                cellDict["current_BCV"].Value = cellDict["default_BCV"].Value ?? dv2["BCV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["BCV"].Decimals));
                cellDict["current_FCV"].Value = cellDict["default_FCV"].Value ?? dv2["FCV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["FCV"].Decimals));
                cellDict["current_BVR"].Value = cellDict["default_BVR"].Value ?? dv2["BVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["BVR"].Decimals));

                cellDict["current_LVR"].Value = cellDict["default_LVR"].Value ?? dv2["LVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["LVR"].Decimals));
                cellDict["current_UVR"].Value = cellDict["default_UVR"].Value ?? dv2["UVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["UVR"].Decimals));
                cellDict["current_UVW"].Value = cellDict["default_UVW"].Value ?? dv2["UVW"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["UVW"].Decimals));
                cellDict["current_LVD"].Value = cellDict["default_LVD"].Value ?? dv2["LVD"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["LVD"].Decimals));
                cellDict["current_DLV"].Value = cellDict["default_DLV"].Value ?? dv2["DLV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["DLV"].Decimals));
            }

            // This is the overwrite the "2" flag suppresses during read, write, reset, export and
            // import, so values from the device are not replaced by defaults.
            if (batteryTypeTextCanUpdate2)
            {
                cellDict["current_OVD"].Value = dv["OVD"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["OVD"].Decimals));
                cellDict["current_CLV"].Value = dv["CLV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["CLV"].Decimals));
                cellDict["current_OVR"].Value = dv["OVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["OVR"].Decimals));

                cellDict["current_ECV"].Value = dv["ECV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["ECV"].Decimals));
                cellDict["current_BCV"].Value = dv["BCV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["BCV"].Decimals));
                cellDict["current_FCV"].Value = dv["FCV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["FCV"].Decimals));
                cellDict["current_BVR"].Value = dv["BVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["BVR"].Decimals));

                cellDict["current_LVR"].Value = dv["LVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["LVR"].Decimals));
                cellDict["current_UVR"].Value = dv["UVR"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["UVR"].Decimals));
                cellDict["current_UVW"].Value = dv["UVW"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["UVW"].Decimals));
                cellDict["current_LVD"].Value = dv["LVD"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["LVD"].Decimals));
                cellDict["current_DLV"].Value = dv["DLV"]?.ToString(CollectionPointExtension.DecimalsToFormatString(pointDict["DLV"].Decimals));

                // Only this handler overwrites the current compensation factor; a level change
                // leaves it as it was.
                cellDict["current_tempcmpcoe"].Value = dv["tempcmpcoe"].ToString();
            }
            #endregion
            #endregion
        }

        /// <summary>
        /// The Read button path; passing false makes a successful read end with a message box.
        /// </summary>
        private Task Read(object obj) => Read(false);

        /// <summary>
        /// Reads every battery setting from the device inside the progress dialog. The precheck
        /// refuses when the station may not communicate; the work checks that the required points
        /// exist, silences the handlers, clears the cells, pauses polling and fills the cells
        /// through ReadCore.
        /// </summary>
        private async Task Read(bool onLoaded)
        {
            // ShowProgressDialogTask receives the work, a precheck, a formatter that turns an
            // exception into the shown text, a handler that logs it, and a success callback.
            await Application.Current.ShowProgressDialogTask(async (ph) =>
            {
                Guid id = station.Id;
                // Without configured points for the station, reading is skipped with only a
                // warning.
                if (!pointManager.TryGetPoints2(id, out var _, out var _, out var _, out var _, out var _))
                {
                    logger.LogWarning("Station<{station}> do not has points.", station.Name);
                    return;
                }
                // Every point that this view indexes by a fixed key must be present. Otherwise a
                // missing key would throw in the middle of a read.
                if (!pointDict.TryGetValue("VLEVEL", out _)
                    || !pointDict.TryGetValue("crtrattedbatvolt", out _)
                    || !pointDict.TryGetValue("VTYPE", out _)
                    || !pointDict.TryGetValue("VLEVELFilter", out _)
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
                    || !pointDict.TryGetValue("DLV", out _)
                    || !pointDict.TryGetValue("tempcmpcoe", out _))
                {
                    throw new VerifyException(Language.Resources.Err_Battery_Missing_Points);
                }

                try
                {
                    // All four flags are cleared so that the cell writes in ReadCore neither run
                    // the change handlers nor replace device values with defaults.
                    voltageLevelTextCanUpdate = false;
                    batteryTypeTextCanUpdate = false;
                    voltageLevelTextCanUpdate2 = false;
                    batteryTypeTextCanUpdate2 = false;
                    // The cells are emptied before the read, so a read that fails midway leaves
                    // blanks rather than stale values from an earlier read.
                    cellDict.CleanValues();
                    // Polling is paused during the direct reads and writes, and it is resumed in
                    // finally even when they fail.
                    await stationManager.SuspendPool(station.CommConfig.Value);

                    // ReadCore needs every key checked above; it indexes pointDict directly and
                    // would throw KeyNotFoundException on a missing one.
                    await ReadCore();
                }
                finally
                {
                    // The flags are restored in finally, so a failed read does not leave the type
                    // and level commands disabled.
                    voltageLevelTextCanUpdate = true;
                    batteryTypeTextCanUpdate = true;
                    voltageLevelTextCanUpdate2 = true;
                    batteryTypeTextCanUpdate2 = true;
                    // Polling resumes whether ReadCore succeeded or threw.
                    stationManager.ResumePool(station.CommConfig.Value);
                }
            }, () =>
            {
                // A station with AllowComm false is refused with an exception before any work
                // starts.
                if (!station.AllowComm)
                {
                    throw new Exception("Communication is not allowed at the station.");
                }
                return Task.FromResult(true);
            },
            exFormatter: ex => ExceptionsHelper.GetFriendlyError(ex, Language.Resources.Text_Read_Failed),
            exHandler: (ex, err) => logger.LogError(ex, err),
            success: () =>
            {
                // The load path reads silently; only the button path confirms success.
                if (!onLoaded)
                {
                    Application.Current.ShowWindowsMessageBox(ownerWin, Language.Resources.Text_Read_Success);
                }
            });
        }

        /// <summary>
        /// Sends the edited values to the device. The precheck refuses an empty level or type and
        /// the Auto and User pairing; the work pauses polling, checks the thresholds in order and
        /// range, checks the compensation factor, writes everything through WriteCore, then clears
        /// the cells and reads them back.
        /// </summary>
        private async Task Write(object obj)
        {
            await Application.Current.ShowProgressDialogTask(async (ph) =>
            {
                try
                {
                    await stationManager.SuspendPool(station.CommConfig.Value);
                    // Range checks run only after the order checks pass. A failure is reported
                    // once through Error_Settings_Verify, while the per-point messages have
                    // already been put into the info cells.
                    bool failed = !await VerifyCore();
                    // The compensation check runs only when every threshold passed, so its message
                    // is not added on top of threshold errors.
                    if (!failed)
                    {
                        failed = !await VerifyCore4();
                    }
                    // A failure from either check is raised as one VerifyException, which the
                    // dialog formats with Text_Send_Failed.
                    if (failed)
                    {
                        throw new VerifyException(Language.Resources.Error_Settings_Verify);
                    }
                    // false makes WriteCore take each threshold and the compensation factor from
                    // the current cells.
                    await WriteCore(false);

                    // The flags are cleared only after the write, because WriteCore reads the
                    // cells and does not change them.
                    voltageLevelTextCanUpdate = false;
                    batteryTypeTextCanUpdate = false;
                    voltageLevelTextCanUpdate2 = false;
                    batteryTypeTextCanUpdate2 = false;
                    // The cells are cleared and read back from the device, so after a write the
                    // screen shows what the controller holds.
                    cellDict.CleanValues();
                    await ReadCore();
                }
                finally
                {
                    voltageLevelTextCanUpdate = true;
                    batteryTypeTextCanUpdate = true;
                    voltageLevelTextCanUpdate2 = true;
                    batteryTypeTextCanUpdate2 = true;
                    // Polling resumes even when a check or write has thrown.
                    stationManager.ResumePool(station.CommConfig.Value);
                }
            }, () =>
            {
                if (!station.AllowComm)
                {
                    throw new Exception("Communication is not allowed at the station.");
                }
                // This precheck rejects an empty level or type, or Auto combined with User, before
                // the progress dialog starts.
                return Task.FromResult(VerifyCore2());
            },
            exFormatter: ex => ExceptionsHelper.GetFriendlyError(ex, Language.Resources.Text_Send_Failed),
            exHandler: (ex, err) => logger.LogError(ex, err),
            success: () =>
            {
                // Shown only after the write and the read-back both completed without an
                // exception.
                Application.Current.ShowWindowsMessageBox(ownerWin, Language.Resources.Text_Send_Success);
            });
        }

        /// <summary>
        /// Writes the computed defaults for the selected type and level instead of the cell values.
        /// VerifyCore3 checks that a full set of defaults exists and lies in range, WriteCore(true)
        /// writes it, and ReadCore then shows what the device holds.
        /// </summary>
        private async Task Reset(object obj)
        {
            await Application.Current.ShowProgressDialogTask(async (ph) =>
            {
                try
                {
                    await stationManager.SuspendPool(station.CommConfig.Value);
                    // Any VerifyException from the default checks ends the reset before anything
                    // is written.
                    await VerifyCore3();
                    // The level and type are still taken from their cells; only the twelve
                    // thresholds and the compensation factor come from the default table.
                    await WriteCore(true);

                    voltageLevelTextCanUpdate = false;
                    batteryTypeTextCanUpdate = false;
                    voltageLevelTextCanUpdate2 = false;
                    batteryTypeTextCanUpdate2 = false;
                    // Unlike Write, the cells are not cleared before reading back, so ReadCore
                    // overwrites the values in place.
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
                // Same communication check as Read and Write.
                if (!station.AllowComm)
                {
                    throw new Exception("Communication is not allowed at the station.");
                }
                if (pointDict is null)
                {
                    throw new VerifyException(Language.Resources.Err_Read_First);
                }
                // Reset must also satisfy VerifyCore2, so a User type with an Auto level cannot be
                // reset.
                return Task.FromResult(VerifyCore2());
            },
            exFormatter: ex => ExceptionsHelper.GetFriendlyError(ex, Language.Resources.Text_Send_Failed),
            exHandler: (ex, err) => logger.LogError(ex, err),
            success: () =>
            {
                Application.Current.ShowWindowsMessageBox(ownerWin, Language.Resources.Text_Send_Success);
            });
        }

        /// <summary>
        /// Writes the settings in a fixed order: the level code alone, the type code alone, the
        /// twelve thresholds in one block write sorted by address, then the compensation factor
        /// alone with its read-back, and last the read-back points of the written thresholds.
        /// isDefault chooses between the computed defaults and the cell text for the thresholds and
        /// the compensation factor.
        /// </summary>
        private async Task WriteCore(bool isDefault = false)
        {
            #region 写
            var id = station.Id;
            // Only the twelve thresholds are collected here; the level, type and compensation
            // factor are written by separate calls.
            List<(CollectionPoint point, RawPointData raw)> rawDataToWrite = [];

            #region 电压值 
            {
                // The level code comes from the current cell even on a reset, so the defaults
                // below are computed for the level the user has selected.
                CollectionPoint2 point = pointDict["VLEVEL"];
                // The cell must hold a number; VerifyCore2 has already ensured it is not empty for
                // Write and Reset.
                var data = await RawPointDataExtension.ConvertFromValue(stationManager, id, point, double.Parse(cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString()!));
                if (data == null)
                {
                    // A level that cannot be converted is skipped with a warning, and the write
                    // goes on with the type and thresholds.
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    await this.stationManager.Write(id, point, data.Raw.ToArray());
                }
            }
            #endregion
            #region 电池类型
            // The default table is keyed by the level caption in the default column, the same key
            // VoltageLevelChanged and ReadCore use.
            string? voltageLevel = cellDict["default_VLEVEL"].Value?.ToString();
            CollectionPoint2 cpType = pointDict["VTYPE"];
            // The type code is written as it stands in the cell, including a User type.
            double batteryType = double.Parse(cellDict.GetValueFromCellDict("current_VTYPE")?.ToString()!);

            // This dictionary is used only when isDefault is true or for the compensation factor
            // on a reset.
            Dictionary<string, double?> defaultValues = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans"), voltageLevel);

            {
                // Unlike the thresholds, the type code is converted through ConvertFromValue,
                // which takes the station manager and id.
                var data = await RawPointDataExtension.ConvertFromValue(stationManager, id, cpType, batteryType);
                if (data == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    await this.stationManager.Write(id, cpType, data.Raw.ToArray());
                }
            }
            #endregion


            #region OVD
            {
                // Each threshold block below follows the same pattern with its own point id.
                CollectionPoint2 point = pointDict["OVD"];
                // On a reset the default may be null only if VerifyCore3 has not run; it refuses
                // any table without all 13 values. Otherwise the cell text must parse as a number.
                double? v = isDefault ? defaultValues["OVD"] : double.Parse(cellDict.GetValueFromCellDict("current_OVD")?.ToString()!);
                // The value is converted with the point's data type and control formula, plus a
                // bit array item when the point declares one.
                var data = RawPointData.From(point.DataType, point.ControlFormula, v, point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
                if (data == null)
                {
                    // A threshold that cannot be converted is left out of the block write with a
                    // warning, so the block then contains fewer entries.
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    // Each entry keeps its point so that the block write can be ordered by address
                    // and the read-backs found afterwards.
                    rawDataToWrite.Add((point, data));
                }
            }
            #endregion
            #region CLV
            {
                CollectionPoint2 point = pointDict["CLV"];
                double? v = isDefault ? defaultValues["CLV"] : double.Parse(cellDict.GetValueFromCellDict("current_CLV")?.ToString()!);
                var data = RawPointData.From(point.DataType, point.ControlFormula, v, point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
                if (data == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    rawDataToWrite.Add((point, data));
                }
            }
            #endregion
            #region OVR
            {
                CollectionPoint2 point = pointDict["OVR"];
                double? v = isDefault ? defaultValues["OVR"] : double.Parse(cellDict.GetValueFromCellDict("current_OVR")?.ToString()!);
                var data = RawPointData.From(point.DataType, point.ControlFormula, v, point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
                if (data == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    rawDataToWrite.Add((point, data));
                }
            }
            #endregion


            #region ECV
            {
                CollectionPoint2 point = pointDict["ECV"];
                double? v = isDefault ? defaultValues["ECV"] : double.Parse(cellDict.GetValueFromCellDict("current_ECV")?.ToString()!);
                var data = RawPointData.From(point.DataType, point.ControlFormula, v, point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
                if (data == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    rawDataToWrite.Add((point, data));
                }
            }
            #endregion
            #region BCV
            {
                CollectionPoint2 point = pointDict["BCV"];
                double? v = isDefault ? defaultValues["BCV"] : double.Parse(cellDict.GetValueFromCellDict("current_BCV")?.ToString()!);
                var data = RawPointData.From(point.DataType, point.ControlFormula, v, point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
                if (data == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    rawDataToWrite.Add((point, data));
                }
            }
            #endregion
            #region FCV
            {
                CollectionPoint2 point = pointDict["FCV"];
                double? v = isDefault ? defaultValues["FCV"] : double.Parse(cellDict.GetValueFromCellDict("current_FCV")?.ToString()!);
                var data = RawPointData.From(point.DataType, point.ControlFormula, v, point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
                if (data == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    rawDataToWrite.Add((point, data));
                }
            }
            #endregion
            #region BVR
            {
                CollectionPoint2 point = pointDict["BVR"];
                double? v = isDefault ? defaultValues["BVR"] : double.Parse(cellDict.GetValueFromCellDict("current_BVR")?.ToString()!);
                var data = RawPointData.From(point.DataType, point.ControlFormula, v, point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
                if (data == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    rawDataToWrite.Add((point, data));
                }
            }
            #endregion


            #region LVR
            {
                CollectionPoint2 point = pointDict["LVR"];
                double? v = isDefault ? defaultValues["LVR"] : double.Parse(cellDict.GetValueFromCellDict("current_LVR")?.ToString()!);
                var data = RawPointData.From(point.DataType, point.ControlFormula, v, point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
                if (data == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    rawDataToWrite.Add((point, data));
                }
            }
            #endregion
            #region UVR
            {
                CollectionPoint2 point = pointDict["UVR"];
                double? v = isDefault ? defaultValues["UVR"] : double.Parse(cellDict.GetValueFromCellDict("current_UVR")?.ToString()!);
                var data = RawPointData.From(point.DataType, point.ControlFormula, v, point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
                if (data == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    rawDataToWrite.Add((point, data));
                }
            }
            #endregion
            #region UVW
            {
                CollectionPoint2 point = pointDict["UVW"];
                double? v = isDefault ? defaultValues["UVW"] : double.Parse(cellDict.GetValueFromCellDict("current_UVW")?.ToString()!);
                var data = RawPointData.From(point.DataType, point.ControlFormula, v, point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
                if (data == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    rawDataToWrite.Add((point, data));
                }
            }
            #endregion
            #region LVD
            {
                CollectionPoint2 point = pointDict["LVD"];
                double? v = isDefault ? defaultValues["LVD"] : double.Parse(cellDict.GetValueFromCellDict("current_LVD")?.ToString()!);
                var data = RawPointData.From(point.DataType, point.ControlFormula, v, point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
                if (data == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    rawDataToWrite.Add((point, data));
                }
            }
            #endregion
            #region DLV
            {
                CollectionPoint2 point = pointDict["DLV"];
                double? v = isDefault ? defaultValues["DLV"] : double.Parse(cellDict.GetValueFromCellDict("current_DLV")?.ToString()!);
                // DLV is the last of the twelve thresholds collected before the block write.
                var data = RawPointData.From(point.DataType, point.ControlFormula, v, point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
                if (data == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    rawDataToWrite.Add((point, data));
                }
            }
            #endregion

            // The collected thresholds are sent in one WriteSome call that starts at the lowest
            // address. The register type and start address come from the first entry after sorting
            // by address, so the list must be sorted and must not be empty.
            var kvs = rawDataToWrite.OrderBy(i => i.point.Address);

            // VLEVEL and VTYPE are written one by one before this block write, and tempcmpcoe is
            // written after it. The type and level are therefore already on the device when the
            // thresholds arrive.
            await this.stationManager.WriteSome(id, kvs.First().point.RegisterType, kvs.First().point.Address, kvs);

            #region tempcmpcoe温度补偿系数
            {
                // The compensation factor is written on its own after the block, since it is not
                // part of the threshold list.
                CollectionPoint2 point = pointDict["tempcmpcoe"];
                // The cell text is read even on a reset, but isDothing ignores it there.
                string? v = cellDict.GetValueFromCellDict("current_tempcmpcoe")?.ToString();
                var data = RawPointData.From(point.DataType, point.ControlFormula, isDothing(isDefault, defaultValues, point, v), point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null);
                if (data == null)
                {
                    logger.LogWarning("can not get value to bytes");
                }
                else
                {
                    // The compensation factor is written only when conversion succeeded, and only
                    // then read back.
                    await stationManager.Write(id, point, data.Raw.ToArray());

                    // TryGetPoints2 supplies the station's five point groups, which ReadbackPoint
                    // receives together with the written point.
                    if (pointManager.TryGetPoints2(id, out var gneralPoints, out var playloadPoints, out var actionPoints, out var gridPoint, out var batteryPoints))
                    {
                        // The compensation point is read back right after its write, so the cached
                        // value reflects what the device accepted.
                        await this.stationManager.ReadbackPoint(id, point, gneralPoints, playloadPoints, actionPoints, gridPoint, batteryPoints);
                    }
                }
            }
            #endregion

            // On reset the computed default is used. Otherwise the text from the current cell is
            // parsed, so an empty or non-numeric cell throws here.
            static double isDothing(bool isDefault, Dictionary<string, double?> defaultValues, CollectionPoint2 point, string? v)
            {
                // A reset takes the value -3 that GetDefaultValues adds for every type.
                if (isDefault)
                { 
                    // The ! and .Value throw if the table held null, which VerifyCore3's count of
                    // 13 values rules out before a reset.
                    return defaultValues["tempcmpcoe"]!.Value;
                }
                  
                // v is the raw text of the compensation cell, which VerifyCore4 has already
                // checked to be a number on the Write and Import paths.
                return double.Parse(v!);
            }

            // Without points for the station the threshold read-backs are skipped and the method
            // simply ends.
            if (pointManager.TryGetPoints2(id, out var points, out var allPlayloadPoints, out var allActionPoints, out var gridPoints, out var allBatteryPoints))
            {
                // All five groups are merged so that a read-back point can be found whichever
                // group it belongs to.
                var allPoints = CollectionPointExtension.ConcatAllPoints(points, allPlayloadPoints, allActionPoints, gridPoints, allBatteryPoints);
                // After the block write, every readback point declared by the written thresholds
                // is refreshed, so that values the device derives are read back into the cache.
                foreach (var readbackPoint in kvs.SelectMany(x => ((CollectionPoint2)x.point).ReadbackPoint))
                {
                    await this.stationManager.ReadbackPoint(id, readbackPoint, allPoints);
                }
            }
            #endregion
        }

        /// <summary>
        /// Switches the twelve current threshold cells between editable and read-only together, as
        /// chosen by the battery type.
        /// </summary>
        private void Set12BatteryEnable(bool enable)
        {
            cellDict["current_OVD"].Enable = enable;
            cellDict["current_CLV"].Enable = enable;
            cellDict["current_OVR"].Enable = enable;
            cellDict["current_ECV"].Enable = enable;
            cellDict["current_BCV"].Enable = enable;
            cellDict["current_FCV"].Enable = enable;
            cellDict["current_BVR"].Enable = enable;
            cellDict["current_LVR"].Enable = enable;
            cellDict["current_UVR"].Enable = enable;
            cellDict["current_UVW"].Enable = enable;
            cellDict["current_LVD"].Enable = enable;
            cellDict["current_DLV"].Enable = enable;
        }

        /// <summary>
        /// Only the compensation cell; the callers keep it editable for both User and the normal
        /// types.
        /// </summary>
        private void SetTempCmpcoeEnable(bool enable)
        {
            cellDict["current_tempcmpcoe"].Enable = enable;
        }

        /// <summary>
        /// 加载点位
        /// </summary>
        /// <returns></returns>
        internal override Task Loaded()
        {
            // Update runs synchronously, so the returned task is already complete.
            Update(null);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The interface method forwards to the class method, so both load paths share the loading
        /// guard in Update.
        /// </summary>
        Task ISettingContentViewModel.Loaded() => Loaded();

        /// <summary>
        /// Builds pointDict and the cell rows from the station's points. It must run before any
        /// read, write, export or import, since those index both dictionaries by fixed keys.
        /// </summary>
        private void LoadPoints()
        {
            var id = station.Id;
            // If the station has no points, pointDict stays empty and no cells are made, so later
            // commands fail their key lookups.
            if (!pointManager.TryGetPoints2(id, out var generalPoints, out var _, out var _, out var _, out var batteryPoints))
            {
                logger.LogWarning("Station<{station}> do not has points.", station.Name);
                return;
            }

            // The dictionary holds the battery points of the optional group, plus the two general
            // points that carry the detected level and the level limit. A duplicate PointId throws
            // in ToDictionary.
            pointDict = batteryPoints.Cast<CollectionPoint2>().Where(i => group is null || (group is not null && i.GroupName.Equals(group))).Concat(generalPoints.Where(i => i.PointId == "crtrattedbatvolt" || i.PointId == "VLEVELFilter").Cast<CollectionPoint2>()).ToDictionary(i => i.PointId);

            // Each point becomes one row of five cells, keyed by a prefix plus the PointId: label,
            // default, current, unit and info. Other methods look the cells up through these keys.
            int row = 0;
            // One row is added per qualifying point, numbered from 0 in the order pointDict yields
            // its values.
            foreach (var point in pointDict.Values)
            {
                #region 锂电池
                // Points that fail this test stay in pointDict without cells, which is why
                // ReadCore, Export and Import look up their cells with TryGetValue.
                if (point.PointId.IsInLithiumBatteryPoints())
                {
                    // Dictionary.Add throws on a repeated key, so each "lb_", "default_",
                    // "current_", "unit_" and "info_" key can be added only once per instance.
                    cellDict.Add($"lb_{point.PointId}", new PointCell(point.PointId, point.Name) { Type = -1, Row = row, Column = 0, Value = point.Name, Visibility = point.PlatformDisplayConfig, Remark = point.Remark });
                    // The default cell starts empty and is filled by ReadCore, Import and the
                    // change handlers.
                    cellDict.Add($"default_{point.PointId}", new PointCell(point.PointId, point.Name) { Type = -1, Row = row, Column = 1, Value = null, Visibility = point.PlatformDisplayConfig });
                    // VLEVEL and VTYPE get the fixed type code 402 and a ClickCommand bound to
                    // their change handlers. Other points take their type from ConvertToType plus
                    // 1 when PlatformEditConfig is false; with no descriptions and a type in
                    // 100..199 the cell starts at "False", otherwise at "". Points with
                    // descriptions get a list that compares items by Id.
                    cellDict.Add($"current_{point.PointId}", new PointCell(point.PointId, point.Name)
                    {
                        Type = point.PointId switch
                        {
                            "VLEVEL" => 402,
                            "VTYPE" => 402,
                            _ => GroupTablePointViewModel.ConvertToType(point) + (point.PlatformEditConfig ? 0 : 1)
                        },
                        Row = row,
                        Column = 2,
                        Value = point.GetDisplayValueViewModel() is null && (GroupTablePointViewModel.ConvertToType(point) + (point.PlatformEditConfig ? 0 : 1)) is >= 100 and < 200 ? "False" : "",
                        ValueDescriptions = point.GetDisplayValueViewModel() is null ? null : new CacheableList<ComboxItemViewModel<string>>(point.GetDisplayValueViewModel()!.ToList(), new SimpleKeyIEqualityComparer<ComboxItemViewModel<string>, string>(i => i.Id)),
                        Visibility = point.PlatformDisplayConfig,
                        ClickCommand = point.PointId switch
                        {
                            "VLEVEL" => VoltageLevelChangedCommand,
                            "VTYPE" => BatteryTypeChangedCommand,
                            _ => null
                        },
                    });
                    // A point without a unit shows an empty string in the unit column.
                    cellDict.Add($"unit_{point.PointId}", new PointCell(point.PointId, point.Name) { Row = row, Column = 3, Value = point.Unit ?? string.Empty, Visibility = point.PlatformDisplayConfig });
                    // The info cell starts empty and later receives the range error messages
                    // written by the HasUpLoError helpers.
                    cellDict.Add($"info_{point.PointId}", new PointCell(point.PointId, point.Name) { Type = -6, Row = row, Column = 4, Value = string.Empty, Visibility = point.PlatformDisplayConfig });
                    // row advances only for points that got cells, so the rows stay consecutive.
                    row++;
                }
                #endregion
            }

            // PointCells receives a new list of the cells created above; the same cell objects
            // stay shared with cellDict.
            PointCells = [.. cellDict.Values];
        }
        #endregion

        #region 校验
        /// <summary>
        /// 校验当前值
        /// </summary>
        /// <returns></returns>
        /// <exception cref="VerifyException"></exception>
        private async Task<bool> VerifyCore()
        {
            // pointDict is created empty, so a view that has not loaded points gets
            // KeyNotFoundException on the lookups below.
            if (pointDict is null)
            {
                throw new VerifyException(Language.Resources.Err_Read_First);
            }

            CollectionPoint2 cpLevel = pointDict["VLEVEL"];
            string? voltageLevelStr = cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString();
            // Level and type are only format-checked here; empty values are allowed because
            // VerifyCore2 has already rejected them on Write.
            if (!string.IsNullOrEmpty(voltageLevelStr))
            {
                // The parsed value is discarded; a non-numeric cell throws FormatException from
                // double.Parse.
                double.Parse(voltageLevelStr);
            }

            string? batteryTypeStr = cellDict.GetValueFromCellDict("current_VTYPE")?.ToString();
            if (!string.IsNullOrEmpty(batteryTypeStr))
            {
                double.Parse(batteryTypeStr);
            }

            #region 为空检查
            // All twelve cell texts are collected first so that the empty, numeric and order
            // checks can run in that sequence.
            string? OVD = cellDict.GetValueFromCellDict("current_OVD")?.ToString();
            string? CLV = cellDict.GetValueFromCellDict("current_CLV")?.ToString();
            string? OVR = cellDict.GetValueFromCellDict("current_OVR")?.ToString();

            string? ECV = cellDict.GetValueFromCellDict("current_ECV")?.ToString();
            string? BCV = cellDict.GetValueFromCellDict("current_BCV")?.ToString();
            string? FCV = cellDict.GetValueFromCellDict("current_FCV")?.ToString();
            string? BVR = cellDict.GetValueFromCellDict("current_BVR")?.ToString();

            string? LVR = cellDict.GetValueFromCellDict("current_LVR")?.ToString();
            string? UVR = cellDict.GetValueFromCellDict("current_UVR")?.ToString();
            string? UVW = cellDict.GetValueFromCellDict("current_UVW")?.ToString();
            string? LVD = cellDict.GetValueFromCellDict("current_LVD")?.ToString();
            string? DLV = cellDict.GetValueFromCellDict("current_DLV")?.ToString();

            // Each message fills the Dict_String_Template_CanNot_Empty template with the point's
            // name, and the first empty threshold stops the check.
            ThrowHelper.CheckNullOrEmpty(OVD, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, pointDict!["OVD"].Name));
            ThrowHelper.CheckNullOrEmpty(CLV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, pointDict!["CLV"].Name));
            ThrowHelper.CheckNullOrEmpty(OVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, pointDict!["OVR"].Name));

            ThrowHelper.CheckNullOrEmpty(ECV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, pointDict!["ECV"].Name));
            ThrowHelper.CheckNullOrEmpty(BCV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, pointDict!["BCV"].Name));
            ThrowHelper.CheckNullOrEmpty(FCV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, pointDict!["FCV"].Name));
            ThrowHelper.CheckNullOrEmpty(BVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, pointDict!["BVR"].Name));

            ThrowHelper.CheckNullOrEmpty(LVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, pointDict!["LVR"].Name));
            ThrowHelper.CheckNullOrEmpty(UVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, pointDict!["UVR"].Name));
            ThrowHelper.CheckNullOrEmpty(UVW, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, pointDict!["UVW"].Name));
            ThrowHelper.CheckNullOrEmpty(LVD, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, pointDict!["LVD"].Name));
            ThrowHelper.CheckNullOrEmpty(DLV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, pointDict!["DLV"].Name));
            #endregion

            #region 数字检查
            // CheckNumber returns the parsed value, which the order checks below compare.
            double cOVD = ThrowHelper.CheckNumber(OVD, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!, pointDict!["OVD"].Name));
            double cCLV = ThrowHelper.CheckNumber(CLV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!, pointDict!["CLV"].Name));
            double cOVR = ThrowHelper.CheckNumber(OVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!, pointDict!["OVR"].Name));

            double cECV = ThrowHelper.CheckNumber(ECV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!, pointDict!["ECV"].Name));
            double cBCV = ThrowHelper.CheckNumber(BCV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!, pointDict!["BCV"].Name));
            double cFCV = ThrowHelper.CheckNumber(FCV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!, pointDict!["FCV"].Name));
            double cBVR = ThrowHelper.CheckNumber(BVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!, pointDict!["BVR"].Name));

            double cLVR = ThrowHelper.CheckNumber(LVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!, pointDict!["LVR"].Name));
            double cUVR = ThrowHelper.CheckNumber(UVR, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!, pointDict!["UVR"].Name));
            double cUVW = ThrowHelper.CheckNumber(UVW, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!, pointDict!["UVW"].Name));
            double cLVD = ThrowHelper.CheckNumber(LVD, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!, pointDict!["LVD"].Name));
            double cDLV = ThrowHelper.CheckNumber(DLV, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!, pointDict!["DLV"].Name));
            #endregion

            #region 范围检查
            // The thresholds must keep a strict chain on the charge side: OVD > CLV ≥ ECV ≥ BCV ≥
            // FCV > BVR. For example OVD 16.0, CLV 15.5, ECV 14.6, BCV 14.4, FCV 13.8 and BVR 13.2
            // passes, but FCV equal to BVR fails the last strict step.
            if (!(cOVD > cCLV && cCLV >= cECV && cECV >= cBCV && cBCV >= cFCV && cFCV > cBVR))
            {
                throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Charging_Limit")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Equilibrium_Voltage")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Voltage")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Floating_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}");
            }

            // The overvoltage reconnect point must be strictly below the disconnect point: OVD
            // 16.0 with OVR 15.0 passes, while OVR 16.0 fails.
            if (!(cOVD > cOVR))
            {
                throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Overpressure_Disconnect_Recover_Voltage")}");
            }

            // The low-voltage recovery must lie strictly above the disconnect, and the disconnect
            // must be at or above the discharge limit. With a 12V set of LVR 12.6, LVD 11.1 and
            // DLV 10.6 this passes.
            if (!(cLVR > cLVD && cLVD >= cDLV))
            {
                throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnection")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");
            }

            // UVR 12.2, UVW 12.0 and DLV 10.6 pass, since 12.2 > 12.0 and 12.0 ≥ 10.6.
            if (!(cUVR > cUVW && cUVW >= cDLV))
            {
                throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm_Recovery")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Undervoltage_Alarm")}≥{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Discharge_Limits")}");
            }

            // This links the charge chain to the discharge chain, so BVR > LVR > LVD ≥ DLV and UVR
            // > UVW ≥ DLV hold together.
            if (!(cBVR > cLVR))
            {
                throw new VerifyException($"{Language.Resources.Text_Test_Not_Pass}{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Hoist_Recover_Voltage")}＞{Application.Current.FindResourceSafe<string>("Text_BatteryContent_Battery_Low_Voltage_Disconnect_Recovery")}");
            }
            #endregion

            #region 值范围检查
            // Unlike the order checks above, which throw on the first failure, every point's range
            // is checked. Each failure is written into that point's info cell, so the user sees
            // every out-of-range value at once. Only the combined result is returned.
            bool failed = false;

            // Writing "|| failed" after the call keeps the await from being short-circuited, so
            // each check runs even after an earlier one failed.
            failed = (await HasUpLoError(OVD, station.Id, realTimeDataCenter, pointManager, stationManager, "OVD", pointDict!, cellDict)) || failed;
            failed = (await HasUpLoError(OVD, station.Id, realTimeDataCenter, pointManager, stationManager, "OVD", pointDict!, cellDict)) || failed;
            failed = (await HasUpLoError(CLV, station.Id, realTimeDataCenter, pointManager, stationManager, "CLV", pointDict!, cellDict)) || failed;
            failed = (await HasUpLoError(OVR, station.Id, realTimeDataCenter, pointManager, stationManager, "OVR", pointDict!, cellDict)) || failed;

            failed = (await HasUpLoError(ECV, station.Id, realTimeDataCenter, pointManager, stationManager, "ECV", pointDict!, cellDict)) || failed;
            failed = (await HasUpLoError(BCV, station.Id, realTimeDataCenter, pointManager, stationManager, "BCV", pointDict!, cellDict)) || failed;
            failed = (await HasUpLoError(FCV, station.Id, realTimeDataCenter, pointManager, stationManager, "FCV", pointDict!, cellDict)) || failed;
            failed = (await HasUpLoError(BVR, station.Id, realTimeDataCenter, pointManager, stationManager, "BVR", pointDict!, cellDict)) || failed;

            failed = (await HasUpLoError(LVR, station.Id, realTimeDataCenter, pointManager, stationManager, "LVR", pointDict!, cellDict)) || failed;
            failed = (await HasUpLoError(UVR, station.Id, realTimeDataCenter, pointManager, stationManager, "UVR", pointDict!, cellDict)) || failed;
            failed = (await HasUpLoError(UVW, station.Id, realTimeDataCenter, pointManager, stationManager, "UVW", pointDict!, cellDict)) || failed;
            failed = (await HasUpLoError(LVD, station.Id, realTimeDataCenter, pointManager, stationManager, "LVD", pointDict!, cellDict)) || failed;
            failed = (await HasUpLoError(DLV, station.Id, realTimeDataCenter, pointManager, stationManager, "DLV", pointDict!, cellDict)) || failed;

            // true means every threshold was in range, which Write and Import need before they
            // continue to VerifyCore4.
            return !failed;
            #endregion

            // This turns the VerifyException from the range check into a flag plus a message in
            // the info_ cell, so that one bad value does not stop the others from being checked.
            static async Task<bool> HasUpLoError(string? value, Guid id, RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager, string pointId, Dictionary<string, CollectionPoint2> pointDict, Dictionary<string, PointCell> cellDict)
            {
                // Only VerifyException is turned into a flag; any other exception still propagates
                // to the caller.
                bool hasError = false;
                try
                {
                    await VerifyHelper.VerifyUpLo3(value, id, realTimeDataCenter, pointManager, stationManager, pointId, pointDict);
                }
                catch (VerifyException ex)
                {
                    hasError = true;
                    // The message goes into the point's info cell in the table, next to the value
                    // it refers to.
                    if (cellDict.TryGetValue($"info_{pointId}", out var cell))
                    {
                        cell.Value = ex.Message;
                    }
                }
                // A cell without an info entry still counts as an error; only the message is lost.
                return hasError;
            }
        }

        /// <summary>
        /// Precheck for Write and Reset: both level and type must be present, and User cannot be
        /// combined with Auto. It returns true or throws.
        /// </summary>
        private bool VerifyCore2()
        {
            #region 电压值
            CollectionPoint2 cpLevel = pointDict["VLEVEL"];
            string? voltageLevelStr = cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString();
            // An empty cell becomes null so that CheckNull can report it with the point's name.
            double? voltageLevel = string.IsNullOrEmpty(voltageLevelStr) ? null : double.Parse(voltageLevelStr);
            #endregion
            #region 电池类型
            CollectionPoint2 cpType = pointDict["VTYPE"];
            string? batteryTypeStr = cellDict.GetValueFromCellDict("current_VTYPE")?.ToString();
            // A non-empty cell that is not a number still throws FormatException from
            // double.Parse.
            double? batteryType = string.IsNullOrEmpty(batteryTypeStr) ? null : double.Parse(batteryTypeStr);
            #endregion

            // The level is checked first, so with both empty only the level message is shown.
            ThrowHelper.CheckNull(voltageLevel, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, cpLevel.Name));
            ThrowHelper.CheckNull(batteryType, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, cpType.Name));
            // A custom (User) battery type is not allowed together with the Auto voltage level.
            // The same pairing is hidden in the type list whenever the level is Auto.
            if (PointMapper.CheckIsAutoLevel(voltageLevel, cpLevel) && PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
            {
                throw new VerifyException(Language.Resources.Err_Battery_Type_Can_Not_Be_Custom);
            }
            // Every failure is an exception, so the precheck returns true whenever it returns at
            // all.
            return true;
        }

        /// <summary>
        /// 校验范围值是否超过数据类型的范围
        /// </summary>
        /// <returns></returns>
        /// <exception cref="VerifyException"></exception>
        private async Task<bool> VerifyCore3()
        {
            // The level key is the caption in the default column, the same one WriteCore uses, so
            // the checked defaults match those a reset writes.
            string? voltageLevel = cellDict["default_VLEVEL"].Value?.ToString();

            var cpType = pointDict["VTYPE"];
            // The type cell must hold a number; an empty one makes double.Parse throw
            // ArgumentNullException.
            double batteryType = double.Parse(cellDict.GetValueFromCellDict("current_VTYPE")?.ToString());

            // The type caption is requested in zh-Hans to match the table keys, as in the other
            // default lookups.
            Dictionary<string, double?> dv = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans"), voltageLevel);
            if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
            {
                // A reset needs all 13 defaults, the 12 thresholds plus tempcmpcoe. If the type
                // and level table leaves any one null, the reset is refused rather than writing a
                // partial set.
                if (dv.Values.Count(i => i.HasValue) != 13)
                {
                    throw new VerifyException(Language.Resources.Err_Not_Have_Default_Value_In_Current_Battery_Settings);
                }
            }
            else
            {
                if (dv.Values.Count(i => i.HasValue) != 13)
                {
                    throw new VerifyException(Language.Resources.Err_Not_Have_Default_Value_In_Current_Battery_Settings);
                }
            }

            // Unlike VerifyCore, the first out-of-range default throws and ends the reset; nothing
            // is collected into info cells. A null default would be formatted as an empty string,
            // but the count of 13 above already rules that out.
            await VerifyHelper.VerifyUpLo2($"{dv["OVD"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "OVD", pointDict!);
            // Reset checks the computed defaults against the point ranges, not the cell values,
            // because those defaults are what WriteCore(true) writes.
            await VerifyHelper.VerifyUpLo2($"{dv["CLV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "CLV", pointDict!);
            await VerifyHelper.VerifyUpLo2($"{dv["OVR"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "OVR", pointDict!);

            await VerifyHelper.VerifyUpLo2($"{dv["ECV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "ECV", pointDict!);
            await VerifyHelper.VerifyUpLo2($"{dv["BCV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "BCV", pointDict!);
            await VerifyHelper.VerifyUpLo2($"{dv["FCV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "FCV", pointDict!);
            await VerifyHelper.VerifyUpLo2($"{dv["BVR"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "BVR", pointDict!);

            await VerifyHelper.VerifyUpLo2($"{dv["LVR"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "LVR", pointDict!);
            await VerifyHelper.VerifyUpLo2($"{dv["UVR"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "UVR", pointDict!);
            await VerifyHelper.VerifyUpLo2($"{dv["UVW"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "UVW", pointDict!);
            await VerifyHelper.VerifyUpLo2($"{dv["LVD"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "LVD", pointDict!);
            await VerifyHelper.VerifyUpLo2($"{dv["DLV"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "DLV", pointDict!);

            // The compensation default is checked too, since WriteCore(true) writes it.
            await VerifyHelper.VerifyUpLo2($"{dv["tempcmpcoe"]}", station.Id, realTimeDataCenter, pointManager, stationManager, "tempcmpcoe", pointDict!);

            // Every failure throws, so Reset ignores the result and relies on the exception.
            return true;
        }

        /// <summary>
        /// Checks the compensation cell on Write and Import: present, numeric and in range, with a
        /// range failure written into info_tempcmpcoe.
        /// </summary>
        private async Task<bool> VerifyCore4()
        {
            // This holds the compensation point, whose Name is used in the empty-value message.
            var cpType = pointDict["tempcmpcoe"];
            string? tempcmpcoe = cellDict.GetValueFromCellDict("current_tempcmpcoe")?.ToString();
            // The empty-value message names the point, while the number message below uses a
            // separate resource text.
            ThrowHelper.CheckNull(tempcmpcoe, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")!, cpType.Name));
            // A non-numeric value throws here, before the range check runs.
            ThrowHelper.CheckNumber(tempcmpcoe, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Must_Be_Number")!, Application.Current.FindResourceSafe<string>("Text_BatteryContent_Temperature_Compensation_Factor")));

            bool failed = false;
            // Only one point is checked, so the result is just the negated error flag of that
            // check.
            failed = (await HasUpLoError(tempcmpcoe, station.Id, realTimeDataCenter, pointManager, stationManager, "tempcmpcoe", pointDict!, cellDict)) || failed;
            return !failed;

            // The same helper as in VerifyCore: a range error becomes a flag plus a message in the
            // point's info cell.
            static async Task<bool> HasUpLoError(string? value, Guid id, RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager, string pointId, Dictionary<string, CollectionPoint2> pointDict, Dictionary<string, PointCell> cellDict)
            {
                bool hasError = false;
                try
                {
                    await VerifyHelper.VerifyUpLo3(value, id, realTimeDataCenter, pointManager, stationManager, pointId, pointDict);
                }
                catch (VerifyException ex)
                {
                    hasError = true;
                    if (cellDict.TryGetValue($"info_{pointId}", out var cell))
                    {
                        cell.Value = ex.Message;
                    }
                }
                return hasError;
            }
        }
        #endregion
        /// <summary>
        /// Fills every cell from the device. It reads the model limitation value, the type, the
        /// level, the detected level and the limit, then refilters the type and level lists, sets
        /// the editable state, and last reads each remaining battery point while filling its
        /// default. The callers clear the four flags first, so the cell changes here neither run
        /// the change handlers nor replace values with defaults.
        /// </summary>
        private async Task ReadCore()
        {
            Guid id = station.Id;
            // ModelLimitations is read first so that ReadCore2 can apply it to each cell.
            var productValue = await StationManagerExtensions.ReadOne(id, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

            #region 电池类型
            CollectionPoint2 cpType = pointDict["VTYPE"];
            // A failed read throws from the station manager and ends ReadCore before any later
            // cell is touched.
            RawPointData? data = await stationManager.Read(id, cpType);

            var cpTypeCell = cellDict["current_VTYPE"];
            // ReadCore2 puts the raw reading into the cell, taking the model limitation value into
            // account.
            PointsViewModelExtensions.ReadCore2(data, cpType, cpTypeCell, productValue);
            // If GetData yields null, Convert.ChangeType throws for double, which ends the read
            // here.
            double batteryType = (double)Convert.ChangeType(data.GetData(out var _), typeof(double));
            // The default type caption follows the UI language, and User is shown as SLA.
            string? current_VTYPE_T = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, cpType, Application.Current.GetCurrentLang());
            cellDict["default_VTYPE"].Value = current_VTYPE_T;
            #endregion

            #region 电压值
            CollectionPoint2 cpLevel = pointDict["VLEVEL"];
            // The level is read before the detected level and the limit, but its cell is filled
            // only after them.
            var cpLevelRdata = await stationManager.Read(id, cpLevel);
            var cpLevelCell = cellDict["current_VLEVEL"];
            // The numeric level code decides both the Auto test and the type filter below.
            double voltageLevel = (double)Convert.ChangeType(cpLevelRdata.GetData(out var _), typeof(double));

            //获取电压值
            {
                // crtrattedbatvolt is the detected level that is shown when the level is Auto.
                // VLEVELFilter is the highest level offered in the level list.
                CollectionPoint2 _point_VLEVEL_Filter = pointDict["crtrattedbatvolt"];
                RawPointData _rdata_VLEVEL_Filter = await stationManager.Read(id, _point_VLEVEL_Filter);
                // The detected level is stored in the shared field, so later level changes can
                // still show Auto as a real value.
                actual_voltageLevel = (double)Convert.ChangeType(_rdata_VLEVEL_Filter.GetData(out var _), typeof(double));
            }
            {
                CollectionPoint2 _point_VLEVEL_Filter = pointDict["VLEVELFilter"];
                RawPointData _rdata_VLEVEL_Filter = await stationManager.Read(id, _point_VLEVEL_Filter);
                // The limit is stored in the shared field, where the list filters in this method
                // and in BatteryTypeChanged read it.
                vlevel_filter = (double)Convert.ChangeType(_rdata_VLEVEL_Filter.GetData(out var _), typeof(double));
            }

            // The level must be read before the type list is filtered, because the Auto level
            // hides the User type.
            PointsViewModelExtensions.ReadCore2(cpLevelRdata, cpLevel, cpLevelCell, productValue);
            // For Auto the caption is that of the detected level, and it stays empty when no
            // caption matches.
            string? current_VLEVEL_T = PointMapper.LevelToDisplay(voltageLevel, actual_voltageLevel, cpLevel, Application.Current.GetCurrentLang());

            // This caption becomes the level key for the defaults below and later for WriteCore
            // and VerifyCore3.
            cellDict["default_VLEVEL"].Value = current_VLEVEL_T;

            // The cell gets the numeric code after ReadCore2, so the list refilter below selects
            // the matching item by value.
            cpLevelCell.Value = voltageLevel;
            try
            {
                // The type command is disabled while its cell is nulled and restored.
                batteryTypeTextCanUpdate = false;

                var _value = cpTypeCell.Value;
                // Nulling before the rebuild lets the combo reselect the type once the new item
                // set is in place.
                cpTypeCell.Value = null;

                // Same rule as in VoltageLevelChanged: an Auto level removes User from the type
                // list.
                if (PointMapper.CheckIsAutoLevel(voltageLevel, cpLevel))
                {
                    Application.Current.Invoke(() =>
                    {
                        cpTypeCell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeFilter(i.CaptionZHCN));
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
                else
                {
                    Application.Current.Invoke(() =>
                    {
                        cpTypeCell.ValueDescriptions?.RePresent(i => true);
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }

                // The old value is put back through the same Invoke helper as the rebuild.
                Application.Current.Invoke(() => cpTypeCell.Value = _value);
            }
            finally
            {
                batteryTypeTextCanUpdate = true;
            }
            try
            {
                // The level command is disabled while the level list is rebuilt and its value
                // restored.
                voltageLevelTextCanUpdate = false;

                var _value = cpLevelCell.Value;
                cpLevelCell.Value = null;

                // Same three-way rule as in BatteryTypeChanged: limit with Auto for normal types,
                // limit without Auto for User, the full list otherwise.
                if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
                {
                    Application.Current.Invoke(() =>
                    {
                        cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter(i.CaptionZHCN, vlevel_filter));
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
                else if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                {
                    Application.Current.Invoke(() =>
                    {
                        cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter2(i.CaptionZHCN, vlevel_filter));
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
                else
                {
                    Application.Current.Invoke(() =>
                    {
                        cpLevelCell.ValueDescriptions?.RePresent(i => true);
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }

                // Unlike BatteryTypeChanged, a level no longer in the list is simply restored
                // without setting ValueText.
                Application.Current.Invoke(() => cpLevelCell.Value = _value);
            }
            finally
            {
                voltageLevelTextCanUpdate = true;
            }
            #endregion

            // Types that are neither User nor normal leave the enable state of the cells
            // unchanged.
            if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
            {
                Set12BatteryEnable(true);
                SetTempCmpcoeEnable(true);
            }
            else if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
            {
                Set12BatteryEnable(false);
                SetTempCmpcoeEnable(true);
            }

            // These defaults fill the default column of every other lithium point in the loop
            // below.
            Dictionary<string, double?> dv = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans"), current_VLEVEL_T);
            foreach (var point in pointDict!.Values)
            {
                // The type and level are handled above, and the rest are read one by one, filling
                // their defaults.
                if (point.PointId is ("VLEVEL" or "VTYPE"))
                {
                    continue;
                }
                if (point.PointId.IsInLithiumBatteryPoints())
                {
                    // Each lithium point other than VLEVEL and VTYPE must have its id in the
                    // default table, or dv's indexer throws KeyNotFoundException.
                    if (cellDict.TryGetValue($"default_{point.PointId}", out var c3))
                    {
                        // The default is formatted with the point's own Decimals, and a null
                        // default clears the cell.
                        c3.Value = dv[point.PointId]?.ToString(CollectionPointExtension.DecimalsToFormatString(point.Decimals));
                    }

                    // A point with no current cell gets its default but is not read from the
                    // device.
                    if (!cellDict.TryGetValue($"current_{point.PointId}", out var cell))
                    {
                        continue;
                    }
                    // Each remaining point is read with its own call, so a failure on one point
                    // stops the points after it.
                    PointsViewModelExtensions.ReadCore2(await stationManager.Read(id, point), point, cell, productValue);
                }
            }
        }
        #region 导入导出

        /// <summary>
        /// 复制远方的值到批量界面
        /// </summary>
        /// <returns></returns>
        public async Task<List<(string title, string value, string description, string defaultValue)>> Export()
        {
            // The tuples are returned as the declared result type; C# converts tuples by position,
            // so pointId, name, value text and unit fill the four declared slots in that order.
            List<(string pointId, string pointName, string value, string unit)> points = [];
            try
            {
                // All four flags are cleared for the whole export, as the cells are rewritten
                // while the values are collected.
                voltageLevelTextCanUpdate = false;
                batteryTypeTextCanUpdate = false;
                voltageLevelTextCanUpdate2 = false;
                batteryTypeTextCanUpdate2 = false;

                Guid id = station.Id;
                // Export does not suspend polling or open a progress dialog; it reads the device
                // directly.
                var productValue = await StationManagerExtensions.ReadOne(id, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);
                #region 电池类型
                CollectionPoint2 cpType = pointDict["VTYPE"];
                // A failed read ends the export with an exception, and no partial list is
                // returned.
                var data = await stationManager.Read(id, cpType);
                var cpTypeCell = cellDict["current_VTYPE"];

                // Export reads live device values and refreshes filters and defaults as ReadCore
                // does, but it returns the text rows instead of only updating cells.
                points.Add((cpType.PointId, cpType.Name, PointsViewModelExtensions.ReadCore2ToString(data, cpType, cpTypeCell, productValue), cpType.Unit));

                // As in ReadCore, a null reading makes the conversion to double throw.
                double batteryType = (double)Convert.ChangeType(data.GetData(out var _), typeof(double));
                string? current_VTYPE_T = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, cpType, Application.Current.GetCurrentLang());
                // The default type caption is refreshed here too, so the table matches what was
                // exported.
                cellDict["default_VTYPE"].Value = current_VTYPE_T;
                #endregion

                #region 电压值
                CollectionPoint2 cpLevel = pointDict["VLEVEL"];
                var cpLevelRdata = await stationManager.Read(id, cpLevel);
                var cpLevelCell = cellDict["current_VLEVEL"];
                double voltageLevel = (double)Convert.ChangeType(cpLevelRdata.GetData(out var _), typeof(double));

                //获取电压值
                {
                    CollectionPoint2 _point_VLEVEL_Filter = pointDict["crtrattedbatvolt"];
                    RawPointData _rdata_VLEVEL_Filter = await stationManager.Read(id, _point_VLEVEL_Filter);
                    // The detected level and the limit are stored in the shared fields, exactly as
                    // in ReadCore.
                    actual_voltageLevel = (double)Convert.ChangeType(_rdata_VLEVEL_Filter.GetData(out var _), typeof(double));
                }
                {
                    CollectionPoint2 _point_VLEVEL_Filter = pointDict["VLEVELFilter"];
                    RawPointData _rdata_VLEVEL_Filter = await stationManager.Read(id, _point_VLEVEL_Filter);
                    vlevel_filter = (double)Convert.ChangeType(_rdata_VLEVEL_Filter.GetData(out var _), typeof(double));
                }

                // The level row is added after the type row and before the other points, so the
                // export order is type, level, then the rest.
                points.Add((cpLevel.PointId, cpLevel.Name, PointsViewModelExtensions.ReadCore2ToString(cpLevelRdata, cpLevel, cpLevelCell, productValue), cpLevel.Unit));

                string? current_VLEVEL_T = PointMapper.LevelToDisplay(voltageLevel, actual_voltageLevel, cpLevel, Application.Current.GetCurrentLang());

                // The default level cell gets the same caption ReadCore would set.
                cellDict["default_VLEVEL"].Value = current_VLEVEL_T;

                // The numeric code goes into the level cell so that the rebuild below reselects
                // the matching item.
                cpLevelCell.Value = voltageLevel;

                // Same type list refilter as in ReadCore, driven by the Auto test.
                try
                {
                    batteryTypeTextCanUpdate = false;
                    var _value = cpTypeCell.Value;
                    cpTypeCell.Value = null;
                    if (PointMapper.CheckIsAutoLevel(voltageLevel, cpLevel))
                    {
                        Application.Current.Invoke(() =>
                        {
                            cpTypeCell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeFilter(i.CaptionZHCN));
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    else
                    {
                        Application.Current.Invoke(() =>
                        {
                            cpTypeCell.ValueDescriptions?.RePresent(i => true);
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    Application.Current.Invoke(() => cpTypeCell.Value = _value);
                }
                finally
                {
                    batteryTypeTextCanUpdate = true;
                }

                // Same level list refilter as in ReadCore, driven by the battery type.
                try
                {
                    voltageLevelTextCanUpdate = false;
                    var _value = cpLevelCell.Value;
                    cpLevelCell.Value = null;
                    if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
                    {
                        Application.Current.Invoke(() =>
                        {
                            cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter(i.CaptionZHCN, vlevel_filter));
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    else if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                    {
                        Application.Current.Invoke(() =>
                        {
                            cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter2(i.CaptionZHCN, vlevel_filter));
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    else
                    {
                        Application.Current.Invoke(() =>
                        {
                            cpLevelCell.ValueDescriptions?.RePresent(i => true);
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }

                    Application.Current.Invoke(() => cpLevelCell.Value = _value);
                }
                finally
                {
                    voltageLevelTextCanUpdate = true;
                }
                #endregion

                // The editable state is updated from the device's type, as ReadCore does.
                if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                {
                    Set12BatteryEnable(true);
                    SetTempCmpcoeEnable(true);
                }
                else if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
                {
                    Set12BatteryEnable(false);
                    SetTempCmpcoeEnable(true);
                }

                Dictionary<string, double?> dv = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans"), current_VLEVEL_T);

                // Only lithium points with a current cell are exported, skipping VLEVEL and VTYPE,
                // which were added above.
                foreach (var point in pointDict!.Values)
                {
                    if (point.PointId is ("VLEVEL" or "VTYPE"))
                    {
                        continue;
                    }
                    if (point.PointId.IsInLithiumBatteryPoints())
                    {
                        // Points without a current cell are left out of the exported list.
                        if (cellDict.TryGetValue($"current_{point.PointId}", out var cell))
                        {
                            // Each exported point is read live from the device, one call per
                            // point.
                            var data2 = await stationManager.Read(id, point);
                            // ReadCore2ToString fills the cell as well as returning the text, so
                            // the table shows the exported values.
                            points.Add((point.PointId, point.Name, PointsViewModelExtensions.ReadCore2ToString(data2, point, cell, productValue), point.Unit));
                        }
                    }
                }
                // The finally block below restores all four flags before the list reaches the
                // caller.
                return points;
            }
            finally
            {
                // The flags come back even when a read throws, so the handlers work again after a
                // failed export.
                voltageLevelTextCanUpdate = true;
                batteryTypeTextCanUpdate = true;
                voltageLevelTextCanUpdate2 = true;
                batteryTypeTextCanUpdate2 = true;
            }
        }
        /// <summary>
        /// 导入值，校验后写入远方
        /// </summary>
        /// <returns></returns>
        /// <exception cref="VerifyException"></exception>
        public async Task Import(string language, IDictionary<string, string> values)
        {
            // Fills the cells from an imported set of captions, checking each value against its
            // range before using it, then runs the same checks, write and read-back as Write.
            // values is keyed by point id and language names the captions' language.
            var id = station.Id;
            // With no points for the station, the import ends with only a warning, before anything
            // is read or written.
            if (!pointManager.TryGetPoints2(id, out var _, out var _, out var _, out var _, out var _))
            {
                logger.LogWarning("Station<{station}> do not has points.", station.Name);
                return;
            }

            try
            {
                // The flags stay cleared while the imported values are put into the cells, so no
                // handler replaces them with defaults.
                voltageLevelTextCanUpdate = false;
                batteryTypeTextCanUpdate = false;
                voltageLevelTextCanUpdate2 = false;
                batteryTypeTextCanUpdate2 = false;

                // The model limitation value is read from the device and used when filling each
                // cell, as in ReadCore.
                var productValue = await StationManagerExtensions.ReadOne(id, i => i.PointId == "ModelLimitations", realTimeDataCenter, pointManager, stationManager);

                #region 电池类型
                // The type is imported first because the level list filter depends on it.
                CollectionPoint2 cpType = pointDict["VTYPE"];
                PointCell cpTypeCell;
                double batteryType;
                {
                    // Imported text may carry the unit, and it is cut at the first occurrence of
                    // the unit before the description lookup. A missing key in values throws
                    // KeyNotFoundException.
                    string value2 = values["VTYPE"];
                    if (!string.IsNullOrEmpty(cpType.Unit))
                    {
                        // Only the text before the first occurrence of the unit is kept; with unit
                        // "V", "12V" becomes "12", and text without the unit is kept whole.
                        var x = value2.IndexOf(cpType.Unit);
                        // x < 0 means the unit was not found, so the full string is used.
                        value2 = value2[..(x < 0 ? value2.Length : x)];
                    }
                    // The caption in the file's language is looked up in the point's descriptions
                    // and replaced by its value.
                    value2 = cpType.GetValueByDescription(value2, language)!;
                    // Each imported value is range-checked before it touches a cell, so a bad file
                    // stops the import before anything is written.
                    await VerifyHelper.VerifyUpLo3(value2, id, realTimeDataCenter, pointManager, stationManager, cpType);
                    // The imported text is turned into raw point data with the point's data type,
                    // bit array, control formula and poll formula, the same inputs a device
                    // reading uses.
                    DataType type = cpType.DataType;
                    string? v = value2;
                    var bitArray = cpType.BitArray is not null ? new BitArrayBox(cpType.BitArray, cpType.BitArrayDescription2).ToItem() : null;
                    string? ctrlFormula = cpType.ControlFormula;
                    // RawPointData.FromString builds the data from text, so the cell can be filled
                    // through ReadCore2 as if the value had been read.
                    var data = RawPointData.FromString(type, v, bitArray, ctrlFormula, cpType.PollFormula);
                    cpTypeCell = cellDict["current_VTYPE"];
                    // Only the cell changes here; nothing is sent to the device until the write at
                    // the end.
                    PointsViewModelExtensions.ReadCore2(data, cpType, cpTypeCell, productValue);

                    // The type code converted from the imported data decides the filters, the
                    // editable state and the defaults below.
                    batteryType = (double)Convert.ChangeType(data.GetData(out var _), typeof(double));
                    string? current_VTYPE_T = PointMapper.BatteryTypeToDisplayOrDefault(batteryType, cpType, Application.Current.GetCurrentLang());
                    // The default type caption follows the UI language and shows User as SLA.
                    cellDict["default_VTYPE"].Value = current_VTYPE_T;
                }
                #endregion

                #region 电压值 
                CollectionPoint2 cpLevel = pointDict["VLEVEL"];
                PointCell cpLevelCell;
                double voltageLevel;
                {
                    // values must contain "VLEVEL"; a missing key throws before any cell is
                    // changed for the level.
                    string value2 = values["VLEVEL"];
                    if (!string.IsNullOrEmpty(cpLevel.Unit))
                    {
                        var x = value2.IndexOf(cpLevel.Unit);
                        value2 = value2[..(x < 0 ? value2.Length : x)];
                    }
                    // The level caption in the file, such as "Auto" or "24V", becomes its raw code
                    // here.
                    value2 = cpLevel.GetValueByDescription(value2, language)!;
                    // An imported level outside the point's range throws and stops the import.
                    await VerifyHelper.VerifyUpLo3(value2, id, realTimeDataCenter, pointManager, stationManager, cpLevel);
                    DataType type = cpLevel.DataType;
                    string? v = value2;
                    var bitArray = cpLevel.BitArray is not null ? new BitArrayBox(cpLevel.BitArray, cpLevel.BitArrayDescription2).ToItem() : null;
                    string? ctrlFormula = cpLevel.ControlFormula;
                    // The level data is built from the imported text, not read from the device.
                    var data = RawPointData.FromString(type, v, bitArray, ctrlFormula, cpLevel.PollFormula);
                    cpLevelCell = cellDict["current_VLEVEL"];
                    // The imported level code feeds the Auto test and the default caption below.
                    voltageLevel = (double)Convert.ChangeType(data.GetData(out var _), typeof(double));

                    CollectionPoint2 point_crtrattedbatvolt = pointDict["crtrattedbatvolt"];
                    // The detected level and the limit still come from the device, not from the
                    // file.
                    var data_crtrattedbatvolt = await stationManager.Read(id, point_crtrattedbatvolt);
                    // crtrattedbatvolt is read live, so an imported Auto level shows the detected
                    // level of this controller.
                    actual_voltageLevel = (double)Convert.ChangeType(data_crtrattedbatvolt.GetData(out var _), typeof(double));

                    CollectionPoint2 point_VLEVEL_Filter = pointDict["VLEVELFilter"];
                    var data_VLEVEL_Filter = await stationManager.Read(id, point_VLEVEL_Filter);
                    vlevel_filter = (double)Convert.ChangeType(data_VLEVEL_Filter.GetData(out var _), typeof(double));

                    // The level cell is filled only after the detected level and the limit are
                    // known, matching the order in ReadCore.
                    PointsViewModelExtensions.ReadCore2(data, cpLevel, cpLevelCell, productValue);
                }

                // The level caption for the imported code becomes the key for the defaults and for
                // the later write.
                string? current_VLEVEL_T = PointMapper.LevelToDisplay(voltageLevel, actual_voltageLevel, cpLevel, Application.Current.GetCurrentLang());
                cellDict["default_VLEVEL"].Value = current_VLEVEL_T;

                // The numeric code goes into the cell so that the list rebuild below can reselect
                // it.
                cpLevelCell.Value = voltageLevel;

                // Same type list refilter as in ReadCore, based on the imported level.
                try
                {
                    batteryTypeTextCanUpdate = false;
                    var _value = cpTypeCell.Value;
                    cpTypeCell.Value = null;

                    if (PointMapper.CheckIsAutoLevel(voltageLevel, cpLevel))
                    {
                        Application.Current.Invoke(() =>
                        {
                            cpTypeCell.ValueDescriptions?.RePresent(i => PointMapper.BatteryTypeFilter(i.CaptionZHCN));
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    else
                    {
                        Application.Current.Invoke(() =>
                        {
                            cpTypeCell.ValueDescriptions?.RePresent(i => true);
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    Application.Current.Invoke(() => cpTypeCell.Value = _value);
                }
                finally
                {
                    batteryTypeTextCanUpdate = true;
                }

                // Same level list refilter as in ReadCore, based on the imported type.
                try
                {
                    voltageLevelTextCanUpdate = false;
                    var _value = cpLevelCell.Value;
                    cpLevelCell.Value = null;

                    if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
                    {
                        Application.Current.Invoke(() =>
                        {
                            cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter(i.CaptionZHCN, vlevel_filter));
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    else if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                    {
                        Application.Current.Invoke(() =>
                        {
                            cpLevelCell.ValueDescriptions?.RePresent(i => PointMapper.VoltageLevelFilter2(i.CaptionZHCN, vlevel_filter));
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    else
                    {
                        Application.Current.Invoke(() =>
                        {
                            cpLevelCell.ValueDescriptions?.RePresent(i => true);
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    Application.Current.Invoke(() => cpLevelCell.Value = _value);
                }
                finally
                {
                    voltageLevelTextCanUpdate = true;
                }
                #endregion

                // The editable state follows the imported type.
                if (PointMapper.CheckIsCustomBatteryType(batteryType, cpType))
                {
                    Set12BatteryEnable(true);
                    SetTempCmpcoeEnable(true);
                }
                else if (PointMapper.CheckIsNomalBattery(batteryType, cpType))
                {
                    Set12BatteryEnable(false);
                    SetTempCmpcoeEnable(true);
                }

                // Defaults for the imported type and level fill the default column in the loop
                // below.
                Dictionary<string, double?> dv = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, cpType, "zh-Hans"), current_VLEVEL_T);

                #region 其他点
                // Every lithium point except VLEVEL and VTYPE gets its default and, if it has a
                // current cell, its imported value.
                foreach (var point in pointDict.Values)
                {
                    if (point.PointId is ("VLEVEL" or "VTYPE"))
                    {
                        continue;
                    }
                    // A point without a default cell is still imported if it has a current cell.
                    if (point.PointId.IsInLithiumBatteryPoints() && cellDict.TryGetValue($"default_{point.PointId}", out var c3))
                    {
                        c3.Value = dv[point.PointId]?.ToString(CollectionPointExtension.DecimalsToFormatString(point.Decimals));
                    }
                    // Points outside the lithium list or without a current cell are skipped, and
                    // values does not need entries for them.
                    if (!point.PointId.IsInLithiumBatteryPoints() || !cellDict.TryGetValue($"current_{point.PointId}", out var cell))
                    {
                        continue;
                    }

                    // Each point that passed the test above must have an entry in values, or the
                    // indexer throws.
                    string value2 = values[point.PointId];
                    if (!string.IsNullOrEmpty(point.Unit))
                    {
                        var x = value2.IndexOf(point.Unit);
                        value2 = value2[..(x < 0 ? value2.Length : x)];
                    }
                    // A value with no matching description is handled inside
                    // GetValueByDescription; the result is used as it is returned.
                    value2 = point.GetValueByDescription(value2, language)!;
                    // Each value is range-checked before it reaches its cell, and the first
                    // failure ends the import.
                    await VerifyHelper.VerifyUpLo3(value2, id, realTimeDataCenter, pointManager, stationManager, point);
                    DataType type = point.DataType;
                    string? v = value2;
                    var bitArray = point.BitArray is not null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem() : null;
                    string? ctrlFormula = point.ControlFormula;
                    // The data is built from the imported text in the same way as for the type and
                    // level.
                    var data = RawPointData.FromString(type, v, bitArray, ctrlFormula, point.PollFormula);
                    // The cell is filled as if the value had been read, using the model limitation
                    // value.
                    PointsViewModelExtensions.ReadCore2(data, point, cell, productValue);
                }
                #endregion
            }
            finally
            {
                // The flags are restored before the checks, because VerifyCore and VerifyCore4
                // only read the cells.
                voltageLevelTextCanUpdate = true;
                batteryTypeTextCanUpdate = true;
                voltageLevelTextCanUpdate2 = true;
                batteryTypeTextCanUpdate2 = true;
            }

            #region 写
            // After the cells are filled from the file, the same checks, write and read-back as
            // Write run, without pausing polling.
            try
            {
                // The imported values go through the same order, range and compensation checks as
                // a manual Write.
                bool failed = !await VerifyCore();
                if (!failed)
                {
                    failed = !await VerifyCore4();
                }
                if (failed)
                {
                    throw new VerifyException(Language.Resources.Error_Settings_Verify);
                }
                // false takes the thresholds and compensation factor from the cells just filled by
                // the import.
                await WriteCore(false);

                voltageLevelTextCanUpdate = false;
                batteryTypeTextCanUpdate = false;
                voltageLevelTextCanUpdate2 = false;
                batteryTypeTextCanUpdate2 = false;
                // The cells are cleared after the write so that ReadCore shows the values the
                // device now holds.
                cellDict.CleanValues();
                // The read-back runs with all four flags cleared, so device values are not
                // replaced by defaults.
                await ReadCore();
            }
            finally
            {
                // The flags are restored whether the checks, write or read-back succeeded or
                // threw.
                voltageLevelTextCanUpdate = true;
                batteryTypeTextCanUpdate = true;
                voltageLevelTextCanUpdate2 = true;
                batteryTypeTextCanUpdate2 = true;
            }
            #endregion
        }
        #endregion
    }
}
