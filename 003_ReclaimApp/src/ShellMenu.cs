using Microsoft.Win32;

namespace Reclaim.App;

/// <summary>
/// "Scan for reclaimable space with Reclaim" in the Explorer context menu. Writes three HKCU verbs:
/// the folder item, the directory background, and the drive item.
///
/// HKCU needs no elevation. A verb registered machine-wide is hidden per user rather than deleted.
/// </summary>
public static class ShellMenu
{
    /// <summary>
    /// The same key name is used under every place in Places, so Installed, Add and Hide all agree
    /// on one subkey.
    /// </summary>
    private const string Verb = "Reclaim";
    private static string Label => Str.Get("Shell.Verb");

    private static string Executable => Environment.ProcessPath
        ?? System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "";

    /// <summary>
    /// Where the verb is written and which argument the command gets. Standalone places are the
    /// folder surfaces; they are hidden instead when the package already carries them.
    /// </summary>
    private static readonly (string Path, string Argument, bool Standalone)[] Places = [
        (@"Software\Classes\Directory\shell",            "%1", true),
        (@"Software\Classes\Directory\Background\shell", "%V", true),
        (@"Software\Classes\Drive\shell",                "%1", false),
    ];

    /// <summary>
    /// Only the folder place is checked; the background and drive verbs are assumed to follow it.
    /// </summary>
    public static bool Installed
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey($@"{Places[0].Path}\{Verb}");
                // No per-user key but a machine-wide one means the verb shows unless hidden, so it
                // counts as installed.
                if (k is null) return MachineWide(Places[0].Path);
                // A per-user LegacyDisable value hides the verb.
                return k.GetValue("LegacyDisable") is null;
            }
            catch (Exception) { return false; }
        }
    }

    private static bool MachineWide(string path)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey($@"{path}\{Verb}");
            return k is not null;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Returns null on success or a message to show the owner.</summary>
    public static string? Set(bool wanted, bool packageCarriesFolders = false)
    {
        try
        {
            foreach (var (path, argument, standalone) in Places)
            {
                // With the package carrying the folder surfaces, the standalone places are hidden
                // even when wanted, so the folder entry never appears twice.
                if (wanted && !(packageCarriesFolders && standalone)) Add(path, argument);
                else Hide(path);
            }
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    private static void Add(string path, string argument)
    {
        var exe = Executable;
        // An empty path would write a command with no program, so fail before touching the
        // registry.
        if (exe.Length == 0) throw new InvalidOperationException(Str.Get("Shell.NoExePath"));

        using var verb = Registry.CurrentUser.CreateSubKey($@"{path}\{Verb}")
            ?? throw new InvalidOperationException($@"Cannot write HKCU\{path}\{Verb}.");
        verb.SetValue("", Label);
        verb.SetValue("MUIVerb", Label);
        verb.SetValue("Icon", $"{exe},0");
        // Clears any earlier per-user hide so re-adding a machine-wide verb makes it visible
        // again.
        verb.DeleteValue("LegacyDisable", false);

        using var command = verb.CreateSubKey("command")
            ?? throw new InvalidOperationException(Str.Get("Shell.NoCommandKey"));
        // Both the program and the argument are quoted so paths with spaces reach the program as
        // one argument each.
        command.SetValue("", $"\"{exe}\" \"{argument}\"");
    }

    private static void Hide(string path)
    {
        // Not registered machine-wide: the verb is this user's own, so remove it outright.
        if (!MachineWide(path)) { Registry.CurrentUser.DeleteSubKeyTree($@"{path}\{Verb}", throwOnMissingSubKey: false); return; }

        // Machine-wide: hide it for this user instead.
        using var verb = Registry.CurrentUser.CreateSubKey($@"{path}\{Verb}")
            ?? throw new InvalidOperationException($@"Cannot write HKCU\{path}\{Verb}.");
        // Presence of the value hides the verb; its content is not read.
        verb.SetValue("LegacyDisable", "");
    }
}
