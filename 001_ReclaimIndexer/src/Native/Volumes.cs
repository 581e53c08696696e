using System.Runtime.InteropServices;

namespace Reclaim.Indexer.Native;

/// <summary>One drive letter as the system describes it.</summary>
public sealed class VolumeInfo
{
    public char Drive { get; init; }

    /// <summary>False for a drive that could not be asked: locked, no media, or no file system Windows knows.</summary>
    public bool IsReady { get; init; }

    /// <summary>The Windows error that made the drive not ready; 0 when none was recorded.</summary>
    public int LastError { get; init; }
    public string Label { get; init; } = "";
    public bool IsFixed { get; init; }
    public string Filesystem { get; init; } = "";
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
}

/// <summary>The drive letters on this machine and what each holds.</summary>
public static class Volumes
{
    private const uint DriveFixed = 3, DriveRemote = 4;

    /// <summary>
    /// Every drive letter in use. Network drives only with <paramref name="includeNetwork"/>: they
    /// belong to the user who mapped them, so only the per-user copy sees them.
    /// </summary>
    public static List<VolumeInfo> Enumerate(bool includeNetwork)
    {
        var letters = Win32.GetLogicalDrives();
        var volumes = new List<VolumeInfo>();
        for (var i = 0; i < 26; i++)
        {
            var drive = (char)('A' + i);
            if ((letters & (1u << i)) == 0 || (!includeNetwork && Win32.GetDriveTypeW($"{drive}:\\") == DriveRemote))
                continue;
            volumes.Add(Describe(drive));
        }
        return volumes;
    }

    public static unsafe VolumeInfo Describe(char drive)
    {
        var root = $"{drive}:\\";
        var isFixed = Win32.GetDriveTypeW(root) == DriveFixed;
        var label = stackalloc char[261];
        var filesystem = stackalloc char[261];
        if (!Win32.GetVolumeInformationW(root, label, 261, out _, out _, out _, filesystem, 261)
            || !Win32.GetDiskFreeSpaceExW(root, out _, out var total, out var free))
            return new VolumeInfo { Drive = drive, IsFixed = isFixed, LastError = Marshal.GetLastPInvokeError() };

        return new VolumeInfo
        {
            Drive = drive,
            IsReady = true,
            Label = new string(label),
            IsFixed = isFixed,
            Filesystem = new string(filesystem),
            TotalBytes = total,
            FreeBytes = free,
        };
    }
}
