using System.Collections.Generic;
using System.Security.Principal;
using Reclaim.Indexer;

namespace Reclaim.Service;

/// <summary>
/// Turns index ownership from a list of Security Identifiers into a list of people. It is computed on demand rather than kept. The names are
/// resolved where possible and the raw identifier is kept regardless, because an identity with no account behind it is the interesting kind,
/// while a name shown without the Security Identifier would make the case unverifiable.
/// </summary>
internal static class OwnerScan
{
    /// <summary>
    /// A directory and what one owner's files directly inside it take up.
    /// </summary>
    public sealed record Folder(int Node, long Allocated, long Logical, int Files);

    public sealed record Owner(
        string Sid,
        string Name,
        bool Orphaned,
        long Allocated,
        long Logical,
        long Files,
        long Directories,
        List<Folder> Folders);

    // Bounded so the reply stays small: only the owners with the most allocated space are returned.
    private const int MaxOwners = 64;

    /// <summary>
    /// One pass over the store tallies every record in use by owner, and every file into the folder that holds it, keyed by owner and parent
    /// directory. The result is sorted by allocated space, with each owner's folders cut to foldersPerOwner and the owner list cut to MaxOwners.
    /// </summary>
    public static List<Owner> Run(VolumeIndex index, int foldersPerOwner)
    {
        NodeStore store = index.Store;
        int slots = store.Capacity;

        // slot is the position of an identity in the two lists below, found through a dictionary keyed on the numeric identifier rather than on the
        // identifier as rendered, so the Security Identifier is looked up once per numeric identifier rather than once per record.
        Dictionary<uint, int> slotOf = new Dictionary<uint, int>(1024);
        List<string> sids = new List<string>();
        List<Tally> tallies = new List<Tally>();

        int SlotFor(uint securityId)
        {
            if (slotOf.TryGetValue(securityId, out int existing)) return existing;

            // An identifier the index cannot map falls back to the empty string, so all such
            // records share one slot, which Resolve reports with an empty name and not orphaned.
            string sid = index.OwnerOf(securityId) ?? string.Empty;

            // A linear search over what is only ever the number of identities present, which is small next to the number of files.
            int position = sids.IndexOf(sid);
            if (position < 0)
            {
                position = sids.Count;
                sids.Add(sid);
                tallies.Add(new Tally());
            }

            slotOf[securityId] = position;
            return position;
        }

        // Keyed by (identity slot, parent directory node) packed into one number, so each entry is one owner's share of one folder.
        Dictionary<long, (long Allocated, long Logical, int Files)> folders = new Dictionary<long, (long, long, int)>(65536);

        for (int i = 0; i < slots; i++)
        {
            if (!store.InUse(i)) continue;

            int slot = SlotFor(store.SecurityId(i));
            Tally tally = tallies[slot];
            long allocated = store.Allocated(i);
            long logical = store.Logical(i);
            tally.Allocated += allocated;
            tally.Logical += logical;

            if (store.IsDirectory(i))
            {
                // Directories add their space to the owner's totals but are never entered into
                // folder shares, which hold only files directly inside each folder.
                tally.Directories++;
                continue;
            }

            tally.Files++;

            int parent = store.Parent(i);
            // A file whose parent is negative still counts toward its owner's totals but belongs
            // to no folder share.
            if (parent < 0) continue;

            // The slot goes in the high 32 bits and the parent node in the low 32; casting parent
            // to uint keeps a node number from sign-extending into the slot half. For example,
            // slot 3 and parent 17 give (3 << 32) | 17 = 12884901905.
            long key = ((long)slot << 32) | (uint)parent;
            // On a miss, TryGetValue leaves existing at its default of zeros, so the first file in
            // a folder starts the share from nothing.
            folders.TryGetValue(key, out (long Allocated, long Logical, int Files) existing);
            folders[key] = (existing.Allocated + allocated, existing.Logical + logical, existing.Files + 1);
        }

        // The per folder shares are then distributed to the identities they belong to, taken from the key rather than a second pass over the store.
        List<Folder>[] folderShares = new List<Folder>[tallies.Count];
        for (int s = 0; s < folderShares.Length; s++) folderShares[s] = new List<Folder>();

        foreach (var entry in folders)
        {
            long key = entry.Key;
            var totals = entry.Value;
            // The slot and node are recovered by reversing the packing, so every share lands with
            // its own owner and no second pass over the store is needed.
            folderShares[(int)(key >> 32)].Add(new Folder((int)(key & 0xFFFFFFFF), totals.Allocated, totals.Logical, totals.Files));
        }

        var result = new List<Owner>(tallies.Count);

        // Names already resolved during this call.
        Dictionary<string, (string Name, bool Orphaned)> resolved = new Dictionary<string, (string, bool)>();

        for (int s = 0; s < tallies.Count; s++)
        {
            List<Folder> list = folderShares[s];
            list.Sort((a, b) => b.Allocated.CompareTo(a.Allocated));

            // Only the largest folders of each identity are kept.
            if (list.Count > foldersPerOwner) list.RemoveRange(foldersPerOwner, list.Count - foldersPerOwner);

            var (name, orphaned) = Resolve(sids[s], resolved);
            Tally tally = tallies[s];
            result.Add(new Owner(sids[s], name, orphaned, tally.Allocated, tally.Logical, tally.Files, tally.Directories, list));
        }

        result.Sort((a, b) => b.Allocated.CompareTo(a.Allocated));
        // Cutting owners happens after every name is resolved, so identities that end up dropped
        // have still been translated once.
        if (result.Count > MaxOwners) result.RemoveRange(MaxOwners, result.Count - MaxOwners);

        return result;
    }

    private static (string Name, bool Orphaned) Resolve(string sid, Dictionary<string, (string, bool)> cache)
    {
        // The empty identifier is answered before translation so it is neither cached nor marked
        // orphaned.
        if (sid.Length == 0) return (string.Empty, false);
        if (cache.TryGetValue(sid, out var hit)) return hit;

        (string, bool) result;
        try
        {
            // Translate fails when the account no longer resolves, and that failure is what marks
            // the owner orphaned below.
            var account = (NTAccount)new SecurityIdentifier(sid).Translate(typeof(NTAccount));
            result = (account.Value, false);
        }
        catch (System.Exception)
        {
            // Any identifier that cannot be translated is treated as orphaned, and the Sid is shown in place of a name.
            result = (sid, true);
        }

        cache[sid] = result;
        return result;
    }

    private sealed class Tally
    {
        public long Allocated, Logical, Files, Directories;
    }
}
