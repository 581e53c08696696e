using System.Buffers.Binary;
using System.Text;

namespace Reclaim.Indexer.Ntfs;

/// <summary>
/// Thrown when the boot sector does not belong to an NTFS volume; carries the OEM id and the
/// filesystem it was identified as.
/// </summary>
public sealed class UnsupportedFilesystemException : Exception
{
    public UnsupportedFilesystemException(string oemId, string filesystem)
        : base($"The volume holds {filesystem}, not NTFS.")
    {
        OemId = oemId;
        Filesystem = filesystem;
    }

    public string OemId { get; }
    public string Filesystem { get; }
}

public sealed class VolumeGeometryException : IOException
{
    public VolumeGeometryException(string because) : base(because) { }
}

public sealed class NtfsBootSector
{
    public required int BytesPerSector { get; init; }
    public required int SectorsPerCluster { get; init; }
    public required long TotalSectors { get; init; }
    public required long MftStartLcn { get; init; }
    public required int BytesPerFileRecord { get; init; }

    /// <summary>
    /// E.g. 512-byte sectors at 8 per cluster give 4096-byte clusters.
    /// </summary>
    public int BytesPerCluster => BytesPerSector * SectorsPerCluster;
    public long MftByteOffset => MftStartLcn * BytesPerCluster;
    public long VolumeBytes => TotalSectors * BytesPerSector;

    /// <summary>
    /// Decodes the first 512 bytes of the volume. The sectors-per-cluster field (byte 0x0D) and the
    /// clusters-per-file-record field (byte 0x40) share one encoding: a value above 128 is
    /// 2^(256 - value), anything else is a plain count.
    ///
    /// Rejects clearly out-of-range values rather than propagating garbage – a successful read of a
    /// boot sector is not proof it's actually one.
    /// </summary>
    public static NtfsBootSector Parse(ReadOnlySpan<byte> sector)
    {
        if (sector.Length < 512) throw new VolumeGeometryException("Boot sector read was short.");

        var oem = System.Text.Encoding.ASCII.GetString(sector.Slice(0x03, 8));
        // The NTFS OEM id is padded with four spaces to eight bytes; any other id is reported with
        // its filesystem named.
        if (oem != "NTFS    ")
            throw new UnsupportedFilesystemException(oem.Trim(), IdentifyFilesystem(oem, sector));

        var bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(sector[0x0B..]);
        var raw0D = sector[0x0D];
        // The cluster field is a count of sectors, so its unit is 1.
        var sectorsPerCluster = Decode(raw0D, 1);
        var rawRecord = sector[0x40];
        // The record field counts clusters unless it is above 128, in which case it is a byte
        // size: 0xF6 gives 2^10 = 1024 bytes.
        var recordSize = Decode(rawRecord, bytesPerSector * sectorsPerCluster);

        var boot = new NtfsBootSector
        {
            BytesPerSector = bytesPerSector,
            SectorsPerCluster = sectorsPerCluster,
            TotalSectors = BinaryPrimitives.ReadInt64LittleEndian(sector[0x28..]),
            MftStartLcn = BinaryPrimitives.ReadInt64LittleEndian(sector[0x30..]),
            BytesPerFileRecord = recordSize,
        };

        // Anything outside a plausible bytes-per-sector band, or a non-power-of-two, means we read
        // something else and every downstream offset would be wrong.
        if (boot.BytesPerSector is < 256 or > 8192 || !int.IsPow2(boot.BytesPerSector))
            throw new VolumeGeometryException($"Implausible bytes-per-sector: {boot.BytesPerSector}.");
        // Clusters must be a power of two from 512 bytes to 2 MiB.
        if (!int.IsPow2(boot.SectorsPerCluster) || boot.BytesPerCluster is < 512 or > 2 * 1024 * 1024)
            throw new VolumeGeometryException($"Implausible cluster size: {boot.SectorsPerCluster} sectors of {boot.BytesPerSector} " +
                $"(byte 0x0D was 0x{raw0D:X2}).");
        if (boot.BytesPerFileRecord is < 256 or > 65536)
            throw new VolumeGeometryException($"Implausible file record size: {boot.BytesPerFileRecord}.");
        // LCN zero holds the boot sector, so the MFT cannot start there.
        if (boot.MftStartLcn <= 0)
            throw new VolumeGeometryException($"Implausible MFT start LCN: {boot.MftStartLcn}.");

        return boot;
    }

    private static string IdentifyFilesystem(string oem, ReadOnlySpan<byte> sector)
    {
        if (oem.StartsWith("EXFAT", StringComparison.Ordinal)) return "exFAT";
        // FAT12/16 and FAT32 put their type label at different offsets, so both are read.
        var fatLabel = Encoding.ASCII.GetString(sector.Slice(54, 8)).Trim(); // BPB_FilSysType, FAT12/16 family
        var fat32Label = Encoding.ASCII.GetString(sector.Slice(82, 8)).Trim(); // BPB_FilSysType, FAT32 family
        // FAT32 is checked first because the other offset holds different data on a FAT32 volume.
        if (fat32Label.StartsWith("FAT32", StringComparison.Ordinal)) return "FAT32";
        if (fatLabel.StartsWith("FAT", StringComparison.Ordinal)) return fatLabel;
        if (oem.StartsWith("ReFS", StringComparison.Ordinal)) return "ReFS";
        return oem.Length > 0 ? $"unrecognised (OEM id '{oem}')" : "unrecognised";
    }

    private static int Decode(byte raw, int unitBytes) =>
        raw > 128 ? 1 << (256 - raw) : raw * unitBytes;

    public override string ToString() =>
        $"NTFS  {BytesPerSector} B/sector  {SectorsPerCluster} sectors/cluster  {BytesPerCluster} B/cluster  {BytesPerFileRecord} B/record  MFT @ LCN {MftStartLcn}";
}
