// Stand-in for the support desk: keeps each request and its replies in memory, shows a thread
// only to the PC that sent it, and refuses what the desk's limits refuse (six files, 8 MB each,
// pictures and documents only). Nobody answers here, so every thread waits for the desk.
namespace Reclaim.Api.StandIn;

/// <summary>
/// Keeps every thread in one list, locked on each request; a thread's id is its position counted
/// from 1, and Find returns it only for the same machine id. Add checks the body and every upload
/// before storing anything, so a refused message leaves its thread unchanged and a refused first
/// message keeps no thread.
/// </summary>
static class Support
{
    static readonly string[] Allowed = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".txt", ".log", ".pdf", ".json", ".csv"];
    static readonly List<Thread> Threads = [];

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/v1/support", (Submission s) =>
        {
            var thread = new Thread(s.MachineId, s.Subject ?? "", [], []);
            lock (Threads)
            {
                if (Add(thread, s.Body, s.Attachments, s.Uploads) is { } problem) return new Ack(false, null, problem, false);
                Threads.Add(thread);
                return new Ack(true, Threads.Count.ToString(), null, false);
            }
        });
        app.MapGet("/api/v1/support/{id:int}", (int id, string machineId) =>
        {
            lock (Threads)
                return Find(id, machineId) is { } t
                    ? Results.Ok(new { subject = t.Subject, state = "AwaitingUs", messages = t.Messages.ToList() })
                    : Results.NotFound();
        });
        app.MapPost("/api/v1/support/{id:int}/reply", (int id, FollowUp f) =>
        {
            lock (Threads)
                return Find(id, f.MachineId) is not { } t ? new Ack(false, null, null, true)
                    : Add(t, f.Body, f.Attachments, f.Uploads) is { } problem ? new Ack(false, null, problem, false)
                    : new Ack(true, id.ToString(), null, false);
        });
        app.MapGet("/api/v1/support/{id:int}/attachment/{stored}", (int id, string stored, string machineId) =>
        {
            lock (Threads)
                return Find(id, machineId) is { } t && t.Files.TryGetValue(stored, out var bytes)
                    ? Results.File(bytes, "application/octet-stream")
                    : Results.NotFound();
        });
    }

    static Thread? Find(int id, string? machineId)
        => id >= 1 && id <= Threads.Count && Threads[id - 1].MachineId == machineId ? Threads[id - 1] : null;

    /// <summary>Adds one message from the PC, or says why not.</summary>
    static string? Add(Thread thread, string? body, List<Piece>? pieces, List<Upload>? uploads)
    {
        if (string.IsNullOrWhiteSpace(body)) return "invalid";
        uploads ??= [];
        if (uploads.Count > 6) return "toomany";
        var files = new Dictionary<string, byte[]>();
        foreach (var piece in pieces ?? []) files[$"{thread.Files.Count + files.Count + 1}-{piece.Name}.txt"] = System.Text.Encoding.UTF8.GetBytes(piece.Text ?? "");
        foreach (var upload in uploads)
        {
            if (!Allowed.Contains(Path.GetExtension(upload.Name ?? ""), StringComparer.OrdinalIgnoreCase)) return "type";
            byte[] bytes;
            try { bytes = Convert.FromBase64String(upload.Base64 ?? ""); } catch (FormatException) { return "type"; }
            if (bytes.Length == 0 || bytes.Length > 8 << 20) return "too";
            files[$"{thread.Files.Count + files.Count + 1}-{Path.GetFileName(upload.Name)}"] = bytes;
        }
        foreach (var (name, bytes) in files) thread.Files[name] = bytes;
        thread.Messages.Add(new Message(false, DateTime.UtcNow, body, files.Keys.ToList()));
        return null;
    }

    record Thread(string? MachineId, string Subject, List<Message> Messages, Dictionary<string, byte[]> Files);
    record Message(bool FromSupport, DateTime Utc, string Body, List<string> Attachments);
    record Piece(string Name, string? Text);
    record Upload(string? Name, string? ContentType, string? Base64);
    record Submission(string? MachineId, string? Subject, string? Body, List<Piece>? Attachments, List<Upload>? Uploads);
    record FollowUp(string? MachineId, string? Body, List<Piece>? Attachments, List<Upload>? Uploads);
    record Ack(bool Ok, string? Id, string? Problem, bool Gone);
}
