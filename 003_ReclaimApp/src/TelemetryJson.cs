using System.Text.Json.Serialization;
using Telemetry;

namespace Reclaim.App;

/// <summary>Source-generated JSON context for the App-side telemetry DTOs; null members are
/// omitted when writing.</summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(CrashReport))]
[JsonSerializable(typeof(AnomalyReport))]
internal sealed partial class TelemetryJson : JsonSerializerContext { }
