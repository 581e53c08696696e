using Reclaim.Indexer;

namespace Reclaim.Service;

/// <summary>
/// Hollow folders: those carrying nothing but more hollow folders — no file at
/// any depth. A pass over the tree, straight from the index, no disk read.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class EmptyScan
{
    /// <summary>
    /// Every hollow-topped subtree's root. A child is emptier than its parent
    /// and the answer shows a root, so only each chain's TOP is reported — a
    /// folder under an already-reported parent is already paid for.
    ///
    /// <paramref name="scanned"/> is every real directory the pass had to classify
    /// and <paramref name="allocated"/> the bytes allocated under the folders it
    /// reports, so a volume with nothing empty can say why it found nothing.
    /// </summary>
    public static List<int> Run(NodeStore store, out long scanned, out long allocated)
    {
        // Each slice writes only its own list and totals, so the loop needs no
        // locks; the totals are added once per slice.
        int degree = Math.Clamp(Environment.ProcessorCount, 1, 8);
        // The + 1 makes degree × span cover Capacity. With Capacity 10 and degree 4, span is 3 and
        // the slices are 0–2, 3–5, 6–8 and 9. Slices past the end get an empty range.
        int span = store.Capacity / degree + 1;
        var perSlice = new List<int>[degree];
        long seen = 0, bytes = 0;
        Parallel.For(0, degree, slice =>
        {
            var found = perSlice[slice] = new List<int>(32);
            int from = slice * span;
            int last = Math.Min(from + span, store.Capacity);
            long sliceSeen = 0, sliceBytes = 0;
            for (int node = from; node < last; node++)
            {
                if (!store.Exists(node) || !store.InUse(node) || !store.IsDirectory(node))
                    continue;
                if (store.IsReparsePoint(node)) continue;
                sliceSeen++;

                // A folder with any file beneath it is not hollow.
                if (store.RollupOf(node).Files != 0) continue;

                // Report only the top of each hollow chain: skip a folder whose
                // parent is unknown, or is itself a hollow real directory.
                int parent = store.Parent(node);
                // A folder that is its own parent, or whose parent is -1 or out of range, is never
                // reported. The uint cast rejects negative values and values past the end in one
                // compare.
                if (parent == node || parent == -1 || (uint)parent >= (uint)store.Capacity) continue;
                if (!store.InUse(parent)) continue;
                // A parent that is a file, a reparse point or holds files makes this node the top
                // of its chain.
                if (store.IsDirectory(parent) && !store.IsReparsePoint(parent)
                    && store.RollupOf(parent).Files == 0) continue;

                found.Add(node);
                // Only tops are summed, and their rollups already include the hollow folders
                // beneath them, so nothing is counted twice.
                sliceBytes += store.RollupOf(node).Allocated;
            }
            Interlocked.Add(ref seen, sliceSeen);
            Interlocked.Add(ref bytes, sliceBytes);
        });

        scanned = seen;
        allocated = bytes;

        var all = new List<int>(64);
        // Slices are appended in order, so the result is in ascending node order.
        foreach (var slice in perSlice) all.AddRange(slice);
        return all;
    }
}
