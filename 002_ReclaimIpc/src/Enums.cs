namespace Reclaim.Ipc;

// The wire enums both ends compile from. Where the window and the service name one value
// differently, both names stand for it, the service's first.

/// <summary>Request opcode; a reply carries its request's opcode, a refusal <see cref="Error"/>.</summary>
public enum Opcode : ushort
{
    Hello = 1, ListVolumes, OpenIndex, Reindex, GetChildren, GetPath, GetStatus, ResolvePath, Search,
    Findings, ShadowCopies, Duplicates, Category, GetSubtree, PhysicalSize, Owners, DiskHealth,
    ListByExtension, Forget,
    LargestChildren = GetChildren,
    Error = 0xFFFF,
}

public enum ErrorCode : ushort
{
    None = 0, UnknownOpcode, ProtocolVersion, BadPath, NotIndexed, VolumeNotReady, Unavailable, AccessDenied, Internal,
    ReadingIndex = Unavailable, NoVolume = Unavailable,
}

public enum IndexState : byte
{
    NotIndexed = 0, Building, Ready, ReadyNoJournal, Failed, Retired, Swapping, Rebuilding,
    Reading = Building, Indexing = Building, ReadingIndex = Building,
    Stale = ReadyNoJournal, Loaded = ReadyNoJournal,
    Live = Ready,
    Unloaded = NotIndexed,
}

[Flags]
public enum EntryFlags : byte
{
    None = 0, IsDirectory = 1, IsReparsePoint = 2, RollupPartial = 4, IsCompressed = 8, IsSparse = 16,
    IsOffline = 32, IsHardLinked = 64, AccessDenied = 128,
    Directory = IsDirectory, Folder = IsDirectory, Link = IsReparsePoint,
}

public enum DuplicateState : byte { Idle = 0, Running, Done, Failed, Err = Failed }

/// <summary>Children order; the service sorts any value it does not know by allocated size.</summary>
public enum SortBy : byte
{
    Allocated = 0, Logical = 1, Files = 2, Modified = 3, Name = 4, Kind = 5, Smallest = 6,
    Size = Allocated, FilesFirst = Files,
}

/// <summary>Category question; the names are kept in saved views.</summary>
public enum Category : byte
{
    Stale = 0, Large, Empty, Findings,
    NeverOpened = Stale, Grew = Large, EmptyFolders = Empty, BuildArtifacts = Findings, Regenerable = Findings,
}
