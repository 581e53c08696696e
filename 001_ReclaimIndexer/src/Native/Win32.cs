using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Reclaim.Indexer.Usn;

namespace Reclaim.Indexer.Native;

/// <summary>The Windows calls the indexer makes, and the few helpers that wrap them.</summary>
public static class Win32
{
    internal const uint GenericRead = 0x80000000;
    internal const uint FileListDirectory = 0x1;
    internal const uint FileReadAttributes = 0x80;
    internal const uint BackupSemantics = 0x02000000;
    internal const uint ShareAll = 0x7;           // read, write and delete
    private const uint OpenExisting = 3;

    // FILE_INFO_BY_HANDLE_CLASS values.
    internal const int FileBasicInfo = 0, FileStandardInfo = 1, FileIdInfo = 18, FileIdExtdDirectoryInfo = 19;

    /// <summary>
    /// Opens <c>\\.\X:</c> for positional reads of the raw volume. Shared for reading and writing, since the
    /// volume is in use and one index opens it several times at once.
    /// </summary>
    public static SafeFileHandle OpenVolume(char drive) => Open($"\\\\.\\{drive}:", GenericRead, 0);

    /// <summary>Whether this process runs with an elevated token.</summary>
    public static bool IsElevated() => Environment.IsPrivilegedProcess;

    /// <summary>
    /// The file reference number of the file or directory at <paramref name="path"/>: its MFT record in the
    /// low 48 bits. Throws <see cref="Win32Exception"/> when the path cannot be opened.
    /// </summary>
    public static ulong GetFileReferenceNumber(string path)
    {
        using var file = Open(path, FileReadAttributes, BackupSemantics);
        return FileIdOf(file).Low;
    }

    internal static SafeFileHandle Open(string path, uint access, uint flags)
    {
        var handle = CreateFileW(path, access, ShareAll, 0, OpenExisting, flags, 0);
        if (handle.IsInvalid) throw Failure($"Opening {path}");
        return handle;
    }

    /// <summary>FILE_ID_INFO: the volume serial number, then the 128-bit file id.</summary>
    internal static unsafe FileId128 FileIdOf(SafeFileHandle file)
    {
        var info = stackalloc ulong[3];
        if (!GetFileInformationByHandleEx(file, FileIdInfo, info, 24)) throw Failure("Reading a file id");
        return new FileId128(info[1], info[2]);
    }

    internal static Win32Exception Failure(string what)
    {
        int error = Marshal.GetLastPInvokeError();
        return new Win32Exception(error, $"{what}: {new Win32Exception(error).Message}");
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern unsafe bool DeviceIoControl(SafeFileHandle device, uint code, void* input, int inputLength,
        void* output, int outputLength, out int returned, nint overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern unsafe bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, void* buffer,
        int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern unsafe SafeFileHandle OpenFileById(SafeFileHandle volumeHint, void* fileId, uint access,
        uint share, nint security, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern unsafe int GetFinalPathNameByHandleW(SafeFileHandle file, char* path, int length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern unsafe bool GlobalMemoryStatusEx(void* status);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern unsafe bool GetLogicalProcessorInformationEx(int relationship, void* buffer, ref int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint GetLogicalDrives();

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern uint GetDriveTypeW(string root);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern unsafe bool GetVolumeInformationW(string root, char* name, int nameLength, out uint serial,
        out uint maxComponent, out uint flags, char* filesystem, int filesystemLength);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool GetDiskFreeSpaceExW(string root, out long freeToCaller, out long total, out long free);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern unsafe bool K32GetPerformanceInfo(void* information, int length);
}
