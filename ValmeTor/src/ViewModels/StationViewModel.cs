using System;
using System.ComponentModel;
using CoreLib.Wpf.Mvvm;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// 电站的视图模型
    /// </summary>
    internal class StationViewModel : BaseViewModel
    {
        /// <summary>
        /// 是否被选中
        /// </summary>
        private bool isSelected;

        /// <summary>
        /// 名称
        /// </summary>
        private string name;

        /// <summary>
        /// 状态更改事件
        /// </summary>
        private Action<bool> onSelectChanged;

        /// <summary>
        /// 初始化节点模块的布局
        /// </summary>
        /// <param name="id">节点id</param>
        /// <param name="name">名称</param>
        /// <param name="onSelectChanged">选中状态更改事件</param>
        public StationViewModel(Guid id, string name, Action<bool> onSelectChanged)
        {
            Id = id;
            this.name = name;
            this.onSelectChanged = onSelectChanged;
            // The view model listens to its own notifications, so the callback fires only after
            // SetProperty has stored the new value.
            PropertyChanged += StationViewModel_PropertyChanged;
        }

        /// <summary>
        /// 获取节点的id
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// 获取或设置是否被选中
        /// </summary>
        public bool IsSelected
        {
            get => isSelected;
            set => SetProperty(ref isSelected, value);
        }

        /// <summary>
        /// 获取或设置名称
        /// </summary>
        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }

        /// <summary>
        /// 属性更改
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StationViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IsSelected))
            {
                // Passes the stored field, which already holds the new selection at this point.
                onSelectChanged?.Invoke(isSelected);
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="disposing"></param>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Unhooking the self-subscription before clearing the callback means a late
                // IsSelected change cannot reach the cleared delegate.
                PropertyChanged -= StationViewModel_PropertyChanged;
                onSelectChanged = null!;
            }
            base.OnDispose(disposing);
        }
    }
}
