using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Reclaim.Indexer;
using Reclaim.Ipc;

namespace Reclaim.Service;

/// <summary>
/// What a folder's files really occupy on the volume: their clusters, with an extent that
/// several files share (a ReFS block clone) counted once. The extents come from
/// FSCTL_GET_RETRIEVAL_POINTERS.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class PhysicalScan
{
    /// <summary>Files measured before the answer is cut short and marked capped.</summary>
    private const int MaxFiles = 100_000;

    /// <summary>Time spent before the answer is cut short and marked capped.</summary>
    private static readonly TimeSpan MaxTime = TimeSpan.FromSeconds(20);

    private const uint FsctlGetRetrievalPointers = 0x00090073;
    private const int ErrorMoreData = 234;
    private const int ErrorHandleEof = 38;

    /// <summary>The volume's cluster size; 4 KiB when the volume cannot say.</summary>
    public static long ClusterBytes(char drive)
        => GetDiskFreeSpaceW($"{drive}:\\", out var sectorsPerCluster, out var bytesPerSector, out _, out _)
            ? (long)sectorsPerCluster * bytesPerSector
            : 4096;

    /// <summary>
    /// Measures the files under <paramref name="folder"/>, entering a subfolder only when
    /// <paramref name="mayEnter"/> allows it. A file whose extents cannot be read is counted
    /// unreadable and taken at its allocated size.
    /// </summary>
    public static PhysicalResult Measure(NodeStore store, int folder, string folderPath, long clusterBytes,
        Func<int, string, bool> mayEnter)
    {
        var timer = Stopwatch.StartNew();
        var runs = new List<(long Cluster, long Count)>(1024);
        long allocated = 0, unreadBytes = 0;
        int files = 0, unreadable = 0;
        var capped = false;
        var pending = new Stack<(int Node, string Path)>();
        pending.Push((folder, folderPath));
        while (pending.Count > 0 && !capped)
        {
            var (directory, directoryPath) = pending.Pop();
            for (var child = store.FirstChild(directory); child != NodeStore.NoNode; child = store.NextSibling(child))
            {
                if (!store.InUse(child) || store.IsReparsePoint(child)) continue;
                var path = Path.Combine(directoryPath, store.NameString(child));
                if (store.IsDirectory(child))
                {
                    if (mayEnter(child, path)) pending.Push((child, path));
                    continue;
                }
                if (files >= MaxFiles || timer.Elapsed > MaxTime)
                {
                    capped = true;
                    break;
                }
                files++;
                allocated += store.Allocated(child);
                if (!CollectRuns(path, runs))
                {
                    unreadable++;
                    unreadBytes += store.Allocated(child);
                }
            }
        }
        return new PhysicalResult(allocated, Union(runs) * clusterBytes + unreadBytes, files, unreadable,
            (int)timer.ElapsedMilliseconds, capped);
    }

    /// <summary>
    /// Appends the file's extents, in clusters, to <paramref name="into"/>; sparse ranges hold
    /// none, and a file small enough to live in its record has none. False when unreadable.
    /// </summary>
    public static bool CollectRuns(string path, List<(long Cluster, long Count)> into)
    {
        // Attributes only: the extents can be asked of a file that is open elsewhere.
        using var file = CreateFileW(path, FileReadAttributes, FileShare.ReadWrite | FileShare.Delete, 0, FileMode.Open, 0, 0);
        if (file.IsInvalid) return false;

        var output = new byte[64 * 1024];
        long vcn = 0;
        while (true)
        {
            var ok = DeviceIoControl(file, FsctlGetRetrievalPointers, ref vcn, sizeof(long), output, output.Length, out _, 0);
            var error = ok ? 0 : Marshal.GetLastPInvokeError();
            if (!ok && error == ErrorHandleEof) return true;
            if (!ok && error != ErrorMoreData) return false;

            // RETRIEVAL_POINTERS_BUFFER: extent count, padding, starting VCN, then (next VCN, LCN) pairs.
            var extents = BitConverter.ToInt32(output, 0);
            var start = BitConverter.ToInt64(output, 8);
            for (var i = 0; i < extents; i++)
            {
                var next = BitConverter.ToInt64(output, 16 + i * 16);
                var lcn = BitConverter.ToInt64(output, 24 + i * 16);
                if (lcn >= 0) into.Add((lcn, next - start));
                start = next;
            }
            if (ok) return true;
            vcn = start;
        }
    }

    /// <summary>How many clusters the runs cover, an overlap counted once.</summary>
    public static long Union(List<(long Cluster, long Count)> runs)
    {
        var sorted = runs.OrderBy(r => r.Cluster).ToList();
        long covered = 0, end = long.MinValue;
        foreach (var (cluster, count) in sorted)
        {
            var runEnd = cluster + count;
            if (runEnd <= end) continue;
            covered += runEnd - Math.Max(cluster, end);
            end = runEnd;
        }
        return covered;
    }

    private const uint FileReadAttributes = 0x80;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceW(string root, out uint sectorsPerCluster, out uint bytesPerSector,
        out uint freeClusters, out uint totalClusters);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share, nint security,
        FileMode disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, ref long input, int inputBytes,
        byte[] output, int outputBytes, out int returned, nint overlapped);
}
