/*
 * Drives two live trend charts for the current station: one for numeric readings and one for bit
 * or multi-state values. The user picks points in a popup of tabs built by GetValueGroups or
 * GetStatusGroups from the point manager, and a grid group's tab is narrowed by the live value of
 * its main point. When the popup closes, its Opened flag turns false, which calls GenValueChart or
 * GenStatusChart. These build a new PlotModel with an own Y axis and series per checked point,
 * prefilled from the archive and the latest real-time snapshot, and then publish the series map.
 * UpdateChart slides both 30-minute windows to now and appends one live point per series, so it
 * needs both maps and time axes built first. GetLiveChart resets both selections and both charts
 * in one pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows;
using CoreLib.Wpf.Mvvm;
using System.Windows.Input;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf;
using ValmeTor.Resources.Language;
using System.Collections.ObjectModel;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Windows.Media.Animation;
using IPAddress = System.Net.IPAddress;
using PeanutButter.INI;
using System.Threading;
using System.Net.Sockets;
using OxyPlot;
using ValmeTor.Models;
using ValmeTor.Internals;
using OxyPlot.Legends;
using Autofac;
using FluentModbus;
using Quartz;
using ValmeTor.DataStorage;
using Microsoft.Extensions.Logging;
using MessagePipe;
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Expressive;
using System.Text.Json;
using OxyPlot.Wpf;
using static OxyPlot.Axes.LogarithmicAxis;
using System.Text.Json.Serialization;
using ValmeTor.Views.Controls.OxyplotExtensions;
using System.Net.WebSockets;
using System.Dynamic;
using System.Text.Json.Nodes;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// Most bound properties raise change notification through SetProperty; the two PlotController
    /// properties do not. Plot models, time axes and series maps are replaced whole on each rebuild
    /// rather than edited in place, and UpdateChart only appends to, or trims, the series of the
    /// map most recently published.
    /// </summary>
    class ChartPanelViewModel : BaseViewModel
    {
        /// <summary>
        /// Window length in minutes. Both time axes and the archive query span this many minutes
        /// back from now.
        /// </summary>
        const int TIME_RANGE_MIN = 30;
        /// <summary>
        /// OxyPlot DateTimeAxis values are in days, so this step is 5/1440 of a day: one grid line
        /// every 5 minutes, 6 across the 30-minute window.
        /// </summary>
        const double TIME_MAJOR_STEP = 0.003472222222222222;
        /// <summary>
        /// Negative on purpose, so that now.Add(TIME_RANGE) gives the window start 30 minutes ago.
        /// </summary>
        static readonly TimeSpan TIME_RANGE = TimeSpan.FromMinutes(-TIME_RANGE_MIN);
        /// <summary>
        /// Running count of plotted points, for the debug log only. Each Gen*Plot resets it to
        /// zero. Updates go through Interlocked.
        /// </summary>
        private long pointsNum = 0;
        /// <summary>
        /// Every dependency is required. A null argument fails here rather than at the first chart
        /// update.
        /// </summary>
        public ChartPanelViewModel(PointManager pointManager, Func<Models.Station> getStationFunc,
            RealTimeDataCenter realTimeDataCenter,
           ArchiveDataLiteDbStoreage archiveDataLiteDbStoreage,
            ILogger logger,
            FrameworkElement owner)
        {
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.getStationFunc = getStationFunc ?? throw new ArgumentNullException(nameof(getStationFunc));
            this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
            this.archiveDataLiteDbStoreage = archiveDataLiteDbStoreage ?? throw new ArgumentNullException(nameof(archiveDataLiteDbStoreage));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));

            // Hovering over either chart snaps the tracker to the nearest point without a click.
            NumberChartController = new PlotController();
            NumberChartController.Bind(new OxyMouseEnterGesture(), PlotCommands.HoverSnapTrack);

            StatusChartController = new PlotController();
            StatusChartController.Bind(new OxyMouseEnterGesture(), PlotCommands.HoverSnapTrack);
        }
        

        private readonly PointManager pointManager;
        /// <summary>
        /// GetStation calls this delegate on every access, so one method can read the station
        /// several times, and each read goes back to the delegate.
        /// </summary>
        private readonly Func<Models.Station> getStationFunc;
        private readonly ILogger logger;
        /// <summary>
        /// Used only for the storyboard lookups in the two overflow handlers, and in one of them
        /// also to marshal the work onto its dispatcher.
        /// </summary>
        private readonly FrameworkElement owner;
        private readonly RealTimeDataCenter realTimeDataCenter;
        /// <summary>
        /// Queried by station id and a Unix-millisecond time range. It is read only when a chart is
        /// rebuilt, never on each UpdateChart tick.
        /// </summary>
        private readonly ArchiveDataLiteDbStoreage archiveDataLiteDbStoreage;

        #region 数据图表
        /// <summary>
        /// The two flags below are true only while a group dictionary is being built. During that
        /// time each selection item's getter returns an empty dictionary instead of ValueGroups or
        /// StatusGroups.
        /// </summary>
        private bool selectValueArgsOpened = false;
        private bool loadingValueGroups = false;
        /// <summary>
        /// Filled and emptied by OnSelectedValueChanged as items are checked and unchecked. Its
        /// keys are what SelectValueArgs and GetLiveChart read to restore the checks on rebuilt
        /// items.
        /// </summary>
        private ObservableCollection<SelectedArgsViewModel> selectedValueViewModels = new();
        /// <summary>
        /// Maps a GroupName to its popup tab. It is replaced as a whole by the setter and never
        /// edited in place here.
        /// </summary>
        private Dictionary<string, SelectedArgsTabViewModel> valueGroups = new();
        private PlotModel valueChartModel;
        /// <summary>
        /// The time axis of the current value model, kept so UpdateChart can slide it. It stays
        /// null until GenDefaultValuePlot first runs, and UpdateChart tests for that null.
        /// </summary>
        private DateTimeAxis valueDateTimeAxis;
        /// <summary>
        /// Key is the point id. Each selected point owns its own Y axis and series. UpdateChart
        /// appends live readings through this map.
        /// </summary>
        private Dictionary<string, (LinearAxis axis, XBasedLineSeries line)> valueGroupsCharts = new();
        /// <summary>
        /// Bound two-way to the popup's IsOpen: a close, by OK or by a click away, rebuilds the chart.
        /// </summary>
        public bool SelectValueArgsOpened
        {
            get => selectValueArgsOpened;
            // GenValueChart runs only when SetProperty reports a change and the new value is
            // false. Setting it to true, which opens the popup, never rebuilds the chart.
            set { if (SetProperty(ref selectValueArgsOpened, value) && !value) GenValueChart(); }
        }
        public ObservableCollection<SelectedArgsViewModel> SelectedValueViewModels
        {
            get => selectedValueViewModels;
            // The whole collection can be swapped through this setter, which GetLiveChart does
            // after clearing the old one.
            set => SetProperty(ref selectedValueViewModels, value);
        }
        public Dictionary<string, SelectedArgsTabViewModel> ValueGroups
        {
            get => valueGroups;
            set => SetProperty(ref valueGroups, value);
        }
        public PlotModel ValueChartModel
        {
            get => valueChartModel;
            set => SetProperty(ref valueChartModel, value);
        }

        /// <summary>
        /// The instance built in the constructor carries the hover binding. internal set lets other
        /// code in the assembly assign a different controller, which would have no binding unless
        /// one is added.
        /// </summary>
        public PlotController NumberChartController { get; internal set; }

        /// <summary>
        /// 重置时间范围
        /// </summary>
        public ICommand ValueChartModelTimeAxixResetCommand => new AnotherCommandImplementation(_ =>
        {
            // Each read of this property creates a new command object. ResetAllAxes drops zoom and
            // pan and returns the axes to their Minimum and Maximum, which UpdateChart keeps at
            // the current window. InvalidatePlot(false) redraws without refreshing series data,
            // because no points changed.
            valueChartModel?.ResetAllAxes();
            valueChartModel?.InvalidatePlot(false);
        });

        public ICommand SelectValueArgsCommand => new AnotherCommandImplementation(SelectValueArgs);
        /// <summary>
        /// Closing goes through an async command type, but the handler finishes at once and only
        /// flips the Opened flag.
        /// </summary>
        public ICommand SelectValueArgsClosedCommand => new AsyncAnotherCommandImplementation(SelectValueArgsClosed);
        #endregion

        #region 状态图表
        /// <summary>
        /// This field and the members below mirror the value chart members one for one, and feed
        /// GenStatusChart instead of GenValueChart.
        /// </summary>
        private bool selectStatusArgsOpened = false;
        /// <summary>
        /// Raised by GetStatusGroups for the duration of the build. Items created there read it
        /// through their group getter lambda.
        /// </summary>
        private bool loadingStatusGroups = false;
        private ObservableCollection<SelectedArgsViewModel> selectedStatusViewModels = new();
        private Dictionary<string, SelectedArgsTabViewModel> statusGroups = new();
        private PlotModel statusChartModel;
        private DateTimeAxis statusDateTimeAxis;
        /// <summary>
        /// Same shape as valueGroupsCharts, but with stair-step series, so a state holds flat until
        /// the next reading.
        /// </summary>
        private Dictionary<string, (LinearAxis axis, XBasedStairStepSeries line)> statusGroupsCharts = new();
        /// <summary>
        /// A change to false rebuilds the status chart, and a change to true only opens the popup.
        /// </summary>
        public bool SelectStatusArgsOpened
        {
            get => selectStatusArgsOpened;
            set { if (SetProperty(ref selectStatusArgsOpened, value) && !value) GenStatusChart(); }
        }
        public ObservableCollection<SelectedArgsViewModel> SelectedStatusViewModels
        {
            get => selectedStatusViewModels;
            set => SetProperty(ref selectedStatusViewModels, value);
        }
        public Dictionary<string, SelectedArgsTabViewModel> StatusGroups
        {
            get => statusGroups;
            set => SetProperty(ref statusGroups, value);
        }
        public PlotModel StatusChartModel
        {
            get => statusChartModel;
            set => SetProperty(ref statusChartModel, value);
        }

        public PlotController StatusChartController { get; internal set; }

        /// <summary>
        /// 重置时间范围
        /// </summary>
        public ICommand StatusChartModelTimeAxixResetCommand => new AnotherCommandImplementation(_ =>
        {
            // Same reset as the value chart command, applied to the status model.
            statusChartModel?.ResetAllAxes();
            statusChartModel?.InvalidatePlot(false);
        });

        public ICommand SelectStatusArgsCommand => new AnotherCommandImplementation(SelectStatusArgs);
        public ICommand SelectStatusArgsClosedCommand => new AsyncAnotherCommandImplementation(SelectStatusArgsClosed);
        #endregion


        /// <summary>
        /// 获取站点
        /// </summary>
        private Station? GetStation => getStationFunc();

        /// <summary>
        /// 选择参数
        /// </summary>
        private void SelectValueArgs(object obj)
        {
            // Keys are captured before the clear so the rebuilt groups can restore which items
            // were checked.
            var selectedArgs = SelectedValueViewModels.Select(i => i.Key).ToArray();
            // The collection is bound to the UI, so it is cleared on the dispatcher thread.
            Application.Current.Invoke(SelectedValueViewModels.Clear);

            // Passing the captured keys means every rebuilt item starts checked if its point id
            // was selected before, even when the tab layout changes because a main point's live
            // value moved.
            var groups = GetValueGroups(selectedArgs);
            // Preselects the first tab so the dialog never opens with no tab active.
            if (groups.Any()) groups.First().Value.IsSelected = true;
            // Assigned before the popup opens so it shows the fresh tabs; the previous dictionary
            // and its items are dropped.
            ValueGroups = groups;
            // Opening alone does not touch the chart; the rebuild comes only when the flag returns
            // to false.
            SelectValueArgsOpened = true;
        }

        /// <summary>
        /// 选参关闭后生成图表
        /// </summary>
        private Task SelectValueArgsClosed(object obj)
        {
            // The chart is rebuilt only when the selection dialog closes, not on each checkbox
            // change.
            SelectValueArgsOpened = false;

            // Nothing is awaited. The command type expects a Task, so a completed one is returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// 选择参数
        /// </summary>
        private void SelectStatusArgs(object obj)
        {
            // Same sequence as SelectValueArgs: capture the keys, clear on the UI thread, rebuild
            // the tabs with those keys, select the first tab, then open the popup.
            var selectedArgs = SelectedStatusViewModels.Select(i => i.Key).ToArray();
            Application.Current.Invoke(SelectedStatusViewModels.Clear);

            var groups = GetStatusGroups(selectedArgs);
            if (groups.Any()) groups.First().Value.IsSelected = true;
            StatusGroups = groups;
            SelectStatusArgsOpened = true;
        }

        /// <summary>
        /// 选参关闭后生成图表
        /// </summary>
        private Task SelectStatusArgsClosed(object obj)
        {
            // Turning the flag false runs GenStatusChart through the property setter.
            SelectStatusArgsOpened = false;

            return Task.CompletedTask;
        }

        /// <summary>
        /// 选中数值类型参数改变事件
        /// </summary>
        private void OnSelectedValueChanged(SelectedArgsViewModel selectedArgsView)
        {
            // Checking an item adds it to the selection. Unchecking removes it only if an item
            // with the same key is already present, so removing an unknown item is a no-op.
            if (selectedArgsView.Checked)
            {
                // Checking appends, so SelectedValueViewModels lists the items in the order they
                // were checked. GenValueChart does not use this order; it walks the tabs instead.
                Application.Current.Invoke(() =>
                {
                    SelectedValueViewModels.Add(selectedArgsView);
                });
            }
            else if (selectedValueViewModels.Count(i => i.Key.Equals(selectedArgsView.Key)) > 0)
            {
                Application.Current.Invoke(() =>
                {
                    SelectedValueViewModels.Remove(selectedArgsView);
                });

            }
        }

        /// <summary>
        /// 选中状态类型参数改变事件
        /// </summary>
        private void OnSelectedStatusChanged(SelectedArgsViewModel selectedArgsView)
        {
            // Status counterpart of OnSelectedValueChanged, feeding SelectedStatusViewModels with
            // the same add and remove rules.
            if (selectedArgsView.Checked)
            {
                Application.Current.Invoke(() =>
                {
                    SelectedStatusViewModels.Add(selectedArgsView);
                });
            }
            else if (selectedStatusViewModels.Count(i => i.Key.Equals(selectedArgsView.Key)) > 0)
            {
                Application.Current.Invoke(() =>
                {
                    SelectedStatusViewModels.Remove(selectedArgsView);
                });
            }
        }

        /// <summary>
        /// 选中数值类型参数溢出事件
        /// </summary>
        private void OnSelectedValueOverflow()
        {
            // Plays the note animation when too many values are selected. It does nothing if the
            // owner has no storyboard with this key.
            owner.Invoke(() =>
            {
                // TryFindResource searches the owner, its ancestors and the application resources,
                // and returns null when nothing matches. The type pattern then turns a missing or
                // non-Storyboard resource into a no-op.
                if (owner.TryFindResource("sbValueChart3Note") is Storyboard sb)
                {
                    sb.Begin();
                }
            });
        }

        /// <summary>
        /// 选中状态类型参数溢出事件
        /// </summary>
        private void OnSelectedStatusOverflow()
        {
            Application.Current.Invoke(() =>
            {
                // Same as the value note with its own storyboard key. The resource lookup still
                // starts at owner, though the work is marshalled through Application.Current.
                if (owner.TryFindResource("sbStatusChart3Note") is Storyboard sb)
                {
                    sb.Begin();
                }
            });
        }

        /// <summary>
        /// 获取选参分组
        /// </summary>
        /// <param name="selectedArgs"></param>
        /// <returns></returns>
        private Dictionary<string, SelectedArgsTabViewModel> GetValueGroups(string[] selectedArgs)
        {
            // The try/finally guarantees the loading flag is cleared even if a point lookup
            // throws.
            try
            {
                // Raised before any item exists, so each item's group getter returns an empty
                // dictionary until finally clears the flag. The query below sorts the filtered
                // general and grid points by GroupOrder and groups them by GroupName. A group
                // whose first point is a Grid point is kept only if mainPoints has an IsMain grid
                // point for that GroupName; the first such point per group wins.
                loadingValueGroups = true;

                //监控点位组分类
                if (GetStation != null && pointManager.TryGetPoints2(GetStation.Id, out var __generals, out var __payloads, out var __actions, out var __grids, out var __batteries))
                {
                    //生产点位组->主点位对应
                    var mainPoints = __grids.Where(i => i.IsMain)
                        .GroupBy(i => i.GroupName)//按生产组分类
                        .ToDictionary(i => i.Key, i => i.First());

                    //生产支持分类
                    var groups = __generals.Cast<CollectionPoint2>().Concat(__grids)
                        .Where(i => i.Type != PointType.Info)//不包括信息类点位
                        .Where(i => i.RWRole == RWRole.Read)//仅读取点位
                        .Where(i => i.GroupDisplay)//参与组显示的点位
                        .Where(i => i.PlatformDisplayConfig)//配置显示点位
                        .Where(i => i.ChartDisplay)//图表显示
                        .Where(i => (int)i.DataType >= 2 && (int)i.DataType <= 15)//类型2-15都是数值，不分类位值数值
                        .OrderBy(i => i.GroupOrder)//先分组
                        .GroupBy(i => i.GroupName)
                        //排除生产组越界的点位（防止子点位的序号引用失败）
                        .Where(i => i.First().Type != PointType.Grid || mainPoints.ContainsKey(i.First().GroupName))
                        //按分组生成参数视图
                        .ToDictionary(i => i.Key, i =>
                        {
                            //生产组点位
                            if (i.First().Type == PointType.Grid)
                            {
                                //主点位
                                var mainPoint = mainPoints[i.Key];
                                //判断主点位是否在线
                                if (realTimeDataCenter.TryGetData(GetStation.Id, out var data) && data.TryGetValue(mainPoint.PointId, out var __v))
                                {
                                    // The live value of the main point decides which branch points
                                    // apply.
                                    var main_v = (__v as RawPointData).GetData(out var main_type);
                                    // GetDisplayValue turns the raw reading into its displayed
                                    // form. The interpolated string below then overwrites __v with
                                    // that display value, formats it, and int.TryParse accepts it
                                    // only as a whole number. Example: a displayed 2 gives "2" and
                                    // mainValue 2, while 2.5 gives "2.5", fails, and the tab falls
                                    // back to the main point alone.
                                    var dv = mainPoint.GetDisplayValue(main_v).Value;
                                    //主点位在线，计算主支关系
                                    if (int.TryParse($"{(__v = dv.value)}", out int mainValue))
                                    {
                                        // The real-time snapshot is disposable. It is released
                                        // once the main value has been read.
                                        data?.Dispose();
                                        // Grid tab order: the main point first, then each branch
                                        // point whose GridEnums contains mainValue, sorted by
                                        // VarOrder. Example: with mainValue 2, branch A with
                                        // GridEnums {1,2} and branch B with {3}, the tab lists
                                        // main, A. The main point is excluded from the branch
                                        // part, so it appears only once.
                                        var args = new SelectedArgsTabViewModel
                                        {
                                            Items = new ObservableCollection<SelectedArgsViewModel>(
                                                //生产点位组，优先包含主点位
                                            i.Where(v => v.PointId.Equals(mainPoint.PointId))
                                            .Concat(
                                                i.Where(m => ((GridCollectionPoint)m).GridEnums.Contains(mainValue) && !m.PointId.Equals(mainPoint.PointId))//只包含符合主点位的支点位
                                                .OrderBy(s => s.VarOrder)//支点位
                                            )
                                            .Select(j => new SelectedArgsViewModel(j.PointId, () => loadingValueGroups ? new() : ValueGroups, OnSelectedValueChanged, OnSelectedValueOverflow)
                                            {
                                                GroupTitle = j.GroupName,
                                                Title = j.Name,
                                                Checked = selectedArgs.Contains(j.PointId),
                                                Unit = j.Unit,
                                                ValueFormat = j.GetFormatString(),
                                            })
                                        )
                                        };

                                        return args;
                                    }
                                    //主点位在线，计算主支关系失败-显示主点位
                                    else
                                    {
                                        // The display value did not parse, so no branch can be
                                        // matched and only the main point is offered. The snapshot
                                        // is disposed on this path as well.
                                        data?.Dispose();
                                        var args = new SelectedArgsTabViewModel
                                        {
                                            Items = new ObservableCollection<SelectedArgsViewModel>(
                                                //生产点位组，优先包含主点位
                                            i.Where(v => v.PointId.Equals(mainPoint.PointId))
                                            .Select(j => new SelectedArgsViewModel(j.PointId, () => loadingValueGroups ? new() : ValueGroups, OnSelectedValueChanged, OnSelectedValueOverflow)
                                            {
                                                GroupTitle = j.GroupName,
                                                Title = j.Name,
                                                Checked = selectedArgs.Contains(j.PointId),
                                                Unit = j.Unit,
                                                ValueFormat = j.GetFormatString(),
                                            })
                                        )
                                        };

                                        return args;
                                    }
                                }
                                //主点位离线，取主点位
                                else
                                {
                                    // There was no snapshot, or it had no reading for the main
                                    // point. Without that value no branch is known to apply, so
                                    // again only the main point is offered.
                                    var args = new SelectedArgsTabViewModel
                                    {
                                        Items = new ObservableCollection<SelectedArgsViewModel>(
                                                //生产点位组，优先包含主点位
                                            i.Where(v => v.PointId.Equals(mainPoint.PointId))
                                            .Select(j => new SelectedArgsViewModel(j.PointId, () => loadingValueGroups ? new() : ValueGroups, OnSelectedValueChanged, OnSelectedValueOverflow)
                                            {
                                                GroupTitle = j.GroupName,
                                                Title = j.Name,
                                                Checked = selectedArgs.Contains(j.PointId),
                                                Unit = j.Unit,
                                                ValueFormat = j.GetFormatString(),
                                            })
                                        )
                                    };

                                    // If the main point itself failed the chart filters above,
                                    // this list is empty, and the Items.Any filter below drops the
                                    // tab.
                                    return args;
                                }
                            }
                            //非主支组点位
                            else
                            {
                                // A non-grid group offers every filtered point, in the GroupOrder
                                // order the query sorted them into.
                                var args = new SelectedArgsTabViewModel
                                {
                                    Items = new ObservableCollection<SelectedArgsViewModel>(
                                        i.Select(j => new SelectedArgsViewModel(j.PointId, () => loadingValueGroups ? new() : ValueGroups, OnSelectedValueChanged, OnSelectedValueOverflow)
                                        {
                                            GroupTitle = j.GroupName,
                                            Title = j.Name,
                                            Checked = selectedArgs.Contains(j.PointId),
                                            Unit = j.Unit,
                                            ValueFormat = j.GetFormatString(),
                                        })
                                    )
                                };

                                return args;
                            }
                        })
                        .Where(i => i.Value.Items.Any())
                        .ToDictionary(i => i.Key, i => i.Value);
                    // Empty tabs are removed, so a grid group with nothing to offer never shows as
                    // a blank tab. Keys are GroupName values.
                    return groups;
                }
                // Returns an empty dictionary when there is no station or its points cannot be
                // loaded.
                return new();
            }
            finally 
            {
                // Cleared only after all items exist. From then on their getters return
                // ValueGroups, which still holds the previous dictionary until the caller assigns
                // the new one.
                loadingValueGroups = false;
            }
        }

        /// <summary>
        /// 获取参数分组
        /// </summary>
        /// <param name="selectedArgs"></param>
        /// <returns></returns>
        private Dictionary<string, SelectedArgsTabViewModel> GetStatusGroups(string[] selectedArgs)
        {
            // Mirrors GetValueGroups, but keeps bit and multi-bit points and attaches each point's
            // state description. Unlike the value filter, it has no GroupDisplay condition.
            try
            {
                // Same guard as in GetValueGroups: item getters see an empty dictionary until
                // finally clears the flag.
                loadingStatusGroups = true;
                //监控点位组分类
                if (GetStation != null && pointManager.TryGetPoints2(GetStation.Id, out var __generals, out var __payloads, out var __actions, out var __grids, out var __batteries))
                {
                    //生产点位组->主点位对应
                    var mainPoints = __grids.Where(i => i.IsMain)
                        .GroupBy(i => i.GroupName)//按生产组分类
                        .ToDictionary(i => i.Key, i => i.First());

                    //生产支持分类
                    var groups = __generals.Cast<CollectionPoint2>().Concat(__grids)
                        .Where(i => i.Type != PointType.Info)//不包括信息类点位
                        .Where(i => i.RWRole == RWRole.Read)//仅读取点位
                        .Where(i => i.PlatformDisplayConfig)//配置显示点位
                        .Where(i => i.ChartDisplay)//图表显示
                        .Where(i => i.DataType == DataType.DT_位 || i.DataType == DataType.DT_多位)
                        .OrderBy(i => i.GroupOrder)//先分组
                        .GroupBy(i => i.GroupName)
                        //排除生产组越界的点位（防止子点位的序号引用失败）
                        .Where(i => i.First().Type != PointType.Grid || mainPoints.ContainsKey(i.First().GroupName))
                        //按分组生成参数视图
                        .ToDictionary(i => i.Key, i =>
                        {
                            //生产组点位
                            if (i.First().Type == PointType.Grid)
                            {
                                //主点位
                                var mainPoint = mainPoints[i.Key];
                                //判断主点位是否在线
                                if (realTimeDataCenter.TryGetData(GetStation.Id, out var data) && data.TryGetValue(mainPoint.PointId, out var __v))
                                {
                                    // Same main-point test as for value groups: the main point's
                                    // display value must print as a whole number before branch
                                    // points can be picked by GridEnums.
                                    var main_v = (__v as RawPointData).GetData(out var main_type);
                                    var dv = mainPoint.GetDisplayValue(main_v).Value;
                                    //主点位在线，计算主支关系
                                    if (int.TryParse($"{(__v = dv.value)}", out int mainValue))
                                    {
                                        data?.Dispose();
                                        // Status items also carry Description.
                                        // GenDefaultStatusPlot uses it for the axis range, for the
                                        // tick labels and for the tracker data.
                                        var args = new SelectedArgsTabViewModel
                                        {
                                            Items = new ObservableCollection<SelectedArgsViewModel>(
                                                //生产点位组，优先包含主点位
                                            i.Where(v => v.PointId.Equals(mainPoint.PointId))
                                            .Concat(
                                                i.Where(m => ((GridCollectionPoint)m).GridEnums.Contains(mainValue) && !m.PointId.Equals(mainPoint.PointId))//只包含符合主点位的支点位
                                                .OrderBy(s => s.VarOrder)//支点位
                                            )
                                            .Select(j => new SelectedArgsViewModel(j.PointId, () => loadingStatusGroups ? new() : StatusGroups, OnSelectedStatusChanged, OnSelectedStatusOverflow)
                                            {
                                                GroupTitle = j.GroupName,
                                                Title = j.Name,
                                                Checked = selectedArgs.Contains(j.PointId),
                                                Unit = j.Unit,
                                                ValueFormat = j.GetFormatString(),
                                                Description = j.GetDescription(),
                                            })
                                        )
                                        };

                                        return args;
                                    }
                                    //主点位在线，计算主支关系失败-显示主点位
                                    else
                                    {
                                        // Parsing failed, so the tab holds only the main point,
                                        // and the snapshot is disposed.
                                        data?.Dispose();
                                        var args = new SelectedArgsTabViewModel
                                        {
                                            Items = new ObservableCollection<SelectedArgsViewModel>(
                                                //生产点位组，优先包含主点位
                                            i.Where(v => v.PointId.Equals(mainPoint.PointId))
                                            .Select(j => new SelectedArgsViewModel(j.PointId, () => loadingStatusGroups ? new() : StatusGroups, OnSelectedStatusChanged, OnSelectedStatusOverflow)
                                            {
                                                GroupTitle = j.GroupName,
                                                Title = j.Name,
                                                Checked = selectedArgs.Contains(j.PointId),
                                                Unit = j.Unit,
                                                ValueFormat = j.GetFormatString(),
                                                Description = j.GetDescription(),
                                            })
                                        )
                                        };

                                        return args;
                                    }
                                }
                                //主点位离线，取主点位
                                else
                                {
                                    // The main point has no live reading, so only it is offered.
                                    var args = new SelectedArgsTabViewModel
                                    {
                                        Items = new ObservableCollection<SelectedArgsViewModel>(
                                                //生产点位组，优先包含主点位
                                            i.Where(v => v.PointId.Equals(mainPoint.PointId))
                                            .Select(j => new SelectedArgsViewModel(j.PointId, () => loadingStatusGroups ? new() : StatusGroups, OnSelectedStatusChanged, OnSelectedStatusOverflow)
                                            {
                                                GroupTitle = j.GroupName,
                                                Title = j.Name,
                                                Checked = selectedArgs.Contains(j.PointId),
                                                Unit = j.Unit,
                                                ValueFormat = j.GetFormatString(),
                                                Description = j.GetDescription(),
                                            })
                                        )
                                    };

                                    return args;
                                }
                            }
                            //非主支组点位
                            else
                            {
                                // A non-grid status group offers all of its filtered bit and
                                // multi-bit points.
                                var args = new SelectedArgsTabViewModel
                                {
                                    Items = new ObservableCollection<SelectedArgsViewModel>(
                                        i.Select(j => new SelectedArgsViewModel(j.PointId, () => loadingStatusGroups ? new() : StatusGroups, OnSelectedStatusChanged, OnSelectedStatusOverflow)
                                        {
                                            GroupTitle = j.GroupName,
                                            Title = j.Name,
                                            Checked = selectedArgs.Contains(j.PointId),
                                            Unit = j.Unit,
                                            ValueFormat = j.GetFormatString(),
                                            Description = j.GetDescription(),
                                        })
                                    )
                                };

                                return args;
                            }
                        })
                        .Where(i => i.Value.Items.Any())
                        .ToDictionary(i => i.Key, i => i.Value);

                    // Tabs left without items are dropped, as in GetValueGroups.
                    return groups;
                }
                // With no station or no point lists, an empty dictionary comes back. The popup
                // then shows no tabs and a rebuild has nothing to plot.
                return new();
            }
            finally
            {
                loadingStatusGroups = false;
            }
        }

        /// <summary>
        /// 更新实时曲线数据
        /// </summary>
        public async void GetLiveChart(bool useDefault = false)
        {
            //监控点位组分类
            if (GetStation != null && pointManager.TryGetPoints2(GetStation.Id,
                out var generals, out var payloads, out var actions, out var grids, out var batteries))
            {
                //获取频道配置参数
                var selectedArgs_Group_Value = SelectedValueViewModels.Select(i => i.Key).ToArray();
                // The keys captured just above survive this clear, so points selected before come
                // back checked in the rebuilt tabs.
                Application.Current.Invoke(SelectedValueViewModels.Clear);

                // Runs on the calling thread. Its loading flag is already cleared before
                // ValueGroups is assigned below.
                var groups_Value = GetValueGroups(selectedArgs_Group_Value);

                // Replaces the collection instance after the UI-thread clear.
                SelectedValueViewModels = new();
                // With useDefault, the first item of the first tab is checked even if it was not
                // selected before. Nothing is unchecked, so earlier choices remain.
                if (useDefault)
                {
                    //默认选中第一条
                    var cp = groups_Value.SelectMany(i => i.Value.Items).FirstOrDefault();
                    // cp is null when no tab has any items, for example when the station has no
                    // chartable numeric points.
                    if (cp != null) cp.Checked = true;
                }

                if (groups_Value.Any())
                {
                    var first = groups_Value.First();
                    // Gives the popup an active tab the next time it opens.
                    first.Value.IsSelected = true;
                }

                //数值图
                ValueGroups = groups_Value;
                // An empty argument list gives a model with no series. The checked items are
                // plotted only after GenValueChart runs.
                ValueChartModel = await GenDefaultValuePlot(Array.Empty<SelectedArgsViewModel>());


                //获取频道配置参数
                var selectedArgs_Group_Status = SelectedStatusViewModels.Select(i => i.Key).ToArray();
                // The method is async void, so callers cannot await it. Inside, the steps run in
                // order: the value model is assigned before the status groups are built.
                Application.Current.Invoke(SelectedStatusViewModels.Clear);

                // Same restore rule for status: items whose point id was captured come back
                // checked.
                var groups_Status = GetStatusGroups(selectedArgs_Group_Status);

                SelectedStatusViewModels = new();
                if (useDefault)
                {
                    //默认选中第一条
                    var cp = groups_Status.SelectMany(i => i.Value.Items).FirstOrDefault();
                    // Like the value side, this only adds a check and never removes one.
                    if (cp != null) cp.Checked = true;
                }

                if (groups_Status.Any())
                {
                    var first = groups_Status.First();
                    // The first status tab is preselected for the next opening of the popup.
                    first.Value.IsSelected = true;
                }

                //状态图
                StatusGroups = groups_Status;
                // As with the value chart, the status chart starts without series and is filled by
                // GenStatusChart when the status popup closes.
                StatusChartModel = await GenDefaultStatusPlot(Array.Empty<SelectedArgsViewModel>());
            }
        }

        /// <summary>
        /// 计算实时数值图表
        /// </summary>
        public async void GenValueChart()
        {
            // Only checked items across all groups are plotted, in group order. That order sets
            // axis tier and color.
            var args = ValueGroups.SelectMany(i => i.Value.Items).Where(i => i.Checked);
            // The Where is lazy, and GenDefaultValuePlot enumerates it once, in its axis loop,
            // reading Checked at that moment. Because this method is async void and nothing awaits
            // it, UpdateChart can run during the rebuild and keep feeding the previous series map.
            ValueChartModel = await GenDefaultValuePlot(args);
        }

        /// <summary>
        /// 计算实时状态图表
        /// </summary>
        public async void GenStatusChart()
        {
            // Same flow for the status chart. Items with an empty description are later skipped by
            // GenDefaultStatusPlot even though they are checked.
            var args = StatusGroups.SelectMany(i => i.Value.Items).Where(i => i.Checked);
            StatusChartModel = await GenDefaultStatusPlot(args);
        }

        /// <summary>
        /// 更新实时曲线数据
        /// </summary>
        public void UpdateChart()
        {
            // Returns early until both charts have been generated at least once. Without this the
            // axis and model fields are still null.
            if (valueDateTimeAxis == null || statusDateTimeAxis == null) return;

            // Axis bounds use local time. The live points below are stamped with UtcNow converted
            // to local time, so both share one scale.
            var now = DateTime.Now;
            // Slides both time windows so they end at now. Older points scroll off the left edge.
            valueDateTimeAxis.Minimum = DateTimeAxis.ToDouble(now.Add(TIME_RANGE));
            // ResetAllAxes returns to these bounds, so a reset shows the current window and not
            // the one from when the chart was built.
            valueDateTimeAxis.Maximum = DateTimeAxis.ToDouble(now);
            statusDateTimeAxis.Minimum = DateTimeAxis.ToDouble(now.Add(TIME_RANGE));
            statusDateTimeAxis.Maximum = DateTimeAxis.ToDouble(now);

            // Needs both the point lists and a real-time snapshot. If either is missing, no points
            // are added this tick, but the windows above have already moved and both plots are
            // still invalidated below.
            if (GetStation != null && pointManager.TryGetPoints2(GetStation.Id,
                out var generals, out var payloads, out var actions, out var grids, out var batteries)
                && realTimeDataCenter.TryGetData(GetStation.Id, out var data))
            {
                //处理数值
                foreach (var valueChart in valueGroupsCharts)
                {
                    // The series key is the point id. The point definition gives the data type.
                    var p = generals.Cast<CollectionPoint>().Concat(grids).FirstOrDefault(i => i.PointId == valueChart.Key);

                    // In the pattern, and binds tighter than or, so this accepts the types from
                    // the 16-bit unsigned one through the 64-bit float one, compared by their
                    // underlying enum values, or the 8-bit unsigned type.
                    if (data.TryGetValue(valueChart.Key, out var v) && v is RawPointData rd
                        && p is CollectionPoint cp && cp.DataType is >= DataType.DT_16位_无符号 and <= DataType.DT_64位_浮点数 or DataType.DT_8位_无符号)
                    {
                        //参数
                        var (yAxis, line) = valueChart.Value;

                        //数据
                        var rt = rd.GetData(out var type);
                        // A null reading or a non-double reading adds no point for this tick.
                        if (rt != null && rt is double dv)
                        {
                            // A live point carries the time of this call, not a timestamp from the
                            // device.
                            var ts = DateTimeOffset.UtcNow.ToLocalTime().DateTime;
                            //修正坐标最值
                            if (dv > yAxis.Maximum)
                            {
                                // Grows the range with 30% headroom, rounded up. Example: with max
                                // 5, a reading of 7.2 gives 7.2*1.3=9.36, so max becomes 10 and
                                // the step is (10-0)/5=2.
                                yAxis.Maximum = Math.Ceiling(dv * 1.3);
                                // The range starts at 0..5 and only widens, so the rounded step
                                // stays at 1 or more.
                                yAxis.MajorStep = (double)Math.Round((decimal)(yAxis.Maximum - yAxis.Minimum) / 5);//微调
                            }
                            if (dv < yAxis.Minimum)
                            {
                                // Example: a reading of -4 gives -5.2, and its floor, -6,
                                // becomes the minimum.
                                yAxis.Minimum = Math.Floor(dv * 1.3);
                                // The step is recomputed from the new span. Example: max 10 and
                                // min -6 give 16, and 16/5 = 3.2 rounds to 3.
                                yAxis.MajorStep = (double)Math.Round((decimal)(yAxis.Maximum - yAxis.Minimum) / 5);//微调
                            }

                            //添加
                            line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(ts), dv));
                            //统计
                            Interlocked.Increment(ref pointsNum);
                        }

                        //范围外数据移除 - 非正常情况，尽量提前
                        int removeIndex = line.Points.FindLastIndex(i => i.X < valueDateTimeAxis.Minimum);
                        if (removeIndex >= 0)
                        {
                            // Removes everything before that index and keeps the point itself, so
                            // the line still enters from the left edge. Example: if points 0..3
                            // are old, removeIndex is 3 and points 0..2 go.
                            line.Points.RemoveRange(0, removeIndex);
                            //统计
                            Interlocked.Add(ref pointsNum, -removeIndex);
                        }
                    }
                }

                //处理状态
                foreach (var statusChart in statusGroupsCharts)
                {
                    // Status series are matched to point definitions by id in the same way. A
                    // series whose point is no longer defined gets nothing.
                    var p = generals.Cast<CollectionPoint>().Concat(grids).FirstOrDefault(i => i.PointId == statusChart.Key);

                    // When the snapshot has no reading for this point, no point is added this
                    // tick, and the stair line holds its last level.
                    if (data.TryGetValue(statusChart.Key, out var v) 
                        && v is RawPointData rd 
                        && p is CollectionPoint cp)
                    {
                        // A point counts as a status only if it has a description or is a single
                        // bit.
                        if (cp.HasDescription() || cp.DataType == DataType.DT_位)
                        {
                            // GetData returns the boxed value and reports its type through type,
                            // which picks the cast below.
                            var val = rd.GetData(out var type);
                            var sv = cp.GetDisplayValue(val).Value.value;
                            var ts = DateTimeOffset.UtcNow.ToLocalTime().DateTime;

                            // The range checks below use this axis's bounds, which
                            // GenDefaultStatusPlot set from the description keys, or 0..1 when
                            // there is no description.
                            var statusPoint = statusChart.Value.axis;
                            var statusLine = statusChart.Value.line;

                            // Bit types are boxed as bool and plotted as 1 or 0.
                            if (type is DataType.DT_位
                                or DataType.DT_EXT_Byte_Bit_0 or DataType.DT_EXT_Byte_Bit_1 or DataType.DT_EXT_Byte_Bit_2 or DataType.DT_EXT_Byte_Bit_3
                                or DataType.DT_EXT_Byte_Bit_4 or DataType.DT_EXT_Byte_Bit_5 or DataType.DT_EXT_Byte_Bit_6 or DataType.DT_EXT_Byte_Bit_7)
                            {
                                // A bit adds 1 or 0 whether or not the point has a description.
                                bool bv = (bool)val;
                                statusLine.Points.Add(new DataPoint(DateTimeAxis.ToDouble(ts), bv ? 1 : 0));

                                //统计
                                Interlocked.Increment(ref pointsNum);
                            }
                            else
                            {
                                //离散类型位级联
                                double? dv = null;
                                // Multi-bit states are plotted by their numeric value.
                                if (type == DataType.DT_8位_无符号)
                                {
                                    // An 8-bit value is unboxed as byte and widened to double.
                                    dv = (byte)val;
                                }
                                else if (type == DataType.DT_16位_无符号 || type == DataType.DT_16位_有符号
                                    || type == DataType.DT_32位_有符号_AB_CD || type == DataType.DT_32位_有符号_CD_AB || type == DataType.DT_32位_有符号_DC_BA
                                    || type == DataType.DT_32位_无符号_AB_CD || type == DataType.DT_32位_无符号_CD_AB || type == DataType.DT_32位_无符号_DC_BA
                                    || type == DataType.DT_32位_浮点数_AB_CD || type == DataType.DT_32位_浮点数_CD_AB || type == DataType.DT_32位_浮点数_DC_BA
                                    || type == DataType.DT_64位_浮点数)
                                {
                                    dv = (double)val;
                                }

                                // dv stays null for any type not listed above, and that case goes
                                // to the warning branch.
                                if (dv!=null)
                                {
                                    //in range
                                    if (dv <= statusPoint.Maximum && dv >= statusPoint.Minimum)
                                    {
                                        // A value inside the axis range, for example 1 on a 0..2
                                        // axis, is plotted as is.
                                        statusLine.Points.Add(new DataPoint(DateTimeAxis.ToDouble(ts), dv.Value));
                                    }
                                    //out of range - add break line
                                    else
                                    {
                                        // DataPoint.Undefined makes OxyPlot break the line at this
                                        // point instead of drawing off the axis. It still counts
                                        // in pointsNum.
                                        statusLine.Points.Add(DataPoint.Undefined);
                                    }

                                    //统计
                                    Interlocked.Increment(ref pointsNum);
                                }
                                else
                                {
                                    // Any other type is logged and skipped, so one bad point does
                                    // not stop the others.
                                    logger.LogWarning("Type invalid,{t} of {p} not a status value.", type, cp!.PointId);
                                }
                            }
                        }
                    }
                }

                // The snapshot is released only after both loops have read from it.
                data?.Dispose();
            }

            //更新图表
            valueChartModel.InvalidatePlot(true);
            // true makes OxyPlot refresh series data as well as redraw. Points were appended
            // straight to the series lists, so a plain redraw would not pick them up.
            statusChartModel.InvalidatePlot(true);
            // The counter is shared by both charts, and either rebuild zeroes it. Status points
            // are never trimmed here, so their share only grows until the next rebuild.
            logger.LogDebug("Chart rendered {n} points.", pointsNum);
        }



        /// <summary>
        /// 生成数据图表，准备数据
        /// </summary>
        private async Task<PlotModel> GenDefaultValuePlot(IEnumerable<SelectedArgsViewModel> args)
        {
            // Builds a fresh model. Fields are swapped in only at the end.
            PlotModel model = new PlotModel()
            {
                PlotAreaBorderColor = OxyColors.LightGray,
                PlotAreaBorderThickness = new OxyThickness(0),
            };
            // Filled locally and published to valueGroupsCharts only at the end, so UpdateChart
            // keeps feeding the old series until the new model is complete.
            var _valueGroupsCharts = new Dictionary<string, (LinearAxis axis, XBasedLineSeries line)>();
            // The counter restarts for the new model.
            pointsNum = 0;
            // The first window ends at this moment. The archive query below takes its own UtcNow
            // after the axes are built, so the two bounds can differ slightly.
            var now = DateTime.Now;

            #region 时间轴
            //时间x轴
            valueDateTimeAxis = new DateTimeAxis
            {
                IsZoomEnabled = true,
                IsPanEnabled = true,
                MajorGridlineStyle = LineStyle.Solid,
                MinorTicklineColor = OxyColors.LightGray,
                MajorGridlineColor = OxyColors.LightGray,
                MinorGridlineColor = OxyColors.LightGray,

                TicklineColor = OxyColors.LightGray,
                AxislineColor = OxyColors.LightGray,

                Position = AxisPosition.Bottom,
                MajorStep = TIME_MAJOR_STEP,
                FontSize = 13,
                Minimum = DateTimeAxis.ToDouble(now.Add(TIME_RANGE)),
                Maximum = DateTimeAxis.ToDouble(now),
                StringFormat = Resources.Language.Resources.Format_TimeOnly,//显示时间
                TickStyle = TickStyle.Crossing,
                Key = "xTime",
            };
            //时间轴
            model.Axes.Add(valueDateTimeAxis);
            #endregion

            #region 数值轴
            //数值轴
            var valueTier = 0;
            // Each checked item gets its own Y axis at tier valueTier. Tier 0 sits next to the
            // plot area and each later axis is placed further out. The tier also picks the color
            // through IntToOxyColor, so each axis and its line share a color.
            foreach (var i in args)
            {
                // Every value axis starts at 0..5 with step 1 and widens as data arrives.
                int lv1Min = 0;
                int lv1Max = 5;

                // Key = i.Key ties this axis to the series through YAxisKey. Zoom and pan are off
                // here, so only the time axis responds to the mouse.
                var yAxis = new LinearAxis()
                {
                    PositionTier = valueTier,
                    IsZoomEnabled = false,
                    IsPanEnabled = false,

                    AxislineStyle = LineStyle.Solid,
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorTicklineColor = OxyColors.LightGray,
                    MajorGridlineColor = OxyColors.LightGray,
                    MinorGridlineColor = OxyColors.LightGray,

                    TicklineColor = OxyplotHelper.IntToOxyColor(valueTier),
                    AxislineColor = OxyplotHelper.IntToOxyColor(valueTier),

                    Position = AxisPosition.Left,
                    FontSize = 13,

                    MajorStep = (double)Math.Round((decimal)(lv1Max - lv1Min) / 5),//微调
                    Minimum = lv1Min,
                    Maximum = lv1Max,
                    Key = i.Key,
                    StringFormat = "0",
                    Unit = null,
                    Title = $" ",
                    TitlePosition = 1,
                    TickStyle = TickStyle.Crossing,
                };
                model.Axes.Add(yAxis);

                //add data line
                var line = new XBasedLineSeries()
                {
                    Title = string.IsNullOrEmpty(i.Unit) ? i.Title : $"{i.Title}({i.Unit})",
                    TitleName = i.Title,
                    Unit = i.Unit,
                    YAxisKey = i.Key,
                    LineStyle = LineStyle.Solid,
                    MarkerType = MarkerType.Circle,
                    MarkerSize = 2,
                    StrokeThickness = 1.5,
                    InterpolationAlgorithm = InterpolationAlgorithms.CatmullRomSpline,
                    Color = OxyplotHelper.IntToOxyColor(valueTier),
                    TextColor = OxyplotHelper.IntToOxyColor(valueTier),
                    TrackerFormatString = $"{{4:{i.ValueFormat}}}",
                    CanTrackerInterpolatePoints = true,
                    TrackerKey = "Tracker1",
                };
                // CatmullRomSpline smooths the drawn curve between samples. In
                // TrackerFormatString, index 4 is the point's Y value in OxyPlot's line tracker,
                // so a ValueFormat such as "0.00" gives "{4:0.00}".
                model.Series.Add(line);

                //添加图表集合
                _valueGroupsCharts.Add(i.Key, (yAxis, line));
                //线条下移处理
                valueTier++;
            }

            #endregion

            #region 图例
            // The legend sits outside the plot at the top left and lists series horizontally,
            // left-aligned.
            var map = new AutoHideYAxisLegend
            {
                LegendPlacement = LegendPlacement.Outside,
                LegendPosition = LegendPosition.TopLeft,
                LegendOrientation = LegendOrientation.Horizontal,
                LegendItemAlignment = OxyPlot.HorizontalAlignment.Left
            };
            model.Legends.Add(map);
            #endregion

            //查找数值点位曲线数据
            if (_valueGroupsCharts.Any()
                && GetStation != null && pointManager.TryGetPoints2(GetStation.Id,
                out var generals, out var payloads, out var actions, out var grids, out var batteries)
                )
            {
                // The archive is queried in UTC Unix milliseconds over the same 30-minute window.
                var now_ = DateTimeOffset.UtcNow;

                // TIME_RANGE is negative, so start is 30 minutes before now_. Both bounds go to
                // GetData as Unix milliseconds.
                var start = now_.Add(TIME_RANGE);

                // One try covers the whole fill. An exception in any series stops the remaining
                // ones, but the map and model are still published and returned with the points
                // added so far.
                try
                {
                    // A single archive query serves every series. Each series then filters by its
                    // point id.
                    var values = await archiveDataLiteDbStoreage.GetData(GetStation.Id, start.ToUnixTimeMilliseconds(), now_.ToUnixTimeMilliseconds());

                    // Each series makes a full pass over all archive rows, so the work grows with
                    // series count times row count.
                    foreach (var valueChart in _valueGroupsCharts)
                    {
                        //参数
                        var (yAxis, line) = valueChart.Value;

                        // General points are cast to CollectionPoint and grid points are appended.
                        // A series with no matching definition stays empty.
                        var p = generals.Cast<CollectionPoint>().Concat(grids).FirstOrDefault(i => i.PointId == valueChart.Key);

                        if (p is CollectionPoint cp)
                        {
                            //添加历史数据
                            foreach (var value in values.Select(i => i).Reverse())
                            {
                                //数据
                                if (value.TryGetValue("MT_Timestamp", out var _ts))
                                {
                                    // Rows without this point's id, or with a non-number value,
                                    // are skipped. No Undefined point is added, so the line joins
                                    // straight across them.
                                    if (value.TryGetValue(cp.PointId, out var _v)
                                    && _v.IsNumber)
                                    {
                                        // Archive timestamps are Unix milliseconds, converted to
                                        // local time to match the axis.
                                        var ts = DateTimeOffset.FromUnixTimeMilliseconds(_ts.AsInt64).ToLocalTime().DateTime;

                                        if (_v is LiteDB.BsonValue bv && bv.IsNumber)
                                        {
                                            var dv = bv.AsDouble;

                                            //修正坐标最值
                                            if (dv > yAxis.Maximum)
                                            {
                                                // Same headroom rule as live updates: 30% above the
                                                // value, rounded up.
                                                yAxis.Maximum = Math.Ceiling(dv * 1.3);
                                                // The step follows the new span just as in
                                                // UpdateChart.
                                                yAxis.MajorStep = (double)Math.Round((decimal)(yAxis.Maximum - yAxis.Minimum) / 5);//微调
                                            }
                                            if (dv < yAxis.Minimum)
                                            {
                                                yAxis.Minimum = Math.Ceiling(dv * 1.3);
                                                yAxis.MajorStep = (double)Math.Round((decimal)(yAxis.Maximum - yAxis.Minimum) / 5);//微调
                                            }

                                            //添加
                                            line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(ts), dv));
                                            //统计
                                            Interlocked.Increment(ref pointsNum);
                                        }
                                    }
                                }
                            }

                            //添加实时数据
                            if (realTimeDataCenter.TryGetData(GetStation.Id, out var data))
                            {
                                // The point added here is the current value stamped now, so the
                                // line reaches the right edge before UpdateChart takes over.
                                if (data.TryGetValue(valueChart.Key, out var v))
                                {
                                    var rtV = (v as RawPointData).GetData(out var dt);
                                    // Only a reading boxed as double is added. Any other boxed
                                    // type leaves the series with archive points only.
                                    if (rtV != null && rtV is double _rtVd)
                                    {
                                        //数据
                                        var ts = DateTimeOffset.UtcNow.ToLocalTime().DateTime;

                                        var dv = _rtVd;

                                        //修正坐标最值
                                        if (dv > yAxis.Maximum)
                                        {
                                            // Same headroom rule: for example, 8 gives 8*1.3 =
                                            // 10.4, so the maximum becomes 11.
                                            yAxis.Maximum = Math.Ceiling(dv * 1.3);
                                            yAxis.MajorStep = (double)Math.Round((decimal)(yAxis.Maximum - yAxis.Minimum) / 5);//微调
                                        }
                                        if (dv < yAxis.Minimum)
                                        {
                                            yAxis.Minimum = Math.Ceiling(dv * 1.3);
                                            yAxis.MajorStep = (double)Math.Round((decimal)(yAxis.Maximum - yAxis.Minimum) / 5);//微调
                                        }

                                        //添加
                                        line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(ts), dv));
                                        //统计
                                        Interlocked.Increment(ref pointsNum);
                                    }
                                }

                                // The snapshot is released each time, since it is fetched per
                                // series.
                                data?.Dispose();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged with the exception at warning level. The method goes on to publish
                    // the map and return the model.
                    logger.LogWarning(ex, "load archive data failed");
                }
            }

            // Published last, so UpdateChart never sees a half-built map.
            valueGroupsCharts = _valueGroupsCharts;
            // The caller assigns ValueChartModel only after the await, and by then
            // valueGroupsCharts already points at this model's series.
            return model;
        }

        /// <summary>
        /// 生成状态图表
        /// </summary>
        private async Task<PlotModel> GenDefaultStatusPlot(IEnumerable<SelectedArgsViewModel> args)
        {
            PlotModel model = new PlotModel()
            {
                PlotAreaBorderColor = OxyColors.LightGray,
                PlotAreaBorderThickness = new OxyThickness(0),
            };
            // Same publish-at-end pattern as the value chart.
            var _statusGroupsCharts = new Dictionary<string, (LinearAxis axis, XBasedStairStepSeries line)>();
            // The counter is shared, so rebuilding the status chart also zeroes the count that
            // includes value points still on screen.
            pointsNum = 0;

            // The first window ends at this moment, as on the value chart.
            var now = DateTime.Now;

            #region 时间轴
            //时间x轴
            statusDateTimeAxis = new DateTimeAxis
            {
                IsZoomEnabled = true,
                IsPanEnabled = true,
                AxislineStyle = LineStyle.Solid,
                MajorGridlineStyle = LineStyle.Solid,
                MinorTicklineColor = OxyColors.LightGray,
                MajorGridlineColor = OxyColors.LightGray,
                MinorGridlineColor = OxyColors.LightGray,

                TicklineColor = OxyColors.LightGray,
                AxislineColor = OxyColors.LightGray,

                Position = AxisPosition.Bottom,
                MajorStep = TIME_MAJOR_STEP,
                FontSize = 13,
                Minimum = DateTimeAxis.ToDouble(now.Add(TIME_RANGE)),
                Maximum = DateTimeAxis.ToDouble(now),
                StringFormat = Resources.Language.Resources.Format_TimeOnly,//显示时间
                TickStyle = TickStyle.Crossing,
                Key = "xTime",
            };
            //时间轴
            model.Axes.Add(statusDateTimeAxis);
            #endregion

            #region 数值轴
            //数值轴
            var statusTier = 0; //状态下移
            // statusTier advances only for points that get an axis, so skipped points leave no gap
            // in tiers or colors.
            foreach (var i in args)
            {
                //字典描述
                var desc = i.Description;

                // An empty description has no states to show, so the point is left off the chart.
                // A null description means a plain bit.
                if (desc != null && desc.Count == 0)//空则排除
                {
                    // continue skips both the axis and the series, so this point is absent from
                    // statusGroupsCharts and UpdateChart never touches it.
                    continue;
                }

                // The range comes from the numeric description keys. Non-numeric keys are ignored.
                // A null description gives 0..1.
                var lv1Min = desc == null ? 0 : desc.Keys.Where(i => double.TryParse(i, out var _)).Select(i => double.Parse(i)).Min();
                // Example: keys "0", "1" and "2" give an axis from 0 to 2, with one tick per state
                // at step 1.
                var lv1Max = desc == null ? 1 : desc.Keys.Where(i => double.TryParse(i, out var _)).Select(i => double.Parse(i)).Max();

                //修正最值
                if (lv1Min == lv1Max)
                {
                    // Equal bounds would give an axis with no height. Example: a single key "3"
                    // becomes 0..3, and a single key "0" becomes 0..1.
                    if (0 < lv1Min) lv1Min = 0;
                    else if (0 == lv1Min) lv1Max = 1;
                }

                // MajorStep 1 puts a tick on each whole number, so with integer keys every state
                // gets its own labelled tick.
                var yAxis = new LinearAxis()
                {
                    PositionTier = statusTier,
                    IsZoomEnabled = false,
                    IsPanEnabled = false,

                    AxislineStyle = LineStyle.Solid,
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorTicklineColor = OxyColors.LightGray,
                    MajorGridlineColor = OxyColors.LightGray,
                    MinorGridlineColor = OxyColors.LightGray,

                    TicklineColor = OxyplotHelper.IntToOxyColor(statusTier),
                    AxislineColor = OxyplotHelper.IntToOxyColor(statusTier),

                    Position = AxisPosition.Left,
                    FontSize = 13,

                    MajorStep = 1,
                    Minimum = lv1Min,
                    Maximum = lv1Max,
                    Key = i.Key,
                    LabelFormatter = v =>
                    {
                        // Labels are looked up by the tick value's default string form, so keys
                        // must match it, for example "1" for 1.0. A tick with no matching key
                        // shows blank.
                        if (desc != null)
                        {
                            // The interpolated string uses the current culture's default double
                            // format, so a key must be written the way the culture prints the tick
                            // value.
                            if (desc?.TryGetValue($"{v}", out var lable) == true)
                            {
                                // Labels follow the app's current language: Chinese text for
                                // zh-Hans, otherwise English.
                                return CoreLib.Wpf.ApplicationExtensions.GetCurrentLang(Application.Current) == "zh-Hans" ? lable.CH : lable.EN;
                            }
                            else
                            {
                                return "";
                            }
                        }
                        else
                        {
                            // Without a description, 0 is shown as Off and anything else as On.
                            return v == 0 ? ValmeTor.Resources.Language.Resources.Text_Off : ValmeTor.Resources.Language.Resources.Text_On;
                        }
                    },
                    Unit = null,
                    Title = $" ",
                    TitlePosition = 1,
                    TickStyle = TickStyle.Crossing,
                };
                model.Axes.Add(yAxis);

                //add data line
                var line = new XBasedStairStepSeries()
                {
                    Title = string.IsNullOrEmpty(i.Unit) ? i.Title : $"{i.Title}({i.Unit})",
                    TitleName = i.Title,
                    Unit = i.Unit,
                    YAxisKey = i.Key,
                    LineStyle = LineStyle.Solid,
                    MarkerType = MarkerType.Circle,
                    MarkerSize = 2,
                    StrokeThickness = 1.5,
                    Color = OxyplotHelper.IntToOxyColor(statusTier),
                    TextColor = OxyplotHelper.IntToOxyColor(statusTier),
                    //状态tracker集合
                    TrackerFormatString = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new DescriptionTracker {  D=desc})),
                    CanTrackerInterpolatePoints = true,
                    TrackerKey = "Tracker1",
                };
                // TrackerFormatString here holds the description as a DescriptionTracker
                // serialized to JSON and Base64-encoded, not an OxyPlot format pattern.
                model.Series.Add(line);

                //添加图表集合
                _statusGroupsCharts.Add(i.Key, (yAxis, line));
                //线条下移处理
                statusTier++;
            }

            #endregion

            #region 图例
            var map = new AutoHideYAxisLegend
            {
                LegendPlacement = LegendPlacement.Outside,
                LegendPosition = LegendPosition.TopLeft,
                LegendOrientation = LegendOrientation.Horizontal,
                LegendItemAlignment = OxyPlot.HorizontalAlignment.Left
            };
            // Same legend layout as the value chart.
            model.Legends.Add(map);
            #endregion

            //查找状态点位实时曲线数据
            if (_statusGroupsCharts.Any()
                && GetStation != null && pointManager.TryGetPoints2(GetStation.Id,
                out var generals, out var payloads, out var actions, out var grids, out var batteries)
                )
            {
                var now_ = DateTimeOffset.UtcNow;

                // The same 30-minute archive window as the value chart, in UTC Unix milliseconds.
                var start = now_.Add(TIME_RANGE);

                try
                {
                    // A separate archive query: the value chart and the status chart each read the
                    // window on their own.
                    var values = await archiveDataLiteDbStoreage.GetData(GetStation.Id, start.ToUnixTimeMilliseconds(), now_.ToUnixTimeMilliseconds());

                    foreach (var statusChart in _statusGroupsCharts)
                    {
                        // Definitions are looked up by point id, as in UpdateChart.
                        var p = generals.Cast<CollectionPoint>().Concat(grids).FirstOrDefault(i => i.PointId == statusChart.Key);
                        //参数
                        var (yAxis, line) = statusChart.Value;

                        // Only points still defined for the station are filled.
                        if (p is CollectionPoint cp && cp != null)
                        {
                            // Same status test as UpdateChart, so a point that is plotted live is
                            // also filled from the archive.
                            if (cp.HasDescription() || cp.DataType == DataType.DT_位)//满足其一才是状态
                            {
                                //添加历史数据
                                foreach (var value in values.Select(i => i).Reverse())
                                {
                                    //数据
                                    if (value.TryGetValue("MT_Timestamp", out var _ts))
                                    {
                                        if (value.TryGetValue(cp.PointId, out var _v))
                                        {
                                            // Archive values are read as double and checked
                                            // against the axis range built from the description.
                                            var v = _v.AsDouble;
                                            // Archive timestamps are converted from Unix
                                            // milliseconds to local time for the axis.
                                            var ts = DateTimeOffset.FromUnixTimeMilliseconds(_ts.AsInt64).ToLocalTime().DateTime;

                                            var sv = cp.GetDisplayValue(v).Value.value;

                                            // Example: on a 0..2 axis, an archived 1 is plotted,
                                            // while an archived 3 adds an undefined point.
                                            if (v <= yAxis.Maximum && v >= yAxis.Minimum)
                                            {
                                                line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(ts), v));
                                            }
                                            else
                                            {
                                                // An out-of-range archived state breaks the line
                                                // instead of plotting off-axis.
                                                line.Points.Add(DataPoint.Undefined);
                                            }
                                            //统计
                                            Interlocked.Increment(ref pointsNum);
                                        }
                                    }
                                }

                                //添加实时数据
                                if (realTimeDataCenter.TryGetData(GetStation.Id, out var data))
                                {
                                    // The snapshot is fetched once per series, inside this loop.
                                    if (data.TryGetValue(statusChart.Key, out var v))
                                    {
                                        var rtV = (v as RawPointData).GetData(out var dt);
                                        // Only a live reading boxed as double reaches this switch.
                                        if (rtV != null && rtV is double _rtVd)
                                        {
                                            // The live point is stamped now, after every archive
                                            // point.
                                            var ts = DateTimeOffset.UtcNow.ToLocalTime().DateTime;

                                            // The case is picked by the type GetData reports for
                                            // the live value.
                                            switch (dt)
                                            {
                                                //位类型
                                                case DataType.DT_位:
                                                // The Bit_0..Bit_7 types are treated the same as a
                                                // single bit.
                                                case DataType.DT_EXT_Byte_Bit_0:
                                                case DataType.DT_EXT_Byte_Bit_1:
                                                case DataType.DT_EXT_Byte_Bit_2:
                                                case DataType.DT_EXT_Byte_Bit_3:
                                                case DataType.DT_EXT_Byte_Bit_4:
                                                case DataType.DT_EXT_Byte_Bit_5:
                                                case DataType.DT_EXT_Byte_Bit_6:
                                                case DataType.DT_EXT_Byte_Bit_7:
                                                    {
                                                        var bv = (bool)rtV;
                                                        // A bit is drawn as 1 or 0, the same encoding
                                                        // UpdateChart uses.
                                                        line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(ts), bv ? 1 : 0));

                                                        //统计
                                                        Interlocked.Increment(ref pointsNum);

                                                        break;
                                                    }
                                                //离散类型位级联
                                                default:
                                                    {
                                                        //离散类型位级联
                                                        if (dt == DataType.DT_8位_无符号)
                                                        {
                                                            var _v_f = (byte)rtV;
                                                            // The 8-bit branch unboxes the value as byte and
                                                            // widens it for the data point.
                                                            line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(ts), _v_f));

                                                            //统计
                                                            Interlocked.Increment(ref pointsNum);
                                                        }
                                                        else if (dt == DataType.DT_16位_无符号 || dt == DataType.DT_16位_有符号
                                                         || dt == DataType.DT_32位_有符号_AB_CD || dt == DataType.DT_32位_有符号_CD_AB || dt == DataType.DT_32位_有符号_DC_BA
                                                         || dt == DataType.DT_32位_无符号_AB_CD || dt == DataType.DT_32位_无符号_CD_AB || dt == DataType.DT_32位_无符号_DC_BA
                                                         || dt == DataType.DT_32位_浮点数_AB_CD || dt == DataType.DT_32位_浮点数_CD_AB || dt == DataType.DT_32位_浮点数_DC_BA
                                                         || dt == DataType.DT_64位_浮点数)
                                                        {
                                                            var _v_f = (double)rtV;
                                                            // Multi-byte types are added without the range check
                                                            // that the archive loop applies.
                                                            line.Points.Add(new DataPoint(DateTimeAxis.ToDouble(ts), _v_f));

                                                            //统计
                                                            Interlocked.Increment(ref pointsNum);
                                                        }
                                                        else
                                                        {
                                                            // Unsupported types are logged and skipped.
                                                            logger.LogWarning("Type invalid,{t} of {p} not a status value.", dt, cp!.PointId);
                                                        }

                                                        break;
                                                    }
                                            }
                                        }
                                    }

                                    // Disposed whether or not this point had a live reading.
                                    data?.Dispose();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A storage failure is only logged. The model is still returned.
                    logger.LogWarning(ex, "load archive data failed");
                }
            }

            // Published last so UpdateChart only sees complete series.
            statusGroupsCharts = _statusGroupsCharts;
            // The caller assigns StatusChartModel only after the await, and statusGroupsCharts
            // already points at this model's series.
            return model;
        }
    }
}
