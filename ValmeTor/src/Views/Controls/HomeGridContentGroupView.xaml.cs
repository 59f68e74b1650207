/*
 * Passes mouse-wheel scrolling from an inner grid ScrollViewer to an enclosing one once the inner
 * viewer has reached its edge in the wheel's direction.
 */
using CoreLib;
using CoreLib.Wpf.Controls;
using ValmeTor.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValmeTor.Views.Controls;

/// <summary>
///     HomeGridContentGroupView.xaml 的交互逻辑
/// </summary>
public partial class HomeGridContentGroupView : UserControl
{
    public HomeGridContentGroupView()
    {
        InitializeComponent();
    }

    private void sv_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled == false)
        {
            var needDealWithEvent = false;
            // Negative Delta scrolls down and is forwarded only at the bottom, positive Delta
            // scrolls up and is forwarded only at offset 0, and zero Delta never is. When the
            // content fits, ScrollableHeight is 0, so both directions are forwarded.
            if (e.Delta < 0 && ((ScrollViewer)sender).VerticalOffset >= ((ScrollViewer)sender).ScrollableHeight)
                needDealWithEvent = true;
            else if (e.Delta > 0 && ((ScrollViewer)sender).VerticalOffset == 0) needDealWithEvent = true;

            if (needDealWithEvent is false) return;

            // inform the parent the mouse wheel event, by this, the event can trigger parent scroll view to scroll
            var parentScrollView = TreeHelper.TryFindParent<ScrollViewer>((FrameworkElement)sender);
            if (parentScrollView != null)
            {
                // A new event with the same device, timestamp and delta is raised on the parent,
                // with the inner viewer as its Source.
                var args = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp,
                    e.Delta)
                {
                    RoutedEvent = MouseWheelEvent,
                    Source = sender
                };
                parentScrollView.RaiseEvent(args);
            }
        }
    }
}
