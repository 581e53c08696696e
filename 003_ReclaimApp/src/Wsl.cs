using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace Reclaim.App;

/// <summary>The virtual disks of the WSL distributions: where each is, how large its file has grown,
/// and compacting it, which gives back what its Linux side freed.</summary>
public static class Wsl
{
    /// <param name="Slack">What compacting would free, 0 when that is not known.</param>
    public sealed record Disk(string Name, string Path, string? Distro, long FileBytes, long Slack);

    /// <summary>The distributions' disks that lie on a drive, from their registrations.</summary>
    public static List<Disk> Find(char drive)
    {
        var disks = new List<Disk>();
        using var lxss = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Lxss");
        if (lxss is null) return disks;
        foreach (var id in lxss.GetSubKeyNames())
        {
            using var key = lxss.OpenSubKey(id);
            if (key?.GetValue("BasePath") is not string basePath) continue;
            var distro = key.GetValue("DistributionName") as string;
            var file = new FileInfo(System.IO.Path.Combine(basePath.Replace(@"\\?\", ""), "ext4.vhdx"));
            if (!file.Exists || char.ToUpperInvariant(file.FullName[0]) != char.ToUpperInvariant(drive)) continue;
            disks.Add(new Disk(distro ?? id, file.FullName, distro, file.Length, 0));
        }
        return disks;
    }

    /// <summary>The distributions running now.</summary>
    public static List<string> Running()
    {
        var (_, output) = Run("wsl.exe", "--list --running --quiet", Encoding.Unicode);
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>Tells a running distribution's file system to hand its free blocks back to the disk file.</summary>
    public static void Trim(string distro) => Run("wsl.exe", $"-d \"{distro}\" -u root fstrim /", Encoding.Unicode);

    public static void Shutdown() => Run("wsl.exe", "--shutdown", Encoding.Unicode);

    /// <summary>Compacts a virtual disk file with diskpart, elevated. diskpart's exit code, -1223 when
    /// the elevation prompt was declined.</summary>
    public static int Compact(string path)
    {
        var script = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"reclaim-compact-{Guid.NewGuid():N}.txt");
        File.WriteAllLines(script, [$"select vdisk file=\"{path}\"", "attach vdisk readonly", "compact vdisk", "detach vdisk"]);
        try
        {
            using var process = Process.Start(new ProcessStartInfo("diskpart.exe", $"/s \"{script}\"")
            {
                Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (process is null) return -1;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return -1223; }
        finally { File.Delete(script); }
    }

    static (int Exit, string Output) Run(string exe, string arguments, Encoding encoding)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(exe, arguments)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = encoding,
            })!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
        catch (Win32Exception e) { App.Note($"WSL: {exe} {arguments}: {e.Message}"); return (-1, ""); }
    }
}
