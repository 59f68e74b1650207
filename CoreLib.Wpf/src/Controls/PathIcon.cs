using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CoreLib.Wpf.Controls
{
    /// <summary>
    /// Draws a geometry scaled into its box, filled with the foreground of its parent.
    /// </summary>
    public class PathIcon : FrameworkElement
    {
        public static readonly DependencyProperty PathProperty = DependencyProperty.Register(
            nameof(Path), typeof(Geometry), typeof(PathIcon), new FrameworkPropertyMetadata(null, (d, e) => ((PathIcon)d).shape.Data = (Geometry)e.NewValue));

        private readonly System.Windows.Shapes.Path shape = new() { Stretch = Stretch.Uniform };

        public PathIcon()
        {
            Width = Height = 16;
            shape.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding { Source = this, Path = new PropertyPath(System.Windows.Documents.TextElement.ForegroundProperty) });
            AddVisualChild(shape);
        }

        public Geometry Path
        {
            get => (Geometry)GetValue(PathProperty);
            set => SetValue(PathProperty, value);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => shape;

        protected override Size MeasureOverride(Size availableSize)
        {
            shape.Measure(availableSize);
            return shape.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            shape.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
