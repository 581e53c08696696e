// Stand-in for the licensing server. It always refuses: there is no signing key here and none
// is made, so no statement is ever issued; a code is unknown, no seat exists, nothing is on offer.
namespace Reclaim.Api.StandIn;

static class Licence
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/licence", () => Results.NotFound());
        app.MapPost("/api/v1/licence/redeem", (Redeem body) =>
            new { problem = body.Code is { Length: > 0 } ? "unknown" : "format" });
        app.MapPost("/api/v1/licence/seats", () => new { seats = Array.Empty<object>() });
        app.MapPost("/api/v1/licence/seat-name", () => new { renamed = 0 });
        app.MapPost("/api/v1/licence/release", () => new { released = 0 });
        app.MapGet("/api/v1/offer", () => new { products = Array.Empty<object>() });
    }

    record Redeem(string? Code);
}
