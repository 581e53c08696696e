using System.Diagnostics;
using System.IO;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.Resources;
using Windows.Storage;
using Windows.Storage.Pickers;
using Reclaim.Ipc;

namespace Reclaim.App;

/// <summary>
/// The main window: a tree of the folders on a volume, ordered and measured by size.
/// </summary>
public sealed partial class MainWindow : Window
{
    // -- unspecified-drive handling ------------------------------------------------------------

    private void UpdateOutside(StatusResult status)
    {
        // Prefers the service's own count of allocated bytes; when it reports zero, falls back to
        // the drive's total minus free space.
        var volume = status.VolumeAllocated;
        var fromBitmap = volume > 0;
        if (!fromBitmap)
        {
            var chip = _volumes.FirstOrDefault(v => v.Drive == _drive);
            if (chip != null)
            {
                volume = chip.TotalBytes - chip.FreeBytes;
            }
        }

        // The unindexed space is the volume's allocation minus what the tree has attributed, and
        // is zero unless both are positive. Example: a 500 GB volume with 480 GB in the tree
        // leaves 20 GB outside.
        var outside = status.TreeAllocated > 0 && volume > 0 ? volume - status.TreeAllocated : 0L;
        // Gaps at or below the larger of 64 MiB and 1% of the volume are treated as noise.
        // Example: on a 500 GB volume the floor is 5 GB, so a 3 GB gap shows no row.
        var floor = Math.Max(64L * 1024 * 1024, volume / 100);
        if (outside <= floor)
        {
            outside = 0;
        }

        // The row is placed again when either the size or its source changes, because the source
        // picks a different tooltip text.
        var changed = outside != _outsideBytes || fromBitmap != _outsideFromBitmap;
        _outsideBytes = outside;
        _outsideFromBitmap = fromBitmap;
        if (changed)
        {
            PlaceOutside();
        }
    }

    /// <summary>Shows, refreshes, or removes the synthetic row according to current state.</summary>
    private void PlaceOutside(bool redraw = true)
    {
        // The synthetic row only exists on the whole-volume view. Scoping to one folder, or having
        // nothing outside, removes it.
        if (_outsideBytes <= 0 || _scopeNode >= 0)
        {
            // Remove returns false if the row was already gone, and the map is then not redrawn.
            if (_outsideRow != null && _roots.Remove(_outsideRow) && redraw)
            {
                ShowMap();
            }
            _outsideRow = null;
            return;
        }

        // Share is taken over the INDEXED portion — the unindexed row must not dilute or
        // inflate the proportions of the real ones.
        long indexed = 0;
        foreach (var root in _roots)
        {
            if (!ReferenceEquals(root, _outsideRow))
            {
                indexed += root.Measured;
            }
        }
        // Without any indexed rows there is nothing to measure a share against, so the row is
        // neither created nor updated.
        if (indexed <= 0)
        {
            return;
        }

        var tooltip = Str.Get(_outsideFromBitmap ? "Meta.OutsideTip" : "Meta.OutsideTipExplorer",
            Format.Bytes(_outsideBytes), Format.Bytes(indexed), Format.Bytes(indexed + _outsideBytes));

        // An existing row is updated in place, which keeps its position and its selection.
        if (_outsideRow != null && _roots.Contains(_outsideRow))
        {
            _outsideRow.Restate(indexed, _outsideBytes);
            _outsideRow.Tip = tooltip;
            if (redraw)
            {
                ShowMap();
            }
            return;
        }

        // Drops any stated row that is still showing.
        for (var i = _roots.Count - 1; i >= 0; i--)
        {
            // Any other stated row is cleared first, so at most one synthetic row is ever in the
            // roots.
            if (_roots[i].IsStated)
            {
                _roots.RemoveAt(i);
            }
        }

        _outsideRow = FolderNode.Stated(_drive, Str.Get("Meta.Outside"), indexed, _outsideBytes, tooltip);

        // Keeps its place when sorted by share; otherwise goes last.
        switch (_sort)
        {
            case SortBy.Allocated:
            case SortBy.Logical:
                // The list is copied before the search because the roots collection has no
                // FindIndex of its own.
                var at = _roots.ToList().FindIndex(r => r.EffectiveShare < _outsideRow.EffectiveShare);
                if (at < 0)
                {
                    _roots.Add(_outsideRow);
                }
                else
                {
                    _roots.Insert(at, _outsideRow);
                }
                break;
            default:
                _roots.Add(_outsideRow);
                break;
        }

        // Sibling links are rebuilt after the insertion, because the neighbours of the new row
        // have changed.
        FolderNode.LinkSiblings(_roots);
        if (redraw)
        {
            ShowMap();
        }
    }

    /// <summary>
    /// Inserts a group row ahead of the first row with a smaller share, or appends it when the
    /// current sort does not order by share.
    /// </summary>
    private void Place(List<FolderNode> rows, FolderNode group)
    {
        // This applies the same placement rule as the synthetic row. Under the size sorts the group
        // goes ahead of the first row with a smaller share. Under every other sort it is appended.
        switch (_sort)
        {
            case SortBy.Allocated:
            case SortBy.Logical:
                var at = rows.FindIndex(r => r.EffectiveShare < group.EffectiveShare);
                if (at < 0)
                {
                    rows.Add(group);
                }
                else
                {
                    rows.Insert(at, group);
                }
                break;
            default:
                rows.Add(group);
                break;
        }
    }

    /// <summary>
    /// Brings the root list into the desired order in place, logs what moved, and redraws.
    /// </summary>
    private void Reorder(IReadOnlyList<FolderNode> desired)
    {
        // Settle edits the live collection instead of replacing it, so rows the tree already shows
        // keep their containers.
        var (keptAt, insertions, removals) = Settle(_roots, desired);
        if (keptAt + insertions + removals > 0)
        {
            App.Note($"Root rows reordered: {keptAt} in, {insertions} moved, {removals} out "
                + $"of {desired.Count}");
        }
        // The map is redrawn before the sibling links are rebuilt. That order is kept as it
        // stands.
        ShowMap();
        FolderNode.LinkSiblings(_roots);
    }

    private async void OnExpanding(TreeView sender, TreeViewExpandingEventArgs args)
    {
        if (args.Item is not FolderNode row)
        {
            return;
        }

        // The handler is async void, so FillAsync catches service errors itself. An exception of
        // any other type would escape to the dispatcher.
        await FillAsync(row);
    }

    private async Task FillAsync(FolderNode node)
    {
        if (_client == null || node.IsGroup || !node.HasUnrealizedChildren)
        {
            return;
        }

        // The flag is cleared before the await, so an expand that arrives while this one is in
        // flight returns early instead of loading twice.
        node.HasUnrealizedChildren = false;
        node.IsLoading = true;
        try
        {
            var timer = Stopwatch.StartNew();
            // Size is listed largest first, and every other sort is ascending. Only the first page
            // is fetched.
            var result = await _client.GetChildrenAsync(node.Drive, node.NodeId, _sort, descending: _sort == SortBy.Size,
                offset: 0, count: PageSize);
            timer.Stop();
            // Logged only while the volume is still being read.
            if (!_indexReady)
            {
                App.Note($"Drill-in while {node.Drive}: is reading — \"{node.Name}\": "
                    + $"{timer.ElapsedMilliseconds} ms, {result.Entries.Count} rows.");
            }

            node.Children.Clear();
            foreach (var entry in result.Entries)
            {
                // Each child is given the parent's measured size, which serves as the base for its
                // share bar.
                node.Children.Add(new FolderNode(node.Drive, entry.NodeId, entry.Name, entry, node.Measured));
            }

            // The rows beyond the first page are represented by one placeholder that carries their
            // count. Example: 1,250 total with a page of 500 reads "… and 750 more".
            if (result.Total > result.Entries.Count)
            {
                node.Children.Add(new FolderNode(node.Drive, node.NodeId,
                    $"… and {result.Total - result.Entries.Count:N0} more", default, 0)
                {
                    IsPlaceholder = true,
                });
            }

            FolderNode.LinkSiblings(node.Children);
            foreach (var child in node.Children)
            {
                // Parent links are set after the children are complete; NavigateOut follows them.
                child.Parent = node;
            }
        }
        catch (ServiceException ex)
        {
            node.Children.Clear();
            // The children are already cleared, so the collapsed row shows no stale entries.
            if (ex.Code == ErrorCode.NoVolume)
            {
                // The volume has no snapshot yet: collapse the row and say why.
                node.IsExpanded = false;
                Say(ex.Message);
                return;
            }

            // The error is shown in place, so a listing that could not be read does not look empty.
            node.Children.Add(new FolderNode(node.Drive, node.NodeId,
                Str.Get("Listing.CouldNotBeRead") + " — " + ex.Message, default, 0)
            { IsPlaceholder = true });
            Say(ex.Message);
        }
        finally
        {
            node.IsLoading = false;
        }
    }

    /// <summary>
    /// Finds the path's directory (or the file's parent, if a file was passed) on the current
    /// volume and scopes the map to it.
    /// </summary>
    private async Task RevealAsync(string path)
    {
        if (_client == null || _drive == 0)
        {
            return;
        }

        ResolvedNode found;
        try
        {
            found = await _client.ResolveAsync(_drive, path);
            // A negative node id means the path was not found. A file is replaced by its parent
            // folder, unless that parent is a bare drive root of three characters or fewer, such
            // as "C:\".
            if (found.NodeId >= 0 && !found.IsDirectory)
            {
                var parent = Path.GetDirectoryName(path);
                if (parent != null && parent.Length > 3)
                {
                    var folder = await _client.ResolveAsync(_drive, parent);
                    if (folder.NodeId >= 0)
                    {
                        found = folder;
                        path = parent;
                    }
                }
            }
        }
        catch (ServiceException ex) when (ex.Code == ErrorCode.NoVolume)
        {
            // Remember the request and make it once the volume has been read.
            _revealWhenRead = (_drive, path);
            Explain(ex.Message);
            return;
        }
        catch (ServiceException ex)
        {
            Explain(path + "\n\n" + ex.Message);
            return;
        }
        catch (Exception ex)
        {
            // Any other failure is shown the same way, and the scope stays as it is.
            Explain(path + "\n\n" + ex.Message);
            return;
        }

        if (found.NodeId < 0)
        {
            Explain(Str.Get("Reveal.NotHere", path, _drive));
            return;
        }

        // The service's own spelling of the path is preferred, with the requested path used when
        // it returns none.
        await ScopeToAsync(found.NodeId, found.Path.Length > 0 ? found.Path : path);
    }

    /// <summary>
    /// Points the map at one directory of the same snapshot; -1 shows the whole volume.
    /// </summary>
    private async Task ScopeToAsync(int node, string path)
    {
        // Clearing the listing, the roots and the preview state forces ShowRootAsync to rebuild
        // everything for the new scope.
        _listing = string.Empty;
        _scopeNode = node;
        _scopePath = path;
        _mapNode = null;
        _roots.Clear();
        _previewRows.Clear();
        _previewMetafiles = null;
        PathText.Text = path;
        ShowScope();
        await ShowRootAsync();
        Say("Showing " + path);
    }

    private async void OnWholeVolumeClicked(object sender, RoutedEventArgs e)
    {
        if (_client == null || _drive == 0)
        {
            return;
        }

        await ScopeToAsync(-1, $"{_drive}:\\");
    }

    private async void OnUpClicked(object sender, RoutedEventArgs e)
    {
        if (_client == null || _scopeNode < 0)
        {
            return;
        }

        // The parent path is derived from the scoped directory's own path.
        var parent = Path.GetDirectoryName(_scopePath);
        // Going up from a folder directly under the drive root, such as "C:\Users", returns to the
        // whole volume.
        if (parent == null || parent.Length <= 3)
        {
            await ScopeToAsync(-1, $"{_drive}:\\");
            return;
        }

        try
        {
            var found = await _client.ResolveAsync(_drive, parent);
            if (found.NodeId < 0)
            {
                await ScopeToAsync(-1, $"{_drive}:\\");
                return;
            }
            await ScopeToAsync(found.NodeId, parent);
        }
        catch (Exception)
        {
            // Any failure to resolve the parent falls back to the whole-volume view instead of
            // leaving the scope unchanged.
            await ScopeToAsync(-1, $"{_drive}:\\");
        }
    }

    private void ShowScope()
    {
        ScopePanel.Visibility = _scopeNode < 0 ? Visibility.Collapsed : Visibility.Visible;
        WholeVolumeButton.Content = Str.Get("Scope.AllOfVolume", _drive);
    }

    /// <summary>Every "\"-aligned prefix of <paramref name="path"/>, root first, path last.</summary>
    private static IEnumerable<string> Ancestors(string path)
    {
        string full;
        try
        {
            // The trailing backslash is trimmed so that "C:\a\" and "C:\a" give the same prefixes.
            full = Path.GetFullPath(path).TrimEnd('\\');
        }
        catch (Exception)
        {
            yield break;
        }

        var root = Path.GetPathRoot(full);
        // A bare root has no prefixes below it, so nothing is yielded.
        if (root == null || full.Length <= root.Length)
        {
            yield break;
        }

        // The loop runs up to the full length inclusive, so the path itself is yielded last.
        // Example: "C:\a\b" gives "C:\a" and then "C:\a\b".
        for (var i = root.Length; i <= full.Length; i++)
        {
            if (i == full.Length || full[i] == '\\')
            {
                yield return full.Substring(0, i);
            }
        }
    }

    /// <summary>
    /// Passes each anomaly the service reported on to telemetry, together with the current
    /// volume's file system and sizes.
    /// </summary>
    private void ForwardAnomalies(StatusResult status)
    {
        if (status.Anomalies.Count == 0)
        {
            return;
        }

        VolumeChip? chip = null;
        foreach (var volume in _volumes)
        {
            if (volume.Drive == _drive)
            {
                chip = volume;
                break;
            }
        }

        var filesystem = chip?.Filesystem;
        var total = chip?.TotalBytes ?? 0L;
        var free = chip?.FreeBytes ?? 0L;
        foreach (var anomaly in status.Anomalies)
        {
            // Each report is started without awaiting it, so telemetry never holds up the status
            // refresh.
            Telemetry.ReportAnomalyAsync(anomaly.Code, anomaly.Detail, filesystem, total, free,
                status.Files, status.Directories);
        }
    }

    private async Task RefreshStatusAsync()
    {
        // No client: reconnect instead of polling.
        if (_client == null)
        {
            await ReconnectAsync();
            return;
        }

        if (_drive == 0)
        {
            return;
        }

        // One status request at a time.
        if (_statusBusy)
        {
            return;
        }

        _statusBusy = true;
        try
        {
            var status = await _client.GetStatusAsync(_drive);
            ForwardAnomalies(status);
            _indexReady = status.State is IndexState.Loaded or IndexState.Live;
            var wasReading = _volumeState == IndexState.Reading;
            _volumeState = status.State;
            _readProgress = status.Progress;
            _readDone = status.RecordsDone;
            _readTotal = status.RecordsTotal;
            // The rails are repainted only when the state enters or leaves Reading, not on every
            // poll.
            if (wasReading != (status.State == IndexState.Reading))
            {
                PaintRails();
            }

            // --- reading state: the tree fills in underneath while it is under way --------
            if (status.State == IndexState.Reading)
            {
                Progress.Visibility = Visibility.Visible;
                var unattributed = status.PartialUnattributed > 0
                    ? Format.Bytes(status.PartialUnattributed) + " not yet placed" : string.Empty;

                // A zero or negative total means the record count is not known yet, so the
                // progress bar is shown as indeterminate.
                if (status.RecordsTotal <= 0)
                {
                    Progress.IsIndeterminate = true;
                    Status($"Reading {_drive}:", "RcReclaim",
                        $"{status.RecordsDone:N0} so far", string.Empty, unattributed);
                }
                else
                {
                    Progress.IsIndeterminate = false;
                    // Progress arrives as a fraction from 0 to 1, and the bar expects 0 to 100.
                    Progress.Value = status.Progress * 100.0;
                    Status($"Reading {_drive}:", "RcReclaim",
                        $"{status.Progress * 100.0:F0}%  ·  {status.RecordsDone:N0} of {status.RecordsTotal:N0} reads",
                        string.Empty, unattributed);
                }

                if (status.HasPartialListing)
                {
                    await ShowPreviewAsync(status);
                }
                // While the volume is being read, the rest of the status handling waits for the
                // real map.
                return;
            }

            // --- not reading: the real map --------------------------------------------------
            _previewRows.Clear();
            _previewMetafiles = null;

            // During the settle window after live changes, each poll refreshes the visible rows.
            if (DateTime.UtcNow < _settleUntil)
            {
                await RefreshVisibleAsync();
            }

            if (status.State == IndexState.Live)
            {
                // A value of -1 means no baseline has been taken yet, so the first poll records
                // the count without opening a window.
                if (_lastChangesApplied < 0)
                {
                    _lastChangesApplied = status.ChangesApplied;   // baseline on the first read
                }
                else if (status.ChangesApplied != _lastChangesApplied)
                {
                    _lastChangesApplied = status.ChangesApplied;
                    // New changes open a two-second settle window.
                    if (DateTime.UtcNow >= _settleUntil)
                    {
                        _settleUntil = DateTime.UtcNow.AddSeconds(2);
                    }
                }
            }

            // The progress bar is still visible only on the first poll after reading ends. This is
            // the single point where the final rows, the volume states and any pending reveal are
            // loaded.
            if (Progress.Visibility == Visibility.Visible)
            {
                Progress.Visibility = Visibility.Collapsed;
                await ShowRootAsync();         // settle the rows onto the final values
                await LoadVolumeStatesAsync();
                if (_revealWhenRead is { } pending && pending.Drive == _drive)
                {
                    _revealWhenRead = null;
                    await RevealAsync(pending.Path);
                }
            }

            // An unset time has Year 1, and in that case a dash is shown instead of an age.
            var age = status.LastSyncUtc.Year > 1
                ? Str.Get("Status.Age", (DateTime.UtcNow - status.LastSyncUtc).TotalSeconds)
                : "—";

            if (status.State == IndexState.Unloaded)
            {
                Status(Str.Get("Status.NotLoaded"), "RcInk3",
                    Str.Get("Status.Released.Counts"), Str.Get("Status.Released.Sync"), string.Empty,
                    Str.Get("Status.Hint.NotLoaded"), Str.Get("Status.Hint.Counts.NotLoaded"));
                OfferJournal(snapshot: false);
                return;
            }

            var live = status.State == IndexState.Live;
            OfferJournal(snapshot: !live && !WalkedAsUser);
            // Space the tree counts beyond what the volume uses is reported as shared.
            var sharedNote = string.Empty;
            var sharedTip = string.Empty;
            if (status.TreeAllocated > 0)
            {
                var chip = _volumes.FirstOrDefault(v => v.Drive == _drive);
                if (chip != null)
                {
                    var volume = status.VolumeAllocated > 0
                        ? status.VolumeAllocated
                        : chip.TotalBytes - chip.FreeBytes;
                    // This is the mirror of UpdateOutside: space the tree counts beyond what the
                    // volume uses. It has the same noise floor of the larger of 64 MiB and 1%.
                    var shared = status.TreeAllocated - volume;
                    if (volume > 0 && shared > Math.Max(64L * 1024 * 1024, volume / 100))
                    {
                        sharedNote = Str.Get("Status.Shared", Format.Bytes(shared));
                        sharedTip = Str.Get("Status.Hint.Shared", Format.Bytes(status.TreeAllocated),
                            Format.Bytes(volume), Format.Bytes(shared));
                    }
                }
            }

            UpdateOutside(status);

            Status(
                Str.Get(live ? "Status.Live" : _onShare ? "Status.SnapshotShare"
                    : _userMode ? "Status.SnapshotUser" : "Status.Snapshot"),
                live ? "RcGood" : "RcInk3",
                Str.Get("Status.Counts", status.CurrentFiles, status.CurrentDirectories),
                live ? Str.Get("Status.Synced", age, status.ChangesApplied)
                     : Str.Get("Status.Records", status.RecordsInUse),
                sharedNote,
                Str.Get(live ? "Status.Hint.Live"
                    : _onShare ? "Status.Hint.Share"
                    : _userMode ? "Status.Hint.UserMode" : "Status.Hint.Snapshot"),
                Str.Get(live ? "Status.Hint.Counts.Live" : "Status.Hint.Counts.Snapshot"),
                Str.Get(live ? "Status.Hint.Sync.Live" : "Status.Hint.Sync.Snapshot"),
                sharedTip);
        }
        catch (ServiceException)
        {
        }
        catch (Exception ex)
        {
            DropConnection();
            App.Warn("Service connection dropped", ex);
            Say("Lost the connection to the service. Reconnecting…");
        }
        finally
        {
            _statusBusy = false;
        }
    }

    // -- service connection -----------------------------------------------------------------

    private void DropConnection()
    {
        // Only the client in use is disposed, and the other client is kept.
        if (_onShare)
        {
            _shareClient?.Dispose();
            _shareClient = null;
        }
        else
        {
            _mainClient?.Dispose();
            _mainClient = null;
        }
        _client = null;
    }

    /// <summary>
    /// Connects to the service if there is no connection yet, reloads the volumes and reopens
    /// the volume that was showing. Only one reconnect runs at a time; a failure is reported
    /// through <c>OnServiceUnreachableAsync</c>.
    /// </summary>
    private async Task ReconnectAsync()
    {
        if (_reconnecting)
        {
            return;
        }

        _reconnecting = true;
        try
        {
            // An existing main client is reused. A new one is connected with a timeout of 1500.
            _mainClient ??= await ServiceClient.ConnectAsync(1500, default, _userMode);
            _client = _mainClient;
            _onShare = false;

            var was = _drive;
            // The drive is reset to zero so that the reopen below runs in full.
            _drive = '\0';
            await LoadVolumeStatesAsync();
            if (was != '\0')
            {
                await OpenVolumeAsync(was);
            }
            _serviceChecked = false;
            App.Note("Reconnected to the service.");
            Say("Reconnected.");
        }
        catch (Exception ex)
        {
            // Drop the half-open client before reporting.
            _mainClient?.Dispose();
            _mainClient = null;
            _client = null;
            await OnServiceUnreachableAsync(ex);
        }
        finally
        {
            _reconnecting = false;
        }
    }

    /// <summary>Fetches every volume with its index state and restates the chips.</summary>
    private async Task LoadVolumeStatesAsync()
    {
        if (_client == null)
        {
            return;
        }

        var volumes = await ListAllVolumesAsync();
        _volumes.Clear();
        foreach (var volume in volumes)
        {
            var chip = ChipFor(volume);
            _volumes.Add(chip);
            if (chip.IsCurrent)
            {
                DressPill(chip);
            }
        }

        // DressDisksAsync is not awaited.
        DressDisksAsync();
    }

    /// <summary>Restates the current-volume pill from a chip.</summary>
    private void DressPill(VolumeChip chip)
    {
        PillDrive.Text = $"{chip.Drive}:";
        PillCapacity.Text = chip.CapacityText;
        // The fill width is the used share of a 52-unit track, clamped to that track. Example: 75%
        // used gives a width of 39.
        PillFill.Width = Math.Clamp(chip.UsedPercent / 100.0 * 52.0, 0, 52);
        VolumePill.Visibility = Visibility.Visible;
    }

    private async void OnVolumeClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: char drive })
        {
            return;
        }

        // Clicking the current volume, while it is connected and not being read, resets the view
        // instead of reopening the volume.
        if (drive == _drive && _client != null && _volumeState != IndexState.Reading)
        {
            await BackToRootsAsync();   // the current volume: back to its roots
            return;
        }

        await OpenVolumeAsync(drive);
    }

    private async Task BackToRootsAsync()
    {
        if (_scopeNode >= 0)
        {
            await ScopeToAsync(-1, $"{_drive}:\\");
            return;
        }

        // When nothing is narrowed there is nothing to undo, and the method returns.
        if (!ShowingListing && _listing.Length == 0 && FilterBox.Text.Length == 0)
        {
            return;
        }

        _listing = string.Empty;
        _shownRows = null;
        _searchNote = string.Empty;
        WarnText.Text = string.Empty;
        ClearSelection();

        if (FilterBox.Text.Length > 0)
        {
            FilterBox.Text = string.Empty;   // ApplyFilter() follows via OnFilterChanged
        }
        else
        {
            ApplyFilter();
        }
    }

    private async Task SetMeasureAsync(Measure wanted)
    {
        if (wanted == FolderNode.Measure)
        {
            return;
        }

        FolderNode.Measure = wanted;
        var logical = wanted == Measure.Logical;
        LogicalItem.IsChecked = logical;
        AllocatedItem.IsChecked = !logical;
        SizeHead.Text = logical ? "SIZE" : "ALLOCATED";

        _previewRows.Clear();
        _previewMetafiles = null;
        if (_client != null && _drive != 0)
        {
            await ShowRootAsync();
        }
    }

    // -- column layout ---------------------------------------------------------------------

    /// <summary>Records the width of a row's name cell, on the row and on the shared layout.</summary>
    private void OnNameCellSized(object sender, SizeChangedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: FolderNode row })
        {
            row.NameCellWidth = e.NewSize.Width;
        }
        // The shared width takes the last row that was sized, whichever row that is.
        ColumnLayout.Current.CurrentNameWidth = e.NewSize.Width;
    }

    /// <summary>Refreshes the share bar of every row and of its loaded children.</summary>
    private static void RefreshBars(IEnumerable<FolderNode> rows)
    {
        foreach (var row in rows)
        {
            row.RefreshBar();
            RefreshBars(row.Children);   // loaded children only
        }
    }

    // -- the three-column header -----------------------------------------------

    private void OnTreeSized(object sender, SizeChangedEventArgs e)
    {
        // Clips the tree to its pane, leaving out the inset on the left.
        Tree.Clip = new RectangleGeometry
        {
            Rect = new Windows.Foundation.Rect(TreeInset, 0, Math.Max(0, e.NewSize.Width - TreeInset),
                e.NewSize.Height),
        };
        ColumnLayout.Current.PaneWidth = e.NewSize.Width;
    }

    /// <summary>Toggles the row's expansion when its chevron is pressed.</summary>
    private void OnChevronPressed(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: FolderNode row })
        {
            return;
        }
        // Marking the event handled stops the press from also reaching the row underneath it.
        row.IsExpanded = !row.IsExpanded;
        e.Handled = true;
    }

    /// <summary>Double-click on a folder or group row expands or collapses it.</summary>
    private void OnRowDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: FolderNode row })
        {
            return;
        }
        if (!row.IsDirectory && !row.IsGroup)
        {
            return;
        }
        row.IsExpanded = !row.IsExpanded;
        e.Handled = true;
    }

    /// <summary>
    /// Window-wide keys: Ctrl+K focuses the filter, Ctrl+0 resets the columns, Escape steps
    /// back, and the arrow keys move through the tree.
    /// </summary>
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        if (ctrl && e.Key == Windows.System.VirtualKey.K)
        {
            FilterBox.Focus(FocusState.Programmatic);
            FilterBox.SelectAll();
            e.Handled = true;
        }
        // This check is not an else of the Ctrl+K branch, so both shortcuts are tested on every
        // key press.
        if (ctrl && e.Key is Windows.System.VirtualKey.Number0 or Windows.System.VirtualKey.NumberPad0)
        {
            // Restores every column width to its default.
            ColumnLayout.Current.Reset();
            e.Handled = true;
            return;
        }

        // Escape undoes one layer per press, in this order: the filter, then the listing, then the
        // scope.
        if (e.Key == Windows.System.VirtualKey.Escape && FilterBox.Text.Length > 0)
        {
            FilterBox.Text = string.Empty;
            Tree.Focus(FocusState.Programmatic);
            e.Handled = true;
            return;
        }
        if (e.Key == Windows.System.VirtualKey.Escape && (_listing.Length > 0 || ShowingListing))
        {
            _ = BackToRootsAsync();
            e.Handled = true;
            return;
        }

        if (e.Key == Windows.System.VirtualKey.Escape && _scopeNode >= 0)
        {
            _ = ScopeToAsync(-1, $"{_drive}:\\");
            e.Handled = true;
            return;
        }

        // A focused text box keeps the arrow keys.
        var root = Root.XamlRoot;
        if (root != null && FocusManager.GetFocusedElement(root) is TextBox)
        {
            return;
        }

        switch (e.Key)
        {
            case Windows.System.VirtualKey.Right:
                NavigateInto();
                e.Handled = true;
                break;
            case Windows.System.VirtualKey.Left:
                NavigateOut();
                e.Handled = true;
                break;
            case Windows.System.VirtualKey.Down:
                NavigateVertical(1);
                e.Handled = true;
                break;
            case Windows.System.VirtualKey.Up:
                NavigateVertical(-1);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Mouse back and forward buttons: X1 goes out of the current folder, X2 goes into it.
    /// </summary>
    private void OnPointerNavigate(object sender, PointerRoutedEventArgs e)
    {
        if (e.Pointer.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Mouse)
        {
            return;
        }

        var props = e.GetCurrentPoint(Root).Properties;
        if (props.IsXButton1Pressed)
        {
            NavigateOut();
            e.Handled = true;
        }
        else if (props.IsXButton2Pressed)
        {
            NavigateInto();
            e.Handled = true;
        }
    }

    private void NavigateInto()
    {
        if (_anchor == null)
        {
            Pick(Flatten().FirstOrDefault(r => r.Selectable));
            return;
        }
        // The first press expands the folder, and the second moves to its first selectable child.
        if (_anchor.CanOpen && !_anchor.IsExpanded)
        {
            _anchor.IsExpanded = true;
            return;
        }

        if (_anchor.IsExpanded)
        {
            var child = _anchor.Children.FirstOrDefault(r => r.Selectable);
            if (child != null)
            {
                MoveCurrent(child);
            }
        }
    }

    private void NavigateOut()
    {
        if (_anchor == null)
        {
            return;
        }
        if (_anchor.IsExpanded)
        {
            _anchor.IsExpanded = false;       // collapse in place first, like Explorer
            return;
        }

        if (_anchor.Parent is { Selectable: true } parent)
        {
            MoveCurrent(parent);
        }
    }

    private void NavigateVertical(int delta)
    {
        var visible = Flatten().Where(r => r.Selectable).ToList();
        if (visible.Count == 0)
        {
            return;
        }

        var at = _anchor == null ? -1 : visible.IndexOf(_anchor);
        // With no current row, Down starts at the top and Up at the bottom. Otherwise the movement
        // stops at either end.
        var next = at < 0 ? (delta > 0 ? 0 : visible.Count - 1) : Math.Clamp(at + delta, 0, visible.Count - 1);
        MoveCurrent(visible[next]);
    }

    private void MoveCurrent(FolderNode row)
    {
        Pick(row);
        try
        {
            if (Tree.ContainerFromItem(row) is FrameworkElement container)
            {
                container.StartBringIntoView();
            }
        }
        catch
        {
            // The container is virtualised away — the highlight still moved, which is enough.
        }
    }

    private void OnFilterChanged(object sender, TextChangedEventArgs e)
    {
        _filter = FilterBox.Text.Trim();
        _listing = string.Empty;              // typing again is a fresh look at the volume
        _searchTimer.Stop();
        ApplyFilter();

        // Filtering the roots only covers levels that have been fetched; a deeper search starts
        // once the text is at least three characters long.
        if (_filter.Length >= 3)
        {
            // The timer was stopped above, so each keystroke restarts the delay before the deeper
            // search.
            _searchTimer.Start();
        }
    }

    private void ApplyFilter()
    {
        // The source is detached first so that the tree rebinds in full when it is assigned again.
        Tree.ItemsSource = null;

        if (_filter.Length == 0)
        {
            Tree.ItemsSource = _roots;
            _searchNote = string.Empty;
            WarnText.Text = string.Empty;
            ShowMap();
            return;
        }

        // Only root rows are matched here, using a case-insensitive comparison.
        var matches = _roots.Where(r => r.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase)).ToList();
        Show(matches);
    }
}
