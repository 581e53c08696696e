using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Reclaim.App;

/// <summary>The Reclaim Licensing Server, as seen by a window (decision #18). The statement a user
/// holds is printed on the certificate - "stored on both sides and verifiable in either" - and the
/// request still happens only when they ask: when they type a code in, at their own pace, and once a
/// month, offline. Beyond the machine id the statement is pinned to, only a one-line processor and
/// Windows description travels.</summary>
public static class Licence
{
    /// <summary>The one application key. It is printed on every certificate and is also sent as the
    /// <c>X-Reclaim-Key</c> header below - presented by the server's reverse proxy to the worker. The proxy compares the
    /// header's value byte for byte with the one it was configured with, so the key lives in exactly
    /// four places and they must agree: here, the certificate, the <c>RECLAIM_APP_KEY</c> repository
    /// secret, and the proxy's own configuration. Rotating the key is a coordinated change (decision #24).</summary>
    const string Key = "YOUR_APP_KEY";

    /// <summary>The header the proxy reads; the key is a credential and so travels as one (decision #140).
    /// It belongs to the client because the client is where it is enforced.</summary>
    const string KeyHeader = "X-Reclaim-Key";

    /// <summary>The one host. <c>RECLAIM_API_URL=…</c> in the environment overrides it for us - the
    /// exact same client, exe, and operator command (decision #16, the rollback that works).</summary>
    static readonly Uri Base = new($"{(Environment.GetEnvironmentVariable("RECLAIM_API_URL") ?? "https://reclaimapi.example").TrimEnd('/')}/");

    /// <summary>Where the fleet email lands: the reset link and the person's website. The host is the
    /// same one as below, so no new vendor is named.</summary>
    public static readonly Uri Console = new(Base, "fleet");

    static readonly HttpClient Http = Build();

    static HttpClient Build()
    {
        // A 15-second timeout bounds every call. When it fires it surfaces as an exception in
        // GetAsync or PostAsync, which then returns null.
        HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
        // Every request carries this key header from here on, because it is a default header on
        // the one shared client.
        http.DefaultRequestHeaders.Add(KeyHeader, Key);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Reclaim-Window");
        return http;
    }

    /// <summary>The statement this run starts from: read from launch, kept to date from then on.
    /// The trial clock does not live in the statement's file, so this run takes its start from the
    /// settings file that already holds the current code (see <see cref="Load"/>).</summary>
    public static Reclaim.Ipc.Entitlement Current { get; private set; } = Load();

    /// <summary>Raised when <see cref="Current"/> changes shape. Rare: roughly once a month, or when a
    /// seat is released. Hand <see cref="Changed"/> to whatever is on screen, not to this class.</summary>
    public static event Action? Changed;

    static Reclaim.Ipc.Entitlement Load()
    {
        Reclaim.Ipc.Entitlement entitlement = Reclaim.Ipc.Entitlement.Load();
        // Load runs from the static initializer, so Settings must be readable the first time
        // Licence is touched.
        entitlement.LocalTrialStartedUtc = Settings.TrialStartedUtc;
        return entitlement;
    }

    /// <summary>The id this machine is known by to the server. <c>RECLAIM_MACHINE_ID</c> in the
    /// environment overrides the displayed one so the lifecycle can run on one machine with two ids,
    /// which is the whole point of that test and would otherwise need two machines.</summary>
    public static string MachineId => Environment.GetEnvironmentVariable("RECLAIM_MACHINE_ID") is { Length: > 0 } forced
        ? forced
        : Telemetry.MachineId() ?? Settings.FallbackMachineId;

    /// <summary>Whether a licence is in force right now. Never throws and never blocks on the network:
    /// this is what every part of the product reads, including Pause.</summary>
    public static bool IsPro => Current.IsPro;

    /// <summary>Whether the held statement is a Reclaim Server licence. It grants Pause alone (decision #168); every
    /// other piece of the window ignores it, and asks the cleaner, which returns only what Pause lets through.</summary>
    public static bool IsServer => Current.Current?.Product is { } product && product.StartsWith("RCL-SRV", StringComparison.OrdinalIgnoreCase);

    /// <summary>What is true of this machine right now. The window never computes this itself, because
    /// it must agree with the cleaner and the Optimizer on the same evidence (decision #26). Read once
    /// into a local when more than one rule is being asked, or a decision can be made against two
    /// different answers.</summary>
    public static Reclaim.Ipc.Entitlement.Tier Tier => Current.Now;

    /// <summary>Starts the accounting and tells the Licensing Server. Call once, after <c>App.State</c> exists.
    ///
    /// The trial clock lives in <see cref="Settings"/>'s ordinary settings file; it is started here,
    /// locally, only when neither a clock nor a code is held, so it never restarts on upgrade.</summary>
    public static async Task BeginAsync()
    {
        // The clock is started only when there is neither a trial start nor a held code. A machine
        // that already has a licence therefore never gets a trial, and a clock that exists is
        // never reset.
        if (Current.TrialStartedUtc is null && Current.Current?.Code is null)
        {
            Settings.TrialStartedUtc = DateTime.UtcNow;
            // This copies the new clock into the statement for this run. Without it, Current would
            // keep showing no trial until the next launch, because Load read the setting before it
            // was set.
            Current.LocalTrialStartedUtc = Settings.TrialStartedUtc;
            App.Note("Trial clock started locally.");
        }
        // The clock is started before the refresh. The statement that comes back is then judged
        // against a trial that already exists, and not against one that is still empty.
        await RefreshAsync();
    }

    /// <summary>The local half of the census: which build, and what the language was set to. Never the
    /// display name, which contains the owner's surname; <c>?lang=</c> answers that anyway with a
    /// language rather than a person (decision #138 revised, owner 2026-05-31).</summary>
    static string Census(bool trialBarShown)
    {
        StringBuilder query = new();
        query.Append($"&version={Uri.EscapeDataString(App.Version)}");
        query.Append($"&lang={Uri.EscapeDataString(Str.LanguageTag)}");
        // The country the machine knows about itself (decision #147, owner 2026-06-03). The jurisdiction
        // already travels with every product and offer request; sending it here too gives the Licensing Server
        // what it needs to tell a visitor with no licence what to buy - a Reclaim Server sale (decision #170) or a
        // Standard one (decision #150). Where the locale says nothing, nothing is sent and the answer falls back.
        string? country = HomeLocation.Country;
        // A country that is null or empty adds nothing at all, so there is never an empty
        // "&country=".
        if (country is { Length: > 0 }) query.Append($"&country={Uri.EscapeDataString(country)}");
        if (trialBarShown) query.Append("&trialBar=true");
        return query.ToString();
    }

    /// <summary>The trial bar went on screen: call when it is shown, so the autumn campaign (#150)
    /// measures what people are actually offered rather than what could have been.</summary>
    public static void NoteTrialBarShown() => _ = Note();

    static async Task Note()
    {
        // The task is discarded by NoteTrialBarShown, so this catch is what keeps a failure here
        // from going unobserved.
        try { await RefreshAsync(trialBarShown: true); }
        catch (Exception)
        {
            // Unobserved by design.
        }
    }

    /// <summary>Asks the server for the current statement and raises <see cref="Changed"/> if it said
    /// anything new. Silent on every failure (decision #19): the recorded statement is valid on its
    /// own until it runs out, which is within days of a single expiry anywhere. A statement that came
    /// back for a <i>different</i> id replaces the one held - that is the retired seat saying so.</summary>
    public static async Task RefreshAsync(bool trialBarShown = false)
    {
        Reclaim.Ipc.Entitlement.Statement? statement = await GetAsync<Reclaim.Ipc.Entitlement.Statement>(
            $"api/v1/licence?computerId={Uri.EscapeDataString(MachineId)}&machine={Uri.EscapeDataString(MachineDescription())}{Census(trialBarShown)}",
            LicenceJson.Default.Statement);
        // A null here covers every failure: no network, a failed status, or a body that could not
        // be read. The held statement stays as it is, and Changed is not raised.
        if (statement is null) return;
        Take(statement);

        // No seat for this particular machine id, but a code is already remembered: this is the
        // common case in the field - a product-key/Pro build upgraded in place, so its computerId
        // (the old registry ProductId) differs from the new one even though the same code still
        // names this installation (decision #16). Claim again with the remembered code rather than
        // leaving the user at the trial state until the next time they open the window.
        if (statement.Code is null && Settings.LicenceCode is { Length: > 0 } remembered)
        {
            App.Note("No seat for this machine id; claiming again with the remembered code.");
            // RedeemAsync does not call back into this method, so this re-claim cannot loop. It
            // runs at most once for each refresh.
            string? answer = (await RedeemAsync(remembered)).Problem;
            if (answer is not null) App.Note($"The remembered code was refused: {answer}.");
        }
    }

    /// <summary>Decides what this run carries forward, reports what came back, and raises
    /// <see cref="Changed"/> if anything the window shows has moved.</summary>
    static void Take(Reclaim.Ipc.Entitlement.Statement statement)
    {
        // The tier is captured before Accept, because Accept may change it. The comparison below
        // needs the value from before.
        Reclaim.Ipc.Entitlement.Tier was = Current.Now;
        // Verified against the application's key and what this run believes right now (decision #44):
        // a tampered answer is thrown away, and one that is merely old is kept - its own expiry is still
        // doing what the seat did the day it was claimed. The decision lives in Entitlement.cs.
        if (Current.Accept(statement)) Keep(statement);
        else App.Note("The entitlement statement did not verify; trusting it for this run only.");
        if (Current.Now != was)
            App.Note($"Entitlement: {was} -> {Current.Now}"
                + (statement.Code is not null
                    ? $" ({Masked(statement.Code)}, {statement.Product}, "
                      + (statement.ExpiresUtc is { } e ? $"until {e:yyyy-MM-dd})" : "no end date)")
                    : ""));

        // A signature refresh changes when the next check is due without changing the tier, and the
        // launcher is what schedules that check.
        if (Current.Now != was || statement.Code is not null) Changed?.Invoke();
    }

    /// <summary>A code as the log may show it: its last four characters only.</summary>
    static string Masked(string? code) => code is { Length: > 4 } ? "…" + code[^4..] : "…";

    /// <summary>Writes the decision for the app to pick up, and nothing else (decision #30). A failure
    /// here keeps the previous statement for as long as it is valid.</summary>
    static void Keep(Reclaim.Ipc.Entitlement.Statement statement)
    {
        try
        {
            // GetDirectoryName returns null only for a root path, which the "!" assumes the
            // entitlement path never is. The directory is created before the write so that the
            // first write on a new machine does not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(Reclaim.Ipc.Entitlement.Path)!);
            File.WriteAllText(Reclaim.Ipc.Entitlement.Path, Reclaim.Ipc.Entitlement.Serialize(statement));
        }
        catch (Exception ex) { App.Note($"Could not keep the entitlement: {ex.Message}"); }
    }

    /// <summary>Forgets the held statement for good: clears it from this run and removes its file, as
    /// when this PC's seat is released. Idempotent and quiet.</summary>
    static void Drop()
    {
        Current.Forget();
        // The existence check keeps a second call quiet. A delete that fails is only logged, which
        // means the file may still be there for the next launch even though this run has forgotten
        // it.
        try { if (File.Exists(Reclaim.Ipc.Entitlement.Path)) File.Delete(Reclaim.Ipc.Entitlement.Path); }
        catch (Exception ex) { App.Note($"Could not remove the entitlement file: {ex.Message}"); }
    }

    public sealed record RedeemRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("code")] string Code,
        [property: System.Text.Json.Serialization.JsonPropertyName("computerId")] string ComputerId,
        [property: System.Text.Json.Serialization.JsonPropertyName("machine")] string Machine);

    /// <param name="Problem">The reason for a refusal by the Licensing Server, or for the failure to get one that the
    /// server could hear: always a short English sentence the prompt can show as it is. <c>null</c> with
    /// a <paramref name="Statement"/> means accepted.</param>
    public sealed record RedeemAnswer(
        [property: System.Text.Json.Serialization.JsonPropertyName("problem")] string? Problem,
        [property: System.Text.Json.Serialization.JsonPropertyName("statement")] Reclaim.Ipc.Entitlement.Statement? Statement);

    /// <summary>Redeems a code and records the statement it returns. The three outcomes are told
    /// apart on purpose: "the server could not be reached" and "the server said no" need different
    /// sentences, and a refusal is never allowed to look like trouble in the network (decision #19).
    /// The remembered code is only written on acceptance, so a working licence can never be overwritten
    /// by a typo (decision #144, owner 2026-06-02).</summary>
    public static async Task<(string? Problem, Reclaim.Ipc.Entitlement.Statement? Statement)> RedeemAsync(string code)
    {
        RedeemAnswer? answer = await PostAsync(
            "api/v1/licence/redeem",
            new RedeemRequest(code, MachineId, MachineDescription()),
            LicenceJson.Default.RedeemRequest,
            LicenceJson.Default.RedeemAnswer);
        // An unreachable server and a missing statement both give back the literal "offline" and
        // not a sentence. A caller can tell them apart from a refusal only by this value.
        if (answer is null) { App.Note("Registration with " + Masked(code) + ": the server could not be reached"); return ("offline", null); }
        // A refusal is returned before anything is saved, so the remembered code is left as it
        // was.
        if (answer.Problem is { } problem) { App.Note($"Registration with {Masked(code)}: refused ({problem})"); return (problem, null); }
        if (answer.Statement is null) { App.Note("Registration with " + Masked(code) + ": no statement came back"); return ("offline", null); }
        App.Note($"Registration with {Masked(code)}: accepted - {answer.Statement.Product}, {answer.Statement.SeatsUsed} of {answer.Statement.Seats} PCs, "
            + (answer.Statement.ExpiresUtc is { } e ? $"until {e:yyyy-MM-dd}" : "no end date"));
        // The code the server returns is preferred over the one that was typed, so whatever
        // spelling the server holds is what gets remembered. The typed code is used only when the
        // server sent back none.
        Settings.LicenceCode = answer.Statement.Code ?? code;
        // Take runs after the code is saved. Any handler fired by Changed will then see the new
        // code in place.
        Take(answer.Statement);
        return (null, answer.Statement);
    }

    public sealed record SeatsRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("code")] string Code,
        [property: System.Text.Json.Serialization.JsonPropertyName("computerId")] string ComputerId,
        [property: System.Text.Json.Serialization.JsonPropertyName("machine")] string Machine);

    /// <summary>One seat of a code: this PC is marked so the Licensing Server can leave it out of the rest of the list,
    /// and <see cref="Label"/> is the processor and the Windows version of whichever one holds it so
    /// far - never the person's name (decision #43, revised 2026-05-31).</summary>
    public sealed record Seat(
        [property: System.Text.Json.Serialization.JsonPropertyName("seatId")] long SeatId,
        [property: System.Text.Json.Serialization.JsonPropertyName("isThisPc")] bool IsThisPc,
        [property: System.Text.Json.Serialization.JsonPropertyName("label")] string Label,
        [property: System.Text.Json.Serialization.JsonPropertyName("claimedUtc")] DateTime ClaimedUtc,
        [property: System.Text.Json.Serialization.JsonPropertyName("lastSeenUtc")] DateTime LastSeenUtc,
        [property: System.Text.Json.Serialization.JsonPropertyName("machine")] string Machine,
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name);

    public sealed record SeatsAnswer([property: System.Text.Json.Serialization.JsonPropertyName("seats")] List<Seat> Seats);

    /// <summary>Every seat a code holds, with this PC flagged. Empty when the Licensing Server could
    /// not be reached or could not be read, as well as when the code genuinely has nothing claimed
    /// (decision #43).</summary>
    public static async Task<IReadOnlyList<Seat>?> SeatsAsync(string code)
    {
        SeatsAnswer? answer = await PostAsync(
            "api/v1/licence/seats",
            new SeatsRequest(code, MachineId, MachineDescription()),
            LicenceJson.Default.SeatsRequest,
            LicenceJson.Default.SeatsAnswer);
        // This is never null in practice even though the return type allows it. A failure and an
        // empty seat list both come back as an empty list.
        return answer?.Seats ?? [];
    }

    public sealed record SeatNameRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("code")] string Code,
        [property: System.Text.Json.Serialization.JsonPropertyName("seatId")] long SeatId,
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name);

    public sealed record SeatNameAnswer([property: System.Text.Json.Serialization.JsonPropertyName("renamed")] int Renamed);

    /// <summary>Renames a seat (owner decision 2026-06-01). <c>true</c> when the Licensing Server changed
    /// it; any failure to reach or read it is <c>false</c>, the same answer as a refusal - the caller
    /// puts the one sentence in front of the person, as it does for releasing.</summary>
    public static async Task<bool> RenameAsync(string code, long seatId, string name)
    {
        SeatNameAnswer? answer = await PostAsync(
            "api/v1/licence/seat-name",
            new SeatNameRequest(code, seatId, name),
            LicenceJson.Default.SeatNameRequest,
            LicenceJson.Default.SeatNameAnswer);
        App.Note($"Seat {seatId} on {Masked(code)} renamed to \"{name}\": {(answer is { Renamed: > 0 } ? "done" : "not done")}");
        // Both a null answer and a count of zero give false.
        return answer is { Renamed: > 0 };
    }

    /// <summary>What this machine is in one breath for a seat's label: its processor and its Windows
    /// version (decision #43, revised 2026-05-31), with the brand noise stripped - "(R)", "CPU",
    /// any "N-Core" - so the line is just the parts a person looks for when they are asking what they
    /// have bought. Read afresh on every call, and capped at 120 characters, so a surprising answer
    /// here can never be long.</summary>
    public static string MachineDescription()
    {
        string name = "";
        try
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            name = key?.GetValue("ProcessorNameString") as string ?? "";
            // Collapses runs of spaces first so every word stands alone; otherwise the per-word
            // "N-Core" filter below would miss a word that had stray padding around it.
            name = string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            foreach (string noise in new[] { "(R)", "(TM)", "(tm)", "CPU", "Processor" }) name = name.Replace(noise, "");
            // A second split because removing "(R)", "CPU" and the rest leaves gaps and can expose
            // an "N-Core" word. Only whole words such as "8-Core" or "16-core" are dropped, since
            // the pattern is anchored at both ends and ignores case.
            name = string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(w => !System.Text.RegularExpressions.Regex.IsMatch(w, @"^\d+-Core$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)));
            // Cuts off a trailing clock speed such as " @ 3.60GHz". The test is "> 0" and not ">=
            // 0", so a name that starts with " @" is kept whole rather than cut to nothing.
            int at = name.IndexOf(" @", StringComparison.Ordinal);
            if (at > 0) name = name[..at];
        }
        catch (Exception) { }
        string windows = "Windows";
        // Build 22000 is where the split falls. At or above it the label is "Windows 11", below it
        // "Windows 10". If the read throws, the label stays as plain "Windows".
        try { windows = Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10"; }
        catch (Exception) { }
        string line = name.Length > 0 ? $"{name} · {windows}" : windows;
        // The 120-character cap applies to the joined line. A long processor name is therefore cut
        // short and can lose the Windows part completely.
        return line.Length > 120 ? line[..120] : line;
    }

    public sealed record ReleaseRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("code")] string Code,
        [property: System.Text.Json.Serialization.JsonPropertyName("seatId")] long SeatId);

    public sealed record ReleaseAnswer([property: System.Text.Json.Serialization.JsonPropertyName("released")] int Released);

    /// <summary>Removes a seat from a code. <c>true</c> when the Licensing Server dropped it; any failure to reach
    /// or read the server is <c>false</c>, and it is for the caller to put one sentence in front of the
    /// person - deliberately, so this layer never decides what shows the result (decision #43).</summary>
    public static async Task<bool> ReleaseAsync(string code, long seatId, bool thisPc)
    {
        ReleaseAnswer? answer = await PostAsync(
            "api/v1/licence/release",
            new ReleaseRequest(code, seatId),
            LicenceJson.Default.ReleaseRequest,
            LicenceJson.Default.ReleaseAnswer);
        App.Note($"Seat {seatId} on {Masked(code)} ({(thisPc ? "this PC" : "another PC")}) released: {(answer is { Released: > 0 } ? "done" : "not done")}");
        // A count of zero is treated the same as no answer at all. In both cases nothing local is
        // touched.
        if (answer is null || answer.Released == 0) return false;
        if (thisPc)
        {
            // This PC's seat is gone; the code itself is not, and can be redeemed again afterwards.
            Settings.LicenceCode = "";
            Drop();
            // The held statement goes with the seat: fall back to the trial, on the clock already kept
            // in the settings file.
            Current.LocalTrialStartedUtc = Settings.TrialStartedUtc;
            await RefreshAsync();
            // This is raised even if RefreshAsync already raised it. The screen must move off the
            // released seat whether or not the refresh reached the server.
            Changed?.Invoke();
        }
        return true;
    }

    /// <summary>One row of <c>GET /api/v1/offer</c>: a choice of seat count for a kind of
    /// licence, at today's price. <paramref name="CheckoutUrl"/> closes over the product, the quantity
    /// and a fresh custom id - the Licensing Server composed it, this file never joins the three
    /// (decision #15).</summary>
    public sealed record Product(
        [property: System.Text.Json.Serialization.JsonPropertyName("code")] string Code,
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("termDays")] int? TermDays,
        [property: System.Text.Json.Serialization.JsonPropertyName("seats")] int Seats,
        [property: System.Text.Json.Serialization.JsonPropertyName("price")] decimal Price,
        [property: System.Text.Json.Serialization.JsonPropertyName("currency")] string Currency,
        [property: System.Text.Json.Serialization.JsonPropertyName("listPrice")] decimal? ListPrice,
        [property: System.Text.Json.Serialization.JsonPropertyName("discountPercent")] int DiscountPercent,
        [property: System.Text.Json.Serialization.JsonPropertyName("checkoutUrl")] string CheckoutUrl,
        [property: System.Text.Json.Serialization.JsonPropertyName("mostChosen")] bool MostChosen = false);

    /// <summary>The offer as the Licensing Server decides it (decision #150, owner 2026-06-03): the whole price
    /// list, and where a sale on top of it stands. The Licensing Server decides which replaces which - one
    /// moment, one answer - so a window re-reads this when <see cref="Changed"/> fires and is
    /// otherwise content with whatever it was last given (decision #26).</summary>
    public sealed record OfferAnswer([property: System.Text.Json.Serialization.JsonPropertyName("products")] List<Product> Products);

    /// <summary>Today's offer for this visitor - their country first, when the Licensing Server knows one (decision #170) -
    /// from the Licensing Server. Empty when the Licensing Server could not be reached or has nothing for the
    /// country: the caller then keeps its prompt closed (decision #26).</summary>
    public static async Task<IReadOnlyList<Product>> OfferAsync(string placement)
    {
        OfferAnswer? answer = await GetAsync(
            $"api/v1/offer?computerId={Uri.EscapeDataString(MachineId)}&placement={Uri.EscapeDataString(placement)}&lang={Uri.EscapeDataString(Str.LanguageTag)}",
            LicenceJson.Default.OfferAnswer);
        // An empty list stands both for "unreachable" and for "nothing to offer"; callers do not
        // tell the two apart.
        return answer?.Products ?? [];
    }

    static async Task<T?> GetAsync<T>(string path, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type) where T : class
    {
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(new Uri(Base, path));
            // Only the path before the query is logged, so the machine id, description and country
            // in the query never reach the log.
            if (!response.IsSuccessStatusCode) { App.Note($"licence: {path.Split('?')[0]} answered {(int)response.StatusCode}"); return null; }
            return await response.Content.ReadFromJsonAsync(type);
        }
        catch (Exception ex) { App.Note($"licence: could not reach the server ({ex.GetType().Name})"); return null; }
    }

    /// <summary>The one watch for every way a call here can fail, at the layer that issues calls and
    /// returns answers - the same reasoning as <c>Telemetry.PostAsync</c>. A failed status is noted
    /// with its code; anything thrown, a body that does not deserialize included, is noted by its
    /// type. Either way the answer is <c>null</c>.</summary>
    static async Task<TAnswer?> PostAsync<TBody, TAnswer>(string path, TBody body,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TBody> bodyType,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<TAnswer> answerType) where TAnswer : class
    {
        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync(new Uri(Base, path), body, bodyType);
            // The POST paths carry no query string, so the whole path is logged here. The code,
            // which is in the body, is never logged.
            if (!response.IsSuccessStatusCode) { App.Note($"licence: {path} answered {(int)response.StatusCode}"); return null; }
            return await response.Content.ReadFromJsonAsync(answerType);
        }
        catch (Exception ex) { App.Note($"licence: could not reach the server ({ex.GetType().Name})"); return null; }
    }
}
