/*
 * OxyPlot series contract that adds Unit and TitleName text plus a nearest-hit lookup by screen
 * point.
 */
using OxyPlot;
using OxyPlot.Series;

namespace ValmeTor.Views.Controls.OxyplotExtensions;

internal interface IXBasedLineSeries
{
    string Unit { get; set; }

    string TitleName { get; set; }

    TrackerHitResult GetNearestPointX(ScreenPoint point, bool interpolate);
}
