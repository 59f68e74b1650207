using CoreLib.Wpf.Controls;

namespace ValmeTor.Views
{
    public partial class SettingSerialView : SimpleUserControl
    {
        /// <summary>
        /// Loads the XAML layout; named elements stay null until this runs.
        /// </summary>
        public SettingSerialView()
        {
            InitializeComponent();
        }

        private void winMain_Loaded(object sender, System.Windows.RoutedEventArgs e) => (DataContext as ViewModels.SettingSerialViewModel)?.LoadedCommand.Execute(null);
    }
}
