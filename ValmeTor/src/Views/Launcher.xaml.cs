/*
 * Code-behind that relays the station tree's selection changes and double-clicks to commands on
 * the LauncherViewModel in DataContext, passing the event args through.
 */
using CoreLib.Wpf.Controls;
using System.Windows;
using ValmeTor.ViewModels;

namespace ValmeTor.Views
{
    public partial class Launcher : SimpleUserControl
    {
        public Launcher()
        {
            InitializeComponent();
        }

        // The view model's commands for the tree events.
        private void tvStations_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) => (DataContext as LauncherViewModel)?.SelectedItemChangedCommand.Execute(e);

        /// <summary>
        /// Without a LauncherViewModel as DataContext, the ?. skips the call, so the double-click
        /// is ignored.
        /// </summary>
        private void tvStations_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => (DataContext as LauncherViewModel)?.DeviceMouseDoubleCommand.Execute(e);
    }
}
