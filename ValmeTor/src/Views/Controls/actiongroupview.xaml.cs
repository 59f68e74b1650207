/*
 * Code-behind for a user control defined in XAML; the constructor only loads the markup, with no
 * extra logic.
 */
using System.Windows.Controls;
using System.Windows.Markup;


namespace ValmeTor.Views.Controls
{
    /// <summary>
    /// ActionGroupView.xaml 的交互逻辑
    /// </summary>
    public partial class ActionGroupView : UserControl
    {

        public ActionGroupView()
        {
            InitializeComponent();
        }
    }
}
