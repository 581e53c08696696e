using System.Buffers.Binary;
using System.Text;
using Reclaim.Indexer.Ntfs;
using Reclaim.Indexer.Usn;

namespace Reclaim.Tests.Indexer;

public sealed class ParsingTests
{
    [Fact]
    public void MappingPairsDecodeSignedDeltasAndHoles()
    {
        var runs = new List<DataRun>();
        // 16 clusters at 0x1000, a hole of 8, then 4 clusters 16 back from the last extent (delta 0xF0).
        Assert.True(DataRuns.TryDecode([0x21, 0x10, 0x00, 0x10, 0x01, 0x08, 0x11, 0x04, 0xF0, 0x00], runs));
        Assert.Equal([new(0x1000, 16), new(DataRun.SparseLcn, 8), new(0x1000 - 16, 4)], runs);
    }

    [Theory]
    [InlineData(new byte[] { 0x21, 0x10, 0x00, 0x10 })]             // no terminator
    [InlineData(new byte[] { 0x21, 0x10, 0x00 })]                   // the LCN cut short
    [InlineData(new byte[] { 0x20, 0x00, 0x10, 0x00 })]             // no cluster count
    [InlineData(new byte[] { 0x19, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0 })] // a count wider than eight bytes
    [InlineData(new byte[] { 0x11, 0x00, 0x05, 0x00 })]             // no clusters
    [InlineData(new byte[] { 0x11, 0x04, 0xF0, 0x00 })]             // an extent before cluster 0
    public void MalformedMappingPairsAreRefused(byte[] pairs) => Assert.False(DataRuns.TryDecode(pairs, []));

    [Fact]
    public void JournalRecordsOfVersionTwoAndThreeAreRead()
    {
        var buffer = new byte[8 + 72 + 88];
        // Version 2: 64-bit ids (record 64, sequence 3, in the root); version 3: 128-bit ids.
        Write(buffer.AsSpan(8, 72), 2, (64 | 3L << 48, 0), (5 | 5L << 48, 0), UsnReason.FileCreate);
        Write(buffer.AsSpan(80, 88), 3, (65, 7), (64, 0), UsnReason.RenameNewName);
        var seen = new List<(int, int, FileId128, UsnReason, string)>();
        int count = UsnJournal.ForEachRecord(buffer, buffer.Length,
            (in UsnRecord r) => seen.Add((r.RecordNumber, r.ParentRecordNumber, r.FileId, r.Reason, new string(r.Name))));

        Assert.Equal(2, count);
        Assert.Equal([(64, 5, new FileId128(64 | 3UL << 48, 0), UsnReason.FileCreate, "a.txt"),
            (65, 64, new FileId128(65, 7), UsnReason.RenameNewName, "a.txt")], seen);
    }

    private static void Write(Span<byte> record, int major, (long Low, long High) file, (long Low, long High) parent,
        UsnReason reason)
    {
        int wide = major == 3 ? 16 : 0;
        BinaryPrimitives.WriteInt32LittleEndian(record, record.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(record[4..], (ushort)major);
        // Version 2: file id at 8, parent at 16. Version 3: file id at 8 and 16, parent at 24 and 32.
        BinaryPrimitives.WriteInt64LittleEndian(record[8..], file.Low);
        BinaryPrimitives.WriteInt64LittleEndian(record[(wide == 0 ? 16 : 24)..], parent.Low);
        if (wide != 0) BinaryPrimitives.WriteInt64LittleEndian(record[16..], file.High);
        if (wide != 0) BinaryPrimitives.WriteInt64LittleEndian(record[32..], parent.High);
        BinaryPrimitives.WriteUInt32LittleEndian(record[(40 + wide)..], (uint)reason);
        BinaryPrimitives.WriteUInt16LittleEndian(record[(56 + wide)..], 10);
        BinaryPrimitives.WriteUInt16LittleEndian(record[(58 + wide)..], (ushort)(60 + wide));
        Encoding.Unicode.GetBytes("a.txt", record[(60 + wide)..]);
    }
}
