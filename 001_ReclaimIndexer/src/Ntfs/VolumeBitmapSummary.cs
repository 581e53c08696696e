using System.Numerics;
using System.Runtime.InteropServices;
using Reclaim.Indexer.Native;

namespace Reclaim.Indexer.Ntfs;

/// <summary>
/// Cluster counts taken from the volume bitmap, with the byte totals derived from them.
/// </summary>
public sealed record VolumeBitmapSummary
{
    public required long TotalClusters { get; init; }
    public required long AllocatedClusters { get; init; }
    public required int BytesPerCluster { get; init; }
    public required int Requests { get; init; }

    public long TotalBytes => TotalClusters * BytesPerCluster;
    public long AllocatedBytes => AllocatedClusters * BytesPerCluster;
    /// <summary>
    /// Free bytes are whatever the total has beyond the allocated bytes.
    /// </summary>
    public long FreeBytes => TotalBytes - AllocatedBytes;

    private const uint FsctlGetVolumeBitmap = 0x9006F;
    private const int ErrorMoreData = 234;

    /// <summary>
    /// Reads the volume's allocation bitmap through its handle with FSCTL_GET_VOLUME_BITMAP, a buffer at a
    /// time, and counts the set bits as allocated clusters. The cluster size comes from the boot sector.
    /// </summary>
    public static unsafe VolumeBitmapSummary Read(char drive)
    {
        using var volume = Win32.OpenVolume(drive);
        var boot = new byte[4096];
        MftReader.ReadExact(volume, boot, 0);
        var bytesPerCluster = NtfsBootSector.Parse(boot).BytesPerCluster;
        var buffer = new byte[1 << 20];

        long start = 0, total = 0, allocated = 0;
        int requests = 0;
        bool more;
        do
        {
            int returned;
            fixed (byte* output = buffer)
            {
                requests++;
                more = !Win32.DeviceIoControl(volume, FsctlGetVolumeBitmap, &start, sizeof(long), output, buffer.Length,
                    out returned, 0);
            }
            if (more && Marshal.GetLastPInvokeError() != ErrorMoreData) throw Win32.Failure("Reading the volume bitmap");

            // VOLUME_BITMAP_BUFFER: the starting cluster, the clusters from there to the end, then one bit each.
            var first = BitConverter.ToInt64(buffer, 0);
            var remaining = BitConverter.ToInt64(buffer, 8);
            total = first + remaining;
            var bits = Math.Min(remaining, (returned - 16) * 8L);
            var whole = buffer.AsSpan(16, (int)(bits / 8));
            foreach (var word in MemoryMarshal.Cast<byte, ulong>(whole)) allocated += BitOperations.PopCount(word);
            foreach (var octet in whole[(whole.Length & ~7)..]) allocated += BitOperations.PopCount(octet);
            // Bits past the last cluster are not clusters.
            if (bits % 8 != 0) allocated += BitOperations.PopCount(buffer[16 + whole.Length] & ((1u << (int)(bits % 8)) - 1));
            start = first + bits;
        } while (more);

        return new VolumeBitmapSummary
        {
            TotalClusters = total,
            AllocatedClusters = allocated,
            BytesPerCluster = bytesPerCluster,
            Requests = requests,
        };
    }
}
