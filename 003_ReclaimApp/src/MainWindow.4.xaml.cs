using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Reclaim.Ipc;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    // ---- Search ------------------------------------------------------------------------------------

    /// <summary>
    /// Searches the focused volume for whatever is in the filter box, and shows the largest matches.
    ///
    /// Only one search runs at a time. The pass that started is allowed to finish, but its answer is
    /// thrown away if the box has moved on by then.
    /// </summary>
    private async Task RunSearchAsync()
    {
        // Re-entry is refused, not queued: a keystroke that arrives while a search is in flight
        // starts no new pass, so the box can show text whose results never arrive until something
        // calls this again.
        if (_client is null || _drive == '\0' || _searching) return;
        // Fewer than three characters starts no search and leaves the previous list and note on
        // screen.
        if (_filter.Length < 3) return;

        // Captured before the await so the answer can be checked against the box afterwards;
        // comparing against _filter alone would always match.
        var asked = _filter;
        // Set only after both guards, so an early return never leaves the flag stuck; the finally
        // clears it on every path past this point.
        _searching = true;
        try
        {
            // Asks for at most 300 hits; result.Matches can be larger, which is why the note
            // reports both counts.
            var result = await _client.SearchAsync(_drive, asked, 300);

            // The user typed on while this was in flight; those results are answers to a question nobody is asking.
            if (asked != _filter) return;

            // Sized against the sum of the hits shown, not the whole volume, so each bar is a
            // share of the listed matches. The floor of 1 keeps an empty or all-zero result from
            // dividing by zero.
            var total = Math.Max(result.Hits.Sum(h => FolderNode.MeasureOf(h.Entry)), 1);
            var nodes = result.Hits
                .Select(h => new FolderNode(_drive, h.Entry.NodeId, h.Path, h.Entry, total))
                .ToList();

            Show(nodes);
            // The note is kept in _searchNote as well as shown, so the text stays around after
            // WarnText is rewritten.
            _searchNote = nodes.Count == 0
                ? $"nothing named “{asked}” on {_drive}:"
                : $"{result.Matches:N0} named “{asked}”  ·  {result.Scanned:N0} names in {result.Milliseconds:N0} ms  ·  " +
                  $"showing the largest {nodes.Count:N0}";
            WarnText.Text = _searchNote;
        }
        catch (ServiceException ex)
        {
            // Service errors carry a message meant for the user, so it replaces the note; other
            // failures are noted below the same way.
            _searchNote = ex.Message;
            WarnText.Text = _searchNote;
        }
        catch (Exception ex)
        {
            // Any other failure, such as a dropped connection, is noted too, so the last results
            // are not left standing under the new filter.
            _searchNote = ex.Message;
            WarnText.Text = _searchNote;
        }
        finally
        {
            // Cleared even when the result was discarded as stale, so the next keystroke can
            // search.
            _searching = false;
        }
    }

    // ---- Findings ----------------------------------------------------------------------------------

    /// <summary>
    /// Loads the Regenerable Folders group for the volume in view: the package caches, build outputs and
    /// browser caches the service recognises. They are loaded once per volume.
    /// </summary>
    private async Task LoadFindingsAsync(char drive)
    {
        if (_client is null || drive == '\0') return;
        // A repeat visit repaints from the cached groups without asking the service; the cache
        // holds one volume, so switching back and forth reads each again.
        if (_findingsFor == drive)
        {
            PaintFindings();
            return;
        }
        try
        {
            var result = await _client.FindingsAsync(drive);
            // The cache is filled only if the answer is still for the volume in view, so
            // _findingsFor never names a drive whose groups are not in _findings.
            if (drive != _drive) return; // the user moved on while it was being read

            _findings = result.Groups;
            _findingsFor = drive;
            _regenerableBytes = result.Allocated;
            _regenerableCount = result.Count;
            // The rail row reads _regenerableBytes and _regenerableCount, so they are set before
            // it is repainted.
            PaintRails();
            FindingsCaption.Text = result.Groups.Count == 0
                ? Str.Get("Rail.Regenerable.None", drive)
                : Str.Get("Rail.Regenerable.Some", drive, Format.Bytes(result.Allocated), result.Count);
            ToolTipService.SetToolTip(FindingsCaption, Str.Get("Rail.FindingsCaption", result.Scanned, result.Milliseconds));

            PaintFindings();
        }
        catch (ServiceException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Works out whether the volume holds shadow copies, and tells the user if it does.
    /// </summary>
    private async Task LoadShadowsAsync(char drive)
    {
        if (_client is null || drive == '\0') return;
        try
        {
            var shadow = await _client.ShadowCopiesAsync(drive);
            if (drive != _drive) return;

            // A volume with neither restore points nor used space leaves the card as it was;
            // nothing here hides it.
            if (shadow.Count == 0 && shadow.UsedBytes == 0)
            {
                return;
            }

            // An unknown volume gives 0, and Describe then leaves out the percentages.
            var size = _volumes.FirstOrDefault(v => v.Drive == drive)?.TotalBytes ?? 0;
            ShadowAmount.Text = Format.Bytes(shadow.UsedBytes);
            ShadowDetail.Text = Describe(shadow, drive, size);
            ShadowCard.Visibility = Visibility.Visible;
            FindingsPane.Visibility = Visibility.Visible;
        }
        catch (ServiceException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Says what the figure means, in ordinary terms: how many restore points, how old, and how much of the volume they take.</summary>
    private static string Describe(ShadowDto shadow, char drive, long size)
    {
        var text = new System.Text.StringBuilder();
        text.Append(shadow.Count == 1
            ? $"One restore point on {drive}:."
            : $"{shadow.Count:N0} restore points on {drive}:.");

        if (shadow.OldestFileTime > 0)
        {
            var oldest = DateTime.FromFileTimeUtc(shadow.OldestFileTime).ToLocalTime();
            // Months are approximated as 30.4 days; a point 61 days old counts as 2 months, while
            // under two months the date itself is shown.
            var months = (int)((DateTime.Now - oldest).TotalDays / 30.4);
            text.Append(months < 2 ? $" The oldest is from {oldest:d}." : $" The oldest is {months} months old.");
        }

        if (size > 0)
        {
            var percent = shadow.UsedBytes * 100.0 / size;
            // A negative MaxBytes is taken to mean no cap; zero still prints as a cap of 0.0%.
            if (shadow.MaxBytes >= 0)
            {
                text.Append($" Windows caps this at {shadow.MaxBytes * 100.0 / size:F1}% of the volume — " +
                            $"it is at {percent:F1}%.");
            }
            else
            {
                text.Append($" That is {percent:F1}% of the volume, with no cap set.");
            }
        }
        return text.ToString();
    }

    /// <summary>Opens the System Protection dialog, where restore points are managed.</summary>
    private void OnShadowClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = "SystemPropertiesProtection.exe", UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Say("Could not open System Protection: " + ex.Message);
        }
    }

    /// <summary>Files not written or read since this, in FILETIME ticks.</summary>
    private static long StaleCutoffFileTime() =>
        (DateTime.Now - Classify.StaleAfter).ToFileTime();

    // ---- Left rail ---------------------------------------------------------------------------------

    /// <summary>
    /// Loads what the left rail can say about the focused volume: WSL disks, Steam games, history, stale and
    /// empty folders. Each step gives up if the user has moved to another volume meanwhile.
    /// </summary>
    private async Task LoadRailsAsync(char drive)
    {
        // These first steps use no service and run before the client check, so the quarantine,
        // history and baseline rows are painted even with no connection.
        RefreshQuarantine();
        History.Forget();
        ApplyBaseline(drive);
        PaintRails();
        if (_client is null || drive == '\0') return;

        // Not awaited: the rules load alongside the steps below, and any error there is not caught
        // here.
        ApplyRulesAsync(drive);

        try
        {
            // WSL and Steam lookups run on the thread pool; if either throws, it is logged and the
            // later steps still run.
            var wsl = await Task.Run(() => Wsl.Find(drive));
            if (drive != _drive) return;
            _wslDisks = wsl;
        }
        catch (Exception ex) { App.Note($"WSL: {ex.Message}"); }

        try
        {
            // Installation is checked separately from the game list, so the row can tell "none on
            // this drive" apart from "Steam not installed".
            var (installed, games) = await Task.Run(() => (InstallPath: Steam.InstallPath() is not null, Games: Steam.Games(drive)));
            if (drive != _drive) return;
            (_steamInstalled, _steamGames, _steamBytes, _steamIdle) =
                (installed, games, games.Sum(g => g.SizeOnDisk), games.Count(g => g.Idle));
            PaintRails();
        }
        catch (Exception ex) { App.Note($"Steam: {ex.Message}"); }

        await LoadHistoryAsync(drive);

        try
        {
            // A stale or empty-folder failure keeps the earlier figures and skips the repaint.
            var stale = await _client.CategoryAsync(drive, Category.Stale, StaleCutoffFileTime(), 0);
            if (drive != _drive) return;
            _staleBytes = stale.Allocated;
            _staleCount = stale.Total;
            // Passing 0 as cutoff means the empty-folder count is asked for regardless of age.
            var empty = await _client.CategoryAsync(drive, Category.Empty, 0, 0);
            // Checked between the two reads so a volume switch never mixes stale figures from one
            // drive with empty counts from another.
            if (drive != _drive) return;
            _emptyCount = empty.Total;
            PaintRails();
        }
        catch (ServiceException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Recomputes every left-rail row from the loaded figures.</summary>
    private void PaintRails()
    {
        // A duplicate scan that has not finished shows a dash instead of a partial total.
        var dupes = _duplicates?.Done == true ? Format.Bytes(_duplicates.Wasted) : "—";
        var dupesDetail = _duplicates switch
        {
            { Done: true, GroupsFound: 1 } => Str.Get("Rail.Duplicates.OneSet", 1),
            { Done: true } d => Str.Get("Rail.Duplicates.Sets", d.GroupsFound),
            { Running: true } => Str.Get("Rail.Reading"),
            _ => Str.Get("Rail.NotScanned"),
        };

        FindingsRail.ItemsSource = new List<RailFinding>
        {
            new("regenerable", Str.Get("Rail.Regenerable.Name"), Str.Get("Rail.Regenerable.Detail"),
                _regenerableCount > 0 ? Format.Bytes(_regenerableBytes) : "—",
                _regenerableCount > 0 ? Str.Get("Rail.Folders", _regenerableCount) : Str.Get("Rail.NothingFound")),
            new("duplicates", Str.Get("Rail.Duplicates.Name"), Str.Get("Rail.Duplicates.Detail"), dupes, dupesDetail),
            new("stale", Str.Get("Rail.Stale.Name"), Str.Get("Rail.Stale.Detail", Classify.StaleAfter.TotalDays / 365.0),
                _staleCount > 0 ? Format.Bytes(_staleBytes) : "—",
                _staleCount > 0 ? Str.Get("Rail.Places", _staleCount) : Str.Get("Rail.NothingFound")),
            new("empty", Str.Get("Rail.Empty.Name"), Str.Get("Rail.Empty.Detail"),
                _emptyCount > 0 ? _emptyCount.ToString("N0") : "—",
                _emptyCount > 0 ? Str.Get("Rail.Empty.Inside") : Str.Get("Rail.NothingFound")),
            new("owners", Str.Get("Rail.Owners.Name"), Str.Get("Rail.Owners.Detail"),
                _ownerCount > 0 ? _ownerCount.ToString("N0") : "—",
                _ownerCount > 0 ? Str.Get("Rail.Owners.Accounts") : Str.Get("Rail.Owners.Ask")),
            new("grew", Str.Get("Rail.Grew.Name"), Str.Get("Rail.Grew.Detail", BaselineWhen()),
                _grewCount > 0 ? Format.Bytes(_grewBytes) : "—",
                _grewCount > 0
                    ? Str.Get("Rail.Grew.Since", _grewCount, BaselineWhen())
                    : (FolderNode.Baseline is { Age: not 0 } ? Str.Get("Rail.NothingGrew", BaselineWhen()) : Str.Get("Rail.NoHistory"))),
            new("wsl", Str.Get("Rail.Wsl.Name"), Str.Get("Rail.Wsl.Detail"),
                _wslDisks.Count > 0 ? Format.Bytes(_wslDisks.Sum(d => d.FileBytes)) : "—",
                _wslDisks.Count > 0 ? Str.Get(_wslDisks.Count == 1 ? "Rail.Wsl.One" : "Rail.Wsl.Many", _wslDisks.Count) : Str.Get("Rail.NothingFound")),
            new("steam", Str.Get("Rail.Steam.Name"), Str.Get("Rail.Steam.Detail"),
                _steamGames.Count > 0 ? Format.Bytes(_steamBytes) : "—",
                _steamGames.Count > 0
                    ? (_steamIdle > 0 ? Str.Get("Rail.Steam.Idle", _steamGames.Count, _steamIdle) : Str.Get("Rail.Steam.Games", _steamGames.Count))
                    : (_steamInstalled ? Str.Get("Rail.NothingFound") : Str.Get("Rail.Steam.NotInstalled"))),
            new("staged", Str.Get("Rail.Staged.Name"), Str.Get("Rail.Staged.Detail"),
                Staged.Count > 0 ? Format.Bytes(Staged.Bytes) : "—",
                Staged.Count > 0 ? Str.Get(Staged.Count == 1 ? "Rail.Staged.One" : "Rail.Staged.Many", Staged.Count) : Str.Get("Rail.NothingMarked")),
            new("quarantine", Str.Get("Rail.Quarantine.Name"), Str.Get("Rail.Quarantine.Detail", 14),
                _heldBytes > 0 ? Format.Bytes(_heldBytes) : "—",
                _heldCount > 0
                    ? Str.Get(_heldCount == 1 ? "Rail.Quarantine.One" : "Rail.Quarantine.Many", _heldCount) +
                      (_heldExpired > 0 ? Str.Get("Rail.Quarantine.Expired", _heldExpired) : string.Empty)
                    : Str.Get("Rail.NothingHeld")),
        };
        // While the volume's index is still being read, every figure that depends on it says so instead of
        // showing a number; the numbers come back once the read is complete.
        if (_volumeState == IndexState.ReadingIndex)
        {
            // Rebuilt with a "with" copy, since RailFinding is a record; the staged and quarantine
            // rows keep their figures.
            FindingsRail.ItemsSource = ((List<RailFinding>)FindingsRail.ItemsSource)
                .Select(f => NeedsIndex(f.Key) ? f with { Amount = "—", Detail = Str.Get("Rail.AfterRead"), Waiting = true } : f)
                .ToList();
        }

        // Saved views are repainted with every rail refresh.
        SavedRail.ItemsSource = SavedViews.All.ToList();
    }

    /// <summary>Findings are read from the volume's index; the staged and quarantine rows are not.</summary>
    private static bool NeedsIndex(string key) => key is not ("staged" or "quarantine");

    /// <summary>Explains a "still reading" answer, rather than printing the code: what is happening and that
    /// it goes away on its own, with how far the read has come.</summary>
    private async Task ExplainReadingAsync(FrameworkElement? anchor)
    {
        // Without a known total, the count of records read so far stands in for a percentage.
        var progress = _readTotal > 0 ? $"{_readProgress * 100:F0} %" : Str.Get("Rail.StillReading.Records", _readDone);
        var title = Str.Get("Rail.StillReading.Title", _drive, progress);
        var body = Str.Get("Rail.StillReading.Body");
        // A flyout needs an anchor in the visual tree; otherwise a dialog is used.
        if (anchor is not null && anchor.IsLoaded)
        {
            var text = new StackPanel { Spacing = 4, MaxWidth = 300 };
            text.Children.Add(new TextBlock { Text = title, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, Opacity = 0.85 });
            var flyout = new Flyout { Content = text, Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Right };
            flyout.ShowAt(anchor);
        }
        else
        {
            await Tell(title, body);
        }
    }

    /// <summary>A rail figure is empty until its read has finished, and looks no different from a count of
    /// nothing while it is filling; one refusal buys the explanation, and asking again tries again.</summary>
    private async Task<bool> ExplainIfReadingAsync(ServiceException ex)
    {
        // Only the "reading index" code is handled; every other error is handed back to the caller
        // to report.
        if (ex.Code != ErrorCode.ReadingIndex)
        {
            return false;
        }

        await ExplainReadingAsync(null);
        return true;
    }

    /// <summary>Fills the list with this PC's folders against another PC's listing: each folder present on either side, with its size here and there, ordered by how far the two sides differ.</summary>
    private async Task ShowComparisonAsync(Pcs.ListingHead head, Pcs.ListingBody listing)
    {
        if (_client is null)
        {
            return;
        }
        // Captured once so every read and every node below uses the same drive, even if the user
        // switches mid-way.
        var drive = _drive;

        // This drive's folders, under the folder whose path the listing also has — comparing like for like.
        var here = new Dictionary<string, Pcs.Entry>(StringComparer.OrdinalIgnoreCase);
        var haveHere = false;
        var from = listing.Path;
        // The listing is compared here only when its path starts with this drive's letter;
        // anything else shows the other PC alone.
        if (from.Length > 1 && char.ToUpperInvariant(from[0]) == drive)
        {
            try
            {
                var node = await _client.ResolveAsync(drive, from);
                if (node.IsDirectory && node.NodeId >= 0)
                {
                    haveHere = true;
                    // Pages until the reported total is reached; the empty-page check stops the
                    // loop if the total never matches.
                    for (var offset = 0;;)
                    {
                        var page = await _client.GetChildrenAsync(drive, node.NodeId, SortBy.Name, true, offset, PageSize);
                        foreach (var e in page.Entries)
                        {
                            // Excluded entries are left out, so they show as missing here rather
                            // than counted.
                            if ((e.Flags & NodeFlags.Excluded) == 0)
                            {
                                here[e.Name] = new Pcs.Entry(e.Name, e.Allocated, e.Files, (e.Flags & NodeFlags.Directory) != 0);
                            }
                        }
                        if (offset + page.Entries.Count >= page.Total || page.Entries.Count == 0)
                        {
                            break;
                        }
                        offset += PageSize;
                    }
                }
            }
            catch (ServiceException)
            {
                // Not on this drive; the comparison then shows the other PC's folders alone.
            }
        }

        // ToDictionary throws on two names differing only by case, which the case-insensitive
        // comparer treats as one.
        var there = listing.Entries.ToDictionary(e => e.Name, e => e, StringComparer.OrdinalIgnoreCase);
        var shared = here.Keys.Union(there.Keys, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(n => Math.Abs((here.GetValueOrDefault(n)?.Bytes ?? 0) - (there.GetValueOrDefault(n)?.Bytes ?? 0)))
            .ToList();
        // The scale is the larger side of each name, so no bar exceeds full width; for 5 GB here
        // and 3 GB there, 5 GB counts.
        var total = Math.Max(shared.Sum(n => Math.Max(here.GetValueOrDefault(n)?.Bytes ?? 0, there.GetValueOrDefault(n)?.Bytes ?? 0)), 1);
        var nodes = new List<FolderNode>(shared.Count);
        long hereOnly = 0, thereOnly = 0, heavier = 0, lighter = 0;
        foreach (var name in shared)
        {
            var left = here.GetValueOrDefault(name);
            var right = there.GetValueOrDefault(name);
            var bytesLeft = left?.Bytes ?? 0;
            var bytesRight = right?.Bytes ?? 0;
            string show, tip;
            if (left is not null && right is not null)
            {
                var diff = bytesLeft - bytesRight;
                // Only names on both sides add to heavier or lighter; one-sided names go to
                // hereOnly or thereOnly.
                if (diff > 0) heavier += diff; else lighter -= diff;
                var sign = diff > 0 ? "+" : diff < 0 ? "−" : "";
                show = $"{name}   ·   {Str.Get("Pcs.Here")} {Format.Bytes(bytesLeft)}   ·   {head.Pc} {Format.Bytes(bytesRight)}" +
                       (diff != 0 ? $"   ({sign}{Format.Bytes(Math.Abs(diff))})" : "");
                tip = Str.Get("Pcs.Tip.Both", Format.Bytes(bytesLeft), head.Pc, Format.Bytes(bytesRight));
            }
            else if (left is not null)
            {
                hereOnly += bytesLeft;
                show = $"{name}   ·   {Str.Get("Pcs.Here")} {Format.Bytes(bytesLeft)}   ·   {Str.Get("Pcs.NotOn", head.Pc)}";
                tip = Str.Get("Pcs.Tip.Here", head.Pc);
            }
            else
            {
                thereOnly += bytesRight;
                show = $"{name}   ·   {Str.Get("Pcs.NotHere")}   ·   {head.Pc} {Format.Bytes(bytesRight)}";
                tip = Str.Get("Pcs.Tip.There", head.Pc);
            }
            nodes.Add(FolderNode.Stated(drive, show, total, Math.Max(bytesLeft, bytesRight), tip));
        }

        // Cleared so a leftover filter does not hide part of the comparison.
        if (FilterBox.Text.Length > 0)
        {
            FilterBox.Text = string.Empty;
        }

        _listing = "compare";
        Show(nodes);
        App.Note($"Compare: {listing.Path} against {head.Pc}: {shared.Count} names, here-only {Format.Bytes(hereOnly)}, there-only {Format.Bytes(thereOnly)}");
        _searchNote = haveHere
            ? Str.Get("Pcs.Note", listing.Path, head.Pc, listing.TakenUtc.ToLocalTime().ToString("d MMM yyyy"), Format.Bytes(heavier + hereOnly), Format.Bytes(lighter + thereOnly))
            : Str.Get("Pcs.NoteAlone", listing.Path, head.Pc, listing.TakenUtc.ToLocalTime().ToString("d MMM yyyy"));
        WarnText.Text = _searchNote;
    }
}
