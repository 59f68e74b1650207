using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace CoreLib.Wpf.Converters
{
    /// <summary>
    /// {wpf:EnumLang}: a converter that shows an enum value as the string resource
    /// "EnumType_Value", else its Description attribute, else its name.
    /// </summary>
    [MarkupExtensionReturnType(typeof(IValueConverter))]
    public class EnumLangExtension : MarkupExtension, IValueConverter
    {
        public override object ProvideValue(IServiceProvider serviceProvider) => this;

        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not Enum e)
            {
                return value?.ToString();
            }
            var name = e.ToString();
            return Application.Current?.TryFindResource($"{e.GetType().Name}_{name}") as string
                ?? e.GetType().GetField(name)?.GetCustomAttributes(typeof(DescriptionAttribute), false)
                    .OfType<DescriptionAttribute>().FirstOrDefault()?.Description
                ?? name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
