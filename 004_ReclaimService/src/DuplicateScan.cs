using System.Security.Cryptography;
using Reclaim.Indexer;

namespace Reclaim.Service;

/// <summary>
/// The two-pass duplicate pipeline: size buckets from the index
/// (free — every file size is already in memory), then a partial hash over the
/// first 64 KiB, then a full hash of the survivors. Each pass only reads as
/// many survivors as the user budget allows, so the result is honestly partial
/// rather than silently complete.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DuplicateScan
{
    /// <summary>
    /// 65536 bytes. Files at or under this size are read completely by the first pass.
    /// </summary>
    const int HeadBytes = 64 * 1024;
    /// <summary>
    /// 1 MiB, used both as the FileStream buffer and as the read chunk in Hash.
    /// </summary>
    const int ReadBuffer = 1 << 20;

    /// <summary>
    /// Every file meeting the threshold whose size is shared with at least one
    /// other file. Cheap: reads the store, no I/O. Directories, reparse points
    /// and files with more than one hard link are excluded.
    /// </summary>
    public static List<Candidate> Candidates(NodeStore store, string root,
                                             long minBytes, out long considered)
    {
        var bySize = new Dictionary<long, List<int>>();
        long seen = 0;
        for (int i = 0; i < store.Capacity; i++)
        {
            if (!store.Exists(i) || !store.InUse(i)) continue;
            if (store.IsDirectory(i) || store.IsReparsePoint(i)) continue;
            long size = store.Logical(i);
            if (size < minBytes) continue;
            if (store.HardLinks(i) > 1) continue;        // already shared
            seen++;
            if (!bySize.TryGetValue(size, out var bucket))
                bySize[size] = bucket = new List<int>(2);
            bucket.Add(i);
        }
        considered = seen;

        var result = new List<Candidate>();
        foreach (var (size, nodes) in bySize)
        {
            if (nodes.Count < 2) continue;               // unique size → cannot match
            foreach (int node in nodes)
                result.Add(new Candidate(node, size, store.GetPath(node, root)));
        }
        return result;
    }

    /// <summary>
    /// Runs the passes, spending at most <paramref name="budgetBytes"/>, and
    /// publishing every group it finds. Files are split by size: anything at or
    /// under one partial-hash window is fully covered by the head hash, so the
    /// tail pass would only re-read it.
    /// </summary>
    public static List<Group> Run(List<Candidate> candidates, long budgetBytes,
                                  Progress progress, CancellationToken stop,
                                  bool clonesPossible = false)
    {
        // The tail pass adds its own count at the next step, so a file that needs both passes is
        // counted twice. With 10 candidates and 4 needing the tail, the total is 14.
        progress.FilesToRead = candidates.Count;

        // Small files are never hashed twice, so the budget they would have
        // cost goes to the files that don't fit in one window.
        var wholeFileFirst = new List<List<Candidate>>();
        var needsTail = new List<Candidate>();
        foreach (var bucket in Split(candidates, HeadBytes, budgetBytes, progress, stop))
        {
            // Every member shares one size because the bucket key starts with it, so bucket[0]
            // speaks for the whole bucket.
            if (bucket[0].Size <= HeadBytes) wholeFileFirst.Add(bucket);
            else needsTail.AddRange(bucket);
        }

        var groups = new List<Group>();
        foreach (var bucket in wholeFileFirst)
            groups.Add(ToGroup(bucket));

        progress.FilesToRead += needsTail.Count;
        // long.MaxValue means the whole file is hashed. BytesRead carries over from the head pass,
        // so the budget covers both passes together.
        foreach (var bucket in Split(needsTail, long.MaxValue, budgetBytes, progress, stop))
            groups.Add(ToGroup(bucket));

        // Measure how much of each group is already physically shared.
        // Skipped when the volume cannot clone at all.
        if (clonesPossible)
            foreach (var group in groups)
                MeasureClones(group, stop);

        // The largest savings come first.
        groups.Sort((a, b) => b.Wasted.CompareTo(a.Wasted));
        return groups;
    }

    /// <summary>
    /// Freed is Size × members × (union of all runs − probe runs) / union of all runs. For 3 copies
    /// of 100 bytes, with union 300 and probe 100, Freed is 200. When every copy shares the probe's
    /// clusters, the unions are equal and Freed is 0.
    /// </summary>
    static void MeasureClones(Group group, CancellationToken stop)
    {
        if (group.Members.Count < 2) return;
        // The first member's runs are the probe; the union of every member's
        // runs is compared against it.
        var baseline = new List<(long Cluster, long Count)>(64);
        var probe = new List<(long Cluster, long Count)>(16);
        for (int i = 0; i < group.Members.Count; i++)
        {
            stop.ThrowIfCancellationRequested();
            // The first member's runs go into both probe and baseline.
            var destination = i == 0 ? probe : new List<(long, long)>(16);
            if (!PhysicalScan.CollectRuns(group.Members[i].Path, destination) ||
                destination.Count == 0)
                return;                                 // unreadable → leave the logical figure
            baseline.AddRange(destination);
        }
        long duplicateUnion = PhysicalScan.Union(baseline);
        long probeUnion     = PhysicalScan.Union(probe);
        if (duplicateUnion <= 0 || probeUnion <= 0) return;
        if (probeUnion > duplicateUnion) return;        // probe reads larger — never credit that

        double redundantShare = (double)(duplicateUnion - probeUnion) / duplicateUnion;
        group.Freed = (long)(group.Size * group.Members.Count * redundantShare);
    }

    static Group ToGroup(List<Candidate> bucket)
    {
        var group = new Group { Size = bucket[0].Size };
        foreach (var c in bucket)
            group.Members.Add(new Member(c.Node, c.Path));
        return group;
    }

    /// <summary>
    /// Hashes up to <paramref name="limit"/> bytes of each candidate and returns
    /// one bucket per distinct size and hash that holds more than one file.
    /// </summary>
    static List<List<Candidate>> Split(List<Candidate> candidates, long limit,
                                       long budgetBytes, Progress progress,
                                       CancellationToken stop)
    {
        var buckets = new Dictionary<string, List<Candidate>>();
        object gate = new();
        // Several readers, not one: small reads are latency-bound rather than
        // disk-bound. The ceiling keeps the machine responsive.
        int dop = Math.Clamp(Environment.ProcessorCount / 2, 2, 8);
        Parallel.ForEach(candidates,
            new ParallelOptions { MaxDegreeOfParallelism = dop, CancellationToken = stop },
            candidate =>
            {
                // The check comes before the read and several readers run at once, so the total
                // can pass the budget by the files already in flight. Skipped files are never
                // bucketed, so they join no group.
                if (Interlocked.Read(ref progress.BytesRead) >= budgetBytes)
                {
                    progress.BudgetSpent = true;
                    return;                              // budget spent — leave unique
                }
                string? hash = Hash(candidate.Path, limit, out long read);
                Interlocked.Add(ref progress.BytesRead, read);
                Interlocked.Increment(ref progress.FilesRead);
                if (hash is null) return;                // unreadable — skip, stay honest
                // The size prefix keeps files of different lengths apart even when their first 64
                // KiB hash the same.
                string key = candidate.Size + ":" + hash;
                lock (gate)
                {
                    if (!buckets.TryGetValue(key, out var bucket))
                        buckets[key] = bucket = new List<Candidate>(2);
                    bucket.Add(candidate);
                }
            });

        var result = new List<List<Candidate>>();
        foreach (var bucket in buckets.Values)
            if (bucket.Count > 1) result.Add(bucket);
        return result;
    }

    static string? Hash(string path, long limit, out long read)
    {
        read = 0;
        try
        {
            // Shared read, write and delete access, so hashing does not block other processes
            // using the file.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, ReadBuffer, FileOptions.SequentialScan);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[ReadBuffer];
            while (read < limit)
            {
                // want never exceeds buffer.Length, so the cast to int is in range.
                int want = (int)Math.Min(buffer.Length, limit - read);
                int got = stream.Read(buffer, 0, want);
                if (got <= 0) break;
                hash.AppendData(buffer, 0, got);
                read += got;
            }
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        catch (Exception) { return null; }
    }

    public sealed class Group
    {
        public long Size { get; init; }
        public List<Member> Members { get; } = new();
        /// <summary>
        /// Bytes the install is certain to free, or -1 when this group has not
        /// been measured. Until it has, the only figure offered is
        /// Size × extras.
        /// </summary>
        public long Freed { get; set; } = -1;
        /// <summary>
        /// Unmeasured, 100 bytes × 3 members gives 200. A single member gives 0.
        /// </summary>
        public long Wasted => Freed >= 0 ? Freed : Size * Math.Max(0, Members.Count - 1);

        /// <summary>
        /// Bytes freed by merging the first <paramref name="members"/> of this
        /// group: Size per extra copy when unmeasured, otherwise the measured
        /// figure scaled by the share of extras.
        /// </summary>
        public long Frees(int members)
        {
            long extras = Math.Max(0, members - 1);
            if (Freed < 0 || Members.Count <= 1) return Size * extras;
            // With Freed 150 and 4 members, merging the first 3 gives 2 extras, so 150 × 2 / 3 =
            // 100.
            return Freed * extras / (Members.Count - 1);
        }
    }

    /// <summary>
    /// These are fields rather than properties so that Interlocked can take them by ref.
    /// </summary>
    public sealed class Progress
    {
        public long FilesConsidered;
        public long FilesToRead;
        public long FilesRead;
        public long BytesRead;
        public bool BudgetSpent;
    }

    public readonly record struct Candidate(int Node, long Size, string Path);
    public readonly record struct Member(int Node, string Path);
}
