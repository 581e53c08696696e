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
}
