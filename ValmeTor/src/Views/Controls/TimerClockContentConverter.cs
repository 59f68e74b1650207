/*
 * Builds a new edit control from the type code in values[0] and the cell in values[1]. The code's
 * range chooses the control: 0–99 text box, 100–199 toggle switch, 200–299 button, 400–499 combo
 * box, 500–599 date/time picker, 600–699 text block, 1000–1098 bit array. Every other code,
 * including negatives and the gaps between ranges, gets a remark label. The cell becomes the
 * control's DataContext, so the bindings resolve against its Enable, Value, Visibility and related
 * properties. Particular codes inside a range then adjust style or enablement. ConvertBack is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using CoreLib.Wpf;
using ValmeTor.ViewModels;

namespace ValmeTor.Views.Controls;

/// <summary>
/// 根据类型编号生成对应的编辑控件
/// </summary>
[ValueConversion(typeof(object[]), typeof(UserControl))]
internal class TimerClockContentConverter : IMultiValueConverter
{
    public object? Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Returns null rather than throwing when the bindings have not supplied both values or the
        // type code is not an int yet.
        if (values.Length != 2 || values[0] is not int)
        {
            return null;
        }

        // The check above ensures values[0] is an int.
        var type = (int)values[0];
        if (type >= 0 && type < 100)
        {
            var textBox = new TextBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            textBox.DataContext = values[1];
            textBox.SetBinding(UIElement.IsEnabledProperty, new Binding("Enable") { Mode = BindingMode.OneWay });
            // PropertyChanged pushes every keystroke into Value.
            textBox.SetBinding(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // Requires values[1] to be a PointCell. Each text change passes its event args to the
            // cell's ClickCommand when the command allows it.
            textBox.TextChanged += (s, e) =>
            {
                var cell = (PointCell)((TextBox)s).DataContext;
                if (cell.ClickCommand?.CanExecute(e) ?? false)
                {
                    cell.ClickCommand?.Execute(e);
                }
            };
            // Code 1 is read-only and disabled. Setting a local IsEnabled replaces the one-way
            // Enable binding, so the box stays disabled whatever Enable says.
            if (type == 1)
            {
                textBox.IsReadOnly = true;
                textBox.IsEnabled = false;
            }
            return textBox;
        }

        if (type >= 100 && type < 200)
        {
            var toggle = new CoreLib.Wpf.Controls.IconToggleButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Style = FindResource<Style>("Button.ToggleButton.Switch"),
                HoverBackground = Brushes.Transparent
            };
            toggle.DataContext = values[1];
            toggle.SetBinding(UIElement.IsEnabledProperty, new Binding("Enable") { Mode = BindingMode.OneWay });
            // IsChecked binds two-way by default, so toggling writes back to Value.
            toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Value"));
            if (type == 101)
            {
                toggle.IsEnabled = false;
            }
            return toggle;
        }

        if (type >= 200 && type < 300)
        {
            // Requires a PointCell, because Key becomes the command parameter and Value becomes
            // the content.
            var cell = (PointCell)values[1];
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Style = FindResource<Style>("Button.Primary"),
                CommandParameter = cell.Key
            };
            button.DataContext = values[1];
            // Value must be a string. With the "res:" prefix, the text between the first and
            // second colon becomes a resource key, and the content tracks later changes to that
            // resource. For example, "res:Start" uses the key "Start", and "res:a:b" uses only
            // "a".
            if (((string)cell.Value).StartsWith("res:"))
            {
                button.SetResourceReference(ContentControl.ContentProperty, ((string)cell.Value).Split(':')[1]);
            }
            else
            {
                button.Content = cell.Value;
            }
            button.SetBinding(UIElement.IsEnabledProperty, new Binding("Enable") { Mode = BindingMode.OneWay });
            button.SetBinding(ButtonBase.CommandProperty, new Binding("ClickCommand"));
            // Code 201 replaces the Primary style set above.
            if (type == 201)
            {
                button.Style = FindResource<Style>("Button.Raw");
            }
            return button;
        }

        if (type >= 400 && type < 500)
        {
            // Items come from ValueDescriptions, which shows each item's Caption and maps its Id
            // to and from Value.
            var comboBox = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                DisplayMemberPath = "Caption",
                SelectedValuePath = "Id",
                IsEditable = false,
                IsReadOnly = true
            };
            comboBox.DataContext = values[1];
            comboBox.SetBinding(ComboBox.TextProperty, new Binding("ValueText") { Mode = BindingMode.TwoWay });
            comboBox.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("ValueDescriptions"));
            comboBox.SetBinding(UIElement.IsEnabledProperty, new Binding("Enable") { Mode = BindingMode.OneWay });
            comboBox.SetBinding(Selector.SelectedValueProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            comboBox.SetBinding(UIElement.VisibilityProperty, CreateVisibilityBinding());
            if (type == 401)
            {
                comboBox.IsEnabled = false;
            }
            // For code 402, the command is taken from the cell once, when the control is created,
            // rather than bound. It receives the SelectionChanged args.
            if (type == 402)
            {
                var triggers = Microsoft.Xaml.Behaviors.Interaction.GetTriggers(comboBox);
                var trigger = new Microsoft.Xaml.Behaviors.EventTrigger("SelectionChanged");
                trigger.Actions.Add(new Microsoft.Xaml.Behaviors.InvokeCommandAction
                {
                    Command = ((PointCell)values[1]).ClickCommand,
                    PassEventArgsToCommand = true
                });
                triggers.Add(trigger);
            }
            return comboBox;
        }

        if (type >= 500 && type < 600)
        {
            var picker = new CoreLib.Wpf.Controls.DateTimePickerTextBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // The tens digit chooses the picker kind: 50x date and time, 51x time, 52x hour and
            // minute. A last digit of 2 or 3 hides the current-time option, and 1 or 3 disables
            // the picker. Any other code in the 500s keeps the picker's defaults.
            if (type is 500 or 501 or 502 or 503)
            {
                picker.PickerType = CoreLib.Wpf.Controls.PickerType.DateTime;
                picker.StringFormat = ValmeTor.Resources.Language.Resources.Format_DateTime;
                if (type is 502 or 503)
                {
                    picker.CurrentTimeVisibility = false;
                }
            }
            if (type is 510 or 511 or 512 or 513)
            {
                picker.PickerType = CoreLib.Wpf.Controls.PickerType.Time;
                picker.StringFormat = ValmeTor.Resources.Language.Resources.Format_TimeOnly;
                if (type is 512 or 513)
                {
                    picker.CurrentTimeVisibility = false;
                }
            }
            if (type is 520 or 521 or 522 or 523)
            {
                picker.PickerType = CoreLib.Wpf.Controls.PickerType.HourMinute;
                picker.StringFormat = ValmeTor.Resources.Language.Resources.Format_TimeOnly_HS;
                if (type is 522 or 523)
                {
                    picker.CurrentTimeVisibility = false;
                }
            }
            picker.DataContext = values[1];
            picker.SetBinding(UIElement.IsEnabledProperty, new Binding("Enable") { Mode = BindingMode.OneWay });
            picker.SetBinding(CoreLib.Wpf.Controls.DateTimePickerTextBox.SelectedValueProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            picker.SetBinding(UIElement.VisibilityProperty, CreateVisibilityBinding());
            // A local value replaces the one-way Enable binding.
            if (type is 501 or 503 or 511 or 513 or 521 or 523)
            {
                picker.IsEnabled = false;
            }
            return picker;
        }

        if (type >= 600 && type < 700)
        {
            var textBlock = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Style = FindResource<Style>("Text.Regular14")
            };
            textBlock.DataContext = values[1];
            var binding = new Binding("Value");
            textBlock.SetBinding(TextBlock.TextProperty, binding);
            textBlock.SetBinding(FrameworkElement.ToolTipProperty, "Value");
            textBlock.SetBinding(UIElement.IsEnabledProperty, new Binding("Enable") { Mode = BindingMode.OneWay });
            textBlock.SetBinding(UIElement.VisibilityProperty, CreateVisibilityBinding());
            // Code 601 and code 603 take the foreground brush resource, 602 is bold and 604 starts
            // collapsed.
            if (type == 601)
            {
                textBlock.Foreground = FindResource<Brush>("Brush.Foreground");
            }
            if (type == 602)
            {
                textBlock.FontWeight = FontWeights.Bold;
            }
            if (type == 603)
            {
                textBlock.Foreground = FindResource<Brush>("Brush.Foreground");
            }
            if (type == 604)
            {
                textBlock.Visibility = Visibility.Collapsed;
            }
            return textBlock;
        }

        // The upper bound is exclusive, so 1099 falls through to the label. No bindings are set
        // here. Code 1001 ignores mouse input and focus.
        if (type >= 1000 && type < 1099)
        {
            var bitArray = new BitArrayContent
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            bitArray.DataContext = values[1];
            if (type == 1001)
            {
                bitArray.IsHitTestVisible = false;
                bitArray.Focusable = false;
            }
            return bitArray;
        }

        // Fallback for all remaining codes. The negative codes choose the styling below.
        var label = new LabelWithRemark
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.DataContext = values[1];
        var valueBinding = new Binding("Value");
        // Code -6 uses a different truncating converter resource from every other label code.
        if (type == -6)
        {
            valueBinding.Converter = FindResource<StringToTruncateStringConverter>("StringToTruncateStringConverter_100_no_tail");
        }
        else
        {
            valueBinding.Converter = FindResource<StringToTruncateStringConverter>("StringToTruncateStringConverter_40_no_tail");
        }
        label.SetBinding(LabelWithRemark.TextProperty, valueBinding);
        label.SetBinding(FrameworkElement.ToolTipProperty, "Value");
        label.SetBinding(UIElement.VisibilityProperty, CreateVisibilityBinding());
        label.SetBinding(LabelWithRemark.RemarkProperty, "Remark");
        // Codes -1 and -3 take the foreground brush resource, -2 is bold, -4 starts collapsed, and
        // -5 and -6 are OrangeRed.
        if (type == -1)
        {
            label.TextForeground = FindResource<Brush>("Brush.Foreground");
        }
        if (type == -2)
        {
            label.TextFontWeight = FontWeights.Bold;
        }
        if (type == -3)
        {
            label.TextForeground = FindResource<Brush>("Brush.Foreground");
        }
        if (type == -4)
        {
            label.Visibility = Visibility.Collapsed;
        }
        if (type == -5)
        {
            label.TextForeground = Brushes.OrangeRed;
        }
        if (type == -6)
        {
            label.TextForeground = Brushes.OrangeRed;
        }
        return label;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Looks up application-wide resources through the CoreLib helper on Application.Current.
    /// </summary>
    private static T FindResource<T>(string key) where T : class
    {
        return ApplicationExtensions.FindResourceSafe<T>(Application.Current, key);
    }

    /// <summary>
    /// Builds a new Binding on each call. It ties the control's visibility two-way to the cell's
    /// Visibility through the converter registered as BooleanToVisibilityConverter.
    /// </summary>
    private static Binding CreateVisibilityBinding()
    {
        return new Binding("Visibility")
        {
            Mode = BindingMode.TwoWay,
            Converter = FindResource<CoreLib.Wpf.Converters.BooleanToVisibilityConverter>("BooleanToVisibilityConverter")
        };
    }
}
