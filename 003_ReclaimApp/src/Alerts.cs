using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Reclaim.App;

/// <summary>Mail a low-space warning to the address the subscriber keyed
/// (POST /api/v1/alert/test).
///
/// Closed doors don't mail: no address keyed, Free, throttled, or the mail
/// bounced, and each of those comes back as its own outcome.</summary>
public static class Alerts
{
    private const string Key = "<api-key>";
    private const string KeyHeader = "X-Reclaim-Key";

    private static readonly Uri Base = new(
        (Environment.GetEnvironmentVariable("RECLAIM_API_URL") ?? "https://api.reclaim.example")
            .TrimEnd('/') + "/");

    /// <summary>
    /// One client shared by every call, so the key header and user agent are set once and not added
    /// again per request.
    /// </summary>
    private static readonly HttpClient Http = Build();

    private static HttpClient Build()
    {
        var http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30),
            DefaultRequestHeaders = { { KeyHeader, Key } }
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Reclaim-Window");
        return http;
    }

    public enum Outcome
    {
        Sent,
        NoAddress,
        BadAddress,
        NotPro,
        Throttled,
        Failed,
        Offline
    }

    /// <summary>Ask the account for a warning mail, optionally pointing it at a
    /// different address than the one already keyed. The drive and the numbers
    /// are read here.</summary>
    public static async Task<(Outcome, string)> TestAsync(string email)
    {
        // The defaults stand if reading the drive throws: the letter stays C and the format and
        // both sizes go as null, so the request is still sent.
        string drive = "C", fs = null;
        long? size = null, free = null;
        try
        {
            string letter = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            var d = new DriveInfo(letter);
            drive = char.ToUpperInvariant(letter[0]).ToString();
            // A drive that is not ready keeps the format and sizes null rather than failing the
            // test.
            if (d.IsReady) { fs = d.DriveFormat; size = d.TotalSize; free = d.TotalFreeSpace; }
        }
        catch (Exception) { }
        var req = new TestRequest(Licence.MachineId, App.Version, email, drive, fs, size, free);

        try
        {
            using var res = await Http.PostAsJsonAsync(
                new Uri(Base, "api/v1/alert/test"), req, AlertsJson.Default.TestRequest);
            // A non-success status never reads the body; the caller gets Failed with the bare
            // status code as its note.
            if (!res.IsSuccessStatusCode)
            {
                App.Note($"alert test: the server answered {(int)res.StatusCode}");
                return (Outcome.Failed, $"HTTP {(int)res.StatusCode}");
            }
            var ans = await res.Content.ReadFromJsonAsync(AlertsJson.Default.TestAnswer);
            App.Note($"alert test: {ans?.Outcome ?? "no answer"} ({ans?.Note})");
            // Any outcome string not listed here, a null body or a missing outcome falls to
            // Failed, so a new server outcome shows as a failure until it is added.
            Outcome o = ans?.Outcome switch
            {
                "sent" => Outcome.Sent,
                "no-address" => Outcome.NoAddress,
                "bad-address" => Outcome.BadAddress,
                "not-pro" => Outcome.NotPro,
                "throttled" => Outcome.Throttled,
                _ => Outcome.Failed
            };
            // A missing note comes back as an empty string, never null.
            return (o, ans?.Note ?? "");
        }
        catch (Exception e)
        {
            // Offline is not a wrong answer: the account may be quite right
            // and the computer not know it. Left for the caller to say so.
            App.Note($"alert test: could not reach the server ({e.GetType().Name})");
            // Every exception lands here, a 30-second timeout included, so any failure before an
            // answer arrives reports as Offline with only the exception's type name.
            return (Outcome.Offline, e.GetType().Name);
        }
    }

    public sealed record TestRequest(
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("drive")] string Drive,
        [property: JsonPropertyName("filesystem")] string Filesystem,
        [property: JsonPropertyName("sizeBytes")] long? SizeBytes,
        [property: JsonPropertyName("freeBytes")] long? FreeBytes);

    public sealed record TestAnswer(
        [property: JsonPropertyName("sent")] bool Sent,
        [property: JsonPropertyName("outcome")] string Outcome,
        [property: JsonPropertyName("note")] string Note);
}
