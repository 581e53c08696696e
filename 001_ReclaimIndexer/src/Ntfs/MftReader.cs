using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;
using Reclaim.Indexer.Native;
using ReclaimWin32 = Reclaim.Indexer.Native.Win32;

namespace Reclaim.Indexer.Ntfs;

/// <summary>
/// Orchestrates the full acquisition pipeline:
///
///   1. Read the boot sector and resolve the layout of <c>$MFT</c>.
///   2. Coalesce its data runs into a cluster extent map.
///   3. Partition the extents into <see cref="ChunkBytes"/> reads
///      (optionally dropping chunks whose record-bitmap bits are clear).
///   4. Fan those reads across parallel reader tasks.
///   5. Parse records as they arrive on <c>threads</c> tasks, depositing
///      results into the <see cref="NodeStore"/>.
/// </summary>
public sealed class MftReader
{
    /// <summary>
    /// Records below this number are counted as metafiles. Their space goes to metafile totals
    /// instead of user data.
    /// </summary>
    public const uint FirstUserRecord = 16;

    /// <summary>
    /// Size of one MFT read request.
    ///
    /// Large sequential reads are markedly faster than small ones because
    /// they amortize per-request overhead across more sectors and give the
    /// I/O scheduler something it can merge.
    /// </summary>
    private const int ChunkBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Reads and parses the complete MFT using up to
    /// <paramref name="threads"/> parallel readers.
    /// </summary>
    public static MftScanResult Scan(
        char driveLetter,
        int? threads = null,
        int? ioDepth = null,
        Action<long, long>? progress = null,
        bool useRecordBitmap = true,
        Action<NodeStore>? storeReady = null)
    {
        var total = Stopwatch.StartNew();
        var setup = Stopwatch.StartNew();

        using var volume = ReclaimWin32.OpenVolume(driveLetter);

        var bootBytes = new byte[4096];
        ReadExact(volume, bootBytes, 0);
        var boot = NtfsBootSector.Parse(bootBytes);
        var recordSize = boot.BytesPerFileRecord;

        // ------------------------------------------------------------------
        // Bootstrap: resolve the MFT's own layout (its data runs, logical
        // size and record bitmap).
        // ------------------------------------------------------------------
        var bootstrap = MftBootstrap.Resolve(
            volume, boot,
            (buffer, offset) => ReadExact(volume, buffer, offset));
        var runs = bootstrap.Runs;
        var mftLogicalBytes = bootstrap.LogicalBytes;
        var diag = new ScanDiagnostics
        {
            MftExtensionRecordsFollowed = bootstrap.ExtensionRecordsFollowed,
            RunCoverageShortfallBytes = bootstrap.ShortfallBytes,
        };

        // An implausible record count means the bootstrap produced garbage;
        // treat it as a hard failure.
        var recordsTotal = mftLogicalBytes / recordSize;
        // The store is indexed by int, so the record count must fit in an int. A zero count means
        // there is nothing to index.
        if (recordsTotal <= 0 || recordsTotal > int.MaxValue)
        {
            throw new VolumeGeometryException(
                $"Implausible MFT record count: {recordsTotal}.");
        }

        // The store is sized from the logical record count, so every slot index below recordsTotal
        // is valid.
        var store = new NodeStore((int)recordsTotal);
        store.EnableSecurityIds();
        // Expose the store to the caller as soon as it exists.
        storeReady?.Invoke(store);

        // ------------------------------------------------------------------
        // Plan the reads.
        // ------------------------------------------------------------------
        var fragmentCount = runs.Count;
        var coalesced = Coalesce(runs);
        var bitmap = useRecordBitmap ? bootstrap.RecordBitmap : null;
        var reads = PlanReads(
            coalesced, boot, mftLogicalBytes, bitmap,
            out var skippedReads, out var skippedBytes);

        // By default the parser width is the physical core count capped at 8. Either way it is
        // held to 1..32.
        var width = Math.Clamp(
            threads ?? Math.Min(MachineInfo.Collect().PhysicalCores, 8), 1, 32);
        // I/O depth defaults to the parser width. It sets the number of readers, the queue
        // capacity and part of the buffer pool.
        var depth = Math.Clamp(ioDepth ?? width, 1, 64);
        var chunkLimit = ChunkBytes;

        // ------------------------------------------------------------------
        // Workers. Each pulls finished chunks off a bounded queue and
        // parses them into its OWN counters and deferral lists, so the
        // parse phase needs no locks around worker state. Deferrals
        // (extension byte folds and names) are replayed after all
        // workers have finished.
        //
        // Queue buffers are recycled through the bag; parsing reads each
        // buffer in place and hands it back.
        // ------------------------------------------------------------------
        var workers = new ChunkWorker[width];
        for (var i = 0; i < width; i++)
            workers[i] = new ChunkWorker(store.CreateWriter());

        var buffers = new ConcurrentBag<byte[]>();
        // The pool is only a starting supply. When it is empty, a reader allocates a fresh buffer,
        // and parsers add every buffer back, so the bag can grow past this count.
        for (var i = 0; i < depth + width + 2; i++)
            buffers.Add(new byte[chunkLimit]);

        var queue = Channel.CreateBounded<ReadyChunk>(new BoundedChannelOptions(depth)
        {
            SingleReader = false,
            SingleWriter = false,
        });
        setup.Stop();

        var parallel = Stopwatch.StartNew();
        long readTicks = 0;
        // Starting at -1 makes the first Interlocked.Increment hand out index 0. Each read index
        // is claimed by exactly one reader.
        var nextRead = -1;

        var readTasks = new Task[depth];
        for (var i = 0; i < depth; i++)
        {
            readTasks[i] = Task.Run(async () =>
            {
                while (true)
                {
                    var index = Interlocked.Increment(ref nextRead);
                    if (index >= reads.Count) break;
                    var plan = reads[index];

                    if (!buffers.TryTake(out var buffer))
                        buffer = new byte[chunkLimit];

                    var t = Stopwatch.GetTimestamp();
                    var got = ReadExact(
                        volume, buffer.AsSpan(0, (int)plan.Length), plan.DiskOffset);
                    Interlocked.Add(ref readTicks, Stopwatch.GetTimestamp() - t);

                    // WriteAsync waits while the queue holds depth chunks. This stops readers from
                    // running ahead of the parsers.
                    await queue.Writer.WriteAsync(new ReadyChunk(buffer, plan, got), default);
                    progress?.Invoke(index + 1, reads.Count);
                }
            });
        }

        // The writer is completed only after every reader has finished, faulted or not. That lets
        // ReadAllAsync in the parsers end once the queue drains.
        var finisher = Task.Run(async () =>
        {
            try
            {
                await Task.WhenAll(readTasks);
            }
            finally
            {
                queue.Writer.Complete();
            }
        });

        var parseTasks = new Task[width];
        for (var i = 0; i < width; i++)
        {
            var worker = workers[i];
            parseTasks[i] = Task.Run(async () =>
            {
                await foreach (var chunk in queue.Reader.ReadAllAsync())
                {
                    ParseChunk(
                        boot, store, chunk, worker, mftLogicalBytes, recordsTotal);
                    // The buffer goes back to the pool only after parsing, because the parsed
                    // record spans point into it.
                    buffers.Add(chunk.Buffer);
                }
            });
        }

        // Parsers are awaited first, and then the finisher is awaited so that any reader fault is
        // rethrown here.
        Task.WaitAll(parseTasks);
        finisher.GetAwaiter().GetResult();

        parallel.Stop();

        // ------------------------------------------------------------------
        // Finalize: replay each worker's deferrals (extension byte folds,
        // then names), then compact the name buffers.
        // ------------------------------------------------------------------
        var finalize = Stopwatch.StartNew();

        // Extension folds run only after every worker has finished. This ensures the base records'
        // own bytes are already in the store.
        foreach (var worker in workers)
        {
            foreach (var (target, deferredLogical, dataAllocated) in worker.Deferred)
            {
                store.AddBytes((int)target, deferredLogical, dataAllocated);
            }
        }

        // Names carried by extension records are adopted only where the
        // store accepts them; every adoption is counted.
        var namesAdopted = 0L;
        foreach (var worker in workers)
        {
            foreach (var (target, leaf, parentRn) in worker.DeferredNames)
            {
                // Adoption is counted only when the store accepts the name.
                if (store.AdoptIdentity(worker.WriterId, (int)target, (int)parentRn, leaf))
                    namesAdopted++;
            }
        }
        diag.NamesAdopted = namesAdopted;

        // ------------------------------------------------------------------
        // Aggregate worker totals.
        // ------------------------------------------------------------------
        long bytesRead = 0, inUse = 0, files = 0, dirs = 0;
        long dataLogical = 0, dataAlloc = 0, adsAlloc = 0, idxAlloc = 0;
        long metaRecords = 0, metaAlloc = 0;
        // Read time is summed across concurrent readers, so it can exceed the wall-clock time of
        // the parallel phase.
        var waitSeconds = Stopwatch.GetElapsedTime(0, readTicks).TotalSeconds;
        double parseSeconds = 0;
        double slowest = 0;

        foreach (var worker in workers)
        {
            bytesRead += worker.BytesRead;
            inUse += worker.RecordsInUse;
            files += worker.Files;
            dirs += worker.Directories;
            dataLogical += worker.DataLogical;
            dataAlloc += worker.DataAllocated;
            adsAlloc += worker.AdsAllocated;
            idxAlloc += worker.IndexAllocated;
            metaRecords += worker.MetafileRecords;
            metaAlloc += worker.MetafileAllocated;

            slowest = Math.Max(slowest, worker.ParseSeconds);
            parseSeconds += worker.ParseSeconds;

            diag.NotFileRecords += worker.NotFileRecords;
            diag.BadFixups += worker.BadFixups;
            diag.BadFixupsInUse += worker.BadFixupsInUse;
            diag.CorruptRecords += worker.CorruptRecords;
            diag.FirstBadFixup ??= worker.FirstBadFixup;
            diag.Malformed += worker.Malformed;
            diag.Deleted += worker.Deleted;
            diag.ExtensionRecords += worker.ExtensionRecords;
            diag.AttributeListRecords += worker.AttributeListRecords;
            diag.OutOfRange += worker.OutOfRange;
            diag.MissingParent += worker.MissingParent;
            diag.RecordNumberMismatch += worker.RecordNumberMismatch;
        }

        // Names adopted from extension records supply parents that base records had lacked, so
        // they are taken off the missing count. The count is clamped so it never goes below zero.
        diag.MissingParent = Math.Max(0, diag.MissingParent - namesAdopted);

        // ------------------------------------------------------------------
        // Compact the name buffers. Per-writer reservations may extend past
        // where surviving names landed; without this the finished buffer
        // stays padded.
        // ------------------------------------------------------------------
        store.CompactNameBuffers();

        finalize.Stop();
        total.Stop();

        var storageTimer = Stopwatch.StartNew();
        var storage = StorageInfo.Query(volume);
        storageTimer.Stop();

        var wait = TimeSpan.FromSeconds(waitSeconds);
        var parse = TimeSpan.FromSeconds(parseSeconds);

        return new MftScanResult
        {
            Boot = boot,
            Store = store,
            DriveLetter = driveLetter,
            RecordsTotal = recordsTotal,
            RecordsInUse = inUse,
            Files = files,
            Directories = dirs,
            DataLogicalBytes = dataLogical,
            DataAllocatedBytes = dataAlloc,
            AdsAllocatedBytes = adsAlloc,
            IndexAllocatedBytes = idxAlloc,
            MetafileRecords = metaRecords,
            MetafileAllocatedBytes = metaAlloc,
            MftBytesRead = bytesRead,
            MftRuns = runs,
            Parallelism = width,
            IoDepth = depth,
            Storage = storage,
            StorageQueryElapsed = storageTimer.Elapsed,
            SetupElapsed = setup.Elapsed,
            MftFragments = fragmentCount,
            MftFragmentsCoalesced = coalesced.Count,
            ReadCount = reads.Count,
            ReadsSkipped = skippedReads,
            BytesSkipped = skippedBytes,
            RecordBitmapUsed = bitmap is not null,
            FinalizeElapsed = finalize.Elapsed,
            ParallelPhaseElapsed = parallel.Elapsed,
            SlowestThreadSeconds = slowest,
            Diagnostics = diag,
            ReadWaitElapsed = wait,
            ParseElapsed = parse,
            TotalElapsed = total.Elapsed,
        };
    }

    private readonly record struct ReadyChunk(
        byte[] Buffer, ReadPlan Plan, int Length);

    /// <summary>
    /// Each worker is used by one parse task only, so its counters are plain fields updated without
    /// synchronization.
    /// </summary>
    private sealed class ChunkWorker(int writerId)
    {
        public readonly int WriterId = writerId;
        public ParseContext? Context;
        // Deferrals carried out of the parallel phase and replayed
        // in finalize (extension byte folds; names).
        public readonly List<(uint Target, long DataLogical, long DataAllocated)> Deferred = [];
        public readonly List<(uint Target, string Leaf, uint ParentRn)> DeferredNames = [];

        public long BytesRead;
        public long RecordsInUse, Files, Directories;
        public long MetafileRecords, MetafileAllocated;
        public long DataLogical, DataAllocated, AdsAllocated, IndexAllocated;

        public long NotFileRecords, BadFixups, Malformed, Deleted;
        public long ExtensionRecords, BadFixupsInUse;
        public long CorruptRecords;
        public long AttributeListRecords, OutOfRange, MissingParent, RecordNumberMismatch;

        public double ParseSeconds;
        public string? FirstBadFixup;
    }

    // ------------------------------------------------------------------
    // Parsing one chunk.
    // ------------------------------------------------------------------

    private static void ParseChunk(
        NtfsBootSector boot,
        NodeStore store,
        ReadyChunk chunk,
        ChunkWorker worker,
        long mftLogicalBytes,
        long recordsTotal)
    {
        var recordSize = boot.BytesPerFileRecord;
        var plan = chunk.Plan;
        var got = chunk.Length;
        worker.BytesRead += got;

        // Each worker creates its own context on first use, so parsers share no context state.
        worker.Context ??= new ParseContext
        {
            BytesPerSector = boot.BytesPerSector,
            BytesPerCluster = boot.BytesPerCluster,
        };

        var parseTimer = Stopwatch.GetTimestamp();

        // Only whole records inside the bytes actually read are parsed. A short read drops the
        // trailing partial record.
        for (var offset = 0; offset + recordSize <= got; offset += recordSize)
        {
            var recordByteOffset = plan.MftOffset + offset;
            // Reads are rounded up to whole sectors, so a chunk can extend past the MFT's logical
            // end. Records beyond that end are not parsed.
            if (recordByteOffset >= mftLogicalBytes) break;

            // Record numbers come from the byte position in the MFT, not from the chunk. For
            // example, with 1024-byte records, MFT offset 8 MiB plus chunk offset 3072 gives
            // record 8195.
            var recordNumber = (uint)(recordByteOffset / recordSize);
            var record = chunk.Buffer.AsSpan(offset, recordSize);

            // Structural tier: classify the record and apply its fixups.
            var outcome = MftRecordParser.TryParse(record, worker.Context, out var parsed);
            switch (outcome)
            {
                case MftRecordParser.ParseOutcome.NotAFileRecord:
                    worker.NotFileRecords++;
                    continue;

                case MftRecordParser.ParseOutcome.BadFixup:
                    worker.BadFixups++;
                    // The in-use flag is read from a record whose fixups failed. These counts
                    // reflect the header as it was found on disk.
                    if ((parsed.Flags & RecordFlags.InUse) != 0)
                    {
                        worker.BadFixupsInUse++;
                    }
                    // Keep a description of the first fixup fault seen.
                    worker.FirstBadFixup ??= Fixup.Fault(record, boot.BytesPerSector);
                    continue;

                case MftRecordParser.ParseOutcome.Corrupt:
                    worker.CorruptRecords++;
                    continue;

                case MftRecordParser.ParseOutcome.Malformed:
                    worker.Malformed++;
                    continue;
            }

            // A stored record number of zero is not counted as a mismatch. Only a nonzero number
            // that disagrees with the position-derived one is counted.
            if (parsed.RecordNumber != recordNumber && parsed.RecordNumber != 0)
                worker.RecordNumberMismatch++;

            if (!parsed.InUse)
            {
                worker.Deleted++;
                continue;
            }

            // Extension records are folded into their base. Metadata files
            // have an allocated size but deliberately no logical size.
            var target = parsed.IsExtensionRecord
                ? parsed.BaseRecordNumber
                : recordNumber;

            // An extension record's base number comes from disk and may point past the record
            // count. Such a record is counted and dropped so it never indexes outside the store.
            if (target >= recordsTotal)
            {
                worker.OutOfRange++;
                continue;
            }

            var allocated = parsed.DataAllocatedBytes
                          + parsed.AdsAllocatedBytes
                          + parsed.IndexAllocatedBytes;
            // The metafile test uses the target, so an extension of a metafile is also treated as
            // a metafile.
            var metafile = target < FirstUserRecord;

            if (metafile)
            {
                worker.MetafileAllocated += allocated;
            }
            else
            {
                worker.DataLogical += parsed.DataLogicalBytes;
                worker.DataAllocated += parsed.DataAllocatedBytes;
                worker.AdsAllocated += parsed.AdsAllocatedBytes;
                worker.IndexAllocated += parsed.IndexAllocatedBytes;
            }

            if (parsed.IsExtensionRecord)
            {
                worker.ExtensionRecords++;

                // Defer extension bytes and names to finalize, so the base
                // record has been parsed before they are applied to it.
                if (parsed.DataLogicalBytes != 0 || allocated != 0)
                    worker.Deferred.Add((target, parsed.DataLogicalBytes, allocated));

                // A name is deferred only when it has a usable parent inside the MFT and is
                // non-empty.
                if (parsed.ParentRecordNumber != uint.MaxValue
                    && parsed.ParentRecordNumber < (uint)recordsTotal
                    && !parsed.Name.IsEmpty)
                {
                    worker.DeferredNames.Add(
                        (target, parsed.Name.ToString(), parsed.ParentRecordNumber));
                }
                continue;
            }

            store.AddBytes((int)recordNumber, parsed.DataLogicalBytes, allocated);
            worker.RecordsInUse++;

            if (metafile)
                worker.MetafileRecords++;
            else if (parsed.IsDirectory)
                worker.Directories++;
            else
                worker.Files++;

            if ((parsed.Flags & RecordFlags.HasAttributeList) != 0)
                worker.AttributeListRecords++;

            // A record without a parent reference, or with one outside the
            // MFT, keeps its node but gets no parent edge.
            int parentSlot;
            // A parent value of uint.MaxValue means the parser found no parent reference.
            if (parsed.ParentRecordNumber == uint.MaxValue)
            {
                worker.MissingParent++;
                parentSlot = -1;
            }
            else if (parsed.ParentRecordNumber >= recordsTotal)
            {
                worker.OutOfRange++;
                parentSlot = -1;
            }
            else
            {
                parentSlot = (int)parsed.ParentRecordNumber;
            }

            store.SetIdentity(worker.WriterId, (int)recordNumber, parentSlot,
                parsed.Name, parsed.Flags, parsed.LastWriteFileTime,
                parsed.HardLinkCount);
            store.SetSecurityId((int)recordNumber,
                parsed.SecurityId);
        }

        // Only parse time is accumulated here. Queue waits are excluded, so this measures parse
        // cost alone.
        worker.ParseSeconds += Stopwatch.GetElapsedTime(parseTimer).TotalSeconds;
    }

    // ------------------------------------------------------------------
    // Run coalescing & read planning.
    // ------------------------------------------------------------------

    /// <summary>Merges runs that are byte-adjacent on disk.</summary>
    private static List<DataRun> Coalesce(List<DataRun> runs)
    {
        var merged = new List<DataRun>(runs.Count);
        foreach (var run in runs)
        {
            if (merged.Count > 0)
            {
                var last = merged[^1];

                // Runs merge only when the next one begins at the cluster right after the last.
                // For example, LCN 10 with 5 clusters followed by LCN 15 with 3 becomes LCN 10
                // with 8.
                if (!last.IsSparse && !run.IsSparse && last.Lcn + last.ClusterCount == run.Lcn)
                {
                    merged[^1] = last with { ClusterCount = last.ClusterCount + run.ClusterCount };
                    continue;
                }
                // Adjacent holes merge regardless of LCN, since neither occupies disk space.
                if (last.IsSparse && run.IsSparse)
                {
                    merged[^1] = last with { ClusterCount = last.ClusterCount + run.ClusterCount };
                    continue;
                }
            }
            merged.Add(run);
        }
        return merged;
    }

    /// <summary>
    /// Splits the extent map into bounded, sector-aligned reads, skipping
    /// chunks whose records are entirely free when a bitmap is available.
    /// </summary>
    private static List<ReadPlan> PlanReads(
        List<DataRun> runs,
        NtfsBootSector boot,
        long mftLogicalBytes,
        byte[]? recordBitmap,
        out int skippedReads,
        out long skippedBytes)
    {
        var reads = new List<ReadPlan>(256);
        long mftOffset = 0;
        skippedReads = 0;
        skippedBytes = 0;

        foreach (var run in runs)
        {
            var runBytes = run.ClusterCount * boot.BytesPerCluster;

            if (run.IsSparse)
            {
                // A hole inside the MFT is all-zero records: never in use.
                mftOffset += runBytes;
                continue;
            }

            long within = 0;
            while (within < runBytes && mftOffset + within < mftLogicalBytes)
            {
                // Clamp to the chunk size, the rest of the run and the MFT's
                // logical end, then round up to whole sectors.
                var length = Math.Min(ChunkBytes, runBytes - within);
                length = Math.Min(length, mftLogicalBytes - (mftOffset + within));
                // Volume reads must cover whole sectors, so the length is rounded up even past the
                // logical end.
                length = RoundUp(length, boot.BytesPerSector);

                var mftOff = mftOffset + within;

                if (AllRecordsFree(recordBitmap, mftOff, length, boot.BytesPerFileRecord))
                {
                    skippedReads++;
                    skippedBytes += length;
                }
                else
                {
                    reads.Add(new ReadPlan(
                        DiskOffset: run.Lcn * boot.BytesPerCluster + within,
                        Length: length,
                        MftOffset: mftOff));
                }

                within += length;
            }

            // The offset advances by the full run even when reading stopped at the logical end.
            // This keeps later runs' MFT offsets aligned with their position in the extent map.
            mftOffset += runBytes;
        }

        return reads;
    }

    private static bool AllRecordsFree(byte[]? bitmap, long mftOffset, long length, int recordSize)
    {
        if (bitmap is null) return false;

        var firstRecord = mftOffset / recordSize;
        // Subtracting one keeps the last record inside the range. With offset 0 and length 4096 at
        // 1024-byte records, the last record is 3, not 4.
        var lastRecord = (mftOffset + length - 1) / recordSize;

        var firstByte = firstRecord / 8;
        var lastByte = lastRecord / 8;

        // Out-of-range bitmap bytes mean the chunk cannot be judged, so it is read rather than
        // skipped.
        if (firstByte < 0 || lastByte >= bitmap.Length) return false;

        var first = firstRecord % 8;
        // Only whole bitmap bytes are tested. A chunk whose records start or end partway through a
        // byte is always read. A 4 MiB chunk of 1024-byte records covers 4096 records, which is
        // 512 whole bytes.
        if (first != 0) return false;

        var lastEnd = lastRecord % 8 + 1;
        if (lastEnd != 8) return false;

        return bitmap.AsSpan((int)firstByte, (int)(lastByte - firstByte + 1)).IndexOfAnyExcept((byte)0) < 0;
    }

    /// <summary>
    /// Reads until the buffer is full or the volume runs out.
    ///
    /// A single read may legally return fewer bytes than requested,
    /// and the final chunk of a volume is frequently short. Looping here
    /// keeps the rest of the pipeline free of special cases.
    /// </summary>
    internal static int ReadExact(SafeFileHandle handle, byte[] buffer, long offset)
        => ReadExact(handle, buffer.AsSpan(), offset);

    private static int ReadExact(SafeFileHandle handle, Span<byte> buffer, long offset)
    {
        var totalRead = 0;
        while (totalRead < buffer.Length)
        {
            var n = RandomAccess.Read(handle, buffer[totalRead..], offset + totalRead);
            // Zero bytes means the end of the volume. The caller receives the short count instead
            // of an exception.
            if (n == 0) break;
            totalRead += n;
        }

        return totalRead;
    }

    private static int RoundUp(int value, int granularity)
        => (value + granularity - 1) / granularity * granularity;

    private static long RoundUp(long value, int granularity)
        => (value + granularity - 1) / granularity * granularity;

    /// <summary>One planned volume read: volume offset, length, MFT offset.</summary>
    private readonly record struct ReadPlan(long DiskOffset, long Length, long MftOffset);
}
