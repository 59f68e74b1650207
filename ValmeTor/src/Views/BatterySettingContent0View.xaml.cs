/*
 * Code-behind that only loads its XAML layout through InitializeComponent.
 */
using CoreLib.Wpf.Controls;

using System.Windows.Controls;

namespace ValmeTor.Views;

public partial class BatterySettingContent0View
{
    public BatterySettingContent0View()
    {
        InitializeComponent();
    }
}
