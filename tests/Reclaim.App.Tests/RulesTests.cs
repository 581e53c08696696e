/*
 * Checks retention rules and folder classification. A Rule's patterns become a name matcher, and
 * rule lines parse and print in a tab-separated form. Classify.Of gives a row its tint from its
 * flags, its name or path, its age, its reclaimable share and its siblings.
 */
using Reclaim.Ipc;

namespace Reclaim.App.Tests;

public class RulesTests
{
    [Fact]
    public void RetentionPatternsMatchWholeNamesIgnoringCase()
    {
        var matcher = new Rule(true, "%TEMP%", 7, "*.tmp; log?.txt").Matcher()!;
        Assert.True(matcher.IsMatch("a.TMP"));
        Assert.True(matcher.IsMatch("log1.txt"));
        // Matches are anchored to the whole name: "a.tmp.bak" fails "*.tmp", and "?" stands for
        // exactly one character.
        Assert.False(matcher.IsMatch("a.tmp.bak"));
        Assert.False(matcher.IsMatch("log12.txt"));
        // A lone "*" produces no matcher at all.
        Assert.Null(new Rule(true, "%TEMP%", 7, " * ").Matcher());
    }

    [Fact]
    public void RetentionLinesKeepTheFolderWholeAndNameItsDrive()
    {
        var rule = Rule.FromLine("on\t5000\t*.log\tD:\\Logs\tkept");
        // Fields after the third all belong to the folder, tab included. 5000 days is cut to 3650.
        Assert.Equal(new Rule(true, "D:\\Logs\tkept", 3650, "*.log"), rule);
        Assert.Equal('D', rule!.Drive);
        Assert.Null(new Rule(true, @"\\server\share", 7, "").Drive);
        Assert.Null(Rule.FromLine("on\tsoon\t*\tC:\\"));
        // Fields are on/off, days, patterns and folder. The stock temp rule keeps 7 days and has
        // no patterns.
        Assert.Equal("off\t7\t\t%TEMP%", (Rules.Temp with { On = false }).ToLine());
    }

    /// <summary>
    /// Builds a 100-byte row of 100, with one file, modified the given number of years ago. By
    /// default it is a directory.
    /// </summary>
    static FolderNode Row(string name, EntryFlags flags = EntryFlags.IsDirectory, long reclaimable = 0, int yearsOld = 0)
        => new('C', 1, name, new EntryDto(1, name, 100, 100, reclaimable, 1, 0, 0,
            DateTime.Now.AddYears(-yearsOld).ToFileTime(), 0, flags), 100);

    [Fact]
    public void ClassifyPutsDenialFirstAndNamesBeforeAge()
    {
        Assert.Equal(Tint.Locked, Classify.Of(Row("node_modules", EntryFlags.IsDirectory | EntryFlags.AccessDenied), []));
        Assert.Equal(Tint.Review, Classify.Of(Row("$RECYCLE.BIN"), []));
        // A regenerable name outranks age: this folder is two years old but is not marked stale.
        Assert.Equal(Tint.Regenerable, Classify.Of(Row(@"C:\src\app\node_modules", yearsOld: 2), []));
        Assert.Equal(Tint.Stale, Classify.Of(Row("Photos 2019", yearsOld: 2), []));
        Assert.Equal(Tint.Keep, Classify.Of(Row("Photos 2019", EntryFlags.IsDirectory | EntryFlags.RollupPartial, yearsOld: 2), []));
        Assert.Equal(Tint.File, Classify.Of(Row("a.txt", EntryFlags.None), []));
    }

    [Fact]
    public void ClassifyWantsAWitnessFileAndAWhollyReclaimableGit()
    {
        var bin = Row("bin");
        Assert.Equal(Tint.Regenerable, Classify.Of(bin, [bin, Row("App.csproj", EntryFlags.None)]));
        // Here App.csproj is flagged as a directory, so it does not count as the project file that
        // makes bin regenerable.
        Assert.Equal(Tint.Keep, Classify.Of(bin, [bin, Row("App.csproj")]));
        Assert.Equal(Tint.Regenerable, Classify.Of(Row(".git", reclaimable: 100), []));
        // .git is regenerable only when all 100 of its bytes are reclaimable.
        Assert.Equal(Tint.Keep, Classify.Of(Row(".git", reclaimable: 60), []));
    }
}
