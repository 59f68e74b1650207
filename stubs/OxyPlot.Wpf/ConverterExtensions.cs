// Stand-in for OxyPlot.Wpf: only the OxyColor -> WPF brush conversion SolarGuardian calls.
using System.Windows.Media;

namespace OxyPlot.Wpf;

public static class ConverterExtensions
{
    /// <summary>A frozen SolidColorBrush with the same ARGB as the OxyPlot colour.</summary>
    public static Brush ToBrush(this OxyColor color)
    {
        var brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }
}
