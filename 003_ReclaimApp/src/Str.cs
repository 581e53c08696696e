using Microsoft.Windows.ApplicationModel.Resources;

namespace Reclaim.App;

/// <summary>Resources come from Resources.resw in the project. Code-behind reads through this and never names a
/// language.
///
/// Strings are read from the "Resources" subtree of the main resource map by name, the same way x:Uid does.</summary>
public static class Str
{
    // Opening the map or a key can fail, and a window that does not appear is a worse failure than untranslated
    // text. The fallback is the key itself and the cause is logged once rather than per string.
    private static bool _complained;

    private static ResourceMap? OpenMap()
    {
        try
        {
            return new ResourceManager().MainResourceMap.TryGetSubtree("Resources");
        }
        catch (Exception ex) { App.Note($"No resource map: {ex.GetType().Name}: {ex.Message}"); return null; }
    }

    /// <summary>
    /// The map is opened once per process; if that fails every lookup takes the fallback rather
    /// than retrying.
    /// </summary>
    private static readonly ResourceMap? Map = OpenMap();

    /// <summary>The chosen language, for protocol use rather than display: what it means on disk, in a toast payload
    /// or in XML.</summary>
    public static string LanguageTag
    {
        get
        {
            // An override, then the profile's UI culture.
            try
            {
                // The override is checked first so a language picked inside the app wins over the
                // profile culture; a throwing call falls through.
                string o = Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride;
                if (!string.IsNullOrWhiteSpace(o)) return o;
            }
            catch { }
            return System.Globalization.CultureInfo.CurrentUICulture.Name;
        }
    }

    /// <summary>Looks a localised string up by key. Names use dots (message.empty), which are tried as Resource
    /// Manager's '/' separator first; the key is then tried as-is.</summary>
    public static string Get(string key)
    {
        if (Map is null) return Complain(key, "no resource map");

        try
        {
            // The dotted key is tried as a path first, so message.empty is looked up as
            // message/empty and then as the literal message.empty.
            ResourceCandidate? c = Map.TryGetValue(key.Replace('.', '/'));
            if (c is not null) return c.ValueAsString;

            c = Map.TryGetValue(key);
            if (c is not null) return c.ValueAsString;

            return Complain(key, "no such key");
        }
        catch (Exception ex) { return Complain(key, $"{ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Only the first failure is logged; every call still returns the key so the window shows key
    /// names rather than blanks.
    /// </summary>
    private static string Complain(string key, string why)
    {
        if (!_complained)
        {
            _complained = true;
            App.Note($"Strings are not resolving ({why}); first missing key was '{key}'. "
                   + "The window will show key names.");
        }
        return key;
    }

    /// <summary>Looks a key up and fills its {0} {1} placeholders. A missing key falls back to the key itself, so
    /// a wording bug shows up as text on screen rather than an exception.</summary>
    public static string Get(string key, params object[] args)
    {
        string fmt = Get(key);
        // A missing key returns the key itself, which usually has no placeholders and formats
        // unchanged.
        try { return string.Format(fmt, args); }
        // String.Format throws rather than leaving the placeholder in place when a translation asks for an
        // argument the code did not pass, so the unformatted text is shown instead.
        catch (FormatException) { return fmt; }
    }
}
