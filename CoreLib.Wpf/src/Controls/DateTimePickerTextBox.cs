using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace CoreLib.Wpf.Controls
{
    /// <summary>
    /// What a DateTimePickerTextBox edits.
    /// </summary>
    public enum PickerType
    {
        DateTime,
        Time,
        HourMinute,
    }

    /// <summary>
    /// A text box for a date/time in StringFormat with a "now" button. SelectedValue is a DateTime,
    /// a TimeOnly or a string; an edited value is written back in the same kind (a string in
    /// StringFormat).
    /// </summary>
    public class DateTimePickerTextBox : UserControl
    {
        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register(
            nameof(SelectedValue), typeof(object), typeof(DateTimePickerTextBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((DateTimePickerTextBox)d).ShowValue()));

        private readonly TextBox textBox = new() { VerticalContentAlignment = VerticalAlignment.Center };
        private readonly Button nowButton = new() { Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(6, 0, 6, 0) };
        private PickerType pickerType = PickerType.DateTime;
        private string? stringFormat;

        public DateTimePickerTextBox()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(nowButton, 1);
            grid.Children.Add(textBox);
            grid.Children.Add(nowButton);
            Content = grid;

            nowButton.Content = CoreLib.Wpf.Resources.Language.Resources.DateTimePicker_Now;
            nowButton.Click += (_, _) => Commit(DateTime.Now);
            textBox.LostFocus += (_, _) => CommitText();
            textBox.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    CommitText();
                }
            };
        }

        public object? SelectedValue
        {
            get => GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }

        public PickerType PickerType
        {
            get => pickerType;
            set { pickerType = value; ShowValue(); }
        }

        /// <summary>
        /// Display and parse format; by default one that fits PickerType.
        /// </summary>
        public string StringFormat
        {
            get => stringFormat ?? PickerType switch
            {
                PickerType.Time => "HH:mm:ss",
                PickerType.HourMinute => "HH:mm",
                _ => "yyyy-MM-dd HH:mm:ss",
            };
            set { stringFormat = value; ShowValue(); }
        }

        public bool CurrentTimeVisibility
        {
            get => nowButton.Visibility == Visibility.Visible;
            set => nowButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        private DateTime? Parse(object? value) => value switch
        {
            DateTime dt => dt,
            TimeOnly t => DateTime.MinValue + t.ToTimeSpan(),
            string s when DateTime.TryParseExact(s, StringFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) => dt,
            string s when DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out var dt) => dt,
            _ => null,
        };

        private void ShowValue()
        {
            var value = Parse(SelectedValue);
            textBox.Text = value?.ToString(StringFormat, CultureInfo.InvariantCulture) ?? SelectedValue as string ?? string.Empty;
        }

        private void CommitText()
        {
            if (Parse(textBox.Text) is DateTime value)
            {
                Commit(value);
            }
            else
            {
                ShowValue();
            }
        }

        private void Commit(DateTime value)
        {
            if (PickerType != PickerType.DateTime)
            {
                value = DateTime.MinValue + value.TimeOfDay;
            }
            if (PickerType == PickerType.HourMinute)
            {
                value = value.AddSeconds(-value.Second).AddMilliseconds(-value.Millisecond);
            }
            SetCurrentValue(SelectedValueProperty, SelectedValue switch
            {
                DateTime => value,
                TimeOnly => TimeOnly.FromDateTime(value),
                _ => value.ToString(StringFormat, CultureInfo.InvariantCulture),
            });
            ShowValue();
        }
    }
}
