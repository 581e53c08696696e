using Microsoft.Win32;

namespace Reclaim.Indexer.Native;

/// <summary>
/// Which servicing update this Windows has, for the one fix the indexer depends on: ReFS's memory
/// use while a volume is read, fixed in update revision 7462 of each build.
/// </summary>
public static class WindowsServicing
{
    private const int FixedInPatch = 7462;

    /// <summary>The build and its update revision (UBR); (0, 0) when they cannot be read.</summary>
    public static (int Build, int Patch) Current()
    {
        try
        {
            using var version = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var build = int.TryParse(version?.GetValue("CurrentBuildNumber") as string, out var b) ? b : 0;
            return (build, version?.GetValue("UBR") as int? ?? 0);
        }
        catch (Exception)
        {
            return (0, 0);
        }
    }

    /// <summary>True when this Windows is known and older than the update that carries the fix.</summary>
    public static bool RefsMemoryFixMissing(out int build, out int patch)
    {
        (build, patch) = Current();
        return build > 0 && patch < FixedInPatch;
    }

    public static string Advice(int build, int patch)
        => $"Windows {build}.{patch} lacks the update that fixes ReFS's memory use while a volume is read: install the cumulative update for build {build} ({build}.{FixedInPatch} or later) and read the volume again.";
}
