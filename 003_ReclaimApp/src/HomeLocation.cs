/*
 * Asks Windows for the user's home nation and caches the answer, so the lookup runs once per
 * process. Read gets the nation's geo id, asks GetGeoInfo for the buffer length, then fetches the
 * text and keeps it only if it is two ASCII letters, uppercased. Any failure or exception gives
 * null.
 */
using System;

namespace Reclaim.App;

using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The PC's home location, as Windows reports it.
/// </summary>
internal static class HomeLocation
{
    /// <summary>ISO 3166-1 alpha-2, or null if Windows has no opinion.</summary>
    internal static string? Country => Value.Value;

    /// <summary>
    /// Read runs on first access to Country; a null result is cached too, so Windows is not asked
    /// again.
    /// </summary>
    private static readonly Lazy<string?> Value = new(Read);

    private static string? Read()
    {
        try
        {
            var id = GetUserGeoID(Nation);
            if (id == NotAvailable) return null;

            // With no buffer and a count of zero, GetGeoInfo returns the size it needs instead of
            // data.
            var length = GetGeoInfo(id, Iso2, null, 0, 0);
            if (length <= 0) return null;

            var builder = new StringBuilder(length);
            if (GetGeoInfo(id, Iso2, builder, length, 0) == 0) return null;

            var letters = builder.ToString().Trim();
            return letters.Length == 2 && letters.All(char.IsAsciiLetter)
                ? letters.ToUpperInvariant()
                : null;
        }
        catch { return null; }
    }

    /// <summary>GEOCLASS_NATION.</summary>
    private const int Nation = 16;
    private const int Iso2 = 4;
    private const int NotAvailable = -1;

    [DllImport("kernel32.dll")]
    private static extern int GetUserGeoID(int geoClass);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetGeoInfo(int location, int geoType,
        StringBuilder? geoData, int geoDataCount, short langId);
}
