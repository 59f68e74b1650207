using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CoreLib.Wpf.Controls
{
    /// <summary>
    /// The busy layer put into a SimpleWindow's dialog host while a progress task runs: a dimmed
    /// background and a panel with a header, a text, a progress bar and an optional Cancel button.
    /// A custom dialog replaces the text and bar.
    /// </summary>
    internal sealed class ProgressOverlay : Grid
    {
        private readonly ProgressBar? bar;
        private readonly TextBlock? percent;
        private readonly TaskCompletionSource canceled = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public ProgressOverlay(object? header, string? text, bool isDeterminate, bool showPercent, double fixedHeight, bool cancelable, UIElement? custom = null)
        {
            Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0));
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            if (header is not null)
            {
                panel.Children.Add(new ContentPresenter { Content = header, Margin = new Thickness(0, 0, 0, 6) });
            }
            if (custom is not null)
            {
                panel.Children.Add(custom);
            }
            else
            {
                panel.Children.Add(new TextBlock { Text = text ?? CoreLib.Wpf.Resources.Language.Resources.Progress_Text_Working, TextWrapping = TextWrapping.Wrap });
                bar = new ProgressBar { Height = 14, Minimum = 0, Maximum = 100, IsIndeterminate = !isDeterminate, Margin = new Thickness(0, 8, 0, 0) };
                panel.Children.Add(bar);
                if (showPercent)
                {
                    percent = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
                    panel.Children.Add(percent);
                }
            }
            if (cancelable)
            {
                var button = new Button { Content = CoreLib.Wpf.Resources.Language.Resources.MessageBox_Button_Cancel, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
                button.Click += (_, _) => canceled.TrySetResult();
                panel.Children.Add(button);
            }
            var box = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16),
                MinWidth = 280,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = panel,
            };
            if (custom is null && fixedHeight > 0)
            {
                box.Height = fixedHeight;
            }
            Children.Add(box);
        }

        /// <summary>
        /// Completes when the user presses Cancel.
        /// </summary>
        public Task Canceled => canceled.Task;

        /// <summary>
        /// Shows a percentage (0-100); safe on any thread.
        /// </summary>
        public void Report(double value)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (bar is not null)
                {
                    bar.Value = Math.Clamp(value, 0, 100);
                }
                if (percent is not null)
                {
                    percent.Text = $"{Math.Clamp(value, 0, 100):0}%";
                }
            });
        }
    }
}
