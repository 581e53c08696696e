/*
 * Sends each request to the in-process service on W: through ServiceClient over the named pipe,
 * and one test uses raw frames instead. Most tests first call ReadyAsync to connect and wait for
 * the index. They then check listings, sorts, categories and jobs against the tree RunningService
 * wrote, so each expected size, name and count follows from those files. One test starts a second
 * host in user mode beside the shared one.
 */
using System.IO.Pipes;
using Reclaim.Ipc;

namespace Reclaim.Tests.Service;

/// <summary>Each job of the service, asked through <see cref="ServiceClient"/> over the real pipe.</summary>
[Collection(OnAnImage.Name)]
public sealed class ServiceJobTests
{
    private const char W = RunningService.Drive;

    internal static async Task<(ServiceClient Client, StatusResult Status)> ReadyAsync()
    {
        // Connects with a 5-second timeout; the caller owns and disposes the client.
        var client = await ServiceClient.ConnectAsync(5_000);
        return (client, await RunningService.ReadyAsync(client));
    }

    /// <summary>
    /// Fetches up to 100 children sorted by name and fails unless exactly one has the given name.
    /// That is enough for the folders of this tree.
    /// </summary>
    internal static async Task<EntryDto> ChildAsync(ServiceClient client, int folder, string name)
        => (await client.GetChildrenAsync(W, folder, SortBy.Name, false, 0, 100)).Entries.Single(e => e.Name == name);

    [Fact]
    public async Task Lists_the_volumes()
    {
        using var client = await ServiceClient.ConnectAsync(5_000);
        // RECLAIM_VOLUMES names only W, so exactly one volume is listed.
        var volume = Assert.Single(await client.ListVolumesAsync());
        Assert.Equal((W, "NTFS"), (volume.Drive, volume.Filesystem));
        // The image is neither empty nor full.
        Assert.InRange(volume.FreeBytes, 1, volume.TotalBytes - 1);
        Assert.True(client.Hello.IsElevatedAdministrator);
    }

    [Fact]
    public async Task Opens_an_index_and_reports_it_ready()
    {
        var (client, status) = await ReadyAsync();
        using var _ = client;
        // An image has no journal: indexed, but shown as stale.
        Assert.Equal(IndexState.Stale, status.State);
        // report.bin (200,000 bytes), the two 100,000-byte copies and clip.mp4 (300,000) already
        // make 700,000 bytes, so their clusters exceed 600,000.
        Assert.True(status.TreeAllocated > 600_000);
        var volume = (await client.ListVolumesAsync()).Single();
        // The status's volume figure must match the total minus free bytes from the volume
        // listing.
        Assert.Equal(volume.TotalBytes - volume.FreeBytes, status.VolumeAllocated);
        Assert.Equal(IndexState.Stale, volume.State);
    }

    [Fact]
    public async Task Lists_children_in_every_order_and_page()
    {
        var (client, _) = await ReadyAsync();
        using var _c = client;
        // Names starting with $ are NTFS metadata files at the root and are left out.
        async Task<string[]> Names(SortBy sort, bool descending, int offset = 0, int count = 100)
            => (await client.GetChildrenAsync(W, 5, sort, descending, offset, count)).Entries
                .Select(e => e.Name).Where(n => !n.StartsWith('$')).ToArray();

        Assert.Equal(["app", "docs", "empty", "media", "old"], await Names(SortBy.Name, false));
        Assert.Equal(["old", "media", "empty", "docs", "app"], await Names(SortBy.Name, true));
        // media holds 400,000 bytes in two files and docs about 300,000, so the two lead both size
        // orders.
        Assert.Equal(["media", "docs"], (await Names(SortBy.Allocated, true))[..2]);
        Assert.Equal(["media", "docs"], (await Names(SortBy.Logical, true))[..2]);
        // docs holds three files: report.bin, copy-a.bin and deep\note.txt.
        Assert.Equal("docs", (await Names(SortBy.Files, true))[0]);
        // old's time was set three years back, so it sorts first by modification time ascending.
        Assert.Equal("old", (await Names(SortBy.Modified, false))[0]);

        var all = await client.GetChildrenAsync(W, 5, SortBy.Name, false, 0, 100);
        var page = await client.GetChildrenAsync(W, 5, SortBy.Name, false, 2, 3);
        Assert.Equal(all.Total, page.Total);
        // A page of 3 from offset 2 must equal the same slice of the full listing and report the
        // same total.
        Assert.Equal(all.Entries.Skip(2).Take(3), page.Entries);
        var docs = all.Entries.Single(e => e.Name == "docs");
        Assert.True(docs.Flags.HasFlag(EntryFlags.IsDirectory));
        Assert.Equal((3, 2), (docs.Files, docs.Directories));
    }

    [Fact]
    public async Task Gives_the_path_of_a_node()
    {
        var (client, _) = await ReadyAsync();
        using var _c = client;
        var deep = await ChildAsync(client, (await ChildAsync(client, 5, "docs")).NodeId, "deep");
        Assert.Equal(@"W:\docs\deep", await client.GetPathAsync(W, deep.NodeId));
    }

    [Fact]
    public async Task Searches_names_and_refuses_short_queries()
    {
        var (client, _) = await ReadyAsync();
        using var _c = client;
        // The four-character query NOTE matches note.txt regardless of case, while the
        // two-character no is refused.
        var found = await client.SearchAsync(W, "NOTE", 10);
        Assert.Equal(@"W:\docs\deep\note.txt", Assert.Single(found.Hits).Path);
        var refused = await Assert.ThrowsAsync<ServiceException>(() => client.SearchAsync(W, "no", 10));
        Assert.Equal(ErrorCode.BadPath, refused.Code);
    }

    [Fact]
    public async Task Finds_regenerable_folders()
    {
        var (client, _) = await ReadyAsync();
        using var _c = client;
        var findings = await client.FindingsAsync(W);
        var group = Assert.Single(findings.Groups);
        // node_modules sits beside package.json in app and is the only such folder, so there is
        // one group of one.
        Assert.Equal((1, @"W:\app\node_modules"), (group.Count, group.LargestPath));
    }

    [Fact]
    public async Task Answers_each_category()
    {
        var (client, status) = await ReadyAsync();
        using var _c = client;
        var large = await client.CategoryAsync(W, Category.Large, 350_000);
        // media holds about 400,000 bytes, over the 350,000 threshold, while deep holds only a
        // 5-byte note.
        Assert.Contains(large.Hits, h => h.Path == @"W:\media");
        Assert.DoesNotContain(large.Hits, h => h.Path == @"W:\docs\deep");
        // W:\media is inside the volume's own folder, so its bytes are counted once, in the volume's.
        Assert.Equal(status.TreeAllocated, large.Allocated);

        // Only the top of a chain of empty folders, and of stale places.
        var empty = await client.CategoryAsync(W, Category.Empty);
        Assert.Equal([@"W:\empty"], empty.Hits.Select(h => h.Path));
        // A cutoff one year back catches only old, which is dated three years back.
        var stale = await client.CategoryAsync(W, Category.Stale, DateTime.UtcNow.AddYears(-1).ToFileTimeUtc());
        Assert.Equal([@"W:\old"], stale.Hits.Select(h => h.Path));
        // With take: 0 the one stale place is still counted, but no hits are sent.
        var totalsOnly = await client.CategoryAsync(W, Category.Stale, DateTime.UtcNow.AddYears(-1).ToFileTimeUtc(), take: 0);
        Assert.Equal((1, 0), (totalsOnly.Total, totalsOnly.Hits.Count));
        // With a cutoff after the image was made, every top place is stale, but not the file system's own files.
        var all = await client.CategoryAsync(W, Category.Stale, DateTime.UtcNow.AddMinutes(1).ToFileTimeUtc());
        Assert.Equal([@"W:\app", @"W:\docs", @"W:\empty", @"W:\media", @"W:\old"], all.Hits.Select(h => h.Path).Order());

        var findings = await client.CategoryAsync(W, Category.Findings);
        Assert.Equal([@"W:\app\node_modules"], findings.Hits.Select(h => h.Path));
        var unknown = await Assert.ThrowsAsync<ServiceException>(() => client.CategoryAsync(W, (Category)9));
        // An unknown category value is refused with BadPath, the same code as a query that is too
        // short.
        Assert.Equal(ErrorCode.BadPath, unknown.Code);
    }

    [Fact]
    public async Task Sends_a_subtree_largest_first()
    {
        var (client, _) = await ReadyAsync();
        using var _c = client;
        var docs = await ChildAsync(client, 5, "docs");
        var rows = await client.SubtreeAsync(W, docs.NodeId);
        // The first row is the requested folder, with -1 marking that it has no parent row.
        Assert.Equal((-1, docs.NodeId), (rows[0].Parent, rows[0].Entry.NodeId));
        // Rows under the floor of 64 KiB are left out.
        Assert.Equal(["docs", "report.bin", "copy-a.bin"], rows.Select(r => r.Entry.Name));
        // Parent holds a row index, so copy-a.bin's 0 points at the docs row.
        Assert.Equal(0, rows[2].Parent);
    }

    [Fact]
    public async Task Names_the_owners()
    {
        var (client, _) = await ReadyAsync();
        using var _c = client;
        var owner = (await client.OwnersAsync(W, 5)).Single(o => o.Sid == "S-1-5-32-544");
        Assert.Equal((@"BUILTIN\Administrators", false), (owner.Name, owner.Orphaned));
        // The tree has eight files: report.bin, note.txt, copy-a.bin, copy-b.bin, clip.mp4,
        // package.json, lib.js and ancient.txt.
        Assert.True(owner.Files >= 8);
        Assert.Contains(owner.Places, p => p.Path == @"W:\docs" && p.Entry.Name == "docs");
    }

    [Fact]
    public async Task Lists_files_by_extension()
    {
        var (client, _) = await ReadyAsync();
        using var _c = client;
        // Extensions match without regard to case or a leading dot. Among the .bin and .mp4 files
        // only report.bin (200,000) and clip.mp4 (300,000) reach 150,000; the 100,000-byte copies
        // do not.
        var (total, hits) = await client.ListByExtensionAsync(W, [".MP4", "bin"], 150_000, 0, 10);
        Assert.Equal(2, total);
        Assert.Equal([@"W:\docs\report.bin", @"W:\media\clip.mp4"], hits.Select(h => h.Path));
        // Offset 1 skips report.bin, leaving clip.mp4.
        var (_, second) = await client.ListByExtensionAsync(W, ["mp4", "bin"], 150_000, 1, 10);
        Assert.Equal(@"W:\media\clip.mp4", Assert.Single(second).Path);
    }

    [Fact]
    public async Task Runs_the_duplicate_job_to_its_end()
    {
        var (client, _) = await ReadyAsync();
        using var _c = client;
        var result = await client.DuplicatesAsync(W, 64 * 1024);
        // The job runs in the background, so the same request is repeated until it stops running,
        // for about 10 seconds at most.
        for (var tries = 0; result.Running && tries < 100; tries++)
        {
            await Task.Delay(100);
            result = await client.DuplicatesAsync(W, 64 * 1024);
        }
        Assert.Equal(DuplicateState.Done, result.State);
        // The two copies share a size, so they alone are read.
        Assert.Equal(2, result.FilesToRead);
    }

    [Fact]
    public async Task Measures_what_a_folder_occupies()
    {
        var (client, _) = await ReadyAsync();
        using var _c = client;
        var media = await ChildAsync(client, 5, "media");
        var measured = await client.MeasurePhysicalAsync(W, media.NodeId);
        // media holds copy-b.bin and clip.mp4; both are read and the measurement is not capped.
        Assert.Equal((2, 0, false), (measured.Files, measured.Unreadable, measured.Capped));
        Assert.Equal(media.Allocated, measured.Allocated);
        // The measured bytes must match both the index's figure for media and the allocated total.
        Assert.Equal(measured.Allocated, measured.Physical);
    }

    [Fact]
    public async Task Reports_no_shadow_copies_or_disk_health_without_the_host()
    {
        using var client = await ServiceClient.ConnectAsync(5_000);
        Assert.Equal(default, await client.ShadowCopiesAsync(W));
        Assert.Empty(await client.DiskHealthAsync());
    }

    [Fact]
    public async Task Reindexes_on_request()
    {
        var (client, before) = await ReadyAsync();
        using var _c = client;
        var asked = await client.ReindexAsync(W);
        // The request answers at once with Building. The rebuilt index then holds the same files
        // and a later sync time.
        Assert.Equal(IndexState.Building, asked.State);
        var after = await RunningService.ReadyAsync(client);
        Assert.Equal(before.Files, after.Files);
        Assert.True(after.LastSyncUtc > before.LastSyncUtc);
    }

    [Fact]
    public async Task Serves_the_user_alone_walking_the_volume_in_user_mode()
    {
        using var stopping = new CancellationTokenSource();
        // This host's log goes to a fresh file in the temp folder, which the finally block
        // deletes.
        using var log = new Reclaim.Service.ServiceLog(Path.GetTempPath(), $"reclaim-user-{Guid.NewGuid():N}.log");
        var host = new Reclaim.Service.ServiceHost(log, [], userMode: true).RunAsync(stopping.Token);
        try
        {
            using var client = await ServiceClient.ConnectAsync(5_000, userMode: true);
            var status = await RunningService.ReadyAsync(client);
            // In user mode the host reports the index as Stale and 0 for VolumeAllocated, yet
            // lists the same top folders.
            Assert.Equal((IndexState.Stale, 0L), (status.State, status.VolumeAllocated));
            var names = (await client.GetChildrenAsync(W, 5, SortBy.Name, false, 0, 100)).Entries.Select(e => e.Name);
            Assert.Equal(["app", "docs", "empty", "media", "old"], names.Where(n => !n.StartsWith('$')));
            var stale = await client.CategoryAsync(W, Category.Stale, DateTime.UtcNow.AddMinutes(1).ToFileTimeUtc());
            Assert.Equal([@"W:\app", @"W:\docs", @"W:\empty", @"W:\media", @"W:\old"], stale.Hits.Select(h => h.Path).Order());
        }
        finally
        {
            stopping.Cancel();
            // The host is awaited after cancellation so it has stopped before its log file is
            // deleted.
            await host;
            File.Delete(log.Path!);
        }
    }

    [Fact]
    public async Task Refuses_an_unknown_opcode_and_keeps_the_connection()
    {
        using var pipe = new NamedPipeClientStream(".", Protocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5_000);
        var hello = new PayloadWriter();
        // The protocol is spoken by hand here: a Hello frame carrying Protocol.Version, which the
        // service answers with a Hello.
        hello.WriteUInt16(Protocol.Version);
        await Frame.WriteAsync(pipe, Opcode.Hello, hello.Written.ToArray());
        Assert.Equal(Opcode.Hello, (await Frame.ReadAsync(pipe))!.Value.Opcode);

        await Frame.WriteAsync(pipe, (Opcode)999, Array.Empty<byte>());
        var (opcode, payload) = (await Frame.ReadAsync(pipe))!.Value;
        Assert.Equal(Opcode.Error, opcode);
        // The error payload starts with the error code as a UInt16.
        Assert.Equal(ErrorCode.UnknownOpcode, (ErrorCode)new PayloadReader(payload).ReadUInt16());

        // A second Hello that still gets an answer shows the connection stayed open after the
        // error.
        await Frame.WriteAsync(pipe, Opcode.Hello, hello.Written.ToArray());
        Assert.Equal(Opcode.Hello, (await Frame.ReadAsync(pipe))!.Value.Opcode);
    }
}
