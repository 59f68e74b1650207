using System.Windows.Controls;
using System.Windows.Input;

namespace CoreLib.Wpf.Controls
{
    /// <summary>
    /// Builds context-menu items whose header follows the language dictionary.
    /// </summary>
    public static class MenuItemBuilder
    {
        /// <summary>
        /// The header is a dynamic reference to the resource headerResourceKey.
        /// </summary>
        public static MenuItem Build(string headerResourceKey, ICommand command, PathIcon icon)
        {
            var item = new MenuItem { Command = command, Icon = icon };
            item.SetResourceReference(HeaderedItemsControl.HeaderProperty, headerResourceKey);
            return item;
        }
    }
}
