using System.Text.Json.Serialization;
using Reclaim.Ipc.Entitlement;
using Reclaim.Ipc.Fleet;

namespace Reclaim.Cli;

/// <summary>
/// Program is static, so these records are reached only as Program.X, which is how CliJson names
/// them.
/// </summary>
internal static class Program
{
    #region DTOs

    /// <summary>
    /// The JsonPropertyName attributes fix the wire names, so renaming a C# parameter does not
    /// change the JSON the services see.
    /// </summary>
    internal sealed record FleetPost(
        [property: JsonPropertyName("machineId")]  string MachineId,
        [property: JsonPropertyName("version")]     string Version,
        [property: JsonPropertyName("document")]    Document Document);

    internal sealed record RedeemRequest(
        [property: JsonPropertyName("code")]      string Code,
        [property: JsonPropertyName("computerId")] string ComputerId,
        [property: JsonPropertyName("machine")]    string Machine);

    /// <summary>
    /// Both members are nullable, and CliJson omits nulls only when writing, so on reading a reply
    /// either may be missing; a missing Problem or Statement deserializes as null.
    /// </summary>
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
