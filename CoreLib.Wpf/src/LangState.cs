using System.Globalization;
using System.Runtime.CompilerServices;

namespace CoreLib.Wpf
{
    /// <summary>
    /// The language last set through CoreLib's GlobalHelper. It follows LanguageChanged from the
    /// moment the assembly is used, so code without WPF (view models, tests) can read it on any
    /// thread.
    /// </summary>
    internal static class LangState
    {
        private static volatile string current = Settings.DEFAULT_LANG;

        /// <summary>
        /// Runs when the assembly is first used, so no language change is missed.
        /// </summary>
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Subscribe()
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
