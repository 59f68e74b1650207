/*
 * Converts between bindings' text and bool values: Convert parses the text, and ConvertBack writes
 * bool.TrueString or bool.FalseString.
 */
using System.Globalization;
using System.Windows.Data;

namespace CoreLib.Wpf.Converters
{
    /// <summary>
    /// "True"/"False" (any case) ↔ bool, both ways; other text is false.
    /// </summary>
    public class StringToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is already a bool passes through unparsed, and a null value gives
            // false.
            return value is bool b ? b : bool.TryParse(value?.ToString(), out var r) && r;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything but a boxed true, including null, comes back as "False".
            return value is true ? bool.TrueString : bool.FalseString;
        }
    }
}
