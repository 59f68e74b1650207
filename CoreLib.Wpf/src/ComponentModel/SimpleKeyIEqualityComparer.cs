namespace CoreLib.Wpf.ComponentModel
{
    /// <summary>
    /// Compares items by the key keySelector takes from them.
    /// </summary>
    public class SimpleKeyIEqualityComparer<T, TKey> : IEqualityComparer<T>
    {
        private readonly Func<T, TKey> keySelector;

        public SimpleKeyIEqualityComparer(Func<T, TKey> keySelector)
        {
            this.keySelector = keySelector ?? throw new ArgumentNullException(nameof(keySelector));
        }

        public bool Equals(T? x, T? y) => EqualityComparer<TKey>.Default.Equals(keySelector(x!), keySelector(y!));

        public int GetHashCode(T obj) => keySelector(obj)?.GetHashCode() ?? 0;
    }
}
