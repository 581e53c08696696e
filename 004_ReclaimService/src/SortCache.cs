using Reclaim.Indexer;
using Reclaim.Ipc;

namespace Reclaim.Service;

/// <summary>
/// Sorted child lists, kept so that paging through a large folder sorts it once. One instance is
/// shared by every connection. An order is keyed on the store and its link generation as well as
/// the folder, sort and direction, so a changed tree never serves an old order; the host drops a
/// drive's orders when its index is rebuilt or released.
/// </summary>
public sealed class SortCache
{
    /// <summary>The table is cleared once it holds this many orders, so it cannot grow without bound.</summary>
    private const int MaxEntries = 256;

    private readonly Dictionary<Key, int[]> _orders = new();
    private readonly object _gate = new();

    /// <summary>The order for the key, from <paramref name="build"/> only when none is kept.</summary>
    public int[] Ordered(char drive, NodeStore store, int node, SortBy sort, bool descending, Func<int[]> build)
    {
        var key = new Key(drive, store, store.Generation, node, sort, descending);
        lock (_gate)
        {
            if (_orders.TryGetValue(key, out var kept)) return kept;
        }

        var ordered = build();
        lock (_gate)
        {
            if (_orders.Count >= MaxEntries) _orders.Clear();
            _orders[key] = ordered;
        }
        return ordered;
    }

    /// <summary>Drops every order kept for <paramref name="drive"/>.</summary>
    public void Forget(char drive)
    {
        lock (_gate)
        {
            foreach (var key in _orders.Keys.Where(k => k.Drive == drive).ToList())
                _orders.Remove(key);
        }
    }

    private readonly record struct Key(char Drive, NodeStore Store, int Generation, int Node, SortBy Sort, bool Descending);
}
