using System.Diagnostics;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Reclaim.App;

// The members the other parts call and no version of the window holds.
public sealed partial class MainWindow
{
    /// <summary>A path in one spelling: full, without a trailing backslash.</summary>
    private static string NormalizePath(string path)
    {
        try { return Path.GetFullPath(path).TrimEnd('\\'); }
        catch (Exception) { return path.TrimEnd('\\'); }
    }

    /// <summary>The Pro offer: today's products from the licensing server, each bought in the browser,
    /// after which the dialog waits for the licence to arrive.</summary>
    private async Task ShowBuyAsync(string placement)
    {
        IReadOnlyList<Licence.Product> products;
        using (Working()) products = await Licence.OfferAsync(placement);
        if (products.Count == 0)
        {
            await Tell(Str.Get("Pro.Offer.Title"), Str.Get("Pro.Problem.Offline"));
            return;
        }

        var body = new StackPanel { Width = 520, Spacing = 10 };
        body.Children.Add(new TextBlock { Text = Str.Get("Pro.Offer.Body"), TextWrapping = TextWrapping.Wrap });
        var rows = new StackPanel { Spacing = 10 };
        body.Children.Add(rows);
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Pro.Offer.Title"),
            Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 560 },
            CloseButtonText = Str.Get("Btn.Cancel"),
            RequestedTheme = Root.RequestedTheme,
        };
        var state = new CheckoutState { Owner = this, Placement = placement, Rows = rows, Dialog = dialog, Body = body, Waiting = new() };
        foreach (var product in products)
            rows.Children.Add(StoreRow(product, Headline(product.TermDays), Str.Get("Pro.Store.Seats", product.Seats),
                Str.Get("Pro.Store.Buy"), true, product.MostChosen, () => state.OpenCheckout(product)));
        Widen(dialog, 600);
        App.Note($"Offer shown from {placement}: {products.Count} products.");
        await ShowDialogAsync(dialog);
        state.Waiting.Cancel();
    }

    /// <summary>A server licence is run from the fleet console, in the browser.</summary>
    private void OnConsoleClicked(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo { FileName = Licence.Console.ToString(), UseShellExecute = true }); }
        catch (Exception x) { App.Note("Could not open the browser: " + x.Message); }
    }

    /// <summary>The WSL disks on the drive, each with what its file takes and a way to compact it.</summary>
    private async Task ShowWslAsync()
    {
        if (_wslDisks.Count == 0)
        {
            await Tell(Str.Get("Wsl.None"), Str.Get("Wsl.NoneBody", _drive));
            return;
        }

        var list = new StackPanel { Width = 480, Spacing = 8 };
        ContentDialog? dialog = null;
        foreach (var disk in _wslDisks)
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var words = new StackPanel();
            words.Children.Add(new TextBlock { Text = $"{disk.Name}  ·  {Format.Bytes(disk.FileBytes)}", FontWeight = FontWeights.SemiBold });
            words.Children.Add(new TextBlock { Text = disk.Path, FontSize = 12, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(words);
            var compact = new Button { Content = Str.Get("Wsl.CompactGo"), VerticalAlignment = VerticalAlignment.Center };
            // Only one dialog shows at a time, so this one goes before the compaction asks.
            compact.Click += async (_, _) => { dialog?.Hide(); await CompactWslAsync(disk); };
            Grid.SetColumn(compact, 1);
            row.Children.Add(compact);
            list.Children.Add(row);
        }
        dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Wsl.Title", Format.Bytes(_wslDisks.Sum(d => d.FileBytes)), _drive),
            Content = list,
            CloseButtonText = Str.Get("Btn.Close"),
            RequestedTheme = Root.RequestedTheme,
        };
        await ShowDialogAsync(dialog);
    }

    /// <summary>Reads a support request's thread into the thread view: false when the desk could not be reached.</summary>
    private async Task<bool> LoadThreadAsync(string id, StackPanel messages, TextBlock status, ScrollViewer? scroller)
    {
        var thread = await Support.OpenAsync(id);
        if (thread is null)
        {
            status.Text = Str.Get("Thread.Offline");
            return false;
        }
        status.Text = StateText(thread.State);
        messages.Children.Clear();
        foreach (var message in thread.Messages)
            messages.Children.Add(MessageCard(id, message));
        if (scroller is not null)
        {
            scroller.UpdateLayout();
            scroller.ChangeView(null, scroller.ScrollableHeight, null, true);
        }
        return true;
    }

    /// <summary>Stages the files on a drive that its retention rules say are due: untouched for the
    /// rule's days, matching its pattern, not staged already. Nothing goes until the manifest is committed.</summary>
    private async Task ApplyRulesAsync(char drive)
    {
        if (!Licence.IsPro) return;
        var rules = Rules.All.Where(r => r.On && r.Drive == char.ToUpperInvariant(drive)).ToList();
        if (rules.Count == 0) return;
        // Read off the UI thread; the staged list is asked on it, where staging changes it.
        var due = (await Task.Run(() => rules.SelectMany(Due).ToList())).Where(d => !Staged.Holds(d.Path)).ToList();
        foreach (var (rule, path, bytes) in due)
            Staged.Add(new StagedItem(drive, path, bytes, 1, false, Str.Get("Stage.ByRule", rule.Folder, rule.Days), DateTime.UtcNow));
        if (due.Count > 0)
        {
            App.Note($"Retention rules staged {due.Count} files on {drive}:");
            PaintRails();
        }
    }

    static IEnumerable<(Rule Rule, string Path, long Bytes)> Due(Rule rule)
    {
        var folder = new DirectoryInfo(rule.ExpandedFolder);
        if (!folder.Exists) yield break;
        var matcher = rule.Matcher();
        var before = DateTime.UtcNow.AddDays(-rule.Days);
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var file in folder.EnumerateFiles("*", options))
            if (file.LastWriteTimeUtc < before && file.LastAccessTimeUtc < before && matcher?.IsMatch(file.Name) != false)
                yield return (rule, file.FullName, file.Length);
    }

    /// <summary>The retention rules' editor; saving them stages what they make due on this drive.</summary>
    private async void OnRulesClicked(object sender, RoutedEventArgs e)
    {
        var rows = new List<(CheckBox, TextBox, NumberBox, TextBox)>();
        var panel = RulesPanel(rows);
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Rules.Title"),
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 520 },
            PrimaryButtonText = Str.Get("Btn.Save"),
            CloseButtonText = Str.Get("Btn.Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Root.RequestedTheme,
        };
        Widen(dialog, 640);
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary) return;
        Rules.Save(rows.Where(r => r.Item2.Text.Trim().Length > 0)
            .Select(r => new Rule(r.Item1.IsChecked == true, r.Item2.Text.Trim(), (int)Math.Clamp(double.IsNaN(r.Item3.Value) ? 0 : r.Item3.Value, 0, 3650), r.Item4.Text.Trim())));
        App.Note($"Retention rules saved: {Rules.All.Count}");
        if (_drive != 0) await ApplyRulesAsync(_drive);
    }

    /// <summary>A map of what a history snapshot kept of a drive: each folder under the nearest folder above it that the snapshot also kept.</summary>
    private static MapTile? TilesOf(char drive, Snapshot snapshot)
    {
        var entries = snapshot.Entries.Values.Where(w => w.Path.TrimEnd('\\').Length > 2).OrderBy(w => w.Path.Length).ToList();
        if (entries.Count == 0) return null;
        var root = new MapTile(FolderNode.Stated(drive, $"{drive}:\\", 0, 0));
        var byPath = new Dictionary<string, MapTile>(StringComparer.OrdinalIgnoreCase);
        foreach (var was in entries)
        {
            var path = was.Path.TrimEnd('\\');
            var parent = root;
            for (var up = Path.GetDirectoryName(path); up is { Length: > 3 }; up = Path.GetDirectoryName(up))
                if (byPath.TryGetValue(up, out var found)) { parent = found; break; }
            var tile = new MapTile(FolderNode.Stated(drive, Path.GetFileName(path), parent.Node.Measured, was.Allocated)) { Parent = parent };
            parent.Children.Add(tile);
            byPath[path] = tile;
        }
        var total = root.Children.Sum(t => t.Node.Measured);
        root.Node.Restate(0, total);
        return root;
    }
}
