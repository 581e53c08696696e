namespace Reclaim.App
{
    using System.Text.Json.Serialization;

    [global::System.Text.Json.Serialization.JsonSerializable(typeof(Pcs.PublishBody))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(Pcs.Outcome))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(Pcs.ListingsAnswer))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(Pcs.ListingBody))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    internal sealed partial class PcsJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
