using Microsoft.VisualBasic.FileIO;

namespace Reclaim.App;

/// <summary>How a delete went; the message is "" when the shell declined without a reason.</summary>
public sealed record DeleteOutcome(bool Succeeded, string Message);

/// <summary>Whether a path may go: <see cref="Caution"/> goes with its reason said in the confirmation.</summary>
public enum DeleteRisk { Allow, Caution, Refuse }

/// <summary>Deleting through the Windows shell, to the Recycle Bin or for good, and the judgement of
/// what may be deleted at all.</summary>
public static class Deletion
{
    public sealed record Verdict(DeleteRisk Risk, string Reason);

    static readonly string[] SystemNames = ["$Recycle.Bin", "System Volume Information", "pagefile.sys", "hiberfil.sys", "swapfile.sys"];

    /// <summary>Refuses what Windows itself needs and what is no one place on disk; cautions about
    /// programs, which their uninstaller should remove.</summary>
    public static Verdict Assess(string path, bool isGroup)
    {
        if (isGroup) return new(DeleteRisk.Refuse, Str.Get("Risk.Group"));
        var full = path.TrimEnd('\\');
        if (full.Length <= 2) return new(DeleteRisk.Refuse, Str.Get("Risk.Root"));
        if (SystemNames.Contains(full[(full.LastIndexOf('\\') + 1)..], StringComparer.OrdinalIgnoreCase))
            return new(DeleteRisk.Refuse, Str.Get("Risk.System"));

        foreach (var (folder, risk, reason) in Guarded())
        {
            if (folder.Length < 3) continue;
            if (Same(full, folder)) return new(DeleteRisk.Refuse, Str.Get("Risk.System"));
            if (risk != DeleteRisk.Allow && full.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
                return new(risk, Str.Get(reason));
        }
        return new(DeleteRisk.Allow, "");
    }

    /// <summary>The folders that are never deleted whole, and what is said of what lies inside them.</summary>
    static IEnumerable<(string Folder, DeleteRisk Inside, string Reason)> Guarded()
    {
        string Of(Environment.SpecialFolder f) => Environment.GetFolderPath(f).TrimEnd('\\');
        yield return (Of(Environment.SpecialFolder.Windows), DeleteRisk.Refuse, "Risk.Windows");
        yield return (Of(Environment.SpecialFolder.ProgramFiles), DeleteRisk.Caution, "Risk.Program");
        yield return (Of(Environment.SpecialFolder.ProgramFilesX86), DeleteRisk.Caution, "Risk.Program");
        yield return (Of(Environment.SpecialFolder.CommonApplicationData), DeleteRisk.Caution, "Risk.ProgramData");
        yield return (Of(Environment.SpecialFolder.UserProfile), DeleteRisk.Allow, "");
        yield return (Path.GetDirectoryName(Of(Environment.SpecialFolder.UserProfile)) ?? "", DeleteRisk.Allow, "");
    }

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>What a folder holds, one level down, as whole paths.</summary>
    public static List<string> Contents(string path) => Directory.EnumerateFileSystemEntries(path).ToList();

    /// <summary>Deletes each path in turn; the outcome fails with the first reason when any did not go.</summary>
    public static DeleteOutcome DeleteAll(List<string> paths, bool permanent)
    {
        DeleteOutcome? failed = null;
        foreach (var path in paths)
        {
            var outcome = Delete(path, permanent);
            if (!outcome.Succeeded) failed ??= outcome;
        }
        return failed ?? new(true, "");
    }

    public static DeleteOutcome Delete(string path, bool permanent)
    {
        var recycle = permanent ? RecycleOption.DeletePermanently : RecycleOption.SendToRecycleBin;
        try
        {
            if (Directory.Exists(path)) FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, recycle);
            else FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, recycle);
            return new(true, "");
        }
        catch (OperationCanceledException) { return new(false, ""); }
        catch (Exception e) { return new(false, e.Message); }
    }
}
