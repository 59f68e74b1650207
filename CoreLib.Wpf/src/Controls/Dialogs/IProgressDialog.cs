namespace CoreLib.Wpf.Controls.Dialogs
{
    /// <summary>
    /// A custom progress view shown by ShowCustomHostDialogTask.
    /// </summary>
    public interface IProgressDialog
    {
        void SetProgress(int value);

        CancellationToken GetCancellationToken();

        bool Canceled { get; }
    }
}
