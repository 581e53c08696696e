using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Reclaim.Ipc;

namespace Reclaim.App;

/// <summary>What a row or tile is drawn as; <see cref="Classify"/> decides it.</summary>
public enum Tint { Locked, Review, Regenerable, Keep, Stale, File, Gold, Rust }

/// <summary>Which size rows are measured in: what the files hold, or what they take on disk.</summary>
public enum Measure { Logical, Physical }

/// <summary>Where a row stands in a batch that goes to disk.</summary>
public enum Work { None, Waiting, Working }

/// <summary>The entry flags a listing is read by.</summary>
public static class NodeFlags
{
    /// <summary>A link to somewhere else, which the index does not count under its parent.</summary>
    public const EntryFlags Excluded = EntryFlags.IsReparsePoint;
    public const EntryFlags Directory = EntryFlags.IsDirectory;
}

/// <summary>One row of the tree: a folder or file as the index listed it, a group of rows, or a
/// row whose size is stated rather than indexed. Its x:Bind properties are what the row template
/// shows; a change is told through <see cref="PropertyChanged"/>.</summary>
public sealed class FolderNode : INotifyPropertyChanged
{
    /// <summary>The measure every row shows.</summary>
    public static Measure Measure { get; set; } = Measure.Physical;

    /// <summary>An entry's size in the current measure.</summary>
    public static long MeasureOf(EntryDto entry) => Measure == Measure.Logical ? entry.Logical : entry.Allocated;

    /// <summary>The snapshot growth is measured from, and where a range was picked, the one it ends at.</summary>
    public static Snapshot? Baseline { get; set; }
    public static Snapshot? Until { get; set; }

    /// <summary>The basic view: the share drawn behind the name, the columns left out.</summary>
    public static bool Plain { get; set; }

    EntryDto? _entry;
    long _parentTotal;
    long _stated;
    long _groupFiles;
    bool _isStated;
    bool _expanded, _selected, _loading, _unrealized;
    Tint? _pin;
    Work _work;
    string _badge = "";
    string? _tip;
    double _nameCell;
    IReadOnlyList<FolderNode> _siblings = [];

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <param name="name">The entry's own name, or a whole path for a row found by a search.</param>
    /// <param name="parentTotal">What the row's share is taken of.</param>
    public FolderNode(char drive, int nodeId, string name, EntryDto? entry, long parentTotal)
    {
        Drive = drive;
        NodeId = nodeId;
        Name = name;
        _entry = entry;
        _parentTotal = parentTotal;
        // A folder's rows are asked for when it is first opened.
        _unrealized = CanOpen;
    }

    /// <summary>A row standing for several others, its members under it; its size is theirs
    /// unless given.</summary>
    public static FolderNode Group(char drive, string name, List<FolderNode> members, long total, long bytes = -1, long files = -1)
    {
        var group = new FolderNode(drive, -1, name, null, total) { IsGroup = true };
        group.Fill(members, total, bytes, files);
        return group;
    }

    /// <summary>A row whose size is known without the index: space the index does not see, a game
    /// Steam measured, a folder on another PC.</summary>
    public static FolderNode Stated(char drive, string name, long total, long bytes, string? tip = null)
        => new(drive, -1, name, null, total) { _isStated = true, _stated = bytes, _tip = tip };

    /// <summary>Gives each row its siblings, which <see cref="Classify"/> reads for a witness file.</summary>
    public static void LinkSiblings(IList<FolderNode> rows)
    {
        var all = rows.ToList();
        foreach (var row in all) row._siblings = all;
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

    public FolderNode? Parent { get; set; }
    public ObservableCollection<FolderNode> Children { get; } = new();

    public bool IsGroup { get; private set; }
    public bool IsStated => _isStated;
    public bool IsPlaceholder { get; init; }
    public bool IsDirectory => (_entry?.Flags ?? 0).HasFlag(EntryFlags.IsDirectory);
    public bool IsDenied => (_entry?.Flags ?? 0).HasFlag(EntryFlags.AccessDenied);

    /// <summary>Whether the index had not seen all of it yet.</summary>
    public bool IsPartial => (_entry?.Flags ?? 0).HasFlag(EntryFlags.RollupPartial);

    public long Allocated => IsGroup || _isStated ? Measured : _entry?.Allocated ?? 0;
    public long Reclaimable => _entry?.Reclaimable ?? 0;
    public int Files => IsGroup ? (int)_groupFiles : _entry?.Files ?? 0;
    public int Directories => _entry?.Directories ?? 0;

    /// <summary>The newest write inside, in local time; null when the index has none.</summary>
    public DateTime? Newest => _entry is { NewestWriteFileTime: > 0 } e ? DateTime.FromFileTime(e.NewestWriteFileTime) : null;

    public long Measured => IsGroup || _isStated ? _stated : _entry is { } e ? MeasureOf(e) : 0;

    /// <summary>The row's part of what its level holds, 0 to 1.</summary>
    public double EffectiveShare => _parentTotal > 0 ? Math.Clamp((double)Measured / _parentTotal, 0, 1) : 0;

    /// <summary>Something on the disk that a path can be asked for.</summary>
    public bool Selectable => !IsGroup && !_isStated && !IsPlaceholder && NodeId >= 0;

    /// <summary>Whether there is anything under the row to show.</summary>
    public bool CanOpen => IsGroup ? Children.Count > 0
        : IsDirectory && !IsPlaceholder && !(Files == 0 && Directories == 1);

    public bool IsBusy => _work != Work.None;
    public int SteamAppId { get; set; }
    public string? Tip { get => _tip; set { _tip = value; Raise(nameof(RowTip)); } }
    public ColumnLayout Columns => ColumnLayout.Current;

    public bool HasUnrealizedChildren { get => _unrealized; set => Set(ref _unrealized, value); }
    public bool IsLoading { get => _loading; set { if (Set(ref _loading, value)) { Raise(nameof(SpinnerActive)); Raise(nameof(SpinnerVisibility)); } } }
    public bool IsSelected { get => _selected; set { if (Set(ref _selected, value)) Raise(nameof(SelectionBrush)); } }

    public bool IsExpanded
    {
        get => _expanded;
        set { if (Set(ref _expanded, value)) Raise(nameof(ChevronGlyph)); }
    }

    /// <summary>The width the row's name cell was last laid out at.</summary>
    public double NameCellWidth
    {
        get => _nameCell;
        set { if (Set(ref _nameCell, value)) { Raise(nameof(NameBarWidth)); Raise(nameof(NameTextMax)); } }
    }

    // ---- what the row template shows ----

    public string SizeText => IsPlaceholder ? "" : Format.Bytes(Measured);
    public string ModifiedText => Newest is { } at ? at.ToString("d MMM yyyy") : "";
    public string FilesText => IsDirectory || IsGroup ? Files.ToString("N0") : "";
    public string ShareText => IsPlaceholder ? "" : $"{EffectiveShare * 100:0}%";
    public string ReclaimableText => Reclaimable > 0 ? Format.Bytes(Reclaimable) : "—";
    public double ReclaimableOpacity => Reclaimable > 0 ? 1 : 0.35;
    public double RowOpacity => _work == Work.Waiting ? 0.45 : IsPlaceholder || IsDenied ? 0.6 : 1;
    public object RowTip => _tip is { Length: > 0 } tip ? tip : Name;
    public double BarWidth => Plain ? 0 : Columns.ShareTrack * EffectiveShare;
    public Thickness NameBarMargin => default;
    public double NameBarWidth => Plain ? _nameCell * EffectiveShare : 0;
    public double NameTextMax => _nameCell > 0 ? Math.Max(40, _nameCell - 56) : double.PositiveInfinity;

    public string ChevronGlyph => _expanded ? "\uE70D" : "\uE76C";
    public double ChevronOpacity => CanOpen ? 0.75 : 0;
    public Visibility ChevronVisibility => IsPlaceholder ? Visibility.Collapsed : Visibility.Visible;
    public bool SpinnerActive => _loading;
    public Visibility SpinnerVisibility => _loading ? Visibility.Visible : Visibility.Collapsed;

    public string BadgeText => _badge;
    public Visibility BadgeVisibility => _badge.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Brush BadgeBackground => Palette.Brush(_work == Work.Working ? "RcReclaim" : "RcPlate2", Colors.Gray);
    public Brush BadgeForeground => Palette.Brush(_work == Work.Working ? "RcPlate" : "RcInk2", Colors.White);

    public Brush SelectionBrush => _selected ? Palette.Brush("RcPlate2", Colors.LightGray) : new SolidColorBrush(Colors.Transparent);
    public Brush ChipBrush => Palette.Brush(Classify.BrushKey(_pin ?? Classify.Of(this, _siblings)), Colors.Gray);
    public Brush BarBrush => ChipBrush;

    /// <summary>Growth since the baseline snapshot, up to the newer one where a range was picked;
    /// empty when history says nothing of this row.</summary>
    public string DeltaText => Delta() is long d and not 0 ? (d > 0 ? "+" : "−") + Format.Bytes(Math.Abs(d)) : "";
    public Brush DeltaBrush => Palette.Brush(Delta() is > 0 ? "RcReclaim" : Delta() is < 0 ? "RcGood" : "RcInk3", Colors.Gray);

    long? Delta()
    {
        if (_entry is not { PathHash: not 0 } e) return null;
        long now = e.Allocated;
        if (Until is { } until)
        {
            if (History.Then(until, e.PathHash) is not { } then) return null;
            now = then;
        }
        return History.Since(Baseline, e.PathHash, now);
    }

    // ---- changes ----

    /// <summary>The index's newer figures for the same node.</summary>
    public void Update(EntryDto entry, long parentTotal)
    {
        _entry = entry;
        _parentTotal = parentTotal;
        Raise("");
    }

    public void UpdateGroup(List<FolderNode> members, long total)
    {
        Fill(members, total, -1, -1);
        Raise("");
    }

    /// <summary>A stated row's new size, and what its share is taken of.</summary>
    public void Restate(long total, long bytes)
    {
        _parentTotal = total;
        _stated = bytes;
        Raise("");
    }

    /// <summary>Draws the row in one tint whatever it holds, for a listing that already says what it is.</summary>
    public void Pin(Tint tint)
    {
        _pin = tint;
        RefreshPalette();
    }

    /// <summary>Marks the row waiting for, or under, work that goes to disk, with the word its badge shows.</summary>
    public void SetWork(Work work, string badge)
    {
        _work = work;
        _badge = work == Work.None ? "" : badge;
        Raise("");
    }

    public void RefreshBar() { Raise(nameof(BarWidth)); Raise(nameof(NameBarWidth)); }
    public void RefreshDelta() { Raise(nameof(DeltaText)); Raise(nameof(DeltaBrush)); }
    public void RefreshPalette() => Raise("");
    public void RefreshChrome() => Raise("");

    /// <summary>Whether another row lies inside this one: under it in the tree, or under its path.</summary>
    public bool Contains(FolderNode other)
    {
        for (var up = other.Parent; up is not null; up = up.Parent)
            if (ReferenceEquals(up, this)) return true;
        return Name.Length > 2 && Name[1] == ':' && other.Name.Length > Name.Length
            && other.Name.StartsWith(Name.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }

    void Fill(List<FolderNode> members, long total, long bytes, long files)
    {
        _parentTotal = total;
        _stated = bytes >= 0 ? bytes : members.Sum(m => m.Measured);
        _groupFiles = files >= 0 ? files : members.Sum(m => (long)m.Files);
        Children.Clear();
        foreach (var member in members)
        {
            member.Parent = this;
            Children.Add(member);
        }
        LinkSiblings(Children);
    }

    bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
