/*
 * Drives a station home screen: a sorted, filterable station drop-down, and for the chosen station
 * grouped point tables, energy and cost totals, and charts. Loaded, Query, language changes and
 * the station changed or deleted events all call Update, which rebuilds GroupTables from
 * GetRealTimeDataGroup, refreshes button states through ReadAction and totals through
 * GetStationMonitor, then subscribes to that station's real-time data. Real-time messages go to
 * Update2, which copies fresh values into the existing tables instead of replacing them. Both
 * share the loading flag, so while one runs the other returns at once.
 */
using AutoMapper;
using CoreLib.Events;
using CoreLib.Utils;
using CoreLib.Wpf;
using CoreLib.Wpf.ComponentModel;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using CoreLib.Wpf.Mvvm.Models;
using DocumentFormat.OpenXml.Drawing.Charts;
using ValmeTor.Abstractions;
using ValmeTor.DataStorage;
using ValmeTor.Events;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using ValmeTor.Views.Controls;
using MessagePipe;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// 电站家界面
    /// </summary>
    internal class HomeContentViewModel : BaseContentViewModel
    {
        /// <summary>
        /// Window that owns the progress dialogs and message boxes shown by Query and OnAction.
        /// </summary>
        private readonly SimpleWindow ownerWin;
        /// <summary>
        /// Id of the station passed to the constructor; Loaded selects it if it is still in the
        /// station list, otherwise the first station.
        /// </summary>
        private Guid? loadStation;
        private readonly IStationManager stationManager;
        private readonly PointManager pointManager;
        private readonly RealTimeDataCenter realTimeDataCenter;
        private readonly ILogger logger;
        private readonly IAsyncSubscriber<Guid, RawDataChangedEventArgs> rtDataSubscriber;
        private readonly IAsyncSubscriber<ChartSamplingEventArgs> chartSamplingSubscriber;
        private readonly ArchiveDataLiteDbStoreage archiveDataLiteDbStoreage;
        /// <summary>
        /// Station whose data is on screen, with the Station model in its Tag. Only Loaded, Query
        /// and OnStationDelete set it, so moving the drop-down selection alone does not change what
        /// is shown.
        /// </summary>
        private ComboxItemViewModel<Guid>? currentStation;
        /// <summary>
        /// Subscriptions taken in the constructor and held for the object's lifetime; OnDispose
        /// releases them.
        /// </summary>
        private IDisposable onStationProductChanged;
        private IDisposable stationInfoChangedSubscriber;
        private IDisposable onStationDelete;
        private IDisposable onMonitorChanged;
        /// <summary>
        /// Per-station subscriptions. Update disposes both and subscribes again for the current
        /// station, so at most one of each is live at a time.
        /// </summary>
        private IDisposable? onDeviceDataChanged;
        private IDisposable? onChartSampling;
        /// <summary>
        /// Re-entrancy flag shared by Update and Update2. While either runs, another call to either
        /// returns without doing anything, so a real-time message that arrives during a rebuild is
        /// dropped.
        /// </summary>
        private bool loading;
        private int stationSelectedIndex;
        /// <summary>
        /// Starts empty; the comparer treats two items with the same Id as equal.
        /// </summary>
        private CacheableList<ComboxItemViewModel<Guid>> stations = new(Array.Empty<ComboxItemViewModel<Guid>>(), new SimpleKeyIEqualityComparer<ComboxItemViewModel<Guid>, Guid?>(i => i?.Id));
        /// <summary>
        /// Group tables keyed by group name; it is replaced through the GroupTables setter so that
        /// GroupTablesList stays in step.
        /// </summary>
        private Dictionary<string, HomeGroupTableViewModel> groupTables = new();
        private ChartPanelViewModel chartPanelViewModel;
        private ChartPanel chartPanel;
        /// <summary>
        /// Can-execute gate for StationsDropDownOpenedCommand.
        /// </summary>
        private bool allowStationOpen = true;

        /// <summary>
        /// Stores the dependencies, subscribes to station product, station info, station delete and
        /// monitor events, and builds the chart panel view model. The owner must contain an element
        /// named chartPanel of type ChartPanel, or a NullReferenceException is thrown. No data is
        /// loaded here; Loaded fills the station list and the first view.
        /// </summary>
        public HomeContentViewModel(SimpleWindow ownerWin,
            FrameworkElement owner,
            Station? station,
            IStationManager stationManager,
            PointManager pointManager,
            RealTimeDataCenter realTimeDataCenter,
            ArchiveDataLiteDbStoreage archiveDataLiteDbStoreage,
            ILogger<StationOverviewContentViewModel> logger,
            IAsyncSubscriber<Guid, RawDataChangedEventArgs> rtDataSubscriber,
            IAsyncSubscriber<ChartSamplingEventArgs> chartSamplingSubscriber,
            IAsyncSubscriber<MonitorChangedEventArgs> monitorSubscriber,
            IAsyncSubscriber<StationProductChangedEventArgs> stationChangedSubscriber,
            IAsyncSubscriber<StationInfoChangedEventArgs> stationInfoChangedSubscriber,
            IAsyncSubscriber<StationDeleteEventArgs> stationDeleteSubscriber)
        {
            // These checks cover the fields kept for later use. The four subscribers used only in
            // this constructor are not checked, and a null one throws when Subscribe is called on
            // it.
            this.ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));
            // Only the id is kept; a null station means Loaded selects index 0.
            loadStation = station?.Id;
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
            this.archiveDataLiteDbStoreage = archiveDataLiteDbStoreage ?? throw new ArgumentNullException(nameof(archiveDataLiteDbStoreage));
            this.rtDataSubscriber = rtDataSubscriber ?? throw new ArgumentNullException(nameof(rtDataSubscriber));
            this.chartSamplingSubscriber = chartSamplingSubscriber ?? throw new ArgumentNullException(nameof(chartSamplingSubscriber));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            onStationProductChanged = stationChangedSubscriber.Subscribe(OnStationProductChanged);
            this.stationInfoChangedSubscriber = stationInfoChangedSubscriber.Subscribe(OnStationInfoChangedSubscriber);
            onStationDelete = stationDeleteSubscriber.Subscribe(OnStationDelete);
            onMonitorChanged = monitorSubscriber.Subscribe(OnMonitorChanged);
            // The as-cast yields null when the element is missing or is of another type, and the
            // check below turns either case into an exception.
            chartPanel = (owner.FindName("chartPanel") as ChartPanel)!;
            if (chartPanel == null)
                throw new NullReferenceException();
            // The station is passed as a delegate rather than a value, so the chart panel reads
            // whatever currentStation holds when it draws, including after Query or a deletion
            // changes it.
            chartPanelViewModel = new ChartPanelViewModel(
                pointManager,
                () => currentStation?.Tag as Station,
                realTimeDataCenter,
                archiveDataLiteDbStoreage,
                logger,
                chartPanel);
        }

        /// <summary>
        /// 电站选择索引
        /// </summary>
        public int StationSelectedIndex
        {
            get => stationSelectedIndex;
            // Bound to the drop-down. The popup-closed command treats -1 as a search that ended
            // without a click.
            set => SetProperty(ref stationSelectedIndex, value);
        }

        /// <summary>
        /// 电站列表
        /// </summary>
        public CacheableList<ComboxItemViewModel<Guid>> Stations
        {
            get => stations;
            // Loaded and StationsDropDownOpened replace the whole list; filtering calls RePresent
            // on this same list instead of replacing it.
            set => SetProperty(ref stations, value);
        }

        /// <summary>
        /// 数据列表
        /// </summary>
        public Dictionary<string, HomeGroupTableViewModel> GroupTables
        {
            get => groupTables;
            set
            {
                // SetProperty runs first, so the field already holds the new dictionary when the
                // list below is built from it.
                SetProperty(ref groupTables, value);
                // The list is rebuilt from the dictionary values, sorted by GroupOrder. ReadAction
                // and OnAction search this list, so it has to be set before they run.
                GroupTablesList = new ObservableCollection<HomeGroupTableViewModel>(GroupTables.Values.OrderBy(i => i.GroupOrder));
                RaisePropertyChanged(nameof(GroupTablesList));
            }
        }

        /// <summary>
        /// Sorted view of GroupTables for binding. Apart from its initializer, the GroupTables
        /// setter is its only writer in this class.
        /// </summary>
        public ObservableCollection<HomeGroupTableViewModel> GroupTablesList { get; set; } = new ObservableCollection<HomeGroupTableViewModel>();

        /// <summary>
        /// 图表面板上下文
        /// </summary>
        public ChartPanelViewModel ChartPanelViewModel
        {
            get => chartPanelViewModel;
            // OnStationDelete replaces the panel view model through this setter so that bindings
            // pick up the new instance.
            set => SetProperty(ref chartPanelViewModel, value);
        }

        /// <summary>
        /// Each get returns a new command. Opening the drop-down reloads the station list from the
        /// station manager and keeps the current selection by id.
        /// </summary>
        public ICommand StationsDropDownOpenedCommand { get => new AsyncAnotherCommandImplementation(_ => StationsDropDownOpened(_), _ => allowStationOpen); }

        /// <summary>
        /// Filters the visible stations to those whose caption contains the query text. The
        /// argument must be a QueryClickEventArgs, or the cast throws.
        /// </summary>
        public ICommand StationsDropDownQueryCommand { get => new AnotherCommandImplementation(new Action<object>(o =>
        {
            var q = (QueryClickEventArgs)o;
            // For stations A1, B2, B10 and query B, the list shows B2 and B10; RePresent(i =>
            // true) in the popup-closed command brings the full list back.
            Stations.RePresent(i => i.Caption.IndexOf(q.Query) >= 0);
        })); }

        /// <summary>
        /// When the popup closes, the filter is removed and the selection moves from its position
        /// in the filtered list to the same station's position in the full list.
        /// </summary>
        public ICommand StationsDropDownPopupClosedCommand
        {
            get => new AnotherCommandImplementation(new Action<object>(o =>
            {
                // -1 means the popup closed after a search without an item being picked, so the
                // full list comes back with the first station selected.
                if (stationSelectedIndex < 0)
                {
                    //如果选择项是-1
                    //搜索
                    Stations.RePresent(i => true);
                    StationSelectedIndex = 0;
                }
                else
                {
                    //点击了选项
                    if (!Stations.Any()) { StationSelectedIndex = 0; return; }

                    // The id has to be read before the filter is cleared, because the index refers
                    // to the filtered order.
                    var selectIndexId = Stations[StationSelectedIndex].Id;
                    Stations.RePresent(i => true);
                    // Example: the filter shows B2 and B10 with B10 at index 1. After the full
                    // list A1, B2, B10 returns, B10 is found by id and the index becomes 2. If the
                    // id is not found, the first station is selected.
                    var selectIndex = Stations.FirstOrDefault(i => i.Id == selectIndexId);
                    if (selectIndex != null)
                        StationSelectedIndex = Stations.IndexOf(selectIndex);
                    else
                        StationSelectedIndex = 0;
                }
            }));
        }
        /// <summary>
        /// Applies the drop-down selection: the selected station becomes current, and tables and
        /// charts are rebuilt for it.
        /// </summary>
        public ICommand QueryCommand { get => new AsyncAnotherCommandImplementation(Query); }

        /// <summary>
        /// Reloads the stations and remembers the id at the current index, or null when that index
        /// is out of range. On the UI thread it then rebuilds the list sorted by caption with
        /// NumericStringComparer and restores the selection by id, falling back to index 0. It
        /// leaves currentStation alone. OnStationDelete also awaits it to refresh the list.
        /// </summary>
        private async Task StationsDropDownOpened(object obj)
        {
            var _stations = await stationManager.GetStations();
            Guid? id = default;
            if (stations.Count <= stationSelectedIndex || stationSelectedIndex < 0)
                id = default;
            else
                id = stations[stationSelectedIndex].Id;
            // The list is replaced on the UI thread because the drop-down is bound to it.
            Application.Current.Invoke(() =>
            {
                Stations = new CacheableList<ComboxItemViewModel<Guid>>(_stations.Select(i => new ComboxItemViewModel<Guid>(i.Id, i.Name) { Tag = i }).OrderBy(i => i.Caption, new NumericStringComparer()).ToList(),

                                                                          new SimpleKeyIEqualityComparer<ComboxItemViewModel<Guid>, Guid?>(i => i?.Id));

                // Searches the new list, which the Stations setter just above assigned to the
                // field, for the remembered id.
                var selectIndex = stations.FirstOrDefault(i => i.Id == id);
                if (selectIndex == null)
                    StationSelectedIndex = 0;
                else
                    StationSelectedIndex = Stations.IndexOf(selectIndex);
            }, priority: DispatcherPriority.Normal);
        }

        /// <summary>
        /// Runs inside a progress dialog owned by ownerWin. Exceptions are turned into a friendly
        /// message and logged instead of escaping.
        /// </summary>
        private async Task Query(object obj)
        {
            await Application.Current.ShowNotMainProgressDialogTask(ph =>
            {
                // With no stations, nothing is shown or changed.
                if (!Stations.Any()) return Task.CompletedTask;
                // The station selected in the drop-down becomes current before Update runs,
                // because Update subscribes to this station's real-time data.
                currentStation = Stations[stationSelectedIndex];
                Update(null);
                chartPanelViewModel.GetLiveChart(true);
                chartPanelViewModel.GenValueChart();
                chartPanelViewModel.GenStatusChart();
                return Task.CompletedTask;
            }, ownerWin, exFormatter: ex => ex.GetFriendlyError(), exHandler: (ex, err) =>
            {
                logger.LogError(ex, err);
            });
        }

        #region 实时数据监听
        /// <summary>
        /// Real-time data for the current station. Update2 runs for every message except one that
        /// has All set and OnDelete clear; those messages are skipped.
        /// </summary>
        private ValueTask OnDeviceDataChangedChanged(RawDataChangedEventArgs message, CancellationToken token)
        {
            if (!message.All || message.OnDelete)
            {
                Update2();
            }
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Each sampling tick redraws the chart panel. This subscription is not keyed by station.
        /// </summary>
        private ValueTask OnChartSampling(ChartSamplingEventArgs args, CancellationToken token)
        {
            chartPanelViewModel.UpdateChart();
            return ValueTask.CompletedTask;
        }
        #endregion

        /// <summary>
        /// 电站切换监听
        /// </summary>
        /// <param name="message"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        private ValueTask OnStationProductChanged(StationProductChangedEventArgs message, CancellationToken token)
        {
            // Only a change to the station on screen triggers work. A thread-pool task then
            // rebuilds the tables and regenerates all charts, the same steps Query performs.
            if (message.StationId == currentStation?.Id)
                return new ValueTask(Task.Run(() =>
                {
                    Update(null);
                    chartPanelViewModel.GetLiveChart(true);
                    chartPanelViewModel.GenValueChart();
                    chartPanelViewModel.GenStatusChart();
                    return Task.CompletedTask;
                }));
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// When the current station's details change, its caption is refreshed from the station
        /// manager, with the same name used for both languages. Messages for other stations are
        /// ignored.
        /// </summary>
        private ValueTask OnStationInfoChangedSubscriber(StationInfoChangedEventArgs message, CancellationToken token)
        {
            // UpdateStation is nullable, and a message without it is ignored.
            if (message.UpdateStation.HasValue)
                if (message.UpdateStation == currentStation?.Id)
                {
                    return new ValueTask(Task.Run(async () =>
                    {
                        // The result is dereferenced with !, so if GetStation returns null the
                        // task faults at the Name access.
                        var _station = await stationManager.GetStation(currentStation.Id);
                        currentStation.CaptionZHCN = _station!.Name;
                        currentStation.CaptionEn = _station!.Name;
                    }));
                }
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// If the deleted station is the one on screen, the list is reloaded and another station
        /// becomes current.
        /// </summary>
        private ValueTask OnStationDelete(StationDeleteEventArgs message, CancellationToken token)
        {
            var stationId = message.StationId;
            if (stationId == currentStation?.Id)
                return new ValueTask(Task.Run(async () =>
                {
                    // After the reload the deleted id is no longer in the list, so the index falls
                    // back to 0 and the first remaining station is chosen below.
                    await StationsDropDownOpened(null);
                    if (!Stations.Any())
                    {
                        currentStation = null;
                        ChartPanelViewModel = new ChartPanelViewModel(
                            pointManager,
                            () => currentStation?.Tag as Station,
                            realTimeDataCenter,
                            archiveDataLiteDbStoreage,
                            logger,
                            chartPanel);
                    }
                    else
                        currentStation = Stations[stationSelectedIndex];
                    // When currentStation is null, Update builds an empty table set and takes no
                    // per-station subscriptions.
                    Update(null);
                    chartPanelViewModel.GetLiveChart(true);
                    chartPanelViewModel.GenValueChart();
                    chartPanelViewModel.GenStatusChart();
                }));
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Updates only the totals whose flag is set in message.Type, and only for the current
        /// station. Type is a flags value, so one message can carry several totals; for example
        /// GenDayPower | CostDayPower updates GenDay and CostDay and leaves the rest unchanged.
        /// </summary>
        private ValueTask OnMonitorChanged(MonitorChangedEventArgs message, CancellationToken token)
        {
            if (currentStation == null) return ValueTask.CompletedTask;
            if (currentStation.Id == message.DeviceId)
            {
                if (message.Type.HasFlag(MonitorChangedEventArgsType.GenDayPower))
                {
                    GenDay = FriendlyPowerValue(message.GenDay, "0.00");
                }
                if (message.Type.HasFlag(MonitorChangedEventArgsType.GenMonthPower))
                {
                    GenMonth = FriendlyPowerValue(message.GenMonth, "0.00");
                }
                if (message.Type.HasFlag(MonitorChangedEventArgsType.GenYearPower))
                {
                    GenYear = FriendlyPowerValue(message.GenYear, "0.00");
                }
                if (message.Type.HasFlag(MonitorChangedEventArgsType.GenTotalPower))
                {
                    GenTotal = FriendlyPowerValue(message.GenTotal, "0.00");
                }
                if (message.Type.HasFlag(MonitorChangedEventArgsType.CostDayPower))
                {
                    CostDay = FriendlyPowerValue(message.CostDay, "0.00");
                }
                if (message.Type.HasFlag(MonitorChangedEventArgsType.CostMonthPower))
                {
                    CostMonth = FriendlyPowerValue(message.CostMonth, "0.00");
                }
                if (message.Type.HasFlag(MonitorChangedEventArgsType.CostYearPower))
                {
                    CostYear = FriendlyPowerValue(message.CostYear, "0.00");
                }
                if (message.Type.HasFlag(MonitorChangedEventArgsType.CostTotalPower))
                {
                    CostTotal = FriendlyPowerValue(message.CostTotal, "0.00");
                }
            }
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Handler given to each action table. obj must be a (group, action group, action name)
        /// tuple of Chinese names. It writes every action point that matches the tuple, reads each
        /// one back, and sets the pressed state of the buttons in that action group from the values
        /// read. The station's communication pool is suspended for the whole sequence.
        /// </summary>
        private async Task OnAction(object obj)
        {
            await Application.Current.ShowNotMainProgressDialogTask(async ph =>
            {
                var actionInfo = (ValueTuple<string, string, string>)obj;
                // Requires a current station whose Tag is a Station.
                var station = ((Station)currentStation!.Tag)!;
                // Only the action point collection is used here. If the station has no points,
                // nothing is written.
                if (pointManager.TryGetPoints2(station.Id, out var _, out var _, out var _actions, out var _, out var _))
                {
                    var actions = _actions.Where(i =>
                        i.GroupZHCH == actionInfo.Item1
                        && i.ActionGroupNameZHCH == actionInfo.Item2
                        && i.ActionNameZHCH == actionInfo.Item3).ToList();
                    try
                    {
                        // The pool is suspended before the first read or write, and the finally
                        // block resumes it even when one of them throws.
                        await stationManager.SuspendPool(station.CommConfig!.Value);
                        var values = new Dictionary<string, double>();
                        foreach (var i in actions)
                        {
                            RawPointData? rawPointData;
                            // For multi-bit points, the current raw memory is read first and
                            // passed to RawPointData.From together with a bit array whose selected
                            // value is the action value. Other types are encoded from the action
                            // value alone.
                            if (i.DataType == DataType.DT_多位)
                            {
                                var current = await stationManager.Read(station.Id, i);
                                BitArrayItem bitArray = new BitArrayBox(i.BitArray, i.BitArrayDescription2).ToItem();
                                bitArray.SelectValue = (int)i.ActionValue;
                                rawPointData = RawPointData.From(i.DataType, i.ControlFormula, i.ActionValue, bitArray, current.RawMemory);
                            }
                            else
                            {
                                BitArrayBox? bitArrayBox = i.BitArray != null ? new BitArrayBox(i.BitArray, i.BitArrayDescription2) : null;
                                rawPointData = RawPointData.From(i.DataType, i.ControlFormula, i.ActionValue, bitArrayBox?.ToItem(), null);
                            }

                            // A point whose value cannot be encoded is logged and skipped. It gets
                            // no entry in values, so any button that depends on it ends up not
                            // pressed.
                            if (rawPointData == null)
                            {
                                logger.LogWarning("can not get value to bytes");
                                continue;
                            }
                            await stationManager!.Write(station.Id, i, rawPointData.Raw.ToArray()!);

                            // Reading back after the write means pressed states reflect what the
                            // device returns, not what was sent.
                            var value = await stationManager.Read(station.Id, i);
                            var r = value.GetData(out var _valueType);
                            // Booleans become 1 or 0 so they can be compared with ActionValue as
                            // doubles.
                            if (r is bool bBool)
                                r = bBool ? 1 : 0;

                            // The value is parsed from its string form. Dictionary.Add throws if
                            // two written points share a PointId.
                            values.Add(i.PointId, double.Parse($"{r}"));
                        }

                        // Single throws unless exactly one action table has this group name.
                        var actionTable = GroupTablesList.Where(i => i is HomeActionGroupTableViewModel)
                                                         .Cast<HomeActionGroupTableViewModel>()
                                                         .Single(i => i.GroupName.Equals(actionInfo.Item1));

                        // Each entry in actionGroup is one button: its key is the action name and
                        // its value is the list of points that define it.
                        if (actionTable.Actions.TryGetValue(actionInfo.Item2, out var actionGroup))
                        {
                            foreach (var action in actionGroup)
                            {
                                // A button is pressed only if it has at least one IsMatch point
                                // and each of them was written in this call and read back equal to
                                // its ActionValue. Example: On and Off both use point P, with
                                // values 1 and 0. After On is written, P reads 1, so On is pressed
                                // and Off is not.
                                var match = action.Value.Where(i => i.IsMatch).ToList();
                                var pressed = match.Any();
                                foreach (var ma in match)
                                {
                                    if (ma.IsMatch)
                                    {
                                        // A point that was not written in this call has no entry
                                        // in values, which clears pressed.
                                        if (values.TryGetValue(ma.PointId, out var _value))
                                            if (_value == ma.ActionValue)
                                                pressed = pressed && true;
                                            else
                                            {
                                                pressed = false;
                                                break;
                                            }
                                        else
                                        {
                                            pressed = false;
                                            break;
                                        }
                                    }

                                }
                                // The button is found by action group title and action name; First
                                // throws if either is missing.
                                actionTable.ActionLists
                              .First(i => i.Title_ZH.Equals(actionInfo.Item2))
                              .ActionKeyMappers.First(i => i.ActionName.Equals(action.Key))
                              .IsPressed = pressed;
                            }
                        }
                    }
                    finally
                    {
                        // Resumed in finally so that a failed write or read does not leave the
                        // pool suspended.
                        stationManager.ResumePool(station.CommConfig!.Value);
                    }
                }

            }, ownerWin, exFormatter: ex => ex.GetFriendlyError(Resources.Language.Resources.Text_Send_Failed), exHandler: (ex, err) =>
            {
                logger.LogError(ex, err);
            }, showProcessPercent: false, success: () =>
            {
                CoreLib.Wpf.ApplicationExtensions.ShowWindowsMessageBox(Application.Current,
                       ownerWin,
                       Resources.Language.Resources.Text_Send_Success,
                       string.Empty, MessageBoxButton.OK, MessageBoxImage.None);
            });
        }

        /// <summary>
        /// Formats an energy value. Above 9999.99 it is divided by 1000 and shown in MWh, otherwise
        /// in kWh, both with two decimals; null gives the default text plus kWh. Examples: 12345.6
        /// gives 12.35MWh, 9999.99 gives 9999.99kWh, and null with 0.00 gives 0.00kWh.
        /// </summary>
        private string FriendlyPowerValue(double? value, string defalutValue)
        {
            if (value.HasValue)
                if (value > 9999.99)
                    return $"{value / 1000:0.00}MWh";
                else
                    return $"{value:0.00}kWh";
            else
                return defalutValue + "kWh";
        }

        /// <summary>
        /// First load. It fetches the stations, fills the drop-down sorted by caption, selects the
        /// constructor's station or the first one, makes it current, and builds tables and charts.
        /// With no stations it returns before any of this, leaving the list empty and nothing
        /// subscribed.
        /// </summary>
        internal override async Task Loaded()
        {
            var adminStation = await stationManager.GetStations();
            var _stations = adminStation;
            if (!_stations.Any()) return;
            // The list and selection change on the UI thread, and the remaining steps run after
            // Invoke returns.
            Application.Current.Invoke(() =>
            {
                Stations = new CacheableList<ComboxItemViewModel<Guid>>(_stations.Select(i => new ComboxItemViewModel<Guid>(i.Id, i.Name) { Tag = i }).OrderBy(i => i.Caption, new NumericStringComparer()).ToList(),

                                                                        new SimpleKeyIEqualityComparer<ComboxItemViewModel<Guid>, Guid?>(i => i?.Id));
                if (loadStation.HasValue)
                {
                    var title = Stations.FirstOrDefault(i => i.Id == loadStation.Value);
                    if (title != null)
                        StationSelectedIndex = Stations.IndexOf(title);
                    else
                        StationSelectedIndex = 0;
                }
                else
                    StationSelectedIndex = 0;
                // Unlike StationsDropDownOpened, Loaded also sets currentStation, so the first
                // view shows the selected station.
                currentStation = Stations[StationSelectedIndex];
            });
            Update(null);
            //init livechart
            chartPanelViewModel.GetLiveChart(true);
            chartPanelViewModel.GenValueChart();
            chartPanelViewModel.GenStatusChart();
        }

        /// <summary>
        /// Full rebuild for the current station. It releases the previous data and sampling
        /// subscriptions, builds new group tables on the UI thread, refreshes action states and
        /// totals, and then subscribes again.
        /// </summary>
        private void Update(object obj)
        {
            if (loading)
                return;

            try
            {
                loading = true;
                // The previous station's subscriptions are released before its tables are
                // replaced.
                onDeviceDataChanged?.Dispose();
                onChartSampling?.Dispose();

                var value = Application.Current.Invoke(() =>
                {
                    // A null result (no station, or no points) becomes an empty dictionary, so the
                    // screen is cleared rather than keeping the old tables.
                    return GetRealTimeDataGroup() ?? new Dictionary<string, HomeGroupTableViewModel>();

                });
                // The setter also rebuilds GroupTablesList, which ReadAction searches, so this
                // assignment has to come before ReadAction.
                GroupTables = value;
                ReadAction();
                GetStationMonitor();
                chartPanelViewModel.GetLiveChart();

                // With no current station the method stops here, and no per-station subscriptions
                // are taken.
                if (currentStation == null) return;
                // The data subscription is keyed by station id, so only this station's changes
                // reach OnDeviceDataChangedChanged.
                onDeviceDataChanged = rtDataSubscriber.Subscribe(currentStation.Id, OnDeviceDataChangedChanged);
                onChartSampling = chartSamplingSubscriber.Subscribe(OnChartSampling);
            }
            catch (Exception)
            {
                // On failure the new subscriptions are released before the exception is rethrown,
                // so a half-built view gets no live updates.
                onDeviceDataChanged?.Dispose();
                onChartSampling?.Dispose();
                throw;
            }
            finally
            {
                // Reset in finally so that an exception does not leave both update paths blocked.
                loading = false;

            }
        }

        /// <summary>
        /// Incremental refresh for real-time messages. It builds a fresh group set and copies point
        /// values into the existing tables by group key, so the bound table objects stay the same.
        /// Groups not already in GroupTables are ignored, and no tables are added or removed.
        /// </summary>
        private void Update2()
        {
            if (loading)
                return;

            try
            {
                loading = true;
                var d = Application.Current.Invoke(() => GetRealTimeDataGroup() ?? new());

                foreach (var i in d)
                {
                    if (GroupTables.TryGetValue(i.Key, out var g))
                    {
                        // Tables flagged UpdateWithPoints, set when a group's first point is a
                        // payload point, take the whole point dictionary at once. Other tables are
                        // updated one point at a time.
                        if (g.UpdateWithPoints)
                        {
                            g.UpdatePoints(i.Value.GetPoints());
                        }
                        else
                            foreach (var j in i.Value.GetPoints())
                            {
                                g.UpdatePoint(j.Key, j.Value);
                            }
                    }
                }
            }
            finally
            {
                loading = false;
            }
        }

        /// <summary>
        /// 获取实时数据组
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, HomeGroupTableViewModel>? GetRealTimeDataGroup()
        {
            // Builds every home table for the current station from its point definitions and the
            // latest real-time snapshot. Returns null when there is no current station, or when
            // the point manager has no points for it; the second case is logged.
            if (currentStation == null)
                return default;
            var station = currentStation;
            if (pointManager.TryGetPoints2(station.Id, out var generalCollectionPoints, out var playloadCollectionPoints, out var actionCollectionPoints, out var gridCollectionPoints, out var batteryCollectionPoints))
            {
                // When hasData is false there is no snapshot, and rows show their ArgsValue text
                // or --. The snapshot is disposed once the tables are built.
                var hasData = realTimeDataCenter.TryGetData(station.Id, out var data);

                // General points that carry action names. Their action arrays are parallel, with
                // one slot per action.
                var _generalActions = generalCollectionPoints.Where(i => i.Type == PointType.General || i.Type == PointType.MultiPointDelivery)
                                                      .Where(i => i.ActionName?.Any() ?? false)
                                                      .ToList();
                // For each Chinese group name: true if any distinct action name is both displayed
                // and shown on the home screen. Each name's flags come from the first point whose
                // name array contains it, at that name's index. Example: names [Start, Stop] with
                // ActionHomeDisplay [false, true] make the group true, because Stop qualifies.
                var _action = _generalActions
                    .GroupBy(i => i.GroupZHCH)
                    .ToDictionary(i => i.Key,
                                  i => i.SelectMany(i => i.ActionNameZHCH)
                                        .Distinct()
                                        .Select(i =>
                                        {
                                            var point = _generalActions.First(p => p.ActionNameZHCH.Contains(i));
                                            var index = Array.IndexOf(point.ActionNameZHCH, i);
                                            return (
                                            ActionNameZHCN: i,
                                            ActionName: point.ActionName![index],
                                            ActionDisplay: point.ActionDisplay![index],
                                            ActionHomeDisplay: point.ActionHomeDisplay![index],
                                            ActionBitmap: point.ActionBitmap![index],
                                            ActionRemark: point.ActionRemark?[index],
                                            ActionOrder: point.ActionOrder![index]);
                                        }).Where(i => i.ActionDisplay).Where(i => i.ActionHomeDisplay).Any());

                // Action points of groups flagged true join the read points. They lead to an
                // action panel for their group instead of a row.
                var high = generalCollectionPoints.Where(i => i.Type == PointType.General || i.Type == PointType.MultiPointDelivery)
                                                      .Where(i => i.ActionName?.Any() ?? false)
                                                      .Where(i => _action[i.GroupZHCH]);
                // Displayable read points grouped by group name, plus the action points above.
                // Each group becomes a general table whose rows are its non-action points; it gets
                // an action panel only if the group has action points.
                Dictionary<string, HomeGroupTableViewModel> gActions = generalCollectionPoints.Cast<CollectionPoint2>()
                              .Where(i => i.Type != PointType.Info)
                              .Where(i => i.GroupDisplay)
                              .Where(i => i.RWRole == RWRole.Read)
                              .Where(i => i.PlatformDisplayConfig)
                              .Where(i => i.HomeDisplay)
                              .Concat(high.Cast<CollectionPoint2>())
                              .GroupBy(i => i.GroupName)
                              .ToDictionary(i => i.Key,
                              i =>
                              {
                                  // A group that has any general point with action names gets an
                                  // ActionPanelViewModel, which ReadAction later refreshes.
                                  var actionPanel = i.Any(i => i is GeneralCollectionPoint g && (g.ActionName?.Any() ?? false)) ? new ActionPanelViewModel(pointManager, realTimeDataCenter, stationManager, logger, ownerWin, (Station)station.Tag, i.Key, true) : null;
                                  var pDic = i.Where(i => !(i is GeneralCollectionPoint g && (g.ActionName?.Any() ?? false)))
                                  .SelectMany(j =>
                                  {
                                      // Row text depends on the data available. With snapshot data
                                      // for the point, it is the display value or remark,
                                      // formatted by type. If the snapshot lacks the point or its
                                      // data cannot be read, it is the point's ArgsValue text.
                                      // With no snapshot at all it is the same, except that
                                      // payload points with a PlayMode are left out.
                                      if (hasData)
                                      {
                                          if (data.TryGetValue(j.PointId, out var p))
                                          {
                                              if ((p as RawPointData)?.TryGetData(out var d, out var dataType) ?? false)
                                              {
                                                  // GetDisplayValue returns the mapped value plus
                                                  // optional Chinese and English remarks; a remark,
                                                  // when present, replaces the value in that language.
                                                  var (value, Remark_ZHCN, Remark_EN) = j.GetDisplayValue(d)!.Value;
                                                  d = value;
                                                  var (Remark_ZHCN2, Remark_EN2) = (Remark_ZHCN, Remark_EN);

                                                  if (dataType == DataType.DT_NONE)
                                                      dataType = j.DataType;

                                                  // Time and date types become strings using the
                                                  // formats from the language resources, and
                                                  // entry-type values are unwrapped to their Value.
                                                  if (d != null)
                                                  {
                                                      if (j.DataType == DataType.DT_16位时分)
                                                          d = ((TimeOnly)d).ToString(Resources.Language.Resources.Format_TimeOnly_HS);
                                                      if (j.DataType == DataType.DT_48位时分秒)
                                                          d = ((TimeOnly)d).ToString(Resources.Language.Resources.Format_TimeOnly);
                                                      if (j.DataType == DataType.DT_48位年月日时分秒)
                                                          d = ((DateTime)d).ToString(Resources.Language.Resources.Format_DateTime);
                                                      if (j.DataType == DataType.DT_录入型)
                                                          d = (d as ValueWithTranslation)!.Value;
                                                  }

                                                  // A missing value and missing remark show as --.
                                                  // Rows also carry unit, label type and VarOrder,
                                                  // which is used for sorting.
                                                  return new[]
                                                  {
                                                      (j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, Remark_ZHCN2??d?.ToString()??"--", Remark_EN2??d?.ToString()??"--")
                                                      {
                                                          Unit = j.Unit ?? string.Empty ,
                                                          LabelType = j.ToHomeControalType(),
                                                          Bitmap = j.Bitmap,
                                                          VarOrder = j.VarOrder,
                                                          RemarkZHCN = j.RemarkZHCN,
                                                          RemarkEN = j.RemarkEN
                                                      })
                                                  };
                                              }
                                              else
                                                  return new[]
                                                  {
                                                  (j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, j.ArgsValueZHCH??"--", j.ArgsValueEN??"--")
                                                  {
                                                      Unit = j.Unit ?? string.Empty ,
                                                      LabelType = j.ToHomeControalType(),
                                                      Bitmap = j.Bitmap,
                                                      VarOrder = j.VarOrder,
                                                      RemarkZHCN = j.RemarkZHCN,
                                                      RemarkEN = j.RemarkEN
                                                  })
                                              };
                                          }
                                          else
                                              return new[]
                                              {
                                              (j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, j.ArgsValueZHCH??"--", j.ArgsValueEN??"--")
                                              {
                                                  LabelType = j.ToHomeControalType(),
                                                  Unit = j.Unit ?? string.Empty ,
                                                  Bitmap = j.Bitmap,
                                                  VarOrder = j.VarOrder,
                                                  RemarkZHCN = j.RemarkZHCN,
                                                  RemarkEN = j.RemarkEN
                                              })
                                          };
                                      }
                                      else
                                      {
                                          // With no snapshot, payload points that have a PlayMode
                                          // produce no row.
                                          if (j is PlayloadCollectionPoint playload)
                                              if (playload.PlayMode.HasValue)
                                                  return Array.Empty<(string, GroupTablePointViewModel)>();
                                          return new[]
                                          {
                                              (j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, j.ArgsValueZHCH??"--", j.ArgsValueEN??"--")
                                              {
                                                  LabelType = j.ToHomeControalType(),
                                                  Unit = j.Unit ?? string.Empty ,
                                                  Bitmap = j.Bitmap,
                                                  VarOrder = j.VarOrder,
                                                  RemarkZHCN = j.RemarkZHCN,
                                                  RemarkEN = j.RemarkEN
                                              })
                                          };
                                      }
                                  }).ToDictionary(i => i.Item1, i => i.Item2);
                                  // Group order, bitmap and the UpdateWithPoints flag all come
                                  // from the group's first point, so the order of points decides
                                  // them.
                                  return (HomeGroupTableViewModel)new HomeGeneralGroupTableViewModel(i.Key, pDic, actionPanel)
                                  {
                                      GroupOrder = i.First().GroupOrder,
                                      UpdateWithPoints = i.First() is PlayloadCollectionPoint,
                                      GroupBitmap = i.FirstOrDefault()?.GroupBitmap
                                  };
                              });
                // The first IsMain grid point of each group name is that group's main point; grid
                // groups without one are dropped below.
                var mainPoints = gridCollectionPoints.Where(i => i.IsMain).GroupBy(i => i.GroupName).ToDictionary(i => i.Key, i => i.First());
                // In grid tables, the main point's value decides which other rows are live. Each
                // other point has a set of GridEnums. When the main point's value, as an int, is
                // in that set, the row shows its own value and is enabled; otherwise it shows --
                // and is disabled. Example: a main value of 2 with GridEnums {1, 2} enables the
                // row, and a main value of 3 disables it.
                Dictionary<string, HomeGroupTableViewModel> gTimes = gridCollectionPoints.Cast<CollectionPoint2>().Where(i => i.PlatformDisplayConfig).Where(i => i.HomeDisplay)
                              .GroupBy(i => i.GroupName)
                              .Where(i => mainPoints.ContainsKey(i.Key))
                              .ToDictionary(i => i.Key,
                              i =>
                              {
                                  var mainPoint = mainPoints[i.Key];
                                  var pDic = i.SelectMany(
                                      j =>
                                      {
                                          // The main point's row is enabled in every branch, and
                                          // it gets VarOrder double.MinValue so it sorts first.
                                          var isMainPoint = j.PointId == mainPoint.PointId;
                                          if (hasData)
                                          {
                                              if (data.TryGetValue(mainPoint.PointId, out var p))
                                              {
                                                  // The main point's value is read again for each row
                                                  // of the group, since each row's enabled state
                                                  // depends on it.
                                                  var d = (p as RawPointData)!.GetData(out var dataType);
                                                  var (value, Remark_ZHCN, Remark_EN) = mainPoint.GetDisplayValue(d)!.Value;
                                                  d = value;
                                                  var (Remark_ZHCN2, Remark_EN2) = (Remark_ZHCN, Remark_EN);
                                                  if (dataType == DataType.DT_NONE)
                                                      dataType = mainPoint.DataType;

                                                  if (d != null)
                                                  {
                                                      if (mainPoint.DataType == DataType.DT_16位时分)
                                                          d = ((TimeOnly)d).ToString(Resources.Language.Resources.Format_TimeOnly_HS);
                                                      if (mainPoint.DataType == DataType.DT_48位时分秒)
                                                          d = ((TimeOnly)d).ToString(Resources.Language.Resources.Format_TimeOnly);
                                                      if (mainPoint.DataType == DataType.DT_48位年月日时分秒)
                                                          d = ((DateTime)d).ToString(Resources.Language.Resources.Format_DateTime);
                                                  }
                                                  // The main point's own row shows its formatted value
                                                  // or remark.
                                                  if (isMainPoint)
                                                      return new[]
                                                        {
                                                  (j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, Remark_ZHCN2??d?.ToString()??"--", Remark_EN2??d?.ToString()??"--")
                                                  {
                                                      Unit = j.Unit ?? string.Empty ,
                                                      LabelType = j.ToHomeControalType(),
                                                      Bitmap = j.Bitmap,
                                                      VarOrder = (j.PointId == mainPoint.PointId)?double.MinValue:j.VarOrder,
                                                      ValueIsEnable = true,
                                                      GridEnums = ((GridCollectionPoint)j).GridEnums,
                                                      RemarkZHCN = j.RemarkZHCN,
                                                      RemarkEN = j.RemarkEN
                                                  })
                                        };
                                                  else
                                                  {
                                                      if (data.TryGetValue(j.PointId, out var v))
                                                      {
                                                          var dr = (v as RawPointData)!.GetData(out var _dataType);
                                                          var (valueR, Remark_ZHCNR, Remark_ENR) = j.GetDisplayValue(dr)!.Value;
                                                          dr = valueR;
                                                          var (Remark_ZHCN2R, Remark_EN2R) = (Remark_ZHCNR, Remark_ENR);
                                                          if (_dataType == DataType.DT_NONE)
                                                              _dataType = j.DataType;

                                                          if (dr != null)
                                                          {
                                                              if (j.DataType == DataType.DT_16位时分)
                                                                  dr = ((TimeOnly)dr).ToString(Resources.Language.Resources.Format_TimeOnly_HS);
                                                              if (j.DataType == DataType.DT_48位时分秒)
                                                                  dr = ((TimeOnly)dr).ToString(Resources.Language.Resources.Format_TimeOnly);
                                                              if (j.DataType == DataType.DT_48位年月日时分秒)
                                                                  dr = ((DateTime)dr).ToString(Resources.Language.Resources.Format_DateTime);
                                                          }

                                                          // The main value is tested as text, so a formatted
                                                          // time or any non-integer value fails int.TryParse
                                                          // and leaves the row disabled.
                                                          System.Text.StringBuilder sb = new();
                                                          sb.Append($"{d}");
                                                          if (int.TryParse(sb.ToString(), out var _dr))
                                                              if (((GridCollectionPoint)j).GridEnums.Contains(_dr))
                                                              {
                                                                  return new[]
                                                                  {
                                                  (j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, Remark_ZHCN2R??dr?.ToString()??"--", Remark_EN2R??dr?.ToString()??"--")
                                                  {
                                                      Unit = j.Unit ?? string.Empty ,
                                                      LabelType = j.ToHomeControalType(),
                                                      Bitmap = j.Bitmap,
                                                      VarOrder = (j.PointId == mainPoint.PointId)?double.MinValue:j.VarOrder,
                                                      ValueIsEnable = true,
                                                      GridEnums = ((GridCollectionPoint)j).GridEnums,
                                                      RemarkZHCN = j.RemarkZHCN,
                                                      RemarkEN = j.RemarkEN
                                                  })
                                                                  };
                                                              }

                                                          // The main value is not in this point's GridEnums,
                                                          // so the row is disabled and shows --.
                                                          return new[]
                                                          {
                                              (j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, "--", "--")
                                              {
                                                  LabelType = j.ToHomeControalType(),
                                                  Unit = j.Unit ?? string.Empty ,
                                                  Bitmap = j.Bitmap,
                                                  VarOrder = (j.PointId == mainPoint.PointId)?double.MinValue:j.VarOrder,
                                                  ValueIsEnable = false,
                                                  GridEnums = ((GridCollectionPoint)j).GridEnums,
                                                  RemarkZHCN = j.RemarkZHCN,
                                                  RemarkEN = j.RemarkEN
                                              })
                                          };
                                                      }
                                                      else
                                                      {
                                                          // This point has no snapshot entry, so it shows --
                                                          // either way, but it is still enabled when the main
                                                          // value is in its GridEnums.
                                                          if (int.TryParse($"{d}", out var _d) && ((GridCollectionPoint)j).GridEnums.Contains(_d))
                                                          {
                                                              return new[]
                                                              {
                                              (j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, "--", "--")
                                              {
                                                  LabelType = j.ToHomeControalType(),
                                                  Unit = j.Unit ?? string.Empty ,
                                                  Bitmap = j.Bitmap,
                                                  VarOrder = (j.PointId == mainPoint.PointId)?double.MinValue:j.VarOrder,
                                                  ValueIsEnable = true,
                                                  GridEnums = ((GridCollectionPoint)j).GridEnums,
                                                  RemarkZHCN = j.RemarkZHCN,
                                                  RemarkEN = j.RemarkEN
                                              })
                                          };
                                                          }

                                                          return new[]
                                                          {
                                              (j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, "--", "--")
                                              {
                                                  LabelType = j.ToHomeControalType(),
                                                  Unit = j.Unit ?? string.Empty ,
                                                  Bitmap = j.Bitmap,
                                                  VarOrder = (j.PointId == mainPoint.PointId)?double.MinValue:j.VarOrder,
                                                  ValueIsEnable = false,
                                                  GridEnums = ((GridCollectionPoint)j).GridEnums,
                                                  RemarkZHCN = j.RemarkZHCN,
                                                  RemarkEN = j.RemarkEN
                                              })
                                          };
                                                      }
                                                  }
                                              }
                                              else
                                                  return new[]
                                                  {
                                                  (j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, "--", "--")
                                                  {
                                                      LabelType = j.ToHomeControalType(),
                                                      Unit = j.Unit ?? string.Empty ,
                                                      Bitmap = j.Bitmap,
                                                      VarOrder = (j.PointId == mainPoint.PointId)?double.MinValue:j.VarOrder,
                                                      ValueIsEnable = (isMainPoint ? true : false),
                                                      GridEnums = ((GridCollectionPoint)j).GridEnums,
                                                      RemarkZHCN = j.RemarkZHCN,
                                                      RemarkEN = j.RemarkEN
                                                  })
                                              };
                                          }
                                          else
                                              return new[]
                                              {
                                              (j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, "--", "--")
                                              {
                                                  LabelType = j.ToHomeControalType(),
                                                  Unit = j.Unit ?? string.Empty ,
                                                  Bitmap = j.Bitmap,
                                                  VarOrder = (j.PointId == mainPoint.PointId)?double.MinValue:j.VarOrder,
                                                  ValueIsEnable = (isMainPoint ? true : false),
                                                  GridEnums = ((GridCollectionPoint)j).GridEnums
                                              })
                                          };

                                      }).ToDictionary(j => j.Item1, j => j.Item2);
                                  // The grid table is given the main point's id; its order and
                                  // bitmap come from the group's first point.
                                  return (HomeGroupTableViewModel)new HomeGridGroupTableViewModel(i.Key, mainPoint.PointId, pDic)
                                  {
                                      GroupOrder = i.First().GroupOrder,
                                      GroupBitmap = i.FirstOrDefault()?.GroupBitmap
                                  };
                              });
                // Action tables: displayable action points sorted by VarOrder, then ActionOrder,
                // and grouped by group name, then by Chinese action group name, then by Chinese
                // action name into point lists. GroupBy keeps first-seen order, so the sort
                // decides the order of action groups and buttons.
                Dictionary<string, HomeGroupTableViewModel> groupActionPoints = actionCollectionPoints.Where(i => i.GroupDisplay)
                                        .Where(i => i.ActionDisplay)
                                        .Where(i => i.HomeDisplay)
                                        .OrderBy(i => i.VarOrder)
                                        .ThenBy(i => i.ActionOrder)
                                        .GroupBy(i => i.GroupName)
                                        .Select(i => (
                                        i.Key,
                                        i.GroupBy(i => i.ActionGroupNameZHCH)))
                                        .ToDictionary(i => i.Key,
                                        i =>
                                        {
                                            // A null action group name becomes the empty-string
                                            // key.
                                            var _action = i.Item2
                                            .Select(i => (i.Key, i.GroupBy(i => i.ActionNameZHCH).ToDictionary(j => j.Key, j => j.ToList())))
                                            .ToDictionary(i => i.Key ?? string.Empty,
                                                          i => i.Item2);

                                            // OnAction is handed to the table as the callback for
                                            // its buttons.
                                            return (HomeGroupTableViewModel)new HomeActionGroupTableViewModel(i.Item1,
                                                i.Item2.First().First().GroupZHCH,
                                                _action,
                                                OnAction)
                                            {
                                                GroupOrder = i.Item2.First().First().GroupOrder,
                                                GroupBitmap = i.Item2.First().First().GroupBitmap
                                            };
                                        });

                // Only the snapshot is disposed here; the rows already hold their values as
                // strings.
                data?.Dispose();
                // The three table sets are merged and ordered by GroupOrder. A group name used by
                // two of the sets makes ToDictionary throw.
                return gActions.Concat(gTimes).Concat(groupActionPoints)
                            .OrderBy(i => i.Value.GroupOrder)
                            .ToDictionary(i => i.Key, i => i.Value);
            }

            logger.LogWarning("Station<{station}> do not has points.", station.Caption);

            return default;
        }

        /// <summary>
        /// Sets all eight totals from the current station's monitor data. When there is no station
        /// or no monitor entry, each total gets the default 0.00kWh.
        /// </summary>
        private void GetStationMonitor()
        {
            var stationMonitor = currentStation;
            if (stationMonitor != null && realTimeDataCenter.TryGetMonitor(stationMonitor.Id, out var monitor))
            {
                var dto = monitor;
                GenDay = FriendlyPowerValue(dto!.GenDay, "0.00");
                GenMonth = FriendlyPowerValue(dto!.GenMonth, "0.00");
                GenYear = FriendlyPowerValue(dto!.GenYear, "0.00");
                GenTotal = FriendlyPowerValue(dto!.GenTotal, "0.00");

                CostDay = FriendlyPowerValue(dto!.CostDay, "0.00");
                CostMonth = FriendlyPowerValue(dto!.CostMonth, "0.00");
                CostYear = FriendlyPowerValue(dto!.CostYear, "0.00");
                CostTotal = FriendlyPowerValue(dto!.CostTotal, "0.00");
            }
            else
            {
                GenDay = FriendlyPowerValue(null, "0.00");
                GenMonth = FriendlyPowerValue(null, "0.00");
                GenYear = FriendlyPowerValue(null, "0.00");
                GenTotal = FriendlyPowerValue(null, "0.00");

                CostDay = FriendlyPowerValue(null, "0.00");
                CostMonth = FriendlyPowerValue(null, "0.00");
                CostYear = FriendlyPowerValue(null, "0.00");
                CostTotal = FriendlyPowerValue(null, "0.00");
            }
        }

        /// <summary>
        /// A language change rebuilds tables and charts, so values formatted with the language
        /// resources are produced again.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            Update(null);
            chartPanelViewModel.GetLiveChart(true);
            chartPanelViewModel.GenValueChart();
            chartPanelViewModel.GenStatusChart();
        }

        /// <summary>
        /// Until the first update, the totals show 0.00 without a unit; afterwards they carry kWh
        /// or MWh.
        /// </summary>
        private string genDay = "0.00";

        public string GenDay
        {
            get => genDay;
            set => SetProperty(ref genDay, value);
        }

        private string genMonth = "0.00";

        public string GenMonth
        {
            get => genMonth;
            set => SetProperty(ref genMonth, value);
        }
        private string genYear = "0.00";

        public string GenYear
        {
            get => genYear;
            set => SetProperty(ref genYear, value);
        }
        private string genTotal = "0.00";

        public string GenTotal
        {
            get => genTotal;
            set => SetProperty(ref genTotal, value);
        }
        private string costDay = "0.00";

        public string CostDay
        {
            get => costDay;
            set => SetProperty(ref costDay, value);
        }

        private string costMonth = "0.00";

        public string CostMonth
        {
            get => costMonth;
            set => SetProperty(ref costMonth, value);
        }

        private string costYear = "0.00";

        public string CostYear
        {
            get => costYear;
            set => SetProperty(ref costYear, value);
        }

        private string costTotal = "0.00";

        public string CostTotal
        {
            get => costTotal;
            set => SetProperty(ref costTotal, value);
        }

        protected override void OnDispose(bool disposing)
        {
            // Releases all event subscriptions. The per-station ones are null if Update never
            // subscribed.
            if (disposing)
            {
                onStationProductChanged.Dispose();
                onStationDelete.Dispose();
                stationInfoChangedSubscriber.Dispose();
                onMonitorChanged.Dispose();
                onDeviceDataChanged?.Dispose();
                onChartSampling?.Dispose();
            }

        }

        /// <summary>
        /// Maps a data type to a point type code. It returns -1 whenever a display value exists.
        /// Otherwise it returns 101 for the enum values 0 and 1000 and for any value of 2000 or
        /// more, and -1 for the rest. Example: 1500 without a display value gives -1, and 2001
        /// gives 101.
        /// </summary>
        private int GetPointType(DataType dataType, bool hasDisplayValue)
        {
            var i = (int)dataType;
            if (hasDisplayValue)
                return -1;
            else if (i == 0)
                return 101;
            else if (i >= 2000)
                return 101;
            else if (i == 1000)
                return 101;
            else
                return -1;
        }

        /// <summary>
        /// Brings action button states in line with the device. General tables with an action panel
        /// refresh that panel and its match state. Action tables read their points and mark each
        /// button pressed when all its match points hold its action values. Returns early when
        /// there is no current station, no points, or no action table.
        /// </summary>
        private async Task ReadAction()
        {
            if (currentStation == null)
                return;
            var station = currentStation;


            if (pointManager.TryGetPoints2(station.Id, out var _c, out var _p, out var actions, out var _g, out var _b))
            {
                // Lazy query over GroupTablesList that is evaluated again at each use below, so it
                // reflects the tables built by the latest Update.
                var actionVMs = GroupTablesList.Where(i => i is HomeActionGroupTableViewModel
                                || ((i is HomeGeneralGroupTableViewModel) && i.ActionPanelViewModel != null));
                if (actionVMs.Any())
                {
                    // Requires the current station's Tag to be a Station with a CommConfig.
                    var s = (station.Tag as Station)!.CommConfig!.Value;
                    try
                    {
                        await stationManager.SuspendPool(s);
                        // Panels in general tables are refreshed before action tables are read,
                        // and both happen while the pool is suspended.
                        foreach (var _actionTable in actionVMs.Where(i => i is HomeGeneralGroupTableViewModel))
                        {
                            _actionTable.ActionPanelViewModel?.Update(null);
                            if (_actionTable.ActionPanelViewModel != null)
                                await _actionTable.ActionPanelViewModel.UploadMatchState();
                        }
                        foreach (var _actionTable in actionVMs.Where(i => i is HomeActionGroupTableViewModel)
                                                                .Cast<HomeActionGroupTableViewModel>())
                        {
                            foreach (var actionVm in _actionTable.ActionLists)
                            {
                                // Buttons are grouped by ActionTitle, which is compared with each
                                // action point's Chinese action group name.
                                foreach (var action in actionVm.ActionKeyMappers.GroupBy(i => i.ActionTitle))
                                {
                                    // Points are grouped by PointId so each device point is read
                                    // once, even when several buttons use it.
                                    var _action = actions.Where(i => i.GroupName.Equals(_actionTable.Title) && i.ActionGroupNameZHCH == action.Key)
                                        .GroupBy(i => i.PointId);

                                    //目标状态
                                    //key是pointid
                                    var values = new Dictionary<string, double>();
                                    foreach (var ap in _action)
                                    {
                                        // Only the first definition of each point is read. Its
                                        // value, with booleans as 1 or 0, is what the buttons'
                                        // action values are compared against.
                                        var value = (await stationManager.Read(station.Id, ap.First()));
                                        var _value = value.GetData(out var _valueType);
                                        if (_value is bool _valueBool)
                                            _value = _valueBool ? 1 : 0;

                                        values.Add(ap.First().PointId, double.Parse($"{_value}"));
                                    }

                                    foreach (var actionBtn in action)
                                    {
                                        var doc = actions.Where(i => i.GroupName.Equals(_actionTable.Title) && i.ActionGroupNameZHCH == action.Key && i.ActionNameZHCH.Equals(actionBtn.ActionName))
                                                               .Where(i => i.IsMatch)
                                                               .ToList();

                                        // Same rule as OnAction: pressed needs at least one
                                        // IsMatch point, each equal to its ActionValue, and a
                                        // point with no read value clears it. Example: a button
                                        // whose match points expect 1 and 0 is pressed only if the
                                        // reads are exactly 1 and 0.
                                        var pressed = doc.Any();
                                        foreach (var d in doc)
                                        {
                                            if (d.IsMatch)
                                            {

                                                if (values.TryGetValue(d.PointId, out var _value))
                                                    if (_value == d.ActionValue)
                                                        pressed = pressed && true;
                                                    else
                                                    {
                                                        pressed = false;
                                                        break;
                                                    }
                                                else
                                                {
                                                    pressed = false;
                                                    break;
                                                }
                                            }

                                        }
                                        actionBtn.IsPressed = pressed;
                                    }

                                }
                            }
                        }
                    }
                    finally
                    {
                        // Resumed in finally so that a failed read does not leave the pool
                        // suspended.
                        stationManager.ResumePool(s);
                    }
                }
            }


        }
    }
}
