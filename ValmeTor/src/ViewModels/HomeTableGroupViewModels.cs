/*
 * Provides the view models behind the home page's table groups, each exposing a shared contract
 * for reading and refreshing a group's points. The abstract base holds the title, order, bitmap
 * and action panel that every group shares, while subclasses decide how points are stored and
 * updated. The general and grid variants keep a point dictionary and expose a list sorted by
 * VarOrder, copying changed text values into existing point objects. The action variant builds its
 * display lists from a nested action dictionary, and its point methods do nothing.
 */
using ValmeTor.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// 表格组的ViewModel
    /// </summary>
    internal abstract class HomeGroupTableViewModel : CoreLib.Wpf.Mvvm.BaseViewModel
    {
        /// <summary>
        /// Exposed through ActionPanelViewModel with a plain getter and setter, so replacing it
        /// raises no change notification; the general subclass fills it from its constructor.
        /// </summary>
        protected ActionPanelViewModel actionPanelViewModel;

        /// <summary>
        /// 获取当前组里面所有的点
        /// </summary>
        /// <returns></returns>
        public abstract Dictionary<string, GroupTablePointViewModel> GetPoints();

        /// <summary>
        /// 更新点
        /// </summary>
        /// <param name="key"></param>
        /// <param name="point"></param>
        public abstract void UpdatePoint(string key, GroupTablePointViewModel point);

        /// <summary>
        /// 更新点
        /// </summary>
        /// <param name="points"></param>
        public abstract void UpdatePoints(Dictionary<string, GroupTablePointViewModel> points);

        /// <summary>
        /// 默认的构造函数
        /// </summary>
        public HomeGroupTableViewModel(string title) => 
            this.Title = title;

        /// <summary>
        /// 当前图片的Base64编码
        /// </summary>
        public string GroupBitmap { get; set; }

        /// <summary>
        /// Set 标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 顺序
        /// </summary>
        public double GroupOrder { get; set; }

        /// <summary>
        /// 更新点
        /// </summary>
        public bool UpdateWithPoints { get; set; }

        /// <summary>
        /// 显示按钮的ViewModel
        /// </summary>
        public ActionPanelViewModel ActionPanelViewModel { get => actionPanelViewModel; set => actionPanelViewModel = value; }
    }

    /// <summary>
    /// Group whose points can be updated one at a time or replaced as a whole dictionary.
    /// </summary>
    internal class HomeGeneralGroupTableViewModel : HomeGroupTableViewModel
    {
        /// <summary>
        /// 默认的构造函数
        /// </summary>
        public HomeGeneralGroupTableViewModel(string title, Dictionary<string, GroupTablePointViewModel> points,
            ActionPanelViewModel actionPanelViewModel) : base(title)
        {
            // Stored directly in the fields, bypassing the setters, so no change notification is
            // raised during construction.
            this.points = points;
            this.actionPanelViewModel = actionPanelViewModel;
        }

        private Dictionary<string, GroupTablePointViewModel> points;
        /// <summary>
        /// 所有的设备点
        /// </summary>
        public Dictionary<string, GroupTablePointViewModel> Points
        {
            get => points;
            set
            {
                // PointsList is computed from Points, so it must be notified explicitly after
                // Points changes, or bound lists keep showing the old set.
                SetProperty(ref points, value);
                RaisePropertyChanged(nameof(PointsList));
            }
        }

        /// <summary>
        /// 列表显示时使用的源
        /// </summary>
        public ObservableCollection<GroupTablePointViewModel> PointsList => new ObservableCollection<GroupTablePointViewModel>(Points.Values.OrderBy(i=>i.VarOrder));

        /// <summary>
        /// Returns the live dictionary, not a copy, so callers that change it change this group's
        /// points.
        /// </summary>
        public override Dictionary<string, GroupTablePointViewModel> GetPoints()
        {
            return Points;
        }

        /// <summary>
        /// A key that is not in the dictionary is ignored. For a known key, only ValueZhCn and
        /// ValueEn are copied into the existing object, so views bound to that object see the new
        /// text while its other members are kept.
        /// </summary>
        public override void UpdatePoint(string key, GroupTablePointViewModel point)
        {
            if (points.TryGetValue(key, out var localPoint))
            {
                if (localPoint.ValueZhCn != point.ValueZhCn)
                {
                    localPoint.ValueZhCn = point.ValueZhCn;
                }
                if (localPoint.ValueEn != point.ValueEn)
                {
                    localPoint.ValueEn = point.ValueEn;
                }
            }
        }

        /// <summary>
        /// Goes through the Points setter, so PointsList is rebuilt and bound views refresh.
        /// </summary>
        public override void UpdatePoints(Dictionary<string, GroupTablePointViewModel> points)
        {
            this.Points = points;
        }
    }

    /// <summary>
    /// Grid-style group; its points change only through UpdatePoint, which also copies the enabled
    /// state.
    /// </summary>
    internal class HomeGridGroupTableViewModel : HomeGroupTableViewModel
    {
        /// <summary>
        /// 默认的构造函数
        /// </summary>
        public HomeGridGroupTableViewModel(string title, string mainPointKey, Dictionary<string, GroupTablePointViewModel> points) : base(title)
        {
            this.mainPointKey = mainPointKey;
            this.points = points;
        }

        /// <summary>
        /// 所有的设备点
        /// </summary>
        public Dictionary<string, GroupTablePointViewModel> Points
        {
            get => points;
            set
            {
                SetProperty(ref points, value);
                RaisePropertyChanged(nameof(PointsList));
            }
        }

        private Dictionary<string, GroupTablePointViewModel> points;
        private readonly string mainPointKey;

        /// <summary>
        /// 列表排序
        /// </summary>
        public ObservableCollection<GroupTablePointViewModel> PointsList => 
            new ObservableCollection<GroupTablePointViewModel>(Points.Values.OrderBy(i => i.VarOrder));

        public override Dictionary<string, GroupTablePointViewModel> GetPoints()
        {
            return Points;
        }

        public override void UpdatePoint(string key, GroupTablePointViewModel point)
        {
            if(points.TryGetValue(key, out var localPoint))
            {
                if(localPoint.ValueZhCn != point.ValueZhCn)
                {
                    localPoint.ValueZhCn = point.ValueZhCn;
                }
                if (localPoint.ValueEn != point.ValueEn)
                {
                    localPoint.ValueEn = point.ValueEn;
                }
                // Besides the two text values, the grid variant also copies ValueIsEnable.
                if(localPoint.ValueIsEnable != point.ValueIsEnable)
                {
                    localPoint.ValueIsEnable = point.ValueIsEnable;
                }
            }
        }

        /// <summary>
        /// Leaves Points as it is; values in this group change only through UpdatePoint.
        /// </summary>
        public override void UpdatePoints(Dictionary<string, GroupTablePointViewModel> points)
        {
        }
    }

    /// <summary>
    /// 用于显示动作的表格组
    /// </summary>
    internal class HomeActionGroupTableViewModel : HomeGroupTableViewModel
    {
        /// <summary>
        /// 点的集合，需要获取所有组的点
        /// </summary>
        private Dictionary<string, GroupTablePointViewModel> points = new();

        /// <summary>
        /// 获取或设置动作集合
        /// </summary>
        public ObservableCollection<ActionKeyMapperGroup> ActionLists { get; set; } = new();

        /// <summary>
        /// 默认的构造函数
        /// </summary>
        /// <param name="title"></param>
        /// <param name="groupName"></param>
        /// <param name="actions"></param>
        /// <param name="action"></param>
        public HomeActionGroupTableViewModel(string title, string groupName, Dictionary<string,
            Dictionary<string, List<ActionCollectionPoint>>> actions, Func<object, Task> action) : base(title)
        {
            // action is assigned before the Actions setter runs, because building ActionLists
            // enumerates at once and hands that field to every ActionKeyMapper.
            this.groupName = groupName;
            this.action = action;
            this.actions = actions;
            this.Actions = actions;
        }

        private Dictionary<string, Dictionary<string, List<ActionCollectionPoint>>> actions;

        public Dictionary<string, Dictionary<string, List<ActionCollectionPoint>>> Actions
        {
            get => actions;
            set
            {
                SetProperty(ref actions, value);
                // Each outer entry becomes one ActionKeyMapperGroup, named from the first point of
                // its first inner list, and each inner entry becomes one ActionKeyMapper keyed by
                // j.Key. For example, {"A": {"k1": [p1], "k2": [p2]}} gives one group named from
                // p1, with mappers k1 and k2 labelled p1.ActionName and p2.ActionName. An empty
                // inner dictionary or list makes First() throw InvalidOperationException.
                ActionLists = new ObservableCollection<ActionKeyMapperGroup>(actions.Select(i =>
                    new ActionKeyMapperGroup(i.Value.First().Value.First().ActionGroupNameZHCH,
                    i.Value.First().Value.First().ActionGroupNameEN, i.Value.Select(j
                    => new ActionKeyMapper(j.Value.First().GroupZHCH,
                        i.Value.First().Value.First().ActionGroupNameZHCH, j.Key,
                        j.Value.First().ActionBitmap, action)
                    { ShowActionBitMap = false, DisplayName = j.Value.First().ActionName }))));
                // ActionLists has an auto-property setter that raises nothing, so the change is
                // announced here.
                RaisePropertyChanged(nameof(ActionLists));
            }
        }

        private readonly string groupName;
        /// <summary>
        /// 组的名字
        /// </summary>
        public string GroupName => groupName;
        private readonly Func<object, Task> action;

        /// <summary>
        /// The dictionary is created empty and this class never adds to it, so callers always get
        /// an empty set.
        /// </summary>
        public override Dictionary<string, GroupTablePointViewModel> GetPoints()
        {
            return points;
        }

        public override void UpdatePoints(Dictionary<string, GroupTablePointViewModel> points)
        {
            //不需要实现
        }

        public override void UpdatePoint(string key, GroupTablePointViewModel point)
        {
            //不需要实现
        }
    }
}
