using CoreLib.Wpf.Controls;

namespace ValmeTor.Views
{
    public partial class EditStationView : SimpleUserControl
    {
        /// <summary>
        /// Loads the XAML layout; named elements stay null until this runs.
        /// </summary>
        public EditStationView()
        {
            InitializeComponent();
        }

        private void winMain_Loaded(object sender, System.Windows.RoutedEventArgs e) => (DataContext as ViewModels.EditStationViewModel)?.LoadedCommand.Execute(null);
    }
}
