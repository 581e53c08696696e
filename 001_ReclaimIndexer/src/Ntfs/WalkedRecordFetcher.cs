using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Reclaim.Indexer.Native;
using Reclaim.Indexer.Usn;

namespace Reclaim.Indexer.Ntfs;

/// <summary>
/// Reads files of a walked volume by identity or by path, through the filesystem rather than the MFT. A
/// record fetched here names no parent (-1): a walked refresh takes the parent from the journal.
/// </summary>
public sealed class WalkedRecordFetcher
{
    private const uint VolumeNameDos = 0;
    private const int MaxPath = 32768;

    private readonly SafeFileHandle _volume;

    public WalkedRecordFetcher(SafeFileHandle volume) => _volume = volume;

    /// <summary>Files opened, by id or by path.</summary>
    public long ReadCount { get; private set; }

    public FetchStatus TryFetch(FileId128 id, out FetchedRecord parsed)
    {
        parsed = default;
        using var file = OpenById(id);
        return file.IsInvalid ? Missing(Marshal.GetLastPInvokeError()) : Describe(file, out parsed);
    }

    /// <summary>Reads the file at <paramref name="path"/>: Live with its id, Free when nothing is there.</summary>
    public FetchStatus TryFetchPath(string path, out FetchedRecord parsed, out FileId128 id)
    {
        parsed = default;
        id = FileId128.None;
        ReadCount++;
        SafeFileHandle file;
        try
        {
            file = Win32.Open(path, Win32.FileReadAttributes, Win32.BackupSemantics);
        }
        catch (Win32Exception e)
        {
            return Missing(e.NativeErrorCode);
        }
        using (file)
        {
            var status = Describe(file, out parsed);
            if (status == FetchStatus.Live) id = Win32.FileIdOf(file);
            return status;
        }
    }

    /// <summary>Where the file with this id is now, as a <c>\\?\X:\…</c> path.</summary>
    public unsafe bool TryGetPath(FileId128 id, [NotNullWhen(true)] out string? path)
    {
        path = null;
        using var file = OpenById(id);
        if (file.IsInvalid) return false;
        var buffer = new char[MaxPath];
        int length;
        fixed (char* into = buffer)
            length = Win32.GetFinalPathNameByHandleW(file, into, MaxPath, VolumeNameDos);
        if (length <= 0 || length >= MaxPath) return false;
        path = new string(buffer, 0, length);
        return true;
    }

    private unsafe SafeFileHandle OpenById(FileId128 id)
    {
        ReadCount++;
        // FILE_ID_DESCRIPTOR: its size (24) and ExtendedFileIdType (2), then the 128-bit id.
        var descriptor = stackalloc ulong[3] { 24 | (2UL << 32), id.Low, id.High };
        return Win32.OpenFileById(_volume, descriptor, Win32.FileReadAttributes, Win32.ShareAll, 0,
            Win32.BackupSemantics);
    }

    /// <summary>A file that is not there (or going) is free; any other failure leaves it unread.</summary>
    private static FetchStatus Missing(int error) =>
        error is 2 or 3 or 87 or 303 ? FetchStatus.Free : FetchStatus.Unreadable;

    private static unsafe FetchStatus Describe(SafeFileHandle file, out FetchedRecord parsed)
    {
        parsed = default;
        // FILE_BASIC_INFO: four times, then the attributes. FILE_STANDARD_INFO: allocation size, end of
        // file, link count, delete pending, directory.
        var basic = stackalloc long[5];
        var standard = stackalloc long[3];
        if (!Win32.GetFileInformationByHandleEx(file, Win32.FileBasicInfo, basic, 40)
            || !Win32.GetFileInformationByHandleEx(file, Win32.FileStandardInfo, standard, 24))
            return FetchStatus.Unreadable;
        var tail = (byte*)(standard + 2);
        if (tail[4] != 0) return FetchStatus.Free;

        parsed = new FetchedRecord
        {
            IsLiveBaseRecord = true,
            Flags = DirectoryWalker.FlagsOf((uint)basic[4]),
            ParentRecordNumber = -1,
            LogicalBytes = tail[5] != 0 ? 0 : standard[1],
            AllocatedBytes = standard[0],
            LastWriteFileTime = basic[2],
            HardLinkCount = (ushort)*(uint*)tail,
        };
        return FetchStatus.Live;
    }
}
