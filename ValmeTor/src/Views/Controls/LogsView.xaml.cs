/*
 * Code-behind for a log list view. The constructor only loads its XAML.
 */
using CoreLib.Wpf.Controls;

namespace ValmeTor.Views.Controls;

/// <summary>
///     LogsView.xaml 的交互逻辑
/// </summary>
public partial class LogsView : SimpleUserControl
{
    public LogsView()
    {
        InitializeComponent();
    }
}
