using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using CoreLib.Events;

namespace ValmeTor.Views.Controls;

/// <summary>
///     设备状态转换器到颜色
/// </summary>
/// <seealso cref="System.Windows.Data.IValueConverter" />
[ValueConversion(typeof(DeviceStatus), typeof(Brush))]
public class SerialStatusToForegroundBrushConverter : IValueConverter
{
    /// <summary>
    ///     Converts a value.
    /// </summary>
    /// <param name="value">The value produced by the binding source.</param>
    /// <param name="targetType">The type of the binding target property.</param>
    /// <param name="parameter">The converter parameter to use.</param>
    /// <param name="culture">The culture to use in the converter.</param>
    /// <returns>A converted value. If the method returns null, the valid null value is used.</returns>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only Online gets the dark green text. Every other status, including any added later,
        // gets dark grey.
        if (value is DeviceStatus status)
            switch (status)
            {
                case DeviceStatus.Online:
                    // A new brush is created on each call, so every bound element owns its own
                    // instance.
                    return new SolidColorBrush(Color.FromArgb(255, 17, 138, 15));
                default:
                    return new SolidColorBrush(Color.FromArgb(255, 108, 99, 99));
            }

        // Input that is not a status, such as null, gets a transparent brush, so the text does not
        // show.
        return Brushes.Transparent;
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
}
