namespace Reclaim.App;

/// <summary>
/// One item the owner staged: its drive, path, measured bytes and file count, whether it is a
/// folder, why it was staged, and when it was added.
/// </summary>
public sealed record StagedItem(
    char Drive,
    string Path,
    long Bytes,
    int Files,
    bool IsDirectory,
    string Why,
    DateTime AddedUtc)
{
    public string Leaf
    {
        get
        {
            var t = Path.TrimEnd('\\');
            var cut = t.LastIndexOf('\\');
            // A path with no backslash, or only backslashes, yields the trimmed path itself;
            // "C:\Temp\" gives "Temp".
            return cut < 0 || cut >= t.Length - 1 ? t : t[(cut + 1)..];
        }
    }

    public string Amount => Format.Bytes(Bytes);
    public string Detail => IsDirectory ? $"{Files:N0} files  ·  {Why}" : Why;
    /// <summary>
    /// Longer than 74 characters keeps the first 3 and last 70 around an ellipsis, 74 in all, so a
    /// drive prefix like "C:\" stays visible.
    /// </summary>
    public string Short => Path.Length > 74 ? $"{Path.AsSpan(0, 3)}…{Path.AsSpan(Path.Length - 70)}" : Path;
}

/// <summary>
/// What the owner has marked to clean up later.
///
/// Held in memory and filed under %LOCALAPPDATA%\Reclaim, so it survives closing the window and
/// rebooting. One tab-separated line per item; the leaf text is the path's last component and is
/// re-derived, not stored.
/// </summary>
public static class Staged
{
    private static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reclaim", "staged.txt");

    private static List<StagedItem>? _items;

    /// <summary>
    /// Loaded lazily on first use and kept for the life of the process.
    /// </summary>
    public static IReadOnlyList<StagedItem> All => _items ??= Load();

    public static long Bytes
    {
        get
        {
            long n = 0;
            // Summing only outermost items keeps a folder and a file inside it from being counted
            // twice.
            foreach (var i in Outermost()) n += i.Bytes;
            return n;
        }
    }

    public static int Count => All.Count;

    public static void Add(StagedItem item)
    {
        _items ??= Load();
        // Re-adding a path replaces the old entry, so a path is never held twice.
        _items.RemoveAll(i => Same(i.Path, item.Path));
        _items.Add(item);
        Save();
    }

    public static void Remove(string path)
    {
        _items ??= Load();
        _items.RemoveAll(i => Same(i.Path, path));
        Save();
    }

    public static void Clear()
    {
        _items ??= Load();
        _items.Clear();
        Save();
    }

    public static bool Holds(string path) => All.Any(i => Same(i.Path, path));

    /// <summary>
    /// The staged items that are not inside another staged folder, so a folder and items inside it
    /// are counted once. The nested items stay staged; only this list skips them.
    /// </summary>
    public static List<StagedItem> Outermost()
    {
        var all = All;
        var keep = new List<StagedItem>(all.Count);
        foreach (var item in all)
        {
            var nested = false;
            foreach (var other in all)
            {
                if (Same(other.Path, item.Path)) continue;
                // The trailing backslash stops "C:\Temp2" counting as inside "C:\Temp"; comparison
                // ignores case like Windows paths.
                if (item.Path.StartsWith(other.Path.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase)) { nested = true; break; }
            }
            if (!nested) keep.Add(item);
        }
        return keep;
    }

    /// <summary>
    /// Trailing backslashes and case are ignored, so "C:\A\" and "c:\a" are the same item.
    /// </summary>
    private static bool Same(string a, string b)
        => string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private static List<StagedItem> Load()
    {
        var items = new List<StagedItem>();
        try
        {
            if (!File.Exists(Path)) return items;
            foreach (var line in File.ReadAllLines(Path))
            {
                var f = line.Split('\t');
                // Lines with fewer than seven fields, an empty drive or an empty path are skipped,
                // so a damaged line loses only itself.
                if (f.Length < 7 || f[0].Length == 0 || f[1].Length == 0) continue;
                items.Add(new StagedItem(
                    f[0][0],
                    f[1],
                    long.TryParse(f[2], out var bytes) ? bytes : 0,
                    int.TryParse(f[3], out var files) ? files : 0,
                    f[4] == "d",
                    f[5],
                    long.TryParse(f[6], out var ticks) ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.UtcNow));
            }
        }
        catch (Exception) { }
        return items;
    }

    private static void Save()
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(Path);
            if (dir is not null) Directory.CreateDirectory(dir);
            var sb = new System.Text.StringBuilder();
            // Why has tabs replaced, since a tab would split the line into extra fields on load; a
            // path holding a tab or newline is written unchanged.
            foreach (var i in All)
                sb.Append(i.Drive).Append('\t').Append(i.Path).Append('\t').Append(i.Bytes).Append('\t').Append(i.Files)
                  .Append('\t').Append(i.IsDirectory ? 'd' : 'f').Append('\t').Append(i.Why.Replace('\t', ' '))
                  .Append('\t').Append(i.AddedUtc.Ticks).Append('\n');
            // Written without a byte order mark; the whole file is rewritten on each change.
            File.WriteAllText(Path, sb.ToString(), new System.Text.UTF8Encoding(false));
        }
        catch (Exception) { }
    }
}
