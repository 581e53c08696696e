using System.ComponentModel;

namespace Reclaim.App;

/// <summary>The tree's column widths, one set for the header and every row. A narrow pane leaves
/// out the columns least needed, the date first; a change is told through <see cref="PropertyChanged"/>.</summary>
public sealed class ColumnLayout : INotifyPropertyChanged
{
    public static ColumnLayout Current { get; } = new();

    double _pane;

    public event PropertyChangedEventHandler? PropertyChanged;

    public double NameMin => 180;
    public double Size => 84;
    public double Reclaim => Fits(820) ? 84 : 0;
    public double Delta => Fits(740) ? 76 : 0;
    public double Files => Fits(660) ? 72 : 0;
    public double Share => 110;

    /// <summary>The share bar's track, the cell less room for its figure.</summary>
    public double ShareTrack => Share - 44;
    public double Modified => Fits(900) ? 96 : 0;

    /// <summary>The width of the name cell last laid out, on whichever row that was.</summary>
    public double CurrentNameWidth { get; set; }

    /// <summary>The tree pane's width; the columns are told again only when the set that fits changes.</summary>
    public double PaneWidth
    {
        get => _pane;
        set
        {
            var before = (Reclaim, Delta, Files, Modified);
            _pane = value;
            if (before != (Reclaim, Delta, Files, Modified)) Reset();
        }
    }

    /// <summary>Every width back to what the pane allows.</summary>
    public void Reset() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));

    bool Fits(double wanted) => _pane <= 0 || _pane >= wanted;
}
