/*
 * Immutable result records: child listings with a total, subtree entries tied to an int parent,
 * physical-size totals, per-owner usage with places, resolved nodes and search hits.
 */
using System.Collections.Generic;

namespace Reclaim.Ipc;

public sealed record ChildrenResult(int Total, IReadOnlyList<EntryDto> Entries);

public sealed record SubtreeNode(int Parent, EntryDto Entry);

public sealed record PhysicalResult(long Allocated, long Physical, int Files, int Unreadable, int ElapsedMs, bool Capped)
{
    /// <summary>
    /// Allocated minus Physical, floored at zero: 500 and 300 give 200, while 300 and 500 give 0
    /// rather than -200.
    /// </summary>
    public long Shared => System.Math.Max(0, Allocated - Physical);
}

public sealed record OwnerPlace(string Path, EntryDto Entry);

public sealed record OwnerDto(string Sid, string Name, bool Orphaned, long Allocated, long Logical, long Files, long Directories,
                              IReadOnlyList<OwnerPlace> Places);

public sealed record ResolvedNode(int NodeId, bool IsDirectory, string Path, long Allocated, long Logical, int Files);

public sealed record SearchHit(EntryDto Entry, string Path);
