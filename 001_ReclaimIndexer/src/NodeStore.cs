using Reclaim.Indexer.Ntfs;

namespace Reclaim.Indexer;

/// <summary>
/// The whole index, as parallel columns indexed by record number, with the names in UTF-8 blobs. A drive of millions of
/// files fits in a handful of objects the collector never looks at, instead of millions of objects on its heap.
/// </summary>
public sealed class NodeStore
{
    public const int NoNode = -1;

    readonly Segmented<int> _parent;   // NoNode for the root, which is its own parent
    Segmented<int> _nameOffset;
    Segmented<ushort> _nameLength;

    /// <summary>
    /// Which parse thread's blob holds the name. Released once the names are interned, when the offset column holds a
    /// name id instead.
    /// </summary>
    Segmented<byte> _nameWriter;

    readonly Segmented<RecordFlags> _flags;
    readonly Segmented<long> _logicalBytes;
    readonly Segmented<long> _allocatedBytes;
    readonly Segmented<long> _lastWrite;
    readonly Segmented<ushort> _hardLinks;

    // Growth and any cross-thread insertion. Normal writes go through CreateWriter.
    readonly object _growth = new();
    int _writerCount;
    int _capacity;                     // written only under _growth; a parse thread's upper bound, so it must never be
                                       // read halfway through one being raised
    bool _exhausted;                   // one growth failed — stop trying and stop waiting on a lock we will never take

    /// <summary>Parse threads the store prepares for.</summary>
    public const int MaxWriters = 32;

    /// <summary>
    /// Blocks per name blob: with one-megabyte blocks, just under two gigabytes of names per parse thread. The offset and
    /// length are per node, so a node's name never straddles a block's end.
    /// </summary>
    const int NameBlocks = 2047;
    const int NameShift = 20;
    readonly Segmented<byte>?[] _nameBlobs = new Segmented<byte>?[MaxWriters];
    readonly int[] _nameBlobUsed = new int[MaxWriters];

    /// <summary>Built from the parent links by BuildLinks; NoNode for none.</summary>
    int[]? _firstChild, _nextSibling;

    internal const int NodeShift = 16;
    internal const int NodeBlockSize = 1 << NodeShift;

    /// <summary>The most blocks, so the highest address the store takes is about 2.1 billion records.</summary>
    internal const int MaxBlocks = (1 << 15) - 1;
    /// <summary>
    /// The highest capacity that still fits an int once rounded up to a whole block, so (lastBlock
    /// + 1) &lt;&lt; NodeShift never overflows.
    /// </summary>
    const int MaxNodes = int.MaxValue - NodeBlockSize + 1;
    public int Capacity => Volatile.Read(ref _capacity);

    /// <summary>
    /// Whether growth has run out of memory — one failed growth, after which a parse thread that outruns what is free
    /// completes rather than raising an exception the collector cannot see.
    /// </summary>
    public bool Exhausted => _exhausted;

    // A writer is bounded by one blob having 2 GB of blocks; that is the real bound, not the
    // count of records.

    public NodeStore(int capacity)
    {
        _parent     = new(MaxBlocks, NoNode);
        _nameOffset = new(MaxBlocks, -1);   // unnamed, in blocks added after interning too
        _nameLength = new(MaxBlocks);
        _nameWriter = new(MaxBlocks);
        _flags      = new(MaxBlocks);
        _logicalBytes   = new(MaxBlocks);
        _allocatedBytes = new(MaxBlocks);
        _lastWrite      = new(MaxBlocks);
        _hardLinks      = new(MaxBlocks);
        // A capacity of zero or less allocates no blocks; the first Reach grows the columns.
        if (capacity > 0)
            Reach(Math.Min(capacity, MaxNodes) - 1);
    }

    /// <summary>
    /// Raises capacity to include <paramref name="node"/>. Concurrent with any writer using an index obtained before the
    /// call — new blocks are appended, never moved, so those stay valid. Returns false instead of growing past
    /// <see cref="MaxNodes"/>.
    /// </summary>
    public bool Reach(int node)
    {
        // The unsigned cast turns a negative node into a huge value, so negatives and anything
        // past MaxNodes are both refused here.
        if ((uint)node >= MaxNodes)
            return false;

        // The common case, without taking a lock.
        if (node < Capacity)
            return true;

        lock (_growth)
        {
            // Rechecked under the lock because another thread may have raised capacity while this
            // one waited.
            if (node < _capacity) return true;   // someone else grew it while we were waiting
            // After one out-of-memory failure every later request past capacity fails at once
            // instead of retrying the allocation.
            if (_exhausted) return false;         // and one attempt has already failed out of memory

            // Buffer first, count second: a thread that reads capacity can then always
            // index.
            try
            {
                // Blocks from the current capacity's block up to the node's block are added; e.g.
                // capacity 65,536 and node 200,000 add blocks 1 through 3, making capacity
                // 262,144.
                int firstBlock = _capacity >> NodeShift;
                int lastBlock = node >> NodeShift;
                for (int block = firstBlock; block <= lastBlock; block++)
                {
                    _parent.Add(block);
                    _nameOffset.Add(block);
                    _nameLength.Add(block);
                    _nameWriter.Add(block);
                    _flags.Add(block);
                    _logicalBytes.Add(block);
                    _allocatedBytes.Add(block);
                    _lastWrite.Add(block);
                    _hardLinks.Add(block);
                    _idLow?.Add(block);
                    _idHigh?.Add(block);
                    _rollupSlot?.Add(block);
                    // Taken before the publish, like everything else a parse thread can look at: one that followed the
                    // new capacity and found this column still at its old length would read past the end of it.
                    _securityId?.Add(block);
                }

                // Published with a volatile write after all columns grew, so a lock-free reader of
                // Capacity can index every column up to it.
                Volatile.Write(ref _capacity, (lastBlock + 1) << NodeShift);
                return true;
            }
            catch (OutOfMemoryException)
            {
                // The address range stops here, instead of throwing into a worker thread
                // with no one to catch it.
                _exhausted = true;
                return false;
            }
        }
    }

    public int CreateWriter()
    {
        // Writer numbers are handed out once and never reused, so a store supports at most
        // MaxWriters CreateWriter calls in its lifetime.
        int writer = Interlocked.Increment(ref _writerCount) - 1;
        if (writer >= MaxWriters)
            throw new InvalidOperationException($"At most {MaxWriters} parse threads are supported.");
        // Each writer owns its own blob and used count, so parse threads append names without
        // sharing a lock.
        _nameBlobs[writer] = new Segmented<byte>(NameBlocks, blockShift: NameShift);
        return writer;
    }

    // --- Read accessors -----------------------------------------------------------------

    public bool Exists(int node) => (uint)node < (uint)Capacity && (byte)_flags[node] != 0;
    public bool InUse(int node) => (_flags[node] & RecordFlags.InUse) != 0;
    public bool IsDirectory(int node) => (_flags[node] & RecordFlags.Directory) != 0;
    public bool IsReparsePoint(int node) => (_flags[node] & RecordFlags.ReparsePoint) != 0;
    public RecordFlags Flags(int node) => _flags[node];

    public void MarkSettled(int node)
        => _flags[node] |= RecordFlags.Settled;

    public int Parent(int node) => _parent[node];
    public long Logical(int node) => _logicalBytes[node];
    public long Allocated(int node) => _allocatedBytes[node];
    public long LastWriteFileTime(int node) => _lastWrite[node];
    public ushort HardLinks(int node) => _hardLinks[node];

    public ReadOnlySpan<byte> NameUtf8(int node)
    {
        // After interning the offset column holds a name id, with -1 meaning no name.
        if (NamesInterned)
        {
            int id = _nameOffset[node];
            return id < 0 ? ReadOnlySpan<byte>.Empty : NameOfId(id);
        }
        int length = _nameLength[node];
        if (length == 0) return ReadOnlySpan<byte>.Empty;
        var blob = _nameBlobs[_nameWriter[node]];
        // A writer's blob is nulled by interning; an empty span is returned for it rather than
        // failing.
        return blob is null ? (Span<byte>)[] : blob.Slice(_nameOffset[node], length);
    }

    public string NameString(int node)
    {
        var span = NameUtf8(node);
        return span.IsEmpty ? string.Empty : System.Text.Encoding.UTF8.GetString(span);
    }

    public bool NameIsEmpty(int node)
        => NamesInterned ? _nameOffset[node] < 0 : _nameLength[node] == 0;

    /// <summary>
    /// The name, or null when it or its record is gone — for the panel, which can ask about a node that left a moment ago
    /// and treat that as "no longer known" rather than as an error.
    /// </summary>
    public string? TryNameSnapshot(int node)
    {
        // Checks capacity and blob bounds so a node that has just left yields null instead of an
        // exception.
        if ((uint)node >= (uint)Capacity) return null;
        if (NamesInterned)
        {
            var idSpan = NameUtf8(node);
            return idSpan.IsEmpty ? null : System.Text.Encoding.UTF8.GetString(idSpan);
        }
        int length = _nameLength[node];
        if (length == 0) return null;
        var blob = _nameBlobs[_nameWriter[node]];
        int offset = _nameOffset[node];
        // The sum is taken as long so a large offset plus length cannot overflow into a passing
        // check.
        if (blob is null || offset < 0 || offset + (long)length > blob.Length) return null;
        var span = blob.Slice(offset, length);
        // A name holding a nul byte is not a file's name.
        return span.IndexOf((byte)0) >= 0 ? null : System.Text.Encoding.UTF8.GetString(span);
    }

    /// <summary>
    /// ASCII-only lowercase match; <paramref name="needleLower"/> must already be lowercase.
    /// Non-ASCII bytes are compared as-is.
    /// </summary>
    public bool NameContains(int node, ReadOnlySpan<byte> needleLower, bool needleIsAscii)
    {
        var name = NameUtf8(node);
        // An empty needle never matches, and a name shorter than the needle cannot contain it.
        if (needleLower.IsEmpty || name.Length < needleLower.Length) return false;

        if (needleIsAscii)
        {
            int last = name.Length - needleLower.Length;
            for (int i = 0; i <= last; i++)
            {
                int j = 0;
                for (; j < needleLower.Length; j++)
                {
                    byte c = name[i + j];
                    // Any non-ASCII byte in the name abandons the byte scan for the string
                    // comparison, since ASCII folding cannot handle it.
                    if (c >= 0x80) goto fallback;
                    // Folds A to Z to a to z by adding 32; the needle is expected to be lowercase
                    // already.
                    if (c is >= 0x41 and <= 0x5A) c += 32;
                    if (c != needleLower[j]) break;
                }
                if (j == needleLower.Length) return true;
            }
            return false;
        }

    fallback:
        return System.Text.Encoding.UTF8.GetString(name)
            .Contains(System.Text.Encoding.UTF8.GetString(needleLower), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares two nodes' names with ASCII folded, falling back to an ordinal case-insensitive comparison of the strings
    /// when either holds a non-ASCII byte, with the raw bytes breaking ties.
    /// </summary>
    public int CompareNamesFolded(int a, int b)
    {
        var x = NameUtf8(a);
        var y = NameUtf8(b);
        int n = Math.Min(x.Length, y.Length);
        for (int i = 0; i < n; i++)
        {
            byte p = x[i], q = y[i];
            // A non-ASCII byte on either side switches to the string comparison so multibyte
            // characters compare as characters.
            if (p >= 0x80 || q >= 0x80) goto fallback;
            if (p is >= 0x41 and <= 0x5A) p += 0x20;
            if (q is >= 0x41 and <= 0x5A) q += 0x20;
            if (p != q) return p < q ? -1 : 1;
        }
        // With equal ASCII-folded prefixes the shorter name sorts first; e.g. "ab" before "Abc".
        if (x.Length != y.Length) return x.Length < y.Length ? -1 : 1;
        // Reached only with equal length and equal folded bytes, so the raw bytes break the tie,
        // e.g. "A" before "a".
        return x.SequenceCompareTo(y);
    fallback:
        int c = string.Compare(NameString(a), NameString(b), StringComparison.OrdinalIgnoreCase);
        // Raw bytes break ties so two names differing only in case never compare as equal.
        return c != 0 ? c : x.SequenceCompareTo(y);
    }

    /// <summary>
    /// Byte equality against UTF-16; <paramref name="ignoreCase"/> folds ASCII only, which is what NTFS's comparison is.
    /// </summary>
    public bool NameEquals(int node, ReadOnlySpan<char> value, bool ignoreCase = false)
    {
        var name = NameUtf8(node);
        // An empty stored name matches only an empty value.
        if (name.IsEmpty) return value.IsEmpty;

        // The byte-by-byte path needs equal lengths; with non-ASCII content lengths in bytes and
        // chars differ, so it falls to the string comparison.
        if (name.Length == value.Length)
        {
            bool fast = true;
            for (int i = 0; i < value.Length; i++)
            {
                // Each byte is taken as a char, which is correct only while both sides stay below
                // 0x80.
                char c = (char)name[i];
                if (c >= 0x80 || value[i] >= 0x80) { fast = false; break; }
                if (c != value[i] &&
                    (!ignoreCase || char.ToUpperInvariant(c) != char.ToUpperInvariant(value[i])))
                    return false;
            }
            // Every character was ASCII and matched, so no decoding is needed.
            if (fast) return true;
        }

        return string.Equals(
            System.Text.Encoding.UTF8.GetString(name), new string(value),
            ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    // --- Mutation -----------------------------------------------------------------------

    public void SetIdentity(int writer, int node, int parent, ReadOnlySpan<char> name,
        RecordFlags flags, long lastWrite, ushort hardLinks)
    {
        // The name is written before the other fields; in the blob path it can throw on an
        // exhausted buffer before any column changes.
        WriteName(writer, node, name);

        _parent[node] = parent;
        _lastWrite[node] = lastWrite;
        _hardLinks[node] = hardLinks;
        // Flags are written last, so a nonzero flag byte, which Exists tests for, follows the
        // other fields.
        _flags[node] = flags;
    }

    /// <summary>
    /// Fills in the name and parent of a node that has none yet. Returns false when the node is out of range or already
    /// has a parent.
    /// </summary>
    public bool AdoptIdentity(int writer, int node, int parent, ReadOnlySpan<char> name)
    {
        // Adoption only fills a node with no parent yet, so an existing identity is never
        // overwritten.
        if ((uint)node >= (uint)Capacity || _parent[node] != NoNode) return false;
        WriteName(writer, node, name);
        _parent[node] = parent;
        return true;
    }

    void WriteName(int writer, int node, ReadOnlySpan<char> name)
    {
        // After interning, names go to the shared intern table instead of a writer's blob.
        if (NamesInterned) { InternName(node, name); return; }
        // No name: the node reads as unnamed.
        if (name.IsEmpty)
        {
            // Only the length is cleared; the old offset and writer stay but are never read while
            // length is zero.
            _nameLength[node] = 0;
            return;
        }

        var blob = _nameBlobs[writer]!;
        int offset = _nameBlobUsed[writer];
        // Three bytes per UTF-16 char is the most UTF-8 needs, since a surrogate pair takes four
        // bytes for two chars.
        int maximum = name.Length * 3;

        // A name never straddles a block: when it won't fit in the rest of the current one, the rest is skipped.
        int shift = blob.BlockShift;
        // Bytes left in the current block; e.g. a 1 MB block with offset 0x0FFFF0 used leaves 16
        // bytes.
        int room = blob.BlockSize - (offset & blob.BlockMask);
        if (maximum > room)
            offset += room;

        // Compared as long so the shifted limit of 2047 MB cannot overflow int.
        if ((long)offset + maximum > (long)NameBlocks << shift)
            throw new InvalidOperationException(
                $"Name buffer for writer {writer} would exceed {NameBlocks} MB. This should be " +
                "unreachable — the whole store would be far past addressable by then.");

        // The block the name lands in must exist before it is written.
        blob.Add(offset >> shift);

        // The length actually written, not the reserved maximum, moves the used count, so unused
        // reservation is reused by the next name.
        int written = Encode(name, blob.Slice(offset, maximum));
        _nameOffset[node] = offset;
        _nameWriter[node] = (byte)writer;
        // Stored as ushort: a name is at most 65,535 bytes here.
        _nameLength[node] = (ushort)written;
        _nameBlobUsed[writer] = offset + written;
    }

    static int Encode(ReadOnlySpan<char> name, Span<byte> into)
    {
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // On the first non-ASCII char the whole name is re-encoded from the start, overwriting
            // the ASCII bytes already written.
            if (c >= 0x80)
                return System.Text.Encoding.UTF8.GetBytes(name, into);
            into[i] = (byte)c;
        }
        return name.Length;
    }

    /// <summary>
    /// A segmented buffer's last segment is already only as long as it has to be, so this does nothing.
    /// </summary>
    public void CompactNameBuffers() { }

    /// <summary>Adds a contribution that isn't known yet when the name is written — attributes, then the other streams.</summary>
    public void AddBytes(int node, long logical, long allocated)
    {
        // Added, not assigned, so several attributes and streams of one record accumulate.
        _logicalBytes[node] += logical;
        _allocatedBytes[node] += allocated;
    }

    public void EnsureFlagged(int node, RecordFlags flags) => _flags[node] |= flags;

    /// <summary>
    /// Rebuilds the tree links from scratch. Call once after the scan, from one thread, before anyone reads the links.
    /// </summary>
    public void BuildLinks()
    {
        int n = Capacity;
        var first = new int[n];
        var next = new int[n];
        Array.Fill(first, NoNode);
        Array.Fill(next, NoNode);

        // Walking nodes downward and prepending puts each parent's children in ascending record
        // order.
        for (int node = n - 1; node >= 0; node--)
        {
            int parent = _parent[node];
            // Roots, self-parented nodes and out-of-range parents are left out of every child
            // list.
            if (parent == NoNode || parent == node || (uint)parent >= (uint)n) continue;
            next[node] = first[parent];
            first[parent] = node;
        }

        _firstChild = first;
        _nextSibling = next;
        // The links are fresh again, so FirstChild stops refusing to answer.
        _linksStale = false;
        // Any cached order keyed on the old generation must now be rebuilt.
        Generation++;
    }

    /// <summary>Bumped by every BuildLinks. Sort orders cached against it stay valid; any change of it means rebuild them.</summary>
    public int Generation { get; private set; }

    public int FirstChild(int node)
    {
        // A relink before a read is what callers must do, so the stale case never fires
        // in a correct caller — it is here to stop one.
        if (_linksStale) throw new InvalidOperationException("The child links are stale. Call EnsureLinks() before walking the tree.");
        return (_firstChild ?? throw NotLinked())[node];
    }
    public int NextSibling(int node) => (_nextSibling ?? throw NotLinked())[node];

    static InvalidOperationException NotLinked()
        => new("BuildLinks() has not been called on this store.");

    /// <summary>
    /// Sums a subtree directly, by walking it. Still available for spot checks and for anything that must not trust the
    /// cached roll-ups.
    /// </summary>
    public SubtreeTotals SumSubtree(int root)
    {
        // Reads the child links, so a stale set would sum a mix of the old arrangement
        // and what has arrived since without any error raised.
        EnsureLinks();
        if (_firstChild == null) throw NotLinked();
        long logical = 0, allocated = 0, multiLinkLogical = 0;
        int files = 0, directories = 0, multiLinkFiles = 0;

        var stack = new Stack<int>(256);
        stack.Push(root);
        while (stack.Count > 0)
        {
            int node = stack.Pop();
            // The root's own sizes are left out, so the totals cover only what lies beneath it.
            if (node != root)
            {
                logical += _logicalBytes[node];
                allocated += _allocatedBytes[node];
                if (IsDirectory(node)) directories++;
                else
                {
                    files++;
                    if (_hardLinks[node] > 1)
                    {
                        multiLinkFiles++;
                        // Counted again for each extra name.
                        multiLinkLogical += _logicalBytes[node] * (_hardLinks[node] - 1);
                    }
                }
            }

            int child = _firstChild[node];
            while (child != NoNode)
            {
                stack.Push(child);
                child = _nextSibling![child];
            }
        }

        return new SubtreeTotals(logical, allocated, files, directories, multiLinkFiles, multiLinkLogical);
    }

    public readonly record struct SubtreeTotals(
        long Logical, long Allocated, int Files, int Directories, int MultiLinkFiles, long MultiLinkLogical);

    public bool TryGetPathDepth(int node, out int depth)
    {
        depth = 0;
        int current = node;
        // At most 512 steps; a deeper or cyclic chain reports false instead of looping.
        for (int guard = 0; guard < 512; guard++)
        {
            int parent = _parent[current];
            // A NoNode parent means the chain never reached a root, so no depth is known.
            if (parent == NoNode) return false;
            // A self-parented node is the root; the depth counted so far is returned.
            if (parent == current) return true;
            if ((uint)parent >= (uint)Capacity) return false; // Corrupt index
            depth++;
            current = parent;
        }

        return false;
    }

    /// <summary>
    /// Builds a node's full path by walking parents to the root and joining names with a backslash, then prefixing the
    /// volume's path.
    /// </summary>
    public string GetPath(int node, string volumePrefix)
    {
        var parts = new List<string>(16);
        int current = node;
        // Capped at 512 components, so a parent cycle ends with a truncated path instead of
        // looping.
        for (int guard = 0; guard < 512; guard++)
        {
            int parent = _parent[current];
            // A chain that reaches NoNode has no root, so a placeholder naming the node is
            // returned.
            if (parent == NoNode) return $"<orphan:{node}>";
            if (parent == current) break;
            parts.Add(NameString(current));
            current = parent;
        }

        var sb = new System.Text.StringBuilder(volumePrefix, 260);
        // Parts were gathered child first, so they are appended in reverse to run from the root
        // down.
        for (int i = parts.Count - 1; i >= 0; i--)
        {
            sb.Append(parts[i]);
            if (i > 0) sb.Append('\\');
        }
        return sb.ToString();
    }

    /// <summary>What each part of the store holds, and the per-node arithmetic behind <see cref="ApproximateBytesResident"/>,
    /// laid out so the advice window can show them without deriving them itself.</summary>
    public IReadOnlyList<MemoryLine> MemoryBreakdown()
    {
        long blobs = 0;
        foreach (var blob in _nameBlobs)
            if (blob is not null)
                blobs += blob.ResidentBytes(1);

        var lines = new List<MemoryLine>
        {
            new("parent", _parent.ResidentBytes(4), "record number of the containing directory"),
            new("name offset", _nameOffset.ResidentBytes(4), NamesInterned ? "an id into the interned table" : "index into this node's name blob"),
            new("name length", _nameLength.ResidentBytes(2), NamesInterned ? "released by interning" : "bytes, not characters — 255 UTF-16 chars can encode longer"),
            new("name writer", _nameWriter.ResidentBytes(1), NamesInterned ? "released by interning" : "which parse thread's blob holds the name"),
            new("flags", _flags.ResidentBytes(1), "in use, directory, reparse, compressed, sparse"),
            new("logical bytes", _logicalBytes.ResidentBytes(8), "size as reported to applications"),
            new("allocated bytes", _allocatedBytes.ResidentBytes(8), "clusters actually occupied"),
            new("last write", _lastWrite.ResidentBytes(8), "FILETIME, 100 ns ticks since 1601"),
            new("hard links", _hardLinks.ResidentBytes(2), "names pointing at this record"),
        };
        if (_firstChild is not null)
        {
            // The link arrays are plain int arrays sized to capacity at the last build.
            lines.Add(new("first child", (long)_firstChild.Length * 4, "tree traversal"));
            lines.Add(new("next sibling", (long)_nextSibling!.Length * 4, "tree traversal"));
        }
        if (RollupBytesResident > 0) lines.Add(new("roll-ups", RollupBytesResident, "subtree totals, directories only"));
        if (FileIdBytesResident > 0) lines.Add(new("file ids", FileIdBytesResident, "128-bit identity per node and its index; walked volumes with a journal"));
        if (SecurityIdBytesResident > 0) lines.Add(new("security ids", SecurityIdBytesResident, "which $Secure entry — and so which owner — describes each record"));
        // Only one of the two name stores exists at a time, so only one names line is reported.
        lines.Add(NamesInterned
            ? new("names", InternBytesResident, $"UTF-8, {_internCount:N0} distinct, interned")
            : new("names", blobs, "UTF-8, one blob per parse thread"));
        return lines;
    }

    /// <summary>Sum of what <see cref="MemoryBreakdown"/> reports.</summary>
    public long ApproximateBytesResident()
    {
        long total = 0;
        foreach (var line in MemoryBreakdown()) total += line.Bytes;
        return total;
    }

    public readonly record struct MemoryLine(string Name, long Bytes, string Note);

    /// <summary>Current approximate cost of this store per indexed slot.</summary>
    public long BytesPerSlot => Capacity > 0 ? ApproximateBytesResident() / Capacity : 0;

    // --- File IDs -----------------------------------------------------------------------
    //
    // Only incremental updates need this, so it is built and resident only once one is
    // asked for. Two columns hold the two halves of a 128-bit id, beside an open-addressing
    // hash index from id to node.

    const int Tombstone = -2;

    Segmented<ulong>? _idLow, _idHigh;
    int[]? _idIndex;
    int _idIndexCount, _idIndexTombstones;
    public bool HasFileIds => _idLow is not null;

    /// <summary>Idempotent; allocates the two id columns for the store's whole current capacity.</summary>
    public void EnableFileIds()
    {
        // Taken under the growth lock so Reach cannot add a block between sizing these columns and
        // publishing them.
        lock (_growth)
        {
            if (_idLow is not null) return;
            var low = new Segmented<ulong>(MaxBlocks, blockShift: NodeShift);
            var high = new Segmented<ulong>(MaxBlocks, blockShift: NodeShift);
            int blocks = _capacity >> NodeShift;
            for (int block = 0; block < blocks; block++) { low.Add(block); high.Add(block); }
            // Readers test _idLow alone, so _idHigh must already be set when _idLow becomes
            // non-null.
            _idHigh = high;  // the low store is the flag that the columns exist; publish the rest before it
            _idLow = low;
        }
    }

    public Usn.FileId128 FileId(int node)
        => _idLow is not null && (uint)node < (uint)Capacity
            ? new Usn.FileId128(_idLow[node], _idHigh![node])
            : Usn.FileId128.None;

    public void SetFileId(int node, Usn.FileId128 id)
    {
        if (_idLow is null) return;
        _idLow[node] = id.Low;
        _idHigh![node] = id.High;
    }

    /// <summary>Indexes whatever ids are present; nodes without one are skipped rather than indexed at zero.</summary>
    public void BuildFileIdIndex()
    {
        if (_idLow is null) return;
        int present = 0;
        int n = Capacity;
        for (int node = 0; node < n; node++)
            if (IsLive(node) && !FileId(node).IsNone) present++;

        _idIndex = new int[IndexSizeFor(present)];
        Array.Fill(_idIndex, NoNode);
        _idIndexCount = 0;
        _idIndexTombstones = 0;
        for (int node = 0; node < n; node++)
            if (IsLive(node) && FileId(node) is { IsNone: false } id)
                Insert(_idIndex, id, node);
    }

    public bool TryFindByFileId(Usn.FileId128 id, out int node)
    {
        node = NoNode;
        if (_idIndex is null || id.IsNone) return false;
        int mask = _idIndex.Length - 1;
        int slot = Hash(id) & mask;
        for (int probed = 0; probed < _idIndex.Length; probed++)
        {
            int found = _idIndex[slot];
            // An empty slot ends the probe chain; a tombstone does not, or entries placed past it
            // would be lost.
            if (found == NoNode) return false;
            // Slots store the node, not the id; the id is read from the column, so a node whose id
            // changed without unindexing is not found under the new one.
            if (found >= 0 && FileId(found) == id) { node = found; return true; }
            slot = (slot + 1) & mask;
        }
        return false;
    }

    /// <summary>Every live record holding this id. One id can have several records, so <see cref="TryFindByFileId"/>'s
    /// first answer is not always the one wanted; vacated slots are excluded.</summary>
    public void FindAllByFileId(Usn.FileId128 id, List<int> into)
    {
        into.Clear();
        if (_idIndex is null || id.IsNone) return;
        int mask = _idIndex.Length - 1;
        int slot = Hash(id) & mask;
        for (int probed = 0; probed < _idIndex.Length; probed++)
        {
            int found = _idIndex[slot];
            // Every match in the chain is collected, since one id may be held by several records.
            if (found == NoNode) break;
            if (found >= 0 && FileId(found) == id && IsLive(found)) into.Add(found);
            slot = (slot + 1) & mask;
        }
    }

    /// <summary>For first sightings, which happen while scanning and so can't go through <see cref="BuildFileIdIndex"/>.</summary>
    public void IndexFileId(int node)
    {
        if (_idIndex is null) return;
        var id = FileId(node);
        if (id.IsNone) return;

        // Keeping load under 70% counting tombstones, since open addressing slows badly
        // past that and a long run of rebuilds would otherwise be the only thing that
        // ever reclaims them.
        if ((_idIndexCount + _idIndexTombstones + 1) * 10L >= _idIndex.Length * 7L)
            Rehash(IndexSizeFor(_idIndexCount + 1));

        Insert(_idIndex, id, node);
    }

    public void UnindexFileId(int node)
    {
        if (_idIndex is null) return;
        var id = FileId(node);
        if (id.IsNone) return;

        int mask = _idIndex.Length - 1;
        int slot = Hash(id) & mask;
        for (int probed = 0; probed < _idIndex.Length; probed++)
        {
            int found = _idIndex[slot];
            if (found == NoNode) return;
            // Matched by node, so a node whose stored id changed since indexing may not be found
            // in its chain.
            if (found == node)
            {
                _idIndex[slot] = Tombstone;
                _idIndexCount--;
                _idIndexTombstones++;
                return;
            }
            slot = (slot + 1) & mask;
        }
    }

    void Insert(int[] index, Usn.FileId128 id, int node)
    {
        int mask = index.Length - 1;
        int slot = Hash(id) & mask;
        int firstTombstone = NoNode;
        for (int probed = 0; probed < index.Length; probed++)
        {
            int found = index[slot];
            if (found == NoNode) break;
            // Remembers the first tombstone but keeps probing, so a node already indexed further
            // on is not inserted twice.
            if (found == Tombstone) { firstTombstone = firstTombstone < 0 ? slot : firstTombstone; }
            else if (found == node) return;

            slot = (slot + 1) & mask;
        }

        // Reuses the earliest tombstone, shortening later probes; without one the empty slot found
        // ends the chain.
        if (firstTombstone >= 0) { slot = firstTombstone; _idIndexTombstones--; }
        index[slot] = node;
        _idIndexCount++;
    }

    void Rehash(int size)
    {
        var old = _idIndex!;
        var grown = new int[size];
        Array.Fill(grown, NoNode);
        _idIndexCount = _idIndexTombstones = 0;
        foreach (int node in old)
            if (node >= 0) Insert(grown, FileId(node), node);
        _idIndex = grown;
    }

    static int IndexSizeFor(int entries)
    {
        // A power of two at least 1024, with the entries filling at most 70% of it.
        long target = Math.Max(1024, (long)entries * 10 / 7 + 1);
        int size = 1024;
        while (size < target && size < 1 << 30) size <<= 1;
        return size;
    }

    static int Hash(Usn.FileId128 id)
    {
        ulong x = id.Low * 0x9E3779B97F4A7C15UL ^ id.High * 0xC2B2AE3D27D4EB4FUL;
        x = (x ^ (x >> 29)) * 0xBF58476D1CE4E5B9UL;
        // Masked to non-negative so it can be ANDed with a mask without a negative slot.
        return (int)(x ^ (x >> 32)) & int.MaxValue;
    }

    public long FileIdBytesResident
        => _idLow is null
            ? 0
            : _idLow.ResidentBytes(8) + _idHigh!.ResidentBytes(8)
                + (_idIndex is null ? 0 : (long)_idIndex.Length * sizeof(int));

    /// <summary>
    /// Changes naming a node the store has no room for. Reported rather than dropped.
    ///
    /// Per store, not per call.
    /// </summary>
    public long ChangesOutOfRange { get; private set; }

    // --- Directory roll-ups ---------------------------------------------------------------
    //
    // Subtree totals stored per directory, in parallel arrays over the directory records
    // only — most records are files, and a directory that has been deleted keeps its slot
    // but reports nothing. These are maintained: Apply keeps them true after the index
    // changes.

    /// <summary>Per record, the roll-up slot of a directory; NoNode for a file.</summary>
    Segmented<int>? _rollupSlot;
    int _rollupCount;

    long[] _rollLogical = [];
    long[] _rollAllocated = [];
    int[] _rollFiles = [], _rollDirectories = [];
    long[] _rollReclaimable = [];

    /// <summary>
    /// The newest modification time anywhere under each directory, itself included. Grown as times arrive, and kept as
    /// the running max rather than recomputed per query because the health panel reads it for a directory every time its
    /// selection moves.
    /// </summary>
    long[] _rollNewest = [];

    bool _linksStale;

    public bool HasRollups => _rollupSlot is not null;

    /// <summary>The link <see cref="Generation"/> the last completed classification ran against; -1 before the first.</summary>
    public int ClassifiedAgainst { get; private set; } = -1;

    public void BuildRollups()
    {
        EnsureLinks();
        int n = Capacity;
        var slotFor = new Segmented<int>(MaxBlocks, NoNode);
        // Covers the same records as the other columns so every live node can be looked up.
        slotFor.Grow(n - 1);
        int directories = 0;
        for (int node = 0; node < n; node++)
            if (IsLive(node) && IsDirectory(node)) directories++;

        // E.g. 100,000 directories get 106,250 slots, and 10 get 1,034.
        int capacity = directories + Math.Max(1024, directories / 16);   // room for some growth
        _rollLogical = new long[capacity];
        _rollAllocated = new long[capacity];
        _rollFiles = new int[capacity];
        _rollDirectories = new int[capacity];
        _rollReclaimable = new long[capacity];
        _rollNewest = new long[capacity];
        _rollupCount = 0;
        for (int node = 0; node < n; node++)
            if (IsLive(node) && IsDirectory(node))
            {
                int slot = _rollupCount++;
                if (slot == _rollLogical.Length)
                {
                    int grown = _rollLogical.Length * 2;
                    Array.Resize(ref _rollLogical, grown);
                    Array.Resize(ref _rollAllocated, grown);
                    Array.Resize(ref _rollFiles, grown);
                    Array.Resize(ref _rollDirectories, grown);
                    Array.Resize(ref _rollReclaimable, grown);
                    Array.Resize(ref _rollNewest, grown);
                }
                slotFor[node] = slot;
                _rollLogical[slot] = _logicalBytes[node];
                _rollAllocated[slot] = _allocatedBytes[node];
                _rollFiles[slot] = 0;
                // Each directory counts itself once in its own totals; its parent gains it when
                // the child's roll-up is added below.
                _rollDirectories[slot] = 1;   // the directory itself
                // Seeded with the directory's own time; children raise it in the backward pass.
                _rollNewest[slot] = _lastWrite[node];
            }

        _rollupSlot = slotFor;

        // Parents before children in the order, so walking it backwards adds each node's
        // complete contents to its parent: an explicit stack rather than recursion, since a
        // tree can be thousands of levels deep.
        var order = new int[n];
        int filled = 0;
        var queue = new int[4096];
        for (int node = 0; node < n; node++)
        {
            // Every tree starts at a root: a live node whose parent is itself, missing or not live.
            if (!IsLive(node) || !IsRoot(node)) continue;

            int queued = 0;
            queue[queued++] = node;
            while (queued > 0)
            {
                int current = queue[--queued];
                order[filled++] = current;
                int child = _firstChild![current];
                while (child != NoNode)
                {
                    // The explicit stack doubles when full, so deep or wide trees need no
                    // recursion.
                    if (queued == queue.Length) Array.Resize(ref queue, queue.Length * 2);
                    queue[queued++] = child;
                    child = _nextSibling![child];
                }
            }
        }

        // Everything ends up counted exactly once: a directory contributes its own row when
        // its slot is created and once to its parent's subtree here.
        for (int i = filled - 1; i >= 0; i--)
        {
            int node = order[i];
            int parent = _parent[node];
            // Self-parented roots and out-of-range parents contribute to nothing.
            if (parent == node || (uint)parent >= (uint)n) continue;
            int slot = slotFor[parent];
            if (slot < 0) continue;   // parent isn't a live directory; it is itself a root
            // For a file RollupOf gives its own bytes and one file; for a directory the finished
            // subtree.
            var own = RollupOf(node);
            _rollLogical[slot] += own.Logical;
            _rollAllocated[slot] += own.Allocated;
            _rollFiles[slot] += own.Files;
            _rollDirectories[slot] += own.Directories;
            long time = NewestWriteFileTime(node);
            if (time > _rollNewest[slot]) _rollNewest[slot] = time;
        }
    }

    /// <summary>A live file or directory with no parent of its own among the live ones — a volume's root, or one whose
    /// parent reference hasn't arrived.</summary>
    bool IsRoot(int node)
    {
        int parent = _parent[node];
        // A parent that is out of range or not live counts as absent, so the node is treated as a
        // root.
        return parent == node || parent == NoNode || (uint)parent >= (uint)Capacity || !IsLive(parent);
    }

    public bool IsLive(int node) => (_flags[node] & RecordFlags.InUse) != 0;

    /// <summary>Logical and allocated bytes, then counts of files and directories. Held as a struct so reading it allocates nothing.</summary>
    public readonly record struct Rollup(long Logical, long Allocated, int Files, int Directories);

    public Rollup RollupOf(int node)
    {
        // Out of range reads as an empty roll-up.
        if ((uint)node >= (uint)Capacity) return default;

        int slot = _rollupSlot is null ? NoNode : _rollupSlot[node];
        if (slot >= 0)
            return new Rollup(_rollLogical[slot], _rollAllocated[slot], _rollFiles[slot], _rollDirectories[slot]);
        bool directory = IsDirectory(node);
        // Without a slot a node reports only itself, counted as one file or one directory.
        return new Rollup(_logicalBytes[node], _allocatedBytes[node], directory ? 0 : 1, directory ? 1 : 0);
    }

    /// <summary>
    /// The greatest last-write time anywhere under the node, itself included — what answers "newest modified" for a
    /// directory. A file carries none of its own; only directories have slots, and theirs hold the maximum over their
    /// children.
    /// </summary>
    public long NewestWriteFileTime(int node)
    {
        if ((uint)node >= (uint)Capacity) return 0;
        int slot = _rollupSlot is null ? NoNode : _rollupSlot[node];
        // The slot bound guards a slot number past the newest array's length.
        return slot >= 0 && slot < _rollNewest.Length
            ? Math.Max(_rollNewest[slot], _lastWrite[node])
            : _lastWrite[node];
    }

    /// <summary>Folds a just-seen write time into the node's slot and every ancestor's. Ancestors already at or above it
    /// stop the climb. Lowering a value is not done here, because this cannot know whether another sibling still
    /// reaches the maximum.</summary>
    void PropagateNewest(int startNode, long time)
    {
        // Zero or negative times are never folded in.
        if (time <= 0) return;
        int node = startNode;
        for (int guard = 0; guard < 512; guard++)
        {
            if (node == NoNode || (uint)node >= (uint)Capacity) return;
            int slot = _rollupSlot is null ? NoNode : _rollupSlot[node];
            if (slot >= 0 && slot < _rollNewest.Length)
            {
                // An ancestor already this new stops the climb, since everything above it is at
                // least as new.
                if (_rollNewest[slot] >= time) return;
                _rollNewest[slot] = time;
            }
            int parent = _parent[node];
            // The climb ends at a root, at a missing or out-of-range parent, at a dead parent, or
            // after 512 steps, as in Propagate.
            if (parent == node) return;
            if (parent == NoNode || (uint)parent >= (uint)Capacity) return;
            if (!IsLive(parent)) return;
            node = parent;
        }
    }

    // --- Reclaimable for every directory at once, not only the selected one ---
    //
    // Kept per directory beside the other roll-ups: a classification adds each reclaimable
    // item's bytes to its ancestors, so the panel reads a directory's total directly.

    /// <summary>Bumped once per completed classification, so readers can tell whether the stored totals changed since
    /// they last read them.</summary>
    public int ReclaimableGeneration { get; private set; }

    /// <summary>Empties the table, for a classification that is building it afresh.</summary>
    public void BeginClassification()
    {
        // Every slot is zeroed so the new classification's totals replace the old ones.
        if (_rollReclaimable.Length != 0) Array.Clear(_rollReclaimable);
    }

    /// <summary>Marks a build complete: the readers may use the totals now.</summary>
    public void EndClassification()
    {
        // Records which link generation these totals were computed against.
        ClassifiedAgainst = Generation;
        ReclaimableGeneration++;
    }

    /// <summary>
    /// Records that <paramref name="node"/> is reclaimable, adding its allocated bytes to its own directory slot and
    /// every ancestor's.
    /// </summary>
    public void AddReclaimable(int node, long allocated)
    {
        // A zero amount changes no totals, so the walk is skipped.
        if (allocated == 0) return;
        int current = node;
        for (int guard = 0; guard < 512; guard++)
        {
            if (current == NoNode || (uint)current >= (uint)Capacity) return;
            int slot = _rollupSlot is null ? NoNode : _rollupSlot[current];
            // Only directories have slots; a file starting the walk adds nothing itself and passes
            // the bytes on to its ancestors.
            if (slot >= 0 && slot < _rollReclaimable.Length) _rollReclaimable[slot] += allocated;
            int parent = _parent[current];
            if (parent == current) return;
            if (parent == NoNode || (uint)parent >= (uint)Capacity) return;
            if (!IsLive(parent)) return;
            current = parent;
        }
    }

    /// <summary>
    /// The allocated bytes under the node that the storage view has marked reclaimable — what the panel currently
    /// believes the node frees. Zero when nothing beneath it is.
    /// </summary>
    public long ReclaimableOf(int node)
    {
        if ((uint)node >= (uint)Capacity) return 0;
        int slot = _rollupSlot is null ? NoNode : _rollupSlot[node];
        return slot >= 0 && slot < _rollReclaimable.Length ? _rollReclaimable[slot] : 0;
    }

    /// <summary>An item's roll-up without the bytes and the count its own record carries: only what lies beneath it.</summary>
    public Rollup ContentsOf(int node)
    {
        // Subtracting the node's own row leaves only what is beneath it; a file gives all zeros.
        var total = RollupOf(node);
        bool directory = IsDirectory(node);
        return new Rollup(
            total.Logical - _logicalBytes[node],
            total.Allocated - _allocatedBytes[node],
            total.Files - (directory ? 0 : 1),
            total.Directories - (directory ? 1 : 0));
    }

    /// <summary>What <see cref="Apply"/> did with a record, so the caller decides whether anything else needs doing.</summary>
    public enum ApplyOutcome { Unchanged, Created, Updated, Moved, Removed, OutOfRange }

    public ApplyOutcome Apply(int writer, int node, in Ntfs.FetchedRecord fetched, ReadOnlySpan<char> name)
    {
        // Beyond capacity the store tries to grow; if it cannot, the change is counted and
        // dropped.
        if ((uint)node >= (uint)Capacity && !Reach(node))
        {
            ChangesOutOfRange++;
            return ApplyOutcome.OutOfRange;
        }
        bool wasLive = IsLive(node);

        // A record that is no longer a live base record removes a live node and leaves a vacant
        // one untouched.
        if (!fetched.IsLiveBaseRecord)
        {
            if (!wasLive) return ApplyOutcome.Unchanged;
            Detach(node);
            return ApplyOutcome.Removed;
        }

        bool nowDirectory = (fetched.Flags & RecordFlags.Directory) != 0;
        // A record that switched between file and directory is removed and re-added, so its counts
        // and slot match its new kind.
        if (wasLive && IsDirectory(node) != nowDirectory)
        {
            Detach(node);
            wasLive = false;
        }

        // A parent outside the store is treated as unknown.
        int parent = fetched.ParentRecordNumber is >= 0 && fetched.ParentRecordNumber < Capacity
            ? fetched.ParentRecordNumber
            : NoNode;
        // An unknown parent on a live node keeps the one it had, so the node is not counted as
        // moved.
        if (parent == NoNode && wasLive) parent = _parent[node];

        int oldParent = wasLive ? _parent[node] : NoNode;
        bool moved = wasLive && oldParent != parent;

        // Deltas are taken against the old sizes before they are overwritten below; a new node's
        // delta is its whole size.
        long deltaLogical = fetched.LogicalBytes - (wasLive ? _logicalBytes[node] : 0);
        long deltaAllocated = fetched.AllocatedBytes - (wasLive ? _allocatedBytes[node] : 0);
        int deltaFiles = !wasLive && !nowDirectory ? 1 : 0;
        int deltaDirectories = !wasLive && nowDirectory ? 1 : 0;

        // A move first takes the node's whole roll-up out of the old ancestors, before any column
        // changes.
        if (moved) Propagate(oldParent, RollupOf(node), sign: -1);
        // A reused record number must not inherit the last occupant's totals.
        if (!wasLive) ResetRollup(node);

        // A live record arriving without a name, or with the name it already has, keeps the
        // stored one; only a new or different name is written.
        if (wasLive && (name.IsEmpty || NameEquals(node, name)))
            UpdateIdentityKeepingName(node, parent, fetched.Flags, fetched.LastWriteFileTime, fetched.HardLinkCount);
        else SetIdentity(writer, node, parent, name, fetched.Flags, fetched.LastWriteFileTime, fetched.HardLinkCount);
        _logicalBytes[node] = fetched.LogicalBytes;
        _allocatedBytes[node] = fetched.AllocatedBytes;
        // Written only when the column was asked for.
        if (_securityId is not null) _securityId[node] = fetched.SecurityId;

        // A directory that arrives after BuildRollups gets a slot here, before its own row is
        // added.
        if (nowDirectory) EnsureRollupSlot(node);
        // A file has no slot, so this adds only for directories; the file's bytes reach ancestors
        // through Propagate.
        AddToOwnRollup(node, deltaLogical, deltaAllocated, deltaFiles, deltaDirectories);
        PropagateNewest(node, fetched.LastWriteFileTime);

        if (moved || !wasLive)
        {
            // A move or arrival adds the whole roll-up to the new ancestors, and the child links
            // are marked stale.
            Propagate(parent, RollupOf(node), sign: +1);
            PropagateNewest(parent, NewestWriteFileTime(node));
            _linksStale = true;
            return moved ? ApplyOutcome.Moved : ApplyOutcome.Created;
        }

        // Only sizes reach the ancestors for an in-place update; counts do not change.
        if (deltaLogical == 0 && deltaAllocated == 0) return ApplyOutcome.Unchanged;
        // Only the size change climbs, since the node was already counted. A root is its own
        // parent, and its own slot took the change above.
        if (parent != node) Propagate(parent, new Rollup(deltaLogical, deltaAllocated, 0, 0), sign: +1);
        return ApplyOutcome.Updated;
    }

    /// <summary>
    /// Removes a record from the tree: its own contents leave its ancestors, its slot and id stop being findable, and the
    /// node returns to a vacant state.
    /// </summary>
    void Detach(int node)
    {
        // The node's last value leaves the ancestors and it is zeroed. Its name stays in the
        // blob, unreachable until the record number is reused.
        Propagate(_parent[node], RollupOf(node), sign: -1);
        if (_idLow is not null)
        {
            // Unindexed while the id is still stored, since the probe starts from the stored id's
            // hash.
            UnindexFileId(node);
            SetFileId(node, Usn.FileId128.None);
        }
        ResetRollup(node);

        _flags[node] = RecordFlags.None;
        _parent[node] = NoNode;
        _logicalBytes[node] = 0;
        _allocatedBytes[node] = 0;
        _lastWrite[node] = 0;
        _hardLinks[node] = 0;
        if (_securityId is not null) _securityId[node] = 0;
        if (NamesInterned) _nameOffset[node] = -1; else _nameLength[node] = 0;
        _linksStale = true;
    }

    /// <summary>Adds a record's own contents to its ancestors' roll-ups; +1 arrival, -1 departure. No-op past the root or at a root.</summary>
    void Propagate(int startNode, Rollup delta, int sign)
    {
        // A zero delta skips the climb entirely.
        if (delta == default) return;
        long logical = delta.Logical * sign;
        long allocated = delta.Allocated * sign;
        int files = delta.Files * sign;
        int directories = delta.Directories * sign;

        int node = startNode;
        // Capped at 512 levels, so a parent cycle cannot loop forever.
        for (int guard = 0; guard < 512; guard++)
        {
            if (node == NoNode || (uint)node >= (uint)Capacity) return;
            int slot = _rollupSlot is null ? NoNode : _rollupSlot[node];
            if (slot >= 0)
            {
                _rollLogical[slot] += logical;
                _rollAllocated[slot] += allocated;
                _rollFiles[slot] += files;
                _rollDirectories[slot] += directories;
            }
            int parent = _parent[node];
            if (parent == node) return;
            if (parent == NoNode || (uint)parent >= (uint)Capacity) return;
            // The climb stops at a dead parent, matching how BuildRollups treats a node under one
            // as a root.
            if (!IsLive(parent)) return;
            node = parent;
        }
    }

    // --- Small mutations -----------------------------------------------------------------

    void UpdateIdentityKeepingName(int node, int parent, RecordFlags flags, long lastWrite, ushort hardLinks)
    {
        _parent[node] = parent;
        _flags[node] = flags;
        _lastWrite[node] = lastWrite;
        _hardLinks[node] = hardLinks;
    }

    void AddToOwnRollup(int node, long logical, long allocated, int files, int directories)
    {
        int slot = _rollupSlot is null ? NoNode : _rollupSlot[node];
        if (slot < 0) return;   // a file keeps no roll-up of its own
        _rollLogical[slot] += logical;
        _rollAllocated[slot] += allocated;
        _rollFiles[slot] += files;
        _rollDirectories[slot] += directories;
    }

    void EnsureRollupSlot(int node)
    {
        // A node that already has a slot keeps it, with its totals.
        if (_rollupSlot is null || _rollupSlot[node] >= 0) return;
        if (_rollupCount == _rollLogical.Length)
        {
            // Grows by doubling with a floor of 1024, so slots can be added even when the arrays
            // are still empty.
            int capacity = Math.Max(1024, _rollLogical.Length * 2);
            Array.Resize(ref _rollLogical, capacity);
            Array.Resize(ref _rollAllocated, capacity);
            Array.Resize(ref _rollFiles, capacity);
            Array.Resize(ref _rollDirectories, capacity);
            Array.Resize(ref _rollReclaimable, capacity);
            Array.Resize(ref _rollNewest, capacity);
        }
        // Slots are never given back; a detached directory keeps its slot, reset to zero.
        int slot = _rollupCount++;
        _rollupSlot[node] = slot;
        _rollLogical[slot] = 0; _rollAllocated[slot] = 0;
        _rollFiles[slot] = 0; _rollDirectories[slot] = 0;
        if (slot < _rollReclaimable.Length) _rollReclaimable[slot] = 0;
        if (slot < _rollNewest.Length) _rollNewest[slot] = 0;
    }

    void ResetRollup(int node)
    {
        int slot = _rollupSlot is null ? NoNode : _rollupSlot[node];
        if (slot < 0) return;
        _rollLogical[slot] = 0; _rollAllocated[slot] = 0;
        _rollFiles[slot] = 0; _rollDirectories[slot] = 0;
        if (slot < _rollReclaimable.Length) _rollReclaimable[slot] = 0;
        if (slot < _rollNewest.Length) _rollNewest[slot] = 0;
    }

    public bool LinksStale => _linksStale;

    public void EnsureLinks()
    {
        // Rebuilt whenever missing or marked stale by Apply or Detach.
        if (_firstChild is null || _linksStale) BuildLinks();
    }

    /// <summary>
    /// Follows a list of names down from a node, each step to the live child of that name.
    /// </summary>
    /// <param name="from">The node the components are resolved relative to.</param>
    /// <returns>The node, or <see cref="NoNode"/> where a name along the way isn't there.</returns>
    public int ResolveNames(int from, IReadOnlyList<string> names)
    {
        EnsureLinks();
        int node = from;
        foreach (string name in names)
        {
            // Empty components are skipped, so doubled separators resolve the same as single ones.
            if (name.Length == 0) continue;
            int found = NoNode;
            for (int child = FirstChild(node); child != NoNode; child = NextSibling(child))
                // ASCII-folded, both sides, to match Win32 file-system behaviour.
                if (InUse(child) && NameEquals(child, name, ignoreCase: true)) { found = child; break; }
            if (found == NoNode) return NoNode;
            node = found;
        }
        return node;
    }

    /// <summary>
    /// Removes a file, or a directory and everything below it, as if the record had stopped
    /// existing. Their bytes leave every ancestor's roll-up, which is what deleting an item changes the
    /// totals above it by.
    /// </summary>
    /// <returns>How many records were removed.</returns>
    public int Forget(int node)
    {
        if ((uint)node >= (uint)Capacity || !IsLive(node)) return 0;
        // Counts only what this call removes; a dead or out-of-range node removes nothing.
        int removed = 0;
        if (IsDirectory(node))
        {
            EnsureLinks();
            var stack = new Stack<int>();
            var order = new List<int>();
            stack.Push(node);
            while (stack.Count > 0)
            {
                int current = stack.Pop();
                order.Add(current);
                for (int child = FirstChild(current); child != NoNode; child = NextSibling(child))
                    if (IsLive(child)) stack.Push(child);
            }
            // Children before the directory itself: Detach propagates each record's own
            // row through the ancestors.
            for (int i = order.Count - 1; i >= 1; i--) { Detach(order[i]); removed++; }
        }
        Detach(node);
        return removed + 1;
    }

    /// <summary>Forgets many nodes in one pass and one tree walk. Nodes that are already gone
    /// are skipped. Returns how many records went.</summary>
    public int ForgetMany(IReadOnlyList<int> nodes)
    {
        EnsureLinks();
        var detach = new List<int>();
        var stack = new Stack<int>();
        foreach (int node in nodes)
        {
            // A node already gone is skipped; one listed again by another node's walk is
            // detached once, below.
            if ((uint)node >= (uint)Capacity || !IsLive(node)) continue;
            if (!IsDirectory(node)) { detach.Add(node); continue; }
            stack.Push(node);
            while (stack.Count > 0)
            {
                int current = stack.Pop();
                detach.Add(current);
                for (int child = FirstChild(current); child != NoNode; child = NextSibling(child))
                    if (IsLive(child)) stack.Push(child);
            }
        }
        // Children before their parents, for the same reason Forget's walk is reversed.
        int removed = 0;
        for (int i = detach.Count - 1; i >= 0; i--)
            if (IsLive(detach[i])) { Detach(detach[i]); removed++; }
        return removed;
    }

    public long RollupBytesResident => (_rollupSlot?.ResidentBytes(4) ?? 0)
        + _rollLogical.Length * 8L + _rollAllocated.Length * 8L
        + _rollFiles.Length * 4L + _rollDirectories.Length * 4L
        + _rollReclaimable.Length * 8L + _rollNewest.Length * 8L;

    // --- Name interning -------------------------------------------------------------------
    //
    // Once the scan is done, names move from the per-thread blobs into one table of distinct
    // names, and each node's offset column holds an id into it. The length and writer
    // columns are released.

    Segmented<byte>? _internBlob;
    int _internUsed;
    const int InternBlocks = 2047;
    int _internCount;

    public bool NamesInterned { get; private set; }

    public void InternNames()
    {
        if (NamesInterned) return;
        // Sized to 65,536 buckets up front; Intern doubles the table when it passes about 86%
        // load.
        Reserve(NodeBlockSize);
        _internBlob = new Segmented<byte>(InternBlocks, blockShift: NameShift);
        _internUsed = 0;

        var ids = new int[Capacity];
        for (int node = 0; node < Capacity; node++)
        {
            // Records with a zero flag byte never existed, so they read as unnamed.
            if ((byte)_flags[node] == 0) { ids[node] = -1; continue; }
            int length = _nameLength[node];
            // -1 marks no name; NameUtf8 and NameIsEmpty read any negative id as empty.
            if (length == 0) { ids[node] = -1; continue; }
            var blob = _nameBlobs[_nameWriter[node]];
            ids[node] = blob is null ? -1 : Intern(blob.Slice(_nameOffset[node], length));
        }

        for (int writer = 0; writer < MaxWriters; writer++)
        {
            _nameBlobs[writer] = null;
            _nameBlobUsed[writer] = 0;
        }
        // Ids go into the offset column only after every name was read from the blobs, since the
        // old offsets were needed to read them.
        for (int node = 0; node < Capacity; node++)
            _nameOffset[node] = ids[node];

        // Set before the columns are freed, so readers after this point read ids, not lengths.
        NamesInterned = true;
        _nameLength.Free();
        _nameWriter.Free();
        // Trimmed to the distinct count; a later Intern grows them again by doubling.
        Array.Resize(ref _internStart, _internCount);
        Array.Resize(ref _internLength, _internCount);
    }

    int Intern(ReadOnlySpan<byte> name)
    {
        // Truncated to what the ushort length column can hold.
        if (name.Length > ushort.MaxValue) name = name[..ushort.MaxValue];

        int mask = _internBuckets.Length - 1;
        int slot = (int)Fingerprint(name) & mask;
        while (true)
        {
            int stored = _internBuckets[slot];
            // Bucket value 0 means empty, so ids are stored one-based.
            if (stored == 0) break;
            int existing = stored - 1;
            // A fingerprint collision is told apart by comparing the full bytes.
            if (NameOfId(existing).SequenceEqual(name)) return existing;
            slot = (slot + 1) & mask;
        }

        if (_internCount == _internStart.Length)
        {
            int size = Math.Max(1024, _internStart.Length * 2);
            Array.Resize(ref _internStart, size);
            Array.Resize(ref _internLength, size);
        }

        // Like the name blobs, a name never straddles a block.
        var blob = _internBlob!;
        int room = blob.BlockSize - (_internUsed & blob.BlockMask);
        // As in WriteName, the rest of a block too short for the name is skipped.
        if (name.Length > room) _internUsed += room;
        if ((long)_internUsed + name.Length > (long)InternBlocks * blob.BlockSize)
            throw new InvalidOperationException(
                $"Interned names would exceed {InternBlocks} MB. This should be unreachable — " +
                "it needs more distinct names than the store can hold nodes.");
        blob.Add(_internUsed >> blob.BlockShift);
        name.CopyTo(blob.Slice(_internUsed, name.Length));

        int id = _internCount++;
        _internStart[id] = _internUsed;
        _internLength[id] = (ushort)name.Length;
        _internUsed += name.Length;
        // Written into the empty slot the probe stopped at, before any rehash.
        _internBuckets[slot] = id + 1;
        // Rehashes when count passes six sevenths of the buckets; e.g. 65,536 buckets double at
        // 56,174 names.
        if (_internCount * 7 > _internBuckets.Length * 6) Reserve(_internBuckets.Length * 2);
        return id;
    }

    void Reserve(int buckets)
    {
        var grown = new int[buckets];
        int mask = buckets - 1;
        for (int id = 0; id < _internCount; id++)
        {
            int slot = (int)Fingerprint(NameOfId(id)) & mask;
            while (grown[slot] != 0) slot = (slot + 1) & mask;
            grown[slot] = id + 1;       // 0 is empty, so ids are stored one-based
        }
        _internBuckets = grown;
    }

    /// <summary>One interned name's UTF-8 bytes.</summary>
    ReadOnlySpan<byte> NameOfId(int id) => _internBlob!.Slice(_internStart[id], _internLength[id]);

    int[] _internStart = [];
    ushort[] _internLength = [];
    int[] _internBuckets = [];

    static uint Fingerprint(ReadOnlySpan<byte> name)
    {
        ulong hash = 14695981039346656037UL;
        foreach (byte b in name) unchecked { hash = (hash ^ b) * 1099511628211UL; }
        // Folds the 64-bit FNV-1a hash into 32 bits by XORing its halves.
        return (uint)(hash ^ (hash >> 32));
    }

    void InternName(int node, ReadOnlySpan<char> name)
    {
        if (name.IsEmpty) { _nameOffset[node] = -1; return; }

        // Short names encode on the stack.
        Span<byte> encoded = name.Length <= 256 ? stackalloc byte[name.Length * 3] : new byte[name.Length * 3];
        int written = Encode(name, encoded);
        _nameOffset[node] = Intern(encoded[..written]);
    }

    long InternBytesResident => (_internBlob?.ResidentBytes(1) ?? 0)
        + _internStart.Length * 4L + _internLength.Length * 2L + _internBuckets.Length * 4L;

    /// <summary>Distinct names interned so far — what the panel logs beside the memory its release returned.</summary>
    public int DistinctNames => _internCount;

    // --- Security IDs ---------------------------------------------------------------------
    //
    // One column, allocated only when asked for.

    Segmented<uint>? _securityId;
    public bool HasSecurityIds => _securityId is not null;

    public uint SecurityId(int node)
        => _securityId is not null && (uint)node < (uint)Capacity ? _securityId[node] : 0;

    public void SetSecurityId(int node, uint id)
    {
        if (_securityId is not null) _securityId[node] = id;
    }

    public long SecurityIdBytesResident => _securityId?.ResidentBytes(4) ?? 0;

    /// <summary>
    /// Allocates the column for every node at once, so the parse threads never have to.
    /// </summary>
    public void EnableSecurityIds()
    {
        lock (_growth)
        {
            if (_securityId is not null) return;
            var column = new Segmented<uint>(MaxBlocks, blockShift: NodeShift);
            // Sized under the growth lock so Reach adds later blocks to this column too.
            int blocks = _capacity >> NodeShift;
            for (int block = 0; block < blocks; block++) column.Add(block);
            _securityId = column;  // last, like the file-id columns: what tests for the flag is set after everything else
        }
    }
}
