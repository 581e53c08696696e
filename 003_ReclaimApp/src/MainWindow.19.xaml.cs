/*
 * Handles several main-window actions: forgetting a saved view, finding look-alike photos and
 * videos on the current drive, changing the sort order, staging duplicate copies and switching
 * view tabs. The handlers share the connected client, the selected drive, the last duplicate
 * result and the saved-view and staged collections. After changing any of these, they repaint the
 * rails or the listing. The media search lists files page by page, looks at each one within a time
 * budget, groups them into sets and shows the sets as folder nodes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Reclaim.Ipc;
using System.Diagnostics;

namespace Reclaim.App;

public sealed partial class MainWindow
{
    // ---------- Saved views ----------

    /// <summary>Right-click on a saved view offers to forget it; nothing goes until the user says so.</summary>
    private async void OnSavedViewRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // The view's name travels in the element's Tag, and a sender without a string tag is
        // ignored.
        if ((sender as FrameworkElement)?.Tag is not string name)
            return;

        // Marking the event handled stops the right-tap from bubbling to parent handlers.
        e.Handled = true;

        // The Close button is the default, so pressing Enter keeps the view.
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Dlg.ForgetView", name),
            Content = Str.Get("Dlg.ForgetViewBody"),
            PrimaryButtonText = Str.Get("Btn.ForgetIt"),
            CloseButtonText = Str.Get("Btn.KeepIt"),
            DefaultButton = ContentDialogButton.Close,
            RequestedTheme = Root.RequestedTheme,
        };

        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary)
            return;

        SavedViews.Remove(name);
        // Repaints after the removal so the rail no longer lists the forgotten view.
        PaintRails();
    }

    // ---------- Pro: similar media ----------

    /// <summary>Looks at the drive's photos and videos and lists the sets that look alike. The
    /// first of each set is the one to keep; the rest are what could be freed.</summary>
    private async void FindSimilarMedia()
    {
        if (_client is null || _drive == 0)
            return;

        if (!await RequireProAsync("duplicates", string.Empty))
            return;

        // Keeps a snapshot of the drive, so the later checks against _drive can drop the results
        // if the user switches drives mid-scan.
        var drive = _drive;
        // The clock starts before listing, so the time spent listing counts against this
        // five-minute budget too.
        var budget = TimeSpan.FromMinutes(5);
        using var busy = Working();

        var clock = Stopwatch.StartNew();
        var hits = new List<(SearchHit Hit, bool IsVideo)>();
        var candidates = 0;

        try
        {
            var extensions = Media.Photo.Concat(Media.Video).ToList();
            // The limit is checked only before each page, so hits can overshoot it: after four
            // pages there are 16384, and the fifth page brings the total to 20480.
            for (var offset = 0; hits.Count < 20000; offset += 4096)
            {
                var (total, page) = await _client.ListByExtensionAsync(drive, extensions, 65536L, offset, 4096, default);
                // Keeps the latest total so it can later be compared with how many hits were
                // gathered.
                candidates = total;

                foreach (var hit in page)
                {
                    // A file counts as a video when its path ends with a video extension, ignoring
                    // case.
                    var isVideo = Media.Video.Any(x => hit.Path.EndsWith(x, StringComparison.OrdinalIgnoreCase));
                    hits.Add((hit, isVideo));
                }

                if (drive != _drive)
                    return;

                // A short page is the last page.
                if (page.Count < 4096 || total == 0)
                    break;
            }
        }
        catch (ServiceException ex)
        {
            Say(ex.Message);
            return;
        }

        // A total of zero means the drive has no matching files at all.
        if (candidates == 0)
        {
            await Tell(Str.Get("Media.None"), Str.Get("Media.NoneBody", drive));
            return;
        }

        var looks = new List<Media.Look>(hits.Count);
        // The result is already capped if listing stopped early, for example 25000 candidates but
        // 20480 hits.
        var capped = hits.Count < candidates;
        var looked = 0;
        var skipped = 0;

        foreach (var (hit, isVideo) in hits)
        {
            // The budget is checked before each file, so one slow look can run past five minutes.
            if (clock.Elapsed > budget)
            {
                capped = true;
                break;
            }

            // Failed looks are still kept but counted as skipped.
            var look = await Media.LookAsync(hit.Path, hit.Entry.Allocated, isVideo);
            looks.Add(look);
            if (!look.Ok)
                skipped++;

            // Reports progress once every 50 files.
            if (++looked % 50 == 0)
                Say(Str.Get("Media.Looking", looked, hits.Count));

            if (drive != _drive)
                return;
        }

        var sets = Media.Group(looks);
        clock.Stop();

        App.Note($"Similar media on {drive}: {candidates} candidates, {looked} looked at, {skipped} skipped, {sets.Count} sets in {clock.Elapsed.TotalSeconds:F1} s");
        foreach (var set in sets.Take(40))
            App.Note($"  set of {set.Count}: {string.Join(" | ", set.Take(4).Select(l => l.Path))}{(set.Count > 4 ? " | …" : "")}");

        if (sets.Count == 0)
        {
            await Tell(Str.Get("Media.NoSets"), Str.Get("Media.NoSetsBody", looked, skipped));
            Say(string.Empty);
            return;
        }

        // Maps each look back to its listing entry by path, ignoring case.
        var byPath = hits.ToDictionary(f => f.Hit.Path, f => f.Hit, StringComparer.OrdinalIgnoreCase);
        // The total bytes across all sets, held at one or more so it is never zero.
        var scale = Math.Max(sets.Sum(set => set.Sum(l => l.Bytes)), 1L);
        var groups = new List<FolderNode>(sets.Count);
        long spare = 0;

        foreach (var set in sets)
        {
            var nodes = new List<FolderNode>(set.Count);
            var setBytes = set.Sum(l => l.Bytes);

            for (var i = 0; i < set.Count; i++)
            {
                var look = set[i];
                if (!byPath.TryGetValue(look.Path, out var hit))
                    continue;

                var node = new FolderNode(drive, hit.Entry.NodeId, look.Path, hit.Entry, Math.Max(setBytes, 1L));
                // Durations of an hour or more show as h:mm:ss, such as 1:05:03, and shorter ones
                // as m:ss, such as 4:07.
                var what = look.IsVideo
                    ? Str.Get("Media.Video", look.Duration.ToString(look.Duration.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss"), look.Width, look.Height)
                    : Str.Get("Media.Photo", look.Width, look.Height);
                // The first item in a set is labelled as the one to keep, and every later item as
                // a copy.
                node.Tip = i == 0 ? Str.Get("Media.Keep", what) : Str.Get("Media.Copy", what);
                nodes.Add(node);

                // Only copies found in the listing add to the total that could be freed.
                if (i > 0)
                    spare += look.Bytes;
            }

            // A set is shown only if at least two of its items matched listing entries.
            if (nodes.Count >= 2)
            {
                var extra = Format.Bytes(set.Skip(1).Sum(l => l.Bytes));
                var label = set[0].IsVideo
                    ? Str.Get("Media.SetVideo", nodes.Count, extra)
                    : Str.Get("Media.SetPhoto", nodes.Count, extra);
                groups.Add(FolderNode.Group(drive, label, nodes, scale, setBytes, nodes.Count));
            }
        }

        // Clears any filter text before the groups are shown.
        if (FilterBox.Text.Length > 0)
            FilterBox.Text = string.Empty;

        _listing = "media";
        Show(groups);
        _searchNote = Str.Get("Media.Note", groups.Count, Format.Bytes(spare), looked, drive)
                      + (capped ? "  ·  " + Str.Get("Media.Capped") : "");
        WarnText.Text = _searchNote;
    }

    // ---------- Sorting and views ----------

    private async void OnSortClick(object sender, RoutedEventArgs e)
    {
        // A missing or unknown tag falls back to sorting by size.
        var sort = ((sender as FrameworkElement)?.Tag as string) switch
        {
            "files" => SortBy.Files,
            "name" => SortBy.Name,
            "modified" => SortBy.Modified,
            _ => SortBy.Size,
        };

        if (sort == _sort)
            return;

        SetSort(sort);

        // The new sort is stored even when no drive is open, but the root is reloaded only when
        // one is.
        if (_client is null || _drive == 0)
            return;

        await ShowRootAsync();
    }

    // ---------- Duplicates: staging ----------

    /// <summary>Stages every copy in a duplicate set but the one kept. Pro only.</summary>
    private async void OnStageDuplicatesClick(object sender, RoutedEventArgs e)
    {
        // The Tag carries the index of the duplicate group.
        if ((sender as FrameworkElement)?.Tag is not int index)
            return;

        var result = _duplicates;
        // Acts only on a duplicate scan that has finished.
        if (result is null || !result.Done)
            return;

        if (index < 0 || index >= result.Groups.Count)
            return;

        var set = DuplicateSet.From(result.Groups[index], index);
        var size = result.Groups[index].Size;
        var staged = 0;

        if (!Licence.IsPro)
        {
            _duplicatesDialog?.Hide();
            // The detail names the bytes at stake, which is the group size times the number of
            // extra copies, so three copies of 10 MB give 30 MB.
            if (!await RequireProAsync("stage", Str.Get("Pro.Detail.Stage", Format.Bytes(size * set.Extra.Count()))))
                return;
        }

        foreach (var copy in set.Extra)
        {
            // Each extra copy is staged with the group's size and a reason naming the kept path.
            Staged.Add(new StagedItem(_drive, copy.Path, size, 1, false, Str.Get("Stage.DuplicateOf", set.Keep.Path), DateTime.UtcNow));
            staged++;
        }

        PaintRails();
        App.Note($"Staged {staged} duplicate copies of {set.Keep.Path}");
        Say($"Staged {staged:N0} {(staged == 1 ? "copy" : "copies")}, keeping {set.Keep.Path}.");
    }

    private void OnViewTabClick(object sender, RoutedEventArgs e)
    {
        // A missing tag defaults to the tree view.
        var view = (sender as FrameworkElement)?.Tag as string ?? "tree";
        if (view == _view)
            return;

        ShowPane(view);
        Settings.View = view;

        // Every node refreshes its chrome so that it matches the newly chosen view.
        foreach (var node in Flatten())
            node.RefreshChrome();
    }
}
