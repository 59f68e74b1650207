/*
 * Code-behind for a home action group view whose inner ScrollViewer hands mouse-wheel input to the
 * nearest outer ScrollViewer. It does this once the inner content reaches its own top or bottom.
 * This keeps the surrounding page scrolling when the inner list can go no further.
 */
using System.Windows.Controls;
using System.Windows.Markup;
using CoreLib.Wpf.Controls;


namespace ValmeTor.Views.Controls
{
    /// <summary>
    /// HomeActionContentGroupView.xaml 的交互逻辑
    /// </summary>
    public partial class HomeActionContentGroupView : UserControl
    {
        public HomeActionContentGroupView()
        {
            InitializeComponent();
        }


        private void sv_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            //使用模拟事件传递到父内容物
            if (!e.Handled)
            {
                //传递的特殊情况。此控件内滚动大于上边界
                //一般的传递除到达边界，且非双光标本身响应
                bool handled = false;
                // Negative Delta means scrolling down, and an offset at or past ScrollableHeight
                // means the inner view is at its bottom. Scrolling up is passed on only at offset
                // 0.
                if (e.Delta < 0 && ((ScrollViewer)sender).VerticalOffset >= ((ScrollViewer)sender).ScrollableHeight)
                {
                    handled = true;
                }
                else if (e.Delta > 0 && ((ScrollViewer)sender).VerticalOffset == 0)
                {
                    handled = true;
                }
                if (handled)
                {
                    var parent = ((System.Windows.FrameworkElement)sender).TryFindParent<System.Windows.Controls.ScrollViewer>();

                    if (parent != null)
                    {
                        // A new event is raised on the parent with the same device, timestamp and
                        // delta, so the parent scrolls by the same amount as the original wheel
                        // step.
                        System.Windows.Input.MouseWheelEventArgs eventArg = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                        eventArg.RoutedEvent = System.Windows.Controls.Control.MouseWheelEvent;
                        eventArg.Source = sender;
                        ((System.Windows.Controls.ScrollViewer)parent).RaiseEvent(eventArg);
                    }

                }
            }
        }
    }
}
