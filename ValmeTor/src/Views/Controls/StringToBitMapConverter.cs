/*
 * Maps a three-digit code string to a bitmap image held in a static cache loaded once from packed
 * PNG resources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValmeTor.Views.Controls;

[ValueConversion(typeof(string), typeof(ImageSource))]
internal class StringToBitMapConverter : IValueConverter
{
    private static Dictionary<string, BitmapImage> bitMaps;

    /// <summary>
    /// Loads 000.png, 001.png and onward up to 999, stopping at the first index whose image
    /// construction throws, so the cache covers only an unbroken run of codes.
    /// </summary>
    static StringToBitMapConverter()
    {
        bitMaps = new Dictionary<string, BitmapImage>();
        for (int i = 0; i < 1000; i++)
        {
            string text = i.ToString("D3");
            try
            {
                bitMaps.Add(text, new BitmapImage(new Uri("pack://application:,,,/Resources/bitMap/" + text + ".png", UriKind.Absolute)));
            }
            catch (Exception)
            {
                break;
            }
        }
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, non-string and unknown codes all fall back to the 000 image; keys are zero-padded,
        // so "7" misses while "007" matches.
        if (value == null || !(value is string))
        {
            return bitMaps["000"];
        }
        if (bitMaps.TryGetValue((string)value, out var bitmap))
        {
            return bitmap;
        }
        return bitMaps["000"];
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
