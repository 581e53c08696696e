namespace Reclaim.App
{
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<Support.Tracked>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(Support.Submission))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(Support.FollowUp))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(Support.Ack))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(Support.ThreadView))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, WriteIndented = true)]
    internal sealed partial class SupportJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
