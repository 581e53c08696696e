using System.Linq;

namespace Reclaim.Service;

/// <summary>
/// Remembers for a short while whether an access check let a caller reach a
/// node on a drive. The check itself is passed in and runs only when no
/// remembered answer is still valid.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AccessCache
{
    /// <summary>How long a remembered answer is served before the check runs again.</summary>
    static readonly System.TimeSpan Lifetime = System.TimeSpan.FromSeconds(30);

    /// <summary>
    /// The table is cleared once it holds this many entries, so it cannot grow
    /// without bound.
    /// </summary>
    const int MaxEntries = 32_768;

    /// <summary>
    /// Keyed on caller, drive and node together, so one caller's answer is never served to another
    /// SID.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<Key, Entry> entries = new(capacity: 4_096);
    readonly object gate = new();

    /// <summary>Checks that found an answer already there.</summary>
    public long Hits { get; private set; }

    /// <summary>Checks that ran the comparison rather than finding an answer.</summary>
    public long Misses { get; private set; }

    /// <summary>
    /// What <paramref name="sid"/> may reach at <paramref name="node"/> on
    /// <paramref name="drive"/>. A remembered answer that has not expired is
    /// returned as it is; otherwise <paramref name="check"/> runs and its answer
    /// is remembered.
    /// </summary>
    public bool Lookup(string sid, char drive, int node, System.Func<bool> check)
    {
        var key = new Key(sid, drive, node);
        // Expiry is compared in UTC ticks, so a local clock change does not stretch or cut a
        // lifetime.
        var now = System.DateTime.UtcNow.Ticks;
        lock (gate)
            if (entries.TryGetValue(key, out var e) && e.ExpiresAtTicks > now)
            {
                // Hits and Misses change only under the gate, so the counts stay consistent with
                // the table.
                Hits++;
                return e.Allowed;
            }

        // Outside the lock: the comparison is what the cache is avoiding, and
        // holding the gate across it would serialise callers that can share the
        // answer's meaning without sharing its cost.
        var allowed = check();
        lock (gate)
        {
            // A full clear rather than evicting one entry: the next lookups all miss and rebuild,
            // which is the price of keeping this O(1).
            if (entries.Count >= MaxEntries) entries.Clear();
            // Expiry counts from when the check finished, not from when the lookup began, so a
            // slow check still gets its full lifetime.
            entries[key] = new Entry(allowed, System.DateTime.UtcNow.Ticks + Lifetime.Ticks);
            Misses++;
        }
        return allowed;
    }

    /// <summary>Drops every remembered answer for <paramref name="drive"/>.</summary>
    public void Forget(char drive)
    {
        // Keys are copied with ToList before removal, since a Dictionary cannot be changed while
        // its keys are enumerated.
        lock (gate)
            foreach (var key in entries.Keys.Where(k => k.Drive == drive).ToList())
                entries.Remove(key);
    }

    readonly record struct Key(string Sid, char Drive, int Node);

    readonly record struct Entry(bool Allowed, long ExpiresAtTicks);
}
