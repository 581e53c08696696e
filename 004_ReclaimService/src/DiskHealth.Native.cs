/*
 * Reads physical-disk health through Windows Storage Management queries and maps it onto drive
 * letters. Read runs Query as the service's identity and turns any exception that escapes into a
 * logged empty list. Query first builds one Disk per physical disk, keyed by DeviceId. It then
 * fills those same objects in place from reliability counters and failure prediction, both
 * optional passes whose errors are swallowed. Last, it lists partitions that have a letter and
 * emits one DTO for each partition whose disk number matches a known disk.
 */
namespace Reclaim.Service;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class DiskHealth
{
    const string Storage = @"\\.\root\Microsoft\Windows\Storage";

    /// <summary>
    /// Reads drive health from Windows Storage Management, one row per drive
    /// letter. Properties that cannot be read fall back to defaults, reliability
    /// counters and failure prediction are optional, and any failure of the read
    /// as a whole is logged and gives an empty list.
    ///
    /// The queries run as the service's own identity.
    /// </summary>
    public static System.Collections.Generic.List<global::Reclaim.Ipc.DiskHealthDto> Read(
        System.Action<string>? log = null)
    {
        // Only the physical-disk and partition queries can throw out of Query, since the two
        // optional passes catch their own errors; either failure lands here and gives an empty
        // list rather than a partial one.
        try
        {
            return AsService.Run(() => Query(log));
        }
        catch (System.Exception error)
        {
            log?.Invoke("Disk health: " + error.GetType().Name + ": " + error.Message);
            return [];
        }
    }

    static System.Collections.Generic.List<global::Reclaim.Ipc.DiskHealthDto> Query(
        System.Action<string>? log)
    {
        // Keys are compared ordinally, so DeviceIds must match exactly; a later row with the same
        // DeviceId replaces the earlier one.
        var disksById = new System.Collections.Generic.Dictionary<string, Disk>(System.StringComparer.Ordinal);
        using (var searcher = new System.Management.ManagementObjectSearcher(
            new System.Management.ManagementScope(Storage),
            new System.Management.ObjectQuery(
                "SELECT DeviceId, FriendlyName, MediaType, BusType, HealthStatus, Size " +
                "FROM MSFT_PhysicalDisk")))
        {
            foreach (System.Management.ManagementBaseObject row in searcher.Get())
            using (row)
            {
                var disk = new Disk
                {
                    Id = Text(row, "DeviceId"),
                    Model = Text(row, "FriendlyName"),
                    Media = Int(row, "MediaType"),
                    Bus = Int(row, "BusType"),
                    Health = Int(row, "HealthStatus", 5),
                    Size = Long(row, "Size"),
                };
                // A disk with no DeviceId could never be matched by the later passes, so it is not
                // kept.
                if (disk.Id.Length > 0) disksById[disk.Id] = disk;
            }
        }

        // With no disks there is nothing to enrich or map, so the remaining three queries are
        // skipped.
        if (disksById.Count == 0) return [];

        // If this pass fails partway, disks already visited keep their counters and the rest keep
        // Counters false with default values.
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                new System.Management.ManagementScope(Storage),
                new System.Management.ObjectQuery(
                    "SELECT DeviceId, Temperature, TemperatureMax, Wear, PowerOnHours, " +
                    "ReadErrorsUncorrected, WriteErrorsUncorrected FROM MSFT_StorageReliabilityCounter"));
            foreach (System.Management.ManagementBaseObject row in searcher.Get())
            using (row)
            {
                // Counter rows for a DeviceId that the first query did not return are ignored.
                if (!disksById.TryGetValue(Text(row, "DeviceId"), out var disk)) continue;
                disk.Counters = true;
                disk.Temperature = Int(row, "Temperature");
                disk.TemperatureMax = Int(row, "TemperatureMax");
                // A wear value that is not reported at all is unavailable (-1),
                // not zero wear.
                disk.Wear = row["Wear"] is null ? -1 : Int(row, "Wear");
                disk.PowerOnHours = Long(row, "PowerOnHours");
                // A missing read or write count reads as 0 through Long, so the sum still holds
                // the other count.
                disk.Uncorrected = Long(row, "ReadErrorsUncorrected") +
                                   Long(row, "WriteErrorsUncorrected");
            }
        }
        catch (System.Exception) { }

        try
        {
            using var overall = new System.Management.ManagementObjectSearcher(
                new System.Management.ManagementScope(@"\\.\root\wmi"),
                new System.Management.ObjectQuery(
                    "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus"));
            foreach (System.Management.ManagementBaseObject row in overall.Get())
            using (row)
            {
                var value = row["PredictFailure"];

                // Only a boolean true counts; null or a value of another type is treated as no
                // prediction.
                bool predict = value is bool b && b;
                // Not every physical disk has a corresponding WMI status row with
                // a reliable instance alias. This status is an optional
                // cross-check; if only one physical disk exists, apply it to that
                // disk. Multi-disk systems retain only per-disk evidence.
                if (predict && disksById.Count == 1)
                    foreach (var disk in disksById.Values) disk.PredictFailure = true;
            }
        }
        catch (System.Exception) { }

        var partitions = new System.Collections.Generic.List<(char Letter, string DiskNumber)>();
        using (var searcher = new System.Management.ManagementObjectSearcher(
            new System.Management.ManagementScope(Storage),
            new System.Management.ObjectQuery(
                "SELECT DriveLetter, DiskNumber FROM MSFT_Partition")))
        {
            foreach (System.Management.ManagementBaseObject row in searcher.Get())
            using (row)
            {
                var raw = row["DriveLetter"];
                // The letter may arrive as a char, a UInt16 or a string; anything else, including
                // an empty string, becomes '\0', which the next check rejects.
                char letter = raw switch
                {
                    char c => c,
                    ushort u => (char)u,
                    string s when s.Length > 0 => s[0],
                    _ => '\0',
                };
                if (!char.IsAsciiLetter(letter)) continue;
                // Upper-casing makes 'c' and 'C' the same drive in the output.
                partitions.Add((char.ToUpperInvariant(letter), Text(row, "DiskNumber")));
            }
        }

        var mapped = new System.Collections.Generic.List<global::Reclaim.Ipc.DiskHealthDto>();
        foreach (var (letter, diskNumber) in partitions)
        {
            // A disk with several lettered partitions yields one row per letter, each carrying the
            // same disk values.
            if (!disksById.TryGetValue(diskNumber, out var disk)) continue;
            mapped.Add(new global::Reclaim.Ipc.DiskHealthDto(
                letter, disk.Model, disk.Media, disk.Bus, disk.Health, disk.Size,
                disk.Counters, disk.Temperature, disk.TemperatureMax, disk.Wear,
                disk.PowerOnHours, disk.Uncorrected, disk.PredictFailure));
        }
        return mapped;
    }

    static string Text(System.Management.ManagementBaseObject o, string name)
    {
        // A missing property or any failure while reading it gives an empty string instead of an
        // exception.
        try { return o[name]?.ToString()?.Trim() ?? ""; }
        catch (System.Exception) { return ""; }
    }

    static int Int(System.Management.ManagementBaseObject o, string name, int fallback = 0)
    {
        try
        {
            // The value is parsed from its string form, so a numeric property of any width works:
            // a UInt16 of 3 gives "3" and then 3, while text that does not parse returns the
            // fallback.
            return o[name] is { } value && int.TryParse(value.ToString(), out var parsed)
                ? parsed : fallback;
        }
        catch (System.Exception) { return fallback; }
    }

    static long Long(System.Management.ManagementBaseObject o, string name)
    {
        try
        {
            return o[name] is { } value && long.TryParse(value.ToString(), out var parsed)
                ? parsed : 0;
        }
        catch (System.Exception) { return 0; }
    }

    /// <summary>
    /// A mutable class, so the counter and prediction passes can update the instance held in the
    /// dictionary; Health 5 and Wear -1 match the defaults used when a value cannot be read.
    /// </summary>
    sealed class Disk
    {
        public string Id = "";
        public string Model = "";
        public int Media;
        public int Bus;
        public int Health = 5;
        public long Size;
        public int Temperature;
        public int TemperatureMax;
        public int Wear = -1;
        public long PowerOnHours;
        public long Uncorrected;
        public bool Counters;
        public bool PredictFailure;
    }
}
