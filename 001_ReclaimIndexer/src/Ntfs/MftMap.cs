namespace Reclaim.Indexer.Ntfs;

/// <summary>
/// Translates MFT record numbers to volume byte offsets via the MFT's own run list.
///
/// Record number N lives at logical offset N × (record size) within the $MFT stream, which may be
/// fragmented. A sparse range makes that record unavailable rather than mis-read.
/// </summary>
public sealed class MftMap
{
    private readonly NtfsBootSector _boot;
    private readonly List<DataRun> _runs;

    public MftMap(NtfsBootSector boot, List<DataRun> runs)
    {
        _boot = boot;
        _runs = runs;
    }

    public NtfsBootSector Boot => _boot;
    public IReadOnlyList<DataRun> Runs => _runs;

    /// <summary>Bytes the mapping covers, sparse runs included.</summary>
    public long CoveredBytes
    {
        get
        {
            long bytes = 0;
            foreach (var run in _runs) bytes += run.ClusterCount;
            return bytes * _boot.BytesPerCluster;
        }
    }

    /// <summary>False if the record maps into a sparse run or past the end of the mapping.</summary>
    public bool TryDiskOffset(long recordNumber, out long diskOffset) =>
        TryDiskOffset(_boot, _runs, recordNumber, out diskOffset);

    public static bool TryDiskOffset(NtfsBootSector boot, IReadOnlyList<DataRun> runs, long recordNumber, out long diskOffset)
    {
        diskOffset = 0;
        if (recordNumber < 0) return false;

        // E.g. record 100 with 1024-byte records is logical offset 102400 in the $MFT stream.
        var logicalOffset = recordNumber * boot.BytesPerFileRecord;
        long logicalCursor = 0;

        foreach (var run in runs)
        {
            var runBytes = run.ClusterCount * boot.BytesPerCluster;
            // Runs are walked in order, adding up their sizes until the run that holds the offset.
            if (logicalOffset < logicalCursor + runBytes)
            {
                if (run.IsSparse) return false;
                var within = logicalOffset - logicalCursor;
                // The position inside the run is added to the run's starting byte on disk.
                var disk = run.Lcn * boot.BytesPerCluster + within;
                // A record offset that is not sector-aligned is treated as corrupt.
                if (disk % boot.BytesPerSector != 0) return false;
                diskOffset = disk;
                return true;
            }
            logicalCursor += runBytes;
        }
        // An offset past every run falls through to here and fails.
        return false;
    }
}
