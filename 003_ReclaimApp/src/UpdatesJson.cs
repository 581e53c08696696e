using System.Text.Json.Serialization;

namespace Reclaim.App;

/// <summary>Source-generated JSON context for the update check; null members are omitted when writing.</summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(Updates.Ask))]
[JsonSerializable(typeof(Updates.Answer))]
internal sealed partial class UpdatesJson : JsonSerializerContext { }
