namespace Reclaim.Ipc;

/// <summary>One row of a table listing.</summary>
public readonly record struct EntryDto(
    int NodeId,
    string Name,
    long Allocated,
    long Logical,
    long Reclaimable,
    int Files,
    int Directories,
    long LastWriteFileTime,
    long NewestWriteFileTime,
    long PathHash,
    EntryFlags Flags);
