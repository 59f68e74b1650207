using System.Windows;
using System.Windows.Media;

namespace CoreLib.Wpf.Controls
{
    public static class TreeHelper
    {
        /// <summary>
        /// The nearest ancestor of type T, not counting child itself; visual parents first, then
        /// logical ones (content elements).
        /// </summary>
        public static T? TryFindParent<T>(this DependencyObject? child) where T : DependencyObject
        {
            var parent = GetParent(child);
            while (parent is not null and not T)
            {
                parent = GetParent(parent);
            }
            return parent as T;
        }

        private static DependencyObject? GetParent(DependencyObject? child)
        {
            return child switch
            {
                null => null,
                Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(child) ?? LogicalTreeHelper.GetParent(child),
                _ => LogicalTreeHelper.GetParent(child),
            };
        }
    }
}
