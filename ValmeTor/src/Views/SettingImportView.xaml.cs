/*
 * Code-behind that loads the XAML layout and lets the user pick one file through an open dialog,
 * copying its path into txtFilePath.
 */
using System.Windows;
using CoreLib.Wpf.Controls;
using Microsoft.Win32;

namespace ValmeTor.Views
{
    public partial class SettingImportView : SimpleUserControl
    {
        public SettingImportView()
        {
            InitializeComponent();
        }

        private void btnUploadFile_Click(object sender, RoutedEventArgs e)
        {
            // The filter lists only files ending in .hnsetting.
            var dialog = new OpenFileDialog
            {
                Filter = "hnsetting|*.hnsetting"
            };
            // Only a true result updates the box; cancelling keeps the old text.
            if (dialog.ShowDialog() == true)
            {
                txtFilePath.Text = dialog.FileName;
            }
        }
    }
}
