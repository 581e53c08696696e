/*
 * Checks how Entitlement picks a tier. A statement counts only when its signature verifies, and a
 * forged one read from disk is marked rejected. With no statement, the local trial clock alone
 * moves the tier from Free to Trial and back to Free.
 */
using Reclaim.Ipc;

namespace Reclaim.Tests.Ipc;

public class EntitlementTests
{
    /// <summary>
    /// Every statement here is the same apart from its signature, so each refusal below rests on
    /// the signature alone.
    /// </summary>
    private static Entitlement.Statement Statement(string signature)
        => new("PC-1", "RCL-CODE", "pro", null, 1, 1, null, null, 0, DateTime.UtcNow, signature);

    [Fact]
    public void A_statement_without_a_good_signature_is_refused()
    {
        var entitlement = Entitlement.Empty();
        // Three bad signatures are tried: an empty one, one that decodes but does not verify, and
        // one that is not Base64. None of them may leave Current set.
        Assert.False(entitlement.Accept(Statement("")));
        Assert.False(entitlement.Accept(Statement(Convert.ToBase64String(new byte[64]))));
        Assert.False(entitlement.Accept(Statement("not base64")));
        Assert.Null(entitlement.Current);
        Assert.Equal(Entitlement.Tier.Free, entitlement.Now);
    }

    [Fact]
    public void Load_marks_a_forged_statement_rejected()
    {
        // Entitlement.Path is a real location shared with the app, so any file already there is
        // kept and put back in the finally block.
        var saved = File.Exists(Entitlement.Path) ? File.ReadAllBytes(Entitlement.Path) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(Entitlement.Path)!);
        try
        {
            File.WriteAllText(Entitlement.Path, Entitlement.Serialize(Statement(Convert.ToBase64String(new byte[64]))));
            var loaded = Entitlement.Load();
            Assert.True(loaded.Rejected);
            Assert.False(loaded.Verified);
            Assert.Null(loaded.Current);
            Assert.False(loaded.IsPro);
        }
        finally
        {
            if (saved is null) File.Delete(Entitlement.Path); else File.WriteAllBytes(Entitlement.Path, saved);
        }
    }

    [Fact]
    public void The_local_trial_clock_gives_trial_inside_its_window_and_free_after()
    {
        var entitlement = Entitlement.Empty();
        Assert.Equal(Entitlement.Tier.Free, entitlement.Now);

        entitlement.LocalTrialStartedUtc = DateTime.UtcNow.AddDays(-3);
        Assert.Equal(Entitlement.Tier.Trial, entitlement.Now);
        // Three days in leaves 11, so the trial the test expects lasts 14 days. At 15 days it is
        // over.
        Assert.Equal(11, entitlement.TrialDaysLeft);
        Assert.False(entitlement.TrialOver);

        entitlement.LocalTrialStartedUtc = DateTime.UtcNow.AddDays(-15);
        Assert.Equal(Entitlement.Tier.Free, entitlement.Now);
        Assert.Equal(0, entitlement.TrialDaysLeft);
        Assert.True(entitlement.TrialOver);
        Assert.False(entitlement.IsPro);
    }
}
