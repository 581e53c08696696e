using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Reclaim.App;

/// <summary>Where a support request stands: waiting for the desk, answered, or closed.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<SupportState>))]
public enum SupportState { AwaitingUs, AwaitingThem, Closed }

/// <summary>What a support request is about.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<SupportCategory>))]
public enum SupportCategory { Problem, Question, WrongFigures, Sales }

/// <summary>The support desk as the window sees it: a request is sent (POST /api/v1/support), its
/// thread read (GET /api/v1/support/{id}) and answered (POST /api/v1/support/{id}/reply). The
/// requests this PC sent are kept in support.json with how many of the desk's answers were seen,
/// which is what makes an answer new.</summary>
public static class Support
{
    const string Key = "<support-key>";
    const string KeyHeader = "X-Reclaim-Key";

    static readonly Uri Base = new((Environment.GetEnvironmentVariable("RECLAIM_API_URL") ?? "https://api.reclaim.example").TrimEnd('/') + "/");
    static readonly HttpClient Http = Build();

    static HttpClient Build()
    {
        // Attachments make a request large, hence the longer timeout.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60), DefaultRequestHeaders = { { KeyHeader, Key } } };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Reclaim-Window");
        return http;
    }

    static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Reclaim");
    static readonly string TrackedPath = Path.Combine(Folder, "support.json");

    /// <summary>A reply that could not go because its request was closed, offered again next time.</summary>
    public static string UnsentPath { get; } = Path.Combine(Folder, "support-unsent.txt");

    /// <summary>The kinds of file a request may carry, as the file picker's filters.</summary>
    public static readonly string[] Images = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"];
    public static readonly string[] Documents = [".txt", ".log", ".pdf", ".json", ".csv"];

    static readonly object Gate = new();
    static List<Tracked>? _tracked;
    static Timer? _poll;

    /// <summary>Raised with the number of answers that came in since the last look.</summary>
    public static event Action<int>? Arrived;

    public static IReadOnlyList<Tracked> All() { lock (Gate) return (_tracked ??= Load()).ToList(); }

    public static int Unread => All().Sum(t => t.Unread);

    /// <summary>Looks for answers now and every quarter of an hour after.</summary>
    public static void Begin()
        => _poll ??= new Timer(_ => _ = RefreshAsync(CancellationToken.None), null, TimeSpan.Zero, TimeSpan.FromMinutes(15));

    /// <summary>Drops a request from this PC's list; the desk keeps it.</summary>
    public static void Forget(string id) => Change(list => list.RemoveAll(t => t.Id == id));

    /// <summary>Sends a new request. The first item is the problem ("offline" when the desk could
    /// not be reached), null when it went; the second, the new request's id.</summary>
    public static async Task<(string? Problem, string? Id)> CreateAsync(SupportCategory category, string subject, string body,
        string? email, List<Attachment> attachments, IReadOnlyList<Upload> uploads)
    {
        var ack = await PostAsync("api/v1/support",
            new Submission(Licence.MachineId, App.Version, category, subject, body, email, attachments, uploads),
            SupportJson.Default.Submission);
        if (ack is null) return ("offline", null);
        if (!ack.Ok || ack.Id is null) return (ack.Problem ?? "", null);
        Change(list => list.Insert(0, new Tracked(ack.Id, subject, DateTime.UtcNow, SupportState.AwaitingUs, 0, 0)));
        return (null, ack.Id);
    }

    /// <summary>Reads every open request's thread and counts the answers that are new.</summary>
    public static async Task RefreshAsync(CancellationToken cancellation)
    {
        int arrived = 0;
        foreach (var tracked in All().Where(t => t.State != SupportState.Closed))
        {
            var thread = await GetAsync(tracked.Id, cancellation);
            if (thread is null) continue;
            int answers = thread.Messages.Count(m => m.FromSupport);
            arrived += Math.Max(0, answers - tracked.Answers);
            Change(list => Replace(list, tracked.Id, t => t with { State = thread.State, Answers = answers }));
        }
        if (arrived > 0) Arrived?.Invoke(arrived);
    }

    /// <summary>A request's whole thread, which counts as read; null when the desk could not be reached.</summary>
    public static async Task<ThreadView?> OpenAsync(string id)
    {
        var thread = await GetAsync(id, CancellationToken.None);
        if (thread is null) return null;
        int answers = thread.Messages.Count(m => m.FromSupport);
        Change(list => Replace(list, id, t => t with { State = thread.State, Answers = answers, Seen = answers }));
        return thread;
    }

    /// <summary>Adds to a request's thread; the problem, or null when it went.</summary>
    public static async Task<string?> ReplyAsync(string id, string text, List<Attachment> attachments, IReadOnlyList<Upload> uploads)
    {
        var ack = await PostAsync($"api/v1/support/{Uri.EscapeDataString(id)}/reply",
            new FollowUp(Licence.MachineId, text, attachments, uploads), SupportJson.Default.FollowUp);
        if (ack is null) return "offline";
        if (ack.Gone) return "gone";
        if (!ack.Ok) return ack.Problem ?? "";
        Change(list => Replace(list, id, t => t with { State = SupportState.AwaitingUs }));
        return null;
    }

    public static async Task SaveUnsentAsync(string text)
    {
        Directory.CreateDirectory(Folder);
        await File.WriteAllTextAsync(UnsentPath, text);
    }

    /// <summary>An attachment as the desk stores it, "3-name.png", shown as its own name.</summary>
    public static string DisplayName(string stored)
    {
        int dash = stored.IndexOf('-');
        return dash > 0 && int.TryParse(stored[..dash], out _) ? stored[(dash + 1)..] : stored;
    }

    public static bool IsAllowed(string name)
        => Images.Concat(Documents).Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);

    /// <summary>Fetches an attachment and opens it with its program: null when it opened, "kind" for a
    /// kind of file that is never opened, "failed" otherwise.</summary>
    public static async Task<string?> OpenAttachmentAsync(string id, string stored)
    {
        if (!IsAllowed(stored)) return "kind";
        try
        {
            byte[] bytes = await Http.GetByteArrayAsync(new Uri(Base,
                $"api/v1/support/{Uri.EscapeDataString(id)}/attachment/{Uri.EscapeDataString(stored)}?machineId={Uri.EscapeDataString(Licence.MachineId)}"));
            string folder = Path.Combine(Path.GetTempPath(), "Reclaim");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, Path.GetFileName(DisplayName(stored)));
            await File.WriteAllBytesAsync(file, bytes);
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex) { App.Note($"support: could not open {stored} ({ex.GetType().Name})"); return "failed"; }
    }

    static async Task<ThreadView?> GetAsync(string id, CancellationToken cancellation)
    {
        try
        {
            return await Http.GetFromJsonAsync(new Uri(Base,
                $"api/v1/support/{Uri.EscapeDataString(id)}?machineId={Uri.EscapeDataString(Licence.MachineId)}"),
                SupportJson.Default.ThreadView, cancellation);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception ex) { App.Note($"support: could not read a thread ({ex.GetType().Name})"); return null; }
    }

    /// <summary>A refusal comes back as an answer with its problem, whatever the status; null only
    /// when nothing could be read.</summary>
    static async Task<Ack?> PostAsync<T>(string path, T body, JsonTypeInfo<T> type)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(new Uri(Base, path), body, type);
            return await response.Content.ReadFromJsonAsync(SupportJson.Default.Ack);
        }
        catch (Exception ex) { App.Note($"support: could not reach the desk ({ex.GetType().Name})"); return null; }
    }

    static void Replace(List<Tracked> list, string id, Func<Tracked, Tracked> change)
    {
        int i = list.FindIndex(t => t.Id == id);
        if (i >= 0) list[i] = change(list[i]);
    }

    static void Change(Action<List<Tracked>> change)
    {
        lock (Gate)
        {
            change(_tracked ??= Load());
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(TrackedPath, JsonSerializer.Serialize(_tracked, SupportJson.Default.ListTracked));
            }
            catch (Exception e) { App.Note("Could not save the support requests: " + e.Message); }
        }
    }

    static List<Tracked> Load()
    {
        try
        {
            if (File.Exists(TrackedPath))
                return JsonSerializer.Deserialize(File.ReadAllText(TrackedPath), SupportJson.Default.ListTracked) ?? [];
        }
        catch (Exception e) { App.Note("Could not read the support requests: " + e.Message); }
        return [];
    }

    /// <summary>A piece of the support bundle, sent as text.</summary>
    public sealed record Attachment(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("text")] string Text);

    /// <summary>A file the person chose, sent as Base64.</summary>
    public sealed record Upload(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("contentType")] string ContentType,
        [property: JsonPropertyName("base64")] string Base64);

    public sealed record Message(
        [property: JsonPropertyName("fromSupport")] bool FromSupport,
        [property: JsonPropertyName("utc")] DateTime Utc,
        [property: JsonPropertyName("body")] string Body,
        [property: JsonPropertyName("attachments")] List<string> Attachments);

    public sealed record Submission(
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("category")] SupportCategory Category,
        [property: JsonPropertyName("subject")] string Subject,
        [property: JsonPropertyName("body")] string Body,
        [property: JsonPropertyName("email")] string? Email,
        [property: JsonPropertyName("attachments")] List<Attachment> Attachments,
        [property: JsonPropertyName("uploads")] IReadOnlyList<Upload> Uploads);

    public sealed record FollowUp(
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("body")] string Body,
        [property: JsonPropertyName("attachments")] List<Attachment> Attachments,
        [property: JsonPropertyName("uploads")] IReadOnlyList<Upload> Uploads);

    /// <param name="Problem">Why the desk refused: "toomany", "too" or "type" for attachments, or its own word.</param>
    /// <param name="Gone">The request was closed, so a reply has nowhere to go.</param>
    public sealed record Ack(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("problem")] string? Problem,
        [property: JsonPropertyName("gone")] bool Gone);

    public sealed record ThreadView(
        [property: JsonPropertyName("subject")] string Subject,
        [property: JsonPropertyName("state")] SupportState State,
        [property: JsonPropertyName("messages")] List<Message> Messages);

    /// <summary>A request this PC sent: <see cref="Answers"/> is how many answers the desk has given,
    /// <see cref="Seen"/> how many of them were read here.</summary>
    public sealed record Tracked(string Id, string Subject, DateTime CreatedUtc, SupportState State, int Answers, int Seen)
    {
        [JsonIgnore] public int Unread => Math.Max(0, Answers - Seen);
    }
}
