using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Reclaim.App;

/// <summary>
/// One tile in the tree: a folder and its children.
/// </summary>
public sealed class MapTile
{
    public MapTile(FolderNode node) => Node = node;
    public FolderNode Node { get; }
    public MapTile Parent { get; set; }
    public List<MapTile> Children { get; } = [];
}

/// <summary>
/// Squarified treemap of folder sizes: flat for a list of rows, nested for a tile tree.
/// Hover shows path and size; click picks a row or zooms into a tile.
/// </summary>
public sealed class Treemap : Canvas
{
    const double LabelFloor = 46;   // narrower tiles get no label
    const double NestFloor = 42;    // below this, a tile's children are not drawn
    const double Inset = 3;         // frame width: a child sits one frame inside its parent

    MapTile _root;
    IReadOnlyList<FolderNode> _rows = Array.Empty<FolderNode>();
    readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _redraw;
    string _rootPath = "";

    public Treemap()
    {
        // Re-layout on size change is debounced: a window resize fires many times a second.
        _redraw = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
        _redraw.Interval = TimeSpan.FromMilliseconds(60);
        _redraw.IsRepeating = false;
        _redraw.Tick += (_, _) => Draw();
        // Stop-then-start pushes the single tick back 60 ms on every resize event, so Draw runs
        // once after resizing settles.
        SizeChanged += (_, _) => { _redraw.Stop(); _redraw.Start(); };
    }
    public event Action<FolderNode> Picked;

    /// <summary>Flat mode: the given rows only, no nesting.</summary>
    public void Show(IReadOnlyList<FolderNode> rows)
    {
        _root = null;
        _rows = rows;
        Draw();
    }

    /// <summary>Raised when a tile is clicked in tree mode.</summary>
    public event Action<MapTile> Zoomed;

    /// <summary>Tree mode: the children of <paramref name="root"/> tile the area; tooltips show
    /// paths under <paramref name="rootPath"/>.</summary>
    public void ShowTree(MapTile root, string rootPath)
    {
        _rows = Array.Empty<FolderNode>();
        _root = root;
        _rootPath = rootPath;
        Draw();
    }

    void Draw()
    {
        Children.Clear();
        double width = ActualWidth, height = ActualHeight;
        // Below 8 px there is nothing useful to draw; the canvas is left empty.
        if (width < 8 || height < 8) return;

        if (_root is { } root)
        {
            // The root tile itself is not drawn; only its children fill the whole canvas.
            LayoutChildren(root.Children, new Rect(0, 0, width, height), root.Node.Measured);
            return;
        }
        DrawFlat(width, height);
    }

    /// <summary>Lays out the measured children; an unmeasured remainder above 3 % of the parent
    /// becomes a dimmed tile of its own.</summary>
    void LayoutChildren(IReadOnlyList<MapTile> tiles, Rect rect, long parentMeasured)
    {
        if (rect.Width < 2 || rect.Height < 2) return;

        var items = new List<(MapTile tile, double measured)>(tiles.Count + 1);
        double sum = 0;
        foreach (var tile in tiles)
        {
            long measured = tile.Node.Measured;
            if (measured <= 0) continue;
            items.Add((tile, measured));
            sum += measured;
        }
        if (items.Count == 0) return;

        double remainder = parentMeasured - sum;
        // A parent of 1000 whose children sum to 950 leaves 50, above 3 % (30), so it gets a
        // remainder tile. The floor of 1 stops tiny parents from getting slivers from rounding.
        if (remainder > Math.Max(parentMeasured * 0.03, 1))
            items.Add((null, remainder));

        // Squarify keeps input order, so sorting here also keeps items and rects index-aligned for
        // the loop below.
        items.Sort((a, b) => b.measured.CompareTo(a.measured));   // squarified wants ranked input
        double total = items.Sum(i => i.measured);
        if (total <= 0) return;
        // Sizes are scaled to pixel areas: the whole rect's area is shared in proportion to
        // measured bytes.
        var rects = Squarify(items.Select(i => i.measured / total * rect.Width * rect.Height).ToList(), rect);
        for (int i = 0; i < items.Count; i++)
        {
            var tile = items[i].tile;
            if (tile is not null) EmitTile(tile, rects[i]);
            else EmitRemainder(rects[i]);
        }
    }

    void EmitTile(MapTile tile, Rect rect)
    {
        if (rect.Width < 1.5 || rect.Height < 1.5) return;

        // Denied tiles are never drawn nested, even when they have children, so clicking one zooms
        // on the folder itself.
        if (tile.Children.Count > 0 && rect.Width >= NestFloor && rect.Height >= NestFloor && !tile.Node.IsDenied)
        {
            // Frame form: the parent's own fill shows as a frame around its children.
            Add(tile, rect, Themed("RcSunk"));
            // Max(0) keeps the inner rect valid when the frame is almost as wide as the tile;
            // LayoutChildren then returns on its 2 px check.
            var inner = new Rect(rect.X + Inset, rect.Y + Inset, Math.Max(0, rect.Width - 2 * Inset), Math.Max(0, rect.Height - 2 * Inset));
            // Children are scaled against the parent's own Measured, so unmeasured space inside it
            // shows as its remainder tile.
            LayoutChildren(tile.Children, inner, tile.Node.Measured);
            // Name the parent in the frame when there is room.
            if (rect.Width > 120 && rect.Height > 40)
                Label(tile.Node.Name, rect, dim: true);
            return;
        }

        Add(tile, rect, tile.Node.ChipBrush);
        if (rect.Width >= LabelFloor && rect.Height >= 24)
        {
            Label(tile.Node.Name, rect, dim: false);
            if (rect.Height >= 38)
                Label(tile.Node.SizeText, rect, dim: false, second: true);
        }
    }

    void Add(MapTile tile, Rect rect, Brush fill)
    {
        var box = new Rectangle { Width = rect.Width, Height = rect.Height, Fill = fill, Stroke = Themed("RcGround"), StrokeThickness = 1, Tag = tile };
        // Frame tiles get this handler too, so clicking the frame around children zooms into the
        // parent.
        box.PointerPressed += (_, _) => Zoomed?.Invoke(tile);
        ToolTipService.SetToolTip(box, Tip(tile));
        SetLeft(box, rect.X); SetTop(box, rect.Y);
        Children.Add(box);
    }

    void EmitRemainder(Rect rect)
    {
        if (rect.Width < 1.5 || rect.Height < 1.5) return;
        var box = new Rectangle { Width = rect.Width, Height = rect.Height, Fill = Themed("RcRuleSoft"), Stroke = Themed("RcGround"), StrokeThickness = 1, Opacity = 0.5 };
        ToolTipService.SetToolTip(box, Str.Get("Map.SmallerItems"));
        SetLeft(box, rect.X); SetTop(box, rect.Y);
        Children.Add(box);
    }

    void Label(string text, Rect rect, bool dim, bool second = false)
    {
        var label = new TextBlock
        {
            Text = text, FontSize = second ? 10 : 11,
            FontWeight = second ? FontWeights.Normal : FontWeights.SemiBold,
            FontFamily = second ? (FontFamily)Application.Current.Resources["RcFontMono"] : (FontFamily)Application.Current.Resources["RcFontUi"],
            Foreground = new SolidColorBrush(Colors.White), Opacity = dim ? 0.5 : (second ? 0.85 : 1),
            MaxWidth = Math.Max(0, rect.Width - 10), TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
        };
        SetLeft(label, rect.X + 5); SetTop(label, rect.Y + (second ? 19 : 4));
        Children.Add(label);
    }

    string Tip(MapTile tile)
    {
        var names = new List<string>();
        // Walks up to the zoom root, not the tree top; _rootPath already stands for the root, so
        // names are joined under it.
        for (var node = tile; node is not null && node != _root; node = node.Parent)
            names.Add(node.Node.Name);
        names.Reverse();
        // TrimEnd avoids a doubled backslash when rootPath is a drive root such as "C:\".
        string here = names.Count == 0 ? _rootPath : _rootPath.TrimEnd('\\') + @"\" + string.Join(@"\", names);
        // Denied folders have no trustworthy size, so their tip shows only the path.
        return tile.Node.IsDenied ? here : $"{here}  ·  {tile.Node.SizeText}";
    }

    void DrawFlat(double width, double height)
    {
        // Only the 40 largest measured rows are drawn; total is their sum, so they fill the whole
        // canvas.
        var rows = _rows.Where(r => r.Measured > 0).OrderByDescending(r => r.Measured).Take(40).ToList();
        if (rows.Count == 0) return;
        double total = rows.Sum(r => r.Measured);
        var rects = Squarify(rows.Select(r => r.Measured / total * width * height).ToList(), new Rect(0, 0, width, height));
        foreach (var (row, rect) in rows.Zip(rects))
            AddFlat(row, rect);
    }

    void AddFlat(FolderNode row, Rect rect)
    {
        if (rect.Width < 2 || rect.Height < 2) return;
        var box = new Rectangle { Width = rect.Width, Height = rect.Height, Fill = row.ChipBrush, Stroke = Themed("RcPlate"), StrokeThickness = 2, Tag = row };
        box.PointerPressed += (_, _) => Picked?.Invoke(row);
        SetLeft(box, rect.X); SetTop(box, rect.Y);
        Children.Add(box);

        if (rect.Width >= LabelFloor && rect.Height >= 24)
        {
            var name = new TextBlock { Text = row.Name, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Colors.White), MaxWidth = rect.Width - 10, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false };
            SetLeft(name, rect.X + 5); SetTop(name, rect.Y + 4);
            Children.Add(name);
            if (rect.Height >= 38)
            {
                var size = new TextBlock { Text = row.SizeText, FontSize = 10, FontFamily = (FontFamily)Application.Current.Resources["RcFontMono"], Foreground = new SolidColorBrush(Colors.White), Opacity = 0.85, IsHitTestVisible = false };
                SetLeft(size, rect.X + 5); SetTop(size, rect.Y + 19);
                Children.Add(size);
            }
        }
    }

    static Brush Themed(string key) => Palette.Brush(key, Colors.Gray);

    /// Squarified treemap (Bruls et al. 1999): fills <paramref name="into"/> with one rect per area,
    /// in input order, each row laid along the shorter side.
    static List<Rect> Squarify(List<double> areas, Rect into)
    {
        var placed = new List<Rect>(areas.Count);
        var row = new List<double>();
        Rect free = into;

        for (int i = 0; i < areas.Count; i++)
        {
            double side = Math.Min(free.Width, free.Height);
            // Once the free rect collapses, the rest get no layout and are padded with empty rects
            // below.
            if (side <= 0) break;

            row.Add(areas[i]);
            // Keep growing the current row while adding the next area does not worsen its worst
            // aspect ratio; otherwise commit it. The last area always commits.
            if (i + 1 < areas.Count && Worst(row, side) >= WorstWith(row, areas[i + 1], side))
                continue;

            free = LayRow(row, free, placed);
            row.Clear();
        }
        // Commits a row still pending when the loop ended early on a collapsed free rect.
        if (row.Count > 0) LayRow(row, free, placed);

        // Callers index rects by item position, so the list must always match areas in length.
        while (placed.Count < areas.Count)                       // zero-sized children still need a rect
            placed.Add(new Rect(0, 0, 0, 0));
        return placed;
    }

    static double Worst(List<double> row, double side)
    {
        double sum = row.Sum();
        if (sum <= 0) return double.MaxValue;                    // a row of nothing never stops growing
        double max = row.Max(), min = row.Min();
        // Worst aspect ratio in the row when laid along a side of this length. For side 10 and row
        // [40, 10], sum 50: max(100·40/2500, 2500/(100·10)) = max(1.6, 2.5) = 2.5.
        return Math.Max(side * side * max / (sum * sum), sum * sum / (side * side * min));
    }

    static double WorstWith(List<double> row, double extra, double side)
    {
        row.Add(extra);
        double worst = Worst(row, side);
        row.RemoveAt(row.Count - 1);
        return worst;
    }

    /// Commits one row along the shorter side of <paramref name="free"/> and returns what is left.
    static Rect LayRow(List<double> row, Rect free, List<Rect> placed)
    {
        double sum = row.Sum();
        if (sum <= 0) return free;

        if (free.Width >= free.Height)                           // lay vertically down the left edge
        {
            // The strip's width is the row's total area over the free height. For example, areas
            // summing to 200 on a height of 50 give a strip 4 px wide.
            double strip = sum / free.Height;
            double y = free.Y;
            foreach (double area in row)
            {
                double cell = area / strip;
                placed.Add(new Rect(free.X, y, strip, cell));
                y += cell;
            }
            // Max(0) absorbs floating-point overshoot so the next free rect never has negative
            // width.
            return new Rect(free.X + strip, free.Y, Math.Max(free.Width - strip, 0), free.Height);
        }

        double bar = sum / free.Width;                           // lay horizontally across the top edge
        double x = free.X;
        foreach (double area in row)
        {
            double cell = area / bar;
            placed.Add(new Rect(x, free.Y, cell, bar));
            x += cell;
        }
        return new Rect(free.X, free.Y + bar, free.Width, Math.Max(free.Height - bar, 0));
    }
}
