/*
 * Holds the per-drive state of one indexed volume: its index and node store, scan state and
 * failure details, record progress, bitmap counters, eviction bookkeeping and the last
 * classification and duplicate job. Most values are plain auto-properties with no synchronization;
 * only the preview and its builder go through volatile fields.
 */
using System;
using System.Threading;
using Reclaim.Indexer;
using Reclaim.Ipc;

namespace Reclaim.Service;

/// <summary>One indexed volume: its index, its scan state and progress, and what was last classified on it.</summary>
public sealed class VolumeSlot(char drive) {
    /// <summary>A hold on this volume: one holder at a time.</summary>
    public readonly SemaphoreSlim Gate = new(1, 1);
    ScanPreview? _preview;
    PreviewBuilder? _previewBuilder;

    public char Drive                    { get; } = drive;
    public VolumeIndex? Index            { get; set; }
    public IndexState State              { get; set; }
    public string Message                { get; set; } = string.Empty;
    public string? FailureKind           { get; set; }
    public string? FailureCause          { get; set; }
    public string? FailureDetail         { get; set; }
    public bool OsFixMissing             { get; set; }
    public long RecordsDone              { get; set; }
    public long RecordsTotal             { get; set; }
    public long BitmapAllocated          { get; set; }
    public DateTime BitmapReadUtc        { get; set; }
    public long BitmapChanges            { get; set; }

    /// <summary>
    /// The volatile read and write make a preview set on one thread visible to readers on other
    /// threads; no lock is taken here.
    /// </summary>
    public ScanPreview? Preview {
        get => Volatile.Read(ref _preview);
        set => Volatile.Write(ref _preview, value);
    }

    public PreviewBuilder? PreviewBuilder {
        get => Volatile.Read(ref _previewBuilder);
        set => Volatile.Write(ref _previewBuilder, value);
    }

    public DateTime PartialIndexAt       { get; set; } = DateTime.MinValue;
    /// <summary>
    /// Null while Index is null; it is read through Index each time, so replacing Index changes the
    /// store seen here.
    /// </summary>
    public NodeStore? Store => Index?.Store;
    public DateTime LastSyncUtc          { get; set; }
    public TimeSpan BuildElapsed         { get; set; }
    public long ChangesApplied           { get; set; }
    /// <summary>
    /// Starts at construction time and is refreshed only by Touch or a direct set.
    /// </summary>
    public DateTime LastAccessUtc        { get; set; } = DateTime.UtcNow;
    public long ResidentBytes            { get; set; }
    public int Evictions                 { get; set; }
    public Classification.Result Classified { get; set; }
    public DuplicateJob Duplicates       { get; } = new();
    public DateTime ClassifiedUtc        { get; set; }

    public void Touch() => LastAccessUtc = DateTime.UtcNow;

    /// <summary>The fraction of records done, between 0 and 1; 0 while the total is unknown.</summary>
    public double Progress => RecordsTotal <= 0 ? 0d : Math.Clamp((double)RecordsDone / RecordsTotal, 0d, 1d);
}
