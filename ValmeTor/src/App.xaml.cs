/*
 * Starts the WPF application: it loads the saved UI language, opens the launcher as the main
 * window and binds the window title to the launcher view model's Title. The shutdown mode is
 * OnExplicitShutdown while startup runs and becomes OnMainWindowClose once the window exists.
 * Unhandled dispatcher exceptions are written to a daily log file and marked handled.
 */
using CoreLib;
using CoreLib.Configurations;
using CoreLib.Wpf;

using ValmeTor.ViewModels;
using ValmeTor.Views;

using Microsoft.Extensions.Logging;

using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace ValmeTor;

public partial class App : Application
{
    /// <summary>
    /// Set only by the constructor that takes a logger; it stays null when the parameterless
    /// constructor is used.
    /// </summary>
    private ILogger? logger;

    public App()
    {
    }

    public App(ILogger<App> logger)
    {
        this.logger = logger;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // While startup runs, closing a window cannot end the application; this rule is replaced
        // once the launcher window is open.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        DispatcherUnhandledException += App_DispatcherUnhandledException;

        LoadDefaultLang();
        OnStartupCore(e);

        ShutdownMode = ShutdownMode.OnMainWindowClose;
        base.OnStartup(e);
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            // Writes one file per local day in the current working directory, one timestamped line
            // per exception.
            File.AppendAllLines($"error_{DateTime.Now:yyyy-MM-dd}.log",
                new[] { $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {e.Exception}" });
        }
        catch
        {
        }
        finally
        {
            // Because the exception is marked handled, the dispatcher keeps running. If no main
            // window was created yet, the app waits five seconds and then exits with code 10003.
            e.Handled = true;
            if (MainWindow == null)
            {
                Thread.Sleep(5000);
                Shutdown(10003);
            }
        }
    }

    private void LoadDefaultLang()
    {
        // Blocks on the async config read. A missing config or a null Lang falls back to
        // "zh-Hans".
        var lang = GlobalHelper.Default.ExtraObject.ContainerHost.Resolve<ConfigHelper>()
            .GetJsonFileConfigAsync<LangConfig>("lang").GetAwaiter().GetResult()?.Lang ?? "zh-Hans";

        // Both language maps are registered before SetLanguage, so either saved value resolves.
        this.InitLanguageMap("zh-Hans", "Resources/Language/zh-Hans.xaml");
        this.InitLanguageMap("en", "Resources/Language/en.xaml");
        // _GlobalObject, once created, keeps the program's resx culture on each language change;
        // it is created here so the saved language reaches the strings used in code too.
        _ = _GlobalHelper.Default;
        this.SetLanguage(lang);
    }

    private void OnStartupCore(StartupEventArgs e)
    {
        this.OpenNewMainWindow<Launcher, LauncherViewModel>(null);
        // The window's DataContext is the launcher's view model, which keeps the title.
        MainWindow.SetBinding(Window.TitleProperty, nameof(LauncherViewModel.Title));
    }
}
