// Stand-in for the Windows host: the service control manager's side of .NET's ServiceBase, compiled
// into the assemblies that call it only when the build is not on Windows. Run does for its one
// service what the manager does: starts it with the process's arguments, and stops it once, when
// Stop is called or the process is told to end (SIGTERM, or Ctrl+C). Internal, so the assembly binds
// its own copy before the package's, which throws off Windows.
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

internal class ServiceBase
{
    private readonly ManualResetEventSlim _stopped = new();

    public string ServiceName { get; set; } = "";

    public int ExitCode { get; set; }

    public void Stop() => _stopped.Set();

    protected virtual void OnStart(string[] args) { }

    protected virtual void OnStop() { }

    public static void Run(ServiceBase service)
    {
        void End(PosixSignalContext context)
        {
            context.Cancel = true;
            service.Stop();
        }
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, End);
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, End);
        service.OnStart(Environment.GetCommandLineArgs()[1..]);
        service._stopped.Wait();
        service.OnStop();
    }
}
