using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Reclaim.App;

/// <summary>The window's root panel. While <see cref="Busy"/> the pointer over it is the wait cursor.</summary>
public sealed partial class BusyRoot : Grid
{
    bool _busy;

    public bool Busy
    {
        get => _busy;
        set
        {
            _busy = value;
            ProtectedCursor = InputSystemCursor.Create(value ? InputSystemCursorShape.Wait : InputSystemCursorShape.Arrow);
        }
    }
}

/// <summary>The seam between two panes: dragging it raises <see cref="Dragged"/> with how far the
/// pointer moved across since the last report.</summary>
public sealed partial class PaneSplitter : Grid
{
    double? _from;

    public event Action<double>? Dragged;

    public PaneSplitter()
    {
        Width = 6;
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        PointerPressed += (_, e) => { _from = e.GetCurrentPoint(null).Position.X; CapturePointer(e.Pointer); e.Handled = true; };
        PointerMoved += (_, e) =>
        {
            if (_from is not { } from) return;
            var x = e.GetCurrentPoint(null).Position.X;
            _from = x;
            Dragged?.Invoke(x - from);
        };
        PointerReleased += (_, e) => { _from = null; ReleasePointerCapture(e.Pointer); };
        PointerCaptureLost += (_, _) => _from = null;
    }
}
