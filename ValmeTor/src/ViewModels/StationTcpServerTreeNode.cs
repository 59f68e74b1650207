/*
 * Drives a non-leaf tree node that shows a running state through its icon color, its icon geometry
 * and a context menu ending in either Run or Stop. All state handling goes through the IsRunning
 * setter, which updates the icon, rebuilds the last menu entry, raises notifications for
 * MenuCommands and CommandsIsEmpty and fires IsRunningOnChanged. Edit, Delete, Run and Stop are
 * forwarded to the owner's TCP-specific methods only when the owner is a LauncherViewModel.
 * Because IsRunningOnChanged is a public field, a StationTreeNode can subscribe to it through a
 * ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CoreLib.Events;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Domain;
using CoreLib.Wpf.Mvvm;
using ValmeTor.Events;
using CoreLib.Wpf;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// 电站的树节点
    /// </summary>
    internal class StationTcpServerTreeNode : BaseStationTreeNode
    {
        /// <summary>
        /// 菜单
        /// </summary>
        private readonly List<MenuItem> menus;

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
        /// 运行状态更改
        /// </summary>
        public EventHandler<bool>? IsRunningOnChanged;

        /// <summary>
        /// 初始化电站的树节点
        /// </summary>
        /// <param name="nodeId">节点id</param>
        /// <param name="isRunning">运行状态</param>
        /// <param name="owner"></param>
        public StationTcpServerTreeNode(string nodeId, bool isRunning, BaseViewModel owner)
            : base($"TS_{nodeId}", owner)
        {
            // Visible from construction, so the icon set by the IsRunning assignment below shows
            // immediately.
            IconVisibility = System.Windows.Visibility.Visible;
            // The same Run and Stop instances are reused so the setter can find and remove them by
            // reference.
            runMenu = MenuItemBuilder.Build("Text_Run", new AsyncAnotherCommandImplementation(Run), new PathIcon { Path = Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_Play") });
            stopMenu = MenuItemBuilder.Build("Text_Stop", new AsyncAnotherCommandImplementation(Stop), new PathIcon { Path = Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_Stop") });
            // The two fixed entries come first, and Run or Stop is appended after them.
            menus = new List<MenuItem>
            {
                MenuItemBuilder.Build("Dict_Edit", new AnotherCommandImplementation(Edit), new PathIcon { Path = Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_ApplicationEditOutline") }),
                MenuItemBuilder.Build("Dict_Delete", new AnotherCommandImplementation(Delete), new PathIcon { Path = Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_DeleteOutline") }),
            };
            // Going through the setter fills in the icon and the third menu entry. No handler can
            // be attached yet, so the event call inside does nothing here.
            IsRunning = isRunning;
        }


        /// <summary>
        /// 获取节点的菜单
        /// </summary>
        /// <returns></returns>
        protected override ReadOnlyObservableCollection<MenuItem>? GetCommands()
        {
            // Returns a new snapshot of menus on each call rather than a live view of the list.
            return new(new ObservableCollection<MenuItem>(menus));
        }

        /// <summary>
        /// 是否是叶子节点
        /// </summary>
        public override bool IsLeaf => false;

        /// <summary>
        /// 获取或设置运行状态
        /// </summary>
        public bool IsRunning
        {
            get => isRunning;
            set
            {
                // No early return follows, so an unchanged value still rebuilds the menu and
                // raises the event.
                SetProperty(ref isRunning, value);
                IconColor = value ? System.Windows.Media.Colors.Green : System.Windows.Media.Colors.Red;
                IconData = value ? System.Windows.Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_PlayCircleOutline") : System.Windows.Application.Current.FindResourceSafe<System.Windows.Media.Geometry>("GEO_StopCircleOutline");
                // Both are removed first, so [Edit, Delete, Run] becomes [Edit, Delete, Stop] when
                // the value turns true.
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
                // Needed because earlier GetCommands results are copies and do not see this edit.
                RaisePropertyChanged(nameof(MenuCommands));
                RaisePropertyChanged(nameof(CommandsIsEmpty));
                // Subscribers are notified after the icon and menu are already consistent with the
                // new value.
                IsRunningOnChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// 多语言更改
        /// </summary>
        /// <param name="e"></param>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            // Raises a change notification for the name DTStatus before the base handling runs.
            RaisePropertyChanged(nameof(DTStatus));
            base.OnChangeLang(e);
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="obj"></param>
        private void Edit(object? obj)
        {
            if (owner is not LauncherViewModel viewModel)
            {
                return;
            }
            // The task from EditTcp is discarded, so the handler returns at once.
            _ = viewModel.EditTcp(this);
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
            // Same pattern as Edit, and the deletion itself is carried out by the owner.
            _ = viewModel.DeleteTcpServer(this);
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
            // Awaited so the async command finishes only after the owner's switch completes, while
            // IsRunning itself is left unchanged here.
            await viewModel.SwitchTcpStateToRun(this);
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
            // As with Run, any change to IsRunning comes from outside this node.
            await viewModel.SwitchTcpStateToStop(this);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="disposing"></param>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Setting the field to null removes every subscriber, including StationTreeNode
                // handlers added by ref.
                IsRunningOnChanged = null;
            }
            base.OnDispose(disposing);
        }
    }
}
