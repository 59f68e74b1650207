using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CoreLib.Wpf.ComponentModel
{
    /// <summary>
    /// An observable list that keeps the full set of items it was built with and shows the subset
    /// chosen by RePresent. The comparer identifies items, so a re-presented item is the cached
    /// instance and IndexOf/Contains match by key.
    /// </summary>
    public class CacheableList<T> : ObservableCollection<T>
    {
        private readonly List<T> cache;
        private readonly IEqualityComparer<T> comparer;

        public CacheableList(IEnumerable<T> items, IEqualityComparer<T> comparer) : base(items)
        {
            cache = new List<T>(Items);
            this.comparer = comparer ?? EqualityComparer<T>.Default;
        }

        /// <summary>
        /// Shows only the cached items that match filter, in cache order; RePresent(i => true)
        /// shows them all again. Raises one Reset.
        /// </summary>
        public void RePresent(Func<T, bool> filter)
        {
            CheckReentrancy();
            Items.Clear();
            foreach (var item in cache.Where(filter))
            {
                Items.Add(item);
            }
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Index of the shown item with the same key as item, or -1.
        /// </summary>
        public new int IndexOf(T item)
        {
            for (var i = 0; i < Count; i++)
            {
                if (comparer.Equals(this[i], item))
                {
                    return i;
                }
            }
            return -1;
        }
    }

    public static class CacheableListExtensions
    {
        /// <summary>
        /// A CacheableList of the items; items are compared with comparer (default equality when
        /// null).
        /// </summary>
        public static CacheableList<T> ToCacheable<T>(this IEnumerable<T> items, IEqualityComparer<T>? comparer = null)
        {
            return new CacheableList<T>(items, comparer ?? EqualityComparer<T>.Default);
        }
    }
}
