using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Reclaim.Indexer.Ntfs;

/// <summary>
/// What the index keeps of a record, one byte per node. Any record that exists has a nonzero byte.
/// </summary>
[Flags]
public enum RecordFlags : byte
{
    None = 0,
    InUse = 1,
    Directory = 2,
    ReparsePoint = 4,
    Compressed = 8,
    Sparse = 16,
    Offline = 32,
    HasAttributeList = 64,

    /// <summary>A walked directory whose whole subtree has been listed, so its roll-up is complete.</summary>
    Settled = 128,

    /// <summary>The name the service's preview rows read <see cref="Settled"/> by.</summary>
    RollupComplete = Settled,
}

/// <summary>The volume geometry a parser needs. One per worker; parsers share no context state.</summary>
public sealed class ParseContext
{
    public int BytesPerSector { get; init; }
    public int BytesPerCluster { get; init; }

    /// <summary>The runs of the attribute being measured, reused from one to the next.</summary>
    internal List<DataRun> Runs { get; } = new(16);
}

/// <summary>
/// One parsed FILE record. <see cref="Name"/> points into the record buffer, so it is valid only while
/// that buffer is.
/// </summary>
public readonly ref struct ParsedRecord
{
    public RecordFlags Flags { get; init; }

    /// <summary>The number the record stores for itself; 0 where the format has none.</summary>
    public uint RecordNumber { get; init; }
    public bool InUse { get; init; }
    public bool IsDirectory { get; init; }
    public bool IsExtensionRecord { get; init; }
    public uint BaseRecordNumber { get; init; }

    /// <summary>The parent directory's record number, or <see cref="uint.MaxValue"/> when the record
    /// carries no $FILE_NAME.</summary>
    public uint ParentRecordNumber { get; init; }
    public ReadOnlySpan<char> Name { get; init; }

    /// <summary>Logical size of the unnamed $DATA stream.</summary>
    public long DataLogicalBytes { get; init; }
    public long DataAllocatedBytes { get; init; }

    /// <summary>Clusters held by named $DATA streams.</summary>
    public long AdsAllocatedBytes { get; init; }
    public long IndexAllocatedBytes { get; init; }
    public long LastWriteFileTime { get; init; }
    public ushort HardLinkCount { get; init; }
    public uint SecurityId { get; init; }
}

/// <summary>
/// Parses one MFT FILE record: applies its fixup in place, reads the header, $STANDARD_INFORMATION, the
/// preferred $FILE_NAME, and sums the sizes of its streams and indexes.
/// </summary>
/// <remarks>
/// Each segment of a non-resident attribute adds the clusters its runs hold, and the first segment (VCN 0)
/// the stream's logical size, wherever the segments live, so an attribute split over extension records is
/// counted once. Resident streams occupy no clusters and add only to the logical size.
/// </remarks>
public static class MftRecordParser
{
    public enum ParseOutcome { Ok, NotAFileRecord, BadFixup, Corrupt, Malformed }

    private const uint StandardInformation = 0x10;
    private const uint FileName = 0x30;

    // $STANDARD_INFORMATION file attributes carried into RecordFlags.
    private const uint AttributeSparse = 0x200, AttributeReparsePoint = 0x400;
    private const uint AttributeCompressed = 0x800, AttributeOffline = 0x1000;

    /// <summary>The node flags a file's attributes carry, as $STANDARD_INFORMATION and a directory listing give them.</summary>
    internal static RecordFlags FlagsOf(uint attributes)
    {
        var flags = RecordFlags.None;
        if ((attributes & AttributeReparsePoint) != 0) flags |= RecordFlags.ReparsePoint;
        if ((attributes & AttributeCompressed) != 0) flags |= RecordFlags.Compressed;
        if ((attributes & AttributeSparse) != 0) flags |= RecordFlags.Sparse;
        if ((attributes & AttributeOffline) != 0) flags |= RecordFlags.Offline;
        return flags;
    }

    public static ParseOutcome TryParse(Span<byte> record, ParseContext context, out ParsedRecord parsed)
    {
        parsed = default;
        if (record.Length < 0x30 || BinaryPrimitives.ReadUInt32LittleEndian(record) != NtfsAttributes.MagicFile)
            return ParseOutcome.NotAFileRecord;

        ushort header = BinaryPrimitives.ReadUInt16LittleEndian(record[0x16..]);
        var flags = (header & 1) != 0 ? RecordFlags.InUse : RecordFlags.None;
        if (!Fixup.Apply(record, context.BytesPerSector))
        {
            // The header's in-use bit as found on disk, for the caller's counts.
            parsed = new ParsedRecord { Flags = flags };
            return ParseOutcome.BadFixup;
        }

        int first = BinaryPrimitives.ReadUInt16LittleEndian(record[0x14..]);
        var used = BinaryPrimitives.ReadUInt32LittleEndian(record[0x18..]);
        if (first < 0x30 || first + 8 > record.Length || used > record.Length || used < first + 4)
            return ParseOutcome.Corrupt;

        bool inUse = (header & 1) != 0;
        ulong baseReference = BinaryPrimitives.ReadUInt64LittleEndian(record[0x20..]) & 0xFFFF_FFFF_FFFF;
        // NTFS 3.1 stores the record's own number at 0x2C, ahead of an update sequence moved to 0x30.
        uint recordNumber = BinaryPrimitives.ReadUInt16LittleEndian(record[4..]) >= 0x30
            ? BinaryPrimitives.ReadUInt32LittleEndian(record[0x2C..])
            : 0;
        if (!inUse)
        {
            parsed = new ParsedRecord { Flags = flags, RecordNumber = recordNumber };
            return ParseOutcome.Ok;
        }
        if ((header & 2) != 0) flags |= RecordFlags.Directory;

        long dataLogical = 0, dataAllocated = 0, adsAllocated = 0, indexAllocated = 0, lastWrite = 0;
        uint securityId = 0, parent = uint.MaxValue;
        int nameRank = -1;
        ReadOnlySpan<char> name = default;

        int offset = first;
        while (true)
        {
            if (offset + 4 > used) return ParseOutcome.Malformed;
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(record[offset..]);
            if (type == NtfsAttributes.End) break;
            if (offset + 16 > used) return ParseOutcome.Malformed;
            int length = BinaryPrimitives.ReadInt32LittleEndian(record[(offset + 4)..]);
            if (length < 16 || offset + (long)length > used) return ParseOutcome.Malformed;
            var attribute = record.Slice(offset, length);
            offset += length;

            if (type == NtfsAttributes.AttributeList)
            {
                flags |= RecordFlags.HasAttributeList;
                continue;
            }
            bool nonResident = attribute[8] != 0;
            bool named = attribute[9] != 0;
            if (nonResident)
            {
                if (type != NtfsAttributes.Data && type != NtfsAttributes.IndexAllocation) continue;
                if (length < 0x40) return ParseOutcome.Malformed;
                // The clusters this segment really holds: holes (sparse or compressed away) hold none,
                // whatever the header's allocated size says, as $BadClus's volume-sized hole shows.
                int pairs = BinaryPrimitives.ReadUInt16LittleEndian(attribute[0x20..]);
                context.Runs.Clear();
                if (pairs < 0x40 || pairs >= length || !DataRuns.TryDecode(attribute[pairs..], context.Runs))
                    return ParseOutcome.Malformed;
                long clusters = 0;
                foreach (var run in context.Runs)
                    if (!run.IsSparse) clusters += run.ClusterCount;
                long allocated = clusters * context.BytesPerCluster;

                if (type == NtfsAttributes.IndexAllocation) indexAllocated += allocated;
                else if (named) adsAllocated += allocated;
                else
                {
                    dataAllocated += allocated;
                    // Only the segment that starts at VCN 0 carries the stream's size.
                    if (BinaryPrimitives.ReadInt64LittleEndian(attribute[16..]) == 0)
                        dataLogical += BinaryPrimitives.ReadInt64LittleEndian(attribute[0x30..]);
                }
                continue;
            }

            if (type != StandardInformation && type != FileName && !(type == NtfsAttributes.Data && !named)) continue;
            if (!NtfsAttributes.TryGetResidentValue(attribute, out var value)) return ParseOutcome.Malformed;

            if (type == NtfsAttributes.Data)
            {
                dataLogical += value.Length;
            }
            else if (type == StandardInformation)
            {
                if (value.Length < 0x24) return ParseOutcome.Malformed;
                lastWrite = BinaryPrimitives.ReadInt64LittleEndian(value[0x08..]);
                uint attributes = BinaryPrimitives.ReadUInt32LittleEndian(value[0x20..]);
                flags |= FlagsOf(attributes);
                // The security id exists only in the 72-byte form NTFS 3.0 introduced.
                if (value.Length >= 0x38) securityId = BinaryPrimitives.ReadUInt32LittleEndian(value[0x34..]);
            }
            else
            {
                if (value.Length < 0x42 || 0x42 + value[0x40] * 2 > value.Length) return ParseOutcome.Malformed;
                // A DOS-only (8.3) name is kept only while there is no other; of the rest the first wins.
                int rank = value[0x41] == 2 ? 0 : 1;
                if (rank <= nameRank) continue;
                nameRank = rank;
                parent = (uint)(BinaryPrimitives.ReadUInt64LittleEndian(value) & 0xFFFF_FFFF_FFFF);
                name = MemoryMarshal.Cast<byte, char>(value.Slice(0x42, value[0x40] * 2));
            }
        }

        parsed = new ParsedRecord
        {
            Flags = flags,
            RecordNumber = recordNumber,
            InUse = true,
            IsDirectory = (flags & RecordFlags.Directory) != 0,
            IsExtensionRecord = baseReference != 0,
            BaseRecordNumber = (uint)baseReference,
            ParentRecordNumber = parent,
            Name = name,
            DataLogicalBytes = dataLogical,
            DataAllocatedBytes = dataAllocated,
            AdsAllocatedBytes = adsAllocated,
            IndexAllocatedBytes = indexAllocated,
            LastWriteFileTime = lastWrite,
            HardLinkCount = BinaryPrimitives.ReadUInt16LittleEndian(record[0x12..]),
            SecurityId = securityId,
        };
        return ParseOutcome.Ok;
    }
}
