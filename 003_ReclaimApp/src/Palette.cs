using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Reclaim.App;

/// <summary>The window's own colours, one set for light and one for dark. Code asks for a brush by
/// key; the same brushes stand in the application's resources for what reads them from there.</summary>
public static class Palette
{
    static readonly Dictionary<string, (uint Light, uint Dark)> Colours = new()
    {
        ["RcGround"] = (0xFFF6F5F2, 0xFF1B1B1D),
        ["RcPlate"] = (0xFFFFFFFF, 0xFF242427),
        ["RcPlate2"] = (0xFFEFEDE8, 0xFF2D2D31),
        ["RcSunk"] = (0xFFE4E1DA, 0xFF141416),
        ["RcInk2"] = (0xFF5A5A5F, 0xFFB4B4BA),
        ["RcInk3"] = (0xFF8E8E93, 0xFF7C7C82),
        ["RcRuleSoft"] = (0xFFE2DFD8, 0xFF38383D),
        ["RcReclaim"] = (0xFFC2410C, 0xFFFB923C),
        ["RcHot"] = (0xFFE4572E, 0xFFF27152),
        ["RcStale"] = (0xFFB7791F, 0xFFE3B341),
        ["RcReview"] = (0xFF7C5CBF, 0xFFA78BFA),
        ["RcKeep"] = (0xFF5B7FA6, 0xFF6E93BB),
        ["RcKeep2"] = (0xFF8FA9C4, 0xFF4F6A88),
        ["RcGood"] = (0xFF2F855A, 0xFF48BB78),
        ["RcGoodSoft"] = (0xFFE3F4EA, 0xFF1E3A2B),
        ["RcAccent"] = (0xFF2563EB, 0xFF60A5FA),
    };

    static readonly Dictionary<string, SolidColorBrush> Brushes = new();
    static ElementTheme _theme;

    /// <summary>Raised when the colours change, for what painted itself with the old ones.</summary>
    public static event Action? Changed;

    /// <summary>Takes the colours of a light or dark theme.</summary>
    public static void Follow(ElementTheme theme)
    {
        if (theme == _theme && Brushes.Count > 0) return;
        _theme = theme;
        foreach (var (key, (light, dark)) in Colours)
        {
            uint argb = theme == ElementTheme.Dark ? dark : light;
            Brushes[key] = new SolidColorBrush(ColorHelper.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            Application.Current.Resources[key] = Brushes[key];
        }
        Changed?.Invoke();
    }

    /// <summary>The brush for a key, or one of the fallback colour for a key the palette does not know.</summary>
    public static Brush Brush(string key, Color fallback)
        => Brushes.TryGetValue(key, out var brush) ? brush : new SolidColorBrush(fallback);
}
