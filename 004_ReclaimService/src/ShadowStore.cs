using System.Management;
using Reclaim.Ipc;

namespace Reclaim.Service;

/// <summary>
/// A volume's shadow copies (restore points) and the size of its shadow storage, read from WMI
/// as the service. Read-only: nothing here creates, resizes or deletes a copy.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ShadowStore
{
    /// <summary>
    /// The figures for <paramref name="volume"/>; zeroes, and a line to <paramref name="note"/>
    /// saying why, when they cannot be read. A negative <see cref="ShadowDto.MaxBytes"/> is no limit.
    /// </summary>
    public static ShadowDto For(char volume, Action<string> note)
    {
        try
        {
            return AsService.Run(() => Query(volume, note));
        }
        catch (Exception ex)
        {
            note($"shadow copies of {volume}: could not be read — {ex.GetType().Name}: {ex.Message}");
            return default;
        }
    }

    private static ShadowDto Query(char volume, Action<string> note)
    {
        string? deviceId = null;
        using (var volumes = new ManagementObjectSearcher($"SELECT DeviceID FROM Win32_Volume WHERE DriveLetter = '{volume}:'"))
        {
            foreach (var found in volumes.Get())
            {
                using (found) deviceId = (string)found["DeviceID"];
            }
        }
        if (deviceId is null)
        {
            note($"shadow copies of {volume}: no such volume");
            return default;
        }

        int count = 0;
        long oldest = 0, newest = 0;
        using (var copies = new ManagementObjectSearcher("SELECT InstallDate, VolumeName FROM Win32_ShadowCopy"))
        {
            foreach (var copy in copies.Get())
            {
                using (copy)
                {
                    if (!string.Equals((string)copy["VolumeName"], deviceId, StringComparison.OrdinalIgnoreCase)) continue;
                    count++;
                    var taken = ManagementDateTimeConverter.ToDateTime((string)copy["InstallDate"]).ToFileTimeUtc();
                    oldest = oldest == 0 ? taken : Math.Min(oldest, taken);
                    newest = Math.Max(newest, taken);
                }
            }
        }

        long used = 0, allocated = 0, max = 0;
        using (var storages = new ManagementObjectSearcher("SELECT UsedSpace, AllocatedSpace, MaxSpace, Volume FROM Win32_ShadowStorage"))
        {
            foreach (var storage in storages.Get())
            {
                using (storage)
                {
                    // The storage names its volume by a WMI path, whose DeviceID has its backslashes doubled.
                    var path = ((string)storage["Volume"]).Replace(@"\\", @"\");
                    if (!path.Contains(deviceId, StringComparison.OrdinalIgnoreCase)) continue;
                    used = unchecked((long)(ulong)storage["UsedSpace"]);
                    allocated = unchecked((long)(ulong)storage["AllocatedSpace"]);
                    // UINT64_MAX, no limit, reads as -1.
                    max = unchecked((long)(ulong)storage["MaxSpace"]);
                }
            }
        }
        return new ShadowDto(count, oldest, newest, used, allocated, max);
    }
}
