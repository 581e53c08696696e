// Stand-in for the compare-PCs service. Listings are shared between the PCs that hold seats of
// one licence; no PC holds a seat here (the licensing stand-in grants none), so publishing is
// refused as "not-pro" and every PC sees an empty list.
namespace Reclaim.Api.StandIn;

static class Compare
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/v1/compare/publish", (Publish body) =>
            body.MachineId is { Length: > 0 } && body.Path is { Length: > 0 }
                ? Results.Ok(new { ok = false, note = "not-pro" })
                : Results.BadRequest());
        app.MapGet("/api/v1/compare/listings", () => new { pro = false, listings = Array.Empty<object>() });
        app.MapGet("/api/v1/compare/listing/{id:long}", (long id) => Results.NotFound());
        app.MapDelete("/api/v1/compare/listing/{id:long}", (long id) => Results.NotFound());
    }

    record Publish(string? MachineId, string? Path);
}
