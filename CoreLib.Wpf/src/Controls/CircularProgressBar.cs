using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CoreLib.Wpf.Controls
{
    /// <summary>
    /// A ring filled clockwise to Percent (0-100) with the value written in its middle.
    /// </summary>
    public class CircularProgressBar : Control
    {
        public static readonly DependencyProperty PercentProperty = DependencyProperty.Register(
            nameof(Percent), typeof(double), typeof(CircularProgressBar),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        public CircularProgressBar()
        {
            Foreground = Brushes.SteelBlue;
            Background = Brushes.Gainsboro;
            FontSize = 18;
            MinHeight = MinWidth = 40;
        }

        public double Percent
        {
            get => (double)GetValue(PercentProperty);
            set => SetValue(PercentProperty, value);
        }

        protected override void OnRender(DrawingContext dc)
        {
            var size = Math.Min(ActualWidth, ActualHeight);
            if (size <= 0)
            {
                return;
            }
            var thickness = size / 10;
            var radius = (size - thickness) / 2;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            dc.DrawEllipse(null, new Pen(Background, thickness), center, radius, radius);

            var percent = Math.Clamp(Percent, 0, 100);
            var pen = new Pen(Foreground, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            if (percent >= 100)
            {
                dc.DrawEllipse(null, pen, center, radius, radius);
            }
            else if (percent > 0)
            {
                var angle = percent / 100 * 2 * Math.PI;
                var start = new Point(center.X, center.Y - radius);
                var end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
                var arc = new StreamGeometry();
                using (var ctx = arc.Open())
                {
                    ctx.BeginFigure(start, false, false);
                    ctx.ArcTo(end, new Size(radius, radius), 0, percent > 50, SweepDirection.Clockwise, true, false);
                }
                dc.DrawGeometry(null, pen, arc);
            }

            var text = new FormattedText($"{percent:0}%", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, Foreground,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
        }
    }
}
