// Stand-in for the telemetry collector: keeps the crash and anomaly reports it is sent, in
// memory, and prints one line for each.
using System.Text.Json.Nodes;

namespace Reclaim.Api.StandIn;

public static class Telemetry
{
    public static readonly List<(string Kind, JsonObject Report)> Received = [];

    public static void Map(WebApplication app)
        => app.MapPost("/api/v1/telemetry/{kind}", (string kind, JsonObject report) =>
        {
            lock (Received) Received.Add((kind, report));
            Console.WriteLine($"telemetry {kind}: {report["code"] ?? report["type"]} from {report["machineId"]}");
            return Results.NoContent();
        });
}
