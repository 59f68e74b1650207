/*
 * Three WPF converters turn a DTStatus into a background brush, a foreground brush and a localized
 * status string. Each returns Transparent for null and gives Connected its own result.
 * Disconnected and any other value share one result. The string converter also serves
 * multi-bindings, where a second bound value can replace the Connected text with a listening label
 * for a TCP server node acting as listener.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using CoreLib.Wpf;
using ValmeTor.Events;

namespace ValmeTor.Views.Controls;

[ValueConversion(typeof(DTStatus), typeof(System.Windows.Media.Brush))]
public class DTStatusToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The unboxing cast throws InvalidCastException for a value of another type, such as a
        // string.
        DTStatus? status = (DTStatus?)value;
        if (status == null)
            return System.Windows.Media.Brushes.Transparent;
        switch (status)
        {
            case DTStatus.Disconnected:
                // Disconnected and unknown states share the same orange background.
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 100, 0));//橙色
            case DTStatus.Connected:
                // Connected gets a light blue background.
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 129, 211, 248));
            default:
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 100, 0));//橙色
        }
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotImplementedException();
}
[ValueConversion(typeof(DTStatus), typeof(System.Windows.Media.Brush))]
public class DTStatusToForegroundBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        DTStatus? status = (DTStatus?)value;
        if (status == null)
            return System.Windows.Media.Brushes.Transparent;
        switch (status)
        {
            case DTStatus.Disconnected:
                // The foreground is dark red for Disconnected and unknown states and steel blue
                // for Connected.
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 162, 0, 15));
            case DTStatus.Connected:
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 75, 123, 145)); //金属蓝
            default:
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 162, 0, 15));
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotImplementedException();
}
[ValueConversion(typeof(DTStatus), typeof(string))]
public class DTStatusToStringConverter : IValueConverter, IMultiValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        DTStatus? status = (DTStatus?)value;
        if (status == null)
            return System.Windows.Media.Brushes.Transparent;
        switch (status)
        {
            case DTStatus.Connected:
                // The text is looked up in application resources by key rather than fixed in code.
                return Application.Current.FindResourceSafe<string>("Dict_Station_Connected");
            case DTStatus.Disconnected:
            default:
                return Application.Current.FindResourceSafe<string>("Dict_Station_DisConnected");
        }
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
       throw new NotImplementedException();

    /// <summary>
    /// values[0] must be the status. For Connected, values[1] is also read, so the binding must
    /// supply both values.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        DTStatus? status = (DTStatus?)values[0];
        if (status == null)
            return System.Windows.Media.Brushes.Transparent;
        switch (status)
        {
            case DTStatus.Connected:
                if (values[1] is ViewModels.StationTcpServerTreeNode stcp && stcp.Tag is Models.TcpSetting setting)
                {
                    // A Connected server node whose TcpSetting has Type 1 shows the listening
                    // text. Any other Type, or a node of another kind, falls through to the plain
                    // connected text.
                    if (setting.Type == 1)
                        return Application.Current.FindResourceSafe<string>("Dict_Listening");
                }
                return Application.Current.FindResourceSafe<string>("Dict_Station_Connected");
            case DTStatus.Disconnected:
            default:
                return Application.Current.FindResourceSafe<string>("Dict_Station_DisConnected");
        }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
      throw new NotImplementedException();
}
