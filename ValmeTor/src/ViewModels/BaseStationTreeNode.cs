/*
 * Base tree node for the station tree. It starts expanded, keeps a reference to the view model
 * that owns it, and carries nullable DT and device status values that raise change notification
 * when set. A language change is pushed down the tree recursively.
 */
using CoreLib.Events;
using CoreLib.Wpf.Mvvm;
using CoreLib.Wpf.Mvvm.ViewModels;
using ValmeTor.Events;
using System;

namespace ValmeTor.ViewModels
{
    internal abstract class BaseStationTreeNode : BaseTreeNode
    {
        protected readonly BaseViewModel owner;
        private DTStatus? dtStatus;
        private DeviceStatus? deviceStatus;

        protected BaseStationTreeNode(string nodeId, BaseViewModel owner) : base(nodeId)
        {
            this.IsExpanded = true;
            this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
        }

        public DTStatus? DTStatus
        {
            get => this.dtStatus;
            set => SetProperty(ref this.dtStatus, value);
        }

        public DeviceStatus? DeviceStatus
        {
            get => this.deviceStatus;
            set => SetProperty(ref this.deviceStatus, value);
        }

        /// <summary>
        /// Raises this node's own language-change event first and then calls ChangeLang on each
        /// child, so the whole subtree is updated.
        /// </summary>
        public override void ChangeLang()
        {
            OnChangeLang(new SettingChangedEventArgs());

            foreach (var child in this.Children)
            {
                child.ChangeLang();
            }
        }
    }
}
