using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Reclaim.App;

/// <summary>Steam's installed games, read from the appmanifest files it writes on install -- the same inventory
/// Steam's own Storage page shows. Each manifest carries the on-disk size it measured when the install finished
/// and the last-played time, which is all a "what are you hoarding" screen needs and costs nothing to look at.
///
/// Uninstalling goes through Steam rather than by deleting a folder, so Steam's own records stay consistent
/// with what is on the disk.</summary>
public static partial class Steam
{
    /// <summary>
    /// Folder is lib\common\installdir, so Folder[0] is the library's drive letter; Library keeps
    /// the steamapps path that was scanned.
    /// </summary>
    public sealed record Game(int AppId, string Name, string Folder, long SizeOnDisk,
                              DateTime? LastPlayed, DateTime? LastUpdated, string Library)
    {
        /// <summary>The drive the game lives on. A game sits wholly inside one Steam library, and a library is a
        /// path, not a mounted volume, so the first letter is the whole story.</summary>
        public char Drive => char.ToUpperInvariant(Folder[0]);

        public string InstallDir => Path.GetFileName(Folder);

        /// <summary>True when the game has not been launched for a year or more. Steam reports nothing for a game
        /// that has been downloaded but never started, so that reads as idle rather than unknown.</summary>
        public bool Idle => LastPlayed is not { } p || p < DateTime.Now.AddYears(-1);
    }

    /// <summary>The Steam install folder, from the registry rather than by guessing at Program Files: the per-user
    /// SteamPath first, then the machine-wide InstallPath.</summary>
    public static string? InstallPath()
    {
        try
        {
            using var hkcu = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            string? p = hkcu?.GetValue("SteamPath") as string;
            // The registry holds SteamPath with forward slashes; they are flipped so the path
            // compares and combines like the rest.
            if (!string.IsNullOrEmpty(p)) { p = p.Replace('/', '\\'); if (Directory.Exists(p)) return p; }

            // The machine-wide key is read from WOW6432Node; it is only reached when the per-user
            // path is missing, empty or gone.
            using var hkl = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
            p = hkl?.GetValue("InstallPath") as string;
            if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) return p;
        }
        catch { }
        return null;
    }

    /// <summary>Every Steam library folder, read from libraryfolders.vdf. Games installed on another drive live in
    /// a library on that drive rather than under Steam itself.</summary>
    public static List<string> Libraries(string steamPath)
    {
        var libraries = new List<string>();

        // The Steam folder is itself a library, and it may not appear in the file on a single-drive setup.
        void Add(string root)
        {
            string lib = Path.Combine(root, "steamapps");
            // A library may have been removed or its drive spun down; neither is an error worth showing.
            if (!Directory.Exists(lib) || libraries.Contains(lib, StringComparer.OrdinalIgnoreCase)) return;
            libraries.Add(lib);
        }
        Add(steamPath);

        try
        {
            string file = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(file)) return libraries;
            // Lines look like: "path"		"E:\\SteamLibrary"  -- and nothing else in the file uses that key.
            foreach (Match m in PathLine().Matches(File.ReadAllText(file)))
                Add(m.Groups[1].Value.Replace("\\\\", "\\"));
        }
        catch { /* libraryfolders.vdf is rewritten by Steam and can be caught mid-write. */ }
        return libraries;
    }

    /// <summary>Installed games, optionally only those on one drive. Manifests that fail to parse are skipped
    /// rather than failing the screen over one corrupt file.</summary>
    public static List<Game> Games(char? drive = null)
    {
        var games = new List<Game>();
        string? steam = InstallPath();
        if (steam is null) return games;

        foreach (string lib in Libraries(steam))
        {
            // Libraries are filtered by the first character of their path, which matches a drive
            // letter only for paths of the form X:\.
            if (drive is { } d && char.ToUpperInvariant(lib[0]) != char.ToUpperInvariant(d)) continue;
            string[] manifests;
            try { manifests = Directory.GetFiles(lib, "appmanifest_*.acf"); }
            catch { continue; }

            foreach (string file in manifests)
            {
                try
                {
                    var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (Match m in KeyValue().Matches(File.ReadAllText(file)))
                        kv.TryAdd(m.Groups[1].Value, m.Groups[2].Value.Replace("\\\\", "\\"));

                    // A manifest without a numeric appid or an installdir is skipped, since
                    // neither the uninstall URI nor the folder could be built.
                    if (!kv.TryGetValue("appid", out string? appId) || !int.TryParse(appId, out int id)) continue;
                    if (!kv.TryGetValue("installdir", out string? installDir) || installDir.Length == 0) continue;
                    kv.TryGetValue("name", out string? name);
                    // A missing or non-numeric SizeOnDisk leaves size at 0 rather than skipping
                    // the game.
                    long.TryParse(kv.GetValueOrDefault("SizeOnDisk"), out long size);

                    // An empty name falls back to the install folder name so every row has a
                    // label.
                    games.Add(new Game(id, name is { Length: > 0 } ? name : installDir,
                                       Path.Combine(lib, "common", installDir), size,
                                       Unix(kv.GetValueOrDefault("LastPlayed")),
                                       Unix(kv.GetValueOrDefault("LastUpdated")), lib));
                }
                catch { /* one unreadable manifest is not a reason to hide the rest */ }
            }
        }
        return games;
    }

    /// <summary>Uninstall through Steam, so the client does what it does for its own Uninstall button. The
    /// confirmation dialog is Steam's own and is the last step of this feature; it must not be auto-dismissed.</summary>
    public static bool Uninstall(int appId) => Open($"steam://uninstall/{appId}");

    private static bool Open(string uri)
    {
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); return true; }
        catch (Exception ex) { App.Note($"Could not open {uri}: {ex.Message}"); return false; }
    }

    // Manifest timestamps are Unix seconds. LastPlayed is 0 for a game that has never been started.
    private static DateTime? Unix(string? seconds)
        => long.TryParse(seconds, out long s) && s > 0 ? DateTimeOffset.FromUnixTimeSeconds(s).LocalDateTime : null;

    [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase)] private static partial Regex PathLine();
    /// <summary>
    /// Only flat "key" "value" lines match; block openers have no second quoted string and are
    /// ignored, and Multiline anchors ^ to each line.
    /// </summary>
    [GeneratedRegex("^\\s*\"([A-Za-z_]+)\"\\s+\"([^\"]*)\"", RegexOptions.Multiline)] private static partial Regex KeyValue();
}
