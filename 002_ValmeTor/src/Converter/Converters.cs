using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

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

/// <summary>True shows, anything else collapses.</summary>
public class BooleanVisibilityConverter : MarkupConverter
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => ToVisibility(value is true);
}

/// <summary>Visible (or true) on every input gives Visible; any other input collapses.</summary>
public class ComsumeLogicConvert : MarkupExtension, IMultiValueConverter
{
    public override object ProvideValue(IServiceProvider serviceProvider) => this;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        MarkupConverter.ToVisibility(values.All(MarkupConverter.Truthy));

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A truthy value shows; Inverse flips it.</summary>
public class ConverterVisibility : MarkupConverter
{
    public bool Inverse { get; set; }

    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => ToVisibility(Truthy(value) != Inverse);
}

/// <summary>The string resource "{parameter}{value}", or the value's text when there is none.</summary>
public class EnumToTextAdvConverter : MarkupConverter
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value == null ? string.Empty : Application.Current?.TryFindResource($"{parameter}{value}") as string ?? value.ToString();
}

/// <summary>Visible when the value (an enum or number) equals the parameter's number.</summary>
public class EnumVisibilityConvert : MarkupConverter
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        ToVisibility(value != null && int.TryParse($"{parameter}", out var p) && (value is Enum ? System.Convert.ToInt32(value) : int.TryParse($"{value}", out var v) ? v : int.MinValue) == p);
}

/// <summary>Visible when there is a value (not null, not empty text).</summary>
public class ObjectVisibilityConverter : MarkupConverter
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        ToVisibility(value is string s ? s.Length > 0 : value != null);
}

/// <summary>Visible when there is a user; the program has no per-user rights, so any user qualifies.</summary>
public class PredicateUserToVisibilityConverter : MarkupConverter
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => ToVisibility(value != null);
}

/// <summary>A truthy item or switch shows, anything else collapses.</summary>
public class SwitchVisibilityConvert : MarkupConverter
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => ToVisibility(Truthy(value));
}

/// <summary>A colour (Color or text such as "#FF0000") as a brush; anything else is transparent.</summary>
public class TimeChangeToSolidBrush : MarkupConverter
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        Color c => new SolidColorBrush(c),
        string s when s.Length > 0 && CoreLib.Utils.MethodExtensions.CatchError(() => color = (Color)ColorConverter.ConvertFromString(s)) == null => new SolidColorBrush(color),
        _ => Brushes.Transparent
    };

    private Color color;
}
