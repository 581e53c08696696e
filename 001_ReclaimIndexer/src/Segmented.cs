namespace Reclaim.Indexer;

/// <summary>
/// A node-indexed array that grows block by block instead of all at once.
/// </summary>
/// <remarks>
/// Blocks are <c>1 &lt;&lt; blockShift</c> slots each and are allocated by
/// <see cref="Add"/> or <see cref="Grow"/>, so the footprint tracks the
/// highest slot in use rather than the worst case. Reading a slot whose block
/// does not exist yet returns the fill value; writing one requires the block
/// to exist.
/// </remarks>
internal sealed class Segmented<T>
{
    /// <summary>Default block size: 1,048,576 slots per block.</summary>
    public const int DefaultShift = 20;

    private readonly T[]?[] _blocks;
    private readonly T _fill;
    private readonly bool _prefill;
    private int _allocated;

    public int BlockShift { get; }

    public int BlockSize { get; }

    public int BlockMask { get; }

    public Segmented(
        int maxBlocks,
        T fill = default!,
        int blockShift = DefaultShift)
    {
        _blocks = new T[maxBlocks][];
        _fill = fill;
        // Prefill is needed only when the fill value differs from default(T). A fresh CLR array is
        // already all default, so skipping it saves the fill of each block.
        _prefill = !EqualityComparer<T>.Default.Equals(fill, default!);
        BlockShift = blockShift;
        BlockSize = 1 << blockShift;
        BlockMask = BlockSize - 1;
    }

    public T this[int node]
    {
        get
        {
            var block = _blocks[node >> BlockShift];
            if (block is null)
            {
                return _fill;
            }

            return block[node & BlockMask];
        }
        set
        {
            var block = _blocks[node >> BlockShift];
            // There is no null check here. Writing to a slot whose block was never added throws
            // NullReferenceException, so callers must Grow or Add first.
            block![node & BlockMask] = value;
        }
    }

    /// <summary>
    /// Create a block if one doesn't exist.
    /// </summary>
    /// <param name="block">The block to create, if one doesn't exist in the index.</param>
    public void Add(int block)
    {
        if (_blocks[block] is not null)
        {
            return;
        }
        var array = new T[BlockSize];
        if (_prefill)
        {
            array.AsSpan().Fill(_fill);
        }
        // The block is fully filled before it is published, so a reader never sees a block with
        // unfilled slots.
        Volatile.Write(ref _blocks[block], array);
        // _allocated only rises here. It counts up to the highest added block, so Length and
        // ResidentBytes include any gaps below it. For example, adding only block 3 with shift 16
        // gives 4 * 65,536 slots.
        if (block >= _allocated)
        {
            Volatile.Write(ref _allocated, block + 1);
        }
    }

    /// <summary>Indexable length.</summary>
    public long Length => (long)Volatile.Read(in _allocated) * BlockSize;

    /// <summary>Grow the array to at least <paramref name="node"/>.</summary>
    public void Grow(int node)
    {
        var final = node >> BlockShift;
        for (var i = 0; i <= final; ++i)
        {
            Add(i); // noop if it existed.
        }
    }

    /// <summary>Return a span over the array, or an empty span if the block does not exist.</summary>
    public Span<T> Slice(int start, int length)
    {
        var block = _blocks[start >> BlockShift];

        if (block is null)
        {
            // A missing block gives an empty span rather than a span of fill values. The caller
            // gets length 0, not the length it asked for.
            return default;
        }
        return block.AsSpan(start & BlockMask, length);
    }

    /// <summary>Free all blocks.</summary>
    public void Free()
    {
        for (var i = 0; i < _blocks.Length; ++i)
        {
            Volatile.Write(ref _blocks[i], null);
        }
        Volatile.Write(ref _allocated, 0);
    }

    public long ResidentBytes(int elementSize) => Length * elementSize;
}
