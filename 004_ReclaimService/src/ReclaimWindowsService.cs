using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Reclaim.Service;

/// <summary>The service as the service control manager runs it: the same host as a console run.</summary>
[SupportedOSPlatform("windows")]
internal sealed class ReclaimWindowsService : ServiceBase
{
    private readonly ServiceLog _log;
    private readonly IReadOnlyList<char> _preload;
    private readonly CancellationTokenSource _stopping = new();
    private Task? _running;

    public ReclaimWindowsService(ServiceLog log, IReadOnlyList<char> preload)
    {
        // The name the window's service control asks for.
        ServiceName = "Reclaim";
        _log = log;
        _preload = preload;
    }

    protected override void OnStart(string[] args)
    {
        _running = Task.Run(async () =>
        {
            try
            {
                await new ServiceHost(_log, _preload, userMode: false).RunAsync(_stopping.Token);
            }
            catch (Exception ex)
            {
                _log.Write($"the service failed: {ex.Message}");
                ExitCode = 1;
                // Stopped from another task: OnStop waits for this one.
                _ = Task.Run(Stop);
            }
        });
    }

    protected override void OnStop()
    {
        _log.Write("stopping");
        _stopping.Cancel();
        _running?.Wait(TimeSpan.FromSeconds(30));
    }
}
