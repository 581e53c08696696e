using Reclaim.Ipc;

namespace Reclaim.App;

/// <summary>One group of regenerable folders in the findings panel; clicking it puts
/// <see cref="Name"/> in the filter.</summary>
public sealed record Finding(string Name, string Title, string Detail, string Amount)
{
    public static Finding From(FindingDto group, Measure measure) => new(
        group.Name,
        group.Name,
        group.Count == 1 ? group.LargestPath : $"{group.Count:N0} folders  ·  largest {group.LargestPath}",
        Format.Bytes(measure == Measure.Logical ? group.Logical : group.Allocated));
}

/// <summary>One copy of a duplicated file.</summary>
public sealed record DuplicateCopy(string Path);

/// <summary>A set of identical files as the duplicates dialog shows it: the first copy is the one
/// kept, the others are what could go. <see cref="Key"/> is the set's place in the scan's answer.</summary>
public sealed record DuplicateSet(int Key, string Title, string Amount, IReadOnlyList<DuplicateCopy> Copies)
{
    public DuplicateCopy Keep => Copies[0];
    public IEnumerable<DuplicateCopy> Extra => Copies.Skip(1);

    public static DuplicateSet From(DuplicateGroupDto group, int key) => new(
        key,
        $"{group.Members.Count:N0} copies of {System.IO.Path.GetFileName(group.Members[0].Path)}  ·  {Format.Bytes(group.Size)} each",
        Format.Bytes(group.Wasted),
        group.Members.Select(m => new DuplicateCopy(m.Path)).ToList());
}
