// Stand-in for MahApps.Metro.IconPacks (ForkAwesome pack): an icon element drawing the one
// glyph SolarGuardian uses (AngleRight) in its Foreground colour.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Documents;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]
[assembly: XmlnsPrefix("http://metro.mahapps.com/winfx/xaml/iconpacks", "iconPacks")]

namespace MahApps.Metro.IconPacks;

public enum PackIconForkAwesomeKind { None, AngleRight }

public class PackIconForkAwesome : FrameworkElement
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind),
        typeof(PackIconForkAwesomeKind), typeof(PackIconForkAwesome),
        new FrameworkPropertyMetadata(PackIconForkAwesomeKind.None, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(PackIconForkAwesome), new FrameworkPropertyMetadata(Brushes.Black,
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    public PackIconForkAwesomeKind Kind
    {
        get => (PackIconForkAwesomeKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(16, 16);

    protected override void OnRender(DrawingContext dc)
    {
        // Every kind other than AngleRight draws nothing in this stub, whereas the ForkAwesome
        // pack draws a glyph for each kind.
        if (Kind != PackIconForkAwesomeKind.AngleRight) return;
        double w = ActualWidth, h = ActualHeight, s = Math.Min(w, h);
        var pen = new Pen(Foreground, s / 8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        var chevron = new StreamGeometry();
        using (var g = chevron.Open())
        {
            g.BeginFigure(new Point(w / 2 - s / 8, h / 2 - s / 4), false, false);
            g.LineTo(new Point(w / 2 + s / 8, h / 2), true, true);
            g.LineTo(new Point(w / 2 - s / 8, h / 2 + s / 4), true, true);
        }
        dc.DrawGeometry(null, pen, chevron);
    }
}
