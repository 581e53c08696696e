using Reclaim.Ipc;

namespace Reclaim.App;

/// <summary>
/// Maps a folder row to the tint it is drawn with.
/// </summary>
public static class Classify
{
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(365);

    /// <summary>
    /// Order matters: a denied row is Locked even if its name would match a later rule, and pooled
    /// rows stop before any name or age check.
    /// </summary>
    public static Tint Of(FolderNode row, IReadOnlyList<FolderNode> siblings)
    {
        if (row.IsDenied)
            return Tint.Locked;
        if (row.IsGroup)            // pooled rows are never verdicts
            return Tint.Review;
        if (AlwaysReview.Contains(row.Leaf))
            return Tint.Review;

        if (row.IsDirectory)
        {
            // A name that alone says the folder can be rebuilt.
            if (Regenerable.Unambiguous.Contains(row.Leaf))
                return Tint.Regenerable;

            // `.git` only counts as regenerable when all of it is reclaimable.
            if (row.Leaf.Equals(".git", StringComparison.OrdinalIgnoreCase))
                return row.Reclaimable > 0 && row.Reclaimable >= row.Allocated
                    ? Tint.Regenerable
                    : Tint.Keep;

            // Some names only mean "rebuildable" when a matching file sits beside them. A null
            // sibling list is treated as having no such file.
            if (Regenerable.NeedsWitness(row.Leaf, out string[] witnesses)
                && siblings is not null && HasWitness(siblings, witnesses))
                return Tint.Regenerable;
        }

        // Age is checked only after every name rule, so a regenerable folder is never shown as
        // Stale.
        if (IsStale(row))
            return Tint.Stale;
        return row.IsDirectory ? Tint.Keep : Tint.File;
    }

    /// The theme brush key for a tint, shared by tiles and rows.
    public static string BrushKey(Tint tint) => tint switch
    {
        Tint.Regenerable => "RcHot",
        Tint.Locked => "RcInk3",
        Tint.Stale => "RcStale",
        Tint.Review => "RcReview",
        Tint.File => "RcKeep2",
        _ => "RcKeep"
    };

    static readonly HashSet<string> AlwaysReview = new(StringComparer.OrdinalIgnoreCase) { "$Recycle.Bin" };

    /// <summary>
    /// A partially scanned row may not have seen its newest file, so it is never called stale.
    /// </summary>
    static bool IsStale(FolderNode row) =>
        !row.IsPartial && row.Newest is { } newest && DateTime.Now - newest > StaleAfter;

    /// <summary>
    /// Only file siblings count as witnesses; a folder with the witness name does not.
    /// </summary>
    static bool HasWitness(IReadOnlyList<FolderNode> siblings, string[] witnesses)
    {
        foreach (var sibling in siblings)
            if (!sibling.IsDirectory && Regenerable.IsWitness(sibling.Leaf, witnesses))
                return true;
        return false;
    }
}
