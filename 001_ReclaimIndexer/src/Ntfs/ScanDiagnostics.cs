namespace Reclaim.Indexer.Ntfs;

/// <summary>What a scan met on its way: records it skipped and why, and what it had to follow.</summary>
public sealed class ScanDiagnostics
{
    public long MftExtensionRecordsFollowed { get; set; }
    public long RunCoverageShortfallBytes { get; set; }
    public long NamesAdopted { get; set; }
    public long NotFileRecords { get; set; }
    public long BadFixups { get; set; }
    public long BadFixupsInUse { get; set; }
    public long CorruptRecords { get; set; }

    /// <summary>Why the first record that failed its fixup failed it.</summary>
    public string? FirstBadFixup { get; set; }
    public long Malformed { get; set; }
    public long Deleted { get; set; }
    public long ExtensionRecords { get; set; }
    public long AttributeListRecords { get; set; }
    public long OutOfRange { get; set; }
    public long MissingParent { get; set; }
    public long RecordNumberMismatch { get; set; }
}
