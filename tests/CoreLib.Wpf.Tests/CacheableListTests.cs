using CoreLib.Wpf.ComponentModel;

namespace CoreLib.Wpf.Tests;

public class CacheableListTests
{
    /// <summary>
    /// The comparer keys on Id alone, so a tuple with the same Id and another Name matches.
    /// </summary>
    private static CacheableList<(int Id, string Name)> Create() =>
        new([(1, "a1"), (2, "b2"), (3, "a3")], new SimpleKeyIEqualityComparer<(int Id, string Name), int>(i => i.Id));

    [Fact]
    public void RePresent_shows_only_matching_items_in_cache_order()
    {
        var list = Create();

        // Matching items keep the cache's order.
        list.RePresent(i => i.Name.StartsWith('a'));

        Assert.Equal([1, 3], list.Select(i => i.Id));
    }

    [Fact]
    public void RePresent_filters_the_full_cache_not_the_current_view()
    {
        var list = Create();
        list.RePresent(i => i.Id == 1);

        // The filter runs over the whole cache, so the items hidden by the earlier filter come
        // back.
        list.RePresent(i => true);

        Assert.Equal([1, 2, 3], list.Select(i => i.Id));
    }

    [Fact]
    public void RePresent_raises_one_reset()
    {
        var list = Create();
        var actions = new List<System.Collections.Specialized.NotifyCollectionChangedAction>();
        list.CollectionChanged += (_, e) => actions.Add(e.Action);

        // A single Reset, not one event per removed item.
        list.RePresent(i => i.Id > 1);

        Assert.Equal([System.Collections.Specialized.NotifyCollectionChangedAction.Reset], actions);
    }

    [Fact]
    public void IndexOf_matches_by_key()
    {
        var list = Create();

        Assert.Equal(1, list.IndexOf((2, "other name")));
    }
}
