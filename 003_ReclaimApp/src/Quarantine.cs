using System.IO;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;

namespace Reclaim.App;

/// <summary>One item Reclaim moved into quarantine, and where it went.</summary>
public sealed record HeldItem(string Original, string Held, long Bytes, int Files, bool IsDirectory)
{
    /// <summary>The live item's own name, the last part of its original path.</summary>
    public string Leaf
    {
        get
        {
            string leaf = Original.TrimEnd('\\');
            int sep = leaf.LastIndexOf('\\');
            // A path with no backslash, such as a bare name, is returned whole; trailing
            // backslashes are trimmed first, so "C:\\a\\b\\" gives "b".
            return sep < 0 || sep >= leaf.Length - 1 ? leaf : leaf[(sep + 1)..];
        }
    }
}

/// <summary>
/// One moving of items — the plain fact that Reclaim once moved some files, and where.
/// </summary>
public sealed record Batch(char Drive, string Folder, DateTime WhenUtc, IReadOnlyList<HeldItem> Items)
{
    public long Bytes => Items.Sum(i => i.Bytes);
    /// <summary>
    /// A directory counts its own file total; a single file counts as one.
    /// </summary>
    public int Files => Items.Sum(i => i.IsDirectory ? i.Files : 1);

    /// <summary>Days since Reclaim moved these.</summary>
    public int Days => (int)(DateTime.UtcNow - WhenUtc).TotalDays;

    /// <summary>Kept past its fourteen days.</summary>
    public bool Expired => Days >= Quarantine.KeepDays;

    public string Amount => Format.Bytes(Bytes);

    public string Title => Items.Count == 1 ? Items[0].Leaf : $"{Items.Count:N0} items";

    /// <summary>
    /// The date is shown in local time, while the day count runs on UTC.
    /// </summary>
    public string Detail => $"{WhenUtc.ToLocalTime():d}  ·  {(Days == 0 ? "today" : Days == 1 ? "yesterday" : $"{Days} days ago")}  ·  {Drive}:"
        + (Expired ? "  ·  past its fourteen days" : string.Empty);
}

/// <summary>
/// Where Reclaim keeps what it took off the caches.
///
/// <para>An item is moved out, not deleted, so that what was taken can be put back.</para>
/// </summary>
public static class Quarantine
{
    /// <summary>How long a batch is kept before it counts as expired.</summary>
    public const int KeepDays = 14;

    const string ManifestName = "manifest.tsv";
    const string FolderName = "Reclaim.Quarantine";

    /// <summary>Where a drive's batches live.</summary>
    /// <remarks>
    /// The drive that holds the user's local application data keeps them under that folder, in an
    /// absolute path. Other drives fall back to a folder at the drive's root, written with its
    /// backslash: the relative form of a path resolves against that drive's own current directory,
    /// which can be somewhere this process was never asked about.
    /// </remarks>
    public static string RootFor(char drive)
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Only the first character is compared, so an appData path that does not begin with a
        // drive letter never matches and the drive's root is used instead.
        return appData.Length > 0 && char.ToUpperInvariant(appData[0]) == char.ToUpperInvariant(drive)
            ? Path.Combine(appData, "Reclaim", "quarantine")
            : char.ToUpperInvariant(drive) + ":\\" + FolderName;
    }

    /// <summary>Can a batch be kept on that drive — asked once, before anything moves.</summary>
    public static bool CanHold(char drive, out string why)
    {
        string root = RootFor(drive);
        try
        {
            // The probe writes and deletes a real file, because a directory that exists can still
            // refuse new files.
            Directory.CreateDirectory(root);
            string probe = Path.Combine(root, ".probe");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            why = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            why = root + " cannot be written to — " + ex.Message;
            return false;
        }
    }

    /// <summary>Moves staged items out of their live path and keeps a record of where each went.</summary>
    /// <remarks>
    /// An item is *moved*, not deleted. One that refuses to move — a browser running, a handle
    /// still held — is a plain failure, and what already moved is put back: a half-moved set is
    /// neither what was asked for nor what a user set out to free space for.
    /// </remarks>
    public static Result Hold(char drive, IReadOnlyList<StagedItem> items, DateTime whenUtc)
    {
        string root = RootFor(drive), folder;
        var moved = new List<HeldItem>();
        var failures = new List<string>();

        // A fresh folder for every batch, by the moment it was swept: two sweeps in a day are two
        // batches.
        folder = Path.Combine(root, whenUtc.ToLocalTime().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture));

        // If the folder cannot be made, nothing has moved yet, so there is nothing to roll back.
        try { Directory.CreateDirectory(folder); }
        catch (Exception ex)
        {
            return new Result(0, 0, folder, new[] { folder + " could not be created — " + ex.Message });
        }

        foreach (var item in items)
        {
            // The index prefix starts at 0001 and keeps two items with the same leaf name apart in
            // one folder; it also makes the held name differ from the leaf, so Restore must use
            // the manifest, not the name.
            string held = Path.Combine(folder, $"{moved.Count + 1:D4}-{item.Leaf}");
            try
            {
                if (item.IsDirectory) Directory.Move(item.Path, held);
                else File.Move(item.Path, held);
                moved.Add(new HeldItem(item.Path, held, item.Bytes, item.Files, item.IsDirectory));
            }
            catch (Exception ex) { failures.Add($"{item.Path} — {ex.Message}"); break; } // a run that hit the wall once will hit it again
        }

        if (failures.Count > 0)
        {
            // Rollback walks every item that moved; a failure here adds a second entry, which is
            // what keeps the folder from being removed below.
            foreach (var done in moved)
                try
                {
                    if (done.IsDirectory) Directory.Move(done.Held, done.Original);
                    else File.Move(done.Held, done.Original);
                }
                catch (Exception ex) { failures.Add(done.Original + " could not be put back — " + ex.Message); }

            // Only the first move failed: anything that could not be put back is still in the folder.
            if (failures.Count == 1) TryRemove(folder);
            return new Result(0, 0, folder, failures);
        }

        // The manifest is written only after every item moved, so a folder without one is a
        // rolled-back or broken batch and Read skips it.
        WriteManifest(folder, whenUtc, moved);
        return new Result(moved.Count, moved.Sum(m => m.Bytes), folder, failures);
    }

    /// <summary>Every batch on every one of the given drives, newest first.</summary>
    public static List<Batch> Batches(IEnumerable<char> drives)
    {
        var batches = new List<Batch>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (char drive in drives)
        {
            string root = RootFor(drive);
            // Two drives can map to one root only through case, and the set compares without case,
            // so each root is read once.
            if (!seen.Add(root) || !Directory.Exists(root)) continue;
            foreach (string folder in Directory.EnumerateDirectories(root))
                if (Read(drive, folder) is { } batch) batches.Add(batch);
        }
        batches.Sort((a, b) => b.WhenUtc.CompareTo(a.WhenUtc));
        return batches;
    }

    static Batch? Read(char drive, string folder)
    {
        string manifest = Path.Combine(folder, ManifestName);
        if (!File.Exists(manifest)) return null;

        try
        {
            var items = new List<HeldItem>();
            // A manifest with no "when" line also dates the batch to the moment it was read.
            DateTime when = DateTime.UtcNow;
            foreach (string line in File.ReadAllLines(manifest))
            {
                string[] f = line.Split('\t');
                if (f.Length == 2 && f[0] == "when")
                {
                    // An unreadable "when" leaves the batch dated now, so it shows as new rather
                    // than expired.
                    if (long.TryParse(f[1], out long t)) when = new DateTime(t, DateTimeKind.Utc);
                    continue;
                }
                // Lines with fewer than five tab-separated fields are skipped; extra fields are
                // ignored.
                if (f.Length < 5) continue;
                items.Add(new HeldItem(f[0], Path.Combine(folder, f[1]),
                                       long.TryParse(f[2], out long b) ? b : 0,
                                       int.TryParse(f[3], out int n) ? n : 0,
                                       f[4] == "d"));
            }
            // A manifest with no items gives no batch, so an empty folder never lists as one.
            return items.Count > 0 ? new Batch(drive, folder, when, items) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Puts everything back, and says what could not be.</summary>
    public static IReadOnlyList<string> Restore(Batch batch)
    {
        var failures = new List<string>();
        var still = new List<HeldItem>();
        foreach (var item in batch.Items)
        {
            try
            {
                // Refused rather than overwritten: "restore" onto something the user has since
                // written to is not putting a file back, it is destroying whatever overwrote it.
                if (File.Exists(item.Original) || Directory.Exists(item.Original))
                {
                    failures.Add(item.Original + " — something is there again");
                    still.Add(item);
                    continue;
                }

                string? parent = Path.GetDirectoryName(item.Original);
                // Parents are made again because the live folder that held the item may have been
                // removed since it was moved.
                if (parent != null) Directory.CreateDirectory(parent);

                if (item.IsDirectory) Directory.Move(item.Held, item.Original);
                else File.Move(item.Held, item.Original);
            }
            catch (Exception ex) { failures.Add($"{item.Original} — {ex.Message}"); still.Add(item); }
        }

        // The batch's folder is only taken away once it is empty of real contents — anything
        // that could not come back is still there, and a "restore" that throws files away is
        // not one. Its manifest then keeps only those, so a later restore finds just them.
        if (failures.Count == 0) TryRemove(batch.Folder);
        else if (still.Count < batch.Items.Count)
            try { WriteManifest(batch.Folder, batch.WhenUtc, still); }
            catch (Exception ex) { failures.Add($"{batch.Folder} — {ex.Message}"); }

        return failures;
    }

    /// <summary>Takes a batch away for good.</summary>
    public static IReadOnlyList<string> Purge(Batch batch)
    {
        var failures = new List<string>();
        // The whole batch folder is deleted, manifest and all, so a purged batch no longer lists.
        var outcome = Deletion.Delete(batch.Folder, permanent: true);
        if (!outcome.Succeeded) failures.Add($"{batch.Folder} — {(outcome.Message.Length > 0 ? outcome.Message : Str.Get("Quar.ShellDeclined"))}");
        return failures;
    }

    static void WriteManifest(string folder, DateTime whenUtc, IReadOnlyList<HeldItem> items)
    {
        var sb = new System.Text.StringBuilder();
        // Ticks are written, not a formatted date, so reading back needs no culture and keeps the
        // exact UTC instant.
        sb.Append("when\t").Append(whenUtc.Ticks).Append('\n');
        foreach (var item in items)
            sb.Append(item.Original).Append('\t')
              .Append(Path.GetFileName(item.Held)).Append('\t')
              .Append(item.Bytes).Append('\t')
              .Append(item.Files).Append('\t')
              .Append(item.IsDirectory ? 'd' : 'f').Append('\n');
        // UTF-8 without a byte order mark, so the first line reads back as "when" and not with a
        // mark in front of it.
        File.WriteAllText(Path.Combine(folder, ManifestName), sb.ToString(), new System.Text.UTF8Encoding(false));
    }

    static void TryRemove(string folder)
    {
        try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
        catch (Exception) { /* a folder that will not go simply stays */ }
    }

    /// <summary>The plain fact that Reclaim moved some items, and where they went.</summary>
    public sealed record Result(int Moved, long Bytes, string Folder, IReadOnlyList<string> Failures);
}

/// <summary>One finding shown in the rail.</summary>
public sealed record RailFinding(string Key, string Title, string Hint, string Amount, string Detail,
                                 bool Waiting = false)
{
    /// <summary>
    /// Waiting findings are drawn faded.
    /// </summary>
    public double Opacity => Waiting ? 0.45 : 1.0;

    /// <summary>A "—" amount is a thing Reclaim listed and holds no count for — quiet ink, not a figure.</summary>
    public Microsoft.UI.Xaml.Media.Brush AmountBrush => Amount == "—"
        ? Themed("RcInk3")
        : Themed(Key == "stale" ? "RcStale" : "RcReclaim");

    /// <summary>
    /// Gray is used when the palette has no brush for the key.
    /// </summary>
    static Microsoft.UI.Xaml.Media.Brush Themed(string key) => Palette.Brush(key, Microsoft.UI.Colors.Gray);
}
