/*
 * Asks a remote service whether a newer app version is on offer and reduces the reply to a
 * three-way State plus an optional version string. One shared HttpClient is built once with a
 * 10-second timeout, the key header and a user agent. It posts the current version and machine id
 * as JSON through source-generated serializers. HTTP errors and exceptions log a note and return
 * Unknown instead of throwing.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Reclaim.App;

public static class Updates
{
    /// <summary>
    /// The trailing slash is trimmed and then re-added so relative paths such as
    /// "api/v1/version/peek" extend any path in the environment override rather than replacing its
    /// last segment.
    /// </summary>
    private static readonly Uri Base = new Uri((Environment.GetEnvironmentVariable("RECLAIM_API_URL") ?? "https://api.service.example").TrimEnd('/') + "/");
    private static readonly HttpClient Http = Build();
    private const string Key = "YOUR_API_KEY";
    private const string KeyHeader = "X-Reclaim-Key";

    private static HttpClient Build()
    {
        HttpClient client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10.0),
            DefaultRequestHeaders = { { KeyHeader, Key } }
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Reclaim-Window");
        return client;
    }

    /// <summary>
    /// The version string is non-null only when the State is Available.
    /// </summary>
    public static async Task<(State, string?)> CheckAsync()
    {
        Ask body = new Ask(App.Version, Licence.MachineId);
        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync(new Uri(Base, "api/v1/version/peek"), body, UpdatesJson.Default.Ask).ConfigureAwait(continueOnCapturedContext: false);
            if (!response.IsSuccessStatusCode)
            {
                App.Note($"update check: the server answered {(int)response.StatusCode}");
                return (State.Unknown, null);
            }

            Answer? offer = await response.Content.ReadFromJsonAsync(UpdatesJson.Default.Answer).ConfigureAwait(continueOnCapturedContext: false);
            Offer? offered = offer?.Update;
            // A missing Kind counts as "app", so an offer of another kind (for example "Driver"),
            // a null Update or a null body is all reported as Current.
            if (offered == null || !string.Equals(offered.Kind ?? "app", "app", StringComparison.OrdinalIgnoreCase))
            {
                App.Note("update check: up to date");
                return (State.Current, null);
            }

            App.Note("update check: " + offered.Version + " is on offer");
            return (State.Available, offered.Version);
        }
        catch (Exception ex)
        {
            App.Note("update check: could not reach the server (" + ex.GetType().Name + ")");
            return (State.Unknown, null);
        }
    }

    public enum State
    {
        Current,
        Available,
        Unknown
    }

    public sealed record Ask(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("computerId")] string ComputerId);

    public sealed record Answer(
        [property: JsonPropertyName("update")] Offer? Update);

    public sealed record Offer(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("kind")] string? Kind);
}
