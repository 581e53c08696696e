using Reclaim.Indexer.Ntfs;

namespace Reclaim.Indexer;

/// <summary>
/// One row of a scan preview. This is a count and a size, never a handle.
///
/// <para><c>NodeId</c> can be opened and expanded later. The name,
/// <c>LastWriteFileTime</c> and <c>Flags</c> below are only what the node
/// held when this row was put together.</para>
/// </summary>
public readonly record struct PreviewEntry(
    int NodeId,
    string Name,
    long Allocated,
    long Logical,
    int Files,
    int Directories,
    long LastWriteFileTime,
    RecordFlags Flags);

/// <summary>
/// A complete picture of a scan as of the pass it was built on. Rows under it
/// are counts: what a node currently holds, summed onto the top-level
/// directory it lives under.
/// </summary>
public sealed record ScanPreview
{
    /// <summary>
    /// The root node the preview was built under, or -1 if no root was found.
    /// </summary>
    public required int RootNode { get; init; }
    public required IReadOnlyList<PreviewEntry> Entries { get; init; }

    /// <summary>Allocated bytes of every live node that was placed in a bucket.</summary>
    public required long Allocated { get; init; }

    /// <summary>
    /// Allocation held in live nodes that are not under any bucket: the root
    /// itself, and nodes whose parent chain does not reach the root.
    /// </summary>
    public required long Unattributed { get; init; }

    /// <summary>
    /// Every live node the pass went through, whether it was attributed or not.
    /// </summary>
    public required long RecordsSeen { get; init; }

    /// <summary>
    /// <see cref="Allocated"/> + <see cref="Unattributed"/>: the allocated bytes
    /// of every live node, because each one is in exactly one of those totals.
    /// </summary>
    public long Total => Allocated + Unattributed;
}

/// <summary>
/// Derives <see cref="ScanPreview"/> from a <see cref="NodeStore"/>.
///
/// <para>
/// A row's allocated bytes are a count, never a handle. A
/// <see cref="PreviewEntry.NodeId"/> names a node and can open it, which is
/// all it is good for: the scan recycles node ids, so what keeps a bucket from
/// double-counting is <see cref="NodeStore.Exists"/> alone, not the names or
/// sizes a row copied out.
/// </para>
///
/// <para>
/// Direct children of the top-level directory each get a bucket.
/// <see cref="Children(int)"/> goes a level further: an expanded bucket's
/// children, under the same rule.
/// </para>
///
/// <para>
/// Attribution follows parent pointers: a node is under exactly one first
/// non-root ancestor.
/// </para>
///
/// <para>Every read is of a running scan: no <c>Sealed</c>, no <c>Finish</c>.</para>
/// </summary>
public sealed class PreviewBuilder
{
    private const int Unknown = -2;
    private const int NotPlaced = -1;

    private readonly NodeStore _store;

    /// <summary>
    /// Resolved bucket per node, persisted across <see cref="Build"/>s.
    /// <see cref="Unknown"/> until something needs it and settles it.
    ///
    /// <para>
    /// Resolving a node settles every node on its chain too, so later nodes
    /// stop at the first settled ancestor.
    /// </para>
    ///
    /// <para>
    /// The cache is never invalidated: a node whose parent changed after it
    /// was settled keeps its old bucket.
    /// </para>
    /// </summary>
    private readonly Segmented<int> _bucket;

    /// <summary>Block count for <see cref="_bucket"/>; each block holds 65,536 node slots.</summary>
    private const int BucketBlocks = 32767;

    // One row per bucket. Buckets persist across builds; Build zeroes their
    // sums before counting, and only buckets with a name become rows.
    private readonly List<int> _bucketNode = new(64);       // bucket -> node id
    private readonly Dictionary<int, int> _bucketOf = new(64);
    private long[] _allocated = new long[64];
    private long[] _logical = new long[64];
    private int[] _files = new int[64];
    private int[] _directories = new int[64];

    // Chain bodies from one node up to, not including, its bucketed node.
    // A chain longer than this is treated as broken (a cycle or corrupt
    // parent data) and left unattributed.
    private readonly int[] _chain = new int[512];

    private int _root = NotPlaced;

    public PreviewBuilder(NodeStore store)
    {
        _store = store;
        // Blocks of 65,536 slots (shift 16) keep the cache footprint near the highest node id in
        // use. Every new slot starts as Unknown, so nothing is treated as settled before Resolve
        // has run on it.
        _bucket = new Segmented<int>(BucketBlocks, Unknown, blockShift: 16);
    }

    /// <summary>
    /// Bytes backing the per-node bucket cache right now. Grows block by
    /// block as the store grows.
    /// </summary>
    public long ApproximateBytesResident => _bucket.ResidentBytes(sizeof(int));

    public NodeStore Store => _store;

    /// <summary>The direct children of <paramref name="target"/>, one level below a bucket.</summary>
    /// <remarks>
    /// The rows are derived from live nodes on every call, so they can differ
    /// from the bucket row they expand.
    /// </remarks>
    public IReadOnlyList<PreviewEntry> Children(int target)
    {
        int root = FindRoot();
        if (root == NotPlaced || target == root)
        {
            return Array.Empty<PreviewEntry>();
        }

        // The unsigned cast rejects negative ids and ids past capacity in one compare, before any
        // store lookup.
        if ((uint)target >= (uint)_store.Capacity ||
            !_store.Exists(target) ||
            !_store.InUse(target) ||
            !_store.IsDirectory(target))
        {
            return Array.Empty<PreviewEntry>();
        }

        // Keyed by node rather than via _bucketOf: Build keeps using that, and
        // an expansion must not rebind a bucketed node to a different row.
        var child = new Dictionary<int, int>();          // direct child -> row
        var childNode = new List<int>();
        var allocated = new List<long>();
        var logical = new List<long>();
        var files = new List<int>();
        var directories = new List<int>();

        int capacity = _store.Capacity;
        for (int node = 0; node < capacity; node++)
        {
            if (!_store.Exists(node) || !_store.InUse(node))
            {
                continue;
            }

            // This walk runs for every live node and is not cached, so one call costs a full chain
            // walk per node. It does not touch _bucket or _bucketOf.
            int direct = DirectChildOf(node, target, root);
            if (direct < 0)
            {
                continue;
            }

            if (!child.TryGetValue(direct, out int row))
            {
                row = childNode.Count;
                child[direct] = row;
                childNode.Add(direct);
                allocated.Add(0);
                logical.Add(0);
                files.Add(0);
                directories.Add(0);
            }

            allocated[row] += _store.Allocated(node);
            logical[row] += _store.Logical(node);
            if (_store.IsDirectory(node))
            {
                directories[row]++;
            }
            else
            {
                files[row]++;
            }
        }

        var rows = new List<PreviewEntry>(childNode.Count);
        for (int i = 0; i < childNode.Count; i++)
        {
            int node = childNode[i];
            string? name = _store.TryNameSnapshot(node);
            // A child row with no name is dropped, even though its nodes were counted.
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            rows.Add(new PreviewEntry(
                node,
                name,
                allocated[i],
                logical[i],
                files[i],
                directories[i],
                _store.LastWriteFileTime(node),
                _store.Flags(node)));
        }

        return rows;
    }

    /// <summary>
    /// Walks <paramref name="node"/>'s parent chain to <paramref name="target"/>
    /// and returns the node one step below it: that node's direct child.
    /// </summary>
    /// <returns>
    /// The direct child, <see cref="NotPlaced"/> if <paramref name="node"/> is
    /// <paramref name="target"/>, or <see cref="NotPlaced"/> if the chain does
    /// not get there.
    /// </returns>
    private int DirectChildOf(int node, int target, int root)
    {
        int current = node;
        // The loop runs at most 513 steps (hops from 0 to _chain.Length). This matches the length
        // limit Resolve uses for a broken chain.
        for (int hops = 0; hops <= _chain.Length; hops++)
        {
            if (current == target)
            {
                return NotPlaced;
            }

            int parent = _store.Parent(current);
            if (parent == target)
            {
                return current;
            }

            // A node under the root but outside target stops when it reaches the root. A
            // self-parent, a missing parent or a dead parent also ends the walk with NotPlaced.
            if (parent == root || parent == NotPlaced || parent == current ||
                (uint)parent >= (uint)_store.Capacity ||
                !_store.Exists(parent) ||
                !_store.InUse(parent))
            {
                return NotPlaced;
            }

            current = parent;
        }

        return NotPlaced;
    }

    /// <summary>Build a top-level preview from the current store.</summary>
    /// <remarks>
    /// Rebuilds every count from the start, but the resolved-bucket cache is
    /// not cleared, so a mostly-stable tree means most nodes take the fast
    /// path and skip <see cref="Resolve"/>.
    /// </remarks>
    public ScanPreview Build()
    {
        int root = FindRoot();
        if (root == NotPlaced)
        {
            // No root yet: nothing to place.
            return new ScanPreview
            {
                RootNode = NotPlaced,
                Entries = Array.Empty<PreviewEntry>(),
                Allocated = 0,
                Unattributed = 0,
                RecordsSeen = 0,
            };
        }

        int bucketCount = _bucketNode.Count;
        // Only the first bucketCount slots hold sums. Slots beyond that are still zero from
        // allocation or resizing.
        Array.Clear(_allocated, 0, bucketCount);
        Array.Clear(_logical,   0, bucketCount);
        Array.Clear(_files,     0, bucketCount);
        Array.Clear(_directories, 0, bucketCount);

        long unattributed = 0;
        long placed = 0;
        long seen = 0;

        int capacity = _store.Capacity;
        if (capacity > 0)
        {
            // Writes through the indexer need their block to exist already. Growing to capacity -
            // 1 before the loop lets Settle write any node id this pass can meet.
            _bucket.Grow(capacity - 1);
        }
        for (int node = 0; node < capacity; node++)
        {
            if (!_store.Exists(node) || !_store.InUse(node))
            {
                continue;
            }

            seen++;

            long a = _store.Allocated(node);
            long l = _store.Logical(node);

            // This read is the fast path. A settled node, including one settled as NotPlaced under
            // the root, skips the chain walk entirely.
            int b = _bucket[node];
            if (b == Unknown)
            {
                b = Resolve(node, root);
            }

            // Both NotPlaced (-1) and Unknown (-2) land here. A node whose chain broke this pass
            // counts as unattributed now, but stays uncached so a later Build can place it.
            if (b < 0)
            {
                unattributed += a;
                continue;
            }

            placed += a;
            _allocated[b] += a;
            _logical[b] += l;
            if (_store.IsDirectory(node))
            {
                _directories[b]++;
            }
            else
            {
                _files[b]++;
            }
        }

        var entries = new List<PreviewEntry>(_bucketNode.Count);
        for (int i = 0; i < _bucketNode.Count; i++)
        {
            int node = _bucketNode[i];
            string? name = _store.TryNameSnapshot(node);
            // An unnamed bucket is left out of Entries, but its bytes are still in placed. The
            // rows can therefore add up to less than Allocated.
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            entries.Add(new PreviewEntry(
                node,
                name!,
                _allocated[i],
                _logical[i],
                _files[i],
                _directories[i],
                _store.LastWriteFileTime(node),
                _store.Flags(node)));
        }

        // The sort is by allocated size, largest first. Row order does not follow bucket index.
        entries.Sort(static (a, b) => b.Allocated.CompareTo(a.Allocated));
        return new ScanPreview
        {
            RootNode = root,
            Entries = entries,
            Allocated = placed,
            Unattributed = unattributed,
            RecordsSeen = seen,
        };
    }

    private int Resolve(int node, int root)
    {
        int hops = 0;
        int current = node;

        for (;;)
        {
            if (current == root)
            {
                // The root's own allocation is unattributed.
                Settle(node, NotPlaced, hops);
                return NotPlaced;
            }

            int parent = _store.Parent(current);
            if (parent == root)
            {
                // current is a direct child of the root: it names the bucket.
                int answer = BucketFor(current);
                Settle(node, answer, hops);
                return answer;
            }

            // A broken chain is left uncached, so a later pass can place it.
            if (parent == NotPlaced || parent == current || (uint)parent >= (uint)_store.Capacity)
            {
                // The chain is not settled here. None of the visited nodes is written back, so the
                // walk is retried on the next Build.
                return Unknown;
            }

            if (!_store.Exists(parent) || !_store.InUse(parent))
            {
                return Unknown;
            }

            // A settled ancestor settles the whole chain below it.
            int p = _bucket[parent];
            // The whole chain takes the ancestor's cached bucket, whether that is a real bucket or
            // NotPlaced. This is where a stale answer can spread after parents change.
            if (p != Unknown)
            {
                Settle(node, p, hops);
                return p;
            }

            // Checking before the write keeps _chain in bounds. A walk that reaches 512 recorded
            // nodes, for example one caught in a cycle longer than one step, gives up unsettled.
            if (hops == _chain.Length)
            {
                return Unknown; // a chain that long is not a real path
            }

            // Only nodes strictly below the answer are recorded. Settle writes the starting node
            // and these first hops entries.
            _chain[hops++] = current;
            current = parent;
        }
    }

    private void Settle(int node, int answer, int hops)
    {
        _bucket[node] = answer;
        for (int i = 0; i < hops; i++)
        {
            _bucket[_chain[i]] = answer;
        }
    }

    private int BucketFor(int node)
    {
        // A node keeps the same bucket index for the life of the builder. Build clears the sums by
        // index, so a reused index never mixes two nodes.
        if (_bucketOf.TryGetValue(node, out int b))
        {
            return b;
        }

        b = _bucketNode.Count;
        _bucketNode.Add(node);
        _bucketOf[node] = b;

        // The four sum arrays always have one length, and that length doubles when a new bucket
        // index reaches it, for example 64 -> 128. Bucket indices are dense, so an exact match is
        // the only case that needs resizing.
        if (b == _allocated.Length)
        {
            Array.Resize(ref _allocated, b * 2);
            Array.Resize(ref _logical, b * 2);
            Array.Resize(ref _files, b * 2);
            Array.Resize(ref _directories, b * 2);
        }
        return b;
    }

    private int FindRoot()
    {
        // The root is cached only once it is found. Until then every call rescans the first 16
        // slots, and a root is recognised as the node that is its own parent.
        if (_root != NotPlaced)
        {
            return _root;
        }

        // Slot order is first use, so the root is near the front.
        int n = Math.Min(16, _store.Capacity);
        for (int i = 0; i < n; i++)
        {
            if (_store.Exists(i) && _store.InUse(i) && _store.Parent(i) == i)
            {
                return _root = i;
            }
        }
        return NotPlaced;
    }
}
