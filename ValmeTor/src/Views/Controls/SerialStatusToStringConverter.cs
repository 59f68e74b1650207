using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using CoreLib;
using CoreLib.Events;
using CoreLib.Wpf;

namespace ValmeTor.Views.Controls;

/// <summary>
///     设备状态 -》 字符串
/// </summary>
/// <seealso cref="System.Windows.Data.IValueConverter" />
[ValueConversion(typeof(DeviceStatus), typeof(string))]
public class SerialStatusToStringConverter : IValueConverter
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
        // Online maps to the resource Dict_Online, and every other status reads as offline. Input
        // that is not a status yields an empty string.
        if (value is DeviceStatus status)
            switch (status)
            {
                // Both strings are looked up from application resources at conversion time, so the
                // text follows whichever language dictionary is loaded then.
                case DeviceStatus.Online: return Application.Current.FindResourceSafe<string>("Dict_Online");
                default: return Application.Current.FindResourceSafe<string>("Dict_Offline");
            }

        return string.Empty;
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
