/*
 * Picks the data template for a home group item from the type of its view model.
 */
using CoreLib;
using ValmeTor.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ValmeTor.Views.Controls;

internal class HomeGroupTemplateSelector : DataTemplateSelector
{
    public DataTemplate StandardTemplate { get; set; }

    public DataTemplate GridTemplate { get; set; }

    public DataTemplate ActionTemplate { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        // The action check runs first, so an item that matches both types gets ActionTemplate.
        // Null and every other item get StandardTemplate.
        if (item is HomeActionGroupTableViewModel)
            return ActionTemplate;
        if (item is HomeGridGroupTableViewModel)
            return GridTemplate;

        return StandardTemplate;
    }
}
