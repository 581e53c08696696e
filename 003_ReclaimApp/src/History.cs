using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Reclaim.App;

/// <summary>
/// A scan the app kept for itself. The point is `Since`: it answers "how much has this drive
/// filled up since <i>then</i>?" rather than merely listing what exists now.
/// </summary>
/// <param name="Drive">Uppercase letter.</param>
/// <param name="Day">Local date of the scan, midnight.</param>
/// <param name="Floor">Apparent size below which files may have been skipped.</param>
/// <param name="Entries">Hash to what was seen, in allocated bytes.</param>
public sealed record Snapshot(char Drive, DateTime Day, long Floor, IReadOnlyDictionary<long, Was> Entries)
{
    /// <summary>
    /// Counts calendar days between local dates, independent of the time Day carries.
    /// </summary>
    public int Age => (int)(DateTime.Now.Date - Day.Date).TotalDays;
}

public static class History
{
    // ── Coverage ───────────────────────────────────────────────────────────────
    //
    // Written into every file so that what it covers is a property of the record
    // rather than of the build that read it.
    public const long Floor = 64L << 20;

    // ── Retention ──────────────────────────────────────────────────────────────
    //
    // A week by default; Pro keeps a year.
    public const int DeltaDays = 7;

    /// <summary>
    /// Read at each prune, so licence changes take effect on the next save.
    /// </summary>
    public static int KeepDays => Licence.IsPro ? 365 : DeltaDays;

    public static bool HasToday(char drive) => File.Exists(FileFor(drive, DateTime.Now));

    /// <summary>
    /// What the picker should offer, midnight-keyed, oldest first.
    /// </summary>
    public static List<DateTime> Available(char drive)
    {
        var days = Days(drive).ToList();
        days.Sort();
        return days;
    }

    /// <summary>The snapshot for a specific day, whatever its age.</summary>
    public static Snapshot? On(char drive, DateTime day) => Load(drive, day);

    /// <summary>
    /// What the allocation was at that time; null if the file did not exist then, which is
    /// the second of the two answers and needs saying rather than being read off a zero.
    /// </summary>
    public static long? Then(Snapshot day, long hash)
        => hash != 0 && day.Entries.TryGetValue(hash, out var was) ? was.Allocated : null;

    // ── Where the next one goes ────────────────────────────────────────────────

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Reclaim", "history");

    // ── What is already in the picture, per drive ──────────────────────────────

    /// <summary>
    /// The chosen baseline per drive. Cleared by `Take` for the drive it wrote, and
    /// entirely by `Forget`.
    /// </summary>
    private static readonly Dictionary<char, Snapshot?> Baselines = new();

    /// <summary>A rescan is a request for truth.</summary>
    public static void Forget() => Baselines.Clear();

    // ── Saving ─────────────────────────────────────────────────────────────────
    //
    // Replaces whatever was there, so a second scan in a day is still one snapshot.

    public static void Take(char drive, IEnumerable<Was> entries)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var body = new StringBuilder();
            body.Append("floor\t").Append(Floor).Append('\n');
            foreach (var was in entries)
            {
                // Path stays last: it is the only field that is free text.
                body.Append(was.Hash).Append('\t').Append(was.Allocated).Append('\t').Append(was.Path).Append('\n');
            }
            // Named by local date, so a second scan the same day overwrites the first. Written
            // without a BOM so the first line stays exactly "floor".
            File.WriteAllText(FileFor(drive, DateTime.Now), body.ToString(), new UTF8Encoding(false));
            // Drop the cached pick only after the write, so the next Baseline call sees the new
            // file.
            Baselines.Remove(drive);
            // Prune runs inside the same try, so a failed write skips it for that scan.
            Prune();
        }
        catch { /* History-taking never fails a scan. */ }
    }

    // ── Choosing the baseline ──────────────────────────────────────────────────
    //
    // The newest snapshot that is at least a week old. When there is no snapshot that
    // old yet, the oldest of the recent ones stands in until one turns up.

    /// <summary>
    /// The snapshot the change is measured against, or null when there is nothing to
    /// compare against yet.
    /// </summary>
    public static Snapshot? Baseline(char drive)
    {
        if (Baselines.TryGetValue(drive, out var known)) return known;

        Snapshot? baseline = null;
        foreach (var day in Days(drive))
        {
            // Ages are whole days between local midnights, so a snapshot taken yesterday at any
            // hour counts as 1 and one from seven calendar days back qualifies.
            if ((int)(DateTime.Now.Date - day.Date).TotalDays >= DeltaDays)
            {
                // Old enough. The newest such; and evidence beats none.
                if (baseline is null || baseline.Age < DeltaDays || day > baseline.Day)
                    baseline = Load(drive, day);
            }
            else
            {
                // Too recent: a placeholder until something old enough turns up.
                if (baseline is null || (baseline.Age < DeltaDays && day < baseline.Day))
                    baseline = Load(drive, day);
            }
        }
        // Null is cached as well, so a drive with no usable history is not rescanned until Take or
        // Forget clears it.
        Baselines[drive] = baseline;
        return baseline;
    }

    /// <summary>
    /// How much this file grew since the baseline snapshot, or null when nothing can be
    /// said. Returning 0 would read as "it did not change" for a file that the snapshot
    /// simply skipped.
    /// </summary>
    public static long? Since(Snapshot? baseline, long hash, long now)
    {
        if (baseline is null || hash == 0) return null;
        // Can be negative when the file shrank.
        if (baseline.Entries.TryGetValue(hash, out var was)) return now - was.Allocated;

        // Not present. Below the floor the snapshot was not asking for it, so nothing
        // can be said; at or above it, the growth is counted from the floor.
        return now >= baseline.Floor ? Math.Max(0, now - baseline.Floor) : null;
    }

    // ── Reading back ───────────────────────────────────────────────────────────

    /// <summary>
    /// Each snapshot's day, from the file names and without reading a row of it.
    /// </summary>
    private static IEnumerable<DateTime> Days(char drive)
    {
        if (!Directory.Exists(Folder)) yield break;
        var prefix = $"{char.ToUpperInvariant(drive)}-";
        foreach (var path in Directory.EnumerateFiles(Folder, prefix + "*.tsv"))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // Files whose suffix is not exactly an eight-digit date are ignored.
            if (DateTime.TryParseExact(name[prefix.Length..], "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                yield return day;
        }
    }

    private static Snapshot? Load(char drive, DateTime day)
    {
        try
        {
            var entries = new Dictionary<long, Was>();
            var floor = Floor;
            foreach (var line in File.ReadAllLines(FileFor(drive, day)))
            {
                var cell = line.Split('\t');
                if (cell.Length == 2 && cell[0] == "floor")
                {
                    // An unparseable floor falls back to the current constant.
                    if (long.TryParse(cell[1], out var parsed)) floor = parsed;
                }
                else if (cell.Length >= 3
                    && long.TryParse(cell[0], out var hash) && long.TryParse(cell[1], out var allocated))
                {
                    // Extra tabs beyond the third cell are dropped, so a path containing a tab is
                    // cut short. A repeated hash keeps the last row.
                    entries[hash] = new Was(hash, allocated, cell[2]);
                }
            }
            // A file with only the floor line, or with no parseable rows, counts as no snapshot.
            return entries.Count > 0 ? new Snapshot(drive, day, floor, entries) : null;
        }
        catch { return null; }
    }

    // ── GC ─────────────────────────────────────────────────────────────────────

    private static void Prune()
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            // With the free week, a file dated exactly seven days back survives, since only days
            // strictly before the cutoff go. Dropping from Pro deletes the older year at the next
            // save.
            var cutoff = DateTime.Now.Date.AddDays(-KeepDays);
            foreach (var path in Directory.EnumerateFiles(Folder, "*.tsv"))
            {
                // `C-20260506` and nothing else: strip the ".tsv" and the prefix.
                var name = Path.GetFileNameWithoutExtension(path);
                var dash = name.IndexOf('-');
                if (dash < 0) continue;
                // Applies to every drive's files, not just the one just written. Names whose date
                // part does not parse are left alone.
                if (DateTime.TryParseExact(name[(dash + 1)..], "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) && day < cutoff)
                    File.Delete(path);
            }
        }
        catch { /* GC is best-effort. */ }
    }

    private static string FileFor(char drive, DateTime day)
        => Path.Combine(Folder, $"{char.ToUpperInvariant(drive)}-{day:yyyyMMdd}.tsv");
}
