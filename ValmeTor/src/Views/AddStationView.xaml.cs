/*
 * Code-behind whose constructor only loads this view's layout declared in XAML through
 * InitializeComponent.
 */
using CoreLib;
using CoreLib.Abstractions;
using CoreLib.Wpf.Controls;

using ValmeTor.Resources.Language;
using ValmeTor.ViewModels;
using CoreLibConfigHelper = CoreLib.Configurations.ConfigHelper;
using ValmeTor.Configurations;
using System.Text.Json;
using ValmeTor.Models;

namespace ValmeTor.Views;

public partial class AddStationView
{
    public AddStationView()
    {
        InitializeComponent();
    }
}
