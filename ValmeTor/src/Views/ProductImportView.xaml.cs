/*
 * Code-behind that loads the XAML layout and lets the user choose files through a filtered open
 * dialog, putting the result into txtFilePath.
 */
using System.Windows;
using CoreLib.Wpf.Controls;
using Microsoft.Win32;

namespace ValmeTor.Views
{
    public partial class ProductImportView : SimpleUserControl
    {
        public ProductImportView()
        {
            InitializeComponent();
        }

        private void btnUploadFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = ValmeTor.Resources.Language.Resources.ProductImportFileFilter
            };
            // ShowDialog returns a nullable bool; only true counts, so cancelling leaves the box
            // unchanged.
            if (dialog.ShowDialog() == true)
            {
                // All chosen paths are joined with '|', so a single file gives just its path.
                txtFilePath.Text = string.Join('|', dialog.FileNames);
            }
        }
    }
}
