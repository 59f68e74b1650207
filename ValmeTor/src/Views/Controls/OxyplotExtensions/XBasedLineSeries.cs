/*
 * A line series whose tracker finds the nearest point by horizontal screen distance only.
 * GetNearestPointX first tries a point interpolated on a segment, if interpolation was asked for
 * and is allowed. If that finds nothing, it falls back to the nearest actual point. It then fills
 * the tracker text. Both lookups scan ActualPoints, skip invalid points and return null when
 * nothing qualifies.
 */
using OxyPlot;
using OxyPlot.Series;

namespace ValmeTor.Views.Controls.OxyplotExtensions;

/// <summary>
/// 对单个系列有效
/// </summary>
public class XBasedLineSeries : LineSeries, IXBasedLineSeries
{
    public string Unit { get; set; }
    public string? TitleName { get; set; }
    /// <summary>
    /// 获得最近的点
    /// </summary>
    /// <param name="point"></param>
    /// <param name="interpolate"></param>
    /// <returns></returns>
    public virtual TrackerHitResult? GetNearestPointX(ScreenPoint point, bool interpolate)
    {
        // An invisible colour or a zero stroke means there is no drawn line to interpolate along,
        // so there is no result.
        if (interpolate)
        {
            var color = ActualColor;
            if (color.IsInvisible() || StrokeThickness.Equals(0))
            {
                return null;
            }

            if (!CanTrackerInterpolatePoints)
            {
                return null;
            }
        }

        if (interpolate && !CanTrackerInterpolatePoints)
        {
            return null;
        }

        TrackerHitResult? result = null;
        if (interpolate)
        {
            // Estimate the value from the interpolated line (this is and estimate, the points are not guaranteed to be evenly distributed)
            result = GetNearestInterpolatedPointInternal2(ActualPoints, point);
        }

        // Runs when interpolation was not requested or found no segment.
        if (result == null)
        {
            result = GetNearestPointInternal2(ActualPoints, point);
        }

        if (result != null)
        {
            // TrackerFormatString receives, in order: the series title, the X axis title (or "X"),
            // the X value, the Y axis title (or "Y") and the Y value. The item is passed for
            // property placeholders.
            result.Text = StringHelper.Format(ActualCulture, TrackerFormatString, result.Item, Title, XAxis.Title ?? "X", XAxis.GetValue(result.DataPoint.X), YAxis.Title ?? "Y", YAxis.GetValue(result.DataPoint.Y));
        }

        return result;
    }


    protected TrackerHitResult? GetNearestInterpolatedPointInternal2(List<DataPoint> points, ScreenPoint point)
    {
        return GetNearestInterpolatedPointInternal2(points, 0, point);
    }
    /// <summary>
    /// Walks each pair of consecutive points whose two ends are both valid. It projects the screen
    /// point onto that segment and keeps the projection that is closest in X. The result Index is
    /// the segment index plus the fractional X position along it. For example, segment 3 with the
    /// projection 25% across gives 3.25, and rounding picks item 3.
    /// </summary>
    protected TrackerHitResult? GetNearestInterpolatedPointInternal2(List<DataPoint> points, int startIdx, ScreenPoint point)
    {
        if (XAxis == null || YAxis == null || points == null)
        {
            return null;
        }

        var spp = default(ScreenPoint);
        var dpp = default(DataPoint);
        double ratio = -1;
        double minimumDistance = double.MaxValue;
        for (int i = startIdx; i + 1 < points.Count; i++)
        {
            var p1 = points[i];
            var p2 = points[i + 1];
            if (IsValidPoint(p1) && IsValidPoint(p2))
            {
                var sp1 = Transform(p1);
                var sp2 = Transform(p2);

                var sp = ScreenPointHelper.FindPointOnLine(point, sp1, sp2);
                if (!ScreenPoint.IsUndefined(sp))
                {
                    // Find the nearest point on the line
                    var d = Math.Abs(point.X - sp.X);
                    if (d < minimumDistance)
                    {
                        var length = Math.Abs(sp2.X - sp1.X);

                        // A segment with no X extent counts as fraction 0, which avoids dividing
                        // by zero.
                        var ratio1 = length > 0 ? (Math.Abs(sp.X - sp1.X) / length) : 0;
                        // The data point is the inverse transform of the projected screen point,
                        // not one of the stored points.
                        dpp = InverseTransform(sp);
                        spp = sp;
                        minimumDistance = d;
                        ratio = i + ratio1;
                    }
                }
            }
        }

        // Stays at MaxValue when there are fewer than two points, or no valid pair has a defined
        // projection.
        if (minimumDistance < double.MaxValue)
        {
            var nearestItem = GetItem((int)Math.Round(ratio));
            return new TrackerHitResult
            {
                Series = this,
                DataPoint = dpp,
                Position = spp,
                Item = nearestItem,
                Index = ratio
            };
        }

        return null;
    }


    protected TrackerHitResult? GetNearestPointInternal2(IEnumerable<DataPoint> points, ScreenPoint point)
    {
        return GetNearestPointInternal2(points, 0, point);
    }
    /// <summary>
    /// Finds the actual point closest in X. Because the comparison is strict, a tie keeps the
    /// earliest point.
    /// </summary>
    protected TrackerHitResult? GetNearestPointInternal2(IEnumerable<DataPoint> points, int startIdx, ScreenPoint point)
    {
        var spp = default(ScreenPoint);
        var dpp = default(DataPoint);
        double idx = -1;
        double minimumDistance = double.MaxValue;
        // Counts from 0 at the first point after the skipped startIdx entries.
        int i = 0;
        foreach (var point2 in points.Skip(startIdx))
        {
            if (!IsValidPoint(point2))
            {
                // Invalid points still advance the counter, so idx keeps its position in the
                // sequence.
                i++;
                continue;
            }

            // Transform to screen coordinates
            var spn = this.Transform(point2.X, point2.Y);

            //closest only on X
            double dist = Math.Abs(spn.X - point.X);

            if (dist < minimumDistance)
            {
                dpp = point2;
                spp = spn;
                minimumDistance = dist;
                idx = i;
            }

            i++;
        }

        if (minimumDistance < double.MaxValue)
        {
            var item = GetItem((int)Math.Round(idx));
            return new TrackerHitResult
            {
                Series = this,
                DataPoint = dpp,
                Position = spp,
                Item = item,
                Index = idx
            };
        }

        return null;
    }
}
