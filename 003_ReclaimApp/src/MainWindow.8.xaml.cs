using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Reclaim.Ipc;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    /// <summary>Deletes every selected folder after one confirmation: the count, the total being freed,
    /// and the first ten paths. Anything the client considers unsafe to delete is left out and named
    /// under the confirmation - nothing on a list the person picked silently goes elsewhere. Each that
    /// goes is recursive (a folder's files follow it), deleted one by one, and forgotten by path.
    /// Folders contained in another selected folder are skipped: deleting the outer one takes the
    /// inner ones, and taking them twice would confirm a space figure that stops being true midway.</summary>
    private async Task DeleteManyAsync(bool permanent)
    {
        if (_client is null || _selected.Count == 0)
        {
            return;
        }

        if (_working)
        {
            Say(Str.Get("Del.Busy"));
            return;
        }

        var going = new List<(FolderNode Node, string Path)>();
        var refused = new List<string>();
        var cautions = new List<string>();
        foreach (var row in Outermost())
        {
            string path;
            try
            {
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

            var untouched = await MovedOnAsync(row, path);
            if (untouched is not null)
            {
                refused.Add(untouched + " — the index has moved on");
                continue;
            }

            if (verdict.Risk == DeleteRisk.Caution)
            {
                cautions.Add(verdict.Reason);
            }

            going.Add((row, path));
        }

        if (going.Count == 0)
        {
            await Tell(Str.Get("Del.NothingHere"),
                refused.Count > 0 ? string.Join("\n\n", refused) : Str.Get("Del.SelectionEmpty"));
            return;
        }

        var freed = going.Sum(g => g.Node.Measured);
        // Same notice for both kinds; the button carries the verb, so the sentence carries none.
        var notice = new StackPanel { Spacing = 12 };
        notice.Children.Add(new TextBlock
        {
            Text = going.Count == 1
                ? Str.Get("Del.Items.One", Format.Bytes(freed))
                : Str.Get("Del.Items.Many", going.Count, Format.Bytes(freed)),
            FontWeight = FontWeights.SemiBold
        });
        notice.Children.Add(new TextBlock
        {
            Text = string.Join("\n", going.Take(10).Select(g => g.Path)) +
                   (going.Count > 10 ? "\n" + Str.Get("Del.AndMore", going.Count - 10) : string.Empty),
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Opacity = 0.85
        });
        if (permanent)
        {
            notice.Children.Add(new TextBlock
            {
                Text = Str.Get("Del.NoUndo"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"]
            });
        }

        foreach (var caution in cautions.Distinct())
        {
            notice.Children.Add(new TextBlock
            {
                Text = caution,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.9
            });
        }

        if (refused.Count > 0)
        {
            notice.Children.Add(new TextBlock
            {
                Text = Str.Get("Del.NotIncluded") + "\n" + string.Join("\n", refused),
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.8
            });
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get(permanent ? "Dlg.DeletePermanently" : "Dlg.MoveToBin"),
            Content = new ScrollViewer { Content = notice, MaxHeight = 380 },
            PrimaryButtonText = Str.Get(permanent ? "Btn.DeletePermanently" : "Btn.MoveToBin"),
            CloseButtonText = Str.Get("Btn.Cancel"),
            DefaultButton = ContentDialogButton.Close
        };
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        // The confirmation dialog awaited, so another job may have started while it was open. This
        // check must come after the dialog and before _working is set, or two deletes would run at
        // once.
        if (_working)
        {
            Say(Str.Get("Del.Busy"));
            return;
        }

        var done = 0;
        long freedDone = 0;
        var failures = new List<string>();
        var badge = Str.Get(permanent ? "Row.Busy.Delete" : "Row.Busy.Bin");
        var stopped = false;
        // _working is set only after the second busy check. Everything from here on has to reach
        // the finally block that clears it.
        _working = true;
        _stopAsked = false;
        foreach (var (row, _) in going)
        {
            // Every row that is going is marked as waiting before the first delete starts, so the
            // whole batch shows on screen, not only the row being worked on.
            row.SetWork(Work.Waiting, "");
        }

        ClearSelection();
        ShowWork(permanent, going.Count, done, freedDone);
        try
        {
            foreach (var (row, path) in going)
            {
                // A stop request is honoured only between items. The folder already being deleted
                // runs to its end, and the rest stay untouched and are counted as not done.
                if (_stopAsked)
                {
                    stopped = true;
                    break;
                }

                row.SetWork(Work.Working, badge);
                NoteWork(Str.Get(permanent ? "Del.Working.Delete" : "Del.Working.Bin", path), path);
                // The delete runs off the UI thread, and the rows are deleted one by one. A
                // failure on one row is recorded and the loop moves on to the next.
                var outcome = await Task.Run(() => Deletion.Delete(path, permanent));
                if (outcome.Succeeded)
                {
                    done++;
                    // The freed total counts only rows that succeeded. It can therefore fall short
                    // of the figure shown in the confirmation.
                    freedDone += row.Measured;
                    // The index is told to forget the path before the node is removed from the
                    // view. Both use this row's own drive and node id.
                    await ForgetAsync(row.Drive, path);
                    RemoveEverywhere(row.NodeId);
                    row.SetWork(Work.None, "");
                    ShowWork(permanent, going.Count, done, freedDone);
                }
                else
                {
                    row.SetWork(Work.None, "");
                    failures.Add(path + " — " + (outcome.Message.Length > 0 ? outcome.Message : Str.Get("Del.ShellDeclinedShort")));
                }
            }
        }
        finally
        {
            // Every row's badge is cleared, even when the loop broke early or threw. Otherwise
            // rows after a stop would stay marked as waiting.
            foreach (var (row, _) in going)
            {
                row.SetWork(Work.None, "");
            }

            _working = false;
            _workNote = string.Empty;
            HideWork();
        }

        if (done > 0)
        {
            // For four seconds after a delete, the display is treated as settling while the
            // refresh below reloads the visible rows.
            _settleUntil = DateTime.UtcNow.AddSeconds(4);
            await RefreshVisibleAsync();
        }

        App.Note($"Deleted {done} of {going.Count} selected ({(permanent ? "permanently" : "to the Recycle Bin")}), " +
                 $"{freedDone:N0} bytes, {failures.Count} failed{(stopped ? ", stopped" : string.Empty)}");
        if (failures.Count > 0)
        {
            await Tell(Str.Get(done > 0 ? "Del.SomeFailed" : "Del.NoneDeleted"), string.Join("\n\n", failures));
        }
        else
        {
            Say(stopped
                ? Str.Get("Del.Batch.Stopped", done, going.Count, Format.Bytes(freedDone))
                : Str.Get(done == 1 ? "Del.Done.One" : "Del.Done.Many", done, Format.Bytes(freedDone)));
        }
    }

    /// <summary>Asks the service for what the row says before anything is sent: a row's path may no
    /// longer match its node id, and a delete by path would then remove one folder while forgetting
    /// another. Returns null when the row still stands for the path, or the path when the index has
    /// moved on and the caller refuses.</summary>
    private async Task<string?> MovedOnAsync(FolderNode node, string path)
    {
        var known = KnownPath(node);
        if (known is null)
        {
            // Nothing on the row to compare with: the path is safe only if it still resolves to this node.
            try
            {
                // With no known path to compare, the path counts as still valid only if it
                // resolves back to this node id. A service error counts as moved on.
                return (await _client!.ResolveAsync(node.Drive, path)).NodeId == node.NodeId ? null : path;
            }
            catch (ServiceException)
            {
                return path;
            }
        }

        // Paths are compared case-insensitively after normalising, so a difference in case or form
        // alone does not refuse the delete.
        if (!string.Equals(NormalizePath(path), NormalizePath(known), StringComparison.OrdinalIgnoreCase))
        {
            App.Note($"Delete refused: node {node.NodeId} now names {path}, the row showed {known}");
            return path;
        }

        // The index can hand one path to two nodes: the delete then goes by the path, which is what
        // the path really names.
        try
        {
            // The path has already matched the row here, so a different node id or a service error
            // is only logged. Neither one refuses the delete.
            var resolved = await _client!.ResolveAsync(node.Drive, path);
            if (resolved.NodeId != node.NodeId)
            {
                App.Note($"The index holds {path} twice: node {node.NodeId} on the row, " +
                         $"node {resolved.NodeId} by path. Deleting by the path.");
            }
        }
        catch (ServiceException error)
        {
            App.Note($"{path} is not in the index any more ({error.Message}); deleting by the path.");
        }

        return null;
    }

    /// <summary>The full path implied by a live row - its leaf chain under its drive or the scoped
    /// path - with no round trip, or null for a group or a placeholder.</summary>
    private string? KnownPath(FolderNode node)
    {
        // A name is rooted when it is longer than two characters and either has a colon second
        // ("C:\…") or starts with "\\" (a share). A bare "C:" is not rooted by this test.
        bool IsRooted(string name) =>
            name.Length > 2 && (name[1] == ':' || name.StartsWith(@"\\", StringComparison.Ordinal));

        if (node.IsGroup || node.IsPlaceholder)
        {
            return null;
        }

        // Walks up to the first group, or to a name that is itself rooted (a drive or a share).
        var names = new List<string>();
        var rooted = false;
        // The walk stops at the first group parent. The names gathered run from leaf to root, and
        // the Reverse below puts them in path order.
        for (var here = node; here is not null && !here.IsGroup; here = here.Parent)
        {
            names.Add(here.Name);
            if (IsRooted(here.Name))
            {
                rooted = true;
                break;
            }
        }

        names.Reverse();
        if (rooted)
        {
            return string.Join(@"\", names);
        }

        // An unrooted chain hangs under the scoped path when a scope is set, and under the drive
        // letter otherwise. For example, drive C with chain "a","b" gives "C:\a\b".
        var prefix = _scopeNode >= 0 && _scopePath.Length > 0 ? _scopePath.TrimEnd('\\') : $"{node.Drive}:";
        return prefix + @"\" + string.Join(@"\", names);
    }

    private async Task DeleteAsync(FolderNode node, bool permanent)
    {
        if (node is null || _client is null)
        {
            return;
        }

        if (_working || node.IsBusy)
        {
            Say(Str.Get("Del.Busy"));
            return;
        }

        string path;
        try
        {
            // A group has no path of its own, so the empty string is passed to Assess, which is
            // left to decide on it.
            path = node.IsGroup ? string.Empty : await _client.GetPathAsync(node.Drive, node.NodeId);
        }
        catch (ServiceException error)
        {
            await Tell(Str.Get("Del.GoneFromIndex"), error.Message);
            return;
        }

        var verdict = Deletion.Assess(path, node.IsGroup);
        if (verdict.Risk == DeleteRisk.Refuse)
        {
            App.Note($"Delete refused: {path} - {verdict.Reason}");
            await Tell(Str.Get("Del.WillNot"), verdict.Reason);
            return;
        }

        var untouched = await MovedOnAsync(node, path);
        if (untouched is not null)
        {
            await Tell(Str.Get("Del.IndexMoved"), Str.Get("Del.IndexMovedBody", untouched));
            return;
        }

        var what = node.IsDirectory
            ? Str.Get("Del.InFiles", Format.Bytes(node.Allocated), node.Files)
            : Format.Bytes(node.Allocated);
        var notice = new StackPanel { Spacing = 12 };
        // Paths wrap and select: they are the whole content of the dialog, and truncating one would hide
        // the part that identifies the node.
        notice.Children.Add(new TextBlock { Text = path, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        notice.Children.Add(new TextBlock { Text = Str.Get("Del.Frees", what), Opacity = 0.8 });
        if (permanent)
        {
            notice.Children.Add(new TextBlock
            {
                Text = Str.Get("Del.NoUndo"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"]
            });
        }

        if (verdict.Risk == DeleteRisk.Caution)
        {
            notice.Children.Add(new TextBlock { Text = verdict.Reason, TextWrapping = TextWrapping.Wrap, Opacity = 0.9 });
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get(permanent ? "Dlg.DeletePermanently" : "Dlg.MoveToBin"),
            Content = notice,
            // The button names the person's own verb; Escape still closes ("close" is not a verb).
            PrimaryButtonText = Str.Get(permanent ? "Btn.DeletePermanently" : "Btn.MoveToBin"),
            CloseButtonText = Str.Get("Btn.Cancel"),
            DefaultButton = ContentDialogButton.Close
        };
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        if (_working)
        {
            Say(Str.Get("Del.Busy"));
            return;
        }

        _working = true;
        // The row is marked busy before the work starts, and the finally block clears it even when
        // Delete throws.
        node.SetWork(Work.Working, Str.Get(permanent ? "Row.Busy.Delete" : "Row.Busy.Bin"));
        ClearSelection();
        NoteWork(Str.Get(permanent ? "Del.Working.Delete" : "Del.Working.Bin", path), path);
        DeleteOutcome outcome;
        try
        {
            outcome = await Task.Run(() => Deletion.Delete(path, permanent));
        }
        finally
        {
            // A delete ends even when the worker faults: the row must not spin forever.
            node.SetWork(Work.None, "");
            _working = false;
            _workNote = string.Empty;
        }

        if (!outcome.Succeeded)
        {
            App.Note($"Delete refused by the shell: {path} ({(permanent ? "permanent" : "Recycle Bin")}) - {outcome.Message}");
            await Tell(Str.Get("Del.NoneDeleted"),
                outcome.Message.Length > 0 ? outcome.Message : Str.Get("Del.ShellDeclined"));
            return;
        }

        App.Note($"Deleted {path} ({(permanent ? "permanently" : "to the Recycle Bin")}), {what} freed");
        Say(Str.Get("Del.Done.Path", path, what));
        await ForgetAsync(node.Drive, path);
        RemoveEverywhere(node.NodeId);
        _settleUntil = DateTime.UtcNow.AddSeconds(4);
        await RefreshVisibleAsync();
    }

    /// <summary>Deletes everything inside a folder and keeps the folder itself. The path is re-read
    /// first (a node can have moved since the list was last read), and every item inside is assessed
    /// with the same verdicts DeleteAsync uses: refused items stay and are named in the dialog. The
    /// person picks the Recycle Bin or a permanent delete.</summary>
    private async Task EmptyAsync(FolderNode node)
    {
        if (node is null || _client is null)
        {
            return;
        }

        // Only a real directory node with an id can be emptied. Groups, placeholders and negative
        // ids return without saying anything.
        if (!node.IsDirectory || node.IsGroup || node.IsPlaceholder || node.NodeId < 0)
        {
            return;
        }

        if (_working || node.IsBusy)
        {
            Say(Str.Get("Del.Busy"));
            return;
        }

        string path;
        try
        {
            path = await _client.GetPathAsync(node.Drive, node.NodeId);
        }
        catch (ServiceException error)
        {
            await Tell(Str.Get("Del.GoneFromIndex"), error.Message);
            return;
        }

        // The folder itself is assessed as a non-group, like any single folder, before any of its
        // contents are listed.
        var verdict = Deletion.Assess(path, false);
        if (verdict.Risk == DeleteRisk.Refuse)
        {
            App.Note($"Empty refused: {path} - {verdict.Reason}");
            await Tell(Str.Get("Del.WillNot"), verdict.Reason);
            return;
        }

        var untouched = await MovedOnAsync(node, path);
        if (untouched is not null)
        {
            await Tell(Str.Get("Del.IndexMoved"), Str.Get("Del.IndexMovedBody", untouched));
            return;
        }

        List<string> inside;
        try
        {
            // Listing the contents can throw for many reasons, so any exception ends the empty
            // before a dialog opens.
            inside = await Task.Run(() => Deletion.Contents(path));
        }
        catch (Exception error)
        {
            App.Note($"Empty: {path} could not be listed - {error.Message}");
            await Tell(Str.Get("Del.NoneDeleted"), Str.Get("Empty.Unreadable", error.Message));
            return;
        }

        if (inside.Count == 0)
        {
            Say(Str.Get("Empty.Already", path));
            return;
        }

        var going = new List<string>(inside.Count);
        var left = new List<string>();
        foreach (var item in inside)
        {
            // Each item is assessed on its own. Refused items are kept and named in the dialog
            // rather than dropped silently.
            var itemVerdict = Deletion.Assess(item, false);
            if (itemVerdict.Risk == DeleteRisk.Refuse)
            {
                left.Add(item + " — " + itemVerdict.Reason);
            }
            else
            {
                going.Add(item);
            }
        }

        if (going.Count == 0)
        {
            await Tell(Str.Get("Del.NothingHere"), string.Join("\n\n", left));
            return;
        }

        var notice = new StackPanel { Spacing = 12 };
        notice.Children.Add(new TextBlock
        {
            Text = path,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        });
        notice.Children.Add(new TextBlock
        {
            Text = Str.Get("Empty.Body"),
            TextWrapping = TextWrapping.Wrap
        });
        // One is subtracted from Directories, never going below zero, to count the folders inside.
        // For example, 3 gives 2 and 0 gives 0. The count picks the singular or plural wording.
        var sides = Math.Max(0, node.Directories - 1);
        notice.Children.Add(new TextBlock
        {
            // The verbs are the buttons', named there once instead of twice
            Text = sides == 0
                ? Str.Get("Empty.FreesFlat", Format.Bytes(node.Allocated), node.Files)
                : sides == 1
                    ? Str.Get("Empty.FreesOne", Format.Bytes(node.Allocated), node.Files)
                    : Str.Get("Empty.Frees", Format.Bytes(node.Allocated), node.Files, sides),
            Opacity = 0.8
        });
        if (verdict.Risk == DeleteRisk.Caution)
        {
            notice.Children.Add(new TextBlock { Text = verdict.Reason, TextWrapping = TextWrapping.Wrap, Opacity = 0.9 });
        }

        if (left.Count > 0)
        {
            notice.Children.Add(new TextBlock
            {
                Text = Str.Get("Del.NotIncluded") + "\n" + string.Join("\n", left),
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.8
            });
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Empty.Title", node.Leaf),
            Content = new ScrollViewer { Content = notice, MaxHeight = 380 },
            PrimaryButtonText = Str.Get("Btn.MoveToBin"),
            SecondaryButtonText = Str.Get("Btn.DeletePermanently"),
            CloseButtonText = Str.Get("Btn.Cancel"),
            DefaultButton = ContentDialogButton.Close
        };
        var result = await ShowDialogAsync(dialog);
        // Only Close (or Escape) cancels. Primary means the Recycle Bin and Secondary means a
        // permanent delete.
        if (result == ContentDialogResult.None)
        {
            return;
        }

        // the dialog awaited: another job may have started meanwhile
        if (_working)
        {
            Say(Str.Get("Del.Busy"));
            return;
        }

        var permanent = result == ContentDialogResult.Secondary;
        _working = true;
        node.SetWork(Work.Working, Str.Get("Row.Busy.Empty"));
        ClearSelection();
        NoteWork(Str.Get("Del.Working.Empty", path), path);
        DeleteOutcome outcome;
        try
        {
            outcome = await Task.Run(() => Deletion.DeleteAll(going, permanent));
        }
        finally
        {
            node.SetWork(Work.None, "");
            _working = false;
            _workNote = string.Empty;
        }

        // what the folder holds now is the truth, whatever the shell's exit value claims
        try
        {
            left = await Task.Run(() => Deletion.Contents(path));
        }
        catch (Exception error)
        {
            // Unread, nothing counts as gone: the index and the rows stay as they are.
            App.Note($"Empty: {path} could not be listed again - {error.Message}");
            await Tell(path, Str.Get("Empty.Unreadable", error.Message));
            return;
        }

        // Names are matched case-insensitively, as Windows paths are. An item missing from the new
        // listing counts as deleted.
        var gone = going.Where(c => !left.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
        App.Note($"Emptied {path} ({(permanent ? "permanently" : "to the Recycle Bin")}): " +
                 $"{gone.Count} of {going.Count} gone, {left.Count} left" +
                 (outcome.Succeeded ? string.Empty : " - " + outcome.Message));
        if (gone.Count > 0)
        {
            // The folder stays in the index. Only what lies under it is forgotten, through the
            // "\*" pattern on the trimmed path.
            await ForgetAsync(node.Drive, path.TrimEnd('\\') + @"\*");
        }

        // Expanded rows of what is gone come off the screen by name; the folder itself stays.
        if (node.IsExpanded && node.Children.Count > 0)
        {
            var goneNames = new HashSet<string>(gone.Select(c => Path.GetFileName(c)), StringComparer.OrdinalIgnoreCase);
            // The loop walks backwards so RemoveAt does not shift the indices still to be visited.
            // Placeholder rows are never removed.
            for (var i = node.Children.Count - 1; i >= 0; i--)
            {
                if (!node.Children[i].IsPlaceholder && goneNames.Contains(node.Children[i].Name))
                {
                    node.Children.RemoveAt(i);
                }
            }
        }

        _settleUntil = DateTime.UtcNow.AddSeconds(4);
        await RefreshVisibleAsync();

        if (left.Count > 0 || !outcome.Succeeded)
        {
            var why = outcome.Message.Length > 0 ? outcome.Message : Str.Get("Del.ShellDeclined");
            var shown = string.Join("\n", left.Take(10)) +
                        (left.Count > 10 ? "\n" + Str.Get("Del.AndMore", left.Count - 10) : string.Empty);
            // Trim drops the blank lines when there is no message or no list of items left behind.
            await Tell(Str.Get(gone.Count > 0 ? "Del.SomeFailed" : "Del.NoneDeleted"), (why + "\n\n" + shown).Trim());
            return;
        }

        // The freed figure is the folder's size as measured before the empty.
        Say(Str.Get("Empty.Done", path, Format.Bytes(node.Allocated)));
    }

    /// <summary>Shows the change-journal offer only for a snapshot view of a drive that can carry one.</summary>
    private void OfferJournal(bool snapshot)
    {
        // The offer shows only for a snapshot view of a drive whose filesystem is NTFS or ReFS. An
        // unknown drive hides the offer.
        var offered = snapshot && CanCarryJournal(_drive);
        KeepCurrentButton.Visibility = offered ? Visibility.Visible : Visibility.Collapsed;
    }

    private bool CanCarryJournal(char drive)
    {
        // The filesystem name is compared case-insensitively. A drive missing from _volumes gives
        // null, and null means no journal.
        var filesystem = _volumes.FirstOrDefault(v => v.Drive == drive)?.Filesystem;
        return filesystem is not null &&
               (filesystem.Equals("ReFS", StringComparison.OrdinalIgnoreCase) ||
                filesystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A 4096th of the volume, kept between 32 MB and 1 GB, rounded down to whole megabytes.</summary>
    private static long JournalSizeFor(long volumeBytes) =>
        Math.Clamp(volumeBytes / 4096, 32L * 1024 * 1024, 1024L * 1024 * 1024) / DuplicatesFloor * DuplicatesFloor;

    /// <summary>Runs fsutil elevated to create the drive's change journal. Returns fsutil's exit code,
    /// <see cref="ConsentDeclined"/> when the elevation prompt is declined, -1 when no process started,
    /// -2 when it did not finish within a minute, and -3 on any other failure.</summary>
    private static int CreateJournal(char drive, long size)
    {
        try
        {
            var start = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "fsutil.exe"),
                Arguments = $"usn createjournal m={size} a={size / 8} {drive}:",
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(start);
            if (process is null)
            {
                return -1;
            }

            // The wait gives up after a minute, but the process may still be running when -2 is
            // returned.
            if (!process.WaitForExit(60000))
            {
                return -2;
            }

            return process.ExitCode;
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 1223)
        {
            return ConsentDeclined;
        }
        catch (Exception error)
        {
            App.Warn("Creating the change journal", error);
            return -3;
        }
    }

    private async Task Tell(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = Str.Get("Btn.Ok")
        };
        await ShowDialogAsync(dialog);
    }

    private BusyScope Working() => new BusyScope(this);
}
