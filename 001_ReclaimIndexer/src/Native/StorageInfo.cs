using System.Buffers.Binary;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Reclaim.Indexer.Native;

/// <summary>
/// The physical device under a volume and whether it pays a seek penalty (a rotating disk). Either is null
/// when the device does not say.
/// </summary>
public sealed class StorageInfo
{
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const int StorageDeviceProperty = 0, StorageDeviceSeekPenaltyProperty = 7;

    /// <summary>Vendor and product, as the device names itself.</summary>
    public string? Device { get; init; }
    public bool? SeekPenalty { get; init; }

    public static StorageInfo Query(SafeFileHandle volume)
    {
        var descriptor = new byte[1024];
        string? device = null;
        if (TryQuery(volume, StorageDeviceProperty, descriptor))
        {
            // STORAGE_DEVICE_DESCRIPTOR: offsets of the vendor and product strings at 12 and 16.
            device = string.Join(' ', new[] { 12, 16 }
                .Select(at => Text(descriptor, BinaryPrimitives.ReadInt32LittleEndian(descriptor.AsSpan(at))))
                .Where(part => part.Length > 0));
        }
        // DEVICE_SEEK_PENALTY_DESCRIPTOR: version, size, then the penalty flag.
        var penalty = new byte[12];
        return new StorageInfo
        {
            Device = device,
            SeekPenalty = TryQuery(volume, StorageDeviceSeekPenaltyProperty, penalty) ? penalty[8] != 0 : null,
        };
    }

    private static unsafe bool TryQuery(SafeFileHandle volume, int property, byte[] output)
    {
        // STORAGE_PROPERTY_QUERY: the property, PropertyStandardQuery, no additional parameters.
        var query = stackalloc int[3] { property, 0, 0 };
        fixed (byte* into = output)
            return Win32.DeviceIoControl(volume, IoctlStorageQueryProperty, query, 12, into, output.Length, out _, 0);
    }

    private static string Text(byte[] descriptor, int offset)
    {
        if (offset <= 0 || offset >= descriptor.Length) return "";
        int end = Array.IndexOf(descriptor, (byte)0, offset);
        return Encoding.ASCII.GetString(descriptor, offset, (end < 0 ? descriptor.Length : end) - offset).Trim();
    }
}
