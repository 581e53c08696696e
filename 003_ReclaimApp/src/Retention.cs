using System.IO;
using System.Text.RegularExpressions;

namespace Reclaim.App;

/// <summary>one retention rule: files under Folder that have not been touched in Days days and match
/// Pattern may be tidied away. the service carries out what the window decides</summary>
public sealed record Rule(bool On, string Folder, int Days, string Pattern)
{
    /// <summary>the folder with %TEMP% and the like unfolded</summary>
    public string ExpandedFolder => Environment.ExpandEnvironmentVariables(Folder).TrimEnd('\\');

    /// <summary>the volume a rule waits on: none at all for a bare user share, which is not windows'
    /// drive to warn about</summary>
    public char? Drive => ExpandedFolder is { Length: > 1 } f && f[1] == ':' && char.IsAsciiLetter(f[0])
        ? char.ToUpperInvariant(f[0]) : null;

    /// <summary>the pattern as a regex; null for no pattern at all, which matches everything like "*"</summary>
    public Regex? Matcher()
    {
        // An empty or lone "*" pattern means no filter at all.
        var text = Pattern.Trim();
        if (text.Length == 0 || text == "*") return null;
        // Semicolons separate alternatives: "*.tmp; log?.txt" gives ^.*\.tmp$|^log.\.txt$, each
        // anchored to the whole name.
        var parts = text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(x => "^" + Regex.Escape(x).Replace("\\*", ".*").Replace("\\?", ".") + "$");
        return new Regex(string.Join("|", parts), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Folder goes last so that FromLine's split into four keeps a folder containing tabs whole.
    /// </summary>
    public string ToLine() => $"{(On ? "on" : "off")}\t{Days}\t{Pattern}\t{Folder}";

    public static Rule? FromLine(string line)
    {
        // Fields: on/off, days, pattern, folder; the limit of four leaves the rest of the line in
        // the folder.
        var f = line.Split('\t', 4);
        if (f.Length < 4 || !int.TryParse(f[1], out var days)) return null;
        // Anything other than "on" reads as off; days are held between 0 and 3650, so 5000 becomes
        // 3650.
        return new Rule(f[0] == "on", f[3], Math.Clamp(days, 0, 3650), f[2]);
    }
}

public static class Rules
{
    static readonly string File_ = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reclaim", "rules.txt");

    static List<Rule>? _all;
    public static IReadOnlyList<Rule> All => _all ??= Load();

    public static void Save(IEnumerable<Rule> rules)
    {
        // The cache takes the new list before writing, so a failed write still leaves this run
        // seeing the new rules.
        _all = rules.ToList();
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File_)!);
            File.WriteAllLines(File_, _all.Select(r => r.ToLine()), new System.Text.UTF8Encoding(false));
        }
        catch (Exception e) { App.Note("Could not save the retention rules: " + e.Message); }
    }

    static List<Rule> Load()
    {
        try
        {
            if (File.Exists(File_))
                return File.ReadAllLines(File_).Select(Rule.FromLine).OfType<Rule>().Select(r => r).ToList();
        }
        catch (Exception e) { App.Note("Could not read the retention rules: " + e.Message); }
        return new();
    }

    /// <summary>the offers the empty state makes</summary>
    public static Rule Downloads => new(true, "%USERPROFILE%\\Downloads", 90, "");
    /// <summary>
    /// Each read builds a new rule, so callers never share one instance.
    /// </summary>
    public static Rule Temp => new(true, "%TEMP%", 7, "");
}
