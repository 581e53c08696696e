using System.ComponentModel;
using Reclaim.Ipc;

namespace Reclaim.App;

/// <summary>One volume in the strip of drives: its letter, how full it is, and the health of the
/// disk behind it once that is known.</summary>
public sealed class VolumeChip : INotifyPropertyChanged
{
    readonly VolumeDto _volume;
    DiskHealthDto? _disk;

    /// <param name="share">The share a network drive maps, null for a local volume.</param>
    public VolumeChip(VolumeDto volume, bool isCurrent, string? share)
    {
        _volume = volume;
        IsCurrent = isCurrent;
        Share = share;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public char Drive => _volume.Drive;
    public string? Share { get; }
    public bool IsRemote => Share is not null;
    public bool IsCurrent { get; }
    public string Filesystem => _volume.Filesystem;
    public long TotalBytes => _volume.TotalBytes;
    public long FreeBytes => _volume.FreeBytes;

    public double UsedPercent => TotalBytes > 0 ? Math.Clamp(100.0 * (TotalBytes - FreeBytes) / TotalBytes, 0, 100) : 0;
    public string CapacityText => $"{Format.Bytes(FreeBytes)} free of {Format.Bytes(TotalBytes)}";

    /// <summary>What the chip says under its letter: the label, or the share for a network drive.</summary>
    public string Caption => Share ?? (_volume.Label.Length > 0 ? _volume.Label : Filesystem);

    /// <summary>The disk behind the volume, when the service could read it.</summary>
    public DiskHealthDto? Disk
    {
        get => _disk;
        set { _disk = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Disk))); }
    }
}
