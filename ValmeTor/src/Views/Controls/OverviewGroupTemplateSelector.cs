/*
 * Picks the grid or standard template for overview groups that arrive as string-keyed pairs.
 */
using CoreLib;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ValmeTor.ViewModels;

namespace ValmeTor.Views.Controls;

internal class OverviewGroupTemplateSelector : DataTemplateSelector
{
    public DataTemplate StandardTemplate { get; set; }

    public DataTemplate GridTemplate { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        // Only a KeyValuePair whose Value is an OverviewGridGroupViewModel gets GridTemplate.
        // Every other item gets StandardTemplate, including a bare view model.
        if (item is KeyValuePair<string, OverviewGroupViewModel> kvGroup)
            if (kvGroup.Value is OverviewGridGroupViewModel)
                return GridTemplate;

        return StandardTemplate;
    }
}
