#nullable enable

namespace Reclaim.Ipc
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Reclaim.Ipc.Fleet.Document))]
    public sealed partial class FleetJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
