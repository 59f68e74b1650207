/*
 * Code-behind that loads the XAML layout and lets the user browse for a folder, writing the chosen
 * folder path into the txtFilePath text box.
 */
using System;
using System.Windows;
using CoreLib.Wpf.Controls;

namespace ValmeTor.Views
{
    public partial class HistoryExportSettingView : SimpleUserControl
    {
        public HistoryExportSettingView()
        {
            InitializeComponent();
        }

        private void btnUploadFile_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the typed path, or at the application's base directory when the
            // box is empty.
            string selectedPath = string.IsNullOrEmpty(txtFilePath.Text) ? AppContext.BaseDirectory : txtFilePath.Text;
            var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = selectedPath };
            // Cancelling leaves the text box unchanged.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtFilePath.Text = dialog.SelectedPath;
            }
        }
    }
}
