/*
 * Runs the built service as a separate dotnet process over a freshly made 16 MB image and checks
 * it end to end from outside. The image is built from a temporary tree holding docs and handed to
 * the child through RECLAIM_VOLUMES as drive Z. The test then connects over the pipe, waits for
 * indexing to finish, sends a termination signal and expects a clean exit with a stopping line in
 * its output.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Reclaim.Ipc;
using Reclaim.Tests.Indexer;

namespace Reclaim.Tests.Service;

/// <summary>
/// The built service as the service control manager runs it, in a process of its own. In no collection
/// with <see cref="RunningService"/>, so that it runs while the pipe is not served in this process.
/// </summary>
public sealed class ServiceProcessTests
{
    [DllImport("libc")]
    private static extern int kill(int pid, int signal);

    [Fact]
    public async Task Answers_the_pipe_as_the_manager_runs_it_and_stops_when_told_to_end()
    {
        var folder = Directory.CreateTempSubdirectory("reclaim-managed-").FullName;
        // Parent of tree/docs is the tree folder itself, so the image is built from a tree whose
        // only folder is docs.
        var tree = Directory.CreateDirectory(Path.Combine(folder, "tree", "docs")).Parent!.FullName;
        var image = Path.Combine(folder, "z.img");
        Volumes.Run(Path.Combine(Volumes.RepositoryRoot(), "stubs", "windows", "make-volume"), $"{image} 16M {tree}");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "reclaim-service.dll"), "--service", "--index", "Z" })
            start.ArgumentList.Add(arg);
        start.Environment["RECLAIM_VOLUMES"] = $"Z={image}";
        using var service = Process.Start(start)!;
        // Reading stdout starts before any waiting, so the child never stalls on a full output
        // pipe; the text is awaited only after it exits.
        var log = service.StandardOutput.ReadToEndAsync();
        try
        {
            using (var client = await ServiceClient.ConnectAsync(10_000))
            {
                Assert.Equal('Z', Assert.Single(await client.ListVolumesAsync()).Drive);
                while ((await client.GetStatusAsync('Z')).State == IndexState.Building) await Task.Delay(100);
                var names = (await client.GetChildrenAsync('Z', 5, SortBy.Name, false, 0, 100)).Entries.Select(e => e.Name);
                Assert.Contains("docs", names);
            }
            // Signal 15 is SIGTERM, the polite stop request, so the check covers the service's own
            // shutdown path rather than a forced kill.
            kill(service.Id, 15);
            Assert.True(service.WaitForExit(30_000));
            Assert.Equal(0, service.ExitCode);
            Assert.Contains("stopping", await log);
        }
        finally
        {
            // Kills the child if any assertion failed before it exited, so no stray service keeps
            // the pipe or the image open.
            if (!service.HasExited) service.Kill();
            Directory.Delete(folder, true);
        }
    }
}
