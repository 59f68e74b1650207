using CoreLib.Abstractions;
using CoreLib.Events;
using CoreLib.Wpf.Mvvm;

namespace CoreLib.Wpf.Tests;

public class BaseViewModelTests
{
    private sealed class Page : BaseViewModel
    {
        public int LanguageChanges;

        /// <summary>
        /// Counts only the changes that get through to OnChangeLang.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e) => LanguageChanges++;
    }

    [Fact]
    public void A_disposed_view_model_ignores_a_language_change()
    {
        var page = new Page();
        ((IChangeLang)page).ChangeLang(new SettingChangedEventArgs());
        // The change before Dispose counts. The one after it must not reach OnChangeLang.
        page.Dispose();

        ((IChangeLang)page).ChangeLang(new SettingChangedEventArgs());

        Assert.Equal(1, page.LanguageChanges);
    }
}
