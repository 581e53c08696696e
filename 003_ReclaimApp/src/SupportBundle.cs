using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Reclaim.Ipc;

namespace Reclaim.App;

using SPath = System.IO.Path;

/// <summary>
/// What a support request carries: proof of identity and edition, the window's own
/// account of itself, the logs, and what the service knows about each of your volumes.
/// </summary>
internal static class SupportBundle
{
    /// <summary>The log files are cut to this many of their last characters.</summary>
    private const int MaxLogChars = 160 * 1024;

    /// <summary>The smaller supporting files get this much, in full.</summary>
    private const int MaxSmallChars = 32 * 1024;

    public sealed record Piece(string Name, string Note, string Text, bool Truncated);

    private static readonly string Local = SPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reclaim");
    private static readonly string Shared = SPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Reclaim");

    /// <summary>
    /// The log files and the last few crash dumps, as they are written. The newest end of
    /// each log is kept — that is where a failure shows. The settings file is never read,
    /// so a key that somehow ends up in it cannot end up here through this path.
    /// </summary>
    public static IReadOnlyList<Piece> Collect()
    {
        var pieces = new List<Piece>();

        Add(pieces, "app-log", App.LogPath, Str.Get("Bundle.Note.AppLog"), MaxLogChars);
        Add(pieces, "service-log", App.ServiceLogPath, Str.Get("Bundle.Note.ServiceLog"), MaxLogChars);
        Add(pieces, "updater-log", SPath.Combine(Shared, "updater.log"), Str.Get("Bundle.Note.UpdaterLog"), MaxSmallChars);
        Add(pieces, "snapshot", SPath.Combine(Shared, "snapshot.txt"), Str.Get("Bundle.Note.Snapshot"), MaxSmallChars);

        try
        {
            var dir = SPath.Combine(Local, "crashes");
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir).OrderByDescending(f => f, StringComparer.Ordinal).Take(3))
                    Add(pieces, $"crash-{SPath.GetFileNameWithoutExtension(f)}", f, Str.Get("Bundle.Note.Crash"), MaxSmallChars);
        }
        catch (Exception) { }

        return pieces;
    }

    private static void Add(List<Piece> pieces, string name, string path, string note, int maxChars)
    {
        try
        {
            var fi = new FileInfo(path);
            // Missing or empty files add no piece at all rather than an empty one.
            if (!fi.Exists || fi.Length == 0) return;

            // Sharing read, write and delete lets the file be read while the app or service is
            // still writing to it or rotating it.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var truncated = fs.Length > maxChars;
            // The cap counts bytes from the end of the file; the note's "KB" follows the same
            // count, so 163840 bytes reads as "160 KB".
            if (truncated) fs.Seek(fs.Length - maxChars, SeekOrigin.Begin);

            using var sr = new StreamReader(fs, Encoding.UTF8);
            var text = sr.ReadToEnd();
            if (truncated)
            {
                // Cutting in the middle of the file usually leaves a half line at the top.
                var nl = text.IndexOf('\n');
                // The first newline's text is dropped, and the seek may land inside a multi-byte
                // UTF-8 sequence, which only shows up in that dropped part. If the only newline is
                // the last character, nothing is cut, so the tail is never emptied.
                if (nl >= 0 && nl < text.Length - 1) text = text[(nl + 1)..];
                text = $"[earlier part of this log left out; the recent {maxChars / 1024} KB follows]\n" + text;
            }
            pieces.Add(new Piece(name, note, text, truncated));
        }
        catch (Exception) { }
    }

    /// <summary>One line about the machine, for the request's own text.</summary>
    public static string MachineSummary()
    {
        var parts = new List<string>();
        try
        {
            var v = Environment.OSVersion.Version;
            // Build 22000 is where the number is taken to mean 11 rather than 10.
            parts.Add($"Windows {(v.Build >= 22000 ? "11" : "10")} {v.Build}" + (Environment.Is64BitOperatingSystem ? " x64" : " x86"));
        }
        catch (Exception) { }
        try
        {
            // The memory the GC sees as available, bytes to GiB; 17179869184 bytes gives 16. A
            // zero result, as on a failed reading, is left out.
            var gib = Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576.0 / 1024.0);
            if (gib > 0) parts.Add($"{gib:0} GB");
        }
        catch (Exception) { }
        parts.Add("service " + ServiceVersion());
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Everything the request carries that is not a log file: the environment, the
    /// settings file with the alert email address and licence code masked, and the
    /// service's own account of each volume.
    /// </summary>
    public static async Task<string> DescribeAsync(ServiceClient? client)
    {
        var b = new StringBuilder(4096);
        b.Append("Reclaim support request\n");
        b.Append("reference:  ").Append(Licence.MachineId).Append('\n');
        b.Append("created:    ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz")).Append('\n');
        b.Append("window:     ").Append(App.Version).Append('\n');
        b.Append("service:    ").Append(ServiceVersion()).Append('\n');
        b.Append("ui culture: ").Append(System.Globalization.CultureInfo.CurrentUICulture.Name).Append('\n');
        b.Append("edition:    ").Append(Licence.Tier);
        var code = Licence.Current.Current?.Code;
        // The code appears in full here, although the settings section masks it.
        b.Append(code is null ? "" : $" ({code})").Append('\n');
        b.Append('\n');

        b.Append(Diagnostics.Snapshot()).Append('\n');

        b.Append("=== settings ===\n");
        foreach (var line in SettingsLines()) b.Append(line).Append('\n');
        b.Append('\n');

        b.Append("=== volumes ===\n");
        if (client is null)
        {
            b.Append("(not connected to the service)\n");
            // Without a service connection the volumes section holds just this line, and the rest
            // of the text is still returned.
            return b.ToString();
        }
        try
        {
            var vols = await client.ListVolumesAsync().ConfigureAwait(true);
            foreach (var v in vols)
            {
                b.Append($"{v.Drive}:  {v.Filesystem,-6} {Format.Bytes(v.TotalBytes),10} total  {Format.Bytes(v.FreeBytes),10} free  {v.State}");
                if (v.Label.Length > 0) b.Append("  \"").Append(v.Label).Append('"');
                b.Append('\n');

                // Status is asked for only in these index states; a volume in any other state
                // shows just its one line.
                if (v.State is IndexState.Ready or IndexState.Swapping or IndexState.Stale or IndexState.Rebuilding)
                {
                    try
                    {
                        var st = await client.GetStatusAsync(v.Drive).ConfigureAwait(true);
                        b.Append($"     {st.RecordsInUse:N0} records  ·  {st.Files:N0} files  ·  {st.Directories:N0} folders  ·  "
                                 + $"built in {st.BuildElapsed.TotalSeconds:F1} s  ·  {st.Reindexes} re-reads\n");
                        b.Append($"     last sync {st.LastSyncUtc:u}  ·  {st.ChangesApplied:N0} changes applied");
                        if (st.Message.Length > 0) b.Append("  ·  ").Append(st.Message);
                        b.Append('\n');
                        if (st.TreeAllocated > 0)
                            b.Append($"     tree adds up to {Format.Bytes(st.TreeAllocated)}  ·  "
                                     + $"{Format.Bytes(v.TotalBytes - v.FreeBytes)} in use on the volume\n");
                        foreach (var a in st.Anomalies)
                            b.Append($"     anomaly {a.Code}: {a.Detail}\n");
                    }
                    catch (Exception e) { b.Append("     (status unavailable: ").Append(e.Message).Append(")\n"); }
                }
            }
        }
        catch (Exception e) { b.Append("(could not list volumes: ").Append(e.Message).Append(")\n"); }
        return b.ToString();
    }

    /// <summary>
    /// The settings file as it stands, with the alert email address and the licence code
    /// masked.
    /// </summary>
    private static IEnumerable<string> SettingsLines()
    {
        var path = SPath.Combine(Local, "settings.txt");
        if (!File.Exists(path)) yield break;
        string[] lines;
        // An unreadable settings file gives an empty section, not an error.
        try { lines = File.ReadAllLines(path); } catch (Exception) { yield break; }
        foreach (var line in lines)
        {
            if (line.StartsWith("alertemail=", StringComparison.OrdinalIgnoreCase))
            {
                var at = line.IndexOf('@');
                yield return "alertemail=" + (at <= 0 ? (line.Length > 11 ? "***" : "") : "***" + line[at..]);
            }
            else if (line.StartsWith("licencecode=", StringComparison.OrdinalIgnoreCase))
                yield return "licencecode=" + (line.Length > 12 ? "(set)" : "");
            else
                yield return line;
        }
    }

    private static string ServiceVersion()
    {
        try
        {
            var exe = SPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Reclaim", "service", "reclaim-service.exe");
            return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "?" : "not installed";
        }
        catch (Exception e) { return "<" + e.GetType().Name + ">"; }
    }
}
