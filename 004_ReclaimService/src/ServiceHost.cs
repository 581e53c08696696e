using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Reclaim.Ipc;

namespace Reclaim.Service;

/// <summary>
/// The service itself, whatever runs it: the indexes, and the pipe that answers for them. One
/// task per connection; each connection's requests are answered in order by its own
/// <see cref="QueryHandler"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServiceHost
{
    private readonly ServiceLog _log;
    private readonly IReadOnlyList<char> _preload;
    private readonly bool _userMode;

    public ServiceHost(ServiceLog log, IReadOnlyList<char> preload, bool userMode)
    {
        _log = log;
        _preload = preload;
        _userMode = userMode;
    }

    /// <summary>
    /// Serves until <paramref name="stopping"/> is cancelled. A pipe name another process already
    /// holds is an <see cref="InvalidOperationException"/>.
    /// </summary>
    public async Task RunAsync(CancellationToken stopping)
    {
        await using var indexes = new IndexManager(_log.Write, walkOnly: _userMode);
        // Shared by every connection: the access cache is keyed by SID, the orders by store.
        var access = new AccessCache();
        var sorted = new SortCache();
        indexes.OnReindexed = drive =>
        {
            access.Forget(drive);
            sorted.Forget(drive);
        };
        indexes.Start();
        foreach (var letter in _preload)
        {
            indexes.Request(letter);
        }

        var name = _userMode ? Protocol.UserPipeName : Protocol.PipeName;
        var security = Security(_userMode);
        var connections = new List<Task>();
        var first = true;
        _log.Write($"listening on \\\\.\\pipe\\{name}");
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                NamedPipeServerStream pipe;
                try
                {
                    // The first instance insists on being first, so a process that squats on the
                    // name is found out rather than shared with.
                    pipe = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None),
                        0, 0, security);
                }
                catch (Exception ex) when (first && ex is UnauthorizedAccessException or IOException)
                {
                    throw new InvalidOperationException($"The pipe {name} is already in use: is another copy of the service running?", ex);
                }
                first = false;

                try
                {
                    await pipe.WaitForConnectionAsync(stopping);
                }
                catch (OperationCanceledException)
                {
                    await pipe.DisposeAsync();
                    break;
                }
                connections.RemoveAll(c => c.IsCompleted);
                connections.Add(Task.Run(() => ServeAsync(pipe, indexes, access, sorted, stopping)));
            }
        }
        finally
        {
            await Task.WhenAll(connections);
        }
    }

    /// <summary>
    /// The machine service lets every signed-in user read and write the pipe, but only itself
    /// and administrators create instances of it; the per-user copy lets its own user alone.
    /// </summary>
    private static PipeSecurity Security(bool userMode)
    {
        var security = new PipeSecurity();
        if (userMode)
        {
            using var self = WindowsIdentity.GetCurrent();
            security.AddAccessRule(new PipeAccessRule(self.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
            return security;
        }
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, IndexManager indexes, AccessCache access, SortCache sorted,
        CancellationToken stopping)
    {
        await using var _ = pipe;
        try
        {
            // The client can be identified only once something has been read from it.
            var frame = await Frame.ReadAsync(pipe, stopping);
            if (frame is null)
            {
                return;
            }
            var caller = CallerIdentity.Identify(pipe);
            _log.Write($"connected: {caller}");
            var handler = new QueryHandler(indexes, pipe, caller, access, sorted, _log.Write);
            while (frame is { } request && await handler.HandleAsync(request.Opcode, request.Payload, stopping))
            {
                frame = await Frame.ReadAsync(pipe, stopping);
            }
            _log.Write($"disconnected: {caller}");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or ProtocolException)
        {
            _log.Write($"connection dropped: {ex.Message}");
        }
        catch (Exception ex)
        {
            _log.Write($"connection failed: {ex}");
        }
    }
}
