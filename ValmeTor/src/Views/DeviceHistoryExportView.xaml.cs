
using System.Windows;
using System.Windows.Controls;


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

    /// <summary>
    /// Binds each generated column by indexer, escaping what would end it, so a header with '.',
    /// '/', '[' or ']' (the number column "No.", units in brackets) still shows its values.
    /// </summary>
    private void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        if (e.Column is DataGridBoundColumn column)
        {
            column.Binding = new System.Windows.Data.Binding($"[{System.Text.RegularExpressions.Regex.Replace(e.PropertyName, @"[\^\[\],]", "^$0")}]");
        }
    }
}
