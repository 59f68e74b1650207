/*
 * Turns an OxyPlot tracker hit into a two-line tooltip showing time and value. The hit's Text
 * carries Base64-encoded JSON for a DescriptionTracker. When that object has a D map, the point's
 * Y value picks a localized label from it. Otherwise Y is shown as on/off or as its raw number.
 */
using CoreLib.Wpf;
using ValmeTor.Models;
using OxyPlot;
using OxyPlot.Axes;
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Resource = ValmeTor.Resources.Language.Resources;
namespace ValmeTor.Views.Controls
{
    [ValueConversion(typeof(TrackerHitResult), typeof(string))]
    class Base64TrackerToTracker : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is TrackerHitResult && value != null)
            {
                TrackerHitResult track = (TrackerHitResult)value;

                // Invalid Base64 in Text makes FromBase64String throw, and malformed JSON makes
                // Deserialize throw; neither exception is caught here.
                var data = JsonSerializer.Deserialize<DescriptionTracker>(System.Convert.FromBase64String(track.Text));
                string _value;
                if (data?.D == null)
                {
                    // With no map, Y of exactly 0 reads as Off and any other value as On, so 1 or
                    // 0.5 both show On.
                    _value = track.DataPoint.Y == 0 ? Resource.Text_Off : Resource.Text_On;
                }
                else
                {

                    // Keys are Y formatted by ToString with the current culture, so a point at 2
                    // looks up "2"; a value with no entry falls back to its raw number.
                    if (data.D.TryGetValue(track.DataPoint.Y.ToString(), out var text))
                    {
                        // Only zh-Hans picks the CH text; every other language gets EN.
                        if (Application.Current.GetCurrentLang() == "zh-Hans")
                        {
                            _value = text.CH;
                        }
                        else
                        {
                            _value = text.EN;
                        }
                    }
                    else
                    {
                        _value = track.DataPoint.Y.ToString();
                    }
                }
                // X holds an OxyPlot date-axis number, which is turned back into a DateTime for
                // display.
                var _time = DateTimeAxis.ToDateTime(track.DataPoint.X);
                return $"{Resource.Text_Time}: {_time.ToString(Resource.Format_TimeOnly)}\n{Resource.Text_Value}: {_value}";
            }
            return "";
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
