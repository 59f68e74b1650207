/*
 * Drives a leaf tree node whose running state is the AND of two flags: commIsRunning, which
 * another node pushes in through a delegate, and originalIsRunning, which is set through
 * OriginalIsRunning. The short constructor builds five fixed menu entries and leaves the icon
 * hidden with no Run or Stop entry. The long constructor chains to it, shows the icon, computes
 * IsRunning and attaches OnCommIsRunningChanged to a caller-supplied delegate field. Each change
 * to either flag goes through the IsRunning setter, which updates the icon and swaps the last menu
 * entry. Every command forwards to the owner only when the owner is a LauncherViewModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CoreLib.Events;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Events;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// 电站的树节点
    /// </summary>
    internal class StationTreeNode : BaseStationTreeNode
    {
        /// <summary>
        /// 菜单
        /// </summary>
        private readonly List<MenuItem> menus;

        /// <summary>
        /// 采集程序的运行状态
        /// </summary>
        private bool commIsRunning;

        /// <summary>
        /// 原始的运行状态
        /// </summary>
        private bool originalIsRunning;

        /// <summary>
        /// 运行状态
        /// </summary>
        private bool isRunning;

        /// <summary>
        /// 运行菜单
        /// </summary>
        private MenuItem runMenu;

        /// <summary>
        /// 停止菜单
        /// </summary>
        private MenuItem stopMenu;

        /// <summary>
        /// 初始化电站启停模块的布局
        /// </summary>
        /// <param name="nodeId"></param>
        /// <param name="owner"></param>
        public StationTreeNode(Guid nodeId, BaseViewModel owner) : base($"S_{nodeId}", owner)
        {
            IconVisibility = System.Windows.Visibility.Collapsed;// 图标先隐藏
            // Kept in fields because the IsRunning setter removes and re-adds these exact
            // instances.
            runMenu = MenuItemBuilder.Build("Text_Run", new AsyncAnotherCommandImplementation(Run), new PathIcon { Path = Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_Play") });
            stopMenu = MenuItemBuilder.Build("Text_Stop", new AsyncAnotherCommandImplementation(Stop), new PathIcon { Path = Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_Stop") });
            // Run or Stop is appended after these five fixed entries only once IsRunning is
            // assigned.
            menus = new List<MenuItem>
            {
                MenuItemBuilder.Build("Dict_Edit", new AnotherCommandImplementation(Edit), new PathIcon { Path = Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_ApplicationEditOutline") }),
                MenuItemBuilder.Build("Text_Station_Info", new AnotherCommandImplementation(Info), new PathIcon { Path = Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_InformationVariant") }),
                MenuItemBuilder.Build("Dict_Delete",new AnotherCommandImplementation(Delete), new PathIcon { Path = Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_DeleteOutline") }),
                MenuItemBuilder.Build("Text_Change_Comm_Id", new AsyncAnotherCommandImplementation(ChangeCommId), new PathIcon { Path = Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_CircleEditOutline") }),
                MenuItemBuilder.Build("Text_Device_Info", new AnotherCommandImplementation(ViewProductionInformation), new PathIcon { Path = Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_InformationVariant") }),
            };
        }

        /// <summary>
        /// 初始化电站启停模块的布局
        /// </summary>
        /// <param name="nodeId"></param>
        /// <param name="commIsRunning"></param>
        /// <param name="originalIsRunning"></param>
        /// <param name="isRunningOnChanged"></param>
        /// <param name="owner"></param>
        public StationTreeNode(Guid nodeId, bool commIsRunning, bool originalIsRunning, ref EventHandler<bool>? isRunningOnChanged, BaseViewModel owner) : this(nodeId, owner)
        {
            // Runs after the chained short constructor, so it overrides that constructor's
            // Collapsed setting.
            IconVisibility = System.Windows.Visibility.Visible;
            this.commIsRunning = commIsRunning;
            this.originalIsRunning = originalIsRunning;
            this.commIsRunning = true;//测试正常运行时机器单独设置为true
            // Assigning through the property also sets the icon and appends Run or Stop, which the
            // short constructor alone never does.
            IsRunning = this.commIsRunning && this.originalIsRunning;
            // Because the parameter is passed by ref, += changes the caller's delegate variable
            // itself, such as a serial or TCP server node's IsRunningOnChanged field. That node's
            // later IsRunning assignments then call OnCommIsRunningChanged. This class never
            // removes the handler, and those nodes set the field to null in OnDispose.
            isRunningOnChanged += OnCommIsRunningChanged;
        }

        /// <summary>
        /// 获取节点的菜单
        /// </summary>
        /// <returns></returns>
        protected override ReadOnlyObservableCollection<MenuItem>? GetCommands()
        {
            // Returns a new copy each time, so the menu changes made later reach bindings only
            // through the notifications in the IsRunning setter.
            return new(new ObservableCollection<MenuItem>(menus));
        }

        /// <summary>
        /// 是否是叶子节点
        /// </summary>
        public override bool IsLeaf => true;

        /// <summary>
        /// 获取或设置运行状态
        /// </summary>
        public bool IsRunning
        {
            get => isRunning;
            set
            {
                // The rest of the setter runs even if the value is unchanged, so repeated
                // assignments rebuild the menu and raise notifications again.
                SetProperty(ref isRunning, value);
                // For example, true gives a green PlayCircleOutline icon and false gives a red
                // StopCircleOutline icon.
                IconColor = value ? System.Windows.Media.Colors.Green : System.Windows.Media.Colors.Red;
                IconData = value ? Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_PlayCircleOutline") : Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_StopCircleOutline");
                // Both are removed first so exactly one of Run or Stop remains after the five
                // fixed entries.
                menus.Remove(runMenu);
                menus.Remove(stopMenu);
                if (isRunning)
                {
                    menus.Add(stopMenu);
                }
                else
                {
                    menus.Add(runMenu);
                }
                // Raises both names so bindings re-read the menu and its emptiness after the list
                // was edited.
                RaisePropertyChanged(nameof(MenuCommands));
                RaisePropertyChanged(nameof(CommandsIsEmpty));
            }
        }

        /// <summary>
        /// 获取或设置原始的运行状态
        /// </summary>
        public bool OriginalIsRunning
        {
            get => originalIsRunning;
            set
            {
                // The combined state is recomputed from the stored commIsRunning. If commIsRunning
                // is true and this is set to false, IsRunning becomes false, the icon turns red
                // and Run replaces Stop.
                SetProperty(ref originalIsRunning, value);
                IsRunning = commIsRunning && originalIsRunning;
            }
        }

        /// <summary>
        /// 多语言更改
        /// </summary>
        /// <param name="e"></param>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            // Raises a change for DeviceStatus so bindings read it again after a language switch,
            // then defers to the base.
            RaisePropertyChanged(nameof(DeviceStatus));
            base.OnChangeLang(e);
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="obj"></param>
        private void Edit(object? obj)
        {
            // Every command handler does nothing when the owner is not a LauncherViewModel.
            if (owner is not LauncherViewModel viewModel)
            {
                return;
            }
            viewModel.EditStation(this);
        }

        /// <summary>
        /// 信息
        /// </summary>
        /// <param name="obj"></param>
        private void Info(object? obj)
        {
            if (owner is not LauncherViewModel viewModel)
            {
                return;
            }
            viewModel.InfoStation(this);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="obj"></param>
        private void Delete(object? obj)
        {
            if (owner is not LauncherViewModel viewModel)
            {
                return;
            }
            viewModel.DeleteStation(this);
        }

        /// <summary>
        /// 更改通讯id
        /// </summary>
        /// <param name="obj"></param>
        private async Task ChangeCommId(object? obj)
        {
            if (owner is not LauncherViewModel viewModel)
            {
                return;
            }
            // Awaited so the async command stays busy until the owner finishes changing the id.
            await viewModel.ChangeCommId(this);
        }

        /// <summary>
        /// 查看设备信息
        /// </summary>
        /// <param name="obj"></param>
        private void ViewProductionInformation(object? obj)
        {
            if (owner is not LauncherViewModel viewModel)
            {
                return;
            }
            // The node passes itself, and the owner decides what information to show.
            viewModel.ViewProductionInformation(this);
        }

        /// <summary>
        /// 运行
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private async Task Run(object? obj)
        {
            if (owner is not LauncherViewModel viewModel)
            {
                return;
            }
            // This node's flags are not changed here, and the owner is left to update
            // OriginalIsRunning or the pushed state.
            await viewModel.SwitchStationStateToRun(this);
        }

        /// <summary>
        /// 停止
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private async Task Stop(object? obj)
        {
            if (owner is not LauncherViewModel viewModel)
            {
                return;
            }
            await viewModel.SwitchStationStateToStop(this);
        }

        /// <summary>
        /// 采集程序的运行状态更改了
        /// </summary>
        /// <param name="o"></param>
        /// <param name="commIsRunning">采集程序的运行状态</param>
        private void OnCommIsRunningChanged(object? o, bool commIsRunning)
        {
            // The pushed flag is stored before recombining with originalIsRunning. With
            // originalIsRunning true, receiving false gives IsRunning false and receiving true
            // gives IsRunning true. With originalIsRunning false, IsRunning stays false either
            // way.
            this.commIsRunning = commIsRunning;
            IsRunning = this.commIsRunning && originalIsRunning;
        }
    }
}
