using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CoreLib.Wpf.Converters
{
    /// <summary>
    /// true ↔ Visible, false/null ↔ Collapsed, both ways.
    /// </summary>
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility.Visible;
        }
    }
}
