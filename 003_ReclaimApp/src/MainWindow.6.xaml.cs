using System.Collections.ObjectModel;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Reclaim.Ipc;
using WinRT.Interop;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    // Findings
    /// <summary>
    /// Put what the service found in the panel and show it.
    /// </summary>
    private void PaintFindings()
    {
        FindingsList.ItemsSource = _findings.Select(f => Finding.From(f, FolderNode.Measure)).ToList();
        FindingsPane.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Clicking a finding does not delete anything. It puts the finding's pattern in the filter,
    /// so the tree points at the folders behind it.
    /// </summary>
    private void OnFindingClicked(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not string pattern) return;

        FilterBox.Text = pattern;
        FilterBox.Focus(FocusState.Programmatic);
    }
    private async Task ShowGrewAsync()
    {
        if (_client is null || _drive == '\0') return;

        var baseline = FolderNode.Baseline;
        // An age of zero or less is treated as having no earlier snapshot, so there is nothing to
        // compare growth against.
        if (baseline is null || baseline.Age <= 0)
        {
            await Tell(Str.Get("Hist.None"), Str.Get("Hist.NoneBody"));
            return;
        }

        var drive = _drive;

        try
        {
            // The 64 MiB floor here must match the floor quoted in the no-growth message and the
            // search note below, or the text would misstate what was left out.
            var growers = await _client.CategoryAsync(drive, Category.Grew,
                                                      floor: 64L * 1024 * 1024, take: 4000);
            // The drive can change while the service call is awaited; a result for a drive no
            // longer shown is dropped rather than painted over the current one.
            if (drive != _drive) return;

            var grown = Grown(growers, baseline, FolderNode.Until);

            _grewBytes = grown.Sum(g => g.Since);
            _grewCount = grown.Count;
            PaintRails();

            if (grown.Count == 0)
            {
                await Tell(Str.Get("Hist.NoGrowth", BaselineWhen()),
                           Str.Get("Hist.NoGrowthBody", Format.Bytes(64L * 1024 * 1024)));
                return;
            }

            // Bars are relative to the grown folders themselves, measured against the index.
            var total = Math.Max(grown.Sum(g => FolderNode.MeasureOf(g.Hit.Entry)), 1L);
            var rows = grown.Select(g => new FolderNode(drive, g.Hit.Entry.NodeId, g.Hit.Path, g.Hit.Entry, total)).ToList();

            // A filter narrows WHAT is on screen only, never what is staged or what was seen.
            // Leaving it around makes this list a subset of itself: it filters on names, these
            // folders are different names, and the tree stands up empty under a heading that
            // says folders grew. Clear it, then show the real thing.
            if (FilterBox.Text.Length > 0) FilterBox.Text = string.Empty;

            _listing = "grew";
            Show(rows);
            _searchNote = $"{Format.Bytes(_grewBytes)} gained in {grown.Count:N0} folders  ·  "
                        + $"since {BaselineWhen()}  ·  folders over {Format.Bytes(64L * 1024 * 1024)} only";
            WarnText.Text = _searchNote;
        }
        catch (ServiceException ex)
        {
            // A ServiceException reaches the warning line only when ExplainIfReadingAsync has not
            // already explained it.
            if (!await ExplainIfReadingAsync(ex)) WarnText.Text = ex.Message;
        }
        catch (Exception ex)
        {
            WarnText.Text = ex.Message;
        }
    }

    private void RefreshQuarantine()
    {
        try
        {
            // Any failure reading the quarantine zeroes all three totals together, so the rails
            // never mix fresh and stale counts.
            var batches = Quarantine.Batches(_volumes.Select(v => v.Drive));
            _heldBytes   = batches.Sum(b => b.Bytes);
            _heldCount   = batches.Count;
            _heldExpired = batches.Count(b => b.Expired);
        }
        catch (Exception)
        {
            _heldBytes = 0;
            _heldCount = 0;
            _heldExpired = 0;
        }
    }
    private async void OnStageClicked(object sender, RoutedEventArgs e)
    {
        var byRightTap = _rightTapped;
        // A right-tapped row that is not part of the selection is staged alone; otherwise the
        // outermost selected rows are staged, so a right tap inside a selection acts on the whole
        // selection.
        var rows = byRightTap is not null && !byRightTap.IsSelected
            ? [byRightTap]
            : Outermost();

        await StageAsync(rows, Str.Get("Stage.FromTree"));
    }

    private async void OnStageSelected(object sender, RoutedEventArgs e)
    {
        await StageAsync(Outermost(), Str.Get("Stage.FromTree"));
    }

    private async Task StageAsync(IReadOnlyList<FolderNode> rows, string why)
    {
        if (_client is null || rows.Count == 0) return;
        // The size quoted in the Pro prompt is the sum of the rows as measured in the tree, before
        // any row is refused.
        if (!await RequireProAsync("stage", Str.Get("Pro.Detail.Stage", Format.Bytes(rows.Sum(r => r.Measured))))) return;

        var added = 0;
        var refused = new List<string>();

        foreach (var row in rows)
        {
            if (!row.Selectable)
            {
                refused.Add(row.Name + " — not something on the disk");
                continue;
            }

            string path;
            try
            {
                // The path is fetched from the service for each row instead of being taken from
                // the row, so a node that left the index is refused rather than staged under an
                // old name.
                path = await _client.GetPathAsync(row.Drive, row.NodeId);
            }
            catch (ServiceException)
            {
                refused.Add(row.Name + " — no longer in the index");
                continue;
            }

            var verdict = Deletion.Assess(path, row.IsGroup);
            if (verdict.Risk == DeleteRisk.Refuse)
            {
                refused.Add(path + " — " + verdict.Reason);
                continue;
            }

            // Rows refused above are reported but never stop the loop; each row is judged on its
            // own.
            Staged.Add(new StagedItem(row.Drive, path, row.Measured, row.Files, row.IsDirectory, why, DateTime.UtcNow));
            added++;
        }

        PaintRails();

        if (added > 0)
            Say($"Staged {added:N0} {(added == 1 ? "item" : "items")}  ·  {Format.Bytes(Staged.Bytes)} waiting in the manifest.");

        if (refused.Count > 0)
            await Tell(Str.Get("Stage.SomeRefused"), string.Join("\n\n", refused));
    }

    private void OnUnstageClicked(object sender, RoutedEventArgs e)
    {
        var path = (sender as FrameworkElement)?.Tag as string;
        if (path is null) return;

        Staged.Remove(path);
        // The dialog's visible list is kept in step with Staged; when no manifest dialog is open,
        // _manifest is null and only Staged changes.
        _manifest?.Remove(_manifest.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase)));
        PaintRails();
    }

    // Manifest

    private async Task ShowManifestAsync()
    {
        if (Staged.Count == 0)
        {
            await Tell(Str.Get("Stage.Empty"), Str.Get("Stage.EmptyBody"));
            return;
        }

        // A folder already in the manifest is measured once, in that folder's row, so the rows
        // the user sees are the outermost only. The count beside them says how many folders are
        // really covered, so the total above still accounts for everything.
        _manifest = new(Staged.Outermost());

        // Example: 5 staged paths of which 2 lie inside another staged folder gives 3 rows and "2
        // inside another".
        var inside = Staged.Count - _manifest.Count;

        var list = new ItemsControl
        {
            ItemsSource  = _manifest,
            ItemTemplate = (DataTemplate)Root.Resources["StagedItemTemplate"],
        };

        var manifest = new StackPanel { Spacing = 10 };

        manifest.Children.Add(new TextBlock
        {
            Text       = $"{_manifest.Count:N0} {(_manifest.Count == 1 ? "item" : "items")}  ·  {Format.Bytes(Staged.Bytes)}"
                       + (inside > 0 ? $"  ·  {inside:N0} inside another" : string.Empty),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        });

        manifest.Children.Add(new TextBlock
        {
            Text = Str.Get("Stage.QuarantineNote", 14),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
        });

        manifest.Children.Add(new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
            MaxHeight = 360,
        });

        var dialog = new ContentDialog
        {
            XamlRoot           = Root.XamlRoot,
            Title              = Str.Get("Dlg.Staged"),
            Content            = manifest,
            PrimaryButtonText   = Str.Get("Btn.Quarantine"),
            SecondaryButtonText = Str.Get("Btn.UnstageAll"),
            CloseButtonText     = Str.Get("Btn.Close"),
            DefaultButton      = ContentDialogButton.Primary,
            RequestedTheme     = Root.RequestedTheme,
        };

        var choice = await ShowDialogAsync(dialog);
        // The list is dropped as soon as the dialog closes, so unstage clicks after this no longer
        // touch a dialog list.
        _manifest = null;
        if (choice == ContentDialogResult.Secondary)
        {
            App.Note("Unstaged everything from the manifest");
            Staged.Clear();
            PaintRails();
            Say(Str.Get("Stage.UnstagedAll"));
        }
        else if (choice == ContentDialogResult.Primary)
        {
            await CommitAsync();
        }
    }

    /// <summary>
    /// Move the staged manifest into the 14-day quarantine folder on its own volume, one batch per
    /// volume. This never prompts: the manifest is the consent, the quarantine is the undo.
    /// </summary>
    private async Task CommitAsync()
    {
        if (_client is null) return;

        var refused = new List<string>();
        var going = new List<StagedItem>();

        // Only the outermost staged items are moved; anything inside them travels with its parent
        // folder.
        foreach (var item in Staged.Outermost())
        {
            // Items that vanished since staging are reported as refused, not as failures, so they
            // never reach Quarantine.Hold.
            if (!Directory.Exists(item.Path) && !File.Exists(item.Path))
            {
                refused.Add(item.Path + " — it is not there any more");
                continue;
            }

            // Assess again, so the hold area is safe even if staging was bypassed or something
            // manually added a manifest row.
            var verdict = Deletion.Assess(item.Path, isGroup: false);
            if (verdict.Risk == DeleteRisk.Refuse)
            {
                refused.Add(item.Path + " — " + verdict.Reason);
                continue;
            }

            going.Add(item);
        }

        if (going.Count == 0)
        {
            await Tell(Str.Get("Quar.NothingMoved"), refused.Count > 0
                ? string.Join("\n\n", refused)
                : Str.Get("Quar.ManifestEmpty"));
            return;
        }

        var failures = new List<string>();
        var left = new List<string>();
        var moved = 0;
        var held = 0L;
        var now = DateTime.UtcNow;

        // Grouping is by upper-cased drive letter so "c" and "C" land in one batch per volume.
        foreach (var group in going.GroupBy(i => char.ToUpperInvariant(i.Drive)))
        {
            // A volume that cannot hold a batch adds its refusal and the other volumes still go
            // ahead.
            if (!Quarantine.CanHold(group.Key, out var refusal))
            {
                failures.Add(refusal);
                continue;
            }

            // All batches of this commit share one timestamp taken before the loop.
            var result = await Task.Run(() => Quarantine.Hold(group.Key, group.ToList(), now));
            moved += result.Moved;
            held += result.Bytes;
            failures.AddRange(result.Failures);

            // When nothing on the volume moved, its items stay staged so the user can try again.
            if (result.Moved <= 0) continue;

            foreach (var item in group)
            {
                // An item leaves the manifest once its volume moved anything, even if this
                // particular item is still in place; only items truly gone from their old path are
                // forgotten by the index and dropped from the tree.
                Staged.Remove(item.Path);

                // Nothing at the old path any more, so the index forgets it too.
                if (!File.Exists(item.Path) && !Directory.Exists(item.Path))
                {
                    await ForgetAsync(group.Key, item.Path);
                    left.Add(item.Path);
                }
            }
        }

        App.Note($"Quarantine: moved {moved} of {going.Count} staged items ({held:N0} bytes), "
               + $"{refused.Count} refused, {failures.Count} failed");

        RefreshQuarantine();
        PaintRails();

        if (moved > 0)
        {
            RemoveByPath(left);
            ClearSelection();
            // Refreshes in the next 4 seconds are marked as settling while the moved items finish
            // leaving the index.
            _settleUntil = DateTime.UtcNow.AddSeconds(4);
            await RefreshVisibleAsync();
        }

        if (failures.Count > 0 || refused.Count > 0)
        {
            await Tell(
                moved > 0 ? Str.Get("Quar.SomeNotMoved") : Str.Get("Quar.NoneMoved"),
                string.Join("\n\n", failures.Concat(refused)));
            return;
        }

        Say($"Quarantined {moved:N0} {(moved == 1 ? "item" : "items")}  ·  {Format.Bytes(held)} held, "
          + "and still on the disk until it is purged.");
    }

    // Quarantine

    /// <summary>
    /// Show every batch the quarantine holds on the known volumes, or say that it is empty.
    /// </summary>
    private async Task ShowQuarantineAsync()
    {
        RefreshQuarantine();
        // Batches are read a second time here after RefreshQuarantine has read them once for the
        // rails.
        var batches = Quarantine.Batches(_volumes.Select(v => v.Drive));
        if (batches.Count == 0)
        {
            await Tell(Str.Get("Quar.Empty"), Str.Get("Quar.EmptyBody", 14));
            return;
        }

        _batches = new ObservableCollection<Batch>(batches);

        var root = new StackPanel { Spacing = 10 };
        root.Children.Add(new TextBlock
        {
            Text = Str.Get(batches.Count == 1 ? "Quar.Header.One" : "Quar.Header.Many",
                           Format.Bytes(batches.Sum(b => b.Bytes)), batches.Count),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });

        var body = new ScrollViewer
        {
            // A column of expandable cards grows without bound once several batches are open at
            // once, and the buttons for "close" sit at the bottom. The dialog's own height is not
            // enough protection, so give the inside a ceiling and scroll rather than push the
            // action row off screen.
            Content = new ItemsControl
            {
                ItemsSource  = _batches,
                ItemTemplate = (DataTemplate)Root.Resources["BatchTemplate"],
            },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
            MaxHeight = 380,
        };
        root.Children.Add(body);

        var dialog = new ContentDialog
        {
            XamlRoot           = Root.XamlRoot,
            Title              = Str.Get("Btn.Quarantine"),
            Content            = root,
            CloseButtonText     = Str.Get("Btn.Close"),
            DefaultButton      = ContentDialogButton.Close,
            RequestedTheme     = Root.RequestedTheme,
        };

        // The open dialog and its batch list are kept in fields and cleared in finally, so other
        // handlers only see them while the dialog is up.
        _quarantineDialog = dialog;
        try { await ShowDialogAsync(dialog); }
        finally
        {
            _quarantineDialog = null;
            _batches = null;
        }
    }

    /// <summary>
    /// Show the duplicate sets once a finished scan has found some, and start or follow the scan
    /// otherwise. Pro.
    /// </summary>
    private async void OnDuplicatesClicked(object sender, RoutedEventArgs e)
    {
        if (_client is null || _drive == '\0') return;

        if (_volumeState == IndexState.Reading)
        {
            await ExplainReadingAsync(sender as Button);
            return;
        }

        if (!await RequireProAsync("duplicates")) return;

        var result = _duplicates;
        // Finished results with at least one set are shown straight away; a finished result with
        // no sets starts a new scan.
        if (result is not null && result.Done && (result.Groups?.Count ?? 0) > 0)
        {
            await ShowDuplicatesAsync(result);
            return;
        }

        // One poll loop at a time; a second click while polling does nothing.
        if (_duplicatesPolling) return;
        await PollDuplicatesAsync();
    }

    private async Task PollDuplicatesAsync()
    {
        var drive = _drive;
        _duplicatesPolling = true;
        DuplicatesButton.IsEnabled = false;
        DuplicatesProgress.Visibility = Visibility.Visible;

        try
        {
            while (true)
            {
                var result = await _client.DuplicatesAsync(drive, DuplicatesFloor);
                // A drive switch mid-scan ends polling without storing the result for the new
                // drive; finally still re-enables the button, and the check below then shows
                // nothing new.
                if (drive != _drive) return;

                _duplicates = result;
                // Linked sets are forgotten on every poll, so sets linked earlier show again once
                // a scan reports them.
                _linkedSets.Clear();   // a finished scan may have found these copies again
                PaintDuplicates(result);

                if (!result.Running) break;

                // The service is polled every 500 ms until it reports the scan is no longer
                // running.
                await Task.Delay(500);
            }
        }
        catch (ServiceException ex)
        {
            DuplicatesDetail.Text = ex.Message;
        }
        catch (Exception)
        {
            // The host went away. Nothing to say about it here.
        }
        finally
        {
            _duplicatesPolling = false;
            DuplicatesButton.IsEnabled = true;
            DuplicatesProgress.Visibility = Visibility.Collapsed;
        }

        // The last poll is the one that brings the groups, so reach it once after the loop ends
        // rather than guessing which iteration would have seen them.
        var done = _duplicates;
        // This also runs after an exception or a drive switch, using whatever _duplicates last
        // held.
        if (done is not null && done.Done && (done.Groups?.Count ?? 0) > 0)
            await ShowDuplicatesAsync(done);
    }

    private void PaintDuplicates(Reclaim.Ipc.DuplicatesResult result)
    {
        if (result.Running)
        {
            DuplicatesAmount.Text = $"{result.Progress * 100:F0}%";
            DuplicatesDetail.Text = result.FilesToRead > 0
                ? $"{result.FilesRead:N0} of {result.FilesToRead:N0} files opened  ·  {Format.Bytes(result.BytesRead)} read"
                : $"Looking for files that share a size, out of {result.FilesConsidered:N0}.";
            // Indeterminate until there is a denominator to divide by, which is the honest thing to
            // show while sizes are still being grouped.
            DuplicatesProgress.IsIndeterminate = result.FilesToRead == 0;
            // Progress is a 0 to 1 fraction; the bar and the percent text both scale it to 0 to
            // 100.
            DuplicatesProgress.Value           = result.Progress * 100;
            return;
        }

        if (result.State == Reclaim.Ipc.DuplicateState.Err)
        {
            DuplicatesAmount.Text = "—";
            DuplicatesDetail.Text = result.Message;
            return;
        }

        DuplicatesAmount.Text = Format.Bytes(result.Wasted);

        // Say when the read budget stopped the scan, because then this number is a floor and the
        // user should know they can look for more.
        var budget = result.BudgetSpent ? "  ·  read budget spent, so this is a floor" : string.Empty;
        DuplicatesDetail.Text = result.GroupsFound == 0
            ? $"Nothing identical over {Format.Bytes(result.MinBytes)} on {_drive}:."
            : $"{result.GroupsFound:N0} sets of identical files over {Format.Bytes(result.MinBytes)}. "
              + $"{Format.Bytes(result.BytesRead)} read in {result.Milliseconds / 1000.0:F1} s.{budget}";

        DuplicatesButton.Content = Str.Get(result.GroupsFound == 0 ? "Dup.LookAgain" : "Dup.ShowSets");

        PaintRails();
    }

    private async Task ShowDuplicatesAsync(Reclaim.Ipc.DuplicatesResult result)
    {
        // Sets already linked are left out.
        var rows = result.Groups!
            .Select((group, i) => DuplicateSet.From(group, i))
            .Where(set => !_linkedSets.Contains(set.Key))
            .ToList();

        var list = new ItemsControl
        {
            ItemsSource  = rows,
            ItemTemplate = (DataTemplate)Root.Resources["DuplicateSetTemplate"],
        };
        var content = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode        = ScrollMode.Disabled,
            MaxHeight                   = 460,
        };

        var dialog = new ContentDialog
        {
            XamlRoot           = Root.XamlRoot,
            Title              = $"{Format.Bytes(result.Wasted)} in duplicate files on {_drive}:",
            Content            = content,
            CloseButtonText     = Str.Get("Btn.Close"),
            DefaultButton      = ContentDialogButton.Close,
            RequestedTheme     = Root.RequestedTheme,
        };

        _duplicatesDialog = dialog;
        try { await ShowDialogAsync(dialog); }
        finally { _duplicatesDialog = null; }
    }

    /// <summary>
    /// True only while the tree is bound to the list built by Show, not to the root tree.
    /// </summary>
    private bool ShowingListing => _shownRows is not null && Tree.ItemsSource == _shownRows;

    private void Show(IReadOnlyList<FolderNode> rows)
    {
        _mapNode = null;
        _shownRows = new ObservableCollection<FolderNode>(rows);
        Tree.ItemsSource = _shownRows;
        RefreshBars(rows);
        Map.Show(rows);
    }

    private void RemoveEverywhere(int nodeId)
    {
        Remove(_roots, nodeId);
        if (_shownRows is not null) Remove(_shownRows, nodeId);
    }

    private void RemoveByPath(IEnumerable<string> paths)
    {
        if (_shownRows is null) return;

        // Trailing backslashes are trimmed on both sides and case is ignored, so "C:\x\" and
        // "c:\X" match.
        var gone = new HashSet<string>(paths.Select(p => p.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        // Walking backwards keeps the indexes of rows not yet checked valid while rows are
        // removed.
        for (var i = _shownRows.Count - 1; i >= 0; i--)
        {
            if (gone.Contains(_shownRows[i].Name.TrimEnd('\\')))
                _shownRows.RemoveAt(i);
        }
    }
}
