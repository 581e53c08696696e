namespace Reclaim.Indexer.Ntfs;

/// <summary>
/// One extent of a non-resident attribute: <see cref="ClusterCount"/> clusters from the absolute
/// <see cref="Lcn"/>, or a sparse hole (no clusters on disk) when <see cref="IsSparse"/>.
/// </summary>
public readonly record struct DataRun(long Lcn, long ClusterCount)
{
    /// <summary>The LCN a hole is given; a real extent never starts below cluster 0.</summary>
    public const long SparseLcn = -1;

    public bool IsSparse => Lcn == SparseLcn;
}

/// <summary>
/// Decodes NTFS mapping pairs: a run of entries, each a header byte whose low nibble is the size of the
/// cluster count and whose high nibble is the size of the LCN, then those two little-endian fields. The
/// LCN is a signed delta from the previous extent's; a zero-size LCN is a hole. A zero header ends the list.
/// </summary>
public static class DataRuns
{
    /// <summary>
    /// Appends the runs to <paramref name="into"/>. Each call starts its deltas from LCN 0, so a list that
    /// already holds earlier segments' runs takes the next segment unchanged. False when the pairs run past
    /// the span, a field is wider than eight bytes, a count is not positive or an LCN falls below zero.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> mappingPairs, List<DataRun> into)
    {
        long lcn = 0;
        int at = 0;
        while (at < mappingPairs.Length)
        {
            byte header = mappingPairs[at++];
            if (header == 0) return true;
            int countSize = header & 0x0F, lcnSize = header >> 4;
            if (countSize is 0 or > 8 || lcnSize > 8 || at + countSize + lcnSize > mappingPairs.Length) return false;

            long count = ReadSigned(mappingPairs.Slice(at, countSize));
            at += countSize;
            if (count <= 0) return false;
            if (lcnSize == 0)
            {
                into.Add(new DataRun(DataRun.SparseLcn, count));
                continue;
            }
            lcn += ReadSigned(mappingPairs.Slice(at, lcnSize));
            at += lcnSize;
            if (lcn < 0) return false;
            into.Add(new DataRun(lcn, count));
        }
        // The list must end with its zero header inside the span.
        return false;
    }

    private static long ReadSigned(ReadOnlySpan<byte> bytes)
    {
        // Little-endian, sign-extended from the top bit of the last byte.
        long value = (sbyte)bytes[^1];
        for (int i = bytes.Length - 2; i >= 0; i--) value = (value << 8) | bytes[i];
        return value;
    }
}
