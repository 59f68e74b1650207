/*
 * Code-behind for a chart panel user control; its layout and behavior come from XAML, which the
 * constructor loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using ValmeTor.Resources.Language;


namespace ValmeTor.Views.Controls
{
    /// <summary>
    /// ChartPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ChartPanel : UserControl
    {
        public ChartPanel()
        {
            InitializeComponent();
        }
    }
}
