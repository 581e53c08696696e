using System.Security.Principal;

namespace Reclaim.Ipc;

/// <summary>
/// The pipe protocol: version, pipe name and the limits both ends enforce.
/// </summary>
public static class Protocol
{
    /// <summary>Wire protocol version; a client and a service must agree on it.</summary>
    public const ushort Version = 14;

    /// <summary>How many irreconcilable children one entry reports.</summary>
    public const int MaxAnomalies = 16;

    public const string PipeName = "reclaim-index";

    /// <summary>
    /// Per-user pipe name: <see cref="PipeName"/> followed by the current user's SID.
    /// </summary>
    public static string UserPipeName
    {
        get
        {
            // The identity is disposed at once, and the name is recomputed on every access.
            using var identity = WindowsIdentity.GetCurrent();
            // Embedding the SID gives each user a separate pipe; "anonymous" is used when the
            // identity has no SID.
            return $"{PipeName}-{identity.User?.Value ?? "anonymous"}";
        }
    }

    /// <summary>Largest frame either side will accept. Bounded so a bad length cannot allocate.</summary>
    public const int MaxFrameBytes = 4 * 1024 * 1024;

    /// <summary>Largest page a client may request in one <see cref="Opcode.LargestChildren"/>.</summary>
    public const int MaxPageSize = 4096;

    /// <summary>Largest number of live hits one query may return before cutting off.</summary>
    public const int MaxHits = 500;

    /// <summary>Shorter queries are rejected: they match too much to be a useful answer.</summary>
    public const int MinQuery = 3;

    /// <summary>Largest number of crawler findings returned in one page.</summary>
    public const int MaxFindings = 64;

    /// <summary>Hard bound on nodes considered while answering one category question.</summary>
    public const int MaxCategoryHits = 4000;

    /// <summary>Smallest file worth reporting as a duplicate.</summary>
    public const long MinDuplicateBytes = 64 * 1024;

    public const int MaxDuplicateGroups = 200;

    public const int MaxDuplicateMembers = 16;

    public const int MaxSubtreeNodes = 2000;
}
