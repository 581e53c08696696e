/*
 * Handles three main-window actions: hard-linking a duplicate group's extra copies to one kept
 * file, measuring a right-tapped folder's on-disk size through the service client, and permanently
 * purging a quarantine batch. Each one asks or reports through ContentDialogs, runs blocking work
 * on Task.Run or the client, and reports in the status line. Linking and purging both set
 * _settleUntil four seconds ahead before redrawing. Cancelling a confirmation reopens the list the
 * user came from.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Reclaim.Ipc;
using Windows.System;

namespace Reclaim.App;

public sealed partial class MainWindow
{
    // Duplicates card --------------------------------------------------------

    private async void Duplicates_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not int i) return;
        if (_duplicates is not { Done: true } duplicates) return;
        // The unsigned cast rejects negative and too-large indexes in one comparison, for example
        // -1 becomes 4294967295.
        if ((uint)i >= (uint)duplicates.Groups.Count) return;

        var set  = DuplicateSet.From(duplicates.Groups[i], i);
        // Size is per copy, so the promised saving is size times the extra-copy count: three extra
        // copies of 10 MB show 30 MB.
        var size = duplicates.Groups[i].Size;

        var count = set.Extra.Count();
        // A group with no extra copies has nothing to link, so no dialog opens.
        if (count == 0) return;

        _duplicatesDialog?.Hide();   // one ContentDialog per XamlRoot at a time

        var dlg = new ContentDialog
        {
            XamlRoot    = Root.XamlRoot,
            Title       = Str.Get("Link.Title", count),
            Content     = new TextBlock
            {
                Text        = Str.Get("Link.Body", count, set.Keep.Path, Format.Bytes(size * count)),
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText  = Str.Get("Link.Do"),
            CloseButtonText    = Str.Get("Btn.Cancel"),
            DefaultButton      = ContentDialogButton.Close,
            RequestedTheme     = Root.RequestedTheme
        };
        // Any answer other than the primary button, including dismissal, reopens the duplicates
        // list unchanged.
        if (await ShowDialogAsync(dlg) != ContentDialogResult.Primary)
        {
            await ShowDuplicatesAsync(duplicates);
            return;
        }

        Linking.Outcome result;
        using (Working())
        {
            // Working() stays in scope only for the background link, so the busy state ends before
            // results are reported.
            result = await Task.Run(() => Linking.LinkCopies(set));
        }
        // A group whose copies were all already linked is still recorded as linked by its index.
        if (result.Linked > 0 || result.AlreadyLinked > 0) _linkedSets.Add(i);

        Say(Str.Get("Link.Done", result.Linked, Format.Bytes(result.Freed), set.Keep.Path));
        App.Note($"Linked {result.Linked} copies to {set.Keep.Path}, {result.Freed:N0} bytes freed, {result.Refused.Count} refused");

        if (result.Refused.Count > 0)
        {
            await Tell(Str.Get("Link.SomeRefused"), string.Join("\n\n", result.Refused));
        }

        _settleUntil = DateTime.UtcNow.AddSeconds(4);
        await ShowDuplicatesAsync(duplicates);
    }

    // Measurement -------------------------------------------------------------

    private async void Measure_Click(object sender, RoutedEventArgs e)
    {
        // Any tag other than "logical", including a missing tag or a sender that is not a
        // FrameworkElement, selects physical measurement.
        var physical = (sender as FrameworkElement)?.Tag as string != "logical";
        await SetMeasureAsync(physical ? Measure.Physical : Measure.Logical);
    }

    private async void MeasureCurrent_Click(object sender, RoutedEventArgs e)
    {
        // This only runs for a right-tapped directory with a connected client. The node is copied
        // to a local so every later step uses the same node across the await.
        if (_rightTapped is not { IsDirectory: true } || _client is null) return;
        var node = _rightTapped;

        // The busy state lasts until the method returns, including the early error returns.
        using var _ = Working();
        Say(Str.Get("Measure.Working", node.Name));

        PhysicalResult r;
        try
        {
            r = await _client.MeasurePhysicalAsync(node.Drive, node.NodeId);
        }
        catch (ServiceException sex)
        {
            // Service errors are shown as they are. Other exceptions are also logged as warnings.
            Say(sex.Message);
            return;
        }
        catch (Exception ex)
        {
            App.Warn("Measure on disk", ex);
            Say(ex.Message);
            return;
        }

        var body = new System.Text.StringBuilder();
        body.Append(Str.Get("Measure.Body", Format.Bytes(r.Allocated), Format.Bytes(r.Physical)));
        body.Append("\n\n");
        // Sharing is reported only above the larger of 64 KiB and 0.5% of allocated bytes. With
        // 100 MiB allocated, the bar is 524,288 bytes. Below 12.5 MiB allocated, the 64 KiB floor
        // applies.
        body.Append(r.Shared > Math.Max(64 * 1024, r.Allocated / 200)
            ? Str.Get("Measure.Shared", Format.Bytes(r.Shared))
            : Str.Get("Measure.NothingShared"));
        body.Append("\n\n");
        // Elapsed milliseconds become seconds, so 2500 shows as 2.5.
        body.Append(Str.Get("Measure.Files", r.Files, r.ElapsedMs / 1000.0));
        if (r.Unreadable > 0) body.Append(' ').Append(Str.Get("Measure.Unreadable", r.Unreadable));
        if (r.Capped) body.Append(' ').Append(Str.Get("Measure.Capped"));

        // The status line is cleared before the result dialog replaces it.
        Say("");
        await Tell(Str.Get("Measure.Title", node.Name), body.ToString());
    }

    // Quarantine --------------------------------------------------------------

    private async void DeleteQuarantine_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string folder }) return;
        // The batch is matched by its folder string, and the first match wins.
        var batch = _batches?.FirstOrDefault(b => b.Folder == folder);
        if (batch is null) return;

        _quarantineDialog?.Hide();   // one ContentDialog per XamlRoot at a time
        var dlg = new ContentDialog
        {
            XamlRoot          = Root.XamlRoot,
            Title             = Str.Get("Quar.PurgeTitle", batch.Amount),
            Content           = Str.Get(batch.Items.Count == 1 ? "Quar.PurgeBody.One" : "Quar.PurgeBody.Many",
                                        batch.Items.Count, batch.WhenUtc.ToLocalTime()),
            PrimaryButtonText = Str.Get("Btn.DeletePermanently"),
            CloseButtonText   = Str.Get("Btn.KeepIt"),
            DefaultButton     = ContentDialogButton.Close,
            RequestedTheme    = Root.RequestedTheme
        };
        if (await ShowDialogAsync(dlg) != ContentDialogResult.Primary)
        {
            await ShowQuarantineAsync();
            return;
        }

        // The purge runs off the UI thread and returns the items that could not be deleted.
        var failed = await Task.Run(() => Quarantine.Purge(batch));
        App.Note($"Purged quarantine batch {batch.Folder} ({batch.Items.Count} items, {batch.Amount}), {failed.Count} failed");

        // Views are refreshed before failures are reported, so the rails and tree already reflect
        // the space that was freed.
        RefreshQuarantine();
        PaintRails();
        _settleUntil = DateTime.UtcNow.AddSeconds(4);
        await RefreshRootInPlaceAsync();

        if (failed.Count > 0)
        {
            await Tell(Str.Get("Quar.NotDeleted"), string.Join("\n\n", failed));
        }
        else
        {
            Say($"Purged {batch.Amount}. That space is free now.");
            // The quarantine list reopens only while other items are still held.
            if (_heldCount > 0) await ShowQuarantineAsync();
        }
    }
}
