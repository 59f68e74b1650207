/*
 * Shortens a string to a display width, appending TruncationString when text is dropped and
 * padding with spaces so the result fills the width. Non-string values pass through unchanged.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using CoreLib.Utils;

namespace ValmeTor.Views.Controls;

[ValueConversion(typeof(string), typeof(string))]
internal class StringToTruncateStringConverter : IValueConverter
{
    /// <summary>
    /// Length is the display-width limit, and it includes the width of TruncationString.
    /// </summary>
    public int Length { get; set; } = 25;

    public string TruncationString { get; set; } = "...";


    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string)
        {
            int truncationLength = TextUtil.GetStringUniLength(TruncationString);
            if (TextUtil.GetStringUniLength((string)value) <= Length)
            {
                return value;
            }
            // Characters above U+007F count two width units and others one; the loop keeps
            // characters until the next one would exceed Length minus the truncation width.
            // Example: Length 10 and truncation width 3 leave 7 units, so three wide characters
            // fit (6) and a fourth (8) stops.
            int width = 0;
            int count = 0;
            int index = 0;
            while (index < ((string)value).Length)
            {
                width = (((string)value)[index] > '\u007f') ? (width + 2) : (width + 1);
                if (width > Length - truncationLength)
                {
                    break;
                }
                count++;
                index++;
            }
            string text = ((string)value).Substring(0, count);
            int textLength = TextUtil.GetStringUniLength(text);
            // Spaces fill any gap left by a wide character, so in the example one space brings 6 +
            // 1 + 3 up to 10.
            if (Length != textLength + truncationLength)
            {
                text += string.Join("", Enumerable.Range(0, Length - truncationLength - textLength).Select((int c) => ' ').ToArray());
            }
            // The suffix is added only when the kept text, padding included, is shorter than the
            // input.
            if (text.Length < ((string)value).Length)
            {
                return text + TruncationString;
            }
            return value;
        }
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
