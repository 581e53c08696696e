/*
 * Checks History's per-drive snapshots. Take records today's sizes, keyed by hash, with the path
 * beside each. Baseline picks the snapshot to compare against, and Since and Then read growth and
 * past sizes from it. The second test writes dated snapshot files into the local folder itself
 * before reading them.
 */
namespace Reclaim.App.Tests;

public class HistoryTests
{
    [Fact]
    public void GrowthIsCountedFromTheSnapshotOrElseFromItsFloor()
    {
        History.Take('H', [new Was(11, 100L << 20, @"H:\Games"), new Was(12, 80L << 20, @"H:\Video")]);
        Assert.True(History.HasToday('H'));

        // Today's is the only one, so it stands in until an older one turns up.
        var baseline = History.Baseline('H')!;
        Assert.Equal(0, baseline.Age);
        Assert.Equal(30L << 20, History.Since(baseline, 11, 130L << 20));
        Assert.Equal(-(10L << 20), History.Since(baseline, 12, 70L << 20));
        // Hash 13 is not in the snapshot, so its growth is counted from the floor: 100 MB less a
        // 64 MB floor gives 36 MB. Hash 14, at 10 MB, is below the floor and gives null.
        Assert.Equal(36L << 20, History.Since(baseline, 13, 100L << 20));
        Assert.Null(History.Since(baseline, 14, 10L << 20));
        Assert.Equal(100L << 20, History.Then(baseline, 11));
        Assert.Null(History.Then(baseline, 13));
    }

    [Fact]
    public void TheBaselineIsTheNewestSnapshotAWeekOld()
    {
        var folder = Home.Local("history");
        Directory.CreateDirectory(folder);
        foreach (int days in new[] { 10, 8, 2 })
            File.WriteAllText(Path.Combine(folder, $"G-{DateTime.Now.AddDays(-days):yyyyMMdd}.tsv"), $"floor\t67108864\n1\t{days}\tG:\\x\n");
        History.Forget();

        var baseline = History.Baseline('G')!;
        // Of the snapshots 10, 8 and 2 days old, the 8-day one is the newest at least a week old.
        // Hash 1's stored size equals the file's age.
        Assert.Equal(8, baseline.Age);
        Assert.Equal(8, History.Then(baseline, 1));
        Assert.Equal(3, History.Available('G').Count);
    }
}
