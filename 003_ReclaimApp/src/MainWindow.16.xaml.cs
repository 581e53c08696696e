/*
 * Drives three window actions: a dialog that publishes the current scope's listing or picks a
 * published listing to compare against or remove, a CSV export of the folder tree to the clipboard
 * or a chosen file, and an offer to create a change journal on the open drive. Each handler is
 * async void and returns early when the client is missing or no drive is open. Each shows one
 * ContentDialog through ShowDialogAsync and reports results through Say. The compare dialog fills
 * a shared list of listing heads once it opens, and the picked combo index is checked against that
 * list after it closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Reclaim.Ipc;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    async void ShowCompare()
    {
        if (_client is null || _drive == 0)
        {
            return;
        }
        // The "compare" feature is gated, and nothing is shown unless RequireProAsync grants it.
        if (!await RequireProAsync("compare", string.Empty))
        {
            return;
        }

        // With no scope the drive root is used, so drive C with an empty scope path gives "C:\"; a
        // negative _scopeNode falls back to TopNode.
        var herePath = _scopePath.Length > 0 ? _scopePath : $"{_drive}:\\";
        var hereNode = _scopeNode >= 0 ? _scopeNode : TopNode;

        var body = new StackPanel { Width = 560, Spacing = 10 };
        body.Children.Add(new TextBlock { Text = Str.Get("Pcs.Lede"), TextWrapping = TextWrapping.Wrap });

        var share = new StackPanel
        {
            Spacing = 6,
            Padding = new Thickness(12, 10, 12, 12),
            CornerRadius = new CornerRadius(6),
            Background = Themed("RcPlate2"),
        };
        share.Children.Add(new TextBlock
        {
            Text = Str.Get("Pcs.PublishHead", herePath),
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        share.Children.Add(new TextBlock
        {
            Text = Str.Get("Pcs.PublishWhat"),
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Themed("RcInk2"),
        });
        var publish = new Button { Content = Str.Get("Pcs.Publish") };
        var published = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        share.Children.Add(publish);
        share.Children.Add(published);
        body.Children.Add(share);

        var choose = new StackPanel
        {
            Spacing = 6,
            Padding = new Thickness(12, 10, 12, 12),
            CornerRadius = new CornerRadius(6),
            Background = Themed("RcPlate2"),
        };
        choose.Children.Add(new TextBlock { Text = Str.Get("Pcs.PickHead"), FontWeight = FontWeights.SemiBold });
        var pick = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = Str.Get("Pcs.Loading"),
        };
        var pickNote = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Themed("RcInk2") };
        choose.Children.Add(pick);
        choose.Children.Add(pickNote);
        body.Children.Add(choose);

        // LoadListings fills this list when the dialog opens, and the combo's indices are expected
        // to line up with it.
        var heads = new List<Pcs.ListingHead>();

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Pcs.Title"),
            Content = body,
            PrimaryButtonText = Str.Get("Pcs.Compare"),
            SecondaryButtonText = Str.Get("Pcs.Forget"),
            CloseButtonText = Str.Get("Btn.Close"),
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = Root.RequestedTheme,
        };
        Widen(dialog, 640);
        publish.Click += (_, _) => PublishHere(herePath, hereNode, publish, published);
        // Listings load only after the dialog opens, so the combo first shows the loading
        // placeholder.
        dialog.Opened += (_, _) => LoadListings(pick, pickNote, heads);

        var result = await ShowDialogAsync(dialog);
        // Both Compare and Forget need a valid pick, so closing the dialog, making no selection or
        // holding an index outside heads ends here.
        if (result == ContentDialogResult.None || pick.SelectedIndex < 0 || pick.SelectedIndex >= heads.Count)
        {
            return;
        }

        var head = heads[pick.SelectedIndex];
        // The secondary button is Forget, and only listings marked Mine are removed. A false
        // result from RemoveAsync is reported with the publish-failure text.
        if (result == ContentDialogResult.Secondary)
        {
            if (!head.Mine)
            {
                Say(Str.Get("Pcs.NotYours"));
                return;
            }
            var removed = await Pcs.RemoveAsync(head.Id);
            Say(Str.Get(removed ? "Pcs.Forgotten" : "Pcs.PublishFailed"));
            return;
        }

        // Working stays held while the listing is fetched and the comparison is shown. A null
        // listing is reported as offline.
        using (Working())
        {
            var listing = await Pcs.ListingAsync(head.Id);
            if (listing is null)
            {
                Say(Str.Get("Pcs.Offline"));
                return;
            }
            await ShowComparisonAsync(head, listing);
        }
    }

    async void OnRequireProClick(object sender, RoutedEventArgs e)
    {
        // The element's string Tag names the feature to reveal, and clicks from elements without
        // one are ignored.
        var feature = (sender as FrameworkElement)?.Tag as string;
        if (feature is null)
        {
            return;
        }
        // Hide the space dialog first: showing two at once throws, and the window then
        // just does nothing about your click.
        _duplicatesDialog?.Hide();
        await RevealAsync(feature);
    }

    async void OnExportClick(object sender, RoutedEventArgs e)
    {
        // A missing Tag means "csv". "csv-all" passes true to Collect, "clip" copies to the
        // clipboard, and any other value saves to a file.
        var mode = (sender as FrameworkElement)?.Tag as string ?? "csv";
        var rows = new List<(int Level, FolderNode Node)>();
        Collect(_roots, 0, mode == "csv-all", rows);
        // An empty tree exports nothing and gives no message.
        if (rows.Count == 0)
        {
            return;
        }

        var csv = new StringBuilder();
        csv.AppendLine("Level,Name,Size,Bytes,Files,ShareOfParent,Modified");
        foreach (var (level, node) in rows)
        {
            csv.Append(level).Append(',');
            // Text fields go through Csv, while numeric fields are appended as they are.
            csv.Append(Csv(node.Name)).Append(',');
            csv.Append(Csv(node.SizeText)).Append(',');
            csv.Append(node.Measured).Append(',');
            // Files is written only for directories, and other rows get 0.
            csv.Append(node.IsDirectory ? node.Files : 0).Append(',');
            // The share is written as a percentage with two decimals, so 0.1234 becomes 12.34.
            // Invariant culture keeps a dot as the decimal mark, so it cannot clash with the comma
            // separators.
            csv.Append((node.EffectiveShare * 100).ToString("F2", CultureInfo.InvariantCulture)).Append(',');
            csv.AppendLine(Csv(node.ModifiedText));
        }

        if (mode == "clip")
        {
            var package = new DataPackage();
            package.SetText(csv.ToString());
            Clipboard.SetContent(package);
            Say($"Copied {rows.Count:N0} rows.");
            return;
        }

        try
        {
            var picker = new FileSavePicker();
            // In a desktop WinUI window the picker must be tied to the window handle before it is
            // shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.SuggestedFileName = $"reclaim-{_drive}";
            picker.FileTypeChoices.Add(Str.Get("Csv.Type"), new List<string> { ".csv" });
            var file = await picker.PickSaveFileAsync();
            // A cancelled picker returns silently.
            if (file is null)
            {
                return;
            }
            await FileIO.WriteTextAsync(file, csv.ToString());
            Say($"Wrote {rows.Count:N0} rows to {file.Name}.");
        }
        catch (Exception ex)
        {
            // Any failure while picking or writing is shown in a dialog with the exception
            // message.
            await Tell(Str.Get("Csv.Failed"), ex.Message);
        }
    }

    async void OfferJournal()
    {
        if (_drive == 0 || _client is null)
        {
            return;
        }

        // The drive is copied so the journal, the reindex and every message keep the drive that
        // was open when the offer began.
        var drive = _drive;
        // If the volume is not listed, the total is 0 and JournalSizeFor gets 0.
        var total = _volumes.FirstOrDefault(v => v.Drive == drive)?.TotalBytes ?? 0L;
        var size = JournalSizeFor(total);

        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = Str.Get("Journal.Title", drive),
            Content = new TextBlock
            {
                Text = Str.Get("Journal.Body", drive, Format.Bytes(size)),
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = Str.Get("Journal.Create"),
            CloseButtonText = Str.Get("Btn.NotNow"),
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        Say(Str.Get("Journal.Creating", drive));
        App.Note($"Creating a {Format.Bytes(size)} change journal on {drive}:");
        // CreateJournal runs on the thread pool. A declined consent has its own code, and any
        // other nonzero code is logged and reported.
        var code = await Task.Run(() => CreateJournal(drive, size));
        if (code == ConsentDeclined)
        {
            Say(Str.Get("Journal.Declined"));
            return;
        }
        if (code != 0)
        {
            App.Note($"fsutil usn createjournal on {drive}: failed with {code}");
            Say(Str.Get("Journal.Failed", drive, code));
            return;
        }

        using (Working())
        {
            try
            {
                // A ServiceException from the reindex is swallowed, so the success message and the
                // reopen still happen; _rereading is set only when the reindex returns.
                await _client.ReindexAsync(drive);
                _rereading = true;
            }
            catch (ServiceException)
            {
            }
            Say(Str.Get("Journal.Created", drive));
            await OpenVolumeAsync(drive);
        }
    }
}
