using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Reclaim.Ipc;

/// <summary>
/// A signed licence statement, loaded from disk and verified against an inlined public key, plus the tier it grants
/// (licence, trial window or free).
/// </summary>
public sealed class Entitlement
{
    public enum Tier { Free, Trial, Pro }

    /// <summary>ECDSA P-256 public key used to verify statements.</summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEhb+O7sFrXfotbGTFZEmHAyJCWLZhkFRWiVY4qTy/683+9ZmBSxOsAcaCn7K3c/hXYtOM8KPwuSB5Mhvnou02uQ==";

    public static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reclaim", "licence.json");

    public Statement? Current { get; private set; }
    public bool Verified { get; private set; }

    /// <summary>Set when the statement on disk failed verification.</summary>
    public bool Rejected { get; private set; }

    /// <summary>The local trial clock, used when the statement carries none.</summary>
    public DateTime? LocalTrialStartedUtc { get; set; }

    private Entitlement() { }

    /// <summary>A bare verdict with no statement behind it, not loaded from disk.</summary>
    public static Entitlement Empty() => new();

    public static Entitlement Load()
    {
        Entitlement e = new();
        try
        {
            if (!File.Exists(Path)) return e;
            Statement? s = JsonSerializer.Deserialize(File.ReadAllText(Path), EntitlementJson.Default.Statement);
            if (s is null) return e;
            e.Verified = Verify(s);
            // A rejected statement is not kept, so the local trial clock applies.
            if (e.Verified) e.Current = s; else e.Rejected = true;
        }
        catch { /* unreadable reads as none */ }
        return e;
    }

    public bool Accept(Statement statement)
    {
        // On failure the current statement and flags stay as they were.
        if (!Verify(statement)) return false;
        Current = statement;
        Verified = true;
        return true;
    }

    /// <summary>Drops the statement and clears the verified flag.</summary>
    public void Forget()
    {
        // Rejected and the local trial clock are left unchanged.
        Current = null;
        Verified = false;
    }

    public static string Serialize(Statement statement) => JsonSerializer.Serialize(statement, EntitlementJson.Default.Statement);

    /// <summary>
    /// What the user is entitled to right now: a licence in force; else a trial inside its window; else nothing.
    /// </summary>
    public Tier Now => TierAt(DateTime.UtcNow);

    public Tier TierAt(DateTime utc)
    {
        if (HasLicence(utc)) return Tier.Pro;
        if (TrialEndsUtc is { } ends && ends > utc) return Tier.Trial;
        return Tier.Free;
    }

    /// <summary>
    /// True during a trial as well as under a licence.
    /// </summary>
    public bool IsPro => Now != Tier.Free;

    /// <summary>
    /// A licence needs a non-empty code. A null expiry never lapses, and expiry at exactly utc
    /// already counts as ended, matching Lapsed.
    /// </summary>
    private bool HasLicence(DateTime utc) => Current is { Code.Length: > 0 } c && (c.ExpiresUtc is null || c.ExpiresUtc > utc);

    public bool Lapsed => Current is { Code.Length: > 0, ExpiresUtc: { } e } && e <= DateTime.UtcNow;

    /// <summary>The statement's trial clock if it has one, else the local one.</summary>
    public DateTime? TrialStartedUtc => Current?.TrialStartedUtc ?? LocalTrialStartedUtc;

    /// <summary>
    /// A TrialDays of zero or less falls back to 14 days.
    /// </summary>
    public DateTime? TrialEndsUtc => TrialStartedUtc is { } started ? started.AddDays(Current?.TrialDays is > 0 ? Current.TrialDays : DefaultTrialDays) : null;

    /// <summary>
    /// Rounds up, so 13.2 days remaining shows 14. The clamp keeps the value between 0 and the
    /// window length, even if the clock has moved back.
    /// </summary>
    public int TrialDaysLeft =>
        TrialEndsUtc is { } ends
            ? Math.Clamp((int)Math.Ceiling((ends - DateTime.UtcNow).TotalDays), 0, Current?.TrialDays is > 0 ? Current.TrialDays : DefaultTrialDays)
            : 0;

    public bool TrialOver => !HasLicence(DateTime.UtcNow) && TrialEndsUtc is { } ends && ends <= DateTime.UtcNow;

    /// <summary>Canonical signing input.</summary>
    public static string Canonical(Statement s) => string.Join('|',
        "reclaim-entitlement/1",
        s.ComputerId,
        s.Code ?? "",
        s.Product ?? "",
        Iso(s.ExpiresUtc),
        Iso(s.TrialStartedUtc),
        s.Seats.ToString(CultureInfo.InvariantCulture),
        Iso(s.IssuedUtc));

    private const int DefaultTrialDays = 14;

    /// <summary>
    /// Dates are signed at whole-second precision in UTC with a Z suffix. Local times are converted
    /// first and fractions of a second are dropped. A null date becomes an empty field, so every
    /// field keeps its place in the signed string.
    /// </summary>
    private static string Iso(DateTime? d) => d?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) ?? "";

    public static bool Verify(Statement s)
    {
        if (string.IsNullOrEmpty(s.Signature)) return false;
        try
        {
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // The signature must be raw r||s (64 bytes for P-256), not DER. Malformed base64 or a
            // wrong key format throws, and the catch turns that into a rejection.
            return key.VerifyData(Encoding.UTF8.GetBytes(Canonical(s)), Convert.FromBase64String(s.Signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch { return false; }
    }

    public sealed record Statement(
        [property: JsonPropertyName("computerId")] string ComputerId,
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("product")] string Product,
        [property: JsonPropertyName("expiresUtc")] DateTime? ExpiresUtc,
        [property: JsonPropertyName("seats")] int Seats,
        [property: JsonPropertyName("seatsUsed")] int SeatsUsed,
        [property: JsonPropertyName("email")] string? Email,
        [property: JsonPropertyName("trialStartedUtc")] DateTime? TrialStartedUtc,
        [property: JsonPropertyName("trialDays")] int TrialDays,
        [property: JsonPropertyName("issuedUtc")] DateTime IssuedUtc,
        [property: JsonPropertyName("signature")] string Signature);
}
