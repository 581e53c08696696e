using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Reclaim.Indexer;
using Reclaim.Ipc;

namespace Reclaim.Service;

/// <summary>
/// Known regenerable folders found IN the index. No bytes are read: the rules are matched
/// against the names of the nodes already built. The rules are Reclaim.Ipc.Regenerable's —
/// the unambiguous names and the witnessed ones — plus `.git` folders whose repository is pushed.
/// </summary>
[SupportedOSPlatform("windows")]
public static class FindingsScan {
    /// <summary>The rules grouped by the byte length of their lowered name, so a node's name is only compared with rules it could match.</summary>
    static readonly System.Collections.Generic.Dictionary<int, Rule[]> ByLength = Build();

    public readonly record struct Hit(int Node, string Rule);

    readonly record struct Rule(byte[] Lower, string Name, byte[][]? Witnesses, bool Git = false);

    static Dictionary<int, Rule[]> Build() {
        var rules = new List<Rule>();
        foreach (string name in Regenerable.Unambiguous)
            rules.Add(new Rule(Lower(name), name, null));
        foreach (var (name, witnesses) in Regenerable.Witnessed)
            rules.Add(new Rule(Lower(name), name, witnesses.Select(w => Lower(w)).ToArray()));
        // The .git rule carries no witnesses, so it is matched only by name and then by the pushed
        // check.
        rules.Add(new Rule(Lower(".git"), ".git", null, Git: true));
        return rules.GroupBy(r => r.Lower.Length).ToDictionary(g => g.Key, g => g.ToArray());
    }

    static byte[] Lower(string value) => System.Text.Encoding.UTF8.GetBytes(value.ToLowerInvariant());

    /// <summary>Every directory in the store is checked once; the work is divided into at most eight slices.</summary>
    public static List<Hit> Run(NodeStore store, string root, out long scanned) {
        store.EnsureLinks();
        int slices = Math.Clamp(Environment.ProcessorCount, 1, 8);
        // Adding one makes slices times span cover the whole capacity. For example, capacity 10
        // with 3 slices gives span 4, so the slices are 0-4, 4-8 and 8-10. The last slice can be
        // short or empty.
        int span = store.Capacity / slices + 1;
        var perSlice = new List<Hit>[slices];
        long seen = 0;

        Parallel.For(0, slices, slice => {
            // Each slice writes only its own list, so hits are gathered without a lock and merged
            // after the loop.
            var hits = perSlice[slice] = new List<Hit>(32);
            int start = slice * span;
            int end = Math.Min(start + span, store.Capacity);
            long count = 0;
            for (int node = start; node < end; node++) {
                if (!store.Exists(node) || !store.InUse(node) || !store.IsDirectory(node)) continue;
                count++;
                ReadOnlySpan<byte> name = store.NameUtf8(node);
                // Grouping by byte length means a name whose length no rule has is rejected with
                // one lookup.
                if (!ByLength.TryGetValue(name.Length, out Rule[]? rules)) continue;
                foreach (Rule rule in rules) {
                    if (!SameFolded(name, rule.Lower)) continue;
                    // A name that matches but lacks its witness, or is an unpushed .git, ends the
                    // search for this node. No other rule of the same length is tried.
                    if ((rule.Witnesses != null && !HasWitness(store, node, rule.Witnesses))
                        || (rule.Git && !Git.IsPushed(store.GetPath(node, root))))
                        break;
                    hits.Add(new Hit(node, rule.Name));
                    break;
                }
            }
            // The count is kept local and added once per slice, which keeps the shared counter out
            // of the inner loop.
            Interlocked.Add(ref seen, count);
        });

        scanned = seen;
        var all = new List<Hit>(64);
        foreach (var hits in perSlice) all.AddRange(hits);
        return Outermost(store, all);
    }

    /// <summary>Drops every hit that lies inside another hit.</summary>
    static List<Hit> Outermost(NodeStore store, List<Hit> hits) {
        var nodes = new HashSet<int>(hits.Count);
        foreach (var hit in hits) nodes.Add(hit.Node);

        var outermost = new List<Hit>(hits.Count);
        foreach (var hit in hits) {
            bool nested = false;
            int parent = store.Parent(hit.Node);
            // The walk is capped at 4096 levels and stops at node 0 or below, at a self-parent, or
            // on returning to the hit. This keeps a corrupt parent chain from looping forever.
            for (int depth = 0; depth < 4096 && parent > 0 && parent != hit.Node; depth++) {
                if (nodes.Contains(parent)) { nested = true; break; }
                int next = store.Parent(parent);
                if (next == parent) break;
                parent = next;
            }
            if (!nested) outermost.Add(hit);
        }
        return outermost;
    }

    /// <summary>A witness is a file beside the directory: a name starting with '.' matches as a suffix, any other as the whole name.</summary>
    static bool HasWitness(NodeStore store, int directory, byte[][] witnesses) {
        int parent = store.Parent(directory);
        // A directory with no real parent has no siblings, so a rule that needs a witness cannot
        // match it.
        if (parent <= 0) return false;
        for (int child = store.FirstChild(parent); child >= 0; child = store.NextSibling(child)) {
            if (!store.Exists(child) || !store.InUse(child) || store.IsDirectory(child)) continue;
            ReadOnlySpan<byte> name = store.NameUtf8(child);
            foreach (byte[] witness in witnesses) {
                // Rule names are built from string literals and witnesses are assumed non-empty.
                // Indexing the first byte of an empty witness would throw.
                if (witness[0] == (byte)'.' ? EndsFolded(name, witness) : SameFolded(name, witness))
                    return true;
            }
        }
        return false;
    }

    /// <summary>ASCII case-insensitive comparison against an already lowered name; any non-ASCII byte never matches.</summary>
    static bool SameFolded(ReadOnlySpan<byte> name, ReadOnlySpan<byte> lower) {
        if (name.Length != lower.Length) return false;
        for (int i = 0; i < name.Length; i++) {
            byte b = name[i];
            if (b >= 128) return false;
            // Only A to Z are folded. This agrees with the lowered rule bytes for ASCII names, and
            // every non-ASCII byte is rejected above.
            if (b >= (byte)'A' && b <= (byte)'Z') b += 32;
            if (b != lower[i]) return false;
        }
        return true;
    }

    static bool EndsFolded(ReadOnlySpan<byte> name, ReadOnlySpan<byte> lower) {
        if (name.Length < lower.Length) return false;
        return SameFolded(name.Slice(name.Length - lower.Length), lower);
    }
}
