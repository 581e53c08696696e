namespace Reclaim.App
{
    using global::System.Text.Json.Serialization;

    /// <summary>
    /// Source-generated JSON serialization context.
    /// </summary>
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(global::Reclaim.Ipc.Entitlement.Statement))]
    [JsonSerializable(typeof(global::Reclaim.App.Licence.RedeemRequest))]
    [JsonSerializable(typeof(global::Reclaim.App.Licence.RedeemAnswer))]
    [JsonSerializable(typeof(global::Reclaim.App.Licence.SeatsRequest))]
    [JsonSerializable(typeof(global::Reclaim.App.Licence.SeatsAnswer))]
    [JsonSerializable(typeof(global::Reclaim.App.Licence.ReleaseRequest))]
    [JsonSerializable(typeof(global::Reclaim.App.Licence.ReleaseAnswer))]
    [JsonSerializable(typeof(global::Reclaim.App.Licence.SeatNameRequest))]
    [JsonSerializable(typeof(global::Reclaim.App.Licence.SeatNameAnswer))]
    [JsonSerializable(typeof(global::Reclaim.App.Licence.OfferAnswer))]
    internal sealed partial class LicenceJson : JsonSerializerContext
    {
    }
}
