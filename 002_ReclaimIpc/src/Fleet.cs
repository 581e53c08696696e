using System.Text.Json.Serialization;
namespace Reclaim.Ipc;
/// <summary>One machine's state for the fleet console: what is allocated where, what belongs to which user,<br/>
/// and what is taking space. Everything on it already exists — the daemon's per-volume status and children,<br/>
/// the regenerable findings, the empty-folder and stale counts, the owner breakdown — this only gathers it<br/>
/// into one document a console can ask a daemon for in a single round trip and pool with the same question<br/>
/// asked of every other machine.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class Fleet
{
    /// <summary>Version of the document. It changes only when a member is removed or redefined; a member<br/>
    /// added later is appended and the schema number is left alone.</summary>
    public const int Schema = 1;
    const int RootNode = 5;
    /// <summary>
    /// TopEntries sets both the list's capacity and how many children are requested, so raising it
    /// changes the size of the request as well.
    /// </summary>
    const int TopEntries = 12, TopOwners = 6;
    /// <summary>What this machine looks like right now: every volume the daemon supervises, what each holds and<br/>
    /// what belongs to whom, and the drives' own reports of their health. One call.</summary>
    public static async System.Threading.Tasks.Task<Document> ReadAsync(ServiceClient client, string version, System.Threading.CancellationToken cancellation = default)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var volumes = new List<Volume>();
        foreach (var v in await client.ListVolumesAsync(cancellation))
        {
            var state = v.State;
            // Volumes the daemon has not finished or has lost get a row from the listing alone,
            // with indexed false, and no further service calls are made for them.
            if (state is not IndexState.Ready and not IndexState.Stale)
            {
                volumes.Add(new Volume(v.Drive.ToString(), v.Label, v.Filesystem, v.TotalBytes, v.FreeBytes, state.ToString(),
                    false, 0, 0, 0, 0, null, 0, 0, 0, 0, 0, [], [], null));
                continue;
            }
            try { volumes.Add(await ReadVolumeAsync(client, v, cancellation)); }
            // one volume that cannot be read does not blank the whole report; it appears as a row saying so.
            catch (ServiceException error)
            {
                // The row keeps indexed true and all sizes zero, so a consumer tells a failed read
                // from an empty volume only by the note being set.
                volumes.Add(new Volume(v.Drive.ToString(), v.Label, v.Filesystem, v.TotalBytes, v.FreeBytes, state.ToString(),
                    true, 0, 0, 0, 0, null, 0, 0, 0, 0, 0, [], [], $"{error.Code}: {error.Message}"));
            }
        }
        var disks = new List<Disk>();
        try
        {
            foreach (var result in await client.DiskHealthAsync(cancellation))
            {
                disks.Add(new Disk(result.Drive.ToString(), result.Model, result.Media, result.Bus, result.SizeBytes,
                    result.Health switch { 0 => "healthy", 1 => "warning", 2 => "unhealthy", _ => "unknown" },
                    result.HasCounters, result.Temperature, result.Wear, result.PowerOnHours, result.UncorrectedErrors,
                    result.PredictFailure, result.Trouble, result.Why));
            }
        }
        catch (ServiceException) { } // the drives' reports are advisory; the fleet does not need them to hold
        string operatingSystem;
        try
        {
            // the system name by build, with the installation type telling a server apart from build 20348 on,
            // and a plain "Windows" when the version cannot be read.
            operatingSystem = System.Environment.OSVersion.Version.Build >= 20348 && IsServer()
                ? $"Windows Server (build {System.Environment.OSVersion.Version.Build})"
                : System.Environment.OSVersion.Version.Build >= 22000
                    ? $"Windows 11 (build {System.Environment.OSVersion.Version.Build})"
                    : $"Windows (build {System.Environment.OSVersion.Version.Build})";
        }
        catch (System.Exception) { operatingSystem = "Windows"; }
        // The time covers the volume reads, the disk reports and the OS name. It is stopped before
        // the document is built, so serialization is not counted.
        timer.Stop();
        return new Document(Schema, System.Environment.MachineName, operatingSystem,
            (long)System.Environment.TickCount64 / 1000, System.DateTime.UtcNow, version, volumes, disks, (int)timer.ElapsedMilliseconds);
    }
    static async System.Threading.Tasks.Task<Volume> ReadVolumeAsync(ServiceClient client, VolumeDto v, System.Threading.CancellationToken cancellation)
    {
        var status = await client.GetStatusAsync(v.Drive, cancellation);
        var top = new List<Entry>(TopEntries);
        // The request already asks for entries sorted by allocated size, so the order of the top
        // list is the order the daemon returns.
        foreach (var child in (await client.GetChildrenAsync(v.Drive, RootNode, SortBy.Allocated, true, 0, TopEntries, cancellation)).Entries)
        {
            // Children with nothing allocated are dropped after the request, so the top list can
            // hold fewer than TopEntries rows even when the folder has more children.
            if (child.Allocated <= 0) continue;
            top.Add(new Entry(child.Name, child.Allocated, child.Reclaimable, child.Files,
                child.LastWriteFileTime <= 0 ? null : System.DateTime.FromFileTimeUtc(child.LastWriteFileTime),
                (child.Flags & EntryFlags.Directory) != 0));
        }
        // Each of the optional counts below stays zero when its call fails. A zero here can mean
        // nothing found or could not ask, and the document does not say which.
        long regenerableBytes = 0; int regenerableCount = 0;
        try
        {
            var findings = await client.FindingsAsync(v.Drive, cancellation);
            regenerableBytes = findings.Allocated; regenerableCount = findings.Count;
        }
        catch (ServiceException) { }
        long staleBytes = 0; int staleCount = 0;
        try
        {
            // The stale cutoff is one year back from local now, passed as a Windows file time. A
            // file last written 400 days ago counts; one written 300 days ago does not.
            var stale = await client.CategoryAsync(v.Drive, Category.Stale, (System.DateTime.Now.AddDays(-365)).ToFileTime(), 1, cancellation);
            staleBytes = stale.Allocated; staleCount = stale.Total;
        }
        catch (ServiceException) { }
        int empty = 0;
        try
        {
            var folders = await client.CategoryAsync(v.Drive, Category.Empty, 0, 1, cancellation);
            empty = folders.Total;
        }
        catch (ServiceException) { }
        // the owner breakdown is asked for on NTFS volumes only.
        var owners = new List<Owner>(TopOwners);
        // The file system name is compared without regard to case.
        if (v.Filesystem.Equals("NTFS", System.StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Owners are ranked on this side by allocated bytes and cut to TopOwners. The list
                // is empty on non-NTFS volumes and when the call fails.
                foreach (var o in (await client.OwnersAsync(v.Drive, 0, cancellation))
                                      .OrderByDescending(o => o.Allocated).Take(TopOwners))
                {
                    // An owner with no resolved name is reported by its SID, so the name column
                    // can mix account names and SIDs.
                    owners.Add(new Owner(o.Name.Length > 0 ? o.Name : o.Sid, o.Allocated, o.Files, o.Orphaned));
                }
            }
            catch (ServiceException) { }
        }
        return new Volume(v.Drive.ToString(), v.Label, v.Filesystem, v.TotalBytes, v.FreeBytes, v.State.ToString(), true,
            status.TreeAllocated, status.VolumeAllocated, status.CurrentFiles, status.CurrentDirectories,
            status.LastSyncUtc > System.DateTime.MinValue ? status.LastSyncUtc : null,
            regenerableBytes, regenerableCount, staleBytes, staleCount, empty, top, owners, null);
    }
    /// <summary>True when the registry's installation type names a server, full or core; false on client<br/>
    /// installations and whenever the value cannot be read.</summary>
    static bool IsServer()
    {
        try
        {
            // A missing key gives a null here, so the method returns false instead of throwing.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var installation = key?.GetValue("InstallationType") as string;
            // Only these two exact values count, ignoring case. Any other installation type,
            // including a missing value, reads as a client.
            return installation != null && (installation.Equals("Server", System.StringComparison.OrdinalIgnoreCase)
                || installation.Equals("Server Core", System.StringComparison.OrdinalIgnoreCase));
        }
        catch (System.Exception) { return false; }
    }
    public static string ToJson(Document document) => System.Text.Json.JsonSerializer.Serialize(document, FleetJson.Default.Document);
    /// <summary>
    /// This returns null for the JSON literal null. Malformed text throws from the serializer
    /// rather than returning null.
    /// </summary>
    public static Document? FromJson(string json) => System.Text.Json.JsonSerializer.Deserialize(json, FleetJson.Default.Document);
    /// <summary>The whole document.</summary>
    public sealed record Document(
        [property: JsonPropertyName("schema")] int SchemaVersion,
        [property: JsonPropertyName("machine")] string Machine,
        [property: JsonPropertyName("os")] string Os,
        [property: JsonPropertyName("uptimeSeconds")] long UptimeSeconds,
        [property: JsonPropertyName("takenUtc")] System.DateTime TakenUtc,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("volumes")] IReadOnlyList<Volume> Volumes,
        [property: JsonPropertyName("disks")] IReadOnlyList<Disk> Disks,
        /// <summary>How long the daemon spent answering, in milliseconds. A machine whose service is slow to<br/>
        /// read is the same machine a dashboard is most useful for.</summary>
        [property: JsonPropertyName("milliseconds")] int Milliseconds);
    public sealed record Volume(
        [property: JsonPropertyName("drive")] string Drive,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("filesystem")] string Filesystem,
        [property: JsonPropertyName("total")] long Total,
        [property: JsonPropertyName("free")] long Free,
        [property: JsonPropertyName("state")] string State,
        /// <summary>False when the daemon does not hold this volume's index, and every size below is absent.</summary>
        [property: JsonPropertyName("indexed")] bool Indexed,
        [property: JsonPropertyName("treeAllocated")] long TreeAllocated,
        [property: JsonPropertyName("volumeAllocated")] long VolumeAllocated,
        [property: JsonPropertyName("files")] long Files,
        [property: JsonPropertyName("directories")] long Directories,
        [property: JsonPropertyName("lastSyncUtc")] System.DateTime? LastSyncUtc,
        [property: JsonPropertyName("regenerableBytes")] long RegenerableBytes,
        [property: JsonPropertyName("regenerableCount")] int RegenerableCount,
        [property: JsonPropertyName("staleBytes")] long StaleBytes,
        [property: JsonPropertyName("staleCount")] int StaleCount,
        [property: JsonPropertyName("emptyFolders")] int EmptyFolders,
        [property: JsonPropertyName("top")] IReadOnlyList<Entry> Top,
        [property: JsonPropertyName("owners")] IReadOnlyList<Owner> Owners,
        /// <summary>When this volume's row is an account of a failure rather than of a reading.</summary>
        [property: JsonPropertyName("note")] string? Note)
    {
        /// <summary>What the tree is not accounting for — page files, hibernation, MFT reserve — the same<br/>
        /// difference the product's own summary shows.</summary>
        [property: JsonIgnore]
        public long Outside => VolumeAllocated > TreeAllocated ? VolumeAllocated - TreeAllocated : 0;
    }
    public sealed record Entry(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("allocated")] long Allocated,
        [property: JsonPropertyName("reclaimable")] long Reclaimable,
        [property: JsonPropertyName("files")] int Files,
        [property: JsonPropertyName("lastWriteUtc")] System.DateTime? LastWriteUtc,
        [property: JsonPropertyName("isDirectory")] bool IsDirectory);
    public sealed record Owner(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("allocated")] long Allocated,
        [property: JsonPropertyName("files")] long Files,
        [property: JsonPropertyName("orphaned")] bool Orphaned);
    public sealed record Disk(
        [property: JsonPropertyName("drive")] string Drive,
        [property: JsonPropertyName("model")] string Model,
        [property: JsonPropertyName("media")] string Media,
        [property: JsonPropertyName("bus")] string Bus,
        [property: JsonPropertyName("size")] long SizeBytes,
        [property: JsonPropertyName("health")] string Health,
        [property: JsonPropertyName("hasCounters")] bool HasCounters,
        [property: JsonPropertyName("temperature")] int Temperature,
        [property: JsonPropertyName("wear")] int Wear,
        [property: JsonPropertyName("powerOnHours")] long PowerOnHours,
        [property: JsonPropertyName("uncorrectedErrors")] long UncorrectedErrors,
        [property: JsonPropertyName("predictFailure")] bool PredictFailure,
        [property: JsonPropertyName("trouble")] bool Trouble,
        [property: JsonPropertyName("why")] string Why);
}
