/*
 * Code-behind for a log view. The constructor only loads its XAML.
 */
using CoreLib.Wpf.Controls;

namespace ValmeTor.Views.Controls;

/// <summary>
///     Logs2View.xaml 的交互逻辑
/// </summary>
public partial class Logs2View : SimpleUserControl
{
    public Logs2View()
    {
        InitializeComponent();
    }
}
