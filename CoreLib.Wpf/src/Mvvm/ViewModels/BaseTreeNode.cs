using CoreLib.Events;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CoreLib.Wpf.Mvvm.ViewModels
{
    /// <summary>
    /// View model of a TreeView node with an id, a caption, an icon, children and a context menu.
    /// </summary>
    public abstract class BaseTreeNode : BaseViewModel
    {
        private string? caption;
        private object? toolTip;
        private object? tag;
        private bool isExpanded;
        private Visibility iconVisibility = Visibility.Collapsed;
        private Color iconColor = Colors.Black;
        private Geometry? iconData;
        private ObservableCollection<BaseTreeNode> children = new();

        protected BaseTreeNode(string nodeId)
        {
            NodeId = nodeId;
        }

        public string NodeId { get; }

        public string? Caption { get => caption; set => SetProperty(ref caption, value); }

        public object? ToolTip { get => toolTip; set => SetProperty(ref toolTip, value); }

        public object? Tag { get => tag; set => SetProperty(ref tag, value); }

        public bool IsExpanded { get => isExpanded; set => SetProperty(ref isExpanded, value); }

        public Visibility IconVisibility { get => iconVisibility; set => SetProperty(ref iconVisibility, value); }

        public Color IconColor { get => iconColor; set => SetProperty(ref iconColor, value); }

        public Geometry? IconData { get => iconData; set => SetProperty(ref iconData, value); }

        public ObservableCollection<BaseTreeNode> Children { get => children; set => SetProperty(ref children, value); }

        /// <summary>
        /// True when the node has no children to show; nodes that group others override it.
        /// </summary>
        public virtual bool IsLeaf => Children.Count == 0;

        /// <summary>
        /// The context menu of the node (GetCommands).
        /// </summary>
        public ReadOnlyObservableCollection<MenuItem>? MenuCommands => GetCommands();

        public bool CommandsIsEmpty => MenuCommands is not { Count: > 0 };

        protected virtual ReadOnlyObservableCollection<MenuItem>? GetCommands() => null;

        /// <summary>
        /// Disposes and removes all children.
        /// </summary>
        public void CleanChildren()
        {
            foreach (var child in Children.ToList())
            {
                child.Dispose();
            }
            Children.Clear();
        }

        /// <summary>
        /// Searches this node and its subtree for the id.
        /// </summary>
        public bool TryFindByNodeId(string nodeId, out BaseTreeNode? node)
        {
            if (NodeId == nodeId)
            {
                node = this;
                return true;
            }
            foreach (var child in Children.ToArray())
            {
                if (child.TryFindByNodeId(nodeId, out node))
                {
                    return true;
                }
            }
            node = null;
            return false;
        }

        /// <summary>
        /// Re-localizes this node.
        /// </summary>
        public virtual void ChangeLang()
        {
            OnChangeLang(new SettingChangedEventArgs());
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                CleanChildren();
            }
            base.OnDispose(disposing);
        }
    }
}
