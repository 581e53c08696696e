/*
 * Button handlers for the main window: a full refresh that asks the service to reindex a ready
 * volume and then reopens it, a lighter refresh of only what is shown, putting a quarantined batch
 * back, and opening a health-check view chosen by the button's Tag. The handlers share the
 * window's drive, client, listing, scope path and batch list, and each busy handler holds
 * Working() until it returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.AppLifecycle;
using Reclaim.Ipc;
using WinRT.Interop;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    async void OnRefreshClicked(object sender, RoutedEventArgs e)
    {
        if (_drive == 0 || _client is null) return;
        using var _ = Working();
        Say(Str.Get("Status.Refreshing"));
        // A reindex is requested only when the service reports Ready, and a ServiceException from
        // either call is swallowed so the volume is still reopened.
        try
        {
            var status = await _client.GetStatusAsync(_drive);
            if (status.State == Reclaim.Ipc.IndexState.Ready)
            {
                await _client.ReindexAsync(_drive);
                _rereading = true;
            }
        }
        catch (ServiceException) { }
        // The listing and scope path are captured before reopening so they can be put back
        // afterwards, and each is skipped if the drive became 0 during the reopen.
        var ids = _listing;
        var keepPath = _scopePath;
        await OpenVolumeAsync(_drive);
        if (keepPath.Length > 0 && _drive != 0) await RevealAsync(keepPath);
        if (ids.Length > 0 && _drive != 0) { _listing = ids; await ReplayListingAsync(); }
    }

    /// The visible slice refreshed in place. Filters, sort and rails stay.
    async void OnRefreshVisibleClicked(object sender, RoutedEventArgs e)
    {
        using var _ = Working();
        Say(Str.Get("Status.Refreshing"));
        if (ShowingListing) await ReplayListingAsync(); else await RefreshVisibleAsync();
        Say(Str.Get("Status.Refreshed"));
    }

    /// Put a quarantined batch back where it came from.
    async void OnRestoreClicked(object sender, RoutedEventArgs e)
    {
        // Restore buttons carry the batch folder in Tag, so a non-string Tag or an unknown folder
        // does nothing.
        if (sender is not FrameworkElement { Tag: string folder }) return;
        var batch = _batches?.FirstOrDefault(b => b.Folder == folder);
        if (batch is null) return;
        // Restore runs off the UI thread, and the batch is removed from _batches even when some of
        // its items failed.
        var failures = await Task.Run(() => Quarantine.Restore(batch));
        App.Note($"Restored quarantine batch {batch.Folder} ({batch.Items.Count} items), {failures.Count} failed");
        _batches.Remove(batch);
        RefreshQuarantine();
        PaintRails();
        _settleUntil = DateTime.UtcNow.AddSeconds(4);
        await RefreshRootInPlaceAsync();
        if (failures.Count > 0)
        {
            _quarantineDialog?.Hide();
            // The failure messages are joined with a blank line between each one.
            await Tell(Str.Get("Quar.SomeNotPutBack"), string.Join("\n\n", failures));
        }
        else
        {
            // N0 adds group separators, so in an English culture 1200 items reads "Put back 1,200
            // items." and one item reads "Put back 1 item."
            Say($"Put back {batch.Items.Count:N0} {(batch.Items.Count == 1 ? "item" : "items")}.");
        }
    }

    /// Open the health-check view the button names.
    async void OnProjectClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string kind }) return;
        if (_client is null || _drive == 0) return;
        // Views that need an index are refused while the volume is still indexing, and the clicked
        // element is passed to the explanation.
        if (NeedsIndex(kind) && _volumeState == IndexState.Indexing)
        {
            await ExplainReadingAsync(sender as FrameworkElement);
            return;
        }
        // Duplicates goes to its own handler before Working() is taken here.
        if (kind == "duplicates")
        {
            OnDuplicatesClicked(sender, e);
            return;
        }
        using var _ = Working();
        switch (kind)
        {
            case "staged":
                await ShowManifestAsync();
                break;
            case "owners":
                await ShowOwnersAsync();
                break;
            case "quarantine":
                await ShowQuarantineAsync();
                break;
            case "empty":
                await ShowCategoryAsync(Category.EmptyFolders);
                break;
            case "stale":
                await ShowCategoryAsync(Category.NeverOpened);
                break;
            case "steam":
                await ShowSteamAsync();
                break;
            case "wsl":
                await ShowWslAsync();
                break;
            case "grew":
                await ShowGrewAsync();
                break;
            // Any Tag not listed above falls back to the build-artifacts category.
            default:
                await ShowCategoryAsync(Category.BuildArtifacts);
                break;
        }
    }
}
