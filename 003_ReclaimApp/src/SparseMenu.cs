using System.Diagnostics;
using System.Runtime.Versioning;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace Reclaim.App;

/// <summary>
/// Puts Reclaim in the Explorer context menu by registering a sparse package that ships beside
/// the executable. The executable stays where the installer put it; the package is registered
/// with that folder as its external location.
/// </summary>
public static class SparseMenu
{
    private const string PackageName = "SolleTro.Reclaim";

    [SupportedOSPlatformGuard("windows10.0.19041.0")]
    private static bool Supported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0);

    public static bool Available
        => Supported
           && File.Exists(PackagePath);

    /// <summary>
    /// Any failure reading the version reads as not registered.
    /// </summary>
    public static bool Registered => Version is not null;

    private static string PackagePath => Path.Combine(AppContext.BaseDirectory, "Reclaim.msix");

    /// <summary>
    /// An empty user security identifier asks for the current user's packages.
    /// </summary>
    private static Package? Find() => new PackageManager()
        .FindPackagesForUser("")
        .FirstOrDefault(p => p.Id.Name.Equals(PackageName, StringComparison.OrdinalIgnoreCase));

    public static string? Version
    {
        get
        {
            if (!Supported) return null;
            try
            {
                var v = Find()?.Id.Version;
                // Formatted the same four-part way as BuildVersion so the two compare as plain
                // strings.
                return v is not { } pv ? null : $"{pv.Major}.{pv.Minor}.{pv.Build}.{pv.Revision}";
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// The version of the executable that is actually running. When it differs from the registered
    /// package's version, the package needs registering again.
    /// </summary>
    private static string? BuildVersion
    {
        get
        {
            try
            {
                var path = Environment.ProcessPath;
                // Without a process path the build version is unknown, and NeedsRegistering then
                // keeps the installed package.
                if (path is not { Length: > 0 }) return null;
                var v = FileVersionInfo.GetVersionInfo(path);
                return $"{v.FileMajorPart}.{v.FileMinorPart}.{v.FileBuildPart}.{v.FilePrivatePart}";
            }
            catch (Exception) { return null; }
        }
    }

    public static bool NeedsRegistering
    {
        get
        {
            if (!Available) return false;
            var installed = Version;
            if (installed is null) return true;
            var build = BuildVersion;
            // An unreadable build version never forces a re-register; only a known, different one
            // does.
            return build is not null && installed != build;
        }
    }

    /// <summary>Null on success; otherwise a message.</summary>
    public static async Task<string?> RegisterAsync()
    {
        if (!Supported)
            return Str.Get("Shell.NeedsWin10");
        if (!Available)
            return Str.Get("Shell.NoPackage");

        try
        {
            var options = new AddPackageOptions
            {
                ExternalLocationUri = new Uri(AppContext.BaseDirectory),
                ForceUpdateFromAnyVersion = true,
            };
            var result = await new PackageManager()
                .AddPackageByUriAsync(new Uri(PackagePath), options);
            // Success returns null, matching the convention of Set and UnregisterAsync.
            if (result.IsRegistered) return null;

            // A package already registered can stand in the way: remove it, and if that worked,
            // add once more and check that result too.
            if (Registered)
            {
                var removeFailure = await UnregisterAsync();
                // A failed removal is reported as is; no second add is tried.
                if (removeFailure is { Length: > 0 })
                    return removeFailure;
                var retry = await new PackageManager()
                    .AddPackageByUriAsync(new Uri(PackagePath), options);
                if (retry.IsRegistered) return null;
                return retry.ErrorText is { Length: > 0 } retryText
                    ? retryText
                    : $"Windows refused the package (0x{retry.ExtendedErrorCode.HResult:X8}).";
            }
            return result.ErrorText is { Length: > 0 }
                ? result.ErrorText
                : $"Windows refused the package (0x{result.ExtendedErrorCode.HResult:X8}).";
        }
        catch (Exception ex) { return ex.Message; }
    }

    public static async Task<string?> UnregisterAsync()
    {
        // Below the supported build no package can exist, so there is nothing to remove and no
        // error.
        if (!Supported) return null;

        try
        {
            // Nothing to remove is not a failure.
            if (Find() is not { } package) return null;
            var result = await new PackageManager().RemovePackageAsync(package.Id.FullName, RemovalOptions.None);
            // A package still registered after removal means removal failed.
            return result.IsRegistered ? result.ErrorText : null;
        }
        catch (Exception ex) { return ex.Message; }
    }
}
