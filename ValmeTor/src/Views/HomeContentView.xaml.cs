/*
 * Code-behind that passes the station drop-down's opened, query-click and popup-closed events on
 * to matching commands of the HomeContentViewModel in DataContext. Each handler hands the raw
 * event args to its command unchanged.
 */
using CoreLib.Wpf.Controls;
using ValmeTor.ViewModels;
using ValmeTor.Views.Controls;

namespace ValmeTor.Views
{
    public partial class HomeContentView : SimpleUserControl
    {
        public HomeContentView()
        {
            InitializeComponent();
        }

        // The view model's commands for the station drop-down's events.
        private void cbStations_DropDownOpened(object sender, EventArgs e) => (DataContext as HomeContentViewModel)?.StationsDropDownOpenedCommand.Execute(e);

        /// <summary>
        /// If DataContext is null or not a HomeContentViewModel, the ?. turns each handler into a
        /// no-op instead of throwing.
        /// </summary>
        private void cbStations_OnQueryClick(object sender, QueryClickEventArgs e) => (DataContext as HomeContentViewModel)?.StationsDropDownQueryCommand.Execute(e);

        private void cbStations_PopupClosed(object sender, EventArgs e) => (DataContext as HomeContentViewModel)?.StationsDropDownPopupClosedCommand.Execute(e);
    }
}
