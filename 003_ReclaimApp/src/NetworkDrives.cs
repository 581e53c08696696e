using System.Runtime.InteropServices;
using System.Text;
using Reclaim.Ipc;

namespace Reclaim.App;

/// <summary>This session's mapped network drives, which the service cannot see: a copy of it
/// running as the user walks them.</summary>
public static class NetworkDrives
{
    public static IEnumerable<VolumeDto> List()
    {
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (drive.DriveType != DriveType.Network || !drive.IsReady) continue;
            VolumeDto volume;
            try
            {
                volume = new VolumeDto(char.ToUpperInvariant(drive.Name[0]), drive.VolumeLabel, drive.DriveFormat,
                    drive.TotalSize, drive.AvailableFreeSpace, IndexState.NotIndexed);
            }
            catch (IOException) { continue; }
            yield return volume;
        }
    }

    /// <summary>The share a drive letter is mapped to, null for a local drive.</summary>
    public static string? ShareOf(char drive)
    {
        var remote = new StringBuilder(260);
        int length = remote.Capacity;
        return WNetGetConnection($"{drive}:", remote, ref length) == 0 ? remote.ToString() : null;
    }

    [DllImport("mpr.dll", EntryPoint = "WNetGetConnectionW", CharSet = CharSet.Unicode)]
    static extern int WNetGetConnection(string local, StringBuilder remote, ref int length);
}
