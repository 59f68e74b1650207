/*
 * Builds a station's action buttons from its action points and sends the chosen action's values to
 * the device. Points can be limited to one group, and to home-page items. Update fills Actions
 * from the point manager, and each button calls OnAction. OnAction runs VerifyCore, suspends the
 * station's polling pool, writes every matching point, reads back linked points and refreshes
 * pressed states through UploadMatchState, then resumes the pool. UploadMatchState reads every
 * action point and marks a button pressed only when all of its matched points hold that action's
 * value.
 */
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using static ValmeTor.Resources.Language.Resources;

namespace ValmeTor.ViewModels
{
    class ActionPanelViewModel : BaseViewModel
    {
        private ObservableCollection<ActionKeyMapper> actions = [];

        private readonly PointManager pointManager;
        private readonly RealTimeDataCenter realTimeDataCenter;
        private readonly Abstractions.IStationManager stationManager;
        private readonly ILogger logger;
        private readonly FrameworkElement owner;
        private readonly Station station;
        /// <summary>
        /// A null group means no group filter; otherwise only points whose GroupName equals it are
        /// used.
        /// </summary>
        private readonly string group;
        /// <summary>
        /// When true, only entries flagged for home display are listed and button bitmaps are
        /// hidden.
        /// </summary>
        private readonly bool home;

        public ActionPanelViewModel(PointManager pointManager, RealTimeDataCenter realTimeDataCenter, Abstractions.IStationManager stationManager, ILogger logger, FrameworkElement owner, Station station, string group, bool home)
        {
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
            this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
            // Station, group and home are stored without null checks; station is dereferenced by
            // every later method.
            this.station = station;
            this.group = group;
            this.home = home;
        }

        public ObservableCollection<ActionKeyMapper> Actions
        {
            get => actions;

            set
            {
                SetProperty(ref actions, value);

                // HasActions is computed from actions, so its change is raised here for bindings
                // to refresh.
                RaisePropertyChanged(nameof(HasActions));
            }
        }

        public bool HasActions => actions.Count > 0;

        private async Task OnAction(object obj)
        {
            await Application.Current.ShowNotMainProgressDialogTask(async ph =>
            {
                // The button argument must be a boxed three-string tuple; Item3 is the action name
                // looked up in ActionNameZHCH.
                var actionInfo = ((string, string, string))obj;

                // VerifyCore runs before the pool is suspended, so an exception from it stops the
                // send before any write.
                await VerifyCore(actionInfo);

                // Only points1 is searched for actions; all five collections are joined so
                // readbacks can resolve any point. If no points are found, nothing is sent.
                if (pointManager.TryGetPoints2(station.Id, out var points1, out var points2, out var points3, out var points4, out var points5))
                {
                    var points = points1.ConcatAllPoints(points2, points3, points4, points5);

                    try
                    {
                        // The matching ResumePool sits in finally, so the pool is resumed even
                        // when a read or write throws.
                        await stationManager.SuspendPool(station.CommConfig.Value);

                        // The query is lazy: it is filtered again by the readback loop below.
                        var task2 = points1.Where(i => (group == null || i.GroupName.Equals(group)) && i.ActionNameZHCH?.Contains(actionInfo.Item3) == true);

                        foreach (var ctrl3 in task2)
                        {
                            // ActionNameZHCH and ActionValue are parallel arrays. With names [A,
                            // B] and values [1, 0], action B gives index 1 and value 0. The cast
                            // to int drops any fraction.
                            int index = Array.IndexOf(ctrl3.ActionNameZHCH, actionInfo.Item3);

                            int value = (int)ctrl3.ActionValue[index];

                            // Multi-bit points read the current raw memory first.
                            // RawPointData.From then receives it together with a box whose
                            // SelectValue is the action value. Other types skip the read.
                            if (ctrl3.DataType == DataType.DT_多位)
                            {
                                var r = await this.stationManager.Read(station.Id, ctrl3);

                                var box = new BitArrayBox(ctrl3.BitArray, ctrl3.BitArrayDescription2).ToItem();
                                box.SelectValue = value;

                                var rawPointData = RawPointData.From(ctrl3.DataType, ctrl3.ControlFormula, value, box, r.RawMemory);

                                // A null conversion logs a warning and skips only this point; the
                                // rest are still written.
                                if (rawPointData is null)
                                {
                                    logger.LogWarning("can not get value to bytes");
                                    continue;
                                }

                                await this.stationManager.Write(station.Id, ctrl3, rawPointData.Raw.ToArray());
                            }
                            else
                            {
                                var rawPointData = RawPointData.From(ctrl3.DataType, ctrl3.ControlFormula, value, ctrl3.BitArray != null ? new BitArrayBox(ctrl3.BitArray, ctrl3.BitArrayDescription2).ToItem() : null);

                                if (rawPointData is null)
                                {
                                    logger.LogWarning("can not get value to bytes");
                                    continue;
                                }

                                await this.stationManager.Write(station.Id, ctrl3, rawPointData.Raw.ToArray());
                            }
                        }

                        // Readback starts only after every write has been attempted, once per
                        // entry in each point's ReadbackPoint.
                        foreach (var ctrl3 in task2)
                        {
                            foreach (var item in ctrl3.ReadbackPoint)
                            {
                                await stationManager.ReadbackPoint(station.Id, item, points);
                            }
                        }

                        // Pressed states are refreshed while the pool is still suspended.
                        await UploadMatchState();
                    }
                    finally
                    {
                        stationManager.ResumePool(station.CommConfig.Value);
                    }
                }

            }, (SimpleWindow)owner, null, null, ex => ex.GetFriendlyError(Text_Send_Failed), (ex, err) => logger.LogError(ex, err), true, true, true, 100d, false, null, () => Application.Current.ShowWindowsMessageBox((Window)this.owner, Text_Send_Success));
        }

        /// <summary>
        /// The argument is not used. Points qualify if they are Action or MultiPointDelivery type,
        /// in the group, and have at least one ActionName.
        /// </summary>
        public void Update(object obj)
        {
            if (pointManager.TryGetPoints(station.Id, out var points1, out _))
            {
                var _action_points = points1.Where(i =>
                {
                    return i.Type is PointType.Action or PointType.MultiPointDelivery;
                }).Where(i =>
                {
                    // GroupName is compared here, as it is when sending.
                    return this.group == null || (this.group != null && i.GroupName.Equals(this.group));
                }).Where(i =>
                {
                    return i.ActionName?.Any() is true;
                }).ToList();

                // Each distinct name takes its attributes from the first point that lists it, at
                // that name's index. If two points share a name, the later point's display
                // settings are ignored.
                var query = _action_points.SelectMany(i => i.ActionNameZHCH).
                    Distinct().
                    Select(i =>
                    {
                        var p = _action_points.First(p => p.ActionNameZHCH.Contains(i));

                        int index = Array.IndexOf(p.ActionNameZHCH, i);
                        
                        // Item1 is the name key, Item2 the display name, Item3 the show flag,
                        // Item4 the home flag, Item5 the bitmap, Item6 the optional remark and
                        // Item7 the sort order.
                        return (i, p.ActionName[index], p.ActionDisplay[index], p.ActionHomeDisplay[index], p.ActionBitmap[index], p.ActionRemark?[index], p.ActionOrder[index]);
                    }).
                    Where(i =>
                    {
                        return i.Item3; // Item3 决定是否显示
                    }).Where(i =>
                    {
                        return home == false || i.Item4;//  Item4 决定是否主页显示
                    }).OrderBy(i =>
                    {
                        return i.Item7;
                    }).ToList().Select(i =>
                    {
                        return new ActionKeyMapper(group, "default", i.Item1, i.Item5, OnAction)
                        { ShowActionBitMap = home == false, DisplayName = i.Item2, ActionRemark = i.Item6};
                    });

                // Going through the property setter also raises HasActions.
                Actions = new ObservableCollection<ActionKeyMapper>(query);
            }
        }

        public async Task UploadMatchState()
        {
            // Uses the same filters as Update, so it sees the points the buttons were built from.
            if (pointManager.TryGetPoints2(station.Id, out var points1, out _, out _, out _, out _))
            {
                var _action_points = points1.Where(i =>
                {
                    return i.Type is PointType.Action or PointType.MultiPointDelivery;
                }).Where(i =>
                {
                    return this.group == null || (this.group != null && i.GroupName.Equals(this.group));
                }).Where(i =>
                {
                    return i.ActionName?.Any() is true;
                }).ToList();

                var dict = new Dictionary<string, double>();

                foreach (var point in _action_points)
                {
                    var data = await this.stationManager.Read(station.Id, point);
                    // Bool readings become 1 or 0; every other value is formatted to text and
                    // parsed back as a double.
                    var value = data.GetData(out var dt);

                    if (value is bool)
                    {
                        value = (bool)value == true ? 1 : 0;
                    }

                    // Add throws if two qualifying points share a PointId.
                    dict.Add(point.PointId, double.Parse($"{value}"));
                }

                foreach (var actionBtn in actions)
                {
                    var points = _action_points.Where(i =>
                    {
                        int index = Array.IndexOf(i.ActionNameZHCH, actionBtn.ActionName);
                        // Only points whose IsMatch flag at the action's index is true decide the
                        // pressed state.
                        return index >= 0 && i.IsMatch[index];
                    }).ToList();

                    // A button with no matched points starts false, so it is never shown pressed.
                    bool flag = points.Any();

                    foreach (var point in points)
                    {
                        if (dict.TryGetValue(point.PointId, out var val))
                        {
                            int index = Array.IndexOf(point.ActionNameZHCH, actionBtn.ActionName);

                            // Exact double comparison: a reading of 1 against ActionValue 1 keeps
                            // the flag. A missing reading or any mismatch clears it and ends the
                            // loop.
                            if (val == point.ActionValue[index])
                            {
                                flag &= true;
                                continue;
                            }
                        }

                        flag &= false;
                        break;
                    }

                    actionBtn.IsPressed = flag;
                }
            }
        }

        /// <summary>
        /// Returns false only when the station's points are unavailable; otherwise returns true
        /// after every matching point has been checked.
        /// </summary>
        private async Task<bool> VerifyCore((string, string, string) actionInfo)
        {
            var id = station.Id;

            if (pointManager.TryGetPoints2(station.Id, out var points1, out var points2, out _, out var points3, out _))
            {
                var query = points1.Where(i =>
                {
                    return (this.group == null || i.GroupName.Equals(this.group)) && i.ActionNameZHCH?.Contains(actionInfo.Item3) == true;
                });
                foreach (var item in query)
                {
                    var index = Array.IndexOf(item.ActionNameZHCH, actionInfo.Item3);

                    // Each point is checked with its action value as text and must be a
                    // CollectionPoint2, or the cast throws.
                    await VerifyHelper.VerifyUpLo2($"{item.ActionValue[index]}", id, realTimeDataCenter, pointManager, stationManager, (CollectionPoint2)item);
                }

                return true;
            }

            return false;
        }
    }
}
