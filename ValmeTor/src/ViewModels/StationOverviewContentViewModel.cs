/*
 * Builds and refreshes the overview page for one station: grouped tables of live point values,
 * plus a chart panel. The constructor subscribes to five message channels. Device data messages
 * copy changed "current_" cell values into the existing tables through Update2. Product changes,
 * language changes and Loaded rebuild every table through Update and regenerate the charts.
 * Station info messages reload the station and its title, and deletion messages switch the
 * launcher content away. GetRealTimeDataGroup is the one builder both update paths use. Update and
 * Update2 share the loading flag, and OnDispose releases the subscriptions.
 */
using Autofac;
using Autofac.Core;
using CoreLib.Events;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using ValmeTor.DataStorage;
using ValmeTor.Events;
using ValmeTor.Internals;
using ValmeTor.Resources.Language;
using ValmeTor.Views;
using ValmeTor.Models;
using ValmeTor.Abstractions;
using MessagePipe;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Security.Claims;
using Timer = System.Timers.Timer;
using Language = ValmeTor.Resources.Language.Resources;
using CoreLib.Wpf;
using ValmeTor.Views.Controls;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;

namespace ValmeTor.ViewModels
{
    internal class StationOverviewContentViewModel : BaseContentViewModel
    {
        private readonly SimpleWindow ownerWin;
        /// <summary>
        /// Not readonly because OnStationInfoChangedSubscriber replaces it with a freshly loaded
        /// station; later table builds and the chart panel's lambda then see the new object.
        /// </summary>
        private Station station;
        private readonly PointManager pointManager;
        private readonly RealTimeDataCenter realTimeDataCenter;
        private readonly IStationManager stationManager;
        private readonly ILogger logger;
        /// <summary>
        /// The five subscription handles below are kept only so OnDispose can release them.
        /// </summary>
        private readonly IDisposable onDeviceDataChanged;
        private readonly IDisposable onChartSampling;
        private readonly IDisposable onStationProductChanged;
        private readonly IDisposable stationInfoChangedSubscriber;
        private readonly IDisposable onStationDelete;
        /// <summary>
        /// Set for the whole of Update or Update2; a call that finds it set returns at once and
        /// does nothing.
        /// </summary>
        private bool loading;
        private string title = string.Empty;
        /// <summary>
        /// Keyed by group name. It starts as an empty dictionary rather than null, so the
        /// GroupTables setter and Update2's lookups work before the first build.
        /// </summary>
        private Dictionary<string, OverviewGroupViewModel> groupTables = new Dictionary<string, OverviewGroupViewModel>();
        private ChartPanelViewModel chartPanelViewModel;

        /// <summary>
        /// Only the first six arguments are null-checked. The device data subscription is keyed by
        /// station.Id, so only this station's data messages reach OnDeviceDataChangedChanged; the
        /// other four channels deliver every message and their handlers filter by id where needed.
        /// </summary>
        public StationOverviewContentViewModel(SimpleWindow ownerWin, FrameworkElement owner, Station station, PointManager pointManager, RealTimeDataCenter realTimeDataCenter, ArchiveDataLiteDbStoreage archiveDataLiteDbStoreage, IStationManager stationManager, ILogger<StationOverviewContentViewModel> logger, IAsyncSubscriber<Guid, RawDataChangedEventArgs> rtDataSubscriber, IAsyncSubscriber<ChartSamplingEventArgs> chartSamplingSubscriber, IAsyncSubscriber<StationProductChangedEventArgs> stationChangedSubscriber, IAsyncSubscriber<StationInfoChangedEventArgs> stationInfoChangedSubscriber, IAsyncSubscriber<StationDeleteEventArgs> stationDeleteSubscriber)
        {
            this.ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));
            this.station = station ?? throw new ArgumentNullException(nameof(station));
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            onDeviceDataChanged = rtDataSubscriber.Subscribe(station.Id, OnDeviceDataChangedChanged);
            onChartSampling = chartSamplingSubscriber.Subscribe(OnChartSampling);
            onStationProductChanged = stationChangedSubscriber.Subscribe(OnStationProductChanged);
            this.stationInfoChangedSubscriber = stationInfoChangedSubscriber.Subscribe(OnStationInfoChangedSubscriber);
            onStationDelete = stationDeleteSubscriber.Subscribe(OnStationDelete);

            // The station is passed as a lambda, not a value, so the panel always reads the
            // current field after a reload. The owner element must contain a named "chartPanel"
            // ChartPanel, or construction throws.
            chartPanelViewModel = new ChartPanelViewModel(pointManager, () => this.station, realTimeDataCenter, archiveDataLiteDbStoreage, logger, owner.FindName("chartPanel") as ChartPanel ?? throw new NullReferenceException());
        }

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        public Dictionary<string, OverviewGroupViewModel> GroupTables
        {
            get => groupTables;
            // The previous dictionary is captured before the swap, and its groups are disposed
            // only after SetProperty has published the new one, so bindings move to the new set
            // first.
            set
            {
                var lastTable = groupTables;
                SetProperty(ref groupTables, value);
                foreach (var group in lastTable.Values)
                {
                    group.Dispose();
                }
            }
        }

        public ChartPanelViewModel ChartPanelViewModel => chartPanelViewModel;


        /// <summary>
        /// A new command object is created on every read of this property.
        /// </summary>
        public ICommand ViewProductionInformationCommand => new AnotherCommandImplementation(ViewProductionInformation);


        /// <summary>
        /// Full rebuild: replaces the whole GroupTables dictionary, which disposes every previous
        /// group. A null result from the builder (station has no points) becomes an empty
        /// dictionary, which clears the page.
        /// </summary>
        private void Update(object obj)
        {
            if (loading)
            {
                return;
            }
            try
            {
                loading = true;
                Title = station.Name;

                // The builder runs through Application.Current.Invoke, so point lookup and view
                // model construction happen on the application dispatcher, whatever thread raised
                // the event.
                var newTables = Application.Current.Invoke(() =>
                {
                    return GetRealTimeDataGroup() ?? new Dictionary<string, OverviewGroupViewModel>();
                });
                GroupTables = newTables;
            }
            finally
            {
                // Cleared in finally so an exception thrown while building does not leave later
                // updates blocked.
                loading = false;
            }
        }

        /// <summary>
        /// Incremental refresh for live data. A complete new set is built, but nothing is replaced:
        /// only Status, Visibility and "current_" cell values are copied into groups and cells that
        /// already exist. Groups or cells present only in the new set are ignored, so structural
        /// changes need Update.
        /// </summary>
        private void Update2()
        {
            if (loading)
            {
                return;
            }
            try
            {
                loading = true;

                var newTables = Application.Current.Invoke(() =>
                {
                    return GetRealTimeDataGroup() ?? new Dictionary<string, OverviewGroupViewModel>();
                });

                foreach (var item in newTables)
                {
                    if (GroupTables.TryGetValue(item.Key, out var origin))
                    {
                        origin.Status = item.Value.Status;
                        origin.Visibility = item.Value.Visibility;
                        foreach (var new_cell in item.Value.CellDict)
                        {
                            // Example: the existing group holds cell "current_a" showing "1.0" and
                            // the new build shows "1.5". ValueRaw and Value are copied, and the
                            // group object itself stays bound. A cell whose key lacks the prefix,
                            // or is missing from the existing group, is left untouched.
                            if (new_cell.Key.StartsWith("current_") && origin.CellDict.TryGetValue(new_cell.Key, out var origin_cell ))
                            {
                                if (origin_cell.Value!=new_cell.Value.Value)
                                {
                                    origin_cell.ValueRaw = new_cell.Value.ValueRaw;
                                    origin_cell.Value = new_cell.Value.Value;
                                }
                            }
                        }
                    }
                }

                // The freshly built groups served only as a source of values, so each one is
                // disposed here; the bound groups in GroupTables are kept.
                foreach (var group in newTables.Values)
                {
                    group.Dispose();
                }
            }
            finally
            {
                loading = false;
            }
        }

        /// <summary>
        /// Runs Update2 synchronously inside the publisher's call and then reports completion.
        /// </summary>
        private ValueTask OnDeviceDataChangedChanged(RawDataChangedEventArgs message, CancellationToken token)
        {
            Update2();

            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Not filtered by station; every sampling message updates this panel's chart.
        /// </summary>
        private ValueTask OnChartSampling(ChartSamplingEventArgs args, CancellationToken token)
        {
            chartPanelViewModel.UpdateChart();
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Only this station's messages act. The rebuild and the three chart steps run in order on
        /// a thread-pool task, and the returned ValueTask completes when they finish.
        /// </summary>
        private ValueTask OnStationProductChanged(StationProductChangedEventArgs message, CancellationToken token)
        {
            if (message.StationId == station.Id)
            {
                return new ValueTask(Task.Run(() =>
                {
                    Update(null);
                    chartPanelViewModel.GetLiveChart(true);
                    chartPanelViewModel.GenValueChart();
                    chartPanelViewModel.GenStatusChart();
                }));
            }
            else
            {
                return ValueTask.CompletedTask;
            }
        }

        /// <summary>
        /// UpdateStation is nullable; a message without it, or for another station, is ignored.
        /// Otherwise the station is fetched again from the manager, stored in the field, and its
        /// name becomes the title.
        /// </summary>
        private ValueTask OnStationInfoChangedSubscriber(StationInfoChangedEventArgs message, CancellationToken token)
        {
            if (message.UpdateStation.HasValue && message.UpdateStation == station.Id)
            {
                return new ValueTask(Task.Run(async () =>
                {
                    var s = await stationManager.GetStation(station.Id);
                    station = s;
                    Title = s.Name;
                }));
            }
            else
            {
                return ValueTask.CompletedTask;
            }
        }

        /// <summary>
        /// On deletion of this station, the owner window's DataContext is read on the dispatcher
        /// and cast to LauncherViewModel, which throws if it is another type. The view then
        /// switches to the content key "h".
        /// </summary>
        private ValueTask OnStationDelete(StationDeleteEventArgs message, CancellationToken token)
        {
            if (message.StationId == station.Id)
            {
                return new ValueTask(Task.Run(async () =>
                {
                    await ((LauncherViewModel)Application.Current.Invoke(() => ownerWin.DataContext)).SwitchContent("h");
                }));
            }
            else
            {
                return ValueTask.CompletedTask;
            }
        }

        /// <summary>
        /// Shows the same information box in two cases: the point lookup fails, or the station has
        /// no Info-type point. Otherwise it opens the production information dialog.
        /// </summary>
        private void ViewProductionInformation(object obj)
        {
            if (pointManager.TryGetPoints2(station.Id, out var points, out var _, out var _, out var _, out var _))
            {
                if (points.Where(i => i.Type == PointType.Info).Count() <= 0)
                {
                    Application.Current.ShowWindowsMessageBox(ownerWin, Language.Info_No_Info_Point_Group, "", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, MessageBoxOptions.None);
                    return;
                }
            }
            else 
            { 
                Application.Current.ShowWindowsMessageBox(ownerWin, Language.Info_No_Info_Point_Group, "", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, MessageBoxOptions.None);
                return;
            }


            // The station is handed to the dialog's view model as an Autofac NamedParameter called
            // "station", with ownerWin as the dialog owner.
            Application.Current.OpenNewWindowDialog<ProductionInformationView, ProductionInformationViewModel>(out var _, owner: ownerWin, parameters: [new NamedParameter("station", (object)station)]);
        }

        /// <summary>
        /// Initial load: tables first, then the live chart (with true), the value chart and the
        /// status chart. All of it runs synchronously before the completed task is returned.
        /// </summary>
        internal override Task Loaded()
        {
            Update(null);
            chartPanelViewModel.GetLiveChart(true);
            chartPanelViewModel.GenValueChart();
            chartPanelViewModel.GenStatusChart();

            return Task.CompletedTask;
        }

        /// <returns>ViewModel；如果失败，返回Null值</returns>
        private Dictionary<string, OverviewGroupViewModel>? GetRealTimeDataGroup()
        {
            // Returns null only when the station has no points, and a dictionary keyed by group
            // name otherwise. Without a data snapshot, every cell is built from configuration,
            // with "--" or configured argument texts.
            var succPoints = pointManager.TryGetPoints2(station.Id, out var points, out var playloadPoints, out var actionPoints, out var gridPoints, out var batteryPoints);
            if (!succPoints)
            {
                logger.LogWarning("Station<{station}> do not has points.", station.Name);

                return null;
            }

            // When hasData is false, data is not read; every access below is guarded by hasData.
            var hasData = realTimeDataCenter.TryGetData(station.Id, out var data);

            // For each grid group name, the first grid point marked IsMain. The query at the end
            // drops grid groups with no entry here, so the indexer in CreateGroup finds its key.
            var mainPoints =
                    gridPoints.Where(i => i.IsMain)
                              .GroupBy(i => i.GroupName)
                              .ToDictionary(i => i.Key, i => i.First());

            // Reads the group's status first. The first point's GroupStatus descriptor is matched
            // against all points by address, register type and bit array, and that point's live
            // value becomes the status.
            OverviewGroupViewModel CreateGroup(IGrouping<string, CollectionPoint2> group)
            {
                var statusPoint = group.FirstOrDefault()?.GroupStatus;
                double? statusValue = null;
                if (statusPoint != null && hasData)
                {
                    var statusCollectionPoint = points.FirstOrDefault(o => o.Address == statusPoint.A && o.RegisterType == statusPoint.R && BitArrayDTO.LiteralEquals(o.BitArray, statusPoint.B));
                    if (statusCollectionPoint != null
                        && data.TryGetValue(statusCollectionPoint.PointId, out var statusData)
                        && statusData is RawPointData statusRawPointData
                        && statusRawPointData.TryGetData(out var statusRaw, out _))
                    {
                        // Only three raw types convert: a double is used as is, a bool becomes 1
                        // or 0, and a byte is widened. Any other type, or a missing value, leaves
                        // the status null.
                        statusValue = statusRaw switch
                        {
                            double doubleValue => doubleValue,
                            bool boolValue => boolValue ? 1 : 0,
                            byte byteValue => byteValue,
                            _ => (double?)null,
                        };
                    }
                }

                // Grid groups get a header cell built from their main point plus one cell per grid
                // point. All other groups take the general path below.
                if (group.First().Type == PointType.Grid)
                {
                    var mainPoint = mainPoints[group.Key];
                    // The cells are keyed by PointId; ToDictionary throws if two points in one
                    // group share an id.
                    Dictionary<string, (GridCollectionPoint, GroupTablePointViewModel)> dict = group.SelectMany(CreateGridCells).ToDictionary(j => j.Item1, j => j.Item2);
                    // The "is var" patterns always match. The real conditions are: snapshot
                    // present, main point data found, data of type RawPointData, a non-null
                    // display value, and a non-null value inside it. Failing any one selects the
                    // "--" header in the else branch.
                    if (hasData &&
                        data.TryGetValue(mainPoint.PointId, out var dd) &&
                        dd is RawPointData mainRawPointData &&
                        mainRawPointData.GetData(out var dataType) is var dv_tmp &&
                        mainPoint.GetDisplayValue(dv_tmp) is var dv && dv != null &&
                        dv.Value.ch is var displayValueZhCh && dv.Value.en is var displayValueEn &&
                        dv.Value.value is var value &&
                        value is not null)
                    {
                        // When the data reports DT_NONE, the configured type is used instead, but
                        // only for InputValueType.
                        if (dataType == DataType.DT_NONE)
                        {
                            dataType = mainPoint.DataType;
                        }
                        // The formatting checks use the configured type, not the reported one, and
                        // the casts assume the value holds a TimeOnly or DateTime for these types.
                        if (mainPoint.DataType == DataType.DT_16位时分)
                        {
                            value = ((TimeOnly)value).ToString(Language.Format_TimeOnly_HS);
                        }
                        if (mainPoint.DataType == DataType.DT_48位时分秒)
                        {
                            value = ((TimeOnly)value).ToString(Language.Format_TimeOnly);
                        }
                        if (mainPoint.DataType == DataType.DT_48位年月日时分秒)
                        {
                            value = ((DateTime)value).ToString(Language.Format_DateTime);
                        }
                        // Text falls back in order: localized display string, then the value's
                        // text, then "--". The formatted value is also passed as the cell's raw
                        // value.
                        var displayValue = new GroupTablePointViewModel(mainPoint.NameZHCH, mainPoint.NameEN, displayValueZhCh ?? value?.ToString() ?? "--", displayValueEn ?? value?.ToString() ?? "--", value)
                        {
                            Unit = mainPoint.Unit ?? string.Empty,
                            LabelType = -4,
                            InputValueType = GetPointType(dataType, mainPoint.HasDescription()),
                            Visibility = mainPoint.PlatformDisplayConfig,
                            RemarkZHCN = mainPoint.RemarkZHCN,
                            RemarkEN = mainPoint.RemarkEN,
                        };
                        return new OverviewGridGroupViewModel(group.Key, (mainPoint.PointId, displayValue), dict)
                        {
                            GroupBitmap = group.FirstOrDefault()?.GroupBitmap,
                            Status = StatusValueToBool(statusValue)
                        };
                    }
                    else 
                    {
                        // Placeholder header: no value is passed, and the configured data type
                        // decides the input type.
                        var displayValue = new GroupTablePointViewModel(mainPoint.NameZHCH, mainPoint.NameEN, "--", "--")
                        {
                            Unit = mainPoint.Unit ?? string.Empty,
                            LabelType = -4,
                            InputValueType = GetPointType(mainPoint.DataType, mainPoint.HasDescription()),
                            Visibility = mainPoint.PlatformDisplayConfig,
                            RemarkZHCN = mainPoint.RemarkZHCN,
                            RemarkEN = mainPoint.RemarkEN,
                        };
                        return new OverviewGridGroupViewModel(group.Key, (mainPoint.PointId, displayValue), dict)
                        {
                            GroupBitmap = group.FirstOrDefault()?.GroupBitmap,
                            Status = StatusValueToBool(statusValue)
                        };
                    }
                }

                // Non-grid groups: one cell per point, keyed by PointId, with the same
                // duplicate-key rule as grid cells.
                Dictionary<string, GroupTablePointViewModel> cells = group.SelectMany(CreateGeneralCells).ToDictionary(j => j.Item1, j => j.Item2);
                return new OverviewGeneralGroupViewModel(group.Key, cells)
                {
                    GroupBitmap = group.FirstOrDefault()?.GroupBitmap,
                    Status = StatusValueToBool(statusValue)
                };
            }

            // Yields exactly one tuple per point. The cast assumes every point in a grid group is
            // a GridCollectionPoint. LabelType is -4 when a value is shown and -1 for the "--"
            // placeholder.
            IEnumerable<(string, (GridCollectionPoint, GroupTablePointViewModel))> CreateGridCells(CollectionPoint2 j)
            {
                if (hasData && data.TryGetValue(j.PointId, out var data2))
                {
                    // Assumes every snapshot entry is RawPointData and that GetDisplayValue
                    // returns a value; the null-forgiving operators add no check.
                    var rawValue = (data2 as RawPointData)!.GetData(out var dataType);
                    var (value, displayValueZhCh, displayValueEn) = j.GetDisplayValue(rawValue)!.Value;
                    if (dataType == DataType.DT_NONE)
                    {
                        dataType = j.DataType;
                    }
                    if (value != null)
                    {
                        if (j.DataType == DataType.DT_16位时分)
                        {
                            value = ((TimeOnly)value).ToString(Language.Format_TimeOnly_HS);
                        }
                        if (j.DataType == DataType.DT_48位时分秒)
                        {
                            value = ((TimeOnly)value).ToString(Language.Format_TimeOnly);
                        }
                        if (j.DataType == DataType.DT_48位年月日时分秒)
                        {
                            value = ((DateTime)value).ToString(Language.Format_DateTime);
                        }
                        return [(j.PointId, ((GridCollectionPoint)j, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, displayValueZhCh ?? value?.ToString() ?? "--", displayValueEn ?? value?.ToString() ?? "--")
                        {
                            Unit = j.Unit ?? string.Empty,
                            LabelType = -4,
                            InputValueType = GetPointType(dataType, j.HasDescription()),
                            RemarkZHCN = j.RemarkZHCN,
                            RemarkEN = j.RemarkEN,
                        }))];
                    }
                }
                // Reached when there is no snapshot, no entry for this point, or a null value.
                return [(j.PointId, ((GridCollectionPoint)j, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, "--", "--")
                {
                    LabelType = -1,
                    Unit = j.Unit ?? string.Empty,
                    InputValueType = GetPointType(j.DataType, j.HasDescription()),
                    RemarkZHCN = j.RemarkZHCN,
                    RemarkEN = j.RemarkEN,
                }))];
            }

            // Three outcomes. Data that decodes gives a value cell with LabelType -4. An entry
            // that exists but cannot be decoded gives "--" with LabelType -4. No entry at all
            // gives the configured argument texts with LabelType -1.
            IEnumerable<(string, GroupTablePointViewModel)> CreateGeneralCells(CollectionPoint2 j)
            {
                if (hasData && data.TryGetValue(j.PointId, out var data2))
                {
                    if (data2 is RawPointData rawPointData && rawPointData.TryGetData(out var rawValue, out var dataType))
                    {
                        var (value, displayValueZhCh, displayValueEn) = j.GetDisplayValue(rawValue)!.Value;
                        // Here dataType is nullable; a null or DT_NONE type falls back to the
                        // configured type.
                        if (dataType.GetValueOrDefault() == DataType.DT_NONE)
                        {
                            dataType = j.DataType;
                        }
                        if (value != null)
                        {
                            if (j.DataType == DataType.DT_16位时分)
                            {
                                value = ((TimeOnly)value).ToString(Language.Format_TimeOnly_HS);
                            }
                            if (j.DataType == DataType.DT_48位时分秒)
                            {
                                value = ((TimeOnly)value).ToString(Language.Format_TimeOnly);
                            }
                            if (j.DataType == DataType.DT_48位年月日时分秒)
                            {
                                value = ((DateTime)value).ToString(Language.Format_DateTime);
                            }
                            // Values of this type arrive wrapped in ValueWithTranslation, and only
                            // the inner Value is shown.
                            if (j.DataType == DataType.DT_录入型)
                            {
                                value = ((ValueWithTranslation)value).Value;
                            }
                        }
                        return [(j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, displayValueZhCh ?? value?.ToString() ?? "--", displayValueEn ?? value?.ToString() ?? "--")
                        {
                            Unit = j.Unit ?? string.Empty,
                            LabelType = -4,
                            InputValueType = GetPointType(dataType ?? rawPointData.GetActualDataType(), j.HasDescription()),
                            RemarkZHCN = j.RemarkZHCN,
                            RemarkEN = j.RemarkEN,
                        })];
                    }
                    return [(j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, "--", "--")
                    {
                        Unit = j.Unit ?? string.Empty,
                        LabelType = -4,
                        InputValueType = GetPointType((data2 as RawPointData)?.GetActualDataType() ?? DataType.DT_NONE, j.HasDescription()),
                        RemarkZHCN = j.RemarkZHCN,
                        RemarkEN = j.RemarkEN,
                    })];
                }
                return [(j.PointId, new GroupTablePointViewModel(j.NameZHCH, j.NameEN, j.ArgsValueZHCH ?? "--", j.ArgsValueEN ?? "--")
                {
                    LabelType = -1,
                    Unit = j.Unit ?? string.Empty,
                    InputValueType = GetPointType(j.DataType, j.HasDescription()),
                    RemarkZHCN = j.RemarkZHCN,
                    RemarkEN = j.RemarkEN,
                })];
            }

            // Info points are excluded. Points must be displayed in groups, readable, and enabled
            // for platform display. Sorting by GroupOrder before grouping means each group's
            // First() is its lowest-order point, and that point decides whether the group is
            // treated as a grid group.
            var tables = (from i in points.Cast<CollectionPoint2>().Concat(gridPoints).Where(i => i.Type != PointType.Info)
                          where i.GroupDisplay && i.RWRole == RWRole.Read && i.PlatformDisplayConfig
                          orderby i.GroupOrder
                          group i by i.GroupName into g
                          where g.First().Type != PointType.Grid || mainPoints.ContainsKey(g.First().GroupName)
                          select g).ToDictionary(g => g.Key, g => CreateGroup(g));

            // ToDictionary above has already built every group, so the snapshot can be released
            // before returning; lazy queries could not be evaluated after this.
            data?.Dispose();

            return tables;
        }

        /// <summary>
        /// Repeats the Loaded sequence, so texts produced with the language-dependent formats are
        /// rebuilt.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            Update(null);
            chartPanelViewModel.GetLiveChart(true);
            chartPanelViewModel.GenValueChart();
            chartPanelViewModel.GenStatusChart();
        }

        /// <summary>
        /// Only the message subscriptions are released here, and only on the disposing path.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                onDeviceDataChanged.Dispose();
                onChartSampling.Dispose();
                onStationProductChanged.Dispose();
                stationInfoChangedSubscriber.Dispose();
                onStationDelete.Dispose();
            }
        }

        /// <summary>
        /// Any point with a description gives -5. Otherwise the numeric enum value decides: 0, 1000
        /// or anything from 2000 up gives 101, and every other value gives -5. For example, 1500
        /// gives -5 and 2001 gives 101.
        /// </summary>
        private int GetPointType(DataType dataType, bool hasDisplayValue)
        {
            if (hasDisplayValue)
            {
                return -5;
            }
            return (int)dataType switch
            {
                0 => 101,
                >= 2000 => 101,
                1000 => 101,
                _ => -5,
            };
        }

        /// <summary>
        /// Only exact 0.0 and 1.0 map to false and true; null, 2 or 0.5 all give null.
        /// </summary>
        private bool? StatusValueToBool(double? statusValue)
        {
            return statusValue switch 
            {
                0 => false,
                1 => true,
                _ => null,
            };
        }
    }
}
