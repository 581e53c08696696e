using System.Buffers.Binary;
using Microsoft.Win32.SafeHandles;

namespace Reclaim.Indexer.Ntfs;

public enum FetchStatus { Live, Free, Unreadable }

/// <summary>
/// One record as a refresh applies it. <c>default</c> is a record that is not live, which removes its node.
/// The sizes are summed as the scan sums them: logical is the unnamed $DATA, allocated adds named streams
/// and indexes, extension records included.
/// </summary>
public readonly record struct FetchedRecord
{
    public bool IsLiveBaseRecord { get; init; }
    public RecordFlags Flags { get; init; }

    /// <summary>The parent's record number, or -1 when the record names none.</summary>
    public int ParentRecordNumber { get; init; }
    public long LogicalBytes { get; init; }
    public long AllocatedBytes { get; init; }
    public long LastWriteFileTime { get; init; }
    public ushort HardLinkCount { get; init; }
    public uint SecurityId { get; init; }
}

/// <summary>
/// Reads single MFT records through the volume handle: locates each through the <see cref="MftMap"/>, fixes it
/// up and parses it, and folds in the extension records its attribute list names. Not thread-safe, except
/// <see cref="TryReadRaw"/>, which reads into a buffer of its own each time.
/// </summary>
public sealed class MftRecordFetcher
{
    private readonly SafeFileHandle _volume;
    private readonly MftMap _map;
    private readonly ParseContext _context;
    private readonly int _recordSize;
    private readonly byte[] _record, _extension;
    private readonly char[] _name = new char[255];
    private int _nameLength;

    public MftRecordFetcher(SafeFileHandle volume, MftMap map)
    {
        _volume = volume;
        _map = map;
        _context = new ParseContext { BytesPerSector = map.Boot.BytesPerSector, BytesPerCluster = map.Boot.BytesPerCluster };
        _recordSize = map.Boot.BytesPerFileRecord;
        _record = new byte[NtfsAttributes.RoundUp(_recordSize, map.Boot.BytesPerSector)];
        _extension = new byte[_record.Length];
    }

    /// <summary>The name of the record fetched last; empty when it had none or was not live.</summary>
    public ReadOnlySpan<char> LastName => _name.AsSpan(0, _nameLength);

    public long ReadCount { get; private set; }

    /// <summary>Records not read because they lie past the MFT's allocated length.</summary>
    public long ShortCircuitedByAllocatedLength { get; private set; }

    /// <summary>Records are always read from the raw volume, never through the filesystem.</summary>
    public bool UsingFilesystemReads => false;

    /// <summary>Reads that fell back to the raw volume; none, as every read is raw.</summary>
    public long RawFallbackReads => 0;

    /// <summary>Records whose attribute list, or an extension record it names, could not be read.</summary>
    public long IncompleteAttributeLists { get; private set; }
    public long Unreadable { get; private set; }

    public FetchStatus TryFetch(int record, out FetchedRecord parsed)
    {
        parsed = default;
        _nameLength = 0;
        if (record < 0 || (long)record * _recordSize >= _map.CoveredBytes)
        {
            ShortCircuitedByAllocatedLength++;
            return FetchStatus.Unreadable;
        }
        if (!TryRead(record, _record))
        {
            Unreadable++;
            return FetchStatus.Unreadable;
        }

        var outcome = MftRecordParser.TryParse(_record.AsSpan(0, _recordSize), _context, out var found);
        // A record that was never written holds no FILE signature: it is simply free.
        if (outcome == MftRecordParser.ParseOutcome.NotAFileRecord) return FetchStatus.Free;
        if (outcome != MftRecordParser.ParseOutcome.Ok)
        {
            Unreadable++;
            return FetchStatus.Unreadable;
        }
        if (!found.InUse || found.IsExtensionRecord) return FetchStatus.Free;

        long logical = found.DataLogicalBytes;
        long allocated = found.DataAllocatedBytes + found.AdsAllocatedBytes + found.IndexAllocatedBytes;
        uint parent = found.ParentRecordNumber;
        found.Name.CopyTo(_name);
        _nameLength = found.Name.Length;
        if ((found.Flags & RecordFlags.HasAttributeList) != 0)
            FollowAttributeList(record, ref logical, ref allocated, ref parent);

        parsed = new FetchedRecord
        {
            IsLiveBaseRecord = true,
            Flags = found.Flags,
            ParentRecordNumber = parent == uint.MaxValue ? -1 : (int)parent,
            LogicalBytes = logical,
            AllocatedBytes = allocated,
            LastWriteFileTime = found.LastWriteFileTime,
            HardLinkCount = found.HardLinkCount,
            SecurityId = found.SecurityId,
        };
        return FetchStatus.Live;
    }

    /// <summary>One record's bytes, fixed up; false when it cannot be read or fails its fixup.</summary>
    public bool TryReadRaw(int record, out byte[] bytes)
    {
        bytes = new byte[_record.Length];
        return record >= 0 && TryRead(record, bytes)
            && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == NtfsAttributes.MagicFile
            && Fixup.Apply(bytes.AsSpan(0, _recordSize), _context.BytesPerSector);
    }

    /// <summary>
    /// Adds what the extension records hold for <paramref name="record"/>, as the scan's deferrals do: their
    /// bytes, and their name where the base record has none.
    /// </summary>
    private void FollowAttributeList(int record, ref long logical, ref long allocated, ref uint parent)
    {
        byte[]? list = null;
        foreach (var attribute in NtfsAttributes.Enumerate(_record, _recordSize))
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(attribute) != NtfsAttributes.AttributeList) continue;
            if (attribute[8] == 0)
            {
                if (NtfsAttributes.TryGetResidentValue(attribute, out var value)) list = value.ToArray();
            }
            else
            {
                var runs = new List<DataRun>(4);
                if (NtfsAttributes.TryDecodeMappingPairs(attribute, runs))
                    NtfsAttributes.TryReadNonResident(_map.Boot, attribute, runs,
                        (buffer, offset) => MftReader.ReadExact(_volume, buffer, offset), 16L * 1024 * 1024, out list);
            }
        }

        bool complete = list is not null;
        foreach (uint reference in list is null ? [] : NtfsAttributes.SegmentReferences(list, NtfsAttributes.End))
        {
            if (reference == record) continue;
            if (!TryRead((int)reference, _extension)
                || MftRecordParser.TryParse(_extension.AsSpan(0, _recordSize), _context, out var extension)
                    != MftRecordParser.ParseOutcome.Ok
                || !extension.InUse || extension.BaseRecordNumber != record)
            {
                complete = false;
                continue;
            }
            logical += extension.DataLogicalBytes;
            allocated += extension.DataAllocatedBytes + extension.AdsAllocatedBytes + extension.IndexAllocatedBytes;
            if (parent == uint.MaxValue && extension.ParentRecordNumber != uint.MaxValue && !extension.Name.IsEmpty)
            {
                parent = extension.ParentRecordNumber;
                extension.Name.CopyTo(_name);
                _nameLength = extension.Name.Length;
            }
        }
        if (!complete) IncompleteAttributeLists++;
    }

    private bool TryRead(int record, byte[] into)
    {
        if (!_map.TryDiskOffset(record, out long offset)) return false;
        ReadCount++;
        return MftReader.ReadExact(_volume, into, offset) == into.Length;
    }
}
