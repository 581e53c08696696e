namespace Reclaim.Ipc;

/// <summary>
/// What the disk says about remote-tracking history, without running Git: branch, remote-tracking
/// and stash refs are read straight from the <c>.git</c> directory, packed and loose.
/// </summary>
public static class Git
{
    /// <param name="Readable"><c>false</c> when <c>.git</c> could not be read at all.</param>
    /// <param name="Branches">Number of local branches.</param>
    /// <param name="Unpushed">Branches whose tip no remote-tracking ref of the same name points at.</param>
    /// <param name="Stash">Whether <c>refs/stash</c> is present.</param>
    public sealed record State(bool Readable, int Branches, IReadOnlyList<string> Unpushed, bool Stash)
    {
        /// <summary>Readable, at least one branch, every branch pushed and nothing stashed.</summary>
        public bool Pushed => Readable && Branches > 0 && Unpushed.Count == 0 && !Stash;
    }

    /// <summary>
    /// Whether every local branch in a <c>.git</c> directory is on a remote and nothing is stashed.
    /// Fails closed: an unreadable store is not reported pushed.
    /// </summary>
    public static bool IsPushed(string gitDir) => Inspect(gitDir).Pushed;

    public static State Inspect(string gitDir)
    {
        try
        {
            // Ref names are compared ordinally, so they are case-sensitive and byte-for-byte.
            var heads = new Dictionary<string, string>(StringComparer.Ordinal);
            var remotes = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var stash = false;

            var packedRefs = Path.Combine(gitDir, "packed-refs");

            if(File.Exists(packedRefs))
            {
                foreach(var line in File.ReadLines(packedRefs))
                {
                    var record = line.Trim();

                    // "<40 hex> <name>", where "^<40 hex>" peels a tag and "#" is a header.
                    if(record.Length < 42 || record[0] is '#' or '^' || record.IndexOf(' ') != 40)
                        continue;

                    // The space sits at index 40, so the name starts at 41 and the first 40
                    // characters are the sha.
                    Note(record[41..], record[..40], heads, remotes, ref stash);
                }
            }

            var refs = Path.Combine(gitDir, "refs");

            // Loose refs are read after packed ones, so a loose ref overrides its packed copy.
            if(Directory.Exists(refs))
            {
                foreach(var file in Directory.EnumerateFiles(refs, "*", SearchOption.AllDirectories))
                {
                    // Windows separators are turned into ref-style slashes: refs\heads\feat\x
                    // becomes refs/heads/feat/x.
                    var name = "refs/" + Path.GetRelativePath(refs, file).Replace('\\', '/');
                    var sha = File.ReadAllText(file).Trim();

                    // Content shorter than 40 characters, such as a symbolic "ref: ..." line, is
                    // skipped.
                    if(sha.Length < 40)
                        continue;

                    Note(name, sha[..40], heads, remotes, ref stash);
                }
            }

            // No branches and no HEAD: treated as unreadable rather than as "pushed".
            if(heads.Count == 0 && !File.Exists(Path.Combine(gitDir, "HEAD")))
                return new State(false, 0, Array.Empty<string>(), false);

            var unpushed = new List<string>();

            foreach(var (branch, sha) in heads)
            {
                // No remote-tracking ref of this branch's name points at its tip.
                if(!remotes.TryGetValue(branch, out var onRemotes) || !onRemotes.Contains(sha))
                    unpushed.Add(branch);
            }

            // Sorted so the list is stable whatever the dictionary order.
            unpushed.Sort(StringComparer.Ordinal);

            return new State(true, heads.Count, unpushed, stash);
        }
        catch(Exception)
        {
            // Any I/O or parse failure fails closed and is reported as unreadable, so it is never
            // reported pushed.
            return new State(false, 0, Array.Empty<string>(), false);
        }
    }

    private static void Note(
        string name, string sha,
        Dictionary<string, string> heads,
        Dictionary<string, HashSet<string>> remotes,
        ref bool stash)
    {
        if(name.StartsWith("refs/heads/", StringComparison.Ordinal))
        {
            // 11 is the length of "refs/heads/", so the keys are branch names such as "feature/x".
            heads[name[11..]] = sha;
            return;
        }

        if(name.StartsWith("refs/remotes/", StringComparison.Ordinal))
        {
            // refs/remotes/<remote>/<branch...>; the remote is singular, branches may nest.
            var slash = name.IndexOf('/', 13);

            if(slash < 0)
                return;

            var remote = name[(slash + 1)..];

            // origin/HEAD is a symbolic pointer, not a tracked branch.
            if(remote == "HEAD")
                return;

            if(!remotes.TryGetValue(remote, out var shas))
                remotes[remote] = shas = new HashSet<string>(StringComparer.Ordinal);

            // Several remotes may track the same branch name, so every tip is kept, and a match
            // with any of them counts as pushed.
            shas.Add(sha);
            return;
        }

        if(name == "refs/stash")
            stash = true;
    }

}
