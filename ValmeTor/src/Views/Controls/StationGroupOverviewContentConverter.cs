/*
 * Builds a control for a station-group overview cell from a two-item binding: a numeric type code
 * and the data object the control binds to. Codes 100 to 199 produce a switch-styled toggle
 * button; all other codes produce a LabelWithRemarkOverview showing ValueWithUnit with a remark.
 * Both kinds bind their visibility to the data object's Visibility through a
 * BooleanToVisibilityConverter, so the data decides whether the cell shows. Each call creates a
 * new element, with styles, brushes and converters read from application resources.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using CoreLib.Wpf;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Converters;

namespace ValmeTor.Views.Controls;

[ValueConversion(typeof(object[]), typeof(System.Windows.Controls.UserControl))]
internal class StationGroupOverviewContentConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Any count other than exactly two values yields null and the cell stays empty.
        if (values.Length != 2)
        {
            return null;
        }
        // Unboxing requires a boxed int here; null or another type throws.
        int valueType = (int)values[0];
        // Codes 100 to 199 give a switch; only 100 and 101 bind IsChecked, so other codes in the
        // range show an unbound switch.
        if (valueType >= 100 && valueType < 200)
        {
            IconToggleButton iconToggleButton = new IconToggleButton
            {
                Height = 20.0,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Style = System.Windows.Application.Current.FindResourceSafe<Style>("Button.ToggleButton.Switch"),
                HoverBackground = Brushes.Transparent
            };
            iconToggleButton.DataContext = values[1];
            // Visibility is bound two-way, so a visibility change made on the element can flow
            // back through the converter to the data object's Visibility.
            iconToggleButton.SetBinding(UIElement.VisibilityProperty, new Binding("Visibility")
            {
                Mode = BindingMode.TwoWay,
                Converter = System.Windows.Application.Current.FindResourceSafe<BooleanToVisibilityConverter>("BooleanToVisibilityConverter")
            });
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
        // Every code outside 100 to 199, including the negative ones below, becomes a label with
        // remark.
        LabelWithRemarkOverview labelWithRemarkOverview = new LabelWithRemarkOverview
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        labelWithRemarkOverview.DataContext = values[1];
        Binding binding = new Binding("ValueWithUnit");
        // Both branches use the converter under StringToTruncateStringConverter_27 to shorten long
        // text.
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
        labelWithRemarkOverview.SetBinding(LabelWithRemarkOverview.TextProperty, binding);
        // The tooltip carries the untruncated ValueWithUnit so cut text can still be read in full.
        labelWithRemarkOverview.SetBinding(FrameworkElement.ToolTipProperty, new Binding("ValueWithUnit")
        {
            Mode = BindingMode.OneWay
        });
        labelWithRemarkOverview.SetBinding(UIElement.VisibilityProperty, new Binding("Visibility")
        {
            Mode = BindingMode.TwoWay,
            Converter = System.Windows.Application.Current.FindResourceSafe<BooleanToVisibilityConverter>("BooleanToVisibilityConverter")
        });
        // Remark is bound by path with the default binding settings.
        labelWithRemarkOverview.SetBinding(LabelWithRemarkOverview.RemarkProperty, "Remark");
        // Codes -1, -3 and -4 recolor the text with Brush.Foreground; -2 bolds the text through
        // TextFontWeight.
        if (valueType == -1)
        {
            labelWithRemarkOverview.TextForeground = System.Windows.Application.Current.FindResourceSafe<System.Windows.Media.Brush>("Brush.Foreground");
        }
        if (valueType == -2)
        {
            labelWithRemarkOverview.TextFontWeight = FontWeights.Bold;
        }
        if (valueType == -3)
        {
            labelWithRemarkOverview.TextForeground = System.Windows.Application.Current.FindResourceSafe<System.Windows.Media.Brush>("Brush.Foreground");
        }
        if (valueType == -4)
        {
            labelWithRemarkOverview.TextForeground = System.Windows.Application.Current.FindResourceSafe<System.Windows.Media.Brush>("Brush.Foreground");
        }
        // Code -5 sets the control's own FontWeight rather than TextFontWeight, so its effect
        // depends on how the label's template uses it.
        if (valueType == -5)
        {
            labelWithRemarkOverview.FontWeight = FontWeights.Bold;
        }
        return labelWithRemarkOverview;
    }

    /// <summary>
    /// Converting back throws NotImplementedException, so bindings through this converter only flow
    /// toward the view.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
