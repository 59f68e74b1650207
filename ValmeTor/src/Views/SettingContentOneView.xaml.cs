/*
 * Code-behind that only loads the XAML layout, adding no behaviour here.
 */
using CoreLib.Wpf.Controls;

namespace ValmeTor.Views
{
    public partial class SettingContentOneView : SimpleUserControl
    {
        public SettingContentOneView()
        {
            InitializeComponent();
        }
    }
}
