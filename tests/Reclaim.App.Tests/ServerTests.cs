using Reclaim.Ipc;
using StandIn = Reclaim.Api.StandIn;

namespace Reclaim.App.Tests;

/// <summary>The HTTP clients against the stand-in servers Home started.</summary>
public class ServerTests
{
    [Fact]
    public async Task LicenceRefusesCodesAndTheTrialRunsOnTheLocalClock()
    {
        string remembered = Settings.LicenceCode;
        Assert.Equal(("unknown", null), await Licence.RedeemAsync("RCL-STD-0000-0000"));
        // A refused code leaves the stored licence code as it was.
        Assert.Equal(remembered, Settings.LicenceCode);

        Assert.Null(Settings.TrialStartedUtc);
        Assert.Equal(Entitlement.Tier.Free, Licence.Tier);
        await Licence.BeginAsync();
        Assert.Equal(Entitlement.Tier.Trial, Licence.Tier);
        Assert.Null(Licence.Current.Current);
        var started = Settings.TrialStartedUtc!.Value;
        Assert.Equal(Entitlement.Tier.Trial, Licence.Current.TierAt(started.AddDays(13)));
        // The trial lasts 14 days from its start: day 13 is still Trial, and day 14 is Free.
        Assert.Equal(Entitlement.Tier.Free, Licence.Current.TierAt(started.AddDays(14)));
    }

    [Fact]
    public async Task UpdatesOfferOnlyANewerVersion()
    {
        StandIn.Updates.Latest = "99.0.0";
        Assert.Equal((Updates.State.Available, "99.0.0"), await Updates.CheckAsync());
        // A version equal to the window's own is current, and no version is offered.
        StandIn.Updates.Latest = App.Version;
        Assert.Equal((Updates.State.Current, (string?)null), await Updates.CheckAsync());
    }

    [Fact]
    public async Task ComparingPcsIsRefusedWithoutASeat()
    {
        // Without a Pro seat, publishing is refused, listings are empty, and reading or removing
        // listing 1 fails.
        Assert.Equal(new Pcs.Outcome(false, "not-pro"), await Pcs.PublishAsync(@"C:\Users", [new Pcs.Entry("Documents", 4096, 3, true)]));
        Assert.Empty((await Pcs.ListingsAsync())!.Listings);
        Assert.Null(await Pcs.ListingAsync(1));
        Assert.False(await Pcs.RemoveAsync(1));
    }

    [Fact]
    public async Task SupportBundleMasksTheSettingsAndSaysWhenNotConnected()
    {
        Settings.AlertEmail = "someone@example.com";
        Settings.LicenceCode = "RCL-ABCD-EFGH";
        string text = await SupportBundle.DescribeAsync(null);
        // The email keeps only its domain, the licence code shows only that it is set, and a null
        // connection ends the bundle with a not-connected note.
        Assert.Contains("alertemail=***@example.com\n", text);
        Assert.Contains("licencecode=(set)\n", text);
        Assert.DoesNotContain("someone", text);
        Assert.Contains($"window:     {App.Version}\n", text);
        Assert.Contains("=== window process ===", text);
        Assert.EndsWith("=== volumes ===\n(not connected to the service)\n", text);
    }

    [Fact]
    public void SupportBundleKeepsTheLogsNewestEndAndTheLastThreeCrashes()
    {
        File.WriteAllLines(App.LogPath, Enumerable.Range(1, 20_000).Select(i => $"line {i:D5}"));
        var crashes = Home.Local("crashes");
        Directory.CreateDirectory(crashes);
        foreach (var day in new[] { "20260101", "20260301", "20260201", "20260401" })
            File.WriteAllText(Path.Combine(crashes, day + ".json"), "{}");

        var pieces = SupportBundle.Collect();
        var log = Assert.Single(pieces, p => p.Name == "app-log");
        Assert.True(log.Truncated);
        Assert.StartsWith("[earlier part of this log left out; the recent 160 KB follows]\nline ", log.Text);
        Assert.Contains("line 20000\n", log.Text);
        Assert.DoesNotContain("line 00001", log.Text);
        // Only the three newest crash files are kept, newest first, whatever order they were
        // written in.
        Assert.Equal(["crash-20260401", "crash-20260301", "crash-20260201"],
            pieces.Where(p => p.Name.StartsWith("crash-")).Select(p => p.Name));
    }
}
