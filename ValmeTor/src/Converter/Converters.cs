using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace ValmeTor.Converter;

/// <summary>
/// Base of the markup-extension converters (used as {conv:Name}); Truthy is the shared test:
/// null, false, 0 and empty text are false.
/// </summary>
public abstract class MarkupConverter : MarkupExtension, IValueConverter
{
    public override object ProvideValue(IServiceProvider serviceProvider) => this;

    public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

    public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;

    internal static bool Truthy(object value) => value switch
    {
        null => false,
        bool b => b,
        Visibility v => v == Visibility.Visible,
        string s => s.Length > 0 && !bool.FalseString.Equals(s, StringComparison.OrdinalIgnoreCase) && s != "0",
        IConvertible c when value.GetType().IsPrimitive || value is Enum || value is decimal => System.Convert.ToDouble(c) != 0,
        _ => true
    };

    internal static Visibility ToVisibility(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>A value read as on/off ("1", "true", "on", non-zero) and back to a bool.</summary>
public class BoolValueConverter : MarkupConverter
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string s ? s.Trim().ToLowerInvariant() is "1" or "true" or "on" or "开" or "开机" : Truthy(value);

    public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is true;
}

/// <summary>A truthy item or switch shows, anything else collapses.</summary>
public class SwitchVisibilityConvert : MarkupConverter
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => ToVisibility(Truthy(value));
}
