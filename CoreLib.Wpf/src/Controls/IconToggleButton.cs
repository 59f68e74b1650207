using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CoreLib.Wpf.Controls
{
    /// <summary>
    /// A flat toggle button whose background turns HoverBackground under the mouse.
    /// </summary>
    public class IconToggleButton : ToggleButton
    {
        public static readonly DependencyProperty HoverBackgroundProperty = DependencyProperty.Register(
            nameof(HoverBackground), typeof(Brush), typeof(IconToggleButton), new FrameworkPropertyMetadata(Brushes.LightGray));

        static IconToggleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IconToggleButton), new FrameworkPropertyMetadata(typeof(IconToggleButton)));
        }

        public Brush HoverBackground
        {
            get => (Brush)GetValue(HoverBackgroundProperty);
            set => SetValue(HoverBackgroundProperty, value);
        }
    }
}
