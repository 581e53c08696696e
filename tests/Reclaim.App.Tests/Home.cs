using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// The window's classes keep their state in statics and in one local folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Reclaim.App.Tests;

/// <summary>Set up before any class reads it: the window's local data goes to a fresh folder of the
/// run's own (LocalApplicationData is XDG_DATA_HOME off Windows), never the user's, and
/// RECLAIM_API_URL to the stand-in servers started here.</summary>
static class Home
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "reclaim-tests-" + Guid.NewGuid().ToString("N")[..8]);

    public static string Local(string name) => Path.Combine(Folder, "Reclaim", name);

    [ModuleInitializer]
    internal static void Prepare()
    {
        // On Windows LocalApplicationData is the user's own, whatever the environment says.
        if (OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("These tests would use the real %LOCALAPPDATA%.");
        Directory.CreateDirectory(Local(""));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Folder, true); } catch (IOException) { } };
        // A settings file spoiled by hand, there before Settings first reads it.
        File.WriteAllLines(Local("settings.txt"), ["not a setting", "=orphan", " Theme = dark", "mapwidth=wide", "report=yearly"]);

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        Environment.SetEnvironmentVariable("RECLAIM_API_URL", url);
        Reclaim.Api.StandIn.Program.Start(["--urls", url]);
    }
}
