/*
 * Builds a control for a station-group home cell from a two-item binding: a numeric type code and
 * the data object the new control binds to. Codes 100 to 199 produce a switch-styled toggle button
 * and all other codes a bold text block, so every call returns a fresh element whose DataContext
 * is the second value. Styles, brushes and converters are looked up in application resources by
 * key for each call.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Converters;

namespace ValmeTor.Views.Controls;

[ValueConversion(typeof(object[]), typeof(System.Windows.Controls.UserControl))]
internal class StationGroupHomeContentConverter : IMultiValueConverter
{
    /// <summary>
    /// Bindings that use this converter only flow toward the view, since ConvertBack throws.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Any count other than exactly two values yields null, so the cell shows no content.
        if (values.Length != 2)
        {
            return null;
        }
        // The first value is unboxed directly, so it must be a boxed int; null or any other type
        // throws here.
        int valueType = (int)values[0];
        // Codes 100 to 199 become a switch: 100 binds IsChecked with the property's default mode,
        // 101 is display-only, and the remaining codes in the range get no IsChecked binding.
        if (valueType >= 100 && valueType < 200)
        {
            IconToggleButton iconToggleButton = new IconToggleButton
            {
                Height = 20.0,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Style = System.Windows.Application.Current.FindResourceSafe<Style>("Button.ToggleButton.Switch"),
                HoverBackground = Brushes.Transparent,
                Margin = new Thickness(0.0, 5.0, 5.0, 0.0)
            };
            // The Value path below resolves against this data object, not the host cell's context.
            iconToggleButton.DataContext = values[1];
            if (valueType == 100)
            {
                StringToBoolConverter converter = System.Windows.Application.Current.FindResourceSafe<StringToBoolConverter>("StringToBoolConverter");
                iconToggleButton.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding("Value")
                {
                    Converter = converter
                });
            }
            else if (valueType == 101)
            {
                // Code 101 only shows the state: the one-way binding, together with disabled hit
                // testing and focus, keeps a user from flipping the switch.
                StringToBoolConverter converter = System.Windows.Application.Current.FindResourceSafe<StringToBoolConverter>("StringToBoolConverter");
                iconToggleButton.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding("Value")
                {
                    Converter = converter,
                    Mode = BindingMode.OneWay
                });
                iconToggleButton.IsHitTestVisible = false;
                iconToggleButton.Focusable = false;
            }
            return iconToggleButton;
        }
        // Every code outside 100 to 199, including the negative codes checked below, ends up here
        // as a text block.
        TextBlock textBlock = new TextBlock
        {
            Style = System.Windows.Application.Current.FindResourceSafe<Style>("Text.Regular16")
        };
        textBlock.FontWeight = FontWeights.Bold;
        TextBlock valueBlock = textBlock;
        valueBlock.DataContext = values[1];
        Binding binding = new Binding("ValueWithUnit");
        // Both branches attach the converter stored under StringToTruncateStringConverter_27,
        // which shortens long ValueWithUnit text before display.
        if (valueType == -5)
        {
            StringToTruncateStringConverter truncateConverter = System.Windows.Application.Current.FindResourceSafe<StringToTruncateStringConverter>("StringToTruncateStringConverter_27");
            binding.Converter = truncateConverter;
        }
        else
        {
            StringToTruncateStringConverter truncateConverter = System.Windows.Application.Current.FindResourceSafe<StringToTruncateStringConverter>("StringToTruncateStringConverter_27");
            binding.Converter = truncateConverter;
        }
        valueBlock.SetBinding(TextBlock.TextProperty, binding);
        // The tooltip binds ValueWithUnit with no converter, so the full text stays readable when
        // the displayed text is cut.
        valueBlock.SetBinding(FrameworkElement.ToolTipProperty, new Binding("ValueWithUnit")
        {
            Mode = BindingMode.OneWay
        });
        // Codes -1, -3 and -4 take the Brush.Foreground resource; -2 sets Bold, which the block
        // already carries from its creation.
        if (valueType == -1)
        {
            valueBlock.Foreground = System.Windows.Application.Current.FindResourceSafe<System.Windows.Media.Brush>("Brush.Foreground");
        }
        if (valueType == -2)
        {
            valueBlock.FontWeight = FontWeights.Bold;
        }
        if (valueType == -3)
        {
            valueBlock.Foreground = System.Windows.Application.Current.FindResourceSafe<System.Windows.Media.Brush>("Brush.Foreground");
        }
        if (valueType == -4)
        {
            valueBlock.Foreground = System.Windows.Application.Current.FindResourceSafe<System.Windows.Media.Brush>("Brush.Foreground");
        }
        return valueBlock;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
