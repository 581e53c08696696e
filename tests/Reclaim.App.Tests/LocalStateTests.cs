/*
 * Covers the three files the window keeps in its local folder: settings.txt, views.txt and
 * staged.txt. Each test changes the statics, then reads the file back to check the saved form. The
 * settings test depends on the spoiled settings file that Home wrote before Settings was first
 * read.
 */
namespace Reclaim.App.Tests;

public class LocalStateTests
{
    [Fact]
    public void SettingsSurviveASpoiledFileAndAreSavedWhole()
    {
        // Read from the spoiled file Home left: what parses stands, the rest falls to defaults.
        Assert.Equal("dark", Settings.Theme);
        // "mapwidth=wide" does not parse, so the width falls to 292. "report=yearly" is not
        // accepted and gives "never". The key " Theme " still counts despite its spaces and
        // capital.
        Assert.Equal(292, Settings.MapWidth);
        Assert.Equal("never", Settings.Report);

        Settings.Theme = "light";
        // A width of 100 reads back as 220, so widths are raised to at least 220.
        Settings.MapWidth = 100;
        Settings.Report = "week";
        Settings.ExplorerMenu = null;
        Assert.Equal(("light", 220d, "week", (bool?)null),
            (Settings.Theme, Settings.MapWidth, Settings.Report, Settings.ExplorerMenu));
        var saved = File.ReadAllLines(Home.Local("settings.txt"));
        Assert.Contains("Theme=light", saved);
        Assert.Contains("mapwidth=220", saved);
        Assert.DoesNotContain("not a setting", saved);
    }

    [Fact]
    public void SavedViewsAreSeededReplacedByNameAndRemoved()
    {
        // A first run carries the two stock views.
        var stock = SavedViews.All.ToList();
        Assert.Equal([SavedView.Category, SavedView.Grew], stock.Select(v => v.Kind));

        SavedViews.Add(new SavedView("Downloads", 'D', SavedView.Folder, @"D:\Downloads", "allocated", "logical"));
        // The name differs only in case, so this view replaces "Downloads" rather than adding a
        // third view.
        SavedViews.Add(new SavedView("downloads", 'D', SavedView.Search, "iso", "name", "allocated"));
        SavedViews.Remove(stock[0].Name);

        Assert.Equal([stock[1].Name, "downloads"], SavedViews.All.Select(v => v.Name));
        Assert.Equal($"downloads\tD\tsearch\tiso\tname\tallocated", File.ReadAllLines(Home.Local("views.txt"))[^1]);
    }

    [Fact]
    public void StagingKeepsOnePerPathAndCountsNestedItemsOnce()
    {
        var when = new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        Staged.Clear();
        Staged.Add(new StagedItem('C', @"C:\Temp", 100, 10, true, "temp", when));
        Staged.Add(new StagedItem('C', @"C:\Temp\big.iso", 60, 1, false, "inside", when));
        Staged.Add(new StagedItem('C', @"C:\Temp2\a.txt", 5, 1, false, "tab\there", when));
        // This names C:\Temp again, in other case and with a trailing separator, so it replaces
        // the first item. It goes to the end of the list, as the saved order below shows.
        Staged.Add(new StagedItem('C', @"c:\temp\", 120, 11, true, "again", when));

        Assert.Equal(3, Staged.Count);
        Assert.Equal([@"C:\Temp2\a.txt", @"c:\temp\"], Staged.Outermost().Select(i => i.Path));
        // 120 + 5: big.iso lies inside c:\temp\ and is not counted twice. C:\Temp2 is a sibling,
        // not a child, despite the shared prefix.
        Assert.Equal(125, Staged.Bytes);
        Assert.True(Staged.Holds(@"C:\TEMP\BIG.ISO"));

        Staged.Remove(@"C:\Temp\big.iso");
        // Each line holds drive, path, bytes, files, d or f, note and ticks, all tab-separated. A
        // tab inside the note is saved as a space.
        Assert.Equal([$"C\tC:\\Temp2\\a.txt\t5\t1\tf\ttab here\t{when.Ticks}", $"C\tc:\\temp\\\t120\t11\td\tagain\t{when.Ticks}"],
            File.ReadAllLines(Home.Local("staged.txt")));
    }
}
