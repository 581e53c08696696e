using Reclaim.Indexer.Ntfs;

namespace Reclaim.Service;

/// <summary>What the file system itself reports as allocated on a volume: its allocation bitmap.</summary>
public static class VolumeUsage
{
    /// <summary>A volume whose index has applied changes is read again at most this often.</summary>
    private static readonly TimeSpan RereadInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The bytes the volume's bitmap marks allocated, kept in the slot and read again only once the index
    /// has applied changes since the last read and the interval has passed. 0 for a service that only walks,
    /// which cannot open the volume, and while no read has succeeded.
    /// </summary>
    public static long Allocated(VolumeSlot slot, bool walkOnly)
    {
        if (walkOnly) return 0;
        if (slot.BitmapReadUtc != default
            && (slot.ChangesApplied == slot.BitmapChanges || DateTime.UtcNow - slot.BitmapReadUtc < RereadInterval))
            return slot.BitmapAllocated;
        try
        {
            slot.BitmapAllocated = VolumeBitmapSummary.Read(slot.Drive).AllocatedBytes;
        }
        catch (Exception)
        {
            // Unreadable now: the last figure stands until the next read is due.
        }
        slot.BitmapChanges = slot.ChangesApplied;
        slot.BitmapReadUtc = DateTime.UtcNow;
        return slot.BitmapAllocated;
    }
}
