/*
 * Cancellable progress dialog that a background export drives through IProgressDialog. The worker
 * sets progress and an estimated completion time through calls that run on the UI thread. The
 * worker reads GetCancellationToken, and the Cancel button both sets a flag and cancels that
 * token. The token source lives as long as the dialog, so once cancelled it stays cancelled.
 */
using CoreLib.Wpf;
using CoreLib.Wpf.Controls.Dialogs;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace ValmeTor.Views.Controls
{
    /// <summary>
    /// DeviceHistoryExportProgressDialog.xaml 的交互逻辑
    /// </summary>
    public partial class DeviceHistoryExportProgressDialog : UserControl, IProgressDialog
    {
        CancellationTokenSource cts = new CancellationTokenSource();
        public DeviceHistoryExportProgressDialog()
        {
            InitializeComponent();
            pbProgress.IsIndeterminate = true;
            pbProgress.Value = 0;
        }
        /// <summary>
        /// Runs the parameterless constructor first, then replaces its indeterminate default and
        /// sets Maximum. SetProgress values are measured against that maximum, so 50 of 100 fills
        /// half the bar.
        /// </summary>
        public DeviceHistoryExportProgressDialog(bool isIndeterminate = true,double maximum = 100):this()
        {
            pbProgress.IsIndeterminate = isIndeterminate;
            pbProgress.Maximum = maximum;
        }
        public void SetProgress(int value)
        {
            // Dispatcher.Invoke waits for the UI thread to apply the value, so a worker thread can
            // call this directly.
            this.Dispatcher.Invoke(()=> pbProgress.Value = value);
        }
        public string EstimatedCompletionTime
        {
            get =>
                Application.Current.Invoke(() => txtTime.Text);
            set =>
                 Application.Current.Invoke(() => txtTime.Text = value);
        }
        public CancellationToken GetCancellationToken()
        {
            return cts.Token;
        }
        bool canceled;
        public bool Canceled
        {
            get => canceled;
        }
        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before the token is cancelled, so code reacting to the token already
            // sees Canceled as true.
            canceled = true;
            cts.Cancel();
        }
    }
}
