/*
 * Code-behind that lets the user choose a folder in a WinForms folder dialog and puts the chosen
 * path into the txtFilePath text box.
 */
using CoreLib.Wpf.Controls;

using System.Windows;
using System.Windows.Controls;
using CoreLib;
using System.Windows.Forms;

namespace ValmeTor.Views;

public partial class DataSettingView
{
    public DataSettingView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The dialog opens at the text box's current path, or at the application base directory when
    /// the box is empty. Cancelling leaves the text unchanged.
    /// </summary>
    private void btnUploadFile_Click(object sender, RoutedEventArgs e)
    {
        string initialDir;

        // 设置对话框的属性
        if (string.IsNullOrEmpty(txtFilePath.Text))
            initialDir = AppContext.BaseDirectory;
        else
            initialDir = txtFilePath.Text;

        var dialog = new FolderBrowserDialog()
        {
            SelectedPath = initialDir
        };

        if (dialog.ShowDialog() == DialogResult.OK)
        {
            txtFilePath.Text = dialog.SelectedPath;
        }
    }
}
