
using System.Windows;
using System.Windows.Controls;

using WpfUtilsForMNnNN = CoreLib.Wpf.Utils.MessageBoxManager;

namespace ValmeTor.Views;

public partial class DeviceHistoryExportView
{
    /// <summary>
    /// Only loads the XAML layout for this view.
    /// </summary>
    public DeviceHistoryExportView()
    {
        InitializeComponent();
    }
}
