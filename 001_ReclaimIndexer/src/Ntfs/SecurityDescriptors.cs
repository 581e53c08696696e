using System.Buffers.Binary;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Reclaim.Indexer.Ntfs;

/// <summary>
/// Reads the owner SIDs of the volume's security descriptors from the $Secure:$SDS stream.
/// </summary>
public static class SecurityDescriptors
{
    // A $SDS entry's leading header (Hash+SecurityId+Offset+Length = 0x14 bytes); entries are
    // 16-byte aligned.
    private const int HeaderBytes = 20;
    /// <summary>
    /// Empty headers jump to the next multiple of this size.
    /// </summary>
    private const int BlockBytes = 0x40000; // $SDS is laid out in blocks of this size
    private const long MaxStreamBytes = 512L * 1024 * 1024; // upper bound on the $SDS stream
    private const int SecureRecord = 9; // $Secure

    /// <summary>
    /// Maps each live security id in $SDS to its owner SID. Returns null when the stream cannot be
    /// read or does not decode as expected.
    /// </summary>
    public static Dictionary<uint, string>? TryReadOwners(SafeFileHandle volume, NtfsBootSector boot,
        MftRecordFetcher fetcher)
    {
        var image = TryReadSds(volume, boot, fetcher);
        if (image == null) return null;

        // Only a descriptor whose own header gives its own position is live; stale headers
        // elsewhere in the stream are skipped.
        var owners = new Dictionary<uint, string>(4096);
        var cursor = 0;
        // The scan stops when a full header no longer fits.
        while (cursor + HeaderBytes <= image.Length)
        {
            var span = image.AsSpan(cursor);
            var id = BinaryPrimitives.ReadUInt32LittleEndian(span[4..]);
            var entryOffset = BinaryPrimitives.ReadInt64LittleEndian(span[8..]);
            var entryLength = BinaryPrimitives.ReadInt32LittleEndian(span[16..]);
            if (entryLength < HeaderBytes || id == 0)
            {
                // An empty header skips to the next block rather than ending the scan.
                cursor = (cursor / BlockBytes + 1) * BlockBytes;
                continue;
            }
            // A repeated id keeps its first live descriptor.
            if (entryOffset == cursor && cursor + entryLength <= image.Length && !owners.ContainsKey(id))
            {
                var owner = OwnerSid(image.AsSpan(cursor + HeaderBytes, entryLength - HeaderBytes));
                if (owner != null) owners[id] = owner;
            }
            // Entries are padded to 16 bytes, e.g. a length of 0x5C moves 0x60.
            cursor += (entryLength + 15) & ~15;
        }
        return owners;
    }

    /// <summary>The owner SID of one self-relative SECURITY_DESCRIPTOR, as S-1-… text, or null
    /// when it does not decode.</summary>
    public static string? OwnerSid(ReadOnlySpan<byte> descriptor)
    {
        // SECURITY_DESCRIPTOR_RELATIVE header: Revision(1), Sbz1(1), Control(2), OffsetOwner(4), ...
        if (descriptor.Length < HeaderBytes) return null;
        var ownerOffset = BinaryPrimitives.ReadInt32LittleEndian(descriptor[4..]);
        // Eight bytes at the owner offset are needed for the SID's fixed part.
        if (ownerOffset <= 0 || ownerOffset + 8 > descriptor.Length) return null;

        var sid = descriptor[ownerOffset..];
        var revision = sid[0];
        var subAuthorityCount = sid[1];
        // Only revision 1 is accepted, with at most 15 sub-authorities, and all of them must fit.
        if (revision != 1 || subAuthorityCount > 15 || 8 + subAuthorityCount * 4 > sid.Length) return null;

        // IdentifierAuthority is six big-endian bytes.
        ulong authority = 0;
        for (var i = 2; i < 8; i++) authority = (authority << 8) | sid[i];

        var sb = new StringBuilder(64).Append("S-1-").Append(authority);
        for (var i = 0; i < subAuthorityCount; i++)
            sb.Append('-').Append(BinaryPrimitives.ReadUInt32LittleEndian(sid[(8 + i * 4)..]));
        return sb.ToString();
    }

    /// <summary>Reassembles $SDS from its $DATA segments, following the $Secure record's attribute
    /// list when segments live in extension records.</summary>
    private static byte[]? TryReadSds(SafeFileHandle volume, NtfsBootSector boot, MftRecordFetcher fetcher)
    {
        if (!fetcher.TryReadRaw(SecureRecord, out var record)) return null;

        var recordSize = boot.BytesPerFileRecord;
        var segments = new List<(long From, byte[] Attribute)>();
        // This stays null when the record has no list, or when reading a non-resident list fails.
        byte[] inlineList = null;
        foreach (var a in NtfsAttributes.Enumerate(record, recordSize))
        {
            var type = BinaryPrimitives.ReadUInt32LittleEndian(a);
            // Byte 8 is the non-resident flag; only non-resident $SDS segments are kept, keyed by
            // their starting VCN at offset 16.
            if (type == NtfsAttributes.Data && IsSds(a) && a[8] != 0)
                segments.Add((BinaryPrimitives.ReadInt64LittleEndian(a.AsSpan(16)), a));
            else if (type == NtfsAttributes.AttributeList)
            {
                // A resident list is copied out; a non-resident one is read from the volume.
                if (a[8] == 0)
                {
                    if (NtfsAttributes.TryGetResidentValue(a, out var value)) inlineList = value.ToArray();
                }
                else
                {
                    var listRuns = new List<DataRun>(8);
                    if (NtfsAttributes.TryDecodeMappingPairs(a, listRuns))
                        NtfsAttributes.TryReadNonResident(boot, a, listRuns,
                            (buf, pos) => ReadExact(volume, buf, pos), 16L * 1024 * 1024, out inlineList);
                }
            }
        }

        // $DATA split across extension records: follow the list's references.
        if (inlineList != null)
            foreach (var reference in NtfsAttributes.SegmentReferences(inlineList, NtfsAttributes.End))
            {
                // The base record was already scanned, so it is skipped here.
                if (reference == SecureRecord ||
                    !fetcher.TryReadRaw((int)reference, out var further)) continue;
                foreach (var a in NtfsAttributes.Enumerate(further, recordSize))
                    if (BinaryPrimitives.ReadUInt32LittleEndian(a) == NtfsAttributes.Data &&
                        IsSds(a) && a[8] != 0)
                        segments.Add((BinaryPrimitives.ReadInt64LittleEndian(a.AsSpan(16)), a));
            }

        if (segments.Count == 0) return null;
        // Sorting by starting VCN puts the segments in stream order before they are joined.
        segments.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        // Only the first segment holds the real stream length at offset 48.
        var logical = BinaryPrimitives.ReadInt64LittleEndian(segments[0].Attribute.AsSpan(48));
        if (logical <= 0 || logical > MaxStreamBytes) return null;

        var output = new byte[logical];
        long produced = 0;
        var runs = new List<DataRun>(64);
        foreach (var (_, attr) in segments)
        {
            // Each segment's own runs are read, and their bytes follow the earlier segments'.
            runs.Clear();
            if (!NtfsAttributes.TryDecodeMappingPairs(attr, runs)) return null;
            foreach (var run in runs)
            {
                var bytes = run.ClusterCount * boot.BytesPerCluster;
                if (produced >= logical) break;
                var take = Math.Min(bytes, logical - produced);
                if (!run.IsSparse)
                {
                    var extent = new byte[Math.Min(bytes, NtfsAttributes.RoundUp((int)take, boot.BytesPerSector))];
                    // A short read fails only when fewer than take bytes come back.
                    if (ReadExact(volume, extent, run.Lcn * boot.BytesPerCluster) < take) return null;
                    extent.AsSpan(0, (int)take).CopyTo(output.AsSpan((int)produced));
                }
                // Sparse runs still move produced forward, leaving zeros in place.
                produced += take;
            }
        }
        return output;
    }

    private static bool IsSds(byte[] attr)
    {
        var name = attr[9];
        var nameOffset = BinaryPrimitives.ReadUInt16LittleEndian(attr.AsSpan(10));
        // The name must be 4 UTF-16 characters, so only the low byte of each is compared.
        if (name != 4 || nameOffset + 8 > attr.Length) return false;
        return attr[nameOffset] == '$' && attr[nameOffset + 2] == 'S' &&
               attr[nameOffset + 4] == 'D' && attr[nameOffset + 6] == 'S';
    }

    // Reads until the buffer is full or the volume ends and returns the bytes read; an I/O error
    // is rethrown with the offset and progress in its message.
    private static int ReadExact(SafeFileHandle handle, byte[] buffer, long offset)
    {
        var total = 0;
        try
        {
            while (total < buffer.Length)
            {
                var read = RandomAccess.Read(handle, buffer.AsSpan(total), offset + total);
                // A zero read means the end of the volume, and the caller sees the short count.
                if (read == 0) break;
                total += read;
            }
        }
        catch (IOException e)
        {
            throw new IOException($"{e.Message} (reading {buffer.Length:N0} bytes at volume offset {offset:N0}, {total:N0} done)", e);
        }
        return total;
    }
}
