using CoreLib.Wpf.Controls;

namespace ValmeTor.Views
{
    public partial class EditTcpView : SimpleUserControl
    {
        /// <summary>
        /// Loads the XAML layout; named elements stay null until this runs.
        /// </summary>
        public EditTcpView()
        {
            InitializeComponent();
        }

        private void winMain_Loaded(object sender, System.Windows.RoutedEventArgs e) => (DataContext as ViewModels.EditTcpViewModel)?.LoadedCommand.Execute(null);
    }
}
