// Stand-in for the Windows host: .NET's Windows-only identity API, compiled into the assemblies
// that call it only when the build is not on Windows. The process's user is the identity; its SID
// is the Unix-user SID S-1-22-1-<uid>, and root is an elevated administrator. Internal, so each
// assembly binds its own copy before the framework's.
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    internal sealed class SecurityIdentifier
    {
        public SecurityIdentifier(string value) => Value = value;

        public SecurityIdentifier(WellKnownSidType type, SecurityIdentifier? domain) => Value = type switch
        {
            WellKnownSidType.LocalSystemSid => "S-1-5-18",
            WellKnownSidType.AuthenticatedUserSid => "S-1-5-11",
            WellKnownSidType.BuiltinAdministratorsSid => "S-1-5-32-544",
            _ => throw new ArgumentException($"{type} is not known here.", nameof(type)),
        };

        public string Value { get; }

        /// <summary>The account's name: a Unix user's from the password database, the well-known ones by their Windows names.</summary>
        public NTAccount Translate(Type targetType)
        {
            if (Value.StartsWith("S-1-22-1-", StringComparison.Ordinal) && uint.TryParse(Value[9..], out var uid)
                && GetPasswordEntry(uid) is not 0 and var entry)
                return new NTAccount(Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(entry))!);
            return Value switch
            {
                "S-1-5-18" => new NTAccount(@"NT AUTHORITY\SYSTEM"),
                "S-1-5-11" => new NTAccount(@"NT AUTHORITY\Authenticated Users"),
                "S-1-5-32-544" => new NTAccount(@"BUILTIN\Administrators"),
                _ => throw new IdentityNotMappedException($"{Value} has no account."),
            };
        }

        public override string ToString() => Value;

        [DllImport("libc", EntryPoint = "getpwuid")]
        private static extern nint GetPasswordEntry(uint uid);
    }

    internal sealed class NTAccount(string value)
    {
        public string Value { get; } = value;

        public override string ToString() => Value;
    }

    internal sealed class WindowsIdentity : IDisposable
    {
        [DllImport("libc", EntryPoint = "geteuid")]
        private static extern uint GetEffectiveUserId();

        private WindowsIdentity(uint uid)
        {
            User = new SecurityIdentifier($"S-1-22-1-{uid}");
            Name = User.Translate(typeof(NTAccount)).Value;
            IsAdministrator = uid == 0;
        }

        public SecurityIdentifier? User { get; }

        public string Name { get; }

        public TokenImpersonationLevel ImpersonationLevel => TokenImpersonationLevel.None;

        internal bool IsAdministrator { get; }

        public static WindowsIdentity GetCurrent() => new(GetEffectiveUserId());

        /// <summary>There is no other token to take on: the work runs as the process.</summary>
        public static T RunImpersonated<T>(Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token, Func<T> work) => work();

        public static void RunImpersonated(Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token, Action work) => work();

        public void Dispose() { }
    }

    internal sealed class WindowsPrincipal(WindowsIdentity identity)
    {
        public bool IsInRole(WindowsBuiltInRole role) => role == WindowsBuiltInRole.Administrator && identity.IsAdministrator;
    }
}

namespace Microsoft.Win32.SafeHandles
{
    internal sealed class SafeAccessTokenHandle
    {
        public static SafeAccessTokenHandle InvalidHandle { get; } = new();
    }
}
