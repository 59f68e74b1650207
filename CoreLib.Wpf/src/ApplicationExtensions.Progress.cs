using CoreLib.Exceptions;
using CoreLib.Wpf.Controls;
using CoreLib.Wpf.Controls.Dialogs;
using System.Windows;

namespace CoreLib.Wpf
{
    public static partial class ApplicationExtensions
    {
        /// <summary>
        /// Runs verify, then work off the UI thread under a busy layer in the dialog host
        /// ownerHost (the main window's when null), then success on the UI thread. A failure is
        /// not rethrown: its text from exFormatter is logged through exHandler and shown.
        /// </summary>
        /// <param name="work">Gets a callback that reports a percentage.</param>
        /// <param name="verify">Precheck; false aborts quietly, an exception is reported.</param>
        /// <param name="header">Optional content above the text.</param>
        /// <param name="startAfterTaskCompleted">Show the busy layer only after verify completed.</param>
        /// <param name="startAfterWindowLoaded">Wait until the host window is loaded.</param>
        /// <param name="showProcessPercent">Show the reported percentage as text.</param>
        /// <param name="fixedHeight">Height of the progress panel.</param>
        /// <param name="isDeterminate">A determinate bar instead of a running one.</param>
        /// <param name="progressText">Text above the bar.</param>
        /// <param name="success">Runs only when work did not throw.</param>
        /// <param name="cancelable">Show a Cancel button that stops waiting for the work.</param>
        public static Task ShowProgressDialogTask(this Application app, Func<Action<double>, Task> work,
            Func<Task<bool>>? verify = null, string? ownerHost = null, object? header = null,
            Func<Exception, string>? exFormatter = null, Action<Exception, string>? exHandler = null,
            bool startAfterTaskCompleted = true, bool startAfterWindowLoaded = true, bool showProcessPercent = true,
            double fixedHeight = 100, bool isDeterminate = false, string? progressText = null,
            Action? success = null, bool cancelable = false)
        {
            return app.RunProgress(() => FindHostWindow(app, ownerHost),
                () => new ProgressOverlay(header, progressText, isDeterminate, showProcessPercent, fixedHeight, cancelable),
                (overlay, report) => work(report), verify, Formatter(exFormatter), exHandler,
                startAfterTaskCompleted, startAfterWindowLoaded, success);
        }

        /// <summary>
        /// The same as ShowProgressDialogTask, shown in the dialog host of the given window.
        /// </summary>
        /// <param name="showFailMessage">False when exHandler shows the failure itself.</param>
        public static Task ShowNotMainProgressDialogTask(this Application app, Func<Action<double>, Task> work,
            SimpleWindow owner, Func<Task<bool>>? verify = null, object? header = null,
            Func<Exception, string>? exFormatter = null, Action<Exception, string>? exHandler = null,
            bool startAfterTaskCompleted = true, bool startAfterWindowLoaded = true, bool showProcessPercent = true,
            double fixedHeight = 100, bool isDeterminate = false, string? progressText = null,
            Action? success = null, bool showFailMessage = true)
        {
            return app.RunProgress(() => owner,
                () => new ProgressOverlay(header, progressText, isDeterminate, showProcessPercent, fixedHeight, false),
                (overlay, report) => work(report), verify, Formatter(exFormatter), exHandler,
                startAfterTaskCompleted, startAfterWindowLoaded, success, showFailMessage);
        }

        /// <summary>
        /// Shows a custom progress view made by factory(isIndeterminate, maximum) in a dialog host
        /// and hands it to the work. The formatter gives the text and whether to log it.
        /// </summary>
        public static Task ShowCustomHostDialogTask<TDialog>(this Application app, Func<bool, double, TDialog> factory,
            Func<TDialog, Action<double>, Task> work, Func<Task<bool>>? verify = null, string? ownerHost = null,
            object? header = null, Func<Exception, (string message, bool log)>? exFormatter = null,
            Action<Exception, string>? exHandler = null, Action? success = null)
            where TDialog : IProgressDialog
        {
            TDialog dialog = default!;
            return app.RunProgress(() => FindHostWindow(app, ownerHost),
                () =>
                {
                    dialog = factory(true, 100);
                    return new ProgressOverlay(header, null, true, false, 0, false, dialog as UIElement);
                },
                (overlay, report) => work(dialog, v => dialog.SetProgress((int)v)), verify,
                exFormatter ?? Formatter(null), exHandler, true, true, success);
        }

        private static Func<Exception, (string, bool)> Formatter(Func<Exception, string>? exFormatter)
        {
            return ex => (exFormatter?.Invoke(ex) ?? ExceptionsHelperCore.GetFriendlyError(ex, out _), true);
        }

        private static SimpleWindow? FindHostWindow(Application app, string? ownerHost)
        {
            var id = ownerHost ?? GlobalHelper.MAIN_WINDOW;
            return app.Windows.OfType<SimpleWindow>().FirstOrDefault(w => w.DialogHostId == id)
                ?? app.MainWindow as SimpleWindow;
        }

        private static async Task RunProgress(this Application app, Func<SimpleWindow?> findWindow,
            Func<ProgressOverlay> createOverlay, Func<ProgressOverlay, Action<double>, Task> work,
            Func<Task<bool>>? verify, Func<Exception, (string message, bool log)> formatter,
            Action<Exception, string>? exHandler, bool startAfterTaskCompleted, bool startAfterWindowLoaded, Action? success,
            bool showFailMessage = true)
        {
            var window = app.Invoke(findWindow);
            if (startAfterWindowLoaded && window is not null && !app.Invoke(() => window.IsLoaded))
            {
                var loaded = new TaskCompletionSource();
                app.Invoke(() => window.Loaded += (_, _) => loaded.TrySetResult());
                if (!app.Invoke(() => window.IsLoaded))
                {
                    await loaded.Task;
                }
            }

            ProgressOverlay? overlay = null;
            void Open() => overlay ??= app.Invoke(() =>
            {
                var o = createOverlay();
                window?.DialogHost?.Children.Add(o);
                return o;
            });

            Exception? error = null;
            var completed = false;
            try
            {
                if (!startAfterTaskCompleted)
                {
                    Open();
                }
                if (verify is null || await verify())
                {
                    Open();
                    var running = Task.Run(() => work(overlay!, overlay!.Report));
                    if (await Task.WhenAny(running, overlay!.Canceled) == running)
                    {
                        await running;
                        completed = true;
                    }
                    else
                    {
                        _ = running.ContinueWith(t => exHandler?.Invoke(t.Exception!, t.Exception!.Message), TaskContinuationOptions.OnlyOnFaulted);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                if (overlay is not null)
                {
                    app.Invoke(() => window?.DialogHost?.Children.Remove(overlay));
                }
            }

            if (error is not null)
            {
                var (message, log) = formatter(error);
                if (log)
                {
                    exHandler?.Invoke(error, message);
                }
                if (showFailMessage)
                {
                    app.ShowWindowsMessageBox(window!, message, Resources.Language.Resources.MessageBox_Caption_Error,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else if (completed && success is not null)
            {
                app.Invoke(success);
            }
        }
    }
}
