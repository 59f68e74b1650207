using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using CoreLib.Events;

namespace ValmeTor.Views.Controls;

/// <summary>
///     设备状态到可见性转换器
/// </summary>
/// <seealso cref="System.Windows.Data.IValueConverter" />
[ValueConversion(typeof(DeviceStatus), typeof(Visibility))]
public class SerialStatusToVisibilityConverter : IValueConverter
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
        // Any boxed DeviceStatus matches whatever its value, so Online and offline both show. Only
        // null or input that is not a status gives Hidden.
        if (value is DeviceStatus?)
            return Visibility.Visible;
        // Hidden rather than Collapsed, so the element still keeps its layout space.
        return Visibility.Hidden;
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
