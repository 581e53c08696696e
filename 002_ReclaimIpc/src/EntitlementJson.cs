using System.Text.Json.Serialization;

namespace Reclaim.Ipc
{
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Reclaim.Ipc.Entitlement.Statement))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public sealed partial class EntitlementJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    }
}
