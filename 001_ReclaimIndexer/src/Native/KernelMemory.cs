namespace Reclaim.Indexer.Native;

/// <summary>The kernel's view of memory: commit, cache, pools, and how many processes, threads and handles hold it.</summary>
public sealed class KernelMemory
{
    public long CommitTotalBytes { get; init; }
    public long CommitLimitBytes { get; init; }
    public long CommitPeakBytes { get; init; }
    public long SystemCacheBytes { get; init; }
    public long PagedPoolBytes { get; init; }
    public long NonPagedPoolBytes { get; init; }
    public int HandleCount { get; init; }
    public int ProcessCount { get; init; }
    public int ThreadCount { get; init; }

    /// <summary>From PERFORMANCE_INFORMATION; null when the system does not answer.</summary>
    public static unsafe KernelMemory? Collect()
    {
        // PERFORMANCE_INFORMATION: the size, ten page counts and the page size, then the handle,
        // process and thread counts.
        var info = stackalloc ulong[13];
        *(uint*)info = 13 * sizeof(ulong);
        if (!Win32.K32GetPerformanceInfo(info, 13 * sizeof(ulong))) return null;

        var page = (long)info[10];
        var counts = (uint*)&info[11];
        return new KernelMemory
        {
            CommitTotalBytes = (long)info[1] * page,
            CommitLimitBytes = (long)info[2] * page,
            CommitPeakBytes = (long)info[3] * page,
            SystemCacheBytes = (long)info[6] * page,
            PagedPoolBytes = (long)info[8] * page,
            NonPagedPoolBytes = (long)info[9] * page,
            HandleCount = (int)counts[0],
            ProcessCount = (int)counts[1],
            ThreadCount = (int)counts[2],
        };
    }
}
