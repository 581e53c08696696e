using System.IO.Pipes;
using System.Security.Principal;

namespace Reclaim.Service;

/// <summary>
/// Who is on the other end of the pipe.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class Caller
{
    /// <summary>The account the pipe client is running as, for logging.</summary>
    public required string Name { get; init; }

    /// <summary>The SID of the client's account.</summary>
    public required string Sid { get; init; }

    /// <summary>True when the client holds the Administrators role in its own token.</summary>
    public required bool IsElevatedAdministrator { get; init; }

    public override string ToString() =>
        Name + " (" + (IsElevatedAdministrator ? "elevated admin" : "standard") + ")";
}

/// <summary>
/// Identifies the client of an accepted pipe connection and asks, on the
/// client's own token, whether it may read a path.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class CallerIdentity
{
    /// <summary>
    /// Reads who is on the far end of <paramref name="pipe"/>.
    ///
    /// `NamedPipeServerStream.RunAsClient` impersonates the client on the calling
    /// thread for the duration of the delegate and reverts when it returns. The
    /// `WindowsIdentity` must not outlive the delegate, which is why the `Caller`
    /// returned carries strings and a flag and nothing that can be queried later.
    /// </summary>
    public static Caller Identify(NamedPipeServerStream pipe)
    {
        // Assigned inside the delegate; it stays null only if the delegate never ran to
        // completion.
        Caller? caller = null;

        pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
        {
            using var id = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(id);
            caller = new Caller
            {
                Name = id.Name,
                Sid = id.User?.Value ?? string.Empty,
                IsElevatedAdministrator = principal.IsInRole(WindowsBuiltInRole.Administrator)
            };
        }));

        return caller ?? throw new System.InvalidOperationException(
            "Could not identify the pipe client.");
    }

    /// <summary>
    /// Whether <paramref name="pipe"/>'s client may list the directory at
    /// <paramref name="path"/>.
    ///
    /// The listing is opened under `RunAsClient`, so the answer is the one the
    /// file system gives the client, not the one it gives the service.
    /// </summary>
    public static bool CanRead(NamedPipeServerStream pipe, string path)
    {
        var allowed = false;

        pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
        {
            try
            {
                // Opening the listing is the check; at most one entry is read.
                using var entries = System.IO.Directory.EnumerateFileSystemEntries(path).GetEnumerator();
                // The result of MoveNext is ignored: an empty directory that opened is still
                // readable.
                entries.MoveNext();
                allowed = true;
            }
            catch (System.UnauthorizedAccessException)
            {
                allowed = false;
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                allowed = false;
            }
            catch (System.IO.IOException)
            {
                // Deleted mid-flight, not a directory, or otherwise unreadable:
                // fail closed.
                allowed = false;
            }
        }));

        // Any exception not caught above escapes out of RunAsClient to the caller instead of
        // answering false.
        return allowed;
    }
}
