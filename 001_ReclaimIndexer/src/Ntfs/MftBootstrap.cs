using System.Buffers.Binary;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Reclaim.Indexer.Ntfs;

/// <summary>
/// Reads MFT record 0 and builds the run map of $MFT. When record 0's own runs fall short of
/// the logical size, it follows the extension records named in its attribute list.
/// </summary>
public static class MftBootstrap
{
    /// <summary>
    /// Renders bytes both as printable ASCII (other bytes shown as '.') and as hex, so a bad
    /// signature can be read either way in an error message.
    /// </summary>
    private static string Describe(ReadOnlySpan<byte> bytes)
    {
        var sb = new StringBuilder("'");
        foreach (byte b in bytes) sb.Append(b >= 32 && b < 127 ? (char)b : '.');
        sb.Append("' ");
        foreach (byte b in bytes) sb.Append(b.ToString("X2"));
        return sb.ToString();
    }

    public sealed record Result(System.Collections.Generic.List<DataRun> Runs, long LogicalBytes,
        int ExtensionRecordsFollowed, long CoveredBytes)
    {
        /// <summary>True if the runs reach the logical size $MFT has on disk.</summary>
        public bool IsComplete => CoveredBytes >= LogicalBytes;

        /// <summary>How far short the map falls, in bytes.</summary>
        public long ShortfallBytes => Math.Max(0, LogicalBytes - CoveredBytes);

        /// <summary>
        /// Which records are in use, by record number, read from $MFT's $BITMAP.
        /// </summary>
        public byte[]? RecordBitmap { get; init; }
    }

    /// <summary>
    /// Reads MFT record 0 at the offset the boot sector gives and returns the run list of its
    /// unnamed $DATA, its logical size and the record bitmap.
    /// </summary>
    /// <remarks>
    /// Record 0 carries the run list and logical size of $MFT in its $DATA attribute, and one
    /// bit per record in its $BITMAP. When the runs found in record 0 fall short of the
    /// logical size, or no $BITMAP is found there, the extension records listed in its
    /// $ATTRIBUTE_LIST are read as well.
    /// </remarks>
    public static Result Resolve(SafeFileHandle volume, NtfsBootSector boot, Func<byte[], long, int> readExact)
    {
        int recordLength = boot.BytesPerFileRecord;
        // The buffer is rounded up to whole sectors because the volume is read in sector units;
        // only the first recordLength bytes are treated as the record.
        byte[] record0 = new byte[NtfsAttributes.RoundUp(recordLength, boot.BytesPerSector)];
        readExact(record0, boot.MftByteOffset);

        var span = record0.AsSpan(0, recordLength);
        // 0x454C4946 read little-endian is the ASCII bytes 'FILE', the signature every MFT record
        // starts with.
        if (BinaryPrimitives.ReadUInt32LittleEndian(span) != 0x454C4946)
        {
            throw new VolumeGeometryException(
                $"MFT record 0 does not start with 'FILE' (found {Describe(span[..4])}) — {boot}, record 0 at byte {boot.MftByteOffset:N0}.");
        }

        // Fixup must be undone before any attribute is parsed, or the last two bytes of each
        // sector still hold the signature instead of record data.
        if (!Fixup.Apply(span, boot.BytesPerSector))
        {
            throw new VolumeGeometryException(
                $"MFT record 0 failed its fixup check: {Fixup.Explain(span, boot.BytesPerSector)} — {boot}, record 0 at byte {boot.MftByteOffset:N0}.");
        }

        // Fragments are kept with their starting VCN so that extents found in record 0 and in
        // extension records can later be put in VCN order.
        var dataRuns = new System.Collections.Generic.List<(long Start, System.Collections.Generic.List<DataRun>)>(8);
        var bitmapRuns = new System.Collections.Generic.List<(long Start, System.Collections.Generic.List<DataRun>)>(4);
        long logicalBytes = 0;
        long bitmapLogical = 0;
        byte[]? bitmapResident = null;
        byte[]? dataResident = null;

        foreach (byte[] attribute in NtfsAttributes.Enumerate(record0, recordLength))
        {
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(attribute);
            bool nonResident = attribute[8] != 0;
            byte nameLength = attribute[9];

            if (type == 0x80 && nameLength == 0 && nonResident)
            {
                // The unnamed $DATA. Only the fragment starting at VCN 0 carries the logical size.
                long headVcn = BinaryPrimitives.ReadInt64LittleEndian(attribute[16..]);
                // The logical size at offset 48 exists only in the fragment whose starting VCN is
                // 0; the length check keeps the read inside the attribute header.
                if (headVcn == 0 && attribute.Length >= 0x38)
                {
                    logicalBytes = BinaryPrimitives.ReadInt64LittleEndian(attribute[48..]);
                }
                var runs = new System.Collections.Generic.List<DataRun>(32);
                // A fragment whose mapping pairs fail to decode is dropped rather than failing the
                // whole read.
                if (NtfsAttributes.TryDecodeMappingPairs(attribute, runs))
                {
                    dataRuns.Add((headVcn, runs));
                }
            }
            else if (type == 0xB0 && nameLength == 0)
            {
                // The unnamed $BITMAP: one bit per MFT record.
                if (nonResident)
                {
                    long headVcn = BinaryPrimitives.ReadInt64LittleEndian(attribute[16..]);
                    if (headVcn == 0 && attribute.Length >= 0x38)
                    {
                        bitmapLogical = BinaryPrimitives.ReadInt64LittleEndian(attribute[48..]);
                    }
                    var runs = new System.Collections.Generic.List<DataRun>(8);
                    if (NtfsAttributes.TryDecodeMappingPairs(attribute, runs))
                    {
                        bitmapRuns.Add((headVcn, runs));
                    }
                }
                else if (NtfsAttributes.TryGetResidentValue(attribute, out var value))
                {
                    bitmapResident = value.ToArray();
                    bitmapLogical = bitmapResident.Length;
                }
            }
            else if (type == 0x20)
            {
                // An $ATTRIBUTE_LIST, naming the extension records that hold further fragments.
                if (nonResident)
                {
                    var list = new System.Collections.Generic.List<DataRun>(8);
                    if (NtfsAttributes.TryDecodeMappingPairs(attribute, list))
                    {
                        // The attribute list is read with a 64 MiB cap; a failed read leaves
                        // dataResident as whatever TryReadNonResident set.
                        NtfsAttributes.TryReadNonResident(boot, attribute, list, readExact,
                            64L * 1024 * 1024, out var bytes);
                        dataResident = bytes;
                    }
                }
                else if (NtfsAttributes.TryGetResidentValue(attribute, out var value))
                {
                    dataResident = value.ToArray();
                }
            }
        }

        // Without a $DATA run list record 0 cannot locate the rest of $MFT, so there is nothing to
        // fall back on.
        if (dataRuns.Count == 0)
        {
            throw new VolumeGeometryException("MFT record 0 contains no usable $DATA run list.");
        }

        var runList = Assemble(dataRuns);
        int extensionRecords = 0;

        // Extension records are only read when record 0's own runs stop short of the logical
        // size or no $BITMAP was found. Each one is located through the map built so far, and
        // skipped when the map cannot reach it or it fails its checks.
        bool mapShort = Covered(runList, boot) < logicalBytes;
        bool needBitmap = bitmapRuns.Count == 0 && bitmapResident is null;

        if (dataResident is { Length: > 0 } && (mapShort || needBitmap))
        {
            var dataExtents = new System.Collections.Generic.List<(long Start, System.Collections.Generic.List<DataRun> Runs)>(8);
            var extRecord = new byte[NtfsAttributes.RoundUp(recordLength, boot.BytesPerSector)];

            // Each referenced record is read once, even when several list entries point at it.
            var extensions = new System.Collections.Generic.List<uint>(16);
            var seen = new System.Collections.Generic.HashSet<uint>();
            // $DATA references come first so that extensions holding further $DATA extents are
            // read before those needed only for $BITMAP.
            foreach (uint reference in NtfsAttributes.SegmentReferences(dataResident, 0x80))
            {
                if (seen.Add(reference)) extensions.Add(reference);
            }
            foreach (uint reference in NtfsAttributes.SegmentReferences(dataResident, 0xB0))
            {
                if (seen.Add(reference)) extensions.Add(reference);
            }

            foreach (uint reference in extensions)
            {
                // The offset is worked out from runList as built so far, which grows only after
                // the loop, so a record placed beyond record 0's own runs is skipped.
                if (!MftMap.TryDiskOffset(boot, runList, reference, out var offset)) continue;
                // A short read skips the record; it is not counted as followed.
                if (readExact(extRecord, offset) != extRecord.Length) continue;

                var espan = extRecord.AsSpan(0, recordLength);
                if (BinaryPrimitives.ReadUInt32LittleEndian(espan) != 0x454C4946) continue;
                if (!Fixup.Apply(espan, boot.BytesPerSector)) continue;

                foreach (byte[] attribute in NtfsAttributes.Enumerate(extRecord, recordLength))
                {
                    uint type = BinaryPrimitives.ReadUInt32LittleEndian(attribute);
                    // Only unnamed, non-resident $DATA and $BITMAP fragments are taken from
                    // extension records; everything else there is ignored.
                    if (!((type == 0x80 || type == 0xB0) && attribute[9] == 0 && attribute[8] != 0)) continue;

                    long headVcn = BinaryPrimitives.ReadInt64LittleEndian(attribute[16..]);
                    var runs = new System.Collections.Generic.List<DataRun>(32);
                    if (!NtfsAttributes.TryDecodeMappingPairs(attribute, runs)) continue;

                    if (type == 0xB0)
                    {
                        if (headVcn == 0 && attribute.Length >= 0x38)
                        {
                            bitmapLogical = BinaryPrimitives.ReadInt64LittleEndian(attribute[48..]);
                        }
                        bitmapRuns.Add((headVcn, runs));
                    }
                    else if (headVcn != 0)
                    {
                        // A further $DATA extent. A second head at VCN 0 is ignored.
                        dataExtents.Add((headVcn, runs));
                    }
                }
                // Counts records that passed the signature and fixup checks, whether or not they
                // added any fragment.
                extensionRecords++;
            }

            if (dataExtents.Count > 0)
            {
                dataRuns.AddRange(dataExtents);
                // Assemble keeps the first fragment per starting VCN, so a duplicate extent read
                // from an extension record never replaces one from record 0.
                runList = Assemble(dataRuns);
            }
        }

        // A resident $BITMAP is inside record 0 and needed nothing else to read; a
        // non-resident one is read straight off the volume.
        bitmapResident ??= ReadRecordBitmap(boot, bitmapRuns, bitmapLogical, readExact);

        // CoveredBytes is taken from the final run list, so IsComplete shows whether the
        // extensions closed the gap.
        return new Result(runList, logicalBytes, extensionRecords, Covered(runList, boot))
        {
            RecordBitmap = bitmapResident,
        };
    }

    /// <summary>
    /// Reads the whole of $MFT's $BITMAP: one bit per record, set while the record is live.
    /// </summary>
    /// <remarks>
    /// The extents are read in full, sparse ones left as zeros, and the result is cut to the
    /// logical length. Returns null when there are no fragments, the logical length is out
    /// of range, the extents do not reach it, or a read comes back short.
    /// </remarks>
    private static byte[]? ReadRecordBitmap(NtfsBootSector boot,
        System.Collections.Generic.List<(long Start, System.Collections.Generic.List<DataRun> Runs)> fragments,
        long logicalBytes, Func<byte[], long, int> readExact)
    {
        // The 256 MiB cap keeps the int cast and allocation below within range; at one bit per
        // record that is about 2.1 billion records.
        if (fragments.Count == 0 || logicalBytes <= 0 || logicalBytes > 256L * 1024 * 1024)
        {
            return null;
        }
        var assembled = Assemble(fragments);
        long covered = Covered(assembled, boot);
        if (covered < logicalBytes)
        {
            return null;
        }

        var buffer = new byte[(int)logicalBytes];
        int position = 0;
        foreach (var run in assembled)
        {
            if (position >= buffer.Length) break;
            // A negative cluster count would make the sizes below negative, so the whole bitmap is
            // given up.
            if (run.ClusterCount < 0) return null;

            int remaining = buffer.Length - position;
            // Clusters are rounded up so a partial last cluster is still read; with 4096-byte
            // clusters and 5000 bytes remaining, 2 clusters (8192 bytes) are read and 5000 kept.
            long neededClusters = (remaining + (long)boot.BytesPerCluster - 1) / boot.BytesPerCluster;
            long clusters = Math.Min(run.ClusterCount, neededClusters);
            int bytes = (int)(clusters * boot.BytesPerCluster);
            int take = Math.Min(bytes, remaining);
            if (run.IsSparse)
            {
                // Sparse runs have no clusters on disk; the buffer already holds zeros there, so
                // only the position moves on.
                position += take;
                continue;
            }
            var part = new byte[bytes];
            // Reading whole clusters into a separate buffer keeps reads cluster-aligned even when
            // only part of the last cluster is wanted.
            if (readExact(part, run.Lcn * boot.BytesPerCluster) != bytes) return null;
            part.AsSpan(0, take).CopyTo(buffer.AsSpan(position));
            position += take;
        }
        if (position < buffer.Length) return null;
        return buffer;
    }

    /// <summary>
    /// Concatenates fragments by VCN, keeping only the first fragment for each starting VCN.
    /// </summary>
    private static System.Collections.Generic.List<DataRun> Assemble(
        System.Collections.Generic.List<(long Start, System.Collections.Generic.List<DataRun> Runs)> fragments)
    {
        // GroupBy keeps the first-added fragment per starting VCN; later duplicates are dropped
        // before ordering.
        var ordered = fragments.GroupBy(f => f.Start).Select(g => g.First()).OrderBy(f => f.Start).ToList();
        var runs = new System.Collections.Generic.List<DataRun>(ordered.Sum(f => f.Runs.Count));
        foreach (var fragment in ordered) runs.AddRange(fragment.Runs);
        return runs;
    }

    /// <summary>How many bytes a run list reaches.</summary>
    private static long Covered(System.Collections.Generic.List<DataRun> runs, NtfsBootSector boot)
    {
        long sum = 0;
        foreach (var r in runs) sum += r.ClusterCount;
        return sum * boot.BytesPerCluster;
    }
}
