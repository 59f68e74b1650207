/*
 * Code-behind for a group settings view that adds a ShowHeader bool property. It defaults to true
 * and binds two-way by default, so the XAML and a view model can both toggle the header.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace ValmeTor.Views.Controls
{
    /// <summary>
    /// GeneralGroupSettingView.xaml 的交互逻辑
    /// </summary>
    public partial class GeneralGroupSettingView : UserControl
    {
        public GeneralGroupSettingView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registered with RegisterAttached, but this control reads and writes it through the
        /// instance wrapper below.
        /// </summary>
        public static readonly DependencyProperty ShowHeaderProperty = DependencyProperty.RegisterAttached("ShowHeader", typeof(bool), typeof(GeneralGroupSettingView), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));


        public bool ShowHeader
        {
            get { return (bool)GetValue(ShowHeaderProperty); }
            set { SetValue(ShowHeaderProperty, value); }
        }
    }
}
