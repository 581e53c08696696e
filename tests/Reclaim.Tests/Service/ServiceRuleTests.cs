/*
 * Tests the service's refusals and the logic under its jobs against the shared image fixture
 * mounted as W:. Some tests go through a client from ServiceJobTests.ReadyAsync, one speaks raw
 * frames on the pipe as an unprivileged user, and the rest call VolumeIndex, DuplicateScan,
 * PhysicalScan and IndexManager directly. They find files by W: paths or by node numbers, with
 * node 5 as the parent of docs. One test widens the process-wide RECLAIM_VOLUMES and puts it back
 * to the fixture image alone in a finally block.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Reclaim.Indexer;
using Reclaim.Indexer.Native;
using Reclaim.Ipc;
using Reclaim.Service;
using Images = Reclaim.Tests.Indexer.Volumes;

namespace Reclaim.Tests.Service;

/// <summary>The rules the jobs rest on, and the logic beneath the jobs that read files by their Windows paths.</summary>
[Collection(OnAnImage.Name)]
public sealed class ServiceRuleTests(RunningService service)
{
    private const char W = RunningService.Drive;

    [Fact]
    public async Task Refuses_what_the_rules_forbid_and_keeps_the_connection()
    {
        var (client, _) = await ServiceJobTests.ReadyAsync();
        using var _c = client;
        // Unwraps the ServiceException a request throws and returns its code, so each refusal is
        // checked by code alone.
        async Task<ErrorCode> Refusal(Func<Task> ask) => (await Assert.ThrowsAsync<ServiceException>(ask)).Code;

        // Q has no image configured, so opening it and asking its status are refused, each with
        // its own code.
        Assert.Equal(ErrorCode.VolumeNotReady, await Refusal(() => client.OpenIndexAsync('Q')));
        Assert.Equal(ErrorCode.NotIndexed, await Refusal(() => client.GetStatusAsync('Q')));
        // A page one larger than Protocol.MaxPageSize is refused with BadPath, the same code as a
        // bad node.
        Assert.Equal(ErrorCode.BadPath, await Refusal(() => client.GetChildrenAsync(W, 5, SortBy.Name, false, 0, Protocol.MaxPageSize + 1)));
        var docs = await ServiceJobTests.ChildAsync(client, 5, "docs");
        var report = await ServiceJobTests.ChildAsync(client, docs.NodeId, "report.bin");
        // report.bin is a file, so listing its children is refused like a path that does not
        // exist.
        Assert.Equal(ErrorCode.BadPath, await Refusal(() => client.GetChildrenAsync(W, report.NodeId, SortBy.Name, false, 0, 10)));
        Assert.Equal(ErrorCode.BadPath, await Refusal(() => client.GetPathAsync(W, int.MaxValue)));
        // After five refusals the same connection still answers, which shows an error reply does
        // not close it.
        Assert.Single(await client.ListVolumesAsync());
    }

    // setresuid made straight to the kernel changes the calling thread's user alone; the service's
    // threads in this process stay root, as libc's seteuid would not leave them.
    [DllImport("libc")]
    private static extern long syscall(long number, int ruid, int euid, int suid);

    private static long SetThreadUser(int euid)
        => syscall(RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? 147 : 117, -1, euid, -1);

    [Fact]
    public async Task A_caller_who_is_not_elevated_is_told_no_path_in_a_folder_it_may_not_read()
    {
        var (client, _) = await ServiceJobTests.ReadyAsync();
        using var _c = client;
        var report = await ServiceJobTests.ChildAsync(client, (await ServiceJobTests.ChildAsync(client, 5, "docs")).NodeId, "report.bin");

        // The service knows its caller by the user that connected: here nobody, who may read no folder of W:.
        using var pipe = new NamedPipeClientStream(".", Protocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        Assert.Equal(0, SetThreadUser(65534));
        // The connection must be made while this thread is nobody, since that is the user the
        // service sees; the finally puts root back even if Connect times out, so later tests on
        // this thread keep root.
        try { pipe.Connect(5_000); }
        finally { Assert.Equal(0, SetThreadUser(0)); }
        // Sends one framed request and reads the single frame that answers it, without the client
        // library's handshake.
        async Task<(Opcode Opcode, byte[] Payload)> Ask(Opcode opcode, PayloadWriter request)
        {
            await Frame.WriteAsync(pipe, opcode, request.Written.ToArray());
            return (await Frame.ReadAsync(pipe))!.Value;
        }
        var hello = new PayloadWriter();
        hello.WriteUInt16(Protocol.Version);
        Assert.Equal(0, (await Ask(Opcode.Hello, hello)).Payload[^1]); // not an elevated administrator

        var getPath = new PayloadWriter();
        getPath.WriteChar(W);
        getPath.WriteInt32(report.NodeId);
        var (opcode, payload) = await Ask(Opcode.GetPath, getPath);
        Assert.Equal(Opcode.Error, opcode);
        Assert.Equal(ErrorCode.AccessDenied, (ErrorCode)new PayloadReader(payload).ReadUInt16());
        // The error payload must not carry the folder's name, so a refused caller learns nothing
        // of the path.
        Assert.DoesNotContain("docs", System.Text.Encoding.UTF8.GetString(payload));
    }

    [Fact]
    public async Task A_second_service_on_the_same_pipe_is_refused()
    {
        using var log = new ServiceLog(service.Folder, "second.log");
        // The fixture's service already holds the pipe, so a second host fails at once instead of
        // serving alongside it.
        var second = new ServiceHost(log, [], userMode: false).RunAsync(CancellationToken.None);
        Assert.Contains("already in use", (await Assert.ThrowsAsync<InvalidOperationException>(() => second)).Message);
    }

    [Fact]
    public async Task A_path_resolves_to_the_node_its_file_reference_names()
    {
        // What ResolvePath asks of the disk under the caller's token: the record number in the low
        // 48 bits of the file reference is the index's node; a missing path is error 2, refused as BadPath.
        var (client, _) = await ServiceJobTests.ReadyAsync();
        using var _c = client;
        var docs = await ServiceJobTests.ChildAsync(client, 5, "docs");
        Assert.Equal(docs.NodeId, (int)(Win32.GetFileReferenceNumber(@"W:\docs") & 0x0000_FFFF_FFFF_FFFF));
        Assert.Equal(2, Assert.Throws<Win32Exception>(() => Win32.GetFileReferenceNumber(@"W:\nothing")).NativeErrorCode);
    }

    [Fact]
    public void Forgetting_a_folder_takes_its_records_and_bytes_out_of_the_tree()
    {
        using var index = VolumeIndex.Open(W);
        var store = index.Store;
        var docs = store.ResolveNames(5, ["docs"]);
        // Rollups are taken before Forget, since afterwards the folder's own figures are gone.
        var (root, folder) = (store.RollupOf(5), store.RollupOf(docs));
        Assert.Equal(5, store.Forget(docs));
        Assert.False(store.InUse(docs));
        // Root's allocated bytes drop by exactly the folder's, so forgetting updates every rollup
        // above the folder.
        Assert.Equal(root.Allocated - folder.Allocated, store.RollupOf(5).Allocated);
        // A path beneath the forgotten folder no longer resolves, and -1 is how ResolveNames
        // reports that.
        Assert.Equal(-1, store.ResolveNames(5, ["docs", "deep"]));
    }

    [Fact]
    public void Duplicates_share_a_size_and_a_content()
    {
        var tree = Path.Combine(service.Folder, "tree");
        var other = Path.Combine(service.Folder, "other.bin");
        // other.bin has the same length as the copies but random bytes, so only a content
        // comparison can tell it apart.
        File.WriteAllBytes(other, RandomNumberGenerator.GetBytes(RunningService.Copy.Length));
        long size = RunningService.Copy.Length;
        var candidates = new List<DuplicateScan.Candidate>
        {
            new(1, size, Path.Combine(tree, "docs", "copy-a.bin")),
            new(2, size, other),
            new(3, size, Path.Combine(tree, "media", "copy-b.bin")),
            new(4, size, Path.Combine(tree, "gone.bin")),
        };
        var progress = new DuplicateScan.Progress();
        // Of four same-sized candidates, only the two copies match; the random file differs and
        // gone.bin cannot be read, so one group remains.
        var group = Assert.Single(DuplicateScan.Run(candidates, long.MaxValue, progress, default));
        Assert.Equal([1, 3], group.Members.Select(m => m.Node).Order());
        // Two identical copies waste one copy's size, since keeping either would free the other.
        Assert.Equal(size, group.Wasted);

        // A spent budget leaves the rest unread rather than guessed.
        var spent = new DuplicateScan.Progress();
        Assert.Empty(DuplicateScan.Run(candidates, 1, spent, default));
        Assert.True(spent.BudgetSpent);
    }

    [Fact]
    public void Shared_extents_are_counted_once()
    {
        // Runs (10,10) and (15,10) cover clusters 10 to 25, so their overlap is counted once and
        // the union is 15.
        Assert.Equal(15, PhysicalScan.Union([(10, 10), (15, 10)]));
        // Unsorted input is accepted: (2,3) lies inside (0,10), so only 10 plus 10 from (100,10)
        // remain.
        Assert.Equal(20, PhysicalScan.Union([(100, 10), (0, 10), (2, 3)]));
        var runs = new List<(long Cluster, long Count)>();
        Assert.True(PhysicalScan.CollectRuns(@"W:\media\clip.mp4", runs));
        // The expected count assumes 4096-byte clusters: 300,000 / 4096 is 73 by integer division,
        // plus one partial cluster, gives 74.
        Assert.Equal(300_000 / 4096 + 1, runs.Sum(r => r.Count));
        Assert.False(PhysicalScan.CollectRuns(@"W:\nothing", runs));
    }

    [Fact]
    public async Task A_volume_that_fails_to_build_is_built_again_on_the_next_request()
    {
        // A 1 MiB zero image carrying only the FAT32 labels at offsets 3 and 82; the test expects
        // indexing it to fail.
        var fat = new byte[1 << 20];
        "MSWIN4.1"u8.CopyTo(fat.AsSpan(3));
        "FAT32   "u8.CopyTo(fat.AsSpan(82));
        var image = Path.Combine(service.Folder, "v.img");
        File.WriteAllBytes(image, fat);
        // The third argument of 1 overwrites the fixture's value, adding V beside W for the
        // IndexManager created below.
        Images.setenv("RECLAIM_VOLUMES", $"{W}={service.Image};V={image}", 1);
        var lines = new System.Collections.Concurrent.ConcurrentQueue<string>();
        try
        {
            await using var indexes = new IndexManager(lines.Enqueue);
            async Task<VolumeSlot> Settled(VolumeSlot slot)
            {
                // Polls every 50 ms for up to 100 tries, about five seconds, and returns the slot
                // whatever state it reached.
                for (var tries = 0; slot.State == IndexState.Building && tries < 100; tries++) await Task.Delay(50);
                return slot;
            }
            var slot = await Settled(indexes.Request('V'));
            Assert.Equal(IndexState.Failed, slot.State);
            Assert.NotEmpty(slot.Message);
            // The second request reuses the same slot object rather than creating a new one.
            Assert.Same(slot, await Settled(indexes.Request('V')));
            // Two "Indexing V:" lines show the failed slot was built again on the next request
            // instead of keeping its failure.
            Assert.Equal(2, lines.Count(l => l == "Indexing V:"));
        }
        finally
        {
            Images.setenv("RECLAIM_VOLUMES", $"{W}={service.Image}", 1);
        }
    }
}
