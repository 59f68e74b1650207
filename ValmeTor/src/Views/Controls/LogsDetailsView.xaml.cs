/*
 * Code-behind for a log details view. The constructor only loads its XAML markup.
 */
using CoreLib.Wpf.Controls;

namespace ValmeTor.Views.Controls;

/// <summary>
///     LogsDetailsView.xaml 的交互逻辑
/// </summary>
public partial class LogsDetailsView : SimpleUserControl
{
    public LogsDetailsView()
    {
        InitializeComponent();
    }
}
