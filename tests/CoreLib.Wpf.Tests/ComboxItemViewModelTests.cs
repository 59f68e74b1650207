using CoreLib.Wpf.Mvvm.Models;

namespace CoreLib.Wpf.Tests;

public class ComboxItemViewModelTests
{
    [Fact]
    public void Caption_follows_the_language_set_through_GlobalHelper()
    {
        var item = new ComboxItemViewModel<int>(1, "电池", "Battery");

        // Caption reads the global language at each access, so one item gives both texts.
        GlobalHelper.Default.ExtraObject.SetLanguage("en");
        var en = item.Caption;
        GlobalHelper.Default.ExtraObject.SetLanguage("zh-Hans");
        var zh = item.Caption;

        Assert.Equal(("Battery", "电池"), (en, zh));
    }

    [Fact]
    public void Single_caption_is_used_for_both_languages()
    {
        // A single caption fills both the Chinese and the English caption.
        var item = new ComboxItemViewModel<Guid?>(null, "--");

        Assert.Equal(("--", "--"), (item.CaptionZHCN, item.CaptionEn));
    }
}
