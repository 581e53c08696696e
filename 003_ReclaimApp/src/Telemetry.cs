using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Telemetry;

namespace Reclaim.App
{
    /// <summary>Usage information: crash reports and the index anomalies the service finds, sent only
    /// while <see cref="Settings.Telemetry"/> is on, and the machine id every server knows this PC by.</summary>
    public static partial class Telemetry
    {
        const string Key = "<telemetry-key>";
        const string KeyHeader = "X-Reclaim-Key";

        static readonly Uri Base = new((Environment.GetEnvironmentVariable("RECLAIM_API_URL") ?? "https://api.reclaim.example").TrimEnd('/') + "/");

        static readonly HttpClient Http = Build();

        static HttpClient Build()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15), DefaultRequestHeaders = { { KeyHeader, Key } } };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Reclaim-Window");
            return http;
        }

        /// <summary>The anomalies already sent this run: the status poll reports the same ones every second.</summary>
        static readonly HashSet<string> Sent = new();

        /// <summary>An anomaly the service found in a volume's index, with the volume's figures; each
        /// one goes once a run.</summary>
        public static Task ReportAnomalyAsync(string code, string detail, string? filesystem, long totalBytes, long freeBytes,
            long files, long directories)
        {
            if (!Settings.Telemetry) return Task.CompletedTask;
            lock (Sent) if (!Sent.Add(code + "\n" + detail)) return Task.CompletedTask;
            return PostAsync("api/v1/telemetry/anomaly",
                new AnomalyReport(Licence.MachineId, App.Version, code, detail, filesystem, totalBytes, freeBytes, files, directories),
                TelemetryJson.Default.AnomalyReport);
        }

        internal static Task ReportCrashAsync(CrashReport report)
            => PostAsync("api/v1/telemetry/crash", report, TelemetryJson.Default.CrashReport);

        /// <summary>Never throws: usage information that does not arrive is only noted.</summary>
        static async Task PostAsync<T>(string path, T body, JsonTypeInfo<T> type)
        {
            try
            {
                using var response = await Http.PostAsJsonAsync(new Uri(Base, path), body, type).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) App.Note($"telemetry: {path} answered {(int)response.StatusCode}");
            }
            catch (Exception ex) { App.Note($"telemetry: could not reach the server ({ex.GetType().Name})"); }
        }
    }
}

namespace Telemetry
{
    public sealed record CrashReport(
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("stack")] string Stack,
        [property: JsonPropertyName("fatal")] bool Fatal,
        [property: JsonPropertyName("utc")] DateTime Utc);

    public sealed record AnomalyReport(
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("code")] string Code,
        [property: JsonPropertyName("detail")] string Detail,
        [property: JsonPropertyName("filesystem")] string? Filesystem,
        [property: JsonPropertyName("totalBytes")] long TotalBytes,
        [property: JsonPropertyName("freeBytes")] long FreeBytes,
        [property: JsonPropertyName("files")] long Files,
        [property: JsonPropertyName("directories")] long Directories);
}
