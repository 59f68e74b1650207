/*
 * Holds payloads for raw-data changes (a key set or an all-keys flag, plus a delete marker), fixed
 * Guids that tag event sources, and a product Id.
 */
namespace ValmeTor.Events;

internal class RawDataChangedEventArgs {
    /// <summary>
    /// Keys is stored as the given reference, with no copy or null check; OnDelete defaults to
    /// false.
    /// </summary>
    public RawDataChangedEventArgs(bool all, ICollection<string> keys,bool onDelete=false) {
        All = all;
        Keys = keys;
        OnDelete = onDelete;
    }

    public bool All { get; }
    public ICollection<string> Keys { get; }
    public bool OnDelete { get; }
}

/// <summary>
/// Poll_ID is Guid.Empty and RT_ID differs from it only in the last digit.
/// </summary>
internal class RawDataEventIds {
    public RawDataEventIds() {
    }
    /// <summary>
    /// 轮询的<see cref="RawDataEventIds"/>
    /// </summary>
    internal static readonly Guid Poll_ID = Guid.Empty;

    /// <summary>
    /// 强制刷新的<see cref="RawDataEventIds"/>
    /// </summary>
    internal static readonly Guid RT_ID = Guid.Parse("{00000000-0000-0000-0000-000000000001}");
}

internal class ProductChangedEventArgs {
    public ProductChangedEventArgs(Guid productId) {
        ProductId = productId;
    }

    public Guid ProductId { get; init; }
}
