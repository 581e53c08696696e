/*
 * Builds an NTFS image from a small tree with make-volume and mounts it read-only. It names the
 * image as W: in RECLAIM_VOLUMES and starts a ServiceHost in this process. The OnAnImage
 * collection shares this one instance among the service tests. ReadyAsync lets a test wait for an
 * index, and Dispose stops the host before removing the mount and the folder.
 */
using System.Security.Cryptography;
using Reclaim.Ipc;
using Reclaim.Service;
using Reclaim.Tests.Indexer;

// The images are named in the process's one RECLAIM_VOLUMES, and the service holds the one pipe name.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Reclaim.Tests.Service;

[CollectionDefinition(Name)]
public sealed class OnAnImage : ICollectionFixture<RunningService>
{
    public const string Name = "a service on an image";
}

/// <summary>
/// A service host running in this process on W:, an image made by make-volume and mounted read-only,
/// so that the stand-in can also answer for files by their paths.
/// </summary>
public sealed class RunningService : IDisposable
{
    public const char Drive = 'W';
    /// <summary>
    /// The same bytes are written to two files, so the duplicate job finds exactly one pair equal
    /// in both size and content.
    /// </summary>
    public static readonly byte[] Copy = RandomNumberGenerator.GetBytes(100_000);
    public readonly string Folder = Directory.CreateTempSubdirectory("reclaim-service-").FullName;
    public readonly string Image;
    private readonly string _mount;
    private readonly CancellationTokenSource _stopping = new();
    private readonly ServiceLog _log;
    private readonly Task _host;

    public RunningService()
    {
        var tree = Path.Combine(Folder, "tree");
        Directory.CreateDirectory(Path.Combine(tree, "docs", "deep"));
        Directory.CreateDirectory(Path.Combine(tree, "media"));
        // Each folder feeds one category: empty/inner for empty folders, old for stale places, and
        // app with package.json beside node_modules for findings.
        Directory.CreateDirectory(Path.Combine(tree, "empty", "inner"));
        Directory.CreateDirectory(Path.Combine(tree, "old"));
        Directory.CreateDirectory(Path.Combine(tree, "app", "node_modules"));
        File.WriteAllBytes(Path.Combine(tree, "docs", "report.bin"), RandomNumberGenerator.GetBytes(200_000));
        File.WriteAllText(Path.Combine(tree, "docs", "deep", "note.txt"), "hello");
        File.WriteAllBytes(Path.Combine(tree, "docs", "copy-a.bin"), Copy);
        File.WriteAllBytes(Path.Combine(tree, "media", "copy-b.bin"), Copy);
        File.WriteAllBytes(Path.Combine(tree, "media", "clip.mp4"), RandomNumberGenerator.GetBytes(300_000));
        File.WriteAllText(Path.Combine(tree, "app", "package.json"), "{}");
        File.WriteAllText(Path.Combine(tree, "app", "node_modules", "lib.js"), "exports.x = 1;");
        File.WriteAllText(Path.Combine(tree, "old", "ancient.txt"), "long ago");
        var longAgo = DateTime.UtcNow.AddYears(-3);
        File.SetLastWriteTimeUtc(Path.Combine(tree, "old", "ancient.txt"), longAgo);
        // The folder's time is set after its file is written, because writing the file would
        // otherwise leave the folder's time recent.
        Directory.SetLastWriteTimeUtc(Path.Combine(tree, "old"), longAgo);

        Image = Path.Combine(Folder, "w.img");
        Volumes.Run(Path.Combine(Volumes.RepositoryRoot(), "stubs", "windows", "make-volume"), $"{Image} 16M {tree}");
        _mount = Directory.CreateDirectory(Path.Combine(Folder, "mount")).FullName;
        Volumes.Run("ntfs-3g", $"-o ro {Image} {_mount}");
        // This replaces the whole variable, so only W is named while these tests run.
        Volumes.setenv("RECLAIM_VOLUMES", $"{Drive}={Image}", 1);

        _log = new ServiceLog(Folder, "service.log");
        _host = new ServiceHost(_log, [], userMode: false).RunAsync(_stopping.Token);
    }

    public string Log => File.ReadAllText(Path.Combine(Folder, "service.log"));

    /// <summary>Opens the index and polls its status until it is built.</summary>
    public static async Task<StatusResult> ReadyAsync(ServiceClient client, char drive = Drive)
    {
        var status = await client.OpenIndexAsync(drive);
        // Ready and Stale both end the wait. Any state other than Building fails at once, and 300
        // polls of 100 ms cap the wait at about 30 seconds.
        for (var tries = 0; status.State is not (IndexState.Ready or IndexState.Stale); tries++)
        {
            Assert.True(tries < 300 && status.State == IndexState.Building, $"{status.State}: {status.Message}");
            await Task.Delay(100);
            status = await client.GetStatusAsync(drive);
        }
        return status;
    }

    public void Dispose()
    {
        // The host is stopped before its log is disposed. The image is unmounted before the folder
        // that holds the mount point is deleted.
        _stopping.Cancel();
        _host.Wait(TimeSpan.FromSeconds(30));
        _log.Dispose();
        Volumes.Run("umount", _mount);
        Directory.Delete(Folder, true);
    }
}
