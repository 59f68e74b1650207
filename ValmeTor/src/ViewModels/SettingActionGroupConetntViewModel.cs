/*
 * Backs a settings page that shows a station's action points for one group as groups of buttons,
 * and reads or sends those actions over the station's communication. Loaded builds Actions from
 * the point manager, grouped by action-group name and then action name, and derives ActionLists
 * from it. The LoadedCommand then reads current point values and sets each button's IsPressed when
 * its matching points hold their action values. A button press reaches OnAction, which writes the
 * selected action's points, reads them back, runs their readback points and recomputes the pressed
 * states of that group. Reads and writes both suspend the station's pool around the device traffic
 * and resume it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using ValmeTor.Abstractions;
using ValmeTor.Exceptions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using Microsoft.Extensions.Logging;

namespace ValmeTor.ViewModels;
internal class SettingActionGroupConetntViewModel : BaseContentViewModel, ISettingContentViewModel
{
    /// <summary>
    /// Owner window for the progress dialog in OnAction and for the success message boxes.
    /// </summary>
    private readonly SimpleWindow ownerWin;

    private readonly Station station;
    private readonly PointManager pointManager;
    private readonly IStationManager stationManager;
    private readonly ILogger logger;

    /// <summary>
    /// Only action points whose GroupName equals this value are shown; the value is not
    /// null-checked.
    /// </summary>
    private readonly string group;

    /// <summary>
    /// Set while Update rebuilds the lists, so a nested Update call returns at once instead of
    /// rebuilding again.
    /// </summary>
    private bool loading = false;
    public SettingActionGroupConetntViewModel(
        SimpleWindow ownerWin,
        Station station,
        PointManager pointManager,
        IStationManager stationManager,
        ILogger<SettingActionGroupConetntViewModel> logger,
        string group)
    {
        this.ownerWin = ownerWin ?? throw new ArgumentNullException(nameof(ownerWin));

        this.station = station ?? throw new ArgumentNullException(nameof(station));
        this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
        this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.group = group;
    }

    #region 属性
    /// <summary>
    /// Keyed by ActionGroupNameZHCH (null becomes empty) and then by ActionNameZHCH. ReadCore and
    /// OnAction evaluate pressed states from it, so until Update fills it, a read finds nothing to
    /// evaluate.
    /// </summary>
    private Dictionary<string, Dictionary<string, List<ActionCollectionPoint>>> actions = new();
    /// <summary>
    /// 显示的动作_ActionGroupNameZHCH,ActionNameZHCH,[同一类动作的多个实例]
    /// </summary>
    public Dictionary<string, Dictionary<string, List<ActionCollectionPoint>>> Actions
    {
        set
        {
            SetProperty(ref actions, value);
            // Also notifies ActionLists, since the button groups are derived from this dictionary.
            RaisePropertyChanged(nameof(ActionLists));
        }

        get
        {
            return actions;
        }
    }

    private System.Collections.ObjectModel.ObservableCollection<ActionKeyMapperGroup> actionLists = new();
    public System.Collections.ObjectModel.ObservableCollection<ActionKeyMapperGroup> ActionLists
    {
        set => SetProperty(ref actionLists, value);

        get
        {
            return actionLists;
        }
    }

    /// <summary>
    /// Each get creates a new command; this read runs without the success message box.
    /// </summary>
    public ICommand LoadedCommand => new AsyncAnotherCommandImplementation(OnLoaded);
    private Task OnLoaded(object obj) => Read(true);

    #endregion

    #region command

    void Update(object obj)
    {
        if (loading)
        {
            return;
        }

        try
        {
            loading = true;

            var actions = GetDataGroup();
            // A null result (no points for the station) becomes an empty dictionary, so the
            // conversion below yields no groups. The conversion takes each group's ZH and EN
            // titles from its first point and builds one ActionKeyMapper per action from that
            // action's first point, with OnAction as the callback. First() cannot fail there,
            // because every GroupBy group holds at least one point.
            this.Actions = actions ?? new Dictionary<string, Dictionary<string, List<ActionCollectionPoint>>>();

            // 转换一下
            ActionLists = new(this.Actions.Select(i =>
                new ActionKeyMapperGroup(
                i.Value.First().Value.First().ActionGroupNameZHCH,
                i.Value.First().Value.First().ActionGroupNameEN,
                i.Value.Select(j =>
                    new ActionKeyMapper(
                        j.Value.First().GroupZHCH,
                        i.Value.First().Value.First().ActionGroupNameZHCH,
                        j.Key,
                        j.Value.First().ActionBitmap,
                        OnAction)
                    {
                        ShowActionBitMap = true,
                        DisplayName = j.Value.First().ActionName,
                    })
                )
                ));
        }
        finally
        {
            // Reset in finally, so an exception during the rebuild does not leave later Update
            // calls returning early.
            loading = false;
        }
    }

    /// <summary>
    /// Manual read; unlike the load-time read, it shows the success message box afterwards.
    /// </summary>
    private Task Read(object obj) => Read(false);
    private async Task Read(bool onLoaded)
    {
        await Application.Current.ShowProgressDialogTask(
        async ph =>
        {
            // The returned points are not used here; a station without points only logs a warning
            // and reads nothing.
            if (!pointManager.TryGetPoints(station.Id, out var genera_points, out var grid_points))
            {
                logger.LogWarning("Station<{station}> do not has points.", station.Name);
                return;
            }

            try
            {
                // The pool stays suspended for the whole read and is resumed in finally, even when
                // a read throws.
                await this.stationManager.SuspendPool(station.CommConfig.Value);
                await ReadCore();
            }
            finally
            {
                stationManager.ResumePool(this.station.CommConfig.Value);
            }
        }, () =>
        {
            // Runs before the work; the exception is reported through exFormatter and nothing is read.
            if (!station.AllowComm)
            {
                throw new Exception("Communication is not allowed at the station.");
            }

            return Task.FromResult(true);
        },
        exFormatter: ex => ex.GetFriendlyError(Resources.Language.Resources.Text_Read_Failed),
        exHandler: (ex, err) => logger.LogError(ex, err)
        , success: () =>
        {
            // The load-time read stays silent on success; failures still go through exFormatter
            // and exHandler.
            if (!onLoaded)
            {
                Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Text_Read_Success);
            }
        });
    }
    /// <summary>
    /// For each action group, reads the points of only the group's first action, then decides every
    /// action's pressed state from those values. An action is pressed only when it has at least one
    /// IsMatch point and each such point was read and equals its ActionValue. Example: with values
    /// {A: 1}, an action matching on A with ActionValue 1 is pressed. With ActionValue 0, or
    /// matching on an unread point B, or with no IsMatch points, it is not.
    /// </summary>
    private async Task ReadCore()
    {
        var stationid = station.Id;
        // 动作默认执行一个
        foreach (var actionGroup in this.actions)
        {
            var actions = actionGroup.Value;
            var values = new Dictionary<string, double>();

            foreach (var ap in actions.First().Value)
            {
                var buffer = await stationManager.Read(stationid, ap);
                var value = buffer.GetData(out var dt);
                // Booleans become 1 or 0 so every value can pass through double.Parse; for
                // example, true becomes 1.0.
                if (value is bool bln)
                {
                    value = bln ? 1 : 0;
                }
                // The value is formatted and parsed with the current culture; Dictionary.Add
                // throws if the same PointId appears twice in the first action's points.
                values.Add(ap.PointId, double.Parse($"{value}"));
            }

            foreach (var action in actions)
            {
                var scope = action.Value.Where(i => i.IsMatch).ToList();
                // Starting from scope.Any() keeps an action with no IsMatch points unpressed.
                var result = scope.Any();

                foreach (var sub in scope)
                {
                    if (values.TryGetValue(sub.PointId, out var value))
                    {
                        result = value == sub.ActionValue ? result : false;
                    }
                    else
                    {
                        result = false;
                        // A point that was not read makes the action unpressed, so no further
                        // points need checking.
                        break;
                    }
                }

                // Finds the button by group title and action name. A null Title_ZH is compared as
                // empty, matching the empty key that GetDataGroup gives a null
                // ActionGroupNameZHCH; First throws if no such button exists.
                ActionLists.First(i => (i.Title_ZH ?? string.Empty).Equals(actionGroup.Key)).ActionKeyMappers.First(i => i.ActionName.Equals(action.Key)).IsPressed = result;
            }
        }
    }

    /// <summary>
    /// Runs when an action button is pressed; obj must be the three-string tuple, or the cast
    /// throws. Its items are compared, in order, with a point's GroupZHCH, ActionGroupNameZHCH and
    /// ActionNameZHCH.
    /// </summary>
    private async Task OnAction(object obj)
    {
        var actionInfo = ((string ActionGroupNameZH, string ActionNameZH, string ActionName))obj;
        await Application.Current.ShowNotMainProgressDialogTask(
            async ph =>
            {
                // If the station has no points, nothing is written or read.
                if (
                pointManager.TryGetPoints2(station.Id,
                        out var general_points,
                        out var payload_points,
                        out var action_points,
                        out var grid_points,
                        out var battery_points))
                {
                    // The combined list of all point kinds is passed to each ReadbackPoint call
                    // below.
                    var points = CollectionPointExtension.ConcatAllPoints(
                        general_points,
                        payload_points,
                        action_points,
                        grid_points,
                        battery_points);

                    try
                    {
                        await stationManager.SuspendPool(station.CommConfig.Value);

                        // 动作默认执行一个
                        var target_actions = action_points.Where(
                            i => i.GroupZHCH == actionInfo.ActionGroupNameZH
                            && i.ActionGroupNameZHCH == actionInfo.ActionNameZH
                            && i.ActionNameZHCH == actionInfo.ActionName);
                        //首先获取所有的点值
                        var values = new Dictionary<string, double>();

                        // Each matching point is written with its ActionValue and then read back;
                        // the read values feed the pressed-state check below.
                        foreach (var ap in target_actions)
                        {
                            // Multi-bit points are read first, so their current raw memory goes to
                            // RawPointData.From together with a bit item whose SelectValue is
                            // ActionValue. Other types pass no raw memory, and a bit item only
                            // when BitArray is set.
                            if (ap.DataType == DataType.DT_多位)
                            {
                                var metadata = await stationManager.Read(station.Id, ap);
                                var bitItem = new BitArrayBox(ap.BitArray, ap.BitArrayDescription2).ToItem();
                                bitItem.SelectValue = (int)ap.ActionValue;

                                var result = RawPointData.From(ap.DataType,
                                    ap.ControlFormula,
                                    ap.ActionValue,
                                    bitItem,
                                    metadata.RawMemory);
                                // A point that cannot be encoded is skipped with a warning and
                                // gets no value, so any action matching on it ends up unpressed.
                                if (result == null)
                                {
                                    logger.LogWarning("can not get value to bytes");
                                    continue;
                                }
                                await this.stationManager.Write(station.Id, ap, result.Raw.ToArray());
                            }
                            else
                            {
                                var result = RawPointData.From(
                                    ap.DataType,
                                    ap.ControlFormula,
                                    ap.ActionValue,
                                    ap.BitArray != null ? new BitArrayBox(ap.BitArray, ap.BitArrayDescription2).ToItem() : null,
                                    null);
                                if (result == null)
                                {
                                    logger.LogWarning("can not get value to bytes");
                                    continue;
                                }
                                await this.stationManager.Write(station.Id, ap, result.Raw.ToArray()); ;
                            }

                            var buffer = await stationManager.Read(station.Id, ap);
                            var value = buffer.GetData(out var dt);
                            if (value is bool bln)
                            {
                                value = bln ? 1 : 0;
                            }
                            values.Add(ap.PointId, double.Parse($"{value}"));
                        }

                        // Readback points run only after every target point has been written and
                        // read.
                        foreach (var ap in target_actions)
                        {
                            foreach (var rw in ap.ReadbackPoint)
                            {
                                await this.stationManager.ReadbackPoint(station.Id, rw, points);
                            }
                        }
                        // 更新动作显示

                        if (actions.TryGetValue(actionInfo.ActionNameZH, out var groups))
                        {
                            foreach (var action in groups)
                            {
                                var scope = action.Value.Where(i => i.IsMatch).ToList();
                                var result = scope.Any();

                                foreach (var sub in scope)
                                {
                                    if (values.TryGetValue(sub.PointId, out var value))
                                    {
                                        result = value == sub.ActionValue ? result : false;
                                    }
                                    else
                                    {
                                        result = false;
                                        break;
                                    }
                                }

                                ActionLists.First(i => i.Title_ZH.Equals(actionInfo.ActionNameZH)).ActionKeyMappers.First(i => i.ActionName.Equals(action.Key)).IsPressed = result;
                            }
                        }
                    }
                    finally
                    {
                        // Resumed in finally, so a failed write does not leave the pool suspended.
                        stationManager.ResumePool(this.station.CommConfig.Value);
                    }
                }
            }, ownerWin,
            exFormatter: ex => ex.GetFriendlyError(Resources.Language.Resources.Text_Send_Failed),
            exHandler: (ex, err) => logger.LogError(ex, err)
            , success: () => Application.Current.ShowWindowsMessageBox(ownerWin, Resources.Language.Resources.Text_Send_Success));
    }
    #endregion

    #region 实现其他接口
    /// <summary>
    /// Only rebuilds Actions and ActionLists from the point manager; it does not talk to the
    /// station.
    /// </summary>
    internal override Task Loaded()
    {
        this.Update(null);
        return Task.CompletedTask;
    }

    Task ISettingContentViewModel.Loaded() => this.Loaded();

    #endregion

    #region Helper
    /// <summary>
    /// Returns null when the point manager has no points for the station. Points are kept only when
    /// ActionDisplay is set and GroupName equals this group. They are sorted by VarOrder then
    /// ActionOrder and grouped by ActionGroupNameZHCH, then ActionNameZHCH. Each action's list
    /// holds all of its points in that sorted order.
    /// </summary>
    private Dictionary<string, Dictionary<string, List<ActionCollectionPoint>>>? GetDataGroup()
    {
        if (pointManager.TryGetPoints2(station.Id, out var general_points, out var payload_points, out var action_points, out var grid_points, out var battery_points))
        {
            // 动作确定界面元素
            return action_points
                .Where(i => i.ActionDisplay)
                .Where(i => i.GroupName == group)
                .OrderBy(i => i.VarOrder)
                .ThenBy(i => i.ActionOrder)
                .GroupBy(i => i.ActionGroupNameZHCH)
                .Select(i => (i.Key ?? string.Empty, i
                    .GroupBy(i => i.ActionNameZHCH)
                    .ToDictionary(i => i.Key, i => i.ToList())
                    )).ToDictionary(i => i.Item1, i => i.Item2);
        }

        return null;
    }
    #endregion
}
