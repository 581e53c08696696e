using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Reclaim.Tests.Service;

namespace Reclaim.Tests.Cli;

/// <summary>The command-line tool run as its user runs it, against the HTTP stand-ins and a service on an image.</summary>
[Collection(OnAnImage.Name)]
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// Started the first time the class is used. The port is found by binding port 0 on loopback
    /// and releasing it at once.
    /// </summary>
    private static readonly string Url = StartStandIns();
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("reclaim-cli-").FullName;

    public void Dispose() => Directory.Delete(_home, true);

    private static string StartStandIns()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        Reclaim.Api.StandIn.Program.Start(["--urls", url]);
        return url;
    }

    private (int Exit, string Output, string Error) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "reclaim.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["RECLAIM_API_URL"] = Url;
        // Where Entitlement.Path lies off Windows: a folder of the test's own.
        start.Environment["XDG_DATA_HOME"] = _home;
        using var tool = Process.Start(start)!;
        // Output is read asynchronously while errors are read to the end. This way, a full pipe on
        // one stream cannot stall the child while the other is being drained.
        var output = tool.StandardOutput.ReadToEndAsync();
        var error = tool.StandardError.ReadToEnd();
        tool.WaitForExit();
        return (tool.ExitCode, output.Result, error);
    }

    [Fact]
    public void Redeem_is_refused_by_the_licensing_server_and_keeps_nothing()
    {
        var (exit, _, error) = Run("redeem", "RCL-0000-0000");
        Assert.NotEqual(0, exit);
        Assert.Contains("refused: unknown", error);
        // A refused code must leave no licence.json under the test's data folder.
        Assert.False(File.Exists(Path.Combine(_home, "Reclaim", "licence.json")));
    }

    [Fact]
    public void Redeem_without_a_code_prints_the_usage()
    {
        var (exit, _, error) = Run("redeem");
        Assert.NotEqual(0, exit);
        Assert.Contains("usage: reclaim redeem <code>", error);
    }

    [Fact]
    public async Task Fleet_posts_the_image_as_the_service_sees_it()
    {
        // Connects and waits until the service is ready, then closes the client before the tool
        // runs.
        using (var client = await Reclaim.Ipc.ServiceClient.ConnectAsync(5_000)) await RunningService.ReadyAsync(client);
        var (exit, output, error) = Run("fleet");
        Assert.True(exit == 0, error);
        Assert.Contains("sent: 1 volumes", output);

        var post = Reclaim.Api.StandIn.Fleet.Received.Last();
        var volume = post["document"]!["volumes"]!.AsArray().Single()!;
        // The single volume must be W, NTFS and indexed, and media must come before docs among the
        // top entries.
        Assert.Equal(("W", "NTFS", true), ((string)volume["drive"]!, (string)volume["filesystem"]!, (bool)volume["indexed"]!));
        var top = volume["top"]!.AsArray().Select(e => (string)e!["name"]!).ToList();
        Assert.Equal(["media", "docs"], top.Where(name => name is "media" or "docs"));
        Assert.Contains(volume["owners"]!.AsArray(), o => (string)o!["name"]! == @"BUILTIN\Administrators");
        Assert.Equal(1, (int)volume["regenerableCount"]!);
        Assert.Equal(1, (int)volume["emptyFolders"]!);
    }
}
