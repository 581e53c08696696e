/*
 * Moves real files into a quarantine batch and back. Hold moves the staged items and returns the
 * moved count, bytes, batch folder and failures. Batches lists what each drive holds. Restore puts
 * items back and returns one message per item that stayed. The tests cover a full round trip, a
 * restore where one item is blocked, and a hold that undoes itself.
 */
namespace Reclaim.App.Tests;

public class QuarantineTests
{
    // The drive that holds the local application data keeps its batches there; paths are written
    // the Windows way, as the index gives them.
    static readonly char Drive = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)[0];

    /// <summary>
    /// Joins the name to "live" with a backslash, in the Windows form the index uses.
    /// </summary>
    static string Live(string name) => Path.Combine(Home.Folder, @"live\" + name);

    [Fact]
    public void HoldRecordsWhereEachItemWentAndRestorePutsThemBack()
    {
        Directory.CreateDirectory(Path.Combine(Home.Folder, "live"));
        string file = Live("old.log"), folder = Live("cache");
        File.WriteAllText(file, "12345");
        Directory.CreateDirectory(folder);
        var when = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

        var result = Quarantine.Hold(Drive, [new StagedItem(Drive, file, 5, 1, false, "old", when),
            new StagedItem(Drive, folder, 4096, 3, true, "cache", when)], when);
        // 5 + 4096 bytes across the two items.
        Assert.Equal((2, 4101L), (result.Moved, result.Bytes));
        Assert.False(File.Exists(file));

        var batch = Assert.Single(Quarantine.Batches([Drive]), b => b.Folder == result.Folder);
        Assert.Equal(when, batch.WhenUtc);
        // Each held copy is named by its four-digit place in the batch, then its original name.
        Assert.Equal([(file, "0001-old.log", 5L, false), (folder, "0002-cache", 4096L, true)],
            batch.Items.Select(i => (i.Original, Path.GetFileName(i.Held), i.Bytes, i.IsDirectory)));
        // 1 file for old.log plus the 3 recorded for the cache folder.
        Assert.Equal(4, batch.Files);

        Assert.Empty(Quarantine.Restore(batch));
        Assert.True(File.Exists(file) && Directory.Exists(folder));
        Assert.False(Directory.Exists(result.Folder));
    }

    [Fact]
    public void RestoreThatPartlyFailsKeepsOnlyWhatIsStillHeld()
    {
        Directory.CreateDirectory(Path.Combine(Home.Folder, "live"));
        string blocked = Live("blocked.txt"), free = Live("free.txt");
        File.WriteAllText(blocked, "1");
        File.WriteAllText(free, "22");
        var when = new DateTime(2026, 3, 3, 10, 0, 0, DateTimeKind.Utc);
        var result = Quarantine.Hold(Drive, [new StagedItem(Drive, blocked, 1, 1, false, "", when),
            new StagedItem(Drive, free, 2, 1, false, "", when)], when);

        // A new file at the original path blocks that item's return, while free.txt still goes
        // back.
        File.WriteAllText(blocked, "new");
        var batch = Assert.Single(Quarantine.Batches([Drive]), b => b.Folder == result.Folder);
        Assert.Contains("blocked.txt", Assert.Single(Quarantine.Restore(batch)));
        File.Delete(blocked);

        // The retry finds only the item that did not come back, and then the batch clears.
        batch = Assert.Single(Quarantine.Batches([Drive]), b => b.Folder == result.Folder);
        // The batch now lists only the blocked item, and its bytes drop to that item's 1.
        Assert.Equal((blocked, 1L), (Assert.Single(batch.Items).Original, batch.Bytes));
        Assert.Empty(Quarantine.Restore(batch));
        Assert.Equal(("1", "22"), (File.ReadAllText(blocked), File.ReadAllText(free)));
        Assert.False(Directory.Exists(result.Folder));
    }

    [Fact]
    public void HoldPutsBackWhatMovedWhenAnItemRefuses()
    {
        Directory.CreateDirectory(Path.Combine(Home.Folder, "live"));
        string file = Live("kept.txt");
        File.WriteAllText(file, "x");
        var when = new DateTime(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);

        var result = Quarantine.Hold(Drive, [new StagedItem(Drive, file, 1, 1, false, "", when),
            new StagedItem(Drive, Live("gone.txt"), 1, 1, false, "", when)], when);
        // The second item does not exist. Hold moves the first one back, leaves no batch folder
        // and reports a single failure naming the missing file.
        Assert.Equal(0, result.Moved);
        Assert.Contains("gone.txt", Assert.Single(result.Failures));
        Assert.True(File.Exists(file));
        Assert.False(Directory.Exists(result.Folder));
    }
}
