using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Reclaim.App;

/// <summary>Finding and starting the Reclaim service for the window. The first start is simply done
/// here rather than asking anyone to switch an elevated window over to it.</summary>
public static class ServiceControl
{
    public const string ServiceName = "Reclaim";

    public enum State { Running, Stopped, Disabled, NotInstalled, Unknown }

    /// <summary>How long after boot a stopped service that starts with Windows is taken to be still
    /// on its way up.</summary>
    public static readonly TimeSpan DelayedStartWindow = TimeSpan.FromMinutes(5);

    /// <summary>whether the service is still coming up rather than stopped: the machine booted within
    /// the window, and an automatic service has not started yet</summary>
    public static bool StartingLate()
    {
        // TickCount64 is time since boot; past five minutes a stopped service is simply stopped.
        if (TimeSpan.FromMilliseconds(Environment.TickCount64) > DelayedStartWindow) return false;
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.StartType == ServiceStartMode.Automatic
                && sc.Status == ServiceControllerStatus.Stopped;
        }
        catch (Exception) { return false; }
    }

    /// <summary>How much of the five minutes is left. Zero once the window has passed.</summary>
    public static TimeSpan DelayedStartLeft()
    {
        // With 2 minutes of uptime, 3 minutes are left.
        var left = DelayedStartWindow - TimeSpan.FromMilliseconds(Environment.TickCount64);
        return left.Ticks <= 0 ? TimeSpan.Zero : left;
    }

    /// <summary>the service's state as the Service Control Manager reports it. <see cref="State.Unknown"/>
    /// counts neither as running nor as broken: the service is between states or could not be asked.</summary>
    public static State Query()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            if (sc.StartType == ServiceStartMode.Disabled) return State.Disabled;
            return sc.Status switch
            {
                ServiceControllerStatus.Running => State.Running,
                ServiceControllerStatus.Stopped => State.Stopped,
                // mid-flight between running and stopped; asked again in a moment, it answers
                _ => State.Unknown,
            };
        }
        catch (InvalidOperationException) { return State.NotInstalled; }
        catch (Exception) { return State.Unknown; }
    }

    /// <summary>first the direct way, for when the service is installed with permission to start by
    /// anyone; failing that, one quiet elevated `sc start`</summary>
    public static bool TryStart()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            if (sc.Status == ServiceControllerStatus.Running) return true;
            // Fails without start rights for this user, which falls through to the elevated try
            // below.
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch (Exception e) { App.Note("could not start the service unelevated: " + e.Message); }

        try
        {
            // runas raises the elevation prompt; a declined prompt throws and the method returns
            // false.
            var start = new ProcessStartInfo("sc.exe", $"start \"{ServiceName}\"")
            { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(start);
            // Waits at most 15 seconds; the outcome is judged by polling below, not by the exit
            // code.
            p?.WaitForExit(15000);
        }
        catch (Exception e) { App.Note("could not start the service elevated: " + e.Message); return false; }

        // Up to ten queries half a second apart, about five seconds, then one last check.
        for (var i = 0; i < 10; i++)
        {
            if (Query() == State.Running) return true;
            Thread.Sleep(500);
        }
        return Query() == State.Running;
    }

    /// <summary>where the service was installed: an override from the environment first, then what
    /// its installer registered, then the usual places beside the app</summary>
    public static string? Executable()
    {
        var overridden = Environment.GetEnvironmentVariable("RECLAIM_SERVICE_EXE");
        if (overridden is { Length: > 0 } && File.Exists(overridden)) return overridden;

        try
        {
            using var key = Registry.LocalMachine
                .OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{ServiceName}");
            var path = key?.GetValue("ImagePath") as string; // quoted, and with arguments after it
            if (path is { Length: > 0 })
            {
                // A quoted ImagePath runs to the next quote; otherwise the path ends at the first
                // space.
                var exe = path.StartsWith('"') ? path[1..path.IndexOf('"', 1)] : path.Split(' ')[0];
                exe = Environment.ExpandEnvironmentVariables(exe);
                // The path is only taken if the file is still there; otherwise the search goes on
                // to the fixed places.
                if (File.Exists(exe)) return exe; // an uninstalled-but-not-removed copy must not come back
            }
        }
        catch (Exception) { }

        foreach (var candidate in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "service", "reclaim-service.exe"),
            Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('\\')) ?? "", "service", "reclaim-service.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ServiceName, "service", "reclaim-service.exe"),
        })
            if (candidate.Length > 0 && File.Exists(candidate)) return candidate;

        return null;
    }
}
