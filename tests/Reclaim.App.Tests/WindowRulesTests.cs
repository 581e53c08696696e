/*
 * Tests window logic that needs no WinUI types. It covers folder rows and groups, growth text
 * against baseline snapshots, column widths for a narrowing pane, deletion risk, media likeness,
 * support replies sent over the IPC client, and the file handed to the service. Several tests set
 * shared statics and put them back at the end for later tests: FolderNode.Baseline and Until, the
 * pane width, the trial clock and the report setting.
 */
using System.Text.Json.Nodes;
using Reclaim.Ipc;

namespace Reclaim.App.Tests;

/// <summary>The rules the window's jobs rest on that live outside WinUI types.</summary>
public class WindowRulesTests
{
    /// <summary>
    /// Builds a directory entry with equal sizes in both byte fields and the given file count,
    /// directory count and hash.
    /// </summary>
    static EntryDto Entry(int id, string name, long bytes, int files = 1, int directories = 1, long hash = 0)
        => new(id, name, bytes, bytes, 0, files, directories, 0, 0, hash, EntryFlags.IsDirectory);

    [Fact]
    public void RowsShareTheirLevelAndKnowWhatLiesInside()
    {
        var a = new FolderNode('D', 20, "a", Entry(20, "a", 300), 1000);
        var b = new FolderNode('D', 21, "b", Entry(21, "b", 100, files: 0), 1000);
        var group = FolderNode.Group('D', "both", [a, b], 1000);
        // The group measures 300 + 100 = 400 of the 1000 total, so its share is 0.4. Its file
        // count is 1 + 0.
        Assert.Equal((400, 0.4, 1), (group.Measured, group.EffectiveShare, group.Files));
        Assert.True(group.Contains(a) && !a.Contains(group));
        Assert.Same(group, b.Parent);
        Assert.False(group.Selectable);
        Assert.True(a.Selectable && a.CanOpen && a.HasUnrealizedChildren);
        // Unlike a, b has no files, and it cannot be opened.
        Assert.False(b.CanOpen);

        var found = new FolderNode('D', 30, @"D:\src\node_modules", Entry(30, "node_modules", 5), 10);
        Assert.True(found.Contains(new FolderNode('D', 31, @"D:\src\node_modules\x\node_modules", null, 10)));
        // Containment follows path segments: a nested node_modules is inside, but node_modules2, a
        // longer name with the same prefix, is not.
        Assert.False(found.Contains(new FolderNode('D', 32, @"D:\src\node_modules2", null, 10)));
    }

    [Fact]
    public void GrowthIsShownAgainstTheBaselineUpToTheChosenDay()
    {
        var row = new FolderNode('D', 20, "a", Entry(20, "a", 300 << 20, hash: 7), 0);
        FolderNode.Baseline = new Snapshot('D', DateTime.Today.AddDays(-7), History.Floor, new Dictionary<long, Was> { [7] = new(7, 100 << 20, @"D:\a") });
        FolderNode.Until = null;
        // Without Until, the row's 300 MB is set against the baseline's 100 MB.
        Assert.Equal("+200 MB", row.DeltaText);
        FolderNode.Until = new Snapshot('D', DateTime.Today.AddDays(-1), History.Floor, new Dictionary<long, Was> { [7] = new(7, 50 << 20, @"D:\a") });
        // With Until set, that day's 50 MB is set against the baseline's 100 MB. The minus sign is
        // U+2212, not a hyphen.
        Assert.Equal("−50 MB", row.DeltaText);
        FolderNode.Until = new Snapshot('D', DateTime.Today.AddDays(-1), History.Floor, new Dictionary<long, Was>());
        Assert.Equal("", row.DeltaText);
        // Both are statics read by every row, so they are cleared for other tests.
        FolderNode.Baseline = FolderNode.Until = null;
    }

    [Fact]
    public void ANarrowPaneLeavesOutTheDateFirstAndSaysSoOnce()
    {
        var columns = ColumnLayout.Current;
        int told = 0;
        // Counts each PropertyChanged the layout raises.
        columns.PropertyChanged += (_, _) => told++;
        columns.PaneWidth = 1200;
        columns.PaneWidth = 880;
        columns.PaneWidth = 870;
        // Across 1200, 880 and 870, only the last width drops the Modified column. Exactly one
        // change notice is raised, and Reclaim keeps its 84.
        Assert.Equal((0d, 84d, 1), (columns.Modified, columns.Reclaim, told));
        columns.PaneWidth = 600;
        // At 600, the Reclaim, growth and file-count columns are gone as well, and Size stays at
        // 84.
        Assert.Equal((0d, 0d, 0d, 84d), (columns.Reclaim, columns.Delta, columns.Files, columns.Size));
        columns.PaneWidth = 0;
    }

    [Fact]
    public void DeletionRefusesWhatIsNoOnePlaceOrWhatWindowsNeeds()
    {
        // A group, a drive root and a system file such as pagefile.sys are refused. An ordinary
        // folder is allowed with an empty reason.
        Assert.Equal(DeleteRisk.Refuse, Deletion.Assess(@"D:\a", isGroup: true).Risk);
        Assert.Equal(DeleteRisk.Refuse, Deletion.Assess(@"D:\", isGroup: false).Risk);
        Assert.Equal(DeleteRisk.Refuse, Deletion.Assess(@"C:\pagefile.sys", isGroup: false).Risk);
        Assert.Equal(new Deletion.Verdict(DeleteRisk.Allow, ""), Deletion.Assess(@"D:\Games\old", isGroup: false));
    }

    static Media.Look Photo(string path, ulong hash, int width = 400, int height = 300, long bytes = 1000)
        => new(true, path, bytes, false, TimeSpan.Zero, width, height, hash);

    [Fact]
    public void PhotosAlikeByTheirHashAndShapeVideosByLengthAndSize()
    {
        var video = new Media.Look(true, "v1.mp4", 9000, true, TimeSpan.FromSeconds(60.4), 1920, 1080, 0);
        var sets = Media.Group(
        [
            Photo("small.jpg", 0b1011, 200, 150), Photo("big.jpg", 0b1111), Photo("other.jpg", ~0UL),
            Photo("square.jpg", 0b1011, 300, 300), video, video with { Path = "v2.mp4", Duration = TimeSpan.FromSeconds(61) },
            video with { Path = "v3.mp4", Width = 1280 }, Photo("unread.jpg", 0b1111) with { Ok = false },
        ]);
        // Sets are sorted by their first path before comparing.
        Assert.Equal([["big.jpg", "small.jpg"], ["v1.mp4", "v2.mp4"]], sets.Select(s => s.Select(l => l.Path)).OrderBy(s => s.First()));

        // Brighter to the left in every row sets every bit.
        var gradient = new byte[9 * 8 * 4];
        // The image is 9 by 8 pixels of 4 bytes each, with the first three bytes grey. Columns
        // step 250, 230 and on down to 90, so each of the 8 comparisons in each of the 8 rows
        // finds the left pixel brighter.
        for (int i = 0; i < 72; i++) gradient[i * 4] = gradient[i * 4 + 1] = gradient[i * 4 + 2] = (byte)(250 - i % 9 * 20);
        Assert.Equal(ulong.MaxValue, Media.Hash(gradient));
    }

    [Fact]
    public async Task AThreadReplySentByNameReachesTheDesk()
    {
        var (problem, id) = await Support.CreateAsync(SupportCategory.Question, "Why", "Why is C: full?", null, [], []);
        Assert.Null(problem);
        JsonObject Reply(string to, string file, string body = "More detail") => new()
        {
            ["op"] = "support.reply", ["id"] = to, ["body"] = body, ["log"] = false,
            ["uploads"] = new JsonArray(new JsonObject { ["name"] = file, ["contentType"] = "text/plain", ["base64"] = "aGk=" }),
        };
        // A text upload is accepted. An .exe upload is refused with problem "type". A blank body
        // is invalid. A reply to an unknown thread is answered with gone rather than an error.
        Assert.Equal("""{"ok":true}""", (await FrameworkAndIpc.Client.SendAsync(Reply(id!, "a.txt")))!.ToJsonString());
        Assert.Equal("""{"ok":false,"problem":"type"}""", (await FrameworkAndIpc.Client.SendAsync(Reply(id!, "a.exe")))!.ToJsonString());
        Assert.Equal("""{"ok":false,"error":"invalid"}""", (await FrameworkAndIpc.Client.SendAsync(Reply(id!, "a.txt", " ")))!.ToJsonString());
        Assert.Equal("""{"ok":true,"gone":true}""", (await FrameworkAndIpc.Client.SendAsync(Reply("999", "a.txt")))!.ToJsonString());
        // The opening message plus the one reply that was accepted.
        Assert.Equal(2, (await Support.OpenAsync(id!))!.Messages.Count);
    }

    [Fact]
    public void TheServiceIsHandedAlertsOnlyWithPro()
    {
        var (clock, report) = (Licence.Current.LocalTrialStartedUtc, Settings.Report);
        Settings.Alerts = true;
        Settings.AlertEmail = "me@example.com";
        Settings.Report = "month";
        try
        {
            Licence.Current.LocalTrialStartedUtc = null;
            Handover.Write();
            // With the trial clock cleared, alerts go out as "no" and the report as "never",
            // whatever the settings say. The email goes out either way, and the first line is not
            // checked.
            Assert.Equal(["alerts=no", "alertemail=me@example.com", "report=never"], File.ReadAllLines(Handover.Path)[1..]);
            Licence.Current.LocalTrialStartedUtc = DateTime.UtcNow;
            Handover.Write();
            // Both are shared statics, so they are put back whether or not the asserts pass.
            Assert.Equal(["alerts=yes", "alertemail=me@example.com", "report=month"], File.ReadAllLines(Handover.Path)[1..]);
        }
        finally { (Licence.Current.LocalTrialStartedUtc, Settings.Report) = (clock, report); }
    }
}
