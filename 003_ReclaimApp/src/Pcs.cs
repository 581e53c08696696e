/*
 * Publishes folder scans to a remote server and fetches or removes listings there, using one
 * shared HttpClient and a base address fixed when the type loads. Each call joins a relative path
 * onto that base and sends the machine id from Licence. JSON is mapped through the records below,
 * using type info from PcsJson.Default. Failures never throw to callers: publishing returns an
 * Outcome with a short note, the fetches return null and removal returns false.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Reclaim.App;

public static class Pcs
{
    /// <summary>
    /// Trimming every trailing slash and then adding one makes relative joins append rather than
    /// replace. A base ending in /v2 or /v2// becomes /v2/, so api/v1/compare/publish lands under
    /// v2 instead of replacing that segment.
    /// </summary>
    static readonly Uri Base = new((Environment.GetEnvironmentVariable("RECLAIM_API_URL") ?? "https://api.example").TrimEnd('/') + "/");
    /// <summary>
    /// Created once during static initialization. The constants Build reads are compile-time
    /// values, so it does not matter that they are declared lower in the class.
    /// </summary>
    static readonly HttpClient Http = Build();

    /// <summary>POST a finished scan to the server. The Uri constructor joins
    /// against the base path, which the string form does not.</summary>
    public static async Task<Outcome> PublishAsync(string path, List<Entry> entries)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(new Uri(Base, "api/v1/compare/publish"),
                new PublishBody(Licence.MachineId, path, entries), PcsJson.Default.PublishBody);
            // A refusal is reported in the note as, for example, "HTTP 403". A successful reply
            // whose body reads as JSON null becomes "no answer".
            if (!response.IsSuccessStatusCode) return new(false, $"HTTP {(int)response.StatusCode}");
            return await response.Content.ReadFromJsonAsync(PcsJson.Default.Outcome) ?? new(false, "no answer");
        }
        catch (Exception ex) { App.Note($"compare publish: could not reach the server ({ex.GetType().Name})"); return new(false, "offline"); }
    }

    public static async Task<ListingsAnswer?> ListingsAsync()
    {
        try
        {
            // GetFromJsonAsync throws on a non-success status, so a server refusal also reaches
            // the catch and yields null, the same as being unreachable. The machine id is escaped
            // so characters such as & or spaces stay inside the query value.
            return await Http.GetFromJsonAsync(new Uri(Base, $"api/v1/compare/listings?machineId={Uri.EscapeDataString(Licence.MachineId)}"),
                PcsJson.Default.ListingsAnswer);
        }
        catch (Exception ex) { App.Note($"compare listings: could not reach the server ({ex.GetType().Name})"); return null; }
    }

    public static async Task<ListingBody?> ListingAsync(long id)
    {
        try
        {
            // Follows the same null-on-any-failure rule as ListingsAsync. The id is a long, so it
            // needs no escaping in the path.
            return await Http.GetFromJsonAsync(new Uri(Base, $"api/v1/compare/listing/{id}?machineId={Uri.EscapeDataString(Licence.MachineId)}"),
                PcsJson.Default.ListingBody);
        }
        catch (Exception ex) { App.Note($"compare listing {id}: could not reach the server ({ex.GetType().Name})"); return null; }
    }

    /// <summary>Returns whether the server accepted the removal.</summary>
    public static async Task<bool> RemoveAsync(long id)
    {
        try
        {
            using var r = await Http.DeleteAsync(new Uri(Base, $"api/v1/compare/listing/{id}?machineId={Uri.EscapeDataString(Licence.MachineId)}"));
            // Only the status code matters and no body is read. Unlike the other calls, a failure
            // here writes no note.
            return r.IsSuccessStatusCode;
        }
        catch (Exception) { return false; }
    }

    /// <summary>The server's wire shape, mirrored exactly;
    /// the uploader and the UI must not invent their own.</summary>
    public sealed record Entry(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("bytes")] long Bytes,
        [property: JsonPropertyName("files")] int Files,
        [property: JsonPropertyName("dir")] bool IsDirectory);
    public sealed record PublishBody(
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("entries")] List<Entry> Entries);
    public sealed record Outcome([property: JsonPropertyName("ok")] bool Ok, [property: JsonPropertyName("note")] string Note);
    /// <summary>
    /// Entries here is a count, whereas ListingBody carries the entry list itself, which is fetched
    /// separately by id.
    /// </summary>
    public sealed record ListingHead(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("mine")] bool Mine,
        [property: JsonPropertyName("pc")] string Pc,
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("takenUtc")] DateTime TakenUtc,
        [property: JsonPropertyName("totalBytes")] long TotalBytes,
        [property: JsonPropertyName("entries")] int Entries);
    public sealed record ListingsAnswer(
        [property: JsonPropertyName("pro")] bool Pro,
        [property: JsonPropertyName("listings")] List<ListingHead> Listings);
    public sealed record ListingBody(
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("takenUtc")] DateTime TakenUtc,
        [property: JsonPropertyName("entries")] List<Entry> Entries);

    /// <summary>The fleet key rides on every request.</summary>
    const string Key = "<fleet-key>";
    const string KeyHeader = "X-Reclaim-Key";

    static HttpClient Build()
    {
        // The 30-second timeout applies to each request, and an expired request surfaces as an
        // exception that each caller's catch turns into its failure result. Setting the key header
        // as a default puts it on every request from this client.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30), DefaultRequestHeaders = { { KeyHeader, Key } } };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Reclaim-Window");
        return http;
    }
}
