using CoreLib.Wpf.Controls;

namespace ValmeTor.Views
{
    public partial class ProductDeleteView : SimpleUserControl
    {
        /// <summary>
        /// Loads the XAML layout; named elements stay null until this runs.
        /// </summary>
        public ProductDeleteView()
        {
            InitializeComponent();
        }

        private void winMain_Loaded(object sender, System.Windows.RoutedEventArgs e) => (DataContext as ViewModels.ProductDeleteViewModel)?.LoadedCommand.Execute(null);
    }
}
