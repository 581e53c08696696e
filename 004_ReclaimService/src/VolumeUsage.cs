using Reclaim.Indexer.Native;

namespace Reclaim.Service;

/// <summary>What the file system itself reports as allocated on a volume.</summary>
public static class VolumeUsage
{
    /// <summary>The volume's size less its free space; 0 when the volume cannot say.</summary>
    public static long Allocated(VolumeSlot slot, bool walkOnly)
    {
        try
        {
            var volume = Volumes.Describe(slot.Drive);
            return volume.IsReady ? volume.TotalBytes - volume.FreeBytes : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
