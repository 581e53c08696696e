namespace Reclaim.App
{
    using global::System.Text.Json.Serialization;

    /// <summary>
    /// Source-generated JSON serialization context.
    /// </summary>
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(global::Reclaim.Ipc.Entitlement.Statement))]
    [JsonSerializable(typeof(global::Licence.RedeemRequest))]
    [JsonSerializable(typeof(global::Licence.RedeemAnswer))]
    [JsonSerializable(typeof(global::Licence.SeatsRequest))]
    [JsonSerializable(typeof(global::Licence.SeatsAnswer))]
    [JsonSerializable(typeof(global::Licence.ReleaseRequest))]
    [JsonSerializable(typeof(global::Licence.ReleaseAnswer))]
    [JsonSerializable(typeof(global::Licence.SeatNameRequest))]
    [JsonSerializable(typeof(global::Licence.SeatNameAnswer))]
    [JsonSerializable(typeof(global::Licence.OfferAnswer))]
    internal sealed partial class LicenceJson : JsonSerializerContext
    {
    }
}
