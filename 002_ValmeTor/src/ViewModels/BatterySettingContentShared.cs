using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;

namespace ValmeTor.ViewModels
{
    /// <summary>
    /// Key prefixes of the battery pages' editable ("current_") and default ("default_") cells.
    /// </summary>
    internal static class CellPrefix
    {
        internal const string Current = "current_";
        internal const string Default = "default_";
    }

    /// <summary>
    /// Which bound a comparison keeps: LessThan the lower, GreaterThan the upper.
    /// </summary>
    internal enum Symbol
    {
        LessThan,
        GreaterThan,
    }

    /// <summary>
    /// Lets a cell's Value follow a WPF binding (the dependency property names the target the
    /// binding was written for; the bound value goes to Value).
    /// </summary>
    internal static class PointCellBindingExtensions
    {
        private static readonly ConditionalWeakTable<PointCell, Holder> holders = new();

        private class Holder : DependencyObject
        {
            internal static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
                "Value", typeof(object), typeof(Holder), new PropertyMetadata(null, (d, e) => ((Holder)d).Cell!.Value = e.NewValue));
            internal PointCell? Cell;
        }

        public static void SetBinding(this PointCell cell, DependencyProperty dp, BindingBase binding)
        {
            var holder = holders.GetValue(cell, c => new Holder { Cell = c });
            BindingOperations.SetBinding(holder, Holder.ValueProperty, binding);
        }

        public static void SetValueBinding(this PointCell cell, DependencyProperty dp, string path) =>
            cell.SetBinding(dp, new Binding(path));
    }
}

namespace ValmeTor.Views.Controls
{
    using ValmeTor.ViewModels;

    /// <summary>
    /// The voltage level cell's value as a number (null when it is not one).
    /// </summary>
    internal class Battery6VlevelDefaultValueConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            double.TryParse($"{value}", NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// The lower (LessThan) or upper (GreaterThan) of the numeric values given, as text.
    /// </summary>
    internal class Battery6VlevelMultiValueConverter(Symbol symbol) : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var numbers = values.Select(v => double.TryParse($"{v}", NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (double?)d : null)
                .Where(d => d.HasValue).Select(d => d!.Value).ToArray();
            if (numbers.Length == 0)
                return string.Empty;
            return (symbol == Symbol.LessThan ? numbers.Min() : numbers.Max()).ToString(CultureInfo.InvariantCulture);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
