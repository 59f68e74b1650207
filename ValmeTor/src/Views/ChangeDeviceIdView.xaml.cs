/*
 * Code-behind with no logic of its own; the constructor just builds the content declared in XAML.
 */
using CoreLib.Wpf.Controls;

using ValmeTor.Resources.Language;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace ValmeTor.Views;

public partial class ChangeDeviceIdView
{
    public ChangeDeviceIdView()
    {
        InitializeComponent();
    }
}
