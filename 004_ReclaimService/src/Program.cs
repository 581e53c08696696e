using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Reclaim.Indexer;
using Reclaim.Indexer.Native;
using ServiceProcess = System.ServiceProcess.ServiceBase;

namespace Reclaim.Service;

[SupportedOSPlatform("windows")]
internal static class Program
{
    private static int Main(string[] args)
    {
        // Read first because it decides whether a console exists to be configured.
        bool asService = args.Contains("--service");

        // A service runs with no console at all, so only a console run
        // gets its output encoding set.
        if (!asService)
        {
            TryUseUtf8Console();
        }

        if (args.Contains("--help") || args.Contains("-h"))
        {
            Usage();
            return 0;
        }

        // One figure, for a line of diagnostics. No pipe, no index, nothing
        // to install: the question of how big a cache has got is one a
        // command can answer, and the answer should not wait on the service
        // being running.
        if (args.Contains("--shadows"))
        {
            // Handled before the elevation check, so an unelevated console can ask; the elevated
            // flag printed with the result says which kind of answer it got.
            return Shadows(args);
        }

        bool user = args.Contains("--user");

        // --user skips the elevation check entirely. Returning 3 without it keeps this failure
        // distinguishable from the 1 a failed foreground run returns.
        if (!user && !Win32.IsElevated())
        {
            Console.Error.WriteLine("The Reclaim service needs administrator rights: reading a");
            Console.Error.WriteLine("volume's MFT is a privileged operation. That is the whole reason");
            Console.Error.WriteLine("it exists as a separate process — so the UI does not need them.");
            Console.Error.WriteLine("(--user runs it without them, walking volumes as you instead.)");
            return 3;
        }

        using var log = new ServiceLog(user ? UserLogDirectory() : LogDirectory(),
            user ? "reclaim-service-user.log" : "reclaim-service.log");
        // A user run gets no preload list at all, so neither --index nor the system-volume default
        // applies to it.
        var preload = user ? [] : Preload(args).ToList();
        if (user)
        {
            log.Write("running as the user, without privileges: volumes are walked, not read from the MFT");
            WatchParent(args, log);
        }

        log.Write($"starting  ·  {Environment.UserName}  ·  pid {Environment.ProcessId}");
        log.Write($"version   {ServiceVersion()}");
        if (log.Path != null)
        {
            log.Write($"logging to {log.Path}");
        }
        LogEnvironment(log);

        if (asService)
        {
            ServiceProcess.Run(new ReclaimWindowsService(log, preload));
            return 0;
        }
        return RunForeground(log, preload, user);
    }

    /// <summary>
    /// A per-user service with nothing to stop it is a process that outlives
    /// its owner. This process is very likely a child of the window; when it
    /// exits, there is nothing left for this to serve.
    /// </summary>
    private static void WatchParent(string[] args, ServiceLog log)
    {
        int position = Array.IndexOf(args, "--parent");
        // Without a readable --parent id no watcher starts, and the process runs until stopped
        // like any other.
        if (position < 0 || position + 1 >= args.Length || !int.TryParse(args[position + 1], out int parentId))
        {
            return;
        }
        new Thread(() =>
        {
            try
            {
                using var window = Process.GetProcessById(parentId);
                window.WaitForExit();
            }
            catch (Exception)
            {
                // Already gone, or not there to watch. Either way, the
                // same answer.
            }
            // Reached both when the window exits and when it could not be found, so a wrong or
            // stale id ends the process straight away.
            log.Write($"the window (pid {parentId}) has gone; stopping");
            // Exit rather than a cancellation: this thread has no token to signal, and it ends the
            // whole process however the host is running.
            Environment.Exit(0);
        })
        { IsBackground = true, Name = "reclaim-parent-watch" }.Start();
    }

    /// <summary>
    /// Under the user's local application data. Not ProgramData — that needs
    /// administrator rights to create — and not beside the executable either,
    /// which may be somewhere nobody can write.
    /// </summary>
    private static string UserLogDirectory()
    {
        string? local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // An empty answer for local application data falls back to the temp directory, so a
        // user-mode log always has somewhere writable.
        return Path.Combine(local is { Length: > 0 } ? local : Path.GetTempPath(), "Reclaim");
    }

    private static int RunForeground(ServiceLog log, IReadOnlyList<char> preload, bool userMode = false)
    {
        using var stopping = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the event keeps Ctrl+C from killing the process, so the host can stop
            // through the token and the log gets closed by its using.
            e.Cancel = true;
            log.Write("stopping");
            stopping.Cancel();
        };

        try
        {
            new ServiceHost(log, preload, userMode).RunAsync(stopping.Token).GetAwaiter().GetResult();
        }
        catch (InvalidOperationException ex)
        {
            log.Write(ex.Message);
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Console glyphs are part of the diagnostics output. Where the console
    /// will not take UTF-8, the output stays as it was.
    /// </summary>
    private static void TryUseUtf8Console()
    {
        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch (IOException)
        {
        }
        catch (PlatformNotSupportedException)
        {
        }
    }

    /// <summary>
    /// The executable's file version, never throwing. Logged at startup
    /// so the file itself says which build wrote it: it is used across
    /// machines, and "it does not work" has had to start from which
    /// binary was running. Where there is no answer, it is "unknown",
    /// which is the truth, where a guess would not be.
    /// </summary>
    private static string ServiceVersion()
    {
        try
        {
            string? path = Environment.ProcessPath;
            return path is null ? "unknown" : FileVersionInfo.GetVersionInfo(path).FileVersion ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// The facts about this machine that bear on a report of slowness,
    /// shrinking, or a parse that went wrong: what it is, what it has, and
    /// what its volumes look like.
    /// </summary>
    private static void LogEnvironment(ServiceLog log)
    {
        try
        {
            MachineInfo machine = MachineInfo.Collect();
            log.Write($"machine   {machine.MachineName}  ·  {machine.OperatingSystem}");
            log.Write($"cpu       {machine.Processor}  ·  {machine.PhysicalCores} cores / {machine.LogicalCores} threads");
            log.Write($"memory    {Gib(machine.TotalMemoryBytes)} total, {Gib(machine.AvailableMemoryBytes)} free  ·  {machine.Runtime}  ·  {(machine.ServerGc ? "server GC" : "workstation GC")}");
            // Only warns; the service starts either way.
            if (WindowsServicing.RefsMemoryFixMissing(out int ubr, out int revision))
            {
                log.Write($"WARNING   {WindowsServicing.Advice(ubr, revision)}");
            }
        }
        catch (Exception ex)
        {
            log.Write($"could not read machine specs: {ex.Message}");
        }

        try
        {
            // Each drive is written as found; a failure partway leaves the drives already logged
            // and one line for the rest.
            foreach (VolumeInfo volume in Volumes.Enumerate(false))
            {
                if (!volume.IsReady)
                {
                    // Error 0 means no code was recorded, so none is shown.
                    log.Write($"drive {volume.Drive}:  not ready" + (volume.LastError == 0 ? string.Empty : $" (error {volume.LastError})"));
                    continue;
                }
                string label = volume.Label.Length > 0 ? $" “{volume.Label}”" : string.Empty;
                string kind = volume.IsFixed ? "fixed" : "removable";
                log.Write($"drive {volume.Drive}:{label}  {volume.Filesystem}  {Size(volume.TotalBytes)}, {Size(volume.FreeBytes)} free  ({kind})");
            }
        }
        catch (Exception ex)
        {
            log.Write($"could not enumerate drives: {ex.Message}");
        }
    }

    /// <summary>
    /// Binary units shown as "GB": 8,589,934,592 bytes prints as 8.0 GB.
    /// </summary>
    private static string Gib(long bytes) => $"{bytes / (1024.0 * 1024 * 1024):F1} GB";

    // TB once it reaches a thousand and twenty-four gigabytes.
    private static string Size(long bytes)
    {
        double gib = bytes / (1024.0 * 1024 * 1024);
        // Switches at 1024 GiB and divides by 1024 again, so 1536 GiB prints as 1.50 TB and 1023.9
        // GiB stays in GB.
        return gib >= 1024 ? $"{gib / 1024:F2} TB" : $"{gib:F1} GB";
    }

    /// <summary>
    /// The machine-wide directory for the trace. Beside the executable it is
    /// not — that is <c>Program Files</c>, which a service running as SYSTEM
    /// writes to happily, and which no-one else ever sees.
    /// </summary>
    private static string LogDirectory()
    {
        try
        {
            string? common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (common is { Length: > 0 })
            {
                return Path.Combine(common, "Reclaim");
            }
        }
        catch
        {
            // No answer; fall back to the executable's directory below.
        }
        // The ending backslash of AppContext.BaseDirectory is harmless, since the log name is
        // combined onto it.
        return AppContext.BaseDirectory;
    }

    private static IEnumerable<char> Preload(string[] args)
    {
        for (int index = 0; index < args.Length; index++)
        {
            if (args[index] == "--index" && index + 1 < args.Length)
            {
                // Every ASCII letter in the one value is a volume, so "c,d" and "CD" both give C
                // and D; anything else in it is dropped. An empty or letterless value yields no
                // volumes at all, not the default.
                foreach (char letter in args[++index].Where(char.IsAsciiLetter))
                {
                    yield return char.ToUpperInvariant(letter);
                }
                // Only the first --index is read; later ones are ignored, and the system volume is
                // not added to an explicit list.
                yield break;
            }
        }
        // With no --index, the system volume's letter is taken from the root of the system
        // directory, so a Windows on D: indexes D: and not C:.
        yield return Path.GetPathRoot(Environment.SystemDirectory)?[0] ?? 'C';
    }

    private static int Shadows(string[] args)
    {
        char volume = 'C';
        // Stops one short of the end because each match reads the following argument; a trailing
        // --shadows with no letter keeps C. If the flag appears more than once, the last usable
        // letter wins.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--shadows" && args[i + 1].Length > 0 && char.IsAsciiLetter(args[i + 1][0]))
            {
                volume = char.ToUpperInvariant(args[i + 1][0]);
            }
        }

        Console.WriteLine();
        Console.WriteLine($"  {volume}:  elevated: {Win32.IsElevated()}");
        Console.WriteLine();

        var report = ShadowStore.For(volume, note => Console.WriteLine("  " + note));
        if (report.Count == 0 && report.UsedBytes == 0)
        {
            Console.WriteLine("  Nothing reported. Either there are no shadow copies, or the");
            Console.WriteLine("  line above says why the question could not be asked.");
            Console.WriteLine();
            return 1;
        }

        Console.WriteLine($"  restore points  {report.Count:N0}");
        if (report.OldestFileTime > 0)
        {
            // Newest is printed only alongside oldest, on the assumption that both are set when
            // oldest is.
            Console.WriteLine($"  oldest          {DateTime.FromFileTimeUtc(report.OldestFileTime).ToLocalTime():u}");
            Console.WriteLine($"  newest          {DateTime.FromFileTimeUtc(report.NewestFileTime).ToLocalTime():u}");
        }
        Console.WriteLine($"  used            {report.UsedBytes:N0} bytes");
        Console.WriteLine($"  allocated       {report.AllocatedBytes:N0} bytes");
        // A negative limit is read as no limit set; zero is printed as a real figure.
        Console.WriteLine($"  limit           {(report.MaxBytes >= 0 ? $"{report.MaxBytes:N0} bytes" : "none set")}");
        Console.WriteLine();
        return 0;
    }

    private static void Usage()
    {
        Console.WriteLine(
            "reclaim-service — reads volume metadata, answers queries over a named pipe.\r\n" +
            "\r\n" +
            "  --service          run under the service control manager\r\n" +
            "  --index <letters>  volumes to index at startup (default: the system volume)\r\n" +
            "  --shadows <letter> print the volume's shadow copy figures and exit\r\n" +
            "\r\n" +
            "Install or remove it with tools\\install-service.ps1, which is a separate\r\n" +
            "script on purpose: creating a service is a write, and this binary is\r\n" +
            "audited to prove it cannot perform one.\r\n" +
            "\r\n" +
            "Must run elevated. The client must not.");
    }
}
