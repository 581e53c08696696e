/*
 * Builds parts of the main window: a picker of folder listings published by PCs, publishing this
 * PC's listing of one folder, a dialog that plays saved daily drive snapshots as a treemap, an
 * editable grid of cleanup rules, and compaction of a WSL disk. LoadListings and PublishHere go
 * through Pcs, and PublishHere first pages through the children of a node via _client. In Lapse,
 * local functions share one per-day snapshot cache, and the slider, timer and button drive each
 * other. RulesPanel keeps the caller's rows list in step with the rows on screen as they are added
 * and removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static Reclaim.App.Str;

namespace Reclaim.App;

public sealed partial class MainWindow : Window
{
    /// <summary>Fills the choice of listings, in the order of <paramref name="heads"/>, which it refills.</summary>
    async Task LoadListings(ComboBox pick, TextBlock pickNote, List<Pcs.ListingHead> heads)
    {
        // A null answer means the service could not be reached; it is kept apart from an empty
        // answer so the placeholder can say which case happened.
        var answer = await Pcs.ListingsAsync();
        heads.Clear();
        // A null answer or null Listings leaves heads empty, and heads is rebuilt in the same
        // order as the combo items, so a selected index picks the matching head.
        heads.AddRange(answer?.Listings ?? []);
        pick.Items.Clear();
        foreach (var head in heads)
            pick.Items.Add($"{head.Pc}  ·  {head.Path}  ·  {Format.Bytes(head.TotalBytes)}  ·  {head.TakenUtc.ToLocalTime():d MMM yyyy HH:mm}{(head.Mine ? "  " + Get("Pcs.ThisPc") : "")}");
        pick.PlaceholderText = heads.Count == 0 ? Get(answer == null ? "Pcs.Offline" : "Pcs.Nothing") : Get("Pcs.Choose");
        pickNote.Text = heads.Count == 0 ? Get("Pcs.NothingWhy") : Get("Pcs.Ready", heads.Count);
        // With no listings the picker is disabled and its placeholder explains why.
        pick.IsEnabled = heads.Count > 0;
    }

    /// <summary>Publishes this PC's listing of a folder, one level deep, for other PCs to compare against.</summary>
    async Task PublishHere(string herePath, int hereNode, Button publish, TextBlock published)
    {
        // Publishing stays disabled until the end, and it is turned back on after both success and
        // an exception.
        publish.IsEnabled = false;
        published.Visibility = Visibility.Visible;
        published.Text = Get("Pcs.Publishing");
        try
        {
            var entries = new List<Pcs.Entry>();
            var offset = 0;
            while (true)
            {
                // Reads the node's children one page at a time, sorted by size, starting at
                // offset.
                var page = await _client.GetChildrenAsync(_drive, hereNode, Reclaim.Ipc.SortBy.Size, true, offset, PageSize, default);
                foreach (var f in page.Entries)
                    if ((f.Flags & Reclaim.Ipc.EntryFlags.Link) == 0)
                        entries.Add(new Pcs.Entry(f.Name, f.Allocated, f.Files, (f.Flags & Reclaim.Ipc.EntryFlags.Folder) != 0));
                // Stops once every entry has been read, on an empty page so an overstated total
                // cannot loop forever, or at 4096 entries. That cap is checked only after a whole
                // page, so the list can pass 4096 by up to one page.
                if (offset + page.Entries.Count >= page.Total || page.Entries.Count == 0 || entries.Count >= 4096) break;
                offset += PageSize;
            }
            var outcome = await Pcs.PublishAsync(herePath, entries);
            App.Note($"Compare: published {herePath} ({entries.Count} entries): {outcome.Note}");
            // The "not-pro" note gets its own message, and every other failure shows the generic
            // one.
            published.Text = outcome.Ok
                ? Get("Pcs.Published", entries.Count)
                : Get(outcome.Note == "not-pro" ? "Pcs.NotSeated" : "Pcs.PublishFailed");
        }
        catch (Exception ex)
        {
            // Any failure while paging or publishing is shown as the exception's message in place
            // of the status.
            published.Text = ex.Message;
        }
        publish.IsEnabled = true;
    }

    void Lapse(object s, RoutedEventArgs e)
    {
        var drive = _drive;
        var days = History.Available(drive);
        // A time lapse needs at least two saved days, and the message tells zero days apart from
        // one.
        if (days.Count < 2)
        {
            Say(Get(days.Count == 0 ? "Lapse.None" : "Lapse.One", drive, days.Count));
            return;
        }
        // Caches each day index's tile, including null for a snapshot that could not be read, so
        // moving back and forth never reloads a day.
        var snapshots = new Dictionary<int, MapTile?>();
        var caption = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var map = new Treemap { Height = 320 };
        // One slider step per saved day. For example, five days give values 0 to 4.
        var slider = new Slider { Minimum = 0, Maximum = days.Count - 1, StepFrequency = 1 };
        var play = new Button { Content = Get("Lapse.Play") };
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);

        MapTile? Load(int i)
            => snapshots.TryGetValue(i, out var t) ? t
            : snapshots[i] = History.On(drive, days[i]) is { } snapshot ? TilesOf(drive, snapshot) : null;
        void Show(int i)
        {
            // A null tile means that day's snapshot could not be read, so the map is cleared and
            // the caption names the date.
            var tile = Load(i);
            if (tile == null)
            {
                caption.Text = Get("Lapse.Unreadable", days[i].ToString("d MMM yyyy"));
                map.Show(Array.Empty<FolderNode>());
                return;
            }
            map.ShowTree(tile, $"{drive}:\\");
            // Shows a 1-based position, so index 2 of 5 days reads as 3 of 5.
            caption.Text = Get("Lapse.Caption", days[i].ToString("D"), Format.Bytes(tile.Node.Measured), tile.Children.Count, i + 1, days.Count);
        }

        // The slider reports a double, so the value is rounded to the nearest day index.
        slider.ValueChanged += (_, args) => Show((int)Math.Round(args.NewValue));
        timer.Tick += (_, _) =>
        {
            // Playback stops on the last day and the button reverts to Play.
            if (slider.Value >= slider.Maximum)
            {
                timer.Stop();
                play.Content = Get("Lapse.Play");
                return;
            }
            // Moving the slider raises ValueChanged, which redraws the map, so the timer never
            // calls Show itself.
            slider.Value += 1;
        };
        play.Click += (_, _) =>
        {
            if (timer.IsRunning)
            {
                timer.Stop();
                play.Content = Get("Lapse.Play");
                return;
            }
            // Pressing Play while on the last day rewinds to the first day before starting.
            if (slider.Value >= slider.Maximum) slider.Value = 0;
            play.Content = Get("Lapse.Pause");
            timer.Start();
        };

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(caption);
        panel.Children.Add(map);
        panel.Children.Add(slider);
        panel.Children.Add(play);
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Content = panel, CloseButtonText = Get("Lapse.Close") };
        // Stops the timer so it does not keep moving the slider after the dialog is gone.
        dialog.Closed += (_, _) => timer.Stop();
        // The slider starts at 0 without raising ValueChanged, so the first day is drawn here.
        dialog.Opened += (_, _) => Show(0);
        // The dialog runs without being awaited, so Lapse returns at once.
        _ = dialog.ShowAsync();
    }

    StackPanel RulesPanel(List<(CheckBox, TextBox, NumberBox, TextBox)> rows)
    {
        var content = new StackPanel();
        var label = new TextBlock { Text = Get("Rules.Header"), Opacity = 0.6 };
        content.Children.Add(label);
        var titles = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 12, 0, 0) };
        // Zero marks the one star column for the folder, and the others are fixed pixel widths.
        // The fifth column, over the remove buttons, has an empty title.
        foreach (var width in new[] { 28, 0, 64, 84, 32 })
        {
            titles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width == 0 ? 1 : width, width == 0 ? GridUnitType.Star : GridUnitType.Pixel) });
            var title = new TextBlock
            {
                Text = Get(titles.Children.Count switch { 0 => "Rules.ColOn", 1 => "Rules.ColFolder", 2 => "Rules.ColDays", 3 => "Rules.ColPattern", _ => "" }),
                Opacity = 0.6,
                FontSize = 12,
            };
            Grid.SetColumn(title, titles.Children.Count);
            titles.Children.Add(title);
        }
        content.Children.Add(titles);

        var list = new StackPanel { Spacing = 6 };
        content.Children.Add(list);

        // Each row joins both rows and list. Its remove button takes the same tuple and grid back
        // out, so rows only ever holds rows still on screen.
        void AddRow(Rule rule)
        {
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var on = new CheckBox { IsChecked = rule.On, MinWidth = 0, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
            ToolTipService.SetToolTip(on, Get("Rules.OnHint"));
            var folder = new TextBox { Text = rule.Folder, PlaceholderText = Get("Rules.FolderHint") };
            // Days are limited to the range 0 to 3650.
            var days = new NumberBox { Value = rule.Days, Minimum = 0, Maximum = 3650, SmallChange = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            ToolTipService.SetToolTip(days, Get("Rules.DaysHint"));
            var pattern = new TextBox { Text = rule.Pattern, PlaceholderText = Get("Rules.PatternHint") };
            var remove = new Button { Content = "✕", Padding = new Thickness(8, 4, 8, 4) };
            ToolTipService.SetToolTip(remove, Get("Rules.Remove"));
            Grid.SetColumn(on, 0);
            Grid.SetColumn(folder, 1);
            Grid.SetColumn(days, 2);
            Grid.SetColumn(pattern, 3);
            Grid.SetColumn(remove, 4);
            grid.Children.Add(on);
            grid.Children.Add(folder);
            grid.Children.Add(days);
            grid.Children.Add(pattern);
            grid.Children.Add(remove);
            var entry = (on, folder, days, pattern);
            rows.Add(entry);
            list.Children.Add(grid);
            remove.Click += (_, _) => { rows.Remove(entry); list.Children.Remove(grid); };
        }

        // The grid starts from the saved rules, in their stored order.
        foreach (var rule in Rules.All) AddRow(rule);

        var action = new DropDownButton { Content = Get("Rules.Preset"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        var menu = new MenuFlyout();
        var add = new MenuFlyoutItem { Text = Get("Rules.Add") };
        // A blank rule is on, with no folder or pattern and 90 days.
        add.Click += (_, _) => AddRow(new Rule(true, "", 90, ""));
        var downloads = new MenuFlyoutItem { Text = Get("Rules.Downloads") };
        downloads.Click += (_, _) => AddRow(Rules.Downloads);
        var temp = new MenuFlyoutItem { Text = Get("Rules.Temp") };
        temp.Click += (_, _) => AddRow(Rules.Temp);
        menu.Items.Add(add);
        menu.Items.Add(downloads);
        menu.Items.Add(temp);
        action.Flyout = menu;
        content.Children.Add(action);
        return content;
    }

    static async Task<int> TrimAsync(Wsl.Disk disk)
    {
        // The WSL calls block, so they run on the thread pool and the caller's thread stays free.
        var exit = await Task.Run(() =>
        {
            var distro = disk.Distro;
            // Trim runs only when the disk names a distro that is running right now.
            if (distro != null && Wsl.Running().Contains(distro))
                Wsl.Trim(distro);
            // WSL is shut down before compaction, which starts three seconds later. The result is
            // the exit code from Compact.
            Wsl.Shutdown();
            Thread.Sleep(3000);
            return Wsl.Compact(disk.Path);
        });
        return exit;
    }
}
