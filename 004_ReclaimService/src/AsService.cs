namespace Reclaim.Service;

/// <summary>
/// Runs work as the service's own identity rather than as whichever pipe
/// client the calling thread may be impersonating.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class AsService
{
    /// <summary>
    /// Runs <paramref name="work"/> as the service's own identity, whatever
    /// thread it is called on, and restores the thread's previous identity when
    /// it returns.
    /// </summary>
    public static T Run<T>(System.Func<T> work) =>
        System.Security.Principal.WindowsIdentity.RunImpersonated(
            Microsoft.Win32.SafeHandles.SafeAccessTokenHandle.InvalidHandle, work);

    /// <inheritdoc cref="Run{T}(System.Func{T})"/>
    public static void Run(System.Action work) =>
        System.Security.Principal.WindowsIdentity.RunImpersonated(
            Microsoft.Win32.SafeHandles.SafeAccessTokenHandle.InvalidHandle, work);

    /// <summary>
    /// Starts <paramref name="work"/> as a task of its own, as the service.
    /// </summary>
    public static System.Threading.Tasks.Task RunDetached(System.Action work)
    {
        // With the execution context's flow suppressed, so the task does not
        // capture the identity of the request that started it.
        using var _ = System.Threading.ExecutionContext.SuppressFlow();
        // The delegate is wrapped in Run as well, so the task runs as the service even on a pool
        // thread that is impersonating.
        return System.Threading.Tasks.Task.Run(() => Run(work));
    }

    /// <summary>The current identity's name and impersonation level.</summary>
    public static string CurrentImpersonation()
    {
        // Disposed here because GetCurrent hands back a fresh identity that holds a token handle.
        using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        return $"{id.Name} at {id.ImpersonationLevel}";
    }
}
