/*
 * Code-behind that only loads the XAML layout, with no extra logic.
 */
using CoreLib.Wpf.Controls;

namespace ValmeTor.Views
{
    public partial class InfoStationView : SimpleUserControl
    {
        public InfoStationView()
        {
            InitializeComponent();
        }
    }
}
