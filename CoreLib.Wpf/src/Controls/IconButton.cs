using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CoreLib.Wpf.Controls
{
    /// <summary>
    /// How an icon is mirrored.
    /// </summary>
    public enum IconFlip
    {
        Normal,
        Horizontal,
        Vertical,
        Both,
    }

    /// <summary>
    /// A flat button showing the icon named by Kind, filled with its Foreground. Kind is one of the
    /// built-in icons or the key of a Geometry resource.
    /// </summary>
    public class IconButton : Button
    {
        private static readonly Dictionary<string, Geometry> icons = new()
        {
            ["ClipboardCheckOutline"] = Geometry.Parse("M5,3H9V2H15V3H19V22H5Z M7,5V20H17V5H15V6H9V5Z M8,13L9.4,11.6L11,13.2L14.6,9.6L16,11L11,16Z"),
            ["DeleteForeverOutline"] = Geometry.Parse("M4,5H20V7H4Z M9,3H15V5H9Z M6,8H18L17,22H7Z M8.5,10L9,20H15L15.5,10Z M10.5,12H11.5V18H10.5Z M12.5,12H13.5V18H12.5Z"),
        };

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(string), typeof(IconButton), new FrameworkPropertyMetadata(null, (d, _) => ((IconButton)d).UpdateIcon()));

        public static readonly DependencyProperty FlipProperty = DependencyProperty.Register(
            nameof(Flip), typeof(IconFlip), typeof(IconButton), new FrameworkPropertyMetadata(IconFlip.Normal, (d, _) => ((IconButton)d).UpdateIcon()));

        private readonly System.Windows.Shapes.Path icon = new() { Stretch = Stretch.Uniform, RenderTransformOrigin = new Point(0.5, 0.5) };

        static IconButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IconButton), new FrameworkPropertyMetadata(typeof(IconButton)));
        }

        public IconButton()
        {
            icon.SetBinding(System.Windows.Shapes.Shape.FillProperty, new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });
            Content = icon;
        }

        public string Kind
        {
            get => (string)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        public IconFlip Flip
        {
            get => (IconFlip)GetValue(FlipProperty);
            set => SetValue(FlipProperty, value);
        }

        private void UpdateIcon()
        {
            icon.Data = Kind is null ? null
                : icons.TryGetValue(Kind, out var g) ? g : TryFindResource(Kind) as Geometry;
            icon.RenderTransform = new ScaleTransform(
                Flip is IconFlip.Horizontal or IconFlip.Both ? -1 : 1,
                Flip is IconFlip.Vertical or IconFlip.Both ? -1 : 1);
        }
    }
}
