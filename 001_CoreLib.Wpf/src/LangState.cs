using System.Globalization;

namespace CoreLib.Wpf
{
    /// <summary>
    /// The language last set through CoreLib's GlobalHelper. It follows LanguageChanged, so code
    /// without WPF (view models, tests) can read it on any thread.
    /// </summary>
    internal static class LangState
    {
        private static volatile string current = Settings.DEFAULT_LANG;

        static LangState()
        {
            GlobalHelper.Default.ExtraObject.LanguageChanged += static (_, lang) =>
            {
                Resources.Language.Resources.Culture = new CultureInfo(lang);
                current = lang;
            };
        }

        public static string Current => current;
    }
}
