/*
 * Code-behind for a XAML user control; the constructor just runs InitializeComponent to build the
 * declared layout.
 */
using System.Windows.Controls;
using System.Windows.Markup;


namespace ValmeTor.Views.Controls
{
    /// <summary>
    /// ActionPanelHomeView.xaml 的交互逻辑
    /// </summary>
    public partial class ActionPanelHomeView : UserControl
    {
        public ActionPanelHomeView()
        {
            InitializeComponent();
        }
    }
}
