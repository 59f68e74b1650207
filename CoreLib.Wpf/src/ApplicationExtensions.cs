using Autofac;
using Autofac.Core;
using CoreLib.Wpf.Controls;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Threading;

namespace CoreLib.Wpf
{
    /// <summary>
    /// UI services on the application: language dictionaries, resource lookup, dispatcher calls,
    /// windows and views built through CoreLib's container, message boxes and progress dialogs.
    /// </summary>
    public static partial class ApplicationExtensions
    {
        private static readonly ConcurrentDictionary<string, string> languageMap = new();
        private static ResourceDictionary? languageDictionary;

        #region Language
        /// <summary>
        /// Records which resource dictionary (a XAML path) belongs to a culture name.
        /// </summary>
        public static void InitLanguageMap(this Application app, string lang, string resourceDictionaryPath)
        {
            languageMap[lang] = resourceDictionaryPath;
        }

        /// <summary>
        /// Swaps the merged language dictionary, then raises CoreLib's language change, which sets
        /// the resource cultures and tells the LanguageChanged handlers.
        /// </summary>
        public static void SetLanguage(this Application app, string lang)
        {
            if (!languageMap.TryGetValue(lang, out var path))
            {
                throw new ArgumentException($"No resource dictionary is registered for language '{lang}'.", nameof(lang));
            }

            app.Invoke(() =>
            {
                var dict = new ResourceDictionary { Source = new Uri(path, UriKind.RelativeOrAbsolute) };
                var merged = app.Resources.MergedDictionaries;
                if (languageDictionary is not null)
                {
                    merged.Remove(languageDictionary);
                }
                merged.Add(dict);
                languageDictionary = dict;
            });
            GlobalHelper.Default.ExtraObject.SetLanguage(lang);
        }

        /// <summary>
        /// The language last set, "zh-Hans" until one is set. Safe on any thread.
        /// </summary>
        public static string GetCurrentLang(this Application app) => LangState.Current;
        #endregion

        #region Resources
        /// <summary>
        /// Looks the key up in the application resources on the UI thread; null when the key is
        /// missing or of another type.
        /// </summary>
        public static T? FindResourceSafe<T>(this Application app, string key) where T : class
        {
            return app.Invoke(() => app.TryFindResource(key) as T);
        }

        /// <summary>
        /// String resource lookup that falls back to the key itself.
        /// </summary>
        public static string FindResourceStringSafe(this Application app, string key)
        {
            return app.FindResourceSafe<string>(key) ?? key;
        }
        #endregion

        #region Dispatcher
        /// <summary>
        /// Runs the action on the object's UI thread and waits for it. Returns true when it ran
        /// directly because the caller was already on that thread.
        /// </summary>
        public static bool Invoke(this DispatcherObject o, Action action, DispatcherPriority priority = DispatcherPriority.Send)
        {
            if (o.Dispatcher.CheckAccess())
            {
                action();
                return true;
            }
            o.Dispatcher.Invoke(action, priority);
            return false;
        }

        /// <summary>
        /// Runs the function on the object's UI thread, waits and returns its result.
        /// </summary>
        public static T Invoke<T>(this DispatcherObject o, Func<T> func, DispatcherPriority priority = DispatcherPriority.Send)
        {
            return o.Dispatcher.CheckAccess() ? func() : o.Dispatcher.Invoke(func, priority);
        }
        #endregion

        #region Windows and views
        private static IOCContainerHostAccessor Container => new(GlobalHelper.Default.ExtraObject.ContainerHost);

        /// <summary>
        /// Opens the main window with the resolved view as content; the view model gets the window
        /// as its SimpleWindow/Window parameter. Does not block.
        /// </summary>
        public static TViewModel OpenNewMainWindow<TView, TViewModel>(this Application app, IEnumerable<Parameter>? parameters)
            where TView : FrameworkElement
        {
            return app.Invoke(() =>
            {
                var window = Container.NewWindow(GlobalHelper.MAIN_WINDOW);
                var vm = Container.CreateInWindow<TView, TViewModel>(window, parameters);
                app.MainWindow = window;
                window.Show();
                return vm;
            });
        }

        /// <summary>
        /// Opens the resolved view in a new modal window owned by owner (the main window when
        /// null) and returns its view model; dialogResult is the window's DialogResult.
        /// </summary>
        public static TViewModel OpenNewWindowDialog<TView, TViewModel>(this Application app, out bool? dialogResult,
            Window? owner = null, IEnumerable<Parameter>? parameters = null)
            where TView : FrameworkElement
        {
            var (vm, result) = app.Invoke(() =>
            {
                var window = Container.NewWindow(null);
                window.SizeToContent = SizeToContent.WidthAndHeight;
                window.Owner = owner ?? (app.MainWindow != window ? app.MainWindow : null);
                window.WindowStartupLocation = window.Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
                var vm = Container.CreateInWindow<TView, TViewModel>(window, parameters);
                var result = window.ShowDialog();
                return (vm, result);
            });
            dialogResult = result;
            return vm;
        }

        /// <summary>
        /// Resolves the view, then the view model with the caller's parameters plus the view as
        /// its FrameworkElement parameter, and sets the view's DataContext.
        /// </summary>
        public static (TView view, TViewModel viewModel) CreateControlAndVM<TView, TViewModel>(this Application app, IEnumerable<Parameter>? options = null)
            where TView : FrameworkElement
        {
            return app.Invoke(() =>
            {
                var view = Container.Host.Resolve<TView>();
                var vm = Container.Host.Resolve<TViewModel>(
                    (options ?? Enumerable.Empty<Parameter>()).Append(new TypedParameter(typeof(FrameworkElement), view)).ToArray());
                view.DataContext = vm;
                return (view, vm);
            });
        }

        /// <summary>
        /// Small wrapper that builds windows and views through the CoreLib container.
        /// </summary>
        private readonly record struct IOCContainerHostAccessor(CoreLib.Abstractions.IOCContainerHost Host)
        {
            public SimpleWindow NewWindow(string? dialogHostId)
            {
                var window = Host.Resolve<SimpleWindow>();
                if (dialogHostId is not null)
                {
                    window.DialogHostId = dialogHostId;
                }
                return window;
            }

            public TViewModel CreateInWindow<TView, TViewModel>(SimpleWindow window, IEnumerable<Parameter>? parameters)
                where TView : FrameworkElement
            {
                var view = Host.Resolve<TView>();
                var vm = Host.Resolve<TViewModel>((parameters ?? Enumerable.Empty<Parameter>())
                    .Append(new TypedParameter(typeof(SimpleWindow), window))
                    .Append(new TypedParameter(typeof(Window), window))
                    .Append(new TypedParameter(typeof(FrameworkElement), view))
                    .ToArray());
                view.DataContext = vm;
                window.DataContext = vm;
                window.Content = view;
                return vm;
            }
        }
        #endregion

        #region Message boxes
        /// <summary>
        /// Shows a standard Win32 message box on the UI thread, owned by owner.
        /// </summary>
        public static MessageBoxResult ShowWindowsMessageBox(this Application app, Window owner, string message, string caption = "",
            MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None, MessageBoxOptions options = MessageBoxOptions.None)
        {
            return app.Invoke(() => owner is null
                ? MessageBox.Show(message, caption, button, icon, defaultResult, options)
                : MessageBox.Show(owner, message, caption, button, icon, defaultResult, options));
        }

        /// <summary>
        /// Asks an OK/Cancel question; OK means confirmed.
        /// </summary>
        public static MessageBoxResult ShowWindowsConfirm(this Application app, Window owner, string message)
        {
            return app.ShowWindowsMessageBox(owner, message, Resources.Language.Resources.MessageBox_Caption_Confirm,
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
        }
        #endregion
    }
}
