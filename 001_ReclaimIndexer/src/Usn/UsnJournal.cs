using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Reclaim.Indexer.Native;

namespace Reclaim.Indexer.Usn;

/// <summary>
/// A file's 128-bit identity: the file reference number on NTFS (record number in the low 48 bits,
/// sequence number above), a full 128-bit id on ReFS. <see cref="None"/> is all zeros, which no file has.
/// </summary>
public readonly record struct FileId128(ulong Low, ulong High)
{
    public static FileId128 None => default;

    public bool IsNone => Low == 0 && High == 0;
}

/// <summary>The USN_REASON_* bits of a change record.</summary>
[Flags]
public enum UsnReason : uint
{
    None = 0,
    DataOverwrite = 0x1,
    DataExtend = 0x2,
    DataTruncation = 0x4,
    NamedDataOverwrite = 0x10,
    NamedDataExtend = 0x20,
    NamedDataTruncation = 0x40,
    FileCreate = 0x100,
    FileDelete = 0x200,
    SecurityChange = 0x800,
    RenameOldName = 0x1000,
    RenameNewName = 0x2000,
    BasicInfoChange = 0x8000,
    HardLinkChange = 0x10000,
    CompressionChange = 0x20000,
    ReparsePointChange = 0x100000,
    StreamChange = 0x200000,

    /// <summary>
    /// Every reason that can change what the index holds for a record: its size on disk, its name or
    /// place, its time, attributes or owner.
    /// </summary>
    SizeOrShape = DataOverwrite | DataExtend | DataTruncation | NamedDataOverwrite | NamedDataExtend
        | NamedDataTruncation | FileCreate | FileDelete | SecurityChange | RenameOldName | RenameNewName
        | BasicInfoChange | HardLinkChange | CompressionChange | ReparsePointChange | StreamChange,
}

/// <summary>One change record, read in place from the journal buffer.</summary>
public readonly ref struct UsnRecord
{
    /// <summary>The MFT record number: the low 48 bits of the file reference number.</summary>
    public int RecordNumber { get; init; }
    public int ParentRecordNumber { get; init; }
    public FileId128 FileId { get; init; }
    public FileId128 ParentFileId { get; init; }
    public UsnReason Reason { get; init; }
    public ReadOnlySpan<char> Name { get; init; }
}

public delegate void UsnRecordHandler(in UsnRecord record);

/// <summary>The journal's identity and window, as FSCTL_QUERY_USN_JOURNAL reports them.</summary>
public sealed class UsnJournalInfo
{
    public ulong JournalId { get; init; }
    public long FirstUsn { get; init; }
    public long NextUsn { get; init; }
    public long LowestValidUsn { get; init; }

    /// <summary>True when records at <paramref name="cursor"/> have already been discarded.</summary>
    public bool HasWrappedPast(long cursor) => cursor < LowestValidUsn;
}

/// <summary>The volume has no journal, or it was deleted or is being deleted.</summary>
public sealed class UsnJournalUnavailableException(string message, Exception inner) : Exception(message, inner);

/// <summary>The journal no longer holds the records from the requested position on.</summary>
public sealed class UsnJournalWrappedException(string message, Exception inner) : Exception(message, inner);

/// <summary>Reads a volume's USN change journal.</summary>
public static class UsnJournal
{
    private const uint FsctlQueryUsnJournal = 0x000900F4;
    private const uint FsctlReadUsnJournal = 0x000900BB;
    private const int ErrorInvalidFunction = 1;
    private const int ErrorJournalDeleteInProgress = 1178;
    private const int ErrorJournalNotActive = 1179;
    private const int ErrorJournalEntryDeleted = 1181;

    public static unsafe UsnJournalInfo Query(SafeFileHandle volume)
    {
        // USN_JOURNAL_DATA_V0: id, first, next, lowest valid, max USN, maximum size, allocation delta.
        Span<byte> data = stackalloc byte[56];
        fixed (byte* output = data)
        {
            if (!Win32.DeviceIoControl(volume, FsctlQueryUsnJournal, null, 0, output, data.Length, out _, 0))
                throw Failure("querying the USN journal", Marshal.GetLastPInvokeError());
        }
        return new UsnJournalInfo
        {
            JournalId = BinaryPrimitives.ReadUInt64LittleEndian(data),
            FirstUsn = BinaryPrimitives.ReadInt64LittleEndian(data[8..]),
            NextUsn = BinaryPrimitives.ReadInt64LittleEndian(data[16..]),
            LowestValidUsn = BinaryPrimitives.ReadInt64LittleEndian(data[24..]),
        };
    }

    /// <summary>
    /// Reads the records from <paramref name="startUsn"/> on into <paramref name="buffer"/>: the next USN in
    /// its first eight bytes, then the records. Returns the bytes filled, or 0 when no record follows; either
    /// way <paramref name="nextUsn"/> is where the next read starts. <paramref name="fileIds128"/> asks for
    /// version 3 records, whose ids are 128 bits wide.
    /// </summary>
    public static unsafe int Read(SafeFileHandle volume, ulong journalId, long startUsn, byte[] buffer,
        out long nextUsn, UsnReason reasonMask, bool fileIds128)
    {
        // READ_USN_JOURNAL_DATA_V1: start, reason mask, return only on close, timeout, bytes to wait
        // for, journal id, min and max major version.
        Span<byte> request = stackalloc byte[48];
        request.Clear();
        BinaryPrimitives.WriteInt64LittleEndian(request, startUsn);
        BinaryPrimitives.WriteUInt32LittleEndian(request[8..], (uint)reasonMask);
        BinaryPrimitives.WriteUInt64LittleEndian(request[32..], journalId);
        BinaryPrimitives.WriteUInt16LittleEndian(request[40..], 2);
        BinaryPrimitives.WriteUInt16LittleEndian(request[42..], (ushort)(fileIds128 ? 3 : 2));
        int returned;
        fixed (byte* input = request)
        fixed (byte* output = buffer)
        {
            if (!Win32.DeviceIoControl(volume, FsctlReadUsnJournal, input, request.Length, output, buffer.Length,
                    out returned, 0))
                throw Failure($"reading the USN journal from {startUsn}", Marshal.GetLastPInvokeError());
        }
        nextUsn = BinaryPrimitives.ReadInt64LittleEndian(buffer);
        return returned > 8 ? returned : 0;
    }

    /// <summary>Hands each version 2 or 3 record in a buffer <see cref="Read"/> filled to
    /// <paramref name="visit"/>; returns how many it handed on.</summary>
    public static int ForEachRecord(byte[] buffer, int length, UsnRecordHandler visit)
    {
        int count = 0;
        for (int offset = 8; offset + 8 <= length;)
        {
            var record = buffer.AsSpan(offset, length - offset);
            int recordLength = BinaryPrimitives.ReadInt32LittleEndian(record);
            if (recordLength < 8 || recordLength > record.Length) break;
            record = record[..recordLength];
            ushort major = BinaryPrimitives.ReadUInt16LittleEndian(record[4..]);
            // Version 3 widens both ids to 128 bits: the parent's moves by 8 bytes, every later field by 16.
            int wide = major == 3 ? 16 : 0;
            if ((major == 2 || major == 3) && recordLength >= 60 + wide)
            {
                var file = ReadId(record[8..], wide != 0);
                var parent = ReadId(record[(16 + wide / 2)..], wide != 0);
                int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(record[(56 + wide)..]);
                int nameOffset = BinaryPrimitives.ReadUInt16LittleEndian(record[(58 + wide)..]);
                var name = nameOffset + nameLength <= recordLength
                    ? MemoryMarshal.Cast<byte, char>(record.Slice(nameOffset, nameLength))
                    : ReadOnlySpan<char>.Empty;
                visit(new UsnRecord
                {
                    RecordNumber = (int)(file.Low & 0xFFFF_FFFF_FFFF),
                    ParentRecordNumber = (int)(parent.Low & 0xFFFF_FFFF_FFFF),
                    FileId = file,
                    ParentFileId = parent,
                    Reason = (UsnReason)BinaryPrimitives.ReadUInt32LittleEndian(record[(40 + wide)..]),
                    Name = name,
                });
                count++;
            }
            offset += (recordLength + 7) & ~7;
        }
        return count;
    }

    private static FileId128 ReadId(ReadOnlySpan<byte> at, bool wide) => new(
        BinaryPrimitives.ReadUInt64LittleEndian(at), wide ? BinaryPrimitives.ReadUInt64LittleEndian(at[8..]) : 0);

    private static Exception Failure(string what, int error)
    {
        var inner = new Win32Exception(error);
        return error switch
        {
            ErrorJournalNotActive or ErrorJournalDeleteInProgress or ErrorInvalidFunction =>
                new UsnJournalUnavailableException($"No USN journal while {what}: {inner.Message}", inner),
            ErrorJournalEntryDeleted => new UsnJournalWrappedException($"The journal wrapped while {what}.", inner),
            _ => inner,
        };
    }
}
