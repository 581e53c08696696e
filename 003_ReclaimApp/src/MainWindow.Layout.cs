using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Reclaim.Ipc;

namespace Reclaim.App;

// What the XAML compiler would make of MainWindow.xaml, written by hand like MainWindow.11.xaml.cs:
// InitializeComponent builds the layout and hands each element with a connection id to Connect,
// as the markup loader does; the item templates do the same for each item they show.
public sealed partial class MainWindow
{
    /// <summary>
    /// Makes InitializeComponent run only once per window.
    /// </summary>
    private bool _contentLoaded;
    private MenuFlyout FolderMenu = null!;
    private MenuFlyout DriveMenu = null!;
    private MenuFlyout SortMenu = null!;

    /// <summary>The window whose handlers the item templates connect to.</summary>
    private static MainWindow? _templated;

    /// <summary>
    /// Builds the root's six rows: title bar, trial bar, progress bar, main area, action bars and
    /// status. _templated is set before any element is made, because templates that load items
    /// during the build call back into it; when there are two windows, the last one initialised
    /// receives every item.
    /// </summary>
    private void InitializeComponent()
    {
        if (_contentLoaded) return;
        _templated = this;

        var root = Element(2, new BusyRoot());
        root.Background = Themed("RcGround");
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            root.RowDefinitions.Add(new RowDefinition { Height = height });
        root.Resources["StagedItemTemplate"] = Template("TemplateSlot");
        root.Resources["BatchTemplate"] = Template("TemplateSlot");
        root.Resources["DuplicateSetTemplate"] = Template("TemplateSlot");

        Place(root, TitleBarRow(), 0);
        var trial = Element(52, new InfoBar { Severity = InfoBarSeverity.Informational, IsOpen = false });
        trial.Content = Column(6, Element(160, new TextBlock { TextWrapping = TextWrapping.Wrap }),
            Row(8, Element(161, new Button { Style = Accent() }), Element(162, new HyperlinkButton())));
        Place(root, trial, 1);
        Place(root, Element(51, new ProgressBar { Visibility = Visibility.Collapsed, IsIndeterminate = true }), 2);
        Place(root, MainArea(), 3);
        Place(root, BarsRow(), 4);
        Place(root, StatusRow(), 5);

        Content = root;
        _contentLoaded = true;
    }

    // ---- the rows of the window ----

    private Grid TitleBarRow()
    {
        // The title bar proper is the part that drags the window; what is clicked sits beside it.
        var bar = new Grid { Height = 48, Padding = new Thickness(12, 0, 0, 0), ColumnSpacing = 8 };
        // Columns: where (name, drive pill, scope), the drag area that takes the remaining width,
        // filter box, tools, Pro buttons, and a 138-wide border.
        foreach (var width in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = width });

        var name = new TextBlock { Text = "Reclaim", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        // The pill's usage track is 52 wide, and its fill (191) starts at width 0.
        var track = new Grid { Width = 52, Height = 4, Background = Themed("RcSunk"), VerticalAlignment = VerticalAlignment.Center };
        track.Children.Add(Element(191, new Rectangle { Fill = Themed("RcReclaim"), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 }));
        var pill = Element(164, new Border
        {
            Visibility = Visibility.Collapsed, CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 3, 10, 3),
            Background = Themed("RcPlate2"), VerticalAlignment = VerticalAlignment.Center,
            Child = Row(8, Element(189, new TextBlock { FontWeight = FontWeights.SemiBold }), track,
                Element(190, new TextBlock { FontSize = 12, Opacity = 0.75 })),
        });
        DriveMenu = new MenuFlyout();
        // Filled each time it opens, so it lists the drives as they are now.
        DriveMenu.Opening += (_, _) => FillDriveMenu();
        FlyoutBase.SetAttachedFlyout(pill, DriveMenu);
        // The pill is a Border, not a button, so its flyout is opened on tap.
        pill.Tapped += (_, _) => FlyoutBase.ShowAttachedFlyout(pill);

        var scope = Element(163, Row(4, Element(192, new Button { Content = "\u2191", Padding = new Thickness(8, 2, 8, 2) }), Element(193, new Button())));
        scope.Visibility = Visibility.Collapsed;
        var where = Row(8, name, pill, scope);
        where.VerticalAlignment = VerticalAlignment.Center;
        Place(bar, where, column: 0);
        // A transparent background rather than none, so the whole area takes pointer input, not
        // only its text.
        var drag = Element(195, new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) });
        drag.Children.Add(Element(194, new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis }));
        Place(bar, drag, column: 1);
        Place(bar, Element(188, new TextBox { PlaceholderText = Str.Get("Filter.Placeholder"), Width = 260, VerticalAlignment = VerticalAlignment.Center }), column: 2);

        FolderMenu = new MenuFlyout();
        foreach (var (id, key) in new[] { (170, "Menu.Compare"), (171, "Menu.TimeLapse"), (172, "Menu.Rules"), (173, "Menu.ComparePcs"), (174, "Menu.Duplicates"), (175, "Menu.SimilarMedia") })
            FolderMenu.Items.Add(Element(id, new MenuFlyoutItem { Text = Str.Get(key) }));
        FolderMenu.Items.Add(new MenuFlyoutSeparator());
        // Export items carry what they export in their Tag: csv, csv-all or clip.
        foreach (var (id, tag) in new[] { (176, "csv"), (177, "csv-all"), (178, "clip") })
            FolderMenu.Items.Add(Element(id, new MenuFlyoutItem { Text = Str.Get("Menu.Export." + tag), Tag = tag }));

        SortMenu = new MenuFlyout();
        // Items that share a GroupName are exclusive, so one measure, one view and one sort are
        // checked at a time.
        void Radio(int id, string group, string tag, string key) =>
            SortMenu.Items.Add(Element(id, new RadioMenuFlyoutItem { GroupName = group, Tag = tag, Text = Str.Get(key) }));
        Radio(179, "measure", "logical", "Menu.Logical");
        Radio(180, "measure", "physical", "Menu.Allocated");
        SortMenu.Items.Add(new MenuFlyoutSeparator());
        Radio(181, "view", "basic", "Menu.ViewBasic");
        Radio(182, "view", "tree", "Menu.ViewTree");
        Radio(183, "view", "both", "Menu.ViewBoth");
        SortMenu.Items.Add(new MenuFlyoutSeparator());
        Radio(184, "sort", "allocated", "Menu.SortLargest");
        Radio(185, "sort", "files", "Menu.SortFiles");
        Radio(186, "sort", "name", "Menu.SortName");
        Radio(187, "sort", "modified", "Menu.SortRecent");

        var settings = new Grid();
        settings.Children.Add(Element(167, new Button { Content = new FontIcon { Glyph = "\uE713", FontSize = 14 } }));
        // A count badge over the settings button's corner. It takes no hit testing, so clicks pass
        // through to the button beneath it.
        settings.Children.Add(Element(168, new Border
        {
            Visibility = Visibility.Collapsed, Background = Themed("RcReclaim"), CornerRadius = new CornerRadius(7), MinWidth = 14, Height = 14,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -4, -4, 0),
            IsHitTestVisible = false,
            Child = Element(169, new TextBlock { FontSize = 9, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Themed("RcPlate") }),
        }));
        // The View drop-down has no id, because nothing connects to it.
        var tools = Row(6,
            Element(165, new DropDownButton { Content = Str.Get("Menu.Tools"), Flyout = FolderMenu }),
            new DropDownButton { Content = Str.Get("Menu.View"), Flyout = SortMenu },
            Element(166, new Button { Content = new FontIcon { Glyph = "\uE72C", FontSize = 14 } }),
            settings);
        tools.VerticalAlignment = VerticalAlignment.Center;
        Place(bar, tools, column: 3);
        var pro = Row(0, Element(196, new Button { Visibility = Visibility.Collapsed }),
            Element(197, new Button { Visibility = Visibility.Collapsed, Style = Accent() }));
        pro.VerticalAlignment = VerticalAlignment.Center;
        Place(bar, pro, column: 4);
        Place(bar, Element(198, new Border { Width = 138 }), column: 5);
        return bar;
    }

    private Grid MainArea()
    {
        var area = new Grid();
        // Four columns: the rail (its definition connected as 63), tree and findings, splitter,
        // and map.
        area.ColumnDefinitions.Add(Element(63, new ColumnDefinition { Width = new GridLength(260) }));
        area.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        area.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        area.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The rail's three lists build their items through TemplateSlot, like every item template
        // here.
        var rail = Column(10,
            Element(140, new ItemsControl { ItemTemplate = Template("TemplateSlot") }),
            Element(141, new ItemsControl { ItemTemplate = Template("TemplateSlot") }),
            Row(8, new TextBlock { Text = Str.Get("Rail.SavedViews"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center },
                Element(143, new Button { Content = Str.Get("Rail.SaveView"), Padding = new Thickness(8, 2, 8, 2) })),
            Element(142, new ItemsControl { ItemTemplate = Template("TemplateSlot") }));
        Place(area, Element(64, new Border
        {
            Background = Themed("RcPlate"), BorderBrush = Themed("RcRuleSoft"), BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new ScrollViewer { Content = rail, Padding = new Thickness(10) },
        }), column: 0);

        var center = new Grid { Padding = new Thickness(8, 0, 8, 0) };
        foreach (var height in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
            center.RowDefinitions.Add(new RowDefinition { Height = height });
        Place(center, HeaderRow(), 0);
        // Selection is off, and each row is built by the TreeRow template.
        var tree = Element(86, new TreeView { SelectionMode = TreeViewSelectionMode.None, ItemTemplate = Template("TreeRow"), CanDragItems = false });
        Place(center, tree, 1);
        // Shares row 1 with the tree and, being added later, is drawn over it when made visible.
        Place(center, Element(87, new TextBlock { Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24), Opacity = 0.8 }), 1);
        Place(center, FindingsPanel(), 2);
        Place(area, center, column: 1);

        // The splitter sits in an Auto column between the centre and the map's 420-wide border.
        Place(area, Element(66, new PaneSplitter()), column: 2);
        var map = new Grid { RowSpacing = 6, Padding = new Thickness(8) };
        map.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        map.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Place(map, Element(85, new TextBlock { FontSize = 11, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis }), 0);
        Place(map, Element(67, new Treemap()), 1);
        Place(area, Element(65, new Border { Width = 420, Child = map, Background = Themed("RcPlate") }), column: 3);
        return area;
    }

    /// <summary>The column heads above the tree, as wide as the row cells.</summary>
    private Grid HeaderRow()
    {
        var columns = ColumnLayout.Current;
        // Indented by TreeInset, so the heads sit over the cells of the tree rows.
        var head = new Grid { Padding = new Thickness(TreeInset, 6, 0, 6) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = columns.NameMin });
        // Widths are read through functions, so Fit picks up every change in ColumnLayout. The
        // Name column takes the rest of the width but never less than NameMin.
        var cells = new List<(TextBlock Cell, Func<double> Width)>
        {
            (Element(139, Head("ALLOCATED")), () => columns.Size),
            (Head(Str.Get("Head.Reclaimable")), () => columns.Reclaim),
            (Element(138, Head("Δ 7 D")), () => columns.Delta),
            (Head(Str.Get("Head.Files")), () => columns.Files),
            (Head(Str.Get("Head.Share")), () => columns.Share),
            (Head(Str.Get("Head.Modified")), () => columns.Modified),
        };
        // Name takes column 0, and each cell after it gets the next Auto column in list order, so
        // the list order is the order on screen.
        head.Children.Add(Head(Str.Get("Head.Name")));
        foreach (var (cell, _) in cells)
        {
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(cell, head.ColumnDefinitions.Count - 1);
            head.Children.Add(cell);
        }
        void Fit() { foreach (var (cell, width) in cells) cell.Width = width(); }
        Fit();
        // Refits whenever any property of the layout changes.
        columns.PropertyChanged += (_, _) => Fit();
        return head;
    }

    private StackPanel FindingsPanel()
    {
        // One findings card: title, amount, detail, an optional progress bar, then a button. The
        // ids name the card and its three connected parts.
        Border Card(int id, int amount, int detail, int button, string title, ProgressBar? progress = null)
        {
            var words = Column(2, new TextBlock { Text = Str.Get(title), FontWeight = FontWeights.SemiBold },
                Element(amount, new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold }),
                Element(detail, new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.8 }));
            if (progress is not null) words.Children.Add(progress);
            words.Children.Add(Element(button, new Button { Margin = new Thickness(0, 6, 0, 0) }));
            return Element(id, new Border
            {
                Background = Themed("RcPlate"), CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Width = 260, Child = words,
            });
        }

        var shadow = Card(69, 84, 82, 83, "Shadow.Title");
        // Comes after the Card call, which has already passed the card's button (83) to Connect.
        ShadowButton.Content = Str.Get("Shadow.Manage");
        shadow.Visibility = Visibility.Collapsed;
        var duplicates = Card(70, 81, 78, 80, "Dup.Title",
            Element(79, new ProgressBar { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) }));
        // Findings, the shadow card and the duplicates card scroll sideways in one row; vertical
        // scrolling is off, so the pane keeps its height.
        var pane = Element(68, Column(6,
            Element(71, new TextBlock { FontWeight = FontWeights.SemiBold }),
            new ScrollViewer
            {
                HorizontalScrollMode = ScrollMode.Enabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = Row(8, Element(72, new ItemsControl
                {
                    ItemTemplate = Template("TemplateSlot"),
                    ItemsPanel = (ItemsPanelTemplate)XamlReader.Load(
                        "<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Orientation='Horizontal' Spacing='8'/></ItemsPanelTemplate>"),
                }), shadow, duplicates),
            }));
        pane.Visibility = Visibility.Collapsed;
        pane.Padding = new Thickness(0, 8, 0, 8);
        return pane;
    }

    private Grid BarsRow()
    {
        var bars = new Grid();
        // Both bars fill the same cell; when both show, selection is drawn over work because it is
        // added later.
        var work = Element(88, new Border
        {
            Visibility = Visibility.Collapsed, Background = Themed("RcPlate2"), Padding = new Thickness(12, 6, 12, 6),
            Child = Row(12, Element(95, new TextBlock { VerticalAlignment = VerticalAlignment.Center }),
                Element(96, new ProgressBar { Width = 160, Maximum = 1, VerticalAlignment = VerticalAlignment.Center }),
                Element(97, new Button { Content = Str.Get("Del.Batch.Stop") })),
        });
        var selection = Element(89, new Border
        {
            Visibility = Visibility.Collapsed, Background = Themed("RcPlate2"), Padding = new Thickness(12, 6, 12, 6),
            Child = Row(8, Element(90, new TextBlock { VerticalAlignment = VerticalAlignment.Center }),
                Element(91, new Button { Content = Str.Get("Select.Clear") }),
                Element(92, new Button { Content = Str.Get("Select.Stage") }),
                Element(93, new Button { Content = Str.Get("Btn.MoveToBin") }),
                Element(94, new Button { Content = Str.Get("Btn.DeletePermanently") })),
        });
        bars.Children.Add(work);
        bars.Children.Add(selection);
        return bars;
    }

    private Grid StatusRow()
    {
        var status = new Grid { Padding = new Thickness(12, 4, 12, 4), ColumnSpacing = 16, Background = Themed("RcPlate") };
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var live = Element(53, Row(6, Element(61, new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center }),
            Element(62, new TextBlock { FontSize = 12 })));
        Place(status, live, column: 0);
        Place(status, Element(54, new Border { Child = Element(60, new TextBlock { FontSize = 12, Opacity = 0.8 }) }), column: 1);
        Place(status, Row(6, Element(55, new Border { Child = Element(58, new TextBlock { FontSize = 12, Opacity = 0.8 }) }),
            Element(59, new HyperlinkButton { Visibility = Visibility.Collapsed, Padding = new Thickness(4, 0, 4, 0), FontSize = 12 })), column: 2);
        Place(status, Element(56, new Border { Child = Element(57, new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis }) }), column: 3);

        // The row menu is built alongside the status row but never added to it; only Connect
        // receives it, as 98.
        var menu = Element(98, new MenuFlyout());
        menu.Items.Add(Element(99, new MenuFlyoutItem { IsEnabled = false }));
        menu.Items.Add(Element(100, new MenuFlyoutSeparator()));
        foreach (var (id, key) in new[] { (101, "Menu.Stage"), (102, "Btn.MoveToBin"), (103, "Btn.DeletePermanently"), (104, "Menu.Empty"),
                     (105, "Menu.ShowInExplorer"), (106, "Menu.MeasureOnDisk"), (107, "Menu.UninstallSteam"), (108, "Menu.RefreshRows") })
            menu.Items.Add(Element(id, new MenuFlyoutItem { Text = Str.Get(key) }));
        return status;
    }

    /// <summary>The drives, to open one from the pill.</summary>
    private void FillDriveMenu()
    {
        // Cleared first, so items do not pile up across openings.
        DriveMenu.Items.Clear();
        foreach (var chip in _volumes)
        {
            var item = new MenuFlyoutItem { Text = $"{chip.Drive}:  ·  {chip.Caption}  ·  {chip.CapacityText}" };
            var drive = chip.Drive;
            item.Click += async (_, _) => await OpenVolumeAsync(drive);
            DriveMenu.Items.Add(item);
        }
    }

    // ---- the item templates ----

    /// <summary>
    /// A template whose one element is this program's own: it builds the item's elements when it
    /// is given the item. Markup can name such an element only through the application's type
    /// provider, <see cref="App.GetXamlType(string)"/>.
    /// </summary>
    private static DataTemplate Template(string element) => (DataTemplate)XamlReader.Load(
        "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:rc='using:Reclaim.App'>" +
        $"<rc:{element}/></DataTemplate>");

    /// <summary>The item templates' elements, connected by id as the markup loader connects a
    /// template's: its binding object first, then its events.</summary>
    internal static FrameworkElement BuildItem(object item)
    {
        // Every item builds into the window that ran InitializeComponent last. Items of any type
        // not listed show their ToString text.
        var window = _templated!;
        return item switch
        {
            DuplicateSet => window.DuplicateSetItem(),
            DuplicateCopy => window.Bound(14, new HyperlinkButton(), []),
            Batch => window.BatchItem(),
            StagedItem => window.StagedItemRow(),
            Finding => window.FindingItem(),
            RailFinding finding => window.RailItem(finding),
            SavedView view => window.SavedItem(view),
            VolumeChip chip => window.ChipItem(chip),
            _ => new TextBlock { Text = item.ToString() },
        };
    }

    /// <summary>Connects a template's root and its elements, and shows the item the root holds.</summary>
    private T Bound<T>(int rootId, T root, (int Id, object Element)[] elements) where T : FrameworkElement
    {
        // The order matters: the binding object connects the root and each element before the
        // window's Connect does, and Update runs only after all are connected.
        var bindings = GetBindingConnector(rootId, root);
        bindings.Connect(rootId, root);
        Connect(rootId, root);
        foreach (var (id, element) in elements)
        {
            bindings.Connect(id, element);
            Connect(id, element);
        }
        ((IMainWindow_Bindings)bindings).Update();
        return root;
    }

    private StackPanel DuplicateSetItem()
    {
        TextBlock title = new() { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
            amount = new() { Opacity = 0.75 };
        // Each copy is again a TemplateSlot item, and it builds as a DuplicateCopy link.
        var copies = new ItemsControl { ItemTemplate = Template("TemplateSlot") };
        HyperlinkButton stage = new() { Content = Str.Get("Dup.StageExtra") }, link = new() { Content = Str.Get("Dup.LinkExtra") };
        var root = Column(4, Row(10, title, amount), copies, Row(8, stage, link));
        root.Margin = new Thickness(0, 0, 0, 14);
        // 11 is the root, and 12 to 18 are this template's parts.
        return Bound(11, root, [(12, copies), (15, amount), (16, title), (17, stage), (18, link)]);
    }

    private Border BatchItem()
    {
        TextBlock title = new() { FontWeight = FontWeights.SemiBold }, amount = new() { Opacity = 0.75 },
            detail = new() { FontSize = 12, Opacity = 0.7 };
        HyperlinkButton restore = new() { Content = Str.Get("Quar.Restore") }, purge = new() { Content = Str.Get("Quar.Purge") };
        var root = new Border
        {
            Background = Themed("RcPlate2"), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8),
            Child = Column(2, Row(10, title, amount), detail, Row(8, restore, purge)),
        };
        return Bound(20, root, [(21, detail), (22, restore), (23, purge), (24, amount), (25, title)]);
    }

    private Grid StagedItemRow()
    {
        TextBlock amount = new() { Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center },
            path = new() { TextTrimming = TextTrimming.CharacterEllipsis }, detail = new() { FontSize = 12, Opacity = 0.7 };
        var unstage = new HyperlinkButton { Content = Str.Get("Stage.Unstage"), VerticalAlignment = VerticalAlignment.Center };
        var root = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 4, 0, 4) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Place(root, Column(0, path, detail), column: 0);
        Place(root, amount, column: 1);
        Place(root, unstage, column: 2);
        return Bound(27, root, [(28, amount), (29, unstage), (30, path), (31, detail)]);
    }

    private Button FindingItem()
    {
        TextBlock title = new() { FontWeight = FontWeights.SemiBold }, amount = new() { FontSize = 16 },
            detail = new() { FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
        var root = new Button { Width = 220, HorizontalContentAlignment = HorizontalAlignment.Left, Content = Column(2, title, amount, detail) };
        return Bound(74, root, [(75, detail), (76, amount), (77, title)]);
    }

    /// <summary>
    /// Rail findings, saved views and drive chips have no binding object. Their values are read
    /// once, at build, and only the root goes to Connect.
    /// </summary>
    private Button RailItem(RailFinding finding)
    {
        var words = Column(0,
            Row(8, new TextBlock { Text = finding.Title, FontWeight = FontWeights.SemiBold },
                new TextBlock { Text = finding.Amount, Foreground = finding.AmountBrush, FontWeight = FontWeights.SemiBold }),
            new TextBlock { Text = finding.Detail, FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        var root = new Button
        {
            Tag = finding.Key, Opacity = finding.Opacity, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 4), Content = words,
        };
        ToolTipService.SetToolTip(root, finding.Hint);
        Connect(149, root);
        return root;
    }

    private Button SavedItem(SavedView view)
    {
        var root = new Button
        {
            Tag = view.Name, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 4),
            Content = Column(0, new TextBlock { Text = view.Name }, new TextBlock { Text = view.Where, FontSize = 12, Opacity = 0.7 }),
        };
        Connect(145, root);
        return root;
    }

    private Button ChipItem(VolumeChip chip)
    {
        // The bar takes the RcReclaim colour from 90 percent used.
        var fill = new Rectangle { Fill = Themed(chip.UsedPercent >= 90 ? "RcReclaim" : "RcAccent"), HorizontalAlignment = HorizontalAlignment.Left,
            Width = chip.UsedPercent / 100 * 200 };
        var trouble = new Ellipse { Width = 8, Height = 8, Fill = Themed("RcReclaim"), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        var track = new Grid { Height = 4, Background = Themed("RcSunk"), Margin = new Thickness(0, 4, 0, 0) };
        track.Children.Add(fill);
        var root = new Button
        {
            Tag = chip.Drive, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4), BorderBrush = chip.IsCurrent ? Themed("RcAccent") : null,
            Content = Column(0,
                Row(6, new TextBlock { Text = $"{chip.Drive}:", FontWeight = FontWeights.SemiBold }, new TextBlock { Text = chip.Caption, Opacity = 0.75 }, trouble),
                new TextBlock { Text = chip.CapacityText, FontSize = 12, Opacity = 0.7 }, track),
        };
        // Reruns on every property change of the chip, so the trouble dot and the tooltip follow
        // its disk; with no disk, the tooltip is the filesystem.
        void Dress()
        {
            trouble.Visibility = chip.Disk is { Trouble: true } ? Visibility.Visible : Visibility.Collapsed;
            // Trim drops the trailing spaces when Why is empty.
            ToolTipService.SetToolTip(root, chip.Disk is { } disk ? $"{disk.Model}  ·  {disk.Media} {disk.Bus}  {disk.Why}".Trim() : chip.Filesystem);
        }
        Dress();
        chip.PropertyChanged += (_, _) => Dress();
        Connect(155, root);
        return root;
    }

    /// <summary>A tree row's elements inside its TreeViewItem, connected as one template.</summary>
    internal static void BuildRow(TreeViewItem item) => _templated!.TreeRowItem(item);

    private void TreeRowItem(TreeViewItem item)
    {
        // A transparent background rather than none, so a right click anywhere on the row opens
        // RowMenu.
        var row = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), ContextFlyout = RowMenu };
        var name = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        row.ColumnDefinitions.Add(name);
        TextBlock Cell() => new() { TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0, 0, 8, 0) };
        TextBlock size = Cell(), reclaim = Cell(), delta = Cell(), files = Cell(), modified = Cell();
        // Figures align right and the date aligns left.
        modified.TextAlignment = TextAlignment.Left;

        var bar = new Rectangle { HorizontalAlignment = HorizontalAlignment.Left, Height = 6, RadiusX = 2, RadiusY = 2 };
        var track = new Border { Background = Themed("RcSunk"), Height = 6, CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center, Child = bar };
        var shareText = new TextBlock { FontSize = 11, Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        var share = new Grid();
        share.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        share.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Place(share, track, column: 0);
        Place(share, shareText, column: 1);

        var cell = new Grid();
        var nameBar = new Border { Background = Themed("RcPlate2"), HorizontalAlignment = HorizontalAlignment.Left };
        var chevron = new TextBlock { FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 10, Width = 16, VerticalAlignment = VerticalAlignment.Center };
        var chip = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center };
        var label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var badgeText = new TextBlock { FontSize = 10 };
        var badge = new Border { CornerRadius = new CornerRadius(3), Padding = new Thickness(5, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center, Child = badgeText };
        var spinner = new ProgressRing { Width = 14, Height = 14 };
        var names = Row(6, chevron, chip, label, badge, spinner);
        cell.Children.Add(nameBar);
        cell.Children.Add(names);
        Place(row, cell, column: 0);
        // The cells take Auto columns after Name, in the same order as the heads in HeaderRow.
        foreach (var element in new FrameworkElement[] { size, reclaim, delta, files, share, modified })
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Place(row, element, column: row.ColumnDefinitions.Count - 1);
        }
        // The row is the item's content before Bound runs, so the first update finds every part in
        // place.
        item.Content = row;
        // 110 is the TreeViewItem itself. 112 is the name ColumnDefinition, not an element inside
        // it.
        Bound(110, item, [(111, row), (112, name), (113, cell), (114, size), (115, reclaim), (116, delta), (117, files), (118, share),
            (119, modified), (120, track), (121, shareText), (122, bar), (123, nameBar), (124, names), (125, badge), (126, badgeText),
            (127, chip), (128, label), (129, chevron), (130, spinner)]);
    }

    // ---- helpers ----

    /// <summary>Hands an element to Connect under its id, as the markup loader does, and returns it.</summary>
    private T Element<T>(int id, T element) where T : class
    {
        Connect(id, element);
        return element;
    }

    private static void Place(Grid grid, FrameworkElement element, int row = 0, int column = 0)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private static StackPanel Row(double spacing, params UIElement[] children) => Panel(Orientation.Horizontal, spacing, children);
    private static StackPanel Column(double spacing, params UIElement[] children) => Panel(Orientation.Vertical, spacing, children);

    /// <summary>
    /// Children are added in the order given, so the first is leftmost or topmost.
    /// </summary>
    private static StackPanel Panel(Orientation orientation, double spacing, UIElement[] children)
    {
        var panel = new StackPanel { Orientation = orientation, Spacing = spacing };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static TextBlock Head(string text) => new() { Text = text, FontSize = 11, Opacity = 0.6, FontWeight = FontWeights.SemiBold };

    private static Style? Accent() => Application.Current.Resources["AccentButtonStyle"] as Style;
}

/// <summary>The root of an item template: it builds the item's elements the first time it is given one.</summary>
public sealed partial class TemplateSlot : Grid
{
    public TemplateSlot() => DataContextChanged += (_, args) =>
    {
        // Builds only for the first non-null item; later changes of DataContext leave the built
        // elements as they are.
        if (Children.Count > 0 || args.NewValue is not { } item) return;
        var built = MainWindow.BuildItem(item);
        // Set after the build, so the binding objects that Bound hooked see the change and update
        // with the item.
        built.DataContext = item;
        Children.Add(built);
    };
}

/// <summary>The root of the tree's row template: the row's own TreeViewItem.</summary>
public sealed partial class TreeRow : TreeViewItem
{
    bool _built;

    public TreeRow() => DataContextChanged += (_, args) =>
    {
        // Only a FolderNode builds the row, and only once. Later items reach the row through the
        // DataContextChanged handler that GetBindingConnector hooked.
        if (_built || args.NewValue is not FolderNode) return;
        _built = true;
        MainWindow.BuildRow(this);
    };
}

/// <summary>What markup is told of the two elements above, through the application's type provider:
/// that they exist and how one is made. They take no attributes.</summary>
internal sealed class ElementType(Type type, Func<object> make, IXamlType? baseType) : IXamlType
{
    /// <summary>
    /// Each element's base type is the framework's own, passed in; any other name gets null.
    /// </summary>
    public static IXamlType? For(string fullName, Func<Type, IXamlType?> framework) => fullName switch
    {
        "Reclaim.App.TemplateSlot" => new ElementType(typeof(TemplateSlot), () => new TemplateSlot(), framework(typeof(Grid))),
        "Reclaim.App.TreeRow" => new ElementType(typeof(TreeRow), () => new TreeRow(), framework(typeof(TreeViewItem))),
        _ => null,
    };

    public IXamlType? BaseType => baseType;
    public IXamlType? BoxedType => null;
    public IXamlMember? ContentProperty => null;
    public string FullName => type.FullName!;
    public bool IsArray => false;
    public bool IsBindable => false;
    public bool IsCollection => false;
    public bool IsConstructible => true;
    public bool IsDictionary => false;
    public bool IsMarkupExtension => false;
    public IXamlType? ItemType => null;
    public IXamlType? KeyType => null;
    public Type UnderlyingType => type;
    /// <summary>
    /// Markup makes each element through this, with no arguments.
    /// </summary>
    public object ActivateInstance() => make();
    /// <summary>
    /// As the flags above say, these are not maps, vectors or made from text, so these members
    /// throw if asked.
    /// </summary>
    public void AddToMap(object instance, object key, object value) => throw new NotSupportedException();
    public void AddToVector(object instance, object value) => throw new NotSupportedException();
    public object CreateFromString(string value) => throw new NotSupportedException();
    public IXamlMember? GetMember(string name) => null;
    public void RunInitializer() { }
}
