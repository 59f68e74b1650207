using CoreLib.Wpf.Controls;

namespace ValmeTor.Views
{
    public partial class InfoStationView : SimpleUserControl
    {
        /// <summary>
        /// Loads the XAML layout; named elements stay null until this runs.
        /// </summary>
        public InfoStationView()
        {
            InitializeComponent();
        }

        private void winMain_Loaded(object sender, System.Windows.RoutedEventArgs e) => (DataContext as ViewModels.InfoStationViewModel)?.LoadedCommand.Execute(null);
    }
}
