using Reclaim.Indexer;
using Reclaim.Indexer.Native;
using Reclaim.Ipc;

namespace Reclaim.Service;

/// <summary>
/// What a volume's scan is worth reporting about: a failed scan, a file table
/// the scan could not read, a walk that dropped entries, a run shortfall, bad
/// fixups and a high rate of records whose parent was not found.
/// </summary>
internal static class Anomalies
{
    const string MftRunShortfall = "MFT_RUN_SHORTFALL";
    const string FixupFailed = "FIXUP_FAILED";
    const string OrphanRateHigh = "ORPHAN_RATE_HIGH";
    const string TableUnreadable = "TABLE_UNREADABLE";
    const string WalkDisagreement = "WALK_DISAGREEMENT";
    const string IndexFailed = "INDEX_FAILED";
    const string RefsOsFixMissing = "REFS_OS_FIX_MISSING";

    /// <summary>A run shortfall of 256 MB or less is not reported.</summary>
    const long ShortfallFloorBytes = 256L << 20;

    /// <summary>The longest detail text a row carries; anything longer is cut.</summary>
    const int DetailRoom = 380;

    /// <summary>
    /// Records with a missing parent are only reported past this count, and only
    /// when they exceed one in <see cref="OrphanRateDenominator"/> of the
    /// records in use.
    /// </summary>
    const long OrphanFloor = 100;
    const long OrphanRateDenominator = 1000;

    /// <summary>
    /// What is true of a volume's index, in the order an operator reads it.
    /// Empty is the healthy case.
    /// </summary>
    /// <param name="walkOnly">
    /// Only what the walk can see: when the scan has no boot sector, nothing is
    /// reported.
    /// </param>
    public static System.Collections.Generic.IReadOnlyList<AnomalyDto> Evaluate(VolumeSlot slot, bool walkOnly = false)
    {
        // A drive whose scan could not start has no index, so the failure itself
        // is the row to report.
        if (slot.State == IndexState.Failed && slot.FailureKind is { Length: > 0 } kind)
        {
            // FailureCause is appended straight after the kind with no separator, so any spacing
            // has to come from the cause text itself.
            var detail = kind + slot.FailureCause;
            if (slot.FailureDetail is { Length: > 0 } fd) detail += "; " + fd;
            var list = new System.Collections.Generic.List<AnomalyDto>
            {
                new(IndexFailed, Cut(detail)),
            };

            // The scan failed because the operating system lacks the ReFS fix;
            // the row names the running build and the patch that carries it.
            if (slot.OsFixMissing)
            {
                var (build, patch) = WindowsServicing.Current();
                // The fixed-in value reuses the running major build with a patch of 7462.
                list.Add(new(RefsOsFixMissing, $"build={build}.{patch},fixed-in={build}.7462"));
            }

            return list;
        }

        var index = slot.Index;
        // A slot that has not failed but has no index yet reports nothing.
        if (index is null) return [];
        var scan = index.Scan;
        var rows = new System.Collections.Generic.List<AnomalyDto>();

        if (scan.Boot is null)
        {
            // No boot sector means no claim table to interpret on this pass, and
            // on the walk-only pass that is not evidence of anything.
            if (walkOnly) return rows;
            if (scan.FellBack is { Length: > 0 } why) rows.Add(new(TableUnreadable, Cut(why)));
            // Entries the walk had no room for.
            if (scan.WalkOverflow > 0)
                rows.Add(new(WalkDisagreement,
                             $"dropped>={scan.WalkOverflow},capacity={scan.RecordsTotal}"));
            return rows;
        }

        var d = scan.Diagnostics;
        if (d.RunCoverageShortfallBytes > ShortfallFloorBytes)
            rows.Add(new(MftRunShortfall, "shortfall=" + Bytes(d.RunCoverageShortfallBytes)));

        if (d.BadFixupsInUse > 0)
        {
            // The free-record count is clamped at zero so an in-use count larger than the total
            // never prints a negative.
            var note = $"inuse={d.BadFixupsInUse},free={System.Math.Max(0, d.BadFixups - d.BadFixupsInUse)}," +
                       $"corrupt={d.CorruptRecords},bitmap={(scan.RecordBitmapUsed ? "yes" : "no")}";
            if (d.FirstBadFixup is { Length: > 0 } first) note += " — " + first;
            rows.Add(new(FixupFailed, Cut(note)));
        }

        // Clamped to at least one so an empty table still gives a defined rate; for example,
        // 150,000 records in use put the rate threshold at 150, so 120 orphans pass the floor of
        // 100 but are not reported.
        var records = System.Math.Max(1, scan.RecordsInUse);
        // Both conditions must hold: the absolute floor stops small volumes raising the row over a
        // handful of orphans.
        if (d.MissingParent > OrphanFloor && d.MissingParent > records / OrphanRateDenominator)
            rows.Add(new(OrphanRateHigh, $"orphans={d.MissingParent},of={records}"));

        return rows;
    }

    /// <summary>
    /// The cut counts UTF-16 code units, so it can split a surrogate pair at the boundary.
    /// </summary>
    static string Cut(string value) => value.Length <= DetailRoom ? value : value[..DetailRoom];

    static string Bytes(long value)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = value;
        var i = 0;
        // Stops at TB, so larger values print as a TB count above 1024; for example, 300 MB prints
        // as 300MB and 1536 MB as 1.5GB.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#}{units[i]}";
    }
}
