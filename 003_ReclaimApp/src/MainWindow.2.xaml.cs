/*
 * Sizes and places the main window, connects it to the indexing service over its pipe, and opens
 * one of the volumes that service reports. When the connection is refused, the window asks why and
 * then acts: it waits out a delayed start, starts the service, or launches the same executable as
 * the current user. Several fields are shared: _client is the connection in use, _mainClient the
 * service or its user-mode copy, and _shareClient a user-mode copy used for network drives.
 * Opening a volume clears all per-volume state, then shows either a growing preview or the
 * finished root level. Later refreshes update the rows already shown by node id and reorder them
 * with Settle, so expanded rows keep their state.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Reclaim.Ipc;
using Windows.Graphics;
using Windows.System;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    // ---------------- the window itself ----------------

    // Fit the window to the work area of the screen it opens on, within
    // sensible bounds.
    void SizeToScreen()
    {
        try
        {
            // WorkArea leaves out the taskbar, and a window not on any display is measured against
            // the primary one. For a 1920×1040 work area the size is clamped to 1320×880; for
            // 1280×720 it becomes 1248×688.
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            AppWindow.Resize(new SizeInt32(
                Math.Clamp(area.Width - 32, 900, 1320),
                Math.Clamp(area.Height - 32, 600, 880)));
        }
        catch (Exception ex)
        {
            App.Note("Could not size the window to the screen: " + ex.Message);
            // The fallback size is the same as the upper bounds used above.
            AppWindow.Resize(new SizeInt32(1320, 880));
        }
    }

    // Move the window back inside the work area when it hangs off it.
    void KeepOnScreen()
    {
        try
        {
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            var size = AppWindow.Size;
            var at = AppWindow.Position;
            // Math.Max keeps the clamp's minimum at or below its maximum when the window is wider
            // than the area, which would otherwise make Math.Clamp throw. For example, a 1320-wide
            // window at X=-50 in a 1280-wide area at X=0 gives an upper bound of max(0, -40)=0, so
            // x=0 and the left edge is pinned.
            var x = Math.Clamp(at.X, area.X, Math.Max(area.X, area.X + area.Width - size.Width));
            var y = Math.Clamp(at.Y, area.Y, Math.Max(area.Y, area.Y + area.Height - size.Height));
            // The window is moved only when a coordinate actually changed.
            if (x != at.X || y != at.Y)
            {
                AppWindow.Move(new PointInt32(x, y));
            }
        }
        catch (Exception ex)
        {
            App.Note("Could not keep the window on-screen: " + ex.Message);
        }
    }

    // Draw the content into the title bar, leaving room for the caption
    // buttons.
    void DressTitleBar()
    {
        try
        {
            ExtendsContentIntoTitleBar = true;
            // SetTitleBar and the initial focus are deferred until the TitleBar element has raised
            // Loaded.
            TitleBar.Loaded += (_, _) =>
            {
                SetTitleBar(TitleBar);
                FilterBox.Focus(FocusState.Programmatic);
            };

            var bar = AppWindow.TitleBar;
            bar.ButtonBackgroundColor = Colors.Transparent;
            bar.ButtonInactiveBackgroundColor = Colors.Transparent;

            // RightInset is in physical pixels, so it is divided by the rasterization scale to get
            // XAML units. An inset of 276 at 200% gives 138. Before content loads XamlRoot can be
            // null, and a scale of 1 is assumed then.
            var scale = Root.XamlRoot?.RasterizationScale ?? 1d;
            CaptionSpace.Width = Math.Max(bar.RightInset / scale, 138d);
        }
        catch (Exception ex)
        {
            App.Note("Custom title bar unavailable: " + ex.Message);
        }
    }

    public ColumnLayout Columns => ColumnLayout.Current;

    // Walking as the user: in user mode, or on a network share.
    bool WalkedAsUser => _userMode || _onShare;

    // ---------------- connecting ----------------

    // Connect to the service, then load the volumes.
    async Task ConnectAsync()
    {
        Say(Str.Get("Svc.Connecting"));

        try
        {
            // Waits up to 5,000 ms for the pipe. The same connection becomes both the current and
            // the main client.
            _client = _mainClient = await ServiceClient.ConnectAsync(5_000, userMode: _userMode);
        }
        catch (Exception ex)
        {
            // On failure the diagnosis takes over, and the status timer is not started.
            await OnServiceUnreachableAsync(ex);
            return;
        }

        // Clearing the flag means the next refused connection is diagnosed afresh instead of only
        // being reported.
        _serviceChecked = false;
        await LoadVolumesAsync();
        _statusTimer.Start();
    }

    // ---------------- the service is not there ----------------

    // A pipe connection was refused, so find out WHY, and act
    // accordingly:
    //   - stopped: wait for a delayed start, else start it, else run the
    //     same service as the user;
    //   - disabled or not installed: run it as the user, else say why;
    //   - otherwise say the pipe itself is unreachable.
    async Task OnServiceUnreachableAsync(Exception ex)
    {
        // The flag keeps repeated failures from querying the service manager and re-explaining
        // each time. It is cleared again after every successful connection.
        if (_serviceChecked)
        {
            // Already looked, already told the owner why.
            Say(Str.Get("Svc.NotConnected"));
            return;
        }

        _serviceChecked = true;
        // The service-manager query runs on the thread pool so the UI thread is not blocked.
        var state = await Task.Run(ServiceControl.Query);

        switch (state)
        {
            case ServiceControl.State.Stopped:
            {
                // Right after boot a delayed-start service is stopped
                // only for the moment: wait for it rather than start it.
                var late = ServiceControl.StartingLate();
                // late stays true only if the service reached Running during the wait.
                if (late)
                {
                    late = await WaitForDelayedStartAsync();
                }

                if (late)
                {
                    // The flag is reset before reconnecting, so if this connection fails too the
                    // state is queried and handled again.
                    _serviceChecked = false;
                    await ConnectAsync();
                    break;
                }

                Say(Str.Get("Svc.Starting"));
                // Starting the service runs off the UI thread. If it cannot be started, the
                // user-mode copy is tried before giving up.
                var started = await Task.Run(ServiceControl.TryStart);
                if (started)
                {
                    _serviceChecked = false;
                    await ConnectAsync();
                }
                else if (!await StartUserModeAsync())
                {
                    Explain(Str.Get("Svc.StoppedBody"));
                    Say(Str.Get("Svc.NotConnected"));
                }
                break;
            }

            // Disabled and NotInstalled skip any start attempt and go straight to the user-mode
            // copy.
            case ServiceControl.State.Disabled:
                if (!await StartUserModeAsync())
                {
                    Explain(Str.Get("Svc.DisabledBody"));
                    Say(Str.Get("Svc.Disabled"));
                }
                break;

            case ServiceControl.State.NotInstalled:
                if (!await StartUserModeAsync())
                {
                    Explain(Str.Get("Svc.MissingBody"));
                    Say(Str.Get("Svc.Missing"));
                }
                break;

            // Any other state, Running included (the service is up but its pipe refused the
            // connection), only reports that no connection exists.
            default:
                Say(Str.Get("Svc.NotConnected"));
                break;
        }
    }

    // ---------------- after a restart: waiting, not fixing ----------------

    // Wait out the service's delayed start.
    //   true  — the service came up by itself;
    //   false — it went another way, or the delayed-start window is up.
    async Task<bool> WaitForDelayedStartAsync()
    {
        Say(Str.Get("Svc.Waiting"));
        App.Note("The service is stopped minutes after boot: waiting for its delayed start.");

        // The deadline is the remaining delayed-start time plus 10 s of grace. With 40 s left the
        // loop waits up to 50 s, polling every 2 s, which is about 25 queries.
        var deadline = DateTime.UtcNow + ServiceControl.DelayedStartLeft()
                     + TimeSpan.FromSeconds(10);

        while (DateTime.UtcNow < deadline)
        {
            // The loop sleeps first, so the first query comes 2 s after the call.
            await Task.Delay(2_000);

            switch (await Task.Run(ServiceControl.Query))
            {
                case ServiceControl.State.Running:
                    App.Note("The service came up by itself.");
                    return true;
                case ServiceControl.State.Stopped:
                case ServiceControl.State.Unknown:
                    continue;   // not up yet; keep waiting
                // Any state other than Running, Stopped or Unknown, such as Disabled, ends the
                // wait with false at once.
                default:
                    return false;
            }
        }

        App.Note("The service did not start by itself within the delayed-start window.");
        return false;
    }

    // Fall back to running the SAME service executable as the user.
    async Task<bool> StartUserModeAsync()
    {
        var client = await ConnectUserCopyAsync();
        if (client is null) return false;

        // Both clients now point at the user-mode copy. _userMode makes ListAllVolumesAsync skip
        // network drives, DressDisksAsync skip disk health, and OpenVolumeAsync skip the share
        // client.
        _client = _mainClient = client;
        _userMode = true;
        _serviceChecked = false;
        // An empty string clears any explanation shown by an earlier failure.
        Explain(string.Empty);
        Say(Str.Get("Svc.UserMode"));

        await LoadVolumesAsync();
        _statusTimer.Start();
        return true;
    }

    // Start this machine's own service executable as the current user
    // (unless our copy is still running) and connect to it.  null: not
    // possible — no executable, the copy exited, or it never answered.
    async Task<ServiceClient?> ConnectUserCopyAsync()
    {
        var exe = ServiceControl.Executable();
        if (exe is null)
        {
            App.Note("No service executable to run as the user.");
            return null;
        }

        try
        {
            // A copy that is still running is reused; a new process starts only when none was
            // started or the last one has exited.
            if (_userService is null || _userService.HasExited)
            {
                _userService = Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    // The copy watches this window's process and ends with it.
                    Arguments = $"--user --parent {Environment.ProcessId}",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                // Process.Start can return null, hence the null-conditional on Id.
                App.Note($"Started the service as the user: {exe} (pid {_userService?.Id})");
            }

            // Give it time to bring its pipe up.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            // Each attempt waits up to 1 s for the pipe, then pauses 500 ms, which gives roughly
            // ten attempts in the 15 s.
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    return await ServiceClient.ConnectAsync(1_000, userMode: true);
                }
                catch
                {
                    // If the process has died there is no point in retrying. The thrown exception
                    // reaches the outer catch, which logs it and returns null.
                    if (_userService?.HasExited == true)
                    {
                        throw new InvalidOperationException("the user-mode service exited");
                    }
                    await Task.Delay(500);
                }
            }

            // Running out of time also lands in the outer catch, which turns it into null.
            throw new TimeoutException("the user-mode service did not answer");
        }
        catch (Exception ex)
        {
            App.Warn("Starting the service as the user", ex);
            return null;
        }
    }

    // The client for network drives: the user-mode copy, connected again
    // when the previous one no longer answers.
    async Task<bool> EnsureShareClientAsync()
    {
        if (_shareClient is not null)
        {
            try
            {
                // A cheap listing call checks whether the remembered copy still answers.
                await _shareClient.ListVolumesAsync();
                return true;
            }
            catch
            {
                _shareClient.Dispose();   // the copy went away
                _shareClient = null;
            }
        }
        // Because ConnectUserCopyAsync reuses a running process, this often only reconnects the
        // pipe.
        _shareClient = await ConnectUserCopyAsync();
        return _shareClient is not null;
    }

    // The drive choices: the service's volumes plus — outside User mode —
    // this session's network drives.  For a network drive the share
    // client's answer is used when it names that drive.
    async Task<List<VolumeDto>> ListAllVolumesAsync()
    {
        // _mainClient is preferred because _client may be the share client while a network drive
        // is open.
        var client = _mainClient ?? _client;
        if (client is null) return [];

        var primary = await client.ListVolumesAsync();
        // Volumes with an empty file-system name are dropped.
        var list = primary.Where(v => v.Filesystem.Length > 0).ToList();

        // In user mode the main client is already the user's copy, so only its list is returned.
        if (_userMode) return list;

        IReadOnlyList<VolumeDto> known = [];
        if (_shareClient is not null)
        {
            // If the share client has gone stale, known stays empty and the plain network-drive
            // entries are used.
            try { known = await _shareClient.ListVolumesAsync(); } catch { /* stale */ }
        }

        foreach (var remote in NetworkDrives.List())
        {
            // Drives the service already reports are not added a second time.
            if (!list.Any(v => v.Drive == remote.Drive))
            {
                var remembered = known.FirstOrDefault(v => v.Drive == remote.Drive);
                // When FirstOrDefault finds nothing, its default entry has Drive 0. The comparison
                // therefore tells a real match from no match, and the share client's richer entry
                // replaces the bare one only on a match.
                list.Add(remembered.Drive == remote.Drive ? remembered : remote);
            }
        }

        return list;
    }

    /// <summary>
    /// The chip is marked current when its drive is the open one, and carries the share name
    /// NetworkDrives gives for that letter.
    /// </summary>
    private VolumeChip ChipFor(VolumeDto volume) =>
        new(volume, volume.Drive == _drive, NetworkDrives.ShareOf(volume.Drive));

    async Task DressDisksAsync()
    {
        // Disk health comes only from the main service. In user mode, or without a main client,
        // the chips stay undressed.
        if (_mainClient is null || _userMode) return;

        IReadOnlyList<DiskHealthDto> disks;
        // Any failure leaves the chips as they are, without a message.
        try { disks = await _mainClient.DiskHealthAsync(); }
        catch { return; }               // service unreachable — quiet

        foreach (var chip in _volumes)
        {
            // Remote chips have no local disk, so they never get one attached.
            if (chip.IsRemote) continue;
            foreach (var disk in disks)
            {
                if (disk.Drive == chip.Drive)
                {
                    chip.Disk = disk;
                    break;
                }
            }
        }

        foreach (var disk in disks)
        {
            // _diskWarned records each drive warned about, so a troubled disk is reported once
            // even across repeated volume loads.
            if (!disk.Trouble || _diskWarned.Contains(disk.Drive)) continue;
            _diskWarned.Add(disk.Drive);

            App.Note($"Disk behind {disk.Drive}: reports trouble: {disk.Why} ({disk.Model})");
            Say(Str.Get("Disk.TroubleLine", disk.Drive, disk.Why));
        }
    }

    // ---------------- opening a volume ----------------

    // List the volumes, then open the one asked for on the command line,
    // else the system drive (preferring an index that is ready), else any
    // ready one, else the first.
    async Task LoadVolumesAsync()
    {
        if (_client is null) return;

        var volumes = await ListAllVolumesAsync();
        _volumes.Clear();
        foreach (var volume in volumes)
        {
            _volumes.Add(ChipFor(volume));
        }
        // The disk dressing is not awaited, so opening a volume does not wait for the health
        // query. Its own catch handles service failures.
        _ = DressDisksAsync();

        // A drive from the command line wins only if it is in the list. A path longer than three
        // characters, so more than a root such as "C:\", is then revealed, for example "D:\Games".
        if (Requested() is char asked && volumes.Any(v => v.Drive == asked))
        {
            await OpenVolumeAsync(asked);
            var path = RequestedPath();
            if (path is not null && path.Length > 3)
            {
                await RevealAsync(path);
            }
            BeginLicenceAsync();
            return;
        }

        var system = SystemDrive();
        var pick = volumes.FirstOrDefault(v =>
            v.Drive == system && v.State is IndexState.Ready or IndexState.Live);
        // Drive 0 means the previous lookup found nothing. The order of preference is: the system
        // drive when ready or live, then any ready or live volume, then the system drive in any
        // state, then the first volume. For example, with C: still reading and D: ready, D: is
        // opened.
        if (pick.Drive == 0)
        {
            pick = volumes.FirstOrDefault(v => v.State is IndexState.Ready or IndexState.Live);
        }
        if (pick.Drive == 0)
        {
            pick = volumes.FirstOrDefault(v => v.Drive == system);
        }

        var drive = pick.Drive != 0 ? pick.Drive : volumes.FirstOrDefault().Drive;
        // With no volumes at all, no volume is opened, but the licence step still runs.
        if (drive != 0)
        {
            await OpenVolumeAsync(drive);
        }
        BeginLicenceAsync();
    }

    // The drive letter of the path given on the command line, if any.
    static char? Requested()
    {
        var path = RequestedPath();
        if (path is null || path.Length <= 0) return null;
        // Only a leading ASCII letter counts, so "d:\x" yields 'D' while a UNC path such as
        // "\\server\share" yields null.
        if (!char.IsAsciiLetter(path[0])) return null;
        return char.ToUpperInvariant(path[0]);
    }

    static string? RequestedPath()
    {
        var args = Environment.GetCommandLineArgs();
        if (args.Length < 2) return null;

        // Trims whitespace, then surrounding quotes, then whitespace again, so ` "C:\Temp" `
        // becomes C:\Temp. Only the first argument after the program path is looked at.
        var path = args[1].Trim().Trim('"').Trim();
        return path.Length > 0 ? path : null;
    }

    static char SystemDrive()
    {
        var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        // Falls back to 'C' when the Windows folder's root cannot be found.
        if (root is null || root.Length <= 0) return 'C';
        return char.ToUpperInvariant(root[0]);
    }

    async Task OpenVolumeAsync(char drive)
    {
        if (_client is null) return;

        // A network drive goes through the share client.
        if (!_userMode && _volumes.Any(v => v.Drive == drive && v.IsRemote))
        {
            if (!await EnsureShareClientAsync())
            {
                Explain(Str.Get("Svc.ShareFailed", drive));
                return;
            }
            _client = _shareClient;
            _onShare = true;
        }
        else if (_mainClient is not null)
        {
            _client = _mainClient;
            _onShare = false;
        }

        // Forget everything that belonged to the previous volume.
        _drive = drive;
        _scopeNode = -1;
        _scopePath = string.Empty;
        _roots.Clear();
        _outsideRow = null;
        _outsideBytes = 0;
        _compareFrom = null;
        _compareTo = null;
        FolderNode.Until = null;
        _previewRows.Clear();
        _previewMetafiles = null;
        _findings = Array.Empty<FindingDto>();
        _findingsFor = '\0';
        _regenerableBytes = _staleBytes = 0;
        _regenerableCount = _staleCount = _emptyCount = 0;
        _listing = string.Empty;
        _mapNode = null;
        _indexReady = false;
        FindingsPane.Visibility = Visibility.Collapsed;
        ShadowCard.Visibility = Visibility.Collapsed;
        _shownRows = null;
        _searchNote = string.Empty;
        WarnText.Text = string.Empty;
        _grewBytes = 0;
        _grewCount = 0;
        _ownerCount = 0;
        _wslDisks = new List<Wsl.Disk>();
        _steamGames = new List<Steam.Game>();
        _steamBytes = 0;
        _steamIdle = 0;

        // Setting an empty box to empty would change nothing, so in that case the filter is
        // applied directly.
        if (FilterBox.Text.Length > 0)
        {
            FilterBox.Text = string.Empty;
        }
        else
        {
            ApplyFilter();
        }

        _duplicates = null;
        DuplicatesAmount.Text = "—";
        DuplicatesButton.Content = Str.Get("Dup.Find");
        DuplicatesDetail.Text = Str.Get("Dup.Detail");
        Explain(string.Empty);
        PathText.Text = $"{drive}:\\";
        ShowScope();

        // The index is opened first, then all volume states are reloaded, and this volume's state
        // and read progress are recorded for PaintRails.
        var status = await _client.OpenIndexAsync(drive);
        await LoadVolumeStatesAsync();
        _volumeState = status.State;
        _readProgress = status.Progress;
        _readDone = status.RecordsDone;
        _readTotal = status.RecordsTotal;
        PaintRails();

        // While the index is still being read, the progress bar and a partial preview are shown
        // instead of the root. The one-time _rereading flag picks the wording and is cleared here.
        if (status.State == IndexState.Reading)
        {
            Progress.Visibility = Visibility.Visible;
            Explain(Str.Get(_rereading ? "Read.Again" : "Read.FirstTime", drive));
            _rereading = false;
            Say(Str.Get("Read.Starting", drive));
            await ShowPreviewAsync(status);
            return;
        }

        await ShowRootAsync();
    }

    // ---------------- the root level ----------------

    // The first sixteen records of the volume are the file system's own
    // metafiles; they are shown together under one group row.
    async Task ShowRootAsync()
    {
        if (_client is null) return;

        Progress.Visibility = Visibility.Collapsed;
        Explain(string.Empty);
        ClearSelection();

        try
        {
            // Requests only the first page of PageSize top-level entries.
            var result = await _client.GetChildrenAsync(
                _drive, TopNode, _sort, _sort != SortBy.Name, 0, PageSize);
            var total = result.Entries.Sum(FolderNode.MeasureOf);

            var rows = result.Entries
                .Select(e => new FolderNode(_drive, e.NodeId, e.Name, e, total))
                .ToList();
            // Node ids 0 to 15 are the metafiles and are gathered under one group row. Negative
            // ids stay with the ordinary rows.
            var metafiles = rows.Where(r => r.NodeId is >= 0 and < 16).ToList();
            var others = rows.Where(r => r.NodeId is < 0 or >= 16).ToList();

            _roots.Clear();
            if (metafiles.Count > 0)
            {
                Place(others, FolderNode.Group(_drive, Str.Get("Meta.Ntfs"), metafiles, total));
            }
            foreach (var row in others)
            {
                _roots.Add(row);
            }

            // The outside row is dropped and then placed again from scratch for the new root.
            _outsideRow = null;
            PlaceOutside(false);
            FolderNode.LinkSiblings(_roots);
            ApplyFilter();

            if (result.Total > result.Entries.Count)
            {
                Say($"Showing the largest {result.Entries.Count:N0} of {result.Total:N0} entries.");
            }

            ShowMap();
            // Stop followed by Start restarts the rails timer's interval from now.
            _railsTimer.Stop();
            _railsTimer.Start();
        }
        catch (ServiceException ex)
        {
            // Only ServiceException is caught and explained here; any other exception propagates
            // to the caller.
            Explain(ex.Message);
        }
    }

    // While the volume is still being read: show what is known so far,
    // updating the rows already shown rather than replacing them.
    async Task ShowPreviewAsync(StatusResult status)
    {
        // _previewBusy makes a call that arrives while another is still awaiting the service
        // return at once, instead of building rows twice.
        if (_client is null || _previewBusy) return;

        _previewBusy = true;
        try
        {
            var result = await _client.GetChildrenAsync(
                _drive, TopNode, _sort, _sort != SortBy.Name, 0, PageSize);
            // An empty answer leaves the current preview untouched, and finally still clears the
            // busy flag.
            if (result.Entries.Count == 0) return;

            // The larger of the partial total and the sum of the returned entries is used, so the
            // total is never below what the shown rows add up to.
            var total = Math.Max(status.PartialTotal, result.Entries.Sum(FolderNode.MeasureOf));
            var rows = new List<FolderNode>(result.Entries.Count);
            var metafiles = new List<FolderNode>(16);

            foreach (var entry in result.Entries)
            {
                // _previewRows keeps each row object by node id across calls, so repeated previews
                // update the same rows rather than replacing them.
                if (_previewRows.TryGetValue(entry.NodeId, out var row))
                {
                    row.Update(entry, total);
                }
                else
                {
                    row = new FolderNode(_drive, entry.NodeId, entry.Name, entry, total);
                    _previewRows[entry.NodeId] = row;
                }
                (entry.NodeId is >= 0 and < 16 ? metafiles : rows).Add(row);
            }

            if (metafiles.Count > 0)
            {
                // The metafile group is created once per volume and only updated after that.
                _previewMetafiles ??= FolderNode.Group(_drive, Str.Get("Meta.Ntfs"), metafiles, total);
                _previewMetafiles.UpdateGroup(metafiles, total);
                Place(rows, _previewMetafiles);
            }

            // The outside row is kept only if it is already among the roots.
            if (_outsideRow is not null && _roots.Contains(_outsideRow))
            {
                Place(rows, _outsideRow);
            }

            Reorder(rows);
            Explain(string.Empty);
        }
        catch (ServiceException)
        {
        }
        finally
        {
            _previewBusy = false;
        }
    }

    // ---------------- refreshing in place ----------------

    async Task RefreshRootInPlaceAsync()
    {
        if (_client is null || _drive == 0) return;

        try
        {
            var result = await _client.GetChildrenAsync(
                _drive, TopNode, _sort, _sort != SortBy.Name, 0, PageSize);
            var total = result.Entries.Sum(FolderNode.MeasureOf);

            // Existing root rows are indexed by node id for reuse, skipping stated rows. The group
            // row is kept aside, and TryAdd keeps the first row if an id repeats.
            var known = new Dictionary<int, FolderNode>();
            FolderNode? metafileGroup = null;
            foreach (var row in _roots)
            {
                if (row.IsStated) continue;
                if (row.IsGroup)
                {
                    metafileGroup = row;
                }
                else
                {
                    known.TryAdd(row.NodeId, row);
                }
            }

            var rows = new List<FolderNode>(result.Entries.Count);
            var metafiles = new List<FolderNode>(16);
            foreach (var entry in result.Entries)
            {
                if (known.TryGetValue(entry.NodeId, out var row))
                {
                    row.Update(entry, total);
                }
                else
                {
                    // Entries with no existing row get a fresh one.
                    row = new FolderNode(_drive, entry.NodeId, entry.Name, entry, total);
                }
                (entry.NodeId is >= 0 and < 16 ? metafiles : rows).Add(row);
            }

            if (metafiles.Count > 0)
            {
                metafileGroup ??= FolderNode.Group(_drive, Str.Get("Meta.Ntfs"), metafiles, total);
                metafileGroup.UpdateGroup(metafiles, total);
                Place(rows, metafileGroup);
            }

            if (_outsideRow is not null && _roots.Contains(_outsideRow))
            {
                Place(rows, _outsideRow);
            }

            Reorder(rows);
        }
        catch (ServiceException)
        {
        }
    }

    async Task RefreshVisibleAsync()
    {
        // Refreshes the root first, then every expanded root row depth-first, then the listing
        // rows when a listing is shown.
        await RefreshRootInPlaceAsync();
        await RefreshExpandedAsync(_roots);
        if (ShowingListing)
        {
            await RefreshExpandedAsync(_shownRows);
        }
    }

    async Task RefreshExpandedAsync(IReadOnlyList<FolderNode> rows)
    {
        // Iterates over a snapshot, because refreshing a level changes the children collections
        // between awaits.
        foreach (var row in rows.ToArray())
        {
            // Groups, placeholders, collapsed rows and rows whose children were never loaded are
            // skipped; each refreshed level is then descended into.
            if (row.IsGroup || row.IsPlaceholder || !row.IsExpanded || row.HasUnrealizedChildren)
            {
                continue;
            }
            await RefreshLevelInPlaceAsync(row);
            await RefreshExpandedAsync(row.Children);
        }
    }

    async Task RefreshLevelInPlaceAsync(FolderNode parent)
    {
        if (_client is null || parent.IsGroup || !parent.IsExpanded || parent.HasUnrealizedChildren)
        {
            return;
        }

        try
        {
            var result = await _client.GetChildrenAsync(
                parent.Drive, parent.NodeId, _sort, _sort != SortBy.Name, 0, PageSize);
            // The parent's measure is the total, so each child's share is relative to its parent.
            var total = parent.Measured;

            var known = new Dictionary<int, FolderNode>();
            // Only real children are reused. Placeholders are built anew each time with the
            // current remainder.
            foreach (var child in parent.Children)
            {
                if (!child.IsGroup && !child.IsPlaceholder)
                {
                    known.TryAdd(child.NodeId, child);
                }
            }

            var rows = new List<FolderNode>(result.Entries.Count);
            foreach (var entry in result.Entries)
            {
                if (known.TryGetValue(entry.NodeId, out var row))
                {
                    row.Update(entry, total);
                }
                else
                {
                    row = new FolderNode(parent.Drive, entry.NodeId, entry.Name, entry, total)
                    {
                        Parent = parent,
                    };
                }
                rows.Add(row);
            }

            // When only part of the children came back, a placeholder row counts the rest: a total
            // of 1,250 with 1,000 entries reads "… and 250 more". It reuses the parent's node id,
            // with no entry and a total of 0.
            if (result.Total > result.Entries.Count)
            {
                rows.Add(new FolderNode(parent.Drive, parent.NodeId,
                    $"… and {result.Total - result.Entries.Count:N0} more", null, 0)
                {
                    IsPlaceholder = true,
                    Parent = parent,
                });
            }

            // After reordering, siblings are relinked and every child's Parent is set, reused rows
            // included.
            ReorderChildren(parent.Children, rows);
            FolderNode.LinkSiblings(parent.Children);
            foreach (var child in parent.Children)
            {
                child.Parent = parent;
            }
        }
        catch (ServiceException)
        {
        }
    }

    static void ReorderChildren(ObservableCollection<FolderNode> rows, IReadOnlyList<FolderNode> desired)
    {
        Settle(rows, desired);
    }

    // Bring the collection into the desired order with as few changes as
    // possible, so the rows already shown keep their state.
    static (int Inserted, int Moved, int Removed) Settle(
        ObservableCollection<FolderNode> rows, IReadOnlyList<FolderNode> desired)
    {
        var inserted = 0;
        var moved = 0;
        var removed = 0;

        // After step i, rows[0..i] match desired[0..i]. A missing row is inserted at i, and a row
        // found later is moved to i. Rows that are not in desired are pushed past the end and
        // trimmed below. For example, [A,B,C] with desired [C,A] moves C to the front, giving
        // [C,A,B], then trims B: one move and one removal.
        for (var i = 0; i < desired.Count; i++)
        {
            var at = rows.IndexOf(desired[i]);
            if (at < 0)
            {
                rows.Insert(i, desired[i]);
                inserted++;
            }
            else if (at != i)
            {
                rows.RemoveAt(at);
                rows.Insert(i, desired[i]);
                moved++;
            }
        }

        while (rows.Count > desired.Count)
        {
            rows.RemoveAt(rows.Count - 1);
            removed++;
        }

        return (inserted, moved, removed);
    }

    // Remove the row for a node anywhere in the tree.
    static bool Remove(IList<FolderNode> rows, int nodeId)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            // Group rows never match by id themselves, but their children are searched like any
            // other row's. Only the first match found depth-first is removed.
            if (!rows[i].IsGroup && rows[i].NodeId == nodeId)
            {
                rows.RemoveAt(i);
                return true;
            }
            if (Remove(rows[i].Children, nodeId))
            {
                return true;
            }
        }
        return false;
    }
}
