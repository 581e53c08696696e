// Stand-in for the HTTP services the window calls at RECLAIM_API_URL: the licensing server,
// updates, compare-PCs, alerts, support and telemetry, and the fleet console the command-line
// tool posts to, each in its own file here. It serves on 127.0.0.1 only, keeps what it is sent in
// memory, and knows of no licence: the licensing stand-in refuses every code, so no PC here holds
// a seat.
//   dotnet run --project stubs/api -- --urls http://127.0.0.1:5080 [--latest 1.2.0]
namespace Reclaim.Api.StandIn;

public static class Program
{
    public static void Main(string[] args) => Start(args).WaitForShutdown();

    /// <summary>Starts the server; --urls says where (127.0.0.1 only), --latest which version
    /// the update stand-in offers.</summary>
    public static WebApplication Start(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        Updates.Latest = app.Configuration["latest"];
        Licence.Map(app);
        Updates.Map(app);
        Compare.Map(app);
        Alerts.Map(app);
        Support.Map(app);
        Telemetry.Map(app);
        Fleet.Map(app);
        app.Start();
        return app;
    }
}
