using Reclaim.Indexer;
using Reclaim.Indexer.Native;

namespace Reclaim.Service;

/// <summary>
/// Derives the reclaimable categories over a volume's index and publishes them.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Classification
{
    /// <summary>What a pass decided, reported back for the index log and tests.</summary>
    public readonly record struct Result(int Folders, long Allocated, long Logical, int Milliseconds);

    /// <summary>
    /// Classifies what is under <paramref name="root"/> and publishes it as one
    /// batch.
    ///
    /// Every hit is published between `BeginClassification` and
    /// `EndClassification`; a hit whose rollup allocates nothing is skipped.
    /// </summary>
    public static Result Run(NodeStore store, string root)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The count that FindingsScan reports separately is ignored; Folders is taken from
        // hits.Count instead.
        var hits = FindingsScan.Run(store, root, out _);

        // Begin and End are not in a try/finally, so an exception from RollupOf or AddReclaimable
        // leaves the batch open.
        store.BeginClassification();
        long allocated = 0, logical = 0;
        foreach (var hit in hits)
        {
            var total = store.RollupOf(hit.Node);
            // A hit that allocates nothing is skipped but still counted in Folders.
            if (total.Allocated <= 0) continue;
            store.AddReclaimable(hit.Node, total.Allocated);
            allocated += total.Allocated;
            logical += total.Logical;
        }
        store.EndClassification();

        watch.Stop();
        return new Result(hits.Count, allocated, logical, (int)watch.ElapsedMilliseconds);
    }
}
