using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Reclaim.Ipc;

/// <summary>One volume as the UI sees it.</summary>
public readonly record struct VolumeDto(
    char Drive,
    string Label,
    string Filesystem,
    long TotalBytes,
    long FreeBytes,
    IndexState State);

/// <summary>An anomaly found in the index, mirrored to the UI so the Status
/// card and log can show it.</summary>
public readonly record struct AnomalyDto(string Code, string Detail);

public sealed record HelloResult(ushort Version, string CallerName, bool IsElevatedAdministrator);

/// <summary>Index state for the UI's status card.</summary>
public sealed record StatusResult(
    char Drive,
    IndexState State,
    string Message,
    long RecordsDone,
    long RecordsTotal,
    TimeSpan BuildElapsed,
    DateTime LastSyncUtc,
    long ChangesApplied,
    long RecordsInUse,
    long Files,
    long Directories,
    int Reindexes,
    bool HasPartialListing,
    long PartialAllocated,
    long PartialUnattributed,
    IReadOnlyList<AnomalyDto> Anomalies,
    /// <summary>Bytes the aggregate pass boxed into trees.</summary>
    long TreeAllocated = 0,
    /// <summary>Live visibility census: GENUINE live file and
    /// directory records the USN stream maintains — the figure that converges on a scan's
    /// census. <see langword="0"/> means the replayer has not run yet (or the snapshot
    /// predates the census fields).</summary>
    long LiveFiles = 0,
    long LiveDirectories = 0,
    /// <summary><see cref="VolumeDto.TotalBytes"/> - <see cref="VolumeDto.FreeBytes"/>:
    /// what the FILESYSTEM reports as allocated. The truth target the live tree reconciles
    /// toward — the Files-card hero must never claim more than this.</summary>
    long VolumeAllocated = 0)
{
    /// <summary>The live census the UI shows: the reconciled LiveFiles / LiveDirectories
    /// once the replayer has run, the build census (Files / Directories) until then.</summary>
    public long CurrentFiles => LiveFiles > 0 || LiveDirectories > 0 ? LiveFiles : Files;
    /// <summary>
    /// Directories switch to the live count only when LiveDirectories is non-zero. Files switch
    /// when either live count is non-zero, so with LiveFiles 0 and LiveDirectories 5, CurrentFiles
    /// shows 0 rather than the build census.
    /// </summary>
    public long CurrentDirectories => LiveDirectories > 0 ? LiveDirectories : Directories;
    /// <summary>
    /// A zero or negative total reports 0 instead of dividing. The clamp keeps the value within
    /// 0..1 even when RecordsDone overshoots: 25 of 100 gives 0.25, and 150 of 100 gives 1.
    /// </summary>
    public double Progress => RecordsTotal <= 0 ? 0 : Math.Clamp((double)RecordsDone / RecordsTotal, 0, 1);
    /// <summary>The tree's total reclaimable estimate: attributed extents plus the bytes
    /// the index can see but not place (orphan-parented subtrees).</summary>
    public long PartialTotal => PartialAllocated + PartialUnattributed;
}

/// <summary>Directory names whose contents can be regenerated, either anywhere
/// (<see cref="Unambiguous"/>) or only next to a witness file (<see cref="Witnessed"/>).
/// "bin" is the compiled output of a .NET project; "target" is compiled output too, but
/// Cargo also calls a workspace member's source directory "target", so it needs a witness.</summary>
public static class Regenerable
{
    /// <summary>The names regeneration dictates EVERYWHERE on a volume — a cache directory
    /// under any path.</summary>
    public static readonly IReadOnlySet<string> Unambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // Package caches and dependency install trees. Cargo's "target" is deliberately
        // absent: it is the compiled output of a crate, but equally a member crate's
        // source directory — it stays on the witnessed path below.
        "node_modules", "bower_components",
        // Python.
        "__pycache__", ".pytest_cache", ".mypy_cache", ".ruff_cache", ".tox", ".venv",
        // JVM / native builds.
        ".gradle", ".nuget",
        // Web framework caches.
        ".next", ".nuxt", ".turbo", ".parcel-cache", ".svelte-kit", ".angular",
        "vcpkg_installed", "CMakeFiles", ".terraform",
    };

    /// <summary>The names whose regenerability depends on what sits BESIDE them: a build
    /// directory's contents mean nothing without its build system, so such a directory
    /// only qualifies next to one of the listed witness files.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> Witnessed =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["bin"] = new[] { ".csproj", ".vbproj", ".fsproj", ".sln", ".vcxproj" },
            ["obj"] = new[] { ".csproj", ".vbproj", ".fsproj", ".sln", ".vcxproj" },
            ["target"] = new[] { "Cargo.toml", "pom.xml" },
            ["build"] = new[] { "CMakeLists.txt", "build.gradle", "build.gradle.kts", "meson.build" },
            ["dist"] = new[] { "package.json", "pyproject.toml", "setup.py" },
            ["out"] = new[] { "package.json", "tsconfig.json" },
            ["packages"] = new[] { "packages.config" },
            ["Debug"] = new[] { ".vcxproj", ".sln" },
            ["Release"] = new[] { ".vcxproj", ".sln" },
        };

    /// <summary>True when the directory only qualifies next to a witness file.</summary>
    public static bool NeedsWitness(string name, out string[] witnesses)
        => Witnessed.TryGetValue(name, out witnesses!);

    /// <summary>True when <paramref name="fileName"/> is one of the witnesses — an exact
    /// name or, for an entry starting with '.', an extension.</summary>
    public static bool IsWitness(string fileName, string[] witnesses)
    {
        // An empty witness array matches nothing and returns false. The first matching entry ends
        // the search, so the order of entries does not matter.
        foreach (var w in witnesses)
        {
            // Each entry must be non-empty, since its first character is read. A leading '.' makes
            // the entry a suffix match, so ".csproj" matches "App.csproj" and also a file named
            // just ".csproj". Any other entry must equal the whole file name, so "Cargo.toml" does
            // not match "MyCargo.toml". Both comparisons ignore case.
            if (w[0] == '.'
                    ? fileName.EndsWith(w, StringComparison.OrdinalIgnoreCase)
                    : fileName.Equals(w, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
