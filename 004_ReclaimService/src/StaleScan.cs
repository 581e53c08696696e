using Reclaim.Indexer;
using Reclaim.Indexer.Ntfs;

namespace Reclaim.Service;

/// <summary>
/// Places nothing has been written to since a cutoff: a file last written before it, or a folder
/// whose newest write anywhere beneath is before it. A pass over the index, no disk read.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class StaleScan
{
    /// <summary>
    /// The top of every stale chain: a stale node under a stale folder is already counted in it.
    /// <paramref name="counted"/> is every live node the pass considered and
    /// <paramref name="bytes"/> the bytes allocated under the nodes it reports.
    /// </summary>
    public static List<int> Run(NodeStore store, long cutoffFileTime, out long counted, out long bytes)
    {
        bool Stale(int node)
        {
            var written = store.IsDirectory(node) ? store.NewestWriteFileTime(node) : store.LastWriteFileTime(node);
            // A node with no time at all is unknown, not old.
            return written > 0 && written < cutoffFileTime;
        }

        var found = new List<int>(64);
        counted = 0;
        bytes = 0;
        for (var node = 0; node < store.Capacity; node++)
        {
            if (!store.Exists(node) || !store.InUse(node)) continue;
            // The file system's own files keep the format's times, and a reparse point is not a place.
            if (node < MftReader.FirstUserRecord || store.IsReparsePoint(node)) continue;
            counted++;
            if (!Stale(node)) continue;

            var parent = store.Parent(node);
            if (parent == node || (uint)parent >= (uint)store.Capacity || !store.InUse(parent)) continue;
            // The root is never reported itself, so its children are the tops of their chains.
            if (store.Parent(parent) != parent && Stale(parent)) continue;

            found.Add(node);
            bytes += store.RollupOf(node).Allocated;
        }
        return found;
    }
}
