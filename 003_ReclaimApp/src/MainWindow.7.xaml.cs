using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Reclaim.Ipc;
using Windows.System;
using Windows.UI.Core;

namespace Reclaim.App;

public sealed partial class MainWindow
{
    async Task ForgetAsync(char drive, string path)
    {
        // Tell the index a path is gone, so it doesn't keep a ghost of it.
        if (_client is null || _volumeState != IndexState.Ready) return;
        try
        {
            var gone = await _client.ForgetAsync(drive, path);
            if (gone > 0) App.Note($"The index let go of {path} ({gone:N0} record(s))");
        }
        catch (ServiceException e) { App.Note($"The index kept {path}: {e.Message}"); }
        catch (Exception e) { App.Note($"Forget {path}: {e.GetType().Name}"); }
    }

    async Task ReplayListingAsync()
    {
        // The stored listing is a tag; any unknown category name falls back to Large.
        if (_listing.StartsWith("category:", StringComparison.Ordinal))
        {
            var name = _listing["category:".Length..];
            var kind = name switch
            {
                "stale" => Category.Stale,
                "empty" => Category.Empty,
                "regenerable" => Category.Regenerable,
                _ => Category.Large,
            };
            await ShowCategoryAsync(kind);
        }
        else if (_listing == "grew") await ShowGrewAsync();
        else if (_listing == "steam") await ShowSteamAsync();
        else if (_listing == "owners") await ShowOwnersAsync();
        else if (FilterBox.Text.Trim().Length >= 2) await RunSearchAsync();
        else if (_shownRows is not null) await RefreshExpandedAsync(_shownRows);
    }

    void ShowPane(string view)
    {
        _view = view;
        _mapShown = view == "both";

        // Plain is static, so this switches every row's look at once.
        FolderNode.Plain = view == "basic";
        ViewBasic.IsChecked = view == "basic";
        ViewTree.IsChecked = view == "tree";
        ViewBoth.IsChecked = _mapShown;

        MapPane.Visibility = _mapShown ? Visibility.Visible : Visibility.Collapsed;
        MapSeam.Visibility = MapPane.Visibility;
        ShowMap();
    }

    void WidenMap(double delta)
    {
        // Dragging the seam left makes the map wider.
        var width = Math.Clamp(MapPane.Width - delta, 220, 720);
        // Moves under half a pixel are ignored so the timer is not restarted for nothing.
        if (Math.Abs(width - MapPane.Width) < 0.5) return;
        MapPane.Width = width;
        // Restarting the timer debounces the drag, so its work runs once after the seam stops.
        _mapWidthTimer.Stop();
        _mapWidthTimer.Start();
    }

    void ShowMap() => _ = ShowMapAsync();   // callers are synchronous layout code

    /// <summary>
    /// Draws the current scope as a map of the whole subtree under it, nested.
    /// Unindexed drives fall back to one flat level.
    /// </summary>
    async Task ShowMapAsync()
    {
        if (!_mapShown) return;
        MapCaption.Text = PathText.Text.Length > 0 ? PathText.Text.ToUpperInvariant() : "TREEMAP";

        if (!_indexReady || _client is null || _drive == 0)
        {
            ShowMapFlat();
            return;
        }

        var token = ++_mapToken;
        var node = TopNode;
        IReadOnlyList<SubtreeNode> subtree;
        try { subtree = await _client.SubtreeAsync(_drive, node); }
        catch (Exception e) { App.Warn("Subtree", e); ShowMapFlat(); return; }

        // Both checks are needed: a newer call bumps the token, and the scope can change without
        // another map call, so a late subtree for an old scope is dropped rather than drawn.
        if (token != _mapToken || node != TopNode) return;
        if (subtree.Count == 0) { ShowMapFlat(); return; }

        var tiles = new MapTile[subtree.Count];
        // Each entry's Parent is an index into the same list and must point at an earlier entry,
        // because the parent's tile is read while this one is built; entry 0 is the root and has
        // Parent below zero.
        for (var i = 0; i < subtree.Count; i++)
        {
            var e = subtree[i];
            // A child is built with its parent's Measured value, so entries of one level share the
            // figure of the folder above them; the root gets 0.
            var measured = e.Parent >= 0 ? tiles[e.Parent].Node.Measured : 0;
            tiles[i] = new MapTile(new FolderNode(_drive, e.Entry.NodeId, e.Entry.Name, e.Entry, measured));
            if (e.Parent >= 0)
            {
                tiles[i].Parent = tiles[e.Parent];
                tiles[e.Parent].Children.Add(tiles[i]);
            }
        }

        Map.ShowTree(tiles[0], _scopePath.Length > 0 ? _scopePath : $"{_drive}:\\");
    }

    void ShowMapFlat()
    {
        if (_mapNode is { Children.Count: > 0 } node)
            Map.Show(node.Children.ToArray());
        else if (Tree.ItemsSource is IEnumerable<FolderNode> flat)
            Map.Show(flat.ToList());
        else
            Map.Show(_roots.ToArray());
    }

    async Task OnMapZoomAsync(MapTile tile)
    {
        // A file rolls up to its parent folder.
        var folder = tile.Node.IsDirectory ? tile : tile.Parent;
        if (folder is null || !folder.Node.Selectable) return;
        // Zooming into the folder already in scope is skipped.
        if (folder.Node.NodeId == _scopeNode) return;

        // The tile knows its own path, so the list can be redrawn under it without a
        // round-trip for it.
        var names = new List<string>();
        // The walk stops before the root tile, so the root adds no name and a click on it resolves
        // to the scope path itself. For a scope of C:\Data and tiles Data > Logs > Old, this
        // yields "C:\Data\Logs\Old".
        for (var m = folder; m is not null && m.Parent is not null; m = m.Parent)
            names.Add(m.Node.Name);
        names.Reverse();

        var basePath = _scopePath.Length > 0 ? _scopePath : $"{_drive}:\\";
        // TrimEnd keeps a drive root such as "C:\" from turning into "C:\\Logs".
        var path = names.Count == 0
            ? basePath
            : basePath.TrimEnd('\\') + "\\" + string.Join("\\", names);
        await ScopeToAsync(folder.Node.NodeId, path);
    }

    /// <summary>
    /// Without an index the map draws the focused folder one level deep.
    /// </summary>
    void FocusMap(FolderNode? node)
    {
        // With an index the map already shows the whole subtree, so focusing a row must not swap
        // it for one flat level.
        if (!_mapShown || _indexReady) return;
        if (node is null || node.Children.Count == 0) return;
        _mapNode = node;
        Map.Show(node.Children.ToArray());
        // Not awaited: the caption is set at once from the name and only upgraded to the full path
        // when it arrives.
        NameMapAsync(node);
    }

    async Task NameMapAsync(FolderNode node)
    {
        MapCaption.Text = node.Name.ToUpperInvariant();
        if (_client is null || node.IsGroup) return;
        try
        {
            var path = await _client.GetPathAsync(node.Drive, node.NodeId);
            // The reference check drops a path that comes back after the user has focused another
            // folder.
            if (ReferenceEquals(_mapNode, node)) MapCaption.Text = path.ToUpperInvariant();
        }
        catch (Exception) { /* the caption's own name already stands in for it */ }
    }

    /// <summary>
    /// Turns the Explorer menu on or off: the sparse package first, then the shell verbs.
    /// </summary>
    async Task<string?> ApplyExplorerMenuAsync(bool wanted)
    {
        string? failure = null;
        var byPackage = false;
        if (wanted)
        {
            if (SparseMenu.NeedsRegistering) failure = await SparseMenu.RegisterAsync();
            // Read back after RegisterAsync, because registering can fail and leave the shell
            // verbs to stand alone.
            byPackage = SparseMenu.Registered;
        }
        else
        {
            failure = await SparseMenu.UnregisterAsync();
        }

        // ShellMenu runs even when the package step failed, so the menu still comes up through the
        // shell verbs; the package failure takes priority in what is returned.
        var shell = ShellMenu.Set(wanted, byPackage);
        return failure ?? shell;
    }

    async Task CatchUpExplorerMenuAsync()
    {
        var intended = _explorerOn;
        // Registered package plus installed verbs means both entries are live at once, which this
        // pass tidies by rerunning the apply step with the package in place.
        var withPackage = SparseMenu.Registered && ShellMenu.Installed;
        App.Note($"Explorer menu: on={intended} package={SparseMenu.Registered} "
            + $"verbs={ShellMenu.Installed} needs={SparseMenu.NeedsRegistering} "
            + $"duplicate={withPackage}");
        if (!intended) return;
        // Nothing to do when the package needs no registering and no duplicate exists.
        if (!SparseMenu.NeedsRegistering && !withPackage) return;

        var result = await ApplyExplorerMenuAsync(true);
        App.Note($"Explorer menu settled: package={SparseMenu.Registered} "
            + $"verbs={ShellMenu.Installed}"
            + (result is { Length: > 0 } ? $"  ({result})" : string.Empty));
        if (result is { Length: > 0 })
            Say(Str.Get("Shell.OnMoreOptions", result));
    }

    async Task ToggleExplorerMenuAsync(bool wanted)
    {
        _explorerOn = wanted;
        Settings.ExplorerMenu = wanted;

        var failure = await ApplyExplorerMenuAsync(wanted);

        if (failure is { Length: > 0 })
        {
            Say(wanted ? Str.Get("Shell.OnMoreOptionsShort", failure)
                       : Str.Get("Shell.RemoveFailed", failure));
            return;
        }

        // Without a registered package the menu only appears under the older extended menu, hence
        // a different message.
        var promoted = wanted && SparseMenu.Registered;
        Say(wanted
            ? Str.Get(promoted ? "Shell.On" : "Shell.OnWin11")
            : Str.Get("Shell.Off"));
    }

    void SetTheme(string wanted)
    {
        Settings.Theme = wanted;
        ApplyTheme(wanted);
    }

    void ApplyTheme(string theme)
    {
        Root.RequestedTheme = theme switch
        {
            "light" => ElementTheme.Light,
            "dark"  => ElementTheme.Dark,
            _       => ElementTheme.Default,
        };
        // ActualTheme is read after RequestedTheme is set, so "system" resolves to the real light
        // or dark here.
        Palette.Follow(Root.ActualTheme);
        try
        {
            var invert = Root.ActualTheme == ElementTheme.Dark;
            AppWindow.TitleBar.ButtonForegroundColor = invert ? Colors.White : Colors.Black;
            AppWindow.TitleBar.ButtonHoverForegroundColor = invert ? Colors.White : Colors.Black;
        }
        catch (Exception) { /* best effort */ }
    }

    static void Collect(IEnumerable<FolderNode> rows, int depth, bool deep, List<(int, FolderNode)> into)
    {
        foreach (var node in rows)
        {
            into.Add((depth, node));
            if (deep && node.IsExpanded) Collect(node.Children, depth + 1, deep, into);
        }
    }

    static string Csv(string value)
        => !value.Contains(',') && !value.Contains('"')
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";

    void OnRefreshRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        e.Handled = true;
        OnRefreshClicked(sender, e);
    }

    void OnRowRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        _rightTapped = (sender as FrameworkElement)?.DataContext as FolderNode;
        if (_rightTapped is null) return;

        // Right-click makes that row the subject — same rule as Explorer: outside the
        // selection it becomes the whole selection, inside it the selection stands.
        if (!_rightTapped.IsSelected) Pick(_rightTapped, control: false, shift: false);

        // Row and tree both get the same right-tap; the flag lets the tree handler tell a row hit
        // from a blank-space hit, and it is reset there so the next click starts clean.
        _onARow = true;   // see OnTreeRightTapped — the flag, not this event, decides
    }

    void OnTreeRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Clearing the subject here keeps menu actions from landing on a row tapped earlier.
        if (!_onARow) _rightTapped = null;   // right-click over blank space
        _onARow = false;
    }

    void OnRowMenuOpened(object sender, object e)
    {
        // The context menu is a popup window and keeps whatever cursor was last set, so
        // point it somewhere sensible the moment it opens.
        SetCursor(LoadCursor(nint.Zero, IdcArrow));

        // Nothing that goes to disk may start under a running batch.
        var firstWork = !_working && _rightTapped is { IsBusy: false };

        BusyItem.Visibility = _working ? Visibility.Visible : Visibility.Collapsed;
        BusySeparator.Visibility = BusyItem.Visibility;
        if (_working) BusyItem.Text = Str.Get("Menu.Busy", _workLeaf);

        StageItem.IsEnabled = firstWork;
        RecycleItem.IsEnabled = firstWork;
        DeleteItem.IsEnabled = firstWork;
        EmptyItem.IsEnabled = firstWork;
        // Empty folder writes, so only where it can go: a folder that resolved and opened
        EmptyItem.Visibility = _rightTapped is { IsDirectory: true, IsGroup: false, IsPlaceholder: false, NodeId: >= 0 }
            ? Visibility.Visible : Visibility.Collapsed;
        // Measure on disk reads, so only where it can resolve and answer
        MeasureItem.Visibility = _rightTapped is { IsDirectory: true, IsGroup: false, NodeId: >= 0 }
            ? Visibility.Visible : Visibility.Collapsed;
        // Only where the subject actually came from a Steam manifest
        SteamItem.Visibility = _rightTapped is { SteamAppId: > 0 }
            ? Visibility.Visible : Visibility.Collapsed;
    }

    async void OnRecycleClicked(object sender, RoutedEventArgs e)
        => await DeleteFromMenuAsync(permanent: false);

    async void OnDeletePermanentlyClicked(object sender, RoutedEventArgs e)
        => await DeleteFromMenuAsync(permanent: true);

    // One item, or the whole selection when the clicked row is part of it — the menu is
    // the slow way to act on a multi-selection, so it must be able to.
    async Task DeleteFromMenuAsync(bool permanent)
    {
        // A right-clicked row outside the selection was already made the whole selection, so Count
        // > 1 only holds when the row sits inside a multi-selection.
        if (_rightTapped is { IsSelected: true } && _selected.Count > 1)
            await DeleteManyAsync(permanent);
        else
            await DeleteAsync(_rightTapped, permanent);
    }

    async void OnEmptyFolderClicked(object sender, RoutedEventArgs e)
        => await EmptyAsync(_rightTapped);

    void OnStopBatchClicked(object sender, RoutedEventArgs e)
    {
        _stopAsked = true;
        WorkStop.IsEnabled = false;
        // Only a request: the batch reads the flag between items, and the button stays off so it
        // is not asked twice.
        WorkText.Text += "  ·  " + Str.Get("Del.Batch.Stopping");
    }

    void ShowWork(bool permanent, int total, int done, long freed)
    {
        WorkText.Text = Str.Get(permanent ? "Del.Batch.Delete" : "Del.Batch.Bin", total)
            + "  ·  " + Str.Get("Del.Batch.Progress", done, total, Format.Bytes(freed));
        // Zero total gives zero, not a division by zero.
        WorkProgress.Value = total > 0 ? (double)done / total : 0;
        WorkStop.IsEnabled = !_stopAsked;
        SelectionBar.Visibility = Visibility.Collapsed;
        WorkBar.Visibility = Visibility.Visible;
    }

    void HideWork() => WorkBar.Visibility = Visibility.Collapsed;

    // --- selection: Ctrl toggles, Shift spans, plain click is one ---

    void OnRowPressed(object sender, PointerRoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not FolderNode row) return;

        // A right-click selects but does not go on to toggle or span
        var pointer = e.GetCurrentPoint(null);
        // Selection for right-clicks is done in OnRowRightTapped, which keeps an existing
        // selection intact.
        if (pointer.Properties.IsRightButtonPressed) return;

        var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(CoreVirtualKeyStates.Down);
        var shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
            .HasFlag(CoreVirtualKeyStates.Down);

        Pick(row, ctrl, shift);
    }

    void Pick(FolderNode row, bool control = false, bool shift = false)
    {
        // Rows that can't be taken only move the map.
        if (!row.Selectable)
        {
            FocusMap(row);
            return;
        }

        // Shift with no anchor yet falls through to the Ctrl or plain-click path.
        if (shift && _anchor is not null)
        {
            SelectRange(_anchor, row);
        }
        else if (control)
        {
            if (row.IsSelected) { row.IsSelected = false; _selected.Remove(row); }
            else { row.IsSelected = true; _selected.Add(row); }
            _anchor = row;
        }
        else
        {
            foreach (var r in _selected) r.IsSelected = false;
            _selected.Clear();
            row.IsSelected = true;
            _selected.Add(row);
            _anchor = row;
        }

        ShowSelection();
        FocusMap(row);   // the map follows whichever row the eye is being kept on
    }

    /// <summary>Selects every selectable row between two, counting across expanded folders.</summary>
    void SelectRange(FolderNode from, FolderNode to)
    {
        var all = Flatten().ToList();
        var a = all.IndexOf(from);
        var b = all.IndexOf(to);
        // An end that is not visible, such as one inside a collapsed folder, turns the range into
        // a plain pick of the target.
        if (a < 0 || b < 0) { Pick(to, false, false); return; }

        // The anchor is left unchanged, so further Shift-clicks span from the same row.
        if (a > b) (a, b) = (b, a);
        foreach (var r in _selected) r.IsSelected = false;
        _selected.Clear();

        for (var i = a; i <= b; i++)
        {
            // Unselectable rows in the span are skipped but do not break it.
            if (!all[i].Selectable) continue;
            all[i].IsSelected = true;
            _selected.Add(all[i]);
        }
    }

    /// <summary>Every visible row, in order, including ones inside expanded folders.</summary>
    IEnumerable<FolderNode> Flatten()
    {
        // Rows come from the bound list when one is shown, such as search results, and otherwise
        // from the drive roots.
        IEnumerable<FolderNode> tree = Tree.ItemsSource as IEnumerable<FolderNode> ?? _roots;
        foreach (var row in tree)
        {
            yield return row;
            if (row.IsExpanded)
                foreach (var child in Descend(row)) yield return child;
        }
    }

    static IEnumerable<FolderNode> Descend(FolderNode row)
    {
        foreach (var child in row.Children)
        {
            yield return child;
            if (child.IsExpanded)
                foreach (var grandchild in Descend(child)) yield return grandchild;
        }
    }

    /// <summary>
    /// The selection with anything shown inside another selected row left out — which is
    /// how the tool sees it: a folder already carries the total of everything under it, so
    /// its children are in the first number. Never mutates what you selected.
    /// </summary>
    List<FolderNode> Outermost()
    {
        // Quadratic in the selection size, since every pair is checked with Contains.
        var list = new List<FolderNode>(_selected.Count);
        foreach (var node in _selected)
        {
            var nested = false;
            foreach (var other in _selected)
                if (!ReferenceEquals(other, node) && other.Contains(node)) { nested = true; break; }
            if (!nested) list.Add(node);
        }
        return list;
    }

    void OnClearSelection(object sender, RoutedEventArgs e) => ClearSelection();

    void ClearSelection()
    {
        foreach (var r in _selected) r.IsSelected = false;
        _selected.Clear();
        _anchor = null;
        ShowSelection();
    }

    void ShowSelection()
    {
        var inner = Outermost();
        // Outermost is computed up front but is only used past this check; the bar stays hidden
        // under a running batch, as ShowWork hides it.
        if (_selected.Count < 2 || WorkBar.Visibility == Visibility.Visible)
        {
            SelectionBar.Visibility = Visibility.Collapsed;
            return;
        }

        long bytes = inner.Sum(r => r.Measured);
        // Files are counted one per file row and by the folder's own count for a folder, over the
        // outermost rows only so nothing is counted twice.
        int files = inner.Sum(r => r.IsDirectory ? r.Files : 1);

        var shadowed = _selected.Count > inner.Count
            ? $"  ·  {_selected.Count - inner.Count:N0} inside another"
            : string.Empty;
        SelectionText.Text = $"{_selected.Count:N0} selected  ·  {Format.Bytes(bytes)}  ·  {files:N0} files{shadowed}";
        SelectionBar.Visibility = Visibility.Visible;
    }

    async void OnRecycleSelected(object sender, RoutedEventArgs e)
        => await DeleteManyAsync(permanent: false);

    async void OnDeleteSelectedPermanently(object sender, RoutedEventArgs e)
        => await DeleteManyAsync(permanent: true);

    /// <summary>
    /// A directory opens as itself; a file is revealed in its folder with the entry selected.
    /// </summary>
    async void OnShowInExplorerClicked(object sender, RoutedEventArgs e)
    {
        if (_rightTapped is null || _client is null || _rightTapped.IsGroup) return;
        var node = _rightTapped;

        try
        {
            // The subject is kept before the await, so another right-click in between leaves the
            // row used for IsDirectory as it was.
            var path = await _client.GetPathAsync(node.Drive, node.NodeId);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = node.IsDirectory ? $"\"{path}\"" : $"/select,\"{path}\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex) { App.Note("Show in Explorer failed: " + ex.Message); }
    }
}
