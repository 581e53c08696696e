// Stand-in for the alert mailer. It sends no mail: an address that is missing or malformed is
// refused as such, and any other is refused as "not-pro", since no PC here holds a seat.
namespace Reclaim.Api.StandIn;

static class Alerts
{
    public static void Map(WebApplication app)
        => app.MapPost("/api/v1/alert/test", (Test body) =>
        {
            string outcome = body.Email is not { Length: > 0 } email ? "no-address"
                : email.IndexOf('@') is var at && at > 0 && at < email.Length - 1 && !email.Contains(' ') ? "not-pro"
                : "bad-address";
            return new { sent = false, outcome, note = "" };
        });

    record Test(string? MachineId, string? Email);
}
