/*
 * Makes clicking a series' entry in the legend toggle that series on and off, and hides or shows
 * the series' Y axis along with it. The hit test always returns null, so the toggle is carried out
 * as a side effect of the hit test.
 */
using OxyPlot;
using OxyPlot.Legends;
using OxyPlot.Series;
using System.Reflection;

namespace ValmeTor.Views.Controls.OxyplotExtensions;


public class AutoHideYAxisLegend : Legend
{
    protected override HitTestResult? LegendHitTest(HitTestArguments args)
    {
        var pt = args.Point;
        if (IsPointInLegend(pt))
        {
            // Uses reflection to read the base Legend's SeriesPosMap, which maps each series to
            // its rectangle in the legend. If that property is missing or has a different type,
            // the click is ignored.
            if (typeof(Legend).GetProperty("SeriesPosMap", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(this) is Dictionary<Series, OxyRect> dic)
            {
                if (dic is { Count: > 0 })
                {
                    foreach (var item in dic)
                    {
                        // Toggling happens only when ShowInvisibleSeries is set.
                        if (item.Value.Contains(pt) && ShowInvisibleSeries)
                        {
                            item.Key.IsVisible = !item.Key.IsVisible;
                            if (item.Key is XYAxisSeries xys)
                            {
                                // The axis follows the new visibility of the series.
                                xys.YAxis.IsAxisVisible = item.Key.IsVisible;
                            }
                            // Passing false redraws the plot without refreshing its data.
                            PlotModel.InvalidatePlot(false);
                            // Only the first legend rectangle that contains the point is toggled.
                            break;
                        }
                    }
                }
            }
        }
        return null;
    }
}
