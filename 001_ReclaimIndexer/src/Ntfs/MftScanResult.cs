using System;
using System.Collections.Generic;

namespace Reclaim.Indexer.Ntfs;

/// <summary>
/// Immutable snapshot of one MFT scan. The computed members derive only from the init values, so
/// they stay consistent as long as callers set the inputs together.
/// </summary>
public sealed record MftScanResult
{
    public NtfsBootSector Boot { get; init; }

    /// <summary>Null on the supported path. Otherwise records which
    /// read-side assumption was wrong: no silent fallbacks.</summary>
    public string? FellBack { get; init; }

    public required NodeStore Store { get; init; }
    public required char DriveLetter { get; init; }

    /// <summary>
    /// RecordsInUse is at most RecordsTotal. Skipped reads reduce MftBytesRead, not these counts.
    /// </summary>
    public long RecordsTotal { get; init; }
    public long RecordsInUse { get; init; }
    public long Files { get; init; }
    public long Directories { get; init; }

    /// <summary>
    /// This is an int while the counts above are long, so node numbering is bounded by int range.
    /// Records beyond the store's capacity are counted in WalkOverflow instead.
    /// </summary>
    public int NextFreeNode { get; init; }

    /// <summary>Logical size of default data streams of files we hold a size
    /// for.</summary>
    public long DataLogicalBytes { get; init; }

    /// <summary>Allocated bytes of default data streams.</summary>
    public long DataAllocatedBytes { get; init; }

    /// <summary>Named $DATA streams, shown as their own row.</summary>
    public long AdsAllocatedBytes { get; init; }

    /// <summary>
    /// Counted in TotalAllocatedBytes alongside the data, named-stream and metafile bytes, so a
    /// directory's index space is not also added to DataAllocatedBytes.
    /// </summary>
    public long IndexAllocatedBytes { get; init; }

    /// <summary>
    /// MetafileRecords is a separate tally and is not part of Files or Directories here.
    /// </summary>
    public long MetafileRecords { get; init; }
    public long MetafileAllocatedBytes { get; init; }

    public long MftBytesRead { get; init; }

    /// <summary>Number of parallel workers the parse phase ran with.</summary>
    public int Parallelism { get; init; }

    /// <summary>Per-region MFT data runs.</summary>
    public required List<DataRun> MftRuns { get; init; }

    /// <summary>Concurrent reads in the I/O phase (1 = sequential).</summary>
    public int IoDepth { get; init; }

    /// <summary>Data runs before coalescing adjacent ones - the count
    /// NTFS reported.</summary>
    public int MftFragments { get; init; }

    /// <summary>Data runs after coalescing. Lower = fewer I/Os for the
    /// same bytes.</summary>
    public int MftFragmentsCoalesced { get; init; }

    /// <summary>
    /// A zero here makes MeanReadBytes return 0 instead of dividing by zero.
    /// </summary>
    public int ReadCount { get; init; }

    /// <summary>Records the $BITMAP let us skip reading entirely.</summary>
    public int ReadsSkipped { get; init; }

    /// <summary>Bytes the $BITMAP let us skip reading entirely.</summary>
    public long BytesSkipped { get; init; }

    /// <summary>False means the $BITMAP could not be trusted and every
    /// allocated record was read.</summary>
    public bool RecordBitmapUsed { get; init; }

    /// <summary>Mean bytes per MFT read.</summary>
    public long MeanReadBytes => ReadCount > 0 ? MftBytesRead / ReadCount : 0;

    /// <summary>Physical device identity and rotational penalty.</summary>
    public required Reclaim.Indexer.Native.StorageInfo Storage { get; init; }

    /// <summary>Record numbers parsed at or above <see cref="Store"/>'s
    /// capacity. Surfaced as a diagnostic rather than silently
    /// dropped.</summary>
    public long WalkOverflow { get; init; }

    // Phase 2 sub-timings.
    public TimeSpan ParallelPhaseElapsed { get; init; }
    /// <summary>
    /// SetupElapsed and FinalizeElapsed bracket ParallelPhaseElapsed, so ThreadBalance reflects
    /// only the parallel part.
    /// </summary>
    public TimeSpan SetupElapsed { get; init; }
    public TimeSpan FinalizeElapsed { get; init; }

    /// <summary>Wall-clock time spent querying the storage device
    /// properties.</summary>
    public TimeSpan StorageQueryElapsed { get; init; }

    /// <summary>Busy time, in seconds, of the single most loaded
    /// worker.</summary>
    public double SlowestThreadSeconds { get; init; }

    // Seconds summed across workers grow with IoDepth and Parallelism by
    // themselves. These are the wall-clock-comparable forms.

    /// <summary>IO wall time: read wait time spread over the depth IO ran at.
    /// Directly comparable to <see cref="ParseWallSeconds"/> and to
    /// <see cref="ParallelPhaseElapsed"/>.</summary>
    public double IoWallSeconds => IoDepth > 0 ? ReadWaitElapsed.TotalSeconds / IoDepth : 0;

    /// <summary>Parse wall time: parse busy time spread over the workers that
    /// did it.</summary>
    public double ParseWallSeconds => Parallelism > 0 ? ParseElapsed.TotalSeconds / Parallelism : 0;

    /// <summary>How balanced the workers were: the most-loaded one's time over
    /// the phase length.</summary>
    public double ThreadBalance =>
        ParallelPhaseElapsed.TotalSeconds > 0
            ? SlowestThreadSeconds / ParallelPhaseElapsed.TotalSeconds
            : 1;

    /// <summary>Whether the scan was disk-limited: IO wall time more than
    /// twice the parse wall time.</summary>
    public bool IsDiskBound => IoWallSeconds > ParseWallSeconds * 2;

    /// <summary>Breakdown the scan recorded as it ran.</summary>
    public required ScanDiagnostics Diagnostics { get; init; }

    /// <summary>
    /// Summed over all concurrent reads, so it grows with IoDepth. Use IoWallSeconds to compare
    /// against wall-clock phases. For example, 8 s of wait at depth 4 gives 2 s.
    /// </summary>
    public TimeSpan ReadWaitElapsed { get; init; }
    /// <summary>
    /// Summed across workers, so it grows with Parallelism. For example, 12 s over 6 workers gives
    /// a ParseWallSeconds of 2 s.
    /// </summary>
    public TimeSpan ParseElapsed { get; init; }
    public TimeSpan TotalElapsed { get; init; }

    /// <summary>Physical bytes stored across default data streams, named
    /// streams, directory indexes and metafiles.</summary>
    public long TotalAllocatedBytes =>
        DataAllocatedBytes + AdsAllocatedBytes + IndexAllocatedBytes + MetafileAllocatedBytes;
}
