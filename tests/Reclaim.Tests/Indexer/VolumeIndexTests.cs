using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Reclaim.Indexer;
using Reclaim.Indexer.Native;
using Reclaim.Indexer.Ntfs;

namespace Reclaim.Tests.Indexer;

/// <summary>
/// Images made once for the class: Z is an NTFS volume made by make-volume from a small tree, Y holds a
/// FAT32 boot sector, X is a copy of Z with one record's fixup broken, V is an empty 70 GB volume (sparse)
/// whose bitmap takes more than one request. RECLAIM_VOLUMES maps the letters;
/// the Windows stand-in reads it on each open, so it is set in the native environment before any call.
/// </summary>
public sealed class Volumes : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("reclaim-indexer-").FullName;
    public string Image => Path.Combine(Folder, "z.img");
    public string Damaged => Path.Combine(Folder, "x.img");
    public string Large => Path.Combine(Folder, "v.img");

    public Volumes()
    {
        var tree = Path.Combine(Folder, "tree");
        Directory.CreateDirectory(Path.Combine(tree, "docs", "deep"));
        Directory.CreateDirectory(Path.Combine(tree, "media"));
        File.WriteAllBytes(Path.Combine(tree, "docs", "report.bin"), RandomNumberGenerator.GetBytes(10_000));
        File.WriteAllText(Path.Combine(tree, "docs", "deep", "note.txt"), "hello");
        File.WriteAllBytes(Path.Combine(tree, "media", "clip.bin"), RandomNumberGenerator.GetBytes(300_000));
        // 200 extents with holes between: too many runs for one record, so ntfs-3g moves the stream and the
        // name into extension records under a non-resident attribute list.
        using (var sparse = File.Create(Path.Combine(tree, "sparse.bin")))
            for (int i = 0; i < 200; i++)
            {
                sparse.Position = i * 8192L;
                sparse.Write(RandomNumberGenerator.GetBytes(4096));
            }
        Run(Path.Combine(RepositoryRoot(), "stubs", "windows", "make-volume"), $"{Image} 16M {tree}");

        var fat = new byte[1 << 20];
        "MSWIN4.1"u8.CopyTo(fat.AsSpan(3));
        "FAT32   "u8.CopyTo(fat.AsSpan(82));
        File.WriteAllBytes(Path.Combine(Folder, "y.img"), fat);
        File.Copy(Image, Damaged);
        Run(Path.Combine(RepositoryRoot(), "stubs", "windows", "make-volume"), $"{Large} 70G");
        setenv("RECLAIM_VOLUMES", $"Z={Image};Y={Path.Combine(Folder, "y.img")};X={Damaged};V={Large}", 1);
    }

    public static void Run(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardError = true })!;
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program} {arguments}: {error}");
    }

    internal static string RepositoryRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "Reclaim.slnx"))) folder = folder.Parent!;
        return folder.FullName;
    }

    [DllImport("libc")]
    internal static extern int setenv(string name, string value, int overwrite);

    public void Dispose() => Directory.Delete(Folder, true);
}

public sealed class VolumeIndexTests(Volumes volumes) : IClassFixture<Volumes>
{
    private static readonly string[] Report = ["docs", "report.bin"], Note = ["docs", "deep", "note.txt"];

    [Fact]
    public void OpenReadsNamesPathsSizesRollupsAndOwners()
    {
        using var index = VolumeIndex.Open('Z');
        var store = index.Store;
        int docs = store.ResolveNames(5, ["docs"]), deep = store.ResolveNames(5, ["docs", "deep"]);
        int note = store.ResolveNames(5, Note), report = store.ResolveNames(5, Report);
        int clip = store.ResolveNames(5, ["media", "clip.bin"]);

        Assert.False(index.IsLive);
        Assert.Equal("note.txt", store.NameString(note));
        Assert.Equal(deep, store.Parent(note));
        Assert.Equal(docs, store.Parent(deep));
        Assert.Equal(@"Z:\docs\deep\note.txt", store.GetPath(note, @"Z:\"));
        // 4 KiB clusters; a 5-byte file stays resident in its record and holds no cluster.
        Assert.Equal((10_000L, 12_288L), (store.Logical(report), store.Allocated(report)));
        Assert.Equal((300_000L, 303_104L), (store.Logical(clip), store.Allocated(clip)));
        Assert.Equal((5L, 0L), (store.Logical(note), store.Allocated(note)));
        int sparse = store.ResolveNames(5, ["sparse.bin"]);
        Assert.Equal((199 * 8192L + 4096, 200 * 4096L), (store.Logical(sparse), store.Allocated(sparse)));
        Assert.Equal(new NodeStore.Rollup(10_005, 12_288, 2, 2), store.RollupOf(docs));
        Assert.True(store.IsDirectory(deep) && !store.IsDirectory(note));
        // ntfs-3g maps root to the Administrators group as owner.
        Assert.Equal("S-1-5-32-544", index.OwnerOf(store.SecurityId(note)));
        // A record never used reads as unnamed, as does one in a block added after the names were interned.
        int unused = store.Capacity - 1;
        Assert.True(store.Reach(store.Capacity));
        Assert.Equal(("", ""), (store.NameString(unused), store.NameString(store.Capacity - 1)));
    }

    [Fact]
    public void BitmapCountsTheClustersTheMountedVolumeHasInUse()
    {
        // The bitmap's middle (where mkntfs puts the log) lies past the first request, and its last byte
        // marks a cluster past the end.
        var summary = VolumeBitmapSummary.Read('V');
        var mount = Directory.CreateDirectory(Path.Combine(volumes.Folder, "v")).FullName;
        Volumes.Run("ntfs-3g", $"-o ro {volumes.Large} {mount}");
        try
        {
            var mounted = new DriveInfo(mount);
            Assert.Equal(3, summary.Requests);
            Assert.Equal((mounted.TotalSize, mounted.TotalSize - mounted.TotalFreeSpace),
                (summary.TotalBytes, summary.AllocatedBytes));
        }
        finally
        {
            Volumes.Run("umount", mount);
        }
    }

    [Fact]
    public void FetcherReadsEachRecordAsTheScanDid()
    {
        using var index = VolumeIndex.Open('Z');
        using var volume = Win32.OpenVolume('Z');
        var fetcher = new MftRecordFetcher(volume, index.Map!);
        var store = index.Store;
        for (int node = 0; node < index.Scan.RecordsTotal; node++)
        {
            var status = fetcher.TryFetch(node, out var record);
            Assert.Equal(store.IsLive(node), status == FetchStatus.Live);
            if (status != FetchStatus.Live) continue;
            Assert.Equal((store.Parent(node), store.Logical(node), store.Allocated(node), store.Flags(node)),
                (record.ParentRecordNumber, record.LogicalBytes, record.AllocatedBytes, record.Flags));
            Assert.Equal(store.NameString(node), fetcher.LastName.ToString());
        }
    }

    [Fact]
    public void AChangeInTheRootsOwnSizeIsCountedOnce()
    {
        using var index = VolumeIndex.Open('Z');
        using var volume = Win32.OpenVolume('Z');
        var fetcher = new MftRecordFetcher(volume, index.Map!);
        var store = index.Store;
        Assert.Equal(FetchStatus.Live, fetcher.TryFetch(5, out var root));
        var before = store.RollupOf(5);

        var grown = root with { AllocatedBytes = root.AllocatedBytes + 4096 };
        Assert.Equal(NodeStore.ApplyOutcome.Updated, store.Apply(store.CreateWriter(), 5, grown, fetcher.LastName));
        Assert.Equal(before.Allocated + 4096, store.RollupOf(5).Allocated);
    }

    [Fact]
    public void PreviewListsTheRootWhileTheScanRuns()
    {
        NodeStore? store = null;
        ScanPreview? preview = null;
        using var index = VolumeIndex.Open('Z', storeReady: s => store = s, progress: (_, _) =>
        {
            // The reader reports a chunk once it is queued; the parsers fill the store meanwhile.
            var builder = new PreviewBuilder(store!);
            var clock = Stopwatch.StartNew();
            do preview = builder.Build();
            while (preview.Entries.All(e => e.Name != "media") && clock.ElapsedMilliseconds < 10_000);
            Assert.False(store!.NamesInterned);
        });

        Assert.Equal(5, preview!.RootNode);
        var media = Assert.Single(preview.Entries, e => e.Name == "media");
        Assert.Equal((303_104L, 1, 1), (media.Allocated, media.Files, media.Directories));
    }

    [Fact]
    public void WalkListsAMountedVolumeAndSettlesItsFolders()
    {
        var mount = Directory.CreateDirectory(Path.Combine(volumes.Folder, "mount")).FullName;
        Volumes.Run("ntfs-3g", $"-o ro {volumes.Image} {mount}");
        try
        {
            using var index = VolumeIndex.Open('Z', walkOnly: true);
            var store = index.Store;
            int report = store.ResolveNames(5, Report), note = store.ResolveNames(5, Note);

            Assert.True(index.IsWalked);
            Assert.Equal(@"Z:\docs\deep\note.txt", store.GetPath(note, @"Z:\"));
            Assert.Equal((10_000L, 12_288L), (store.Logical(report), store.Allocated(report)));
            Assert.Equal(3, index.Scan.Directories);
            Assert.Equal(RecordFlags.Settled, store.Flags(store.Parent(note)) & RecordFlags.Settled);
        }
        finally
        {
            Volumes.Run("umount", mount);
        }
    }

    [Fact]
    public void AVolumeThatIsNotNtfsIsWalkedInstead()
    {
        var refused = Assert.Throws<UnsupportedFilesystemException>(() => MftReader.Scan('Y'));
        Assert.Equal("FAT32", refused.Filesystem);
        // The walk lists Y:\ through its filesystem, which the stand-in serves only from a mount.
        var walk = Assert.Throws<Win32Exception>(() => VolumeIndex.Open('Y'));
        Assert.Equal(21, walk.NativeErrorCode);
    }

    [Fact]
    public async Task AReaderThatFailsEndsTheScanWithItsFault()
    {
        // The reader reports each chunk it queued; a failure there stands for a read that failed.
        var scan = Task.Run(() => MftReader.Scan('Z', progress: (_, _) => throw new IOException("unreadable")));
        var fault = await Assert.ThrowsAsync<IOException>(() => scan.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal("unreadable", fault.Message);
    }

    [Fact]
    public void ARecordWithABadFixupIsCountedAndSkipped()
    {
        int report;
        long offset;
        using (var index = VolumeIndex.Open('Z'))
        {
            report = index.Store.ResolveNames(5, Report);
            Assert.True(index.Map!.TryDiskOffset(report, out offset));
        }
        // The last two bytes of the record's second sector no longer hold the update sequence number.
        using (var image = File.OpenWrite(volumes.Damaged))
        {
            image.Position = offset + 1022;
            image.WriteByte(0xEE);
        }

        using var damaged = VolumeIndex.Open('X');
        var diagnostics = damaged.Scan.Diagnostics;
        Assert.Equal((1L, 1L), (diagnostics.BadFixups, diagnostics.BadFixupsInUse));
        Assert.Contains("sector 2", diagnostics.FirstBadFixup);
        Assert.False(damaged.Store.Exists(report));
        Assert.NotEqual(-1, damaged.Store.ResolveNames(5, ["media", "clip.bin"]));
    }
}
