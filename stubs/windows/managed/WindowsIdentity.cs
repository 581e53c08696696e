// Stand-in for the Windows host: .NET's Windows-only identity API, compiled into the assemblies
// that call it only when the build is not on Windows. The process's user is the identity; its SID
// is the Unix-user SID S-1-22-1-<uid>. Internal, so each assembly binds its own copy before the
// framework's.
using System.Runtime.InteropServices;

namespace System.Security.Principal;

internal sealed class SecurityIdentifier
{
    public SecurityIdentifier(string value) => Value = value;

    public string Value { get; }

    public override string ToString() => Value;
}

internal sealed partial class WindowsIdentity : IDisposable
{
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint GetEffectiveUserId();

    private WindowsIdentity(uint uid)
    {
        User = new SecurityIdentifier($"S-1-22-1-{uid}");
        Name = Environment.UserName;
        IsSystemAdministrator = uid == 0;
    }

    public SecurityIdentifier? User { get; }

    public string Name { get; }

    internal bool IsSystemAdministrator { get; }

    public static WindowsIdentity GetCurrent() => new(GetEffectiveUserId());

    public void Dispose() { }
}
