/*
 * Code-behind that loads the XAML layout and lets the user pick a folder, putting its path into
 * txtFilePath.
 */
using System;
using System.Windows;
using CoreLib.Wpf.Controls;

namespace ValmeTor.Views
{
    public partial class HistoryExportView : SimpleUserControl
    {
        public HistoryExportView()
        {
            InitializeComponent();
        }

        private void btnUploadFile_Click(object sender, RoutedEventArgs e)
        {
            // Browsing always starts at the user's Documents folder, whatever is already typed.
            var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
            // Cancelling the dialog leaves txtFilePath as it was.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtFilePath.Text = dialog.SelectedPath;
            }
        }
    }
}
