/*
 * Hosts the station-group overview grid and passes mouse-wheel scrolling on to an enclosing
 * ScrollViewer once the inner one can scroll no further in the wheel's direction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CoreLib.Wpf.Controls;

namespace ValmeTor.Views.Controls;

public partial class StationGroupOverviewGridView : UserControl
{
    public StationGroupOverviewGridView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Handles a wheel event from an inner ScrollViewer; sender is cast to ScrollViewer, so it must
    /// be one. Events already handled elsewhere are left alone.
    /// </summary>
    private void sv_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!e.Handled)
        {
            bool reachedEnd = false;
            // Negative Delta scrolls down and is at its end when the offset reaches
            // ScrollableHeight; positive Delta is at its end at offset 0. Example: Delta -120,
            // offset 300, ScrollableHeight 300 forwards the event.
            if (e.Delta < 0 && ((ScrollViewer)sender).VerticalOffset >= ((ScrollViewer)sender).ScrollableHeight)
            {
                reachedEnd = true;
            }
            else if (e.Delta > 0 && ((ScrollViewer)sender).VerticalOffset == 0.0)
            {
                reachedEnd = true;
            }
            if (reachedEnd)
            {
                // A new args object is raised on the ancestor, keeping the wheel device, timestamp
                // and delta and naming the inner viewer as source.
                ScrollViewer scrollViewer = TreeHelper.TryFindParent<ScrollViewer>(sender as DependencyObject);
                if (scrollViewer != null)
                {
                    MouseWheelEventArgs mouseWheelEventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                    mouseWheelEventArgs.RoutedEvent = MouseWheelEvent;
                    mouseWheelEventArgs.Source = sender;
                    scrollViewer.RaiseEvent(mouseWheelEventArgs);
                }
            }
        }
    }
}
