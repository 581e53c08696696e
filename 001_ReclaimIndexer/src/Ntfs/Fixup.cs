using System.Buffers.Binary;

namespace Reclaim.Indexer.Ntfs;

/// <summary>
/// The fixup ("update sequence") protection applied to every multi-sector NTFS record.
/// FILE and INDX records both carry one.
/// </summary>
/// <remarks>
/// NTFS detects torn writes by overwriting the last two bytes of every sector in a record
/// with a signature, and keeps the original bytes in the update sequence array. A reader
/// that skips this either sees garbage at those offsets or mistakes a valid record for
/// corruption.
/// </remarks>
public static class Fixup
{
    /// <param name="bytesPerSector">The volume's logical sector size.</param>
    /// <remarks>
    /// True when every protected tail still holds the signature, so the originals have not
    /// been put back yet.
    /// </remarks>
    public static bool IsPending(ReadOnlySpan<byte> record, int bytesPerSector)
    {
        ushort usaOffset = BinaryPrimitives.ReadUInt16LittleEndian(record[4..]);
        ushort usaCount = BinaryPrimitives.ReadUInt16LittleEndian(record[6..]);
        // The update sequence must have the signature plus at least one sector entry and lie
        // wholly within the record.
        if (usaCount < 2 || usaOffset + usaCount * 2 > record.Length) return false;

        int stride = Stride(record.Length, usaCount, bytesPerSector);
        ushort signature = BinaryPrimitives.ReadUInt16LittleEndian(record[usaOffset..]);
        for (int i = 1; i < usaCount; i++)
        {
            // Each protected tail is the last two bytes of the i-th stride; with a 1024-byte
            // record and 512-byte stride these are bytes 510 and 1022.
            int tail = i * stride - 2;
            if (tail + 2 > record.Length) return false;
            if (BinaryPrimitives.ReadUInt16LittleEndian(record[tail..]) != signature) return false;
        }
        return true;
    }

    /// <remarks>
    /// Checks the record with <see cref="Fault"/> and, if it passes, writes the original
    /// bytes from the update sequence array back over each protected tail.
    /// </remarks>
    public static bool Apply(Span<byte> record, int bytesPerSector)
    {
        // The record is checked first so nothing is written over a record that would fail; a
        // failing record is left untouched.
        if (Fault(record, bytesPerSector) is not null) return false;

        ushort usaOffset = BinaryPrimitives.ReadUInt16LittleEndian(record[4..]);
        ushort usaCount = BinaryPrimitives.ReadUInt16LittleEndian(record[6..]);
        int stride = Stride(record.Length, usaCount, bytesPerSector);

        for (int i = 1; i < usaCount; i++)
        {
            int tail = i * stride - 2;
            // Entry 0 of the array is the signature; entries 1 onward hold the original bytes for
            // sectors 1 onward.
            ushort original = BinaryPrimitives.ReadUInt16LittleEndian(record[(usaOffset + i * 2)..]);
            BinaryPrimitives.WriteUInt16LittleEndian(record[tail..], original);
        }
        return true;
    }

    private static int Stride(int recordLength, int usaCount, int bytesPerSector)
    {
        // One array entry is the signature, so usaCount - 1 sectors are protected.
        int sectors = usaCount - 1;
        if (sectors < 1) return bytesPerSector;          // usaCount of 0 or 1: no protection at all
        // For example a 4096-byte record with usaCount 9 gives 8 sectors of 512 bytes; a 1024-byte
        // record with usaCount 3 on a 4096-byte-sector volume gives 512, not 4096.
        int stride = recordLength / sectors;
        // The record length split evenly over the protected sectors, if that gives a whole
        // power of two of at least 128 bytes; otherwise the sector size.
        return stride * sectors == recordLength && stride >= 128 && (stride & (stride - 1)) == 0
            ? stride
            : bytesPerSector;
    }

    /// <summary>
    /// Why a record fails the fixup check, or null if it passes.
    /// </summary>
    public static string? Fault(ReadOnlySpan<byte> record, int bytesPerSector)
    {
        ushort usaOffset = BinaryPrimitives.ReadUInt16LittleEndian(record[4..]);
        ushort usaCount = BinaryPrimitives.ReadUInt16LittleEndian(record[6..]);
        int stride = Stride(record.Length, usaCount, bytesPerSector);
        // The stride is shown only when it differs from the sector size, since that is when the
        // tails are not at sector ends.
        string shape = $"array of {usaCount} at 0x{usaOffset:X}, record {record.Length} B, sector {bytesPerSector} B"
            + (stride == bytesPerSector ? "" : $", tails every {stride} B");

        if (usaCount < 2) return $"fewer than two entries in the update sequence ({shape})";
        if (usaOffset + usaCount * 2 > record.Length)
        {
            return $"the update sequence runs past the end of the record ({shape})";
        }

        ushort signature = BinaryPrimitives.ReadUInt16LittleEndian(record[usaOffset..]);
        for (int i = 1; i < usaCount; i++)
        {
            int tail = i * stride - 2;
            if (tail + 2 > record.Length)
            {
                return $"sector {i} would end at byte {tail + 2}, past the record ({shape})";
            }
            ushort stored = BinaryPrimitives.ReadUInt16LittleEndian(record[tail..]);
            if (stored != signature)
            {
                return $"sector {i} ends 0x{stored:X4} where the signature is 0x{signature:X4} " +
                       $"(byte {tail}; {shape})";
            }
        }
        return null;
    }

    /// <summary>
    /// Names the reason a record fails the fixup check, for error messages.
    /// </summary>
    public static string Explain(ReadOnlySpan<byte> record, int bytesPerSector)
    {
        // Reached only when Fault finds nothing, as when Apply failed for a reason Fault no longer
        // sees.
        return Fault(record, bytesPerSector) ?? "nothing wrong on a second look";
    }
}
