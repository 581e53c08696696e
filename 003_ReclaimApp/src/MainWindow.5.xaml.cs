using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Reclaim.Ipc;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;

namespace Reclaim.App;

// The smaller listings: Steam games, owners and the engine's categories,
// together with saved views and the comparison against earlier snapshots.
public sealed partial class MainWindow : Window
{
    private async Task ShowSteamAsync()
    {
        if (_client is null || _drive == '\0') return;
        var drive = _drive;
        // Games already read are reused; Steam is only read again from disk when nothing is
        // cached.
        var games = _steamGames.Count > 0 ? _steamGames : Steam.Games(drive);
        if (games.Count == 0)
        {
            WarnText.Text = _searchNote = Str.Get(_steamInstalled ? "Steam.NotHere" : "Steam.NotInstalled", drive);
            return;
        }

        try
        {
            // A game's bytes are its whole folder. The sizes come from one
            // paged listing of each library's `common` folder rather than a
            // query per row; a game not found there keeps Steam's own size.
            var entries = new Dictionary<string, (EntryDto Entry, int NodeId)>(StringComparer.OrdinalIgnoreCase);
            foreach (var library in games.Select(g => g.Library).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                ResolvedNode common;
                // A library the service cannot resolve is skipped rather than failing the whole
                // listing.
                try { common = await _client.ResolveAsync(drive, Path.Combine(library, "common")); }
                catch (ServiceException) { continue; }
                // A negative node id means the `common` folder is not in the index, so that
                // library adds no sizes and its games fall back to Steam's numbers.
                if (common.NodeId < 0) continue;
                for (var offset = 0; ; offset += PageSize)
                {
                    var page = await _client.GetChildrenAsync(drive, common.NodeId, SortBy.Name, false, offset, PageSize);
                    foreach (var child in page.Entries)
                        entries[Path.Combine(library, "common", child.Name)] = (child, child.NodeId);
                    // The loop stops on a short total or an empty page; without the empty-page
                    // check a service whose Total stays ahead of what it returns would page
                    // forever.
                    if (offset + page.Entries.Count >= page.Total || page.Entries.Count == 0) break;
                }
            }
            // The listing awaited the service, so the user may have switched drives meanwhile;
            // rows built for the old drive would land in the new drive's view.
            if (drive != _drive) return;

            // Floored at 1 so that FolderNode's share of the total never divides by zero when
            // every game reports zero bytes. The same size rule as the sort below is used, so
            // shares and order agree: a game found in `common` counts its allocated bytes, any
            // other counts Steam's stated size.
            var total = Math.Max(games.Sum(g => entries.TryGetValue(g.Folder, out var sized) ? sized.Entry.Allocated : g.SizeOnDisk), 1L);
            var rows = new List<FolderNode>(games.Count);
            long shown = 0;
            foreach (var game in games.OrderByDescending(g => entries.TryGetValue(g.Folder, out var sized) ? sized.Entry.Allocated : g.SizeOnDisk))
            {
                var played = game.LastPlayed is { } at ? at.ToString("d MMM yyyy") : Str.Get("When.Never");
                FolderNode node;
                if (entries.TryGetValue(game.Folder, out var sized))
                {
                    node = new FolderNode(drive, sized.NodeId, game.Name, sized.Entry, total);
                    shown += sized.Entry.Allocated;
                }
                else
                {
                    node = FolderNode.Stated(drive, game.Name, total, game.SizeOnDisk);
                    shown += game.SizeOnDisk;
                }
                node.SteamAppId = game.AppId;
                node.Tip = Str.Get(game.Idle ? "Steam.TipIdle" : "Steam.Tip", played, game.Folder);
                rows.Add(node);
            }

            // The filter is cleared before the rows are shown so the new listing is not narrowed
            // by text meant for the previous one.
            if (FilterBox.Text.Length > 0) FilterBox.Text = string.Empty;
            _listing = "steam";
            Show(rows);
            _searchNote = Str.Get("Steam.Note", games.Count, Format.Bytes(shown), drive, games.Count(g => g.Idle));
            WarnText.Text = _searchNote;
        }
        catch (ServiceException ex)
        {
            if (!await ExplainIfReadingAsync(ex)) WarnText.Text = ex.Message;
        }
        catch (Exception ex)
        {
            App.Warn("Steam listing", ex);
        }
    }

    private void OnUninstallThroughSteamClicked(object sender, RoutedEventArgs e)
    {
        // Only rows built from a Steam game carry a positive app id; any other row does nothing
        // here.
        if (_rightTapped is not { SteamAppId: > 0 } node) return;
        App.Note($"Steam: uninstall asked for app {node.SteamAppId} ({node.Name})");
        if (Steam.Uninstall(node.SteamAppId))
            Say(Str.Get("Steam.Opened", node.Name));
    }

    // The drive's space grouped by each file's owner, with the places each
    // owner holds listed under it.
    private async Task ShowOwnersAsync()
    {
        if (_client is null || _drive == '\0') return;
        // The Pro check comes before the drive is captured, so a purchase prompt that changes
        // nothing leaves the listing untouched.
        if (!await RequireProAsync("owners")) return;
        var drive = _drive;
        try
        {
            var owners = await _client.OwnersAsync(drive, 12);
            if (drive != _drive) return;
            if (owners.Count == 0)
            {
                WarnText.Text = _searchNote = Str.Get("Owners.NotHere", drive);
                return;
            }

            var total = Math.Max(owners.Sum(o => o.Allocated), 1L);
            var rows = new List<FolderNode>(owners.Count);
            foreach (var owner in owners)
            {
                var name = owner.Name.Length > 0 ? owner.Name : Str.Get("Owners.Unknown");
                if (owner.Orphaned) name = Str.Get("Owners.Orphaned", name);
                // A place's share is taken of its owner's bytes, not the drive's, so the bars
                // under an owner fill against that owner; floored at 1 for an owner with no bytes.
                var places = owner.Places.Select(p => new FolderNode(drive, p.Entry.NodeId, p.Path, p.Entry, Math.Max(owner.Allocated, 1))).ToList();
                rows.Add(FolderNode.Group(drive, name, places, total, owner.Allocated, owner.Files));
            }

            if (FilterBox.Text.Length > 0) FilterBox.Text = string.Empty;
            _listing = "owners";
            Show(rows);
            _ownerCount = owners.Count;
            _searchNote = Str.Get("Owners.Note", owners.Count, Format.Bytes(owners.Sum(o => o.Allocated)), drive);
            WarnText.Text = _searchNote;
            PaintRails();
        }
        catch (ServiceException ex)
        {
            if (!await ExplainIfReadingAsync(ex)) WarnText.Text = ex.Message;
        }
        catch (Exception ex) { App.Stay(ex); }
    }

    private async Task ShowCategoryAsync(Category category)
    {
        if (_client is null || _drive == '\0') return;
        var drive = _drive;
        var name = category switch
        {
            Category.Stale => "stale",
            Category.Empty => "empty",
            _ => "regenerable",
        };

        try
        {
            var result = await _client.CategoryAsync(drive, category, StaleCutoffFileTime());
            if (drive != _drive) return;
            // Floored at 1 so an empty result still gives every row a valid share of the total.
            var total = Math.Max(result.Hits.Sum(h => FolderNode.MeasureOf(h.Entry)), 1L);
            var nodes = result.Hits.Select(h => new FolderNode(drive, h.Entry.NodeId, h.Path, h.Entry, total)).ToList();
            var pin = category == Category.Stale ? Tint.Gold : Tint.Rust;
            foreach (var node in nodes) node.Pin(pin);
            if (FilterBox.Text.Length > 0) FilterBox.Text = string.Empty;
            _listing = "category:" + name;
            Show(nodes);
            _searchNote = result.Total == 0
                ? $"nothing {name} on {drive}:"
                : $"{Format.Bytes(result.Allocated)} {name} in {result.Total:N0} places  ·  {result.Scanned:N0} records in {result.Milliseconds:N0} ms  ·  "
                  + $"showing the largest {nodes.Count:N0}";
            WarnText.Text = _searchNote;
            // The rail counters for each category are kept from the full result, not from the rows
            // shown, which may be only the largest few.
            switch (category)
            {
                case Category.Stale: _staleBytes = result.Allocated; _staleCount = result.Total; break;
                case Category.Empty: _emptyCount = result.Total; break;
                default: _regenerableBytes = result.Allocated; _regenerableCount = result.Total; break;
            }
            PaintRails();
        }
        catch (ServiceException ex)
        {
            if (!await ExplainIfReadingAsync(ex)) WarnText.Text = ex.Message;
        }
        catch (Exception ex) { App.Stay(ex); }
    }

    private async void OnSaveViewClicked(object sender, RoutedEventArgs e)
    {
        if (_drive == '\0') return;
        var (kind, argument) = CurrentView();
        var suggested = SuggestedViewName(kind, argument);
        var box = new TextBox { Text = suggested, SelectionStart = 0, SelectionLength = suggested.Length };
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Dlg.SaveView"),
            Content = box,
            PrimaryButtonText = Str.Get("Btn.Save"),
            CloseButtonText = Str.Get("Btn.Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Root.RequestedTheme,
        };
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary) return;

        var name = box.Text.Trim();
        if (name.Length == 0) return;
        // Category and growth views are not tied to a drive and are saved with '*', so they run on
        // whichever drive is open.
        var drive = kind is "category" or "grew" ? '*' : _drive;
        SavedViews.Add(new SavedView(name, drive, kind, argument, SortKey(),
            FolderNode.Measure == Measure.Logical ? "logical" : "allocated"));
        PaintRails();
        Say("Saved “" + name + "”");
    }

    // What the address box is showing, as something that can be written down
    // and run again: a drive's whole argument is its root, a path is the path.
    private (string Kind, string Argument) CurrentView()
    {
        if (_listing.StartsWith("category:", StringComparison.Ordinal)) return ("category", _listing["category:".Length..]);
        if (_listing == "grew") return ("grew", string.Empty);
        if (_filter.Length > 0) return ("search", _filter);
        // A drive with no scope path is saved as its root, e.g. `C:\`, which holds a backslash and
        // so reopens as a folder drill.
        return ("folder", _scopePath.Length > 0 ? _scopePath : $"{_drive}:\\");
    }

    private string SuggestedViewName(string kind, string argument) => kind switch
    {
        "grew" => Str.Get("View.GrewThisWeek"),
        "category" => argument == "stale" ? Str.Get("View.BigUntouched") : Str.Get("View.BuildOutput"),
        "search" => argument,
        _ => Path.GetFileName(argument.TrimEnd('\\')) is { Length: > 0 } name ? name : $"{_drive}: drive",
    };

    private string SortKey() => _sort switch
    {
        SortBy.Files => "files",
        SortBy.Name => "name",
        SortBy.Modified => "modified",
        _ => "allocated",
    };

    // Sets the sort and checks the matching item in the Sort menu.
    private void SetSort(SortBy sort)
    {
        _sort = sort;
        SortLargest.IsChecked = sort == SortBy.Allocated;
        SortFiles.IsChecked = sort == SortBy.Files;
        SortName.IsChecked = sort == SortBy.Name;
        SortRecent.IsChecked = sort == SortBy.Modified;
    }

    // Running a view asks for the Pro it needs before the screen is changed,
    // so a cancelled offer leaves the listing as it was.
    private async void OnSavedViewClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: SavedView view }) return;
        if (!await RequireProAsync(string.Empty)) return;
        FolderMenu.Hide();
        DriveMenu.Hide();
        SortMenu.Hide();
        // A folder on another drive switches over first, and only while the list holds the drive.
        if (view.Kind == "folder" && view.Drive is >= 'A' and <= 'Z'
            && char.ToUpperInvariant(_drive) != char.ToUpperInvariant(view.Drive) && _volumes.Any(v => v.Drive == view.Drive))
            await OpenVolumeAsync(view.Drive);
        // The view runs as it was saved: with its sort, as SortKey wrote it, and its measure. Unknown
        // sort names fall back to smallest first.
        SetSort(view.Sort switch { "allocated" => SortBy.Allocated, "name" => SortBy.Name, "modified" => SortBy.Modified, "files" => SortBy.FilesFirst, _ => SortBy.Smallest });
        await SetMeasureAsync(view.Measure == "logical" ? Measure.Logical : Measure.Physical);
        switch (view.Kind)
        {
            // Only a saved letter from A to Z opens as a folder; '*' or a lowercase letter falls
            // through to the search below.
            case "folder" when view.Drive is >= 'A' and <= 'Z':
                // An argument without a backslash cannot be a path, so the drive's top level is
                // shown instead.
                if (view.Argument.Contains('\\'))
                    await RevealAsync(view.Argument);
                else
                    await ScopeToAsync(-1, $"{_drive}:\\");
                break;
            // An argument that does not parse as a Category also falls to the search case.
            case "category" when Enum.TryParse(view.Argument, true, out Category category):
                await ShowCategoryAsync(category);
                break;
            case "grew":
                await ShowGrewAsync();
                break;
            default:
                FilterBox.Text = view.Argument;
                break;
        }
    }

    // The baseline's day in words: a date, or a range of dates, when comparing
    // against chosen days, otherwise how many days ago it was.
    private string BaselineWhen()
    {
        if (FolderNode.Baseline is not { } baseline) return Str.Get("When.Nothing");
        if (_compareFrom is not null)
        {
            var from = baseline.Day.ToString("d MMM yyyy");
            return FolderNode.Until is { } until
                ? Str.Get("When.Range", from, until.Day.ToString("d MMM yyyy"))
                : from;
        }
        return baseline.Age switch
        {
            0 => Str.Get("When.Today"),
            1 => Str.Get("When.Yesterday"),
            var age => Str.Get("When.DaysAgo", age),
        };
    }

    // The needle's two ends. The older one is the day a compare asked for, or
    // failing that the history's own baseline; the newer one is, where a range
    // was picked, the report that closes it. A picked day that has no report
    // falls back to the history's baseline and the comparison is cleared.
    private void ApplyBaseline(char drive)
    {
        // A chosen day with no report on this drive gives null here, which is what clears the
        // comparison below.
        var baseline = _compareFrom is { } from ? History.On(drive, from) : null;
        var until = (_compareTo is { } to ? History.On(drive, to) : null);
        if (_compareFrom is not null && baseline is null)
        {
            _compareFrom = null;
            _compareTo = null;
            until = null;
        }

        FolderNode.Baseline = baseline ?? History.Baseline(drive);
        // The newer end is only kept when the older one came from a chosen day; the default
        // baseline is always compared against now.
        FolderNode.Until = baseline is null ? null : until;
        DeltaHead.Text = _compareFrom is not null
            ? FolderNode.Until is { } closing
                ? $"{FolderNode.Baseline.Day:d MMM}–{closing.Day:d MMM}".ToUpperInvariant()
                : $"Δ {FolderNode.Baseline.Day:d MMM}".ToUpperInvariant()
            : "Δ 7 D";
    }

    // Pick the two days a comparison is between: the older from the past days
    // that have a report, the newer either now or a later day with a report.
    // Reset goes back to the default baseline.
    private async void OnCompareClicked(object sender, RoutedEventArgs e)
    {
        if (_drive == '\0') return;
        if (!await RequireProAsync("history")) return;

        // Only days before today may be the older end, so there is always something newer to
        // compare with.
        var days = History.Available(_drive).Where(d => d.Date < DateTime.Now.Date).ToList();
        if (days.Count == 0)
        {
            await Tell(Str.Get("Hist.None"), Str.Get("Hist.NoneBody"));
            return;
        }
        days.Reverse(); // newest first

        var panel = new StackPanel { Width = 400, Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = Str.Get("Compare.Lede"), TextWrapping = TextWrapping.Wrap });
        var from = new ComboBox { Header = Str.Get("Compare.From"), HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var d in days) from.Items.Add(d.ToString("D"));
        var chosen = _compareFrom ?? FolderNode.Baseline?.Day;
        // A previously chosen day that is no longer listed gives -1 from FindIndex, clamped to the
        // newest day.
        from.SelectedIndex = chosen is { } c ? Math.Max(0, days.FindIndex(d => d == c.Date)) : 0;
        panel.Children.Add(from);

        var to = new ComboBox { Header = Str.Get("Compare.To"), HorizontalAlignment = HorizontalAlignment.Stretch };
        var later = new List<DateTime>();
        void Later()
        {
            int start = from.SelectedIndex, lastSelected = to.SelectedIndex;
            // Rebuilt whenever the older day changes, so the newer list only ever holds days after
            // it.
            later = History.Available(_drive).Where(d => d.Date > days[start].Date).ToList();
            to.Items.Clear();
            to.Items.Add(Str.Get("Compare.ToNow"));
            foreach (var d in later) to.Items.Add(d.ToString("D"));
            // Index 0 is "now", so valid earlier picks run from 0 to later.Count; anything else
            // resets to now.
            to.SelectedIndex = lastSelected >= 0 && lastSelected <= later.Count ? lastSelected : 0;
        }
        Later();
        panel.Children.Add(to);
        from.SelectionChanged += (_, _) => Later();

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Compare.Title"),
            Content = panel,
            PrimaryButtonText = Str.Get("Compare.Go"),
            SecondaryButtonText = _compareFrom is not null ? Str.Get("Compare.Reset") : null,
            CloseButtonText = Str.Get("Btn.Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Root.RequestedTheme,
        };
        var answer = await ShowDialogAsync(dialog);
        if (answer == ContentDialogResult.None) return;

        if (answer == ContentDialogResult.Primary)
        {
            _compareFrom = days[Math.Max(0, from.SelectedIndex)];
            // The newer list is offset by one for the "now" item; index 0 or an index past the
            // list means now.
            _compareTo = to.SelectedIndex > 0 && to.SelectedIndex - 1 < later.Count
                ? later[to.SelectedIndex - 1]
                : null;
            App.Note($"Compare: {_drive}: from {_compareFrom:yyyy-MM-dd} to {_compareTo?.ToString("yyyy-MM-dd") ?? "now"}");
        }
        else
        {
            _compareFrom = null;
            _compareTo = null;
            App.Note($"Compare: {_drive}: back to the 7-day rule");
        }
        // The rows are drawn again against the new pair of days.
        History.Forget();
        ApplyBaseline(_drive);
        foreach (var node in Flatten()) node.RefreshDelta();
        await LoadHistoryAsync(_drive);
        if (_listing == "grew") await ShowGrewAsync();
    }

    private async Task LoadHistoryAsync(char drive)
    {
        if (_client is null) return;
        try
        {
            // Folders of at least 64 MiB, at most 4,000, make up both today's snapshot and the
            // growth totals.
            var large = await _client.CategoryAsync(drive, Category.Large, 64L * 1024 * 1024, 4_000);
            if (drive != _drive) return;
            // At most one snapshot is taken per drive per day; later opens only reuse it.
            if (!History.HasToday(drive))
                History.Take(drive, large.Hits.Select(h => new Was(h.Entry.PathHash, h.Entry.Allocated, h.Path)));
            ApplyBaseline(drive);
            Weigh(large, FolderNode.Baseline);
            foreach (var node in Flatten()) node.RefreshDelta();
            PaintRails();
        }
        catch (ServiceException) { /* history is decoration; the tree does not need it */ }
        catch (Exception ex) { App.Stay(ex); }
    }

    // What has grown since the baseline, taken from the same query the drive
    // opened with: that sweep already covers every place big enough to show
    // its growth, and no second one is spent asking again. Only the roots of
    // the growth are kept, so a folder whose parent is on the list is counted
    // inside the parent's bytes and not a second time.
    //
    // `until` is the newer edge when the needle is a range: growth is then what
    // it read at `until` less what it read at the baseline, and a folder the
    // newer report never kept is left alone rather than counted as gone.
    private static List<(SearchHit Hit, long Since)> Grown(CategoryResult large, Snapshot baseline, Snapshot until = null)
    {
        var grown = new List<(SearchHit Hit, long Since)>();
        // A baseline taken today has nothing to compare, so no growth is reported.
        if (baseline is null || baseline.Age == 0) return grown;
        foreach (var hit in large.Hits)
        {
            if (hit.Path.TrimEnd('\\').Length <= 2) continue; // the volume itself; there is no folder
            long before = hit.Entry.Allocated;
            if (until is not null)
            {
                // With a newer edge, a folder that report did not keep is skipped rather than
                // counted as gone.
                if (History.Then(until, hit.Entry.PathHash) is not { } shown) continue;
                before = shown;
            }
            if (History.Since(baseline, hit.Entry.PathHash, before) is { } since && since > 0)
                grown.Add((hit, since));
        }

        // A grown folder with a grown folder anywhere above it is already in
        // that one's bytes, so only the outermost are kept. The path is walked
        // up one folder at a time, stopping at the volume root.
        var named = new HashSet<string>(grown.Select(g => g.Hit.Path.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        var rows = new List<(SearchHit Hit, long Since)>(grown.Count);
        foreach (var g in grown)
        {
            var chain = g.Hit.Path.TrimEnd('\\');
            bool covered = false;
            // The walk is capped at 512 steps as a guard against a path that never shortens.
            for (int up = 0; up < 512; up++)
            {
                int cut = chain.LastIndexOf('\\');
                if (cut < 0) break;
                // Near the root the parent becomes the two-character volume, e.g. `C:\Games` gives
                // `C:`, which matches the trimmed root form used in the set.
                chain = cut <= 2 ? chain[..2] : chain[..cut];
                if (named.Contains(chain)) { covered = true; break; }
                if (cut <= 2) break; // the enclosing folder is the volume root
            }
            if (!covered) rows.Add(g);
        }
        // Largest growth first.
        rows.Sort((a, b) => b.Since.CompareTo(a.Since));
        return rows;
    }

    // Totals what has grown against the baseline, up to the compare's newer
    // day where one was picked.
    private void Weigh(CategoryResult large, Snapshot baseline)
    {
        var grown = Grown(large, baseline, FolderNode.Until);
        _grewBytes = grown.Sum(g => g.Since);
        _grewCount = grown.Count;
    }
}
