using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Reclaim.Ipc;

namespace Reclaim.App;

/// <summary>What a row or tile is drawn as; <see cref="Classify"/> decides it.</summary>
public enum Tint { Locked, Review, Regenerable, Keep, Stale, File, Gold, Rust }

/// <summary>Which size rows are measured in: what the files hold, or what they take on disk.</summary>
public enum Measure { Logical, Physical }

/// <summary>One row of the tree: a folder or file as the index listed it.</summary>
public sealed class FolderNode
{
    /// <summary>The measure every row shows.</summary>
    public static Measure Measure { get; set; } = Measure.Physical;

    /// <summary>An entry's size in the current measure.</summary>
    public static long MeasureOf(EntryDto entry) => Measure == Measure.Logical ? entry.Logical : entry.Allocated;

    readonly EntryDto? _entry;
    readonly long _parentTotal;

    /// <param name="name">The entry's own name, or a whole path for a row found by a search.</param>
    /// <param name="parentTotal">What the row's share is taken of.</param>
    public FolderNode(char drive, int nodeId, string name, EntryDto? entry, long parentTotal)
    {
        Drive = drive;
        NodeId = nodeId;
        Name = name;
        _entry = entry;
        _parentTotal = parentTotal;
    }

    public char Drive { get; }
    public int NodeId { get; }
    public string Name { get; }

    /// <summary>The last part of the name, which is the whole name unless the row stands for a path.</summary>
    public string Leaf
    {
        get
        {
            var t = Name.TrimEnd('\\');
            var cut = t.LastIndexOf('\\');
            return cut < 0 || cut >= t.Length - 1 ? t : t[(cut + 1)..];
        }
    }

    public bool IsGroup { get; private set; }
    public bool IsDirectory => (_entry?.Flags ?? 0).HasFlag(EntryFlags.IsDirectory);
    public bool IsDenied => (_entry?.Flags ?? 0).HasFlag(EntryFlags.AccessDenied);

    /// <summary>Whether the index had not seen all of it yet.</summary>
    public bool IsPartial => (_entry?.Flags ?? 0).HasFlag(EntryFlags.RollupPartial);

    public long Allocated => _entry?.Allocated ?? 0;
    public long Reclaimable => _entry?.Reclaimable ?? 0;

    /// <summary>The newest write inside, in local time; null when the index has none.</summary>
    public DateTime? Newest => _entry is { NewestWriteFileTime: > 0 } e ? DateTime.FromFileTime(e.NewestWriteFileTime) : null;

    public long Measured => _entry is { } e ? MeasureOf(e) : 0;
    public string SizeText => Format.Bytes(Measured);

    public Brush ChipBrush => Palette.Brush(Classify.BrushKey(Classify.Of(this, [])), Colors.Gray);
}
