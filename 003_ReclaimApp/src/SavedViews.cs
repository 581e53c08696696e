namespace Reclaim.App;

using System.IO;

/// <summary>a search or a saved view is not quite a layout, and keeping it in the settings file
/// would turn that file into a drawer. this is a view's own file, next to the rules'</summary>
public sealed record SavedView(string Name, char Drive, string Kind, string Argument, string Sort, string Measure)
{
    /// <summary>
    /// Kind is one of these four strings; Where shows any other kind's Argument as it stands.
    /// </summary>
    public const string Folder = "folder";
    public const string Search = "search";
    public const string Category = "category";
    public const string Grew = "grew";

    /// <summary>
    /// '*' is the drive field of a view that spans every drive, as the stock views use.
    /// </summary>
    public bool AnyDrive => Drive == '*';

    /// <summary>what the view looks at, across every drive or on one drive</summary>
    public string Where => Kind switch
    {
        Search => AnyDrive ? Str.Get("View.Where.Search", Argument)
                           : Str.Get("View.Where.SearchOn", Argument, Drive),
        Category => AnyDrive ? Str.Get("View.Where.Category", Argument)
                             : Str.Get("View.Where.CategoryOn", Argument, Drive),
        Grew => Str.Get("View.Where.Grew"),
        _ => Argument,
    };
}

public static class SavedViews
{
    static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reclaim", "views.txt");

    static List<SavedView>? _views;
    /// <summary>
    /// Read from disk once, on first use; later changes go through Add and Remove, which save the
    /// same list.
    /// </summary>
    public static IReadOnlyList<SavedView> All => _views ??= Load();

    public static void Add(SavedView view)
    {
        // Add and Remove load the list themselves, so saving before All was ever read still keeps
        // what the file held.
        var views = _views ??= Load();
        // one view per name; a view of the same name replaces the older one
        views.RemoveAll(v => string.Equals(v.Name, view.Name, StringComparison.OrdinalIgnoreCase));
        views.Add(view);
        Save(views);
    }

    public static void Remove(string name)
    {
        var views = _views ??= Load();
        // Matching ignores case, as in Add, so "Temp" removes a view saved as "temp".
        views.RemoveAll(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        Save(views);
    }

    /// <summary>one view per line, six tab-separated fields; a line that does not parse is dropped</summary>
    static List<SavedView> Load()
    {
        var views = new List<SavedView>();
        try
        {
            // Only a missing file seeds; an existing empty file yields no views, so removing both
            // stock views sticks.
            if (!File.Exists(Path))
                // a first run carries a pair of stock views
                return Seed(views);
            foreach (var line in File.ReadAllLines(Path))
            {
                var fields = line.Split('\t');
                // A line with an empty name or an empty drive field is dropped on its own.
                if (fields.Length >= 6 && fields[0].Length > 0 && fields[1].Length > 0)
                    views.Add(new SavedView(fields[0], fields[1][0], fields[2], fields[3], fields[4], fields[5]));
            }
        }
        catch (Exception) { }
        return views;
    }

    static List<SavedView> Seed(List<SavedView> views)
    {
        // not bound to any drive; sorted and measured by allocated size
        views.Add(new SavedView(Str.Get("View.BigUntouched"), '*', SavedView.Category, "stale",
                                "allocated", "allocated"));
        views.Add(new SavedView(Str.Get("View.GrewThisWeek"), '*', SavedView.Grew, "",
                                "allocated", "allocated"));
        return views;
    }

    static void Save(List<SavedView> views)
    {
        try
        {
            var directory = System.IO.Path.GetDirectoryName(Path);
            if (directory is not null) Directory.CreateDirectory(directory);
            // field order, one view per line: name, drive, kind, argument, sort, measure
            var text = new System.Text.StringBuilder();
            foreach (var view in views)
                text.Append(view.Name).Append('\t').Append(view.Drive).Append('\t').Append(view.Kind).Append('\t')
                    .Append(view.Argument).Append('\t').Append(view.Sort).Append('\t').Append(view.Measure).Append('\n');
            // Tabs or newlines inside a name or argument would split a view across fields or lines
            // on the next load.
            File.WriteAllText(Path, text.ToString(), new System.Text.UTF8Encoding(false));
        }
        catch (Exception) { }
    }
}
