using CoreLib.Wpf.Controls;

namespace ValmeTor.Views
{
    public partial class ProductionInformationView : SimpleUserControl
    {
        /// <summary>
        /// Loads the XAML layout; named elements stay null until this runs.
        /// </summary>
        public ProductionInformationView()
        {
            InitializeComponent();
        }

        private void winMain_Loaded(object sender, System.Windows.RoutedEventArgs e) => (DataContext as ViewModels.ProductionInformationViewModel)?.LoadedCommand.Execute(null);
    }
}
