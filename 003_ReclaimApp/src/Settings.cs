using System.Globalization;
using System.IO;

namespace Reclaim.App;

/// <summary>What the window keeps between runs, which is small enough for a file of its own rather
/// than ApplicationData.</summary>
public static class Settings
{
    static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reclaim", "settings.txt");

    /// <summary>
    /// Loaded once, when the class is first touched; every setter rewrites the whole file.
    /// </summary>
    static readonly Dictionary<string, string> Values = Load();

    /// <summary>"system" follows the rest of Windows.</summary>
    public static string Theme { get => Values.GetValueOrDefault("theme", "system"); set { Values["theme"] = value; Save(); } }

    /// <summary>whether the window has ever been placed: a second run opens where the first one was
    /// left, and the first, where Windows would choose</summary>
    public static bool Placed { get => Values.GetValueOrDefault("placed", "no") == "yes"; set { Values["placed"] = value ? "yes" : "no"; Save(); } }

    /// <summary>"system" follows the language list; anything else names the one language to use</summary>
    public static string Language { get => Values.GetValueOrDefault("language", "system"); set { Values["language"] = value; Save(); } }

    /// <summary>whether usage information is sent; on unless switched off</summary>
    public static bool Telemetry { get => Values.GetValueOrDefault("telemetry", "yes") == "yes"; set { Values["telemetry"] = value ? "yes" : "no"; Save(); } }

    /// <summary>whether the Explorer context menu entries are offered; null when never set</summary>
    public static bool? ExplorerMenu
    {
        // An empty value, as the setter writes for null, reads back as null, not as false.
        get => Values.GetValueOrDefault("explorermenu") switch { "yes" => true, "no" => false, _ => null };
        set { Values["explorermenu"] = value is null ? "" : value.Value ? "yes" : "no"; Save(); }
    }

    /// <summary>whether the window may send a Windows notification when a background run leaves something
    /// worth knowing. Off by default</summary>
    public static bool Alerts { get => Values.GetValueOrDefault("alerts", "no") == "yes"; set { Values["alerts"] = value ? "yes" : "no"; Save(); } }

    /// <summary>the address alerts go to by e-mail, "" for none</summary>
    public static string AlertEmail { get => Values.GetValueOrDefault("alertemail", ""); set { Values["alertemail"] = value ?? ""; Save(); } }

    /// <summary>how often a report goes out: "week", "month" or "never"</summary>
    public static string Report
    {
        // An unknown value in the file reads as "never", and the setter stores only the three
        // known words.
        get => Values.GetValueOrDefault("report", "never") switch { "week" => "week", "month" => "month", _ => "never" };
        set { Values["report"] = value is "week" or "month" ? value : "never"; Save(); }
    }

    /// <summary>the licence's key, "" for none</summary>
    public static string LicenceCode { get => Values.GetValueOrDefault("licencecode", ""); set { Values["licencecode"] = value ?? ""; Save(); } }

    /// <summary>a machine id of this install's own, minted on first use and kept</summary>
    public static string FallbackMachineId
    {
        get
        {
            var id = Values.GetValueOrDefault("machineid", "");
            // Saved at once so later reads, in this run or the next, return the same id.
            if (id.Length == 0) { id = "u-" + Guid.NewGuid().ToString("N"); Values["machineid"] = id; Save(); }
            return id;
        }
    }

    /// <summary>when this install's trial began, in UTC round trip form, or unset for one not yet begun</summary>
    public static DateTime? TrialStartedUtc
    {
        // Stored as round trip UTC; an empty or malformed value reads as not begun.
        get => DateTime.TryParse(Values.GetValueOrDefault("trialstarted", ""),
            CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at) ? at : null;
        set { Values["trialstarted"] = value is { } at ? at.ToString("o", CultureInfo.InvariantCulture) : ""; Save(); }
    }

    /// <summary>the gate numbers this install has already asked its trial question at, so no gate is
    /// asked twice</summary>
    public static string AskedGates { get => Values.GetValueOrDefault("askedgates", ""); set { Values["askedgates"] = value ?? ""; Save(); } }

    /// <summary>whether this window has already told this install that its trial has ended</summary>
    public static bool TrialEndNoted { get => Values.GetValueOrDefault("trialendnoted", "no") == "yes"; set { Values["trialendnoted"] = value ? "yes" : "no"; Save(); } }

    /// <summary>the page's way of looking</summary>
    public static string View
    {
        get
        {
            // A saved "view" key always wins over the older "map" key.
            if (Values.TryGetValue("view", out var saved)) return saved;
            // what "map" "off" / "on" meant before the three-way control, for a file carried over
            return Values.GetValueOrDefault("map", "off") == "on" ? "both" : "tree";
        }
        set { Values["view"] = value; Save(); }
    }

    /// <summary>the map's width, a grip's to drag, kept so the next window agrees</summary>
    public const double MinMapWidth = 220, MaxMapWidth = 720;
    public static double MapWidth
    {
        // A missing or unreadable width falls back to 292; a stored 100 reads as 220.
        get => double.TryParse(Values.GetValueOrDefault("mapwidth"), CultureInfo.InvariantCulture, out var width)
            ? Math.Clamp(width, MinMapWidth, MaxMapWidth) : 292;
        set { Values["mapwidth"] = Math.Clamp(value, MinMapWidth, MaxMapWidth).ToString("F0", CultureInfo.InvariantCulture); Save(); }
    }

    static Dictionary<string, string> Load()
    {
        // Keys ignore case, so "Theme=dark" in the file still sets the theme.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(Path))
                foreach (var line in File.ReadAllLines(Path))
                {
                    int i = line.IndexOf('=');
                    // Split at the first '=', so values may hold '='; a line starting with '=' or
                    // lacking one is skipped.
                    if (i > 0) values[line[..i].Trim()] = line[(i + 1)..].Trim();
                }
        }
        catch (Exception) { }
        return values;
    }

    static void Save()
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // Key=value per line; a value with a line break would split into a broken line on the
            // next load.
            File.WriteAllLines(Path, Values.Select(pair => $"{pair.Key}={pair.Value}"));
        }
        catch (Exception e) { App.Note("Could not save settings: " + e.Message); }
    }
}
