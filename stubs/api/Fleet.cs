// Stand-in for the fleet console: keeps each machine's posted report, in memory, and prints it.
using System.Text.Json.Nodes;

namespace Reclaim.Api.StandIn;

public static class Fleet
{
    public static readonly List<JsonObject> Received = [];

    public static void Map(WebApplication app)
        => app.MapPost("/api/v1/fleet", (JsonObject post) =>
        {
            lock (Received) Received.Add(post);
            Console.WriteLine($"fleet report from {post["machineId"]}: {post["document"]}");
            return Results.NoContent();
        });
}
