using System.Text.Json.Serialization;

namespace Reclaim.App.AlertsService
{
    /// <summary>Response from the alert service: whether the test email was sent, plus outcome and note.</summary>
    public sealed record TestAnswer(
        [property: JsonPropertyName("sent")] bool Sent,
        [property: JsonPropertyName("outcome")] string? Outcome,
        [property: JsonPropertyName("note")] string? Note);

    /// <summary>Request for a test email: machine, version, address and drive details.</summary>
    public sealed record TestRequest(
        [property: JsonPropertyName("machineId")] string? MachineId,
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("email")] string? Email,
        [property: JsonPropertyName("drive")] string? Drive,
        [property: JsonPropertyName("filesystem")] string? Filesystem,
        [property: JsonPropertyName("sizeBytes")] long? SizeBytes,
        [property: JsonPropertyName("freeBytes")] long? FreeBytes);
}

namespace Reclaim.App
{
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(Alerts.TestRequest))]
    [JsonSerializable(typeof(Alerts.TestAnswer))]
    internal sealed partial class AlertsJson : JsonSerializerContext { }
}
