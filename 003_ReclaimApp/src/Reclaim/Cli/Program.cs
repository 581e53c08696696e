/*
 * Runs one of two commands against a single API host: redeeming a licence code for this PC, or
 * sending this machine's report to the fleet console. `Main` picks the command from the argument
 * pattern. Both commands share one `HttpClient` that sends the key header, and both identify the
 * PC through `MachineId`. Redeem posts the code and checks any returned statement with
 * `Entitlement` before writing it to disk. Fleet reads the report from the local service, then
 * posts it.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Reclaim.Ipc;
using static Reclaim.Ipc.Entitlement;
using static Reclaim.Ipc.Fleet;

namespace Reclaim.Cli;

internal static class Program
{
    /// <summary>The one host, as the window has it: <c>RECLAIM_API_URL</c> overrides it.</summary>
    static readonly Uri Base = new($"{(Environment.GetEnvironmentVariable("RECLAIM_API_URL") ?? "https://reclaimapi.example").TrimEnd('/')}/");

    /// <summary>The window's application key, sent as its licensing client sends it (<c>Licence.Key</c>).</summary>
    const string Key = "YOUR_APP_KEY";
    const string KeyHeader = "X-Reclaim-Key";

    /// <summary>
    /// Every request carries the key header through the default headers, and the 15-second timeout
    /// applies to each call.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15), DefaultRequestHeaders = { { KeyHeader, Key } } };

    /// <summary>This PC as the window's <c>Licence.MachineId</c> knows it, else by its name.</summary>
    static string MachineId => Environment.GetEnvironmentVariable("RECLAIM_MACHINE_ID") is { Length: > 0 } forced
        ? forced
        : Reclaim.App.Telemetry.MachineId() ?? Environment.MachineName;

    /// <summary>
    /// This string goes both into the fleet post and to `ReadAsync`, so a missing assembly version
    /// is reported as "unknown".
    /// </summary>
    static string Version => typeof(Program).Assembly.GetName().Version?.ToString() ?? "unknown";

    private static async Task<int> Main(string[] args)
    {
        // The list patterns need exact lengths, so "redeem" with no code or with extra words gets
        // the usage text. Exit code 2 means usage, 1 means refused or no statement, and 0 means
        // success.
        switch (args)
        {
            case ["redeem", var code]:
                return await RedeemAsync(code);
            case ["fleet"]:
                return await FleetAsync();
            default:
                Console.Error.WriteLine("usage: reclaim redeem <code>    register this PC with a licence code");
                Console.Error.WriteLine("       reclaim fleet            send this machine's report to the fleet console");
                return 2;
        }
    }

    /// <summary>
    /// Redeems a code. A refusal is printed as the licensing server gave it; a statement is kept
    /// only when its signature verifies.
    /// </summary>
    static async Task<int> RedeemAsync(string code)
    {
        using var response = await Http.PostAsJsonAsync(new Uri(Base, "api/v1/licence/redeem"),
            new RedeemRequest(code, MachineId, Environment.MachineName), CliJson.Default.RedeemRequest);
        // The body is read whatever the status code, so a refusal sent with an error status is
        // still printed.
        var answer = await response.Content.ReadFromJsonAsync(CliJson.Default.RedeemAnswer);
        // The problem is checked first, so an answer carrying both a problem and a statement
        // counts as a refusal.
        if (answer?.Problem is { } problem)
        {
            Console.Error.WriteLine($"refused: {problem}");
            return 1;
        }
        // A fresh empty entitlement's `Accept` serves as the verification; a null answer or
        // statement also lands here.
        if (answer?.Statement is not { } statement || !Entitlement.Empty().Accept(statement))
        {
            Console.Error.WriteLine("no valid statement came back");
            return 1;
        }
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Entitlement.Path)!);
        // Any earlier statement file is overwritten.
        File.WriteAllText(Entitlement.Path, Serialize(statement));
        Console.WriteLine($"registered: {statement.Product}, {statement.SeatsUsed} of {statement.Seats} PCs");
        return 0;
    }

    /// <summary>Reads this machine's report from the service and posts it to the fleet console.</summary>
    static async Task<int> FleetAsync()
    {
        using var client = await ServiceClient.ConnectAsync(5_000);
        var document = await ReadAsync(client, Version);
        using var response = await Http.PostAsJsonAsync(new Uri(Base, "api/v1/fleet"),
            new FleetPost(MachineId, Version, document), CliJson.Default.FleetPost);
        // A failed post throws instead of returning 1, so "sent" prints only after the server
        // accepts it.
        response.EnsureSuccessStatusCode();
        Console.WriteLine($"sent: {document.Volumes.Count} volumes, {document.Disks.Count} disks");
        return 0;
    }

    #region DTOs

    internal sealed record FleetPost(
        [property: JsonPropertyName("machineId")]  string MachineId,
        [property: JsonPropertyName("version")]     string Version,
        [property: JsonPropertyName("document")]    Document Document);

    /// <summary>
    /// `computerId` carries the `MachineId` value, while `machine` carries the plain computer name.
    /// </summary>
    internal sealed record RedeemRequest(
        [property: JsonPropertyName("code")]      string Code,
        [property: JsonPropertyName("computerId")] string ComputerId,
        [property: JsonPropertyName("machine")]    string Machine);

    internal sealed record RedeemAnswer(
        [property: JsonPropertyName("problem")]   string? Problem,
        [property: JsonPropertyName("statement")]  Statement? Statement);

    #endregion
}

#region Serialization

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(Program.RedeemRequest))]
[JsonSerializable(typeof(Program.RedeemAnswer))]
[JsonSerializable(typeof(Program.FleetPost))]
internal sealed partial class CliJson : JsonSerializerContext
{
}

#endregion
