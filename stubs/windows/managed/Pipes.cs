// Stand-in for the Windows host: .NET's Windows-only pipe-security API, compiled into the
// assemblies that call it only when the build is not on Windows. The access rules are kept, and
// a pipe that only the current user may open is created current-user-only, one that every
// signed-in user may use is opened to every user, and any other is an ordinary pipe. A Windows
// pipe goes with its process, where the socket behind one here stays: so a first instance is
// refused only while a server still answers on the name.
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.IO.Pipes;

internal sealed class PipeAccessRule(SecurityIdentifier identity, PipeAccessRights rights, AccessControlType type)
{
    public SecurityIdentifier IdentityReference { get; } = identity;

    public PipeAccessRights PipeAccessRights { get; } = rights;

    public AccessControlType AccessControlType { get; } = type;
}

internal sealed class PipeSecurity
{
    internal List<PipeAccessRule> Rules { get; } = [];

    public void AddAccessRule(PipeAccessRule rule) => Rules.Add(rule);
}

internal static class NamedPipeServerStreamAcl
{
    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
        PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity? pipeSecurity)
    {
        if ((options & PipeOptions.FirstPipeInstance) != 0)
        {
            using var probe = new NamedPipeClientStream(".", pipeName);
            try { probe.Connect(100); } catch (TimeoutException) { options &= ~PipeOptions.FirstPipeInstance; }
            if (probe.IsConnected) throw new UnauthorizedAccessException($"The pipe {pipeName} is in use.");
        }
        using var self = WindowsIdentity.GetCurrent();
        if (pipeSecurity is { Rules.Count: > 0 } && pipeSecurity.Rules.All(r => r.IdentityReference.Value == self.User!.Value))
            options |= PipeOptions.CurrentUserOnly;
        var pipe = new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
        // A pipe that every signed-in user may read and write has a socket that every user may open.
        // Its mode is set once, when the socket is made: a later instance may be made while a
        // client is impersonated, which on this host switches the whole process's user.
        const UnixFileMode everyone = UnixFileMode.UserRead | UnixFileMode.UserWrite
            | UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.OtherRead | UnixFileMode.OtherWrite;
        var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        if (pipeSecurity is not null && pipeSecurity.Rules.Any(r => r.IdentityReference.Value == "S-1-5-11")
            && File.GetUnixFileMode(socket) != everyone)
            File.SetUnixFileMode(socket, everyone);
        return pipe;
    }
}
