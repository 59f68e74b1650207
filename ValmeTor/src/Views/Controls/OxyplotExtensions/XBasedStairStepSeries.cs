using OxyPlot;
using OxyPlot.Series;

namespace ValmeTor.Views.Controls.OxyplotExtensions;

/// <summary>
/// Stair-step twin of XBasedLineSeries: the tracker follows the mouse along X only, and an
/// interpolated hit takes the value of the step that holds at that X.
/// </summary>
public class XBasedStairStepSeries : StairStepSeries, IXBasedLineSeries
{
    public string Unit { get; set; }
    public string? TitleName { get; set; }

    public virtual TrackerHitResult? GetNearestPointX(ScreenPoint point, bool interpolate)
    {
        if (interpolate && (ActualColor.IsInvisible() || StrokeThickness.Equals(0) || !CanTrackerInterpolatePoints))
        {
            return null;
        }

        var points = ActualPoints;
        if (XAxis == null || YAxis == null || points == null)
        {
            return null;
        }

        var x = XAxis.InverseTransform(point.X);
        int idx = -1;
        double minimumDistance = double.MaxValue;
        for (int i = 0; i < points.Count; i++)
        {
            if (!IsValidPoint(points[i]))
            {
                continue;
            }

            if (interpolate)
            {
                // The step that holds at x is the last point at or before it.
                if (points[i].X <= x) idx = i;
                else break;
            }
            else
            {
                var dist = Math.Abs(Transform(points[i]).X - point.X);
                if (dist < minimumDistance)
                {
                    minimumDistance = dist;
                    idx = i;
                }
            }
        }

        if (idx < 0)
        {
            return null;
        }

        var dp = interpolate ? new DataPoint(x, points[idx].Y) : points[idx];
        return new TrackerHitResult
        {
            Series = this,
            DataPoint = dp,
            Position = Transform(dp),
            Item = GetItem(idx),
            Index = idx,
            Text = StringHelper.Format(ActualCulture, TrackerFormatString, GetItem(idx), Title, XAxis.Title ?? "X", XAxis.GetValue(dp.X), YAxis.Title ?? "Y", YAxis.GetValue(dp.Y))
        };
    }
}
