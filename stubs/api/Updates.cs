// Stand-in for the update service: offers the one version it was started with (--latest) to a
// window older than that, and nothing otherwise.
namespace Reclaim.Api.StandIn;

public static class Updates
{
    /// <summary>The version on offer; null when none is.</summary>
    public static string? Latest { get; set; }

    public static void Map(WebApplication app)
        => app.MapPost("/api/v1/version/peek", (Ask ask) => new
        {
            update = Latest is { } latest && Version.TryParse(latest, out var offered)
                && Version.TryParse(ask.Version, out var running) && offered > running
                ? new { version = latest, kind = "app" } : null,
        });

    record Ask(string? Version, string? ComputerId);
}
