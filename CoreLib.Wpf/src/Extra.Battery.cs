using System.Windows;
using System.Windows.Input;

namespace CoreLib.Wpf.Controls
{
    /// <summary>
    /// Runs a bound command, with the element's DataContext, each time the element is loaded
    /// (Loaded) or a selector's selection changes (SelectionChanged).
    /// </summary>
    public static class CommandEvents
    {
        public static readonly DependencyProperty LoadedProperty = DependencyProperty.RegisterAttached(
            "Loaded", typeof(ICommand), typeof(CommandEvents), new PropertyMetadata(null, (d, e) =>
            {
                if (d is FrameworkElement fe && e.OldValue == null)
                    fe.Loaded += (_, _) => { if (GetLoaded(fe) is { } c && c.CanExecute(fe.DataContext)) c.Execute(fe.DataContext); };
            }));

        public static readonly DependencyProperty SelectionChangedProperty = DependencyProperty.RegisterAttached(
            "SelectionChanged", typeof(ICommand), typeof(CommandEvents), new PropertyMetadata(null, (d, e) =>
            {
                if (d is System.Windows.Controls.Primitives.Selector s && e.OldValue == null)
                    s.SelectionChanged += (_, _) => { if (GetSelectionChanged(s) is { } c && c.CanExecute(s.DataContext)) c.Execute(s.DataContext); };
            }));

        public static ICommand GetSelectionChanged(DependencyObject d) => (ICommand)d.GetValue(SelectionChangedProperty);
        public static void SetSelectionChanged(DependencyObject d, ICommand value) => d.SetValue(SelectionChangedProperty, value);
        public static ICommand GetLoaded(DependencyObject d) => (ICommand)d.GetValue(LoadedProperty);
        public static void SetLoaded(DependencyObject d, ICommand value) => d.SetValue(LoadedProperty, value);
    }
}

namespace CoreLib.Wpf
{
    public static class FormatExtensions
    {
        /// <summary>
        /// string.Format with this text as the format.
        /// </summary>
        public static string FormatTo(this string format, params object?[] args) => string.Format(format, args);
    }
}
