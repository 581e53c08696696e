using System.Buffers.Binary;

namespace Reclaim.Indexer.Ntfs;

/// <summary>
/// Attribute and index-entry decoding for MFT records. Pure over byte[]; the I/O (reading
/// non-resident attribute data off a volume) is a caller-supplied delegate so this stays testable.
/// </summary>
internal static class NtfsAttributes
{
    public const uint AttributeList = 0x20;
    public const uint Data = 0x80;
    public const uint IndexAllocation = 0xA0;
    public const uint Bitmap = 0xB0;
    public const uint End = 0xFFFFFFFF;

    public const uint MagicFile = 0x454C4946;     // "FILE"

    /// <summary>
    /// Walks the attributes of a FILE record and yields a copy of each, stopping at the end marker
    /// or at the first attribute whose length does not fit the record.
    /// </summary>
    public static IEnumerable<byte[]> Enumerate(byte[] record, int recordLength)
    {
        // The first-attribute offset lives at 0x14 and the used size at 0x18; a used size of zero
        // or one past the buffer falls back to the whole record length.
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(0x14));
        var usedSize = BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(0x18));
        var limit = usedSize > 0 && usedSize <= recordLength ? (int)usedSize : recordLength;

        // Eight bytes are needed to read both the type and the length, so a tail shorter than that
        // ends the walk.
        while (offset + 8 <= limit)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(offset)) == End) yield break;

            var length = BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(offset + 4));
            // A length under 16 or running past the limit ends the walk, so a zero length can
            // never loop forever.
            if (length < 16 || offset + length > limit) yield break;

            // The range copy means the caller gets its own bytes, independent of the record
            // buffer.
            yield return record[offset..(offset + (int)length)];
            offset += (int)length;
        }
    }

    /// <summary>
    /// Decodes the mapping pairs of a non-resident attribute ($DATA, $INDEX_ALLOCATION).
    /// </summary>
    public static bool TryDecodeMappingPairs(ReadOnlySpan<byte> attr, List<DataRun> into)
    {
        // Offset 32 holds the run-list offset; 34 bytes is the least that reaches it.
        if (attr.Length < 34) return false;
        var runOffset = BinaryPrimitives.ReadUInt16LittleEndian(attr[32..]);
        // Run data is only accepted from offset 64 onward and must start inside the attribute.
        if (runOffset < 64 || runOffset >= attr.Length) return false;
        // An attribute that decodes to no runs counts as a failure.
        return DataRuns.TryDecode(attr[runOffset..], into) && into.Count > 0;
    }

    /// <summary>
    /// Resident attribute content. Returns false when the header is short or the value does not lie
    /// within the attribute.
    /// </summary>
    public static bool TryGetResidentValue(ReadOnlySpan<byte> attr, out ReadOnlySpan<byte> value)
    {
        value = default;
        if (attr.Length < 24) return false;

        var valueLength = BinaryPrimitives.ReadUInt32LittleEndian(attr[16..]);
        var valueOffset = BinaryPrimitives.ReadUInt16LittleEndian(attr[20..]);
        // The sum is taken in long so a large length cannot wrap past the bound check.
        if (valueOffset < 24 || valueOffset + (long)valueLength > attr.Length) return false;

        value = attr.Slice(valueOffset, (int)valueLength);
        return true;
    }

    /// <summary>
    /// Segment references in an $ATTRIBUTE_LIST whose type matches (End enumerates all). Each
    /// reference is yielded once; record zero is never yielded.
    /// </summary>
    public static IEnumerable<uint> SegmentReferences(byte[] list, uint type)
    {
        var seen = new HashSet<uint>();
        var offset = 0;
        // 26 bytes is the smallest entry this reads: type, length, name length and the reference
        // at 16.
        while (offset + 26 <= list.Length)
        {
            var entryType = BinaryPrimitives.ReadUInt32LittleEndian(list.AsSpan(offset));
            var length = BinaryPrimitives.ReadUInt16LittleEndian(list.AsSpan(offset + 4));
            if (length < 26 || offset + length > list.Length) yield break;

            // Byte 6 is the name length, so a filtered match only accepts unnamed entries; End
            // takes every entry, named or not.
            if (type == End || (entryType == type && list[offset + 6] == 0))
            {
                // Only the low 48 bits are the record number; the top 16 are masked off, then the
                // cast keeps the low 32 bits.
                var target = (uint)(BinaryPrimitives.ReadUInt64LittleEndian(list.AsSpan(offset + 16)) & 0xFFFFFFFFFFFF);
                if (target != 0 && seen.Add(target))
                    yield return target;
            }

            offset += length;
        }
    }

    /// <summary>
    /// Reads a non-resident attribute's data by walking its run list, zero-filling sparse runs. The
    /// result is clamped to the logical length – the last cluster is only partly valid. Returns false
    /// for anything structurally off, including a logical length above maximumBytes, which keeps a
    /// corrupt header from becoming a large allocation.
    /// </summary>
    public static bool TryReadNonResident(NtfsBootSector boot, ReadOnlySpan<byte> attr,
        List<DataRun> runs, Func<byte[], long, int> readExact, long maximumBytes, out byte[] data)
    {
        data = null;
        if (attr.Length < 56) return false;

        // The logical length is at offset 48, which is why 56 bytes is the minimum.
        var logicalLength = BinaryPrimitives.ReadInt64LittleEndian(attr[48..]);
        if (logicalLength <= 0 || logicalLength > maximumBytes) return false;

        long clusterBytes = boot.BytesPerCluster;
        long allocated = 0;
        foreach (var run in runs)
        {
            if (allocated >= logicalLength) break;
            if (run.ClusterCount < 0) return false;
            // Ceiling division, e.g. 5000 bytes left with 4096-byte clusters needs 2 clusters.
            var neededClusters = (logicalLength - allocated + clusterBytes - 1) / clusterBytes;
            allocated += Math.Min(run.ClusterCount, neededClusters) * clusterBytes;
        }
        // This first pass only checks that the runs cover the logical length, before any buffer is
        // allocated or anything is read.
        if (allocated < logicalLength) return false;

        var buffer = new byte[logicalLength];
        long cursor = 0;
        foreach (var run in runs)
        {
            if (cursor >= logicalLength) break;
            if (run.ClusterCount < 0) return false;
            var neededClusters = (logicalLength - cursor + clusterBytes - 1) / clusterBytes;
            var runBytes = Math.Min(run.ClusterCount, neededClusters) * clusterBytes;
            // Take is what this run gives to the result; for the last run it is smaller than the
            // run.
            var take = (int)Math.Min(runBytes, logicalLength - cursor);
            // Sparse runs are skipped because the new buffer is already zero.
            if (run.IsSparse) { cursor += take; continue; }

            // The read is rounded up to whole sectors but never past the run, e.g. take 1000 with
            // 512-byte sectors reads 1024.
            var piece = new byte[Math.Min(runBytes, RoundUp(take, boot.BytesPerSector))];
            if (readExact(piece, run.Lcn * boot.BytesPerCluster) != piece.Length) return false;
            piece.AsSpan(0, take).CopyTo(buffer.AsSpan((int)cursor));
            cursor += take;
        }

        data = buffer;
        return true;
    }

    /// <summary>Rounds value up to a multiple of granularity.</summary>
    public static int RoundUp(int value, int granularity) => (value + granularity - 1) / granularity * granularity;
}
