using CoreLib;
using CoreLib.Wpf;
using ValmeTor.Models;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ValmeTor.Resources.Language;

namespace ValmeTor.Views.Controls.OxyplotExtensions;

/// <summary>
///     跟踪器到项转换器
/// </summary>
/// <seealso cref="System.Windows.Data.IValueConverter" />
[System.Windows.Data.ValueConversion(typeof(TrackerHitResult), typeof(XBasedTrackerItem))]
public class TrackerToItemsConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// When true, each hit's Text is read as Base64 JSON that names the values, instead of being
    /// shown as the plain value.
    /// </summary>
    public bool UseBase64 { get; set; }

    /// <summary>
    ///     Converts a value.
    /// </summary>
    /// <param name="value">The value produced by the binding source.</param>
    /// <param name="targetType">The type of the binding target property.</param>
    /// <param name="parameter">The converter parameter to use.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>
    ///     A converted value. If the method returns null, the valid null value is used.
    /// </returns>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is TrackerHitResult result)
        {
            var point = result.Position;
            var seriesValues = new List<XBasedTrackerItemValue>();
            // The plot must have an axis keyed "xTime", or First throws. The pointer's pixel X is
            // mapped back to axis units and then to a DateTime.
            var xsingle = result.PlotModel.Axes.First(i => "xTime".Equals(i.Key)).InverseTransform(point.X);
            var times = DateTimeAxis.ToDateTime(xsingle);
            // Only visible line series contribute, giving one tooltip row each, in series order.
            foreach (var series in result.PlotModel.Series.Where(i => i is LineSeries).Where(i => i.IsVisible))
            {
                ((LinearAxis)result.PlotModel.Axes[1]).InverseTransform(point.X);
                // Series implementing IXBasedLineSeries look up the nearest point by X alone.
                // Other series use OxyPlot's nearest point with interpolation.
                var res = series is IXBasedLineSeries tracker
                    ? tracker.GetNearestPointX(point, true)
                    : series.GetNearestPoint(point, true);
                var customTitleName = (series as IXBasedLineSeries)?.TitleName ?? series.Title;
                var customUnit = (series as IXBasedLineSeries)?.Unit;
                // A series with no hit still gets a row, e.g. "Power: --W".
                if (res == null)
                    seriesValues.Add(new XBasedTrackerItemValue(((LineSeries)series).Color.ToBrush(),
                        customTitleName + ": --" + customUnit));
                else if (UseBase64)
                    seriesValues.Add(new XBasedTrackerItemValue(((LineSeries)series).Color.ToBrush(),
                        customTitleName + ": " + DecodeBase64(res) + customUnit));
                else
                    seriesValues.Add(new XBasedTrackerItemValue(((LineSeries)series).Color.ToBrush(),
                        $"{customTitleName}: {res}{customUnit}"));
            }

            // The header reads e.g. "Time: 14:05:30", using the localized time format.
            return new XBasedTrackerItem(Resources.Language.Resources.Text_Time + ": " + times.ToString(Resources.Language.Resources.Format_TimeOnly), seriesValues);
        }

        // Anything other than a TrackerHitResult gives null, which the binding treats as no value.
        return null;
    }

    /// <summary>
    ///     Converts a value.
    /// </summary>
    /// <param name="value">The value that is produced by the binding target.</param>
    /// <param name="targetType">The type to convert to.</param>
    /// <param name="parameter">The converter parameter to use.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>
    ///     A converted value. If the method returns null, the valid null value is used.
    /// </returns>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The decoded JSON may carry a map D from Y value text to Chinese and English labels. Without
    /// D, a Y of 0 reads Off and any other value reads On.
    /// </summary>
    private string DecodeBase64(TrackerHitResult trackerHitResult)
    {
        var hit = trackerHitResult;
        // This throws FormatException when Text is not valid Base64.
        var decoded = System.Convert.FromBase64String(hit.Text);
        var description =
            JsonSerializer.Deserialize<DescriptionTracker>(decoded);

        string text;
        if (description?.D == null)
        {
            text = hit.DataPoint.Y == 0 ? Resources.Language.Resources.Text_Off : Resources.Language.Resources.Text_On;
        }
        else
        {
            // Keys are matched against Y.ToString() in the current culture, e.g. a Y of 1.0 looks
            // up "1". Map keys must use that form.
            if (description.D.TryGetValue(hit.DataPoint.Y.ToString(), out var value))
            {
                // Only "zh-Hans" picks the CH label; every other language gets EN.
                if (ApplicationExtensions.GetCurrentLang(System.Windows.Application.Current) == "zh-Hans")
                    text = value.CH;
                else
                    text = value.EN;
            }
            else
            {
                // A value with no entry in the map is shown as the raw number.
                text = hit.DataPoint.Y.ToString();
            }
        }

        return text;
    }
}
