using System.Diagnostics;
using System.Text;
using Reclaim.Indexer;
using Reclaim.Ipc;
using Native = Reclaim.Indexer.Native;
using Ntfs = Reclaim.Indexer.Ntfs;

namespace Reclaim.Service;

/// <summary>
/// Builds and owns one <see cref="VolumeIndex"/> per volume, and keeps
/// each live index synchronised with its change journal.
///
/// <para>Indexes are built on request (<see cref="Request"/>), not at startup.
/// They are released again (see <see cref="Evict"/>) once a volume has been idle,
/// is no longer present, or the process is over <see cref="MemoryCeilingBytes"/>.
/// A later request for a released volume rebuilds its index.</para>
/// </summary>
public sealed class IndexManager : IAsyncDisposable
{
    private static readonly TimeSpan SyncInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ClassifyInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How long a volume's index is kept with nothing asking about it, before the
    /// memory is given back. What is handed back is the index, rebuilt on the next
    /// request, not the service.
    /// </summary>
    private static readonly TimeSpan IdleBeforeEviction = TimeSpan.FromMinutes(15);

    /// <summary>The longest an idle index is kept, however long it took to build.</summary>
    private static readonly TimeSpan IdleCeiling = TimeSpan.FromHours(12);

    // An index that was slow to build is kept idle for this many times its build time.
    private const double IdleBuildMultiple = 20;

    /// <summary>
    /// How long this index has to sit with nothing asking about it, chosen by what
    /// it cost to build.
    ///
    /// <para>Proportional to the build but never less than <see cref="IdleBeforeEviction"/>,
    /// and capped at <see cref="IdleCeiling"/>, so one that took an hour is not held
    /// for days.</para>
    /// </summary>
    private static TimeSpan IdleFor(VolumeSlot slot)
    {
        // Worked example: a 30 s build gives 600 s, which is raised to the 15 min floor; a 2 min
        // build gives 40 min; a 40 min build gives 800 min, which is capped at 12 h.
        var window = slot.BuildElapsed * IdleBuildMultiple;
        if (window < IdleBeforeEviction)
            window = IdleBeforeEviction;
        return window < IdleCeiling ? window : IdleCeiling;
    }

    /// <summary>
    /// Memory the service will use for indexing, worked out once from the machine
    /// it is on: an eighth of the physical memory, never less than 3 GB and never
    /// more than 32 GB.
    /// </summary>
    private static long ComputeMemoryCeiling()
    {
        // 3 GB and 32 GB. With 64 GB installed the ceiling is 8 GB; with 16 GB an eighth is 2 GB,
        // so the 3 GB floor applies; with 512 GB it is capped at 32 GB.
        const long MinimumBytes = 3L << 30;
        const long MaximumBytes = 32L << 30;

        try
        {
            var total = Native.MachineInfo.Collect().TotalMemoryBytes;
            // A reported total of zero or less is treated like a failed query and gets the floor.
            return total > 0
                ? Math.Clamp(total / 8, MinimumBytes, MaximumBytes)
                : MinimumBytes;
        }
        catch
        {
            return MinimumBytes; // if the machine cannot be asked, fall back to the minimum
        }
    }

    /// <summary>The most this service may use for holding indexes, from
    /// <see cref="ComputeMemoryCeiling"/>.</summary>
    private static readonly long MemoryCeilingBytes = ComputeMemoryCeiling();

    private readonly Dictionary<char, VolumeSlot> _slots = new();
    private readonly Action<string> _log;
    private readonly object _slotsLock = new();
    private readonly CancellationTokenSource _stopping = new();
    private Task? _syncLoop;

    public IndexManager(Action<string> log, bool walkOnly = false)
    {
        _log = log;
        _walkOnly = walkOnly;
    }

    private readonly bool _walkOnly;

    public bool WalkOnly => _walkOnly;

    /// <summary>
    /// Fired after any index finishes a build or is released — from a build thread
    /// or the background sync loop. The host uses it to push the answer to
    /// clients that asked before this index existed.
    /// </summary>
    public Action<char>? OnReindexed { get; set; }

    public void Start()
    {
        // No scan at startup. Indexes are built on request and
        // refreshed by the sync loop once they exist.
        if (_syncLoop is null)
            _syncLoop = Task.Run(SyncLoopAsync);
    }

    public IReadOnlyList<VolumeSlot> Slots
    {
        get { lock (_slotsLock) return _slots.Values.ToList(); }
    }

    public VolumeSlot? Find(char drive)
    {
        lock (_slotsLock) return _slots.GetValueOrDefault(char.ToUpperInvariant(drive));
    }

    private VolumeSlot GetOrAdd(char drive)
    {
        drive = char.ToUpperInvariant(drive);
        lock (_slotsLock)
        {
            if (!_slots.TryGetValue(drive, out var slot))
                _slots[drive] = slot = new VolumeSlot(drive);
            return slot;
        }
    }

    /// <summary>
    /// Make sure an index exists or is being built for a volume — what the query
    /// handlers call. A build already under way is left to finish, and unless
    /// <paramref name="force"/> is set a built index is left as it is. Otherwise
    /// the slot is marked <see cref="IndexState.Building"/> and the build runs
    /// detached from the request.
    /// </summary>
    public VolumeSlot Request(char drive, bool force = false)
    {
        var slot = GetOrAdd(drive);

        // Without the lock two requests could both see a non-Building state and start two builds
        // of the same volume.
        lock (_slotsLock) // check-and-claim is atomic; build runs outside
        {
            if (slot.State == IndexState.Building)
                return slot;

            // A Failed or NotIndexed slot falls through and is rebuilt, so asking again is how a
            // failed volume is retried.
            if (!force && slot.State is IndexState.Ready or IndexState.ReadyNoJournal)
                return slot;

            slot.State = IndexState.Building;
            slot.Message = string.Empty;
            slot.FailureKind = null;
            slot.FailureCause = null;
            slot.FailureDetail = null;
            slot.OsFixMissing = false;
            slot.RecordsDone = 0;
            slot.RecordsTotal = 0;
        }

        // The request thread returns at once with the slot in Building; callers read progress from
        // RecordsDone and RecordsTotal.
        AsService.RunDetached(() => Build(slot));
        return slot;
    }

    private void Build(VolumeSlot slot)
    {
        var sw = Stopwatch.StartNew();

        // A query that races this build is answered from a preview: every store the
        // walk hands over gets a loop of its own (PreviewLoop), stopped as soon as the
        // build lands.
        using var previewing = new CancellationTokenSource();
        var previewLoops = new List<Task>(2);
        try
        {
            _log($"Indexing {slot.Drive}:");
            var volume = VolumeIndex.Open(
                slot.Drive,
                progress: (done, total) => { slot.RecordsDone = done; slot.RecordsTotal = total; },
                storeReady: store =>
                    previewLoops.Add(Task.Run(() => PreviewLoop(slot, store, previewing.Token))),
                walkOnly: _walkOnly);
            sw.Stop();
            // Cancelled here as well as in the finally block, so preview loops stop publishing
            // before the gate is taken and the finished index is swapped in.
            previewing.Cancel();

            // The swap runs under the gate so the sync loop, Classify and Release never see a
            // disposed index or a half-updated slot.
            slot.Gate.Wait();
            try
            {
                // A forced rebuild replaces a live index; the old one is disposed only now, so it
                // stays readable for the whole build.
                slot.Index?.Dispose();
                slot.Index = volume;

                // A volume whose journal could not be read is indexed but flagged:
                // the client shows it as stale rather than presenting a snapshot
                // of unknown age as current.
                slot.State = volume.IsLive
                    ? IndexState.Ready
                    : IndexState.ReadyNoJournal;

                slot.BuildElapsed = sw.Elapsed;
                slot.LastSyncUtc = DateTime.UtcNow;
                // Done and total are set to the same figure, so progress reads 100% once the index
                // is in place.
                slot.RecordsDone = slot.RecordsTotal = volume.Scan.RecordsTotal;
                slot.ResidentBytes = volume.Store.ApproximateBytesResident();

                slot.Preview = null; // the full index takes over
                // Duplicate results belong to the old tree and are dropped with it.
                slot.Duplicates.Forget();

                // Counts the build as an access, so a freshly built index is not judged idle by
                // the next eviction pass.
                slot.Touch();
            }
            finally { slot.Gate.Release(); }

            // Full rebuild changed the tree — answer the client that is waiting on
            // our partial.
            OnReindexed?.Invoke(slot.Drive);

            _log($"{slot.Drive}: indexed — {volume.Scan.RecordsInUse:N0} records in {sw.Elapsed.TotalSeconds:F2} s, {slot.State}");
            if (!string.IsNullOrEmpty(volume.Scan.FellBack))
                _log($"{slot.Drive}: walked rather than read from the table — {volume.Scan.FellBack}");

            // Deliberately last: nothing above waits on it.
            Classify(slot);
        }
        catch (Ntfs.UnsupportedFilesystemException ex)
        {
            // A filesystem the indexer cannot represent. The message already names
            // the volume.
            Fail(slot, ex.Message, ex);
        }
        catch (Exception ex)
        {
            Fail(slot, ex.Message, ex);
        }
        finally
        {
            // Whatever happened — including the build itself failing — the previews
            // read the bare store, so every loop is stopped before this returns.
            previewing.Cancel();
            // The wait is bounded at ten seconds, so a stuck preview loop cannot hold up the build
            // thread for ever; a loop still running after that is left behind.
            try { Task.WaitAll(previewLoops.ToArray(), TimeSpan.FromSeconds(10)); }
            catch (Exception) { /* AggregateException for a loop that faulted — it reported it or finished */ }

            // Strictly after the WaitAll: a loop's final publish could otherwise land
            // after this clear.
            slot.Preview = null;
        }
    }

    /// <summary>
    /// Keeps <see cref="VolumeSlot.Preview"/> current while the slot's build is running,
    /// so a query that races it has something to answer from.
    ///
    /// <para>Cost-proportional cadence: each pass sleeps nine times its own build time,
    /// between a quarter of a second and five seconds.</para>
    /// </summary>
    private void PreviewLoop(VolumeSlot slot, NodeStore store, CancellationToken stop)
    {
        try
        {
            var builder = new PreviewBuilder(store);
            slot.PreviewBuilder = builder;

            while (!stop.IsCancellationRequested)
            {
                // Time the pass itself, so that the sleep below is proportional to
                // what this machine spent on it.
                var sw = Stopwatch.StartNew();
                var built = builder.Build();
                sw.Stop();

                // An empty preview (nothing walked yet at the first tick) is discarded
                // rather than published.
                if (built.Entries.Count > 0 && slot.State == IndexState.Building)
                    slot.Preview = built;

                // Worked example: a 100 ms pass waits 900 ms; a 10 ms pass waits the 250 ms floor;
                // a 1 s pass waits the 5 s ceiling. Slow passes therefore use at most about a
                // tenth of the time.
                var wait = TimeSpan.FromMilliseconds(
                    Math.Clamp(sw.Elapsed.TotalMilliseconds * 9, 250, 5000));
                // Waiting on the token's handle, not sleeping, lets cancellation end the loop at
                // once rather than after the full wait.
                if (stop.WaitHandle.WaitOne(wait))
                    return; // the build landed; its index is the answer now
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A preview is an optimisation: a failure here costs a later query its
            // fast answer, not the index. Say so once, rather than silently.
            _log($"{slot.Drive}: preview stopped — {ex.Message}");
        }
        finally { slot.PreviewBuilder = null; }
    }

    // The lower-level cause of a failure — the innermost exception type, the Windows
    // error or HRESULT when there was one — the stage it happened in, and how far a
    // read had got.
    private static string Cause(Exception? ex, string stage, long records)
    {
        var cause = new StringBuilder();
        var baseEx = ex?.GetBaseException();
        // The innermost type is added only when it differs from the outer one, so a plain
        // exception is not named twice.
        if (baseEx is not null && baseEx.GetType() != ex!.GetType())
            cause.Append($" from {baseEx.GetType().Name}");

        // The Windows error, when there was one.
        foreach (var candidate in new[] { ex, baseEx })
        {
            if (candidate is System.ComponentModel.Win32Exception w)
            { cause.Append($" error={w.NativeErrorCode}"); break; }

            // 0x8007xxxx is a wrapped Win32 error; its low 16 bits are the Windows error code and
            // are reported in that form. For example 0x80070005 gives error=5.
            if (candidate is not null && (candidate.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000))
            { cause.Append($" error={candidate.HResult & 0xFFFF}"); break; }

            // Any other non-zero HRESULT is shown in full, except the 0x8010 facility, which is
            // skipped. The first candidate that matches wins, so the outer exception takes
            // precedence over the inner one.
            if (candidate is not null && candidate.HResult != 0 && (candidate.HResult & unchecked((int)0xFFFF0000)) != unchecked((int)0x80100000))
            { cause.Append($" hresult=0x{candidate.HResult:X8}"); break; }
        }

        cause.Append($" stage={stage}");
        // The record count only means something for a failure during the read; a sync failure
        // leaves it out.
        if (stage == "read")
            cause.Append($" records={records:N0}");

        // What was found wrong with the volume's geometry is the whole diagnosis.
        if (ex is Ntfs.VolumeGeometryException)
            cause.Append($" — {ex.Message}");

        return cause.ToString();
    }

    // Whether memory may be why this failed: an out-of-memory, or the machine at or
    // above the GC's high-memory mark when asked.
    private static bool MemoryIsTheQuestion(Exception? ex)
    {
        if (ex is OutOfMemoryException) return true;
        try
        {
            var gc = GC.GetGCMemoryInfo();
            // A zero threshold means the GC gave no mark, so it is not taken as memory pressure.
            // If the query itself throws, the answer is yes, so the snapshot is still captured.
            return gc.HighMemoryLoadThresholdBytes > 0 && gc.MemoryLoadBytes >= gc.HighMemoryLoadThresholdBytes;
        }
        catch { return true; }
    }

    private void Fail(VolumeSlot slot, string message, Exception? ex = null, string stage = "read")
    {
        slot.Message = message;
        slot.FailureKind = ex?.GetType().Name;
        slot.FailureCause = Cause(ex, stage, slot.RecordsDone);
        slot.FailureDetail = MemoryIsTheQuestion(ex) ? MemorySnapshot() : null;

        // An out-of-memory on a non-NTFS volume, on a Windows build that lacks the
        // servicing fix for it: the message says which update to install.
        if (ex is OutOfMemoryException
            && Native.WindowsServicing.RefsMemoryFixMissing(out var refsCb, out var refsRel)
            && IsNonNtfs(slot.Drive))
        {
            slot.Message = $"{message}  {Native.WindowsServicing.Advice(refsCb, refsRel)}";
            slot.OsFixMissing = true;
        }

        slot.State = IndexState.Failed;

        _log($"{slot.Drive}: {message}");
        _log($"{slot.Drive}: at failure — {slot.FailureKind}{slot.FailureCause}");
        // When the slot kept no snapshot, one is still taken for the log, so every failure logs
        // memory figures.
        _log($"{slot.Drive}: at failure — {slot.FailureDetail ?? MemorySnapshot()}");
        _log($"{slot.Drive}: at failure — {MemoryDetail(ex)}");
        _log($"{slot.Drive}: at failure — {slot.RecordsDone:N0} entries walked");
    }

    /// <summary>
    /// How this process and the machine stood for memory: working set, private bytes,
    /// the GC heap, what the machine has free and what commit is left.
    /// </summary>
    private static string MemorySnapshot()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            var gc = GC.GetGCMemoryInfo();

            long systemFree = 0;
            long commitLeft = 0;
            try
            {
                var machine = Native.MachineInfo.Collect();
                systemFree = machine.AvailableMemoryBytes;
                commitLeft = machine.CommitAvailableBytes;
            }
            catch { /* the machine figures are optional */ }

            var total = gc.TotalAvailableMemoryBytes;
            // Guards against division by zero when the GC reports no available memory.
            string Percent(long value) => total <= 0 ? "?" : $"{value * 100d / total:0.#}%";

            return $"working set {Mb(process.WorkingSet64)}, private {Mb(process.PrivateMemorySize64)}, "
                + $"GC heap {Mb(GC.GetTotalMemory(false))}, GC committed {Mb(gc.TotalCommittedBytes)}, "
                + $"system free {Mb(systemFree)}, commit left {Mb(commitLeft)}, "
                + $"machine load {Percent(gc.MemoryLoadBytes)} of {Mb(total)}, "
                + $"GC high-memory mark {Percent(gc.HighMemoryLoadThresholdBytes)}";
        }
        catch (Exception ex)
        {
            return $"<memory snapshot: {ex.GetType().Name}>";
        }
    }

    /// <summary>
    /// The kernel's view of memory — commit, system cache, pools, process, thread and
    /// handle counts — followed by the exception in full.
    /// </summary>
    private static string MemoryDetail(Exception? ex)
    {
        var detail = new StringBuilder();
        try
        {
            var kernel = Native.KernelMemory.Collect();
            if (kernel is not null)
                detail.Append($"kernel — commit {Mb(kernel.CommitTotalBytes)} of {Mb(kernel.CommitLimitBytes)} "
                    + $"(peak {Mb(kernel.CommitPeakBytes)}), system cache {Mb(kernel.SystemCacheBytes)}, "
                    + $"paged pool {Mb(kernel.PagedPoolBytes)}, nonpaged pool {Mb(kernel.NonPagedPoolBytes)}, "
                    + $"{kernel.ProcessCount:N0} processes, {kernel.ThreadCount:N0} threads, {kernel.HandleCount:N0} handles");
        }
        catch (Exception kernelEx)
        {
            detail.Append($"<kernel memory: {kernelEx.GetType().Name}>");
        }

        if (ex is not null)
            detail.Append(Environment.NewLine).Append(ex);

        return detail.ToString();
    }

    private static string Mb(long bytes) => $"{bytes / 1_048_576d:N0} MB";

    /// <summary>
    /// A drive letter on a ready volume whose filesystem is not NTFS (exFAT, FAT32,
    /// ReFS, …).
    /// </summary>
    private static bool IsNonNtfs(char drive)
    {
        try
        {
            foreach (var v in Native.Volumes.Enumerate(false))
                if (v.Drive == drive && v.IsReady)
                    return !v.Filesystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception){ /* enumeration is diagnostic */ }
        return false;
    }

    /// <summary>
    /// Keeps each live index equal to its volume's recent history, by replaying
    /// the change journal rather than rereading the volume.
    /// </summary>
    private async Task SyncLoopAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            // Cancellation during the delay ends the loop cleanly, not as a fault.
            try { await Task.Delay(SyncInterval, _stopping.Token); }
            catch (OperationCanceledException) { break; }

            foreach (var slot in Slots)
            {
                // Only a volume that is live right now: one still building, or read
                // without its journal, has nothing to replay.
                if (slot.State is not IndexState.Ready || slot.Index is null)
                    continue;

                // Waiting on the gate here means the sync loop never refreshes an index that a
                // build swap or a Release is disposing.
                await slot.Gate.WaitAsync(_stopping.Token);
                try
                {
                    var result = slot.Index.Refresh();
                    slot.LastSyncUtc = DateTime.UtcNow;
                    slot.ChangesApplied += result.Applied;

                    // Links are rebuilt only when the replay changed something, so a quiet volume
                    // costs almost nothing each second.
                    if (result.Applied > 0)
                        slot.Index.Store.EnsureLinks();

                    if (result.Orphaned > 0)
                        _log($"{slot.Drive}: {result.Orphaned:N0} journal entries could not be placed in the tree");

                    if (result.NeedsFullReindex)
                    {
                        // A replay that cannot be applied: the drive is rebuilt below,
                        // and its old index stays readable until the new one lands.
                        slot.State = IndexState.NotIndexed;
                        slot.Message = result.JournalWrapped
                            ? "the change journal wrapped; re-indexing"
                            : result.JournalLost
                                ? "the change journal was removed; re-reading"
                                : "the MFT grew past the index; re-indexing";
                        _log($"{slot.Drive}: {slot.Message}");
                    }
                }
                catch (Exception ex)
                {
                    Fail(slot, $"sync failed: {ex.Message}", ex, "sync");
                }
                finally
                {
                    slot.Gate.Release();
                }

                // Outside the gate: the build runs detached, and Classify takes the
                // slot's gate itself to store its results.
                if (slot.State == IndexState.NotIndexed)
                    Request(slot.Drive);
                else
                    Classify(slot);
            }

            Evict();
        }
    }

    /// <summary>
    /// Classifies the volume's tree, at most once per <see cref="ClassifyInterval"/>
    /// and only when the store has changed since it was last classified. Never waits
    /// for the slot's gate: a volume that is busy is classified on a later pass.
    /// </summary>
    private void Classify(VolumeSlot slot)
    {
        var store = slot.Store;
        if (store is null || !store.HasRollups) return;
        // Generation is compared so an unchanged store is never classified twice.
        if (store.ClassifiedAgainst == store.Generation) return;
        if (DateTime.UtcNow - slot.ClassifiedUtc < ClassifyInterval) return;
        // Wait(0) only tries the gate. A busy gate, for example the build swap or sync holding it,
        // skips this pass instead of blocking the caller.
        if (!slot.Gate.Wait(0)) return;

        try
        {
            // Released or rebuilt while the gate was being taken.
            if (slot.Index is null || store != slot.Store) return;

            slot.Classified = Classification.Run(store, $"{slot.Drive}:\\");
            slot.ClassifiedUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            _log($"{slot.Drive}: classification stopped — {ex.Message}");
        }
        finally { slot.Gate.Release(); }
    }

    /// <summary>
    /// Release indexes that have been idle or whose volume is gone, and — only when
    /// the process is over its ceiling — the least-recently-used ones, always
    /// keeping one.
    /// </summary>
    private void Evict()
    {
        var now = DateTime.UtcNow;

        // Two reasons a volume is released, not one. Idleness waits out a grace
        // period; absence needs no grace at all, because the volume can no longer
        // be asked about.
        var released = false;
        HashSet<char>? onVolume;
        // Only volumes reported ready count as present, so a drive that is still listed but not
        // ready is released at once.
        try { onVolume = new HashSet<char>(Native.Volumes.Enumerate(_walkOnly).Where(v => v.IsReady).Select(v => v.Drive)); }
        catch (Exception  ) { onVolume = null; /* cannot be asked — judge by idleness alone */ }

        foreach (var slot in Slots)
        {
            // Only a volume that holds an index has anything to give back.
            if (slot.Index is not null)
            {
                // A null set means enumeration failed. Then no volume is treated as gone, so a
                // failed query cannot drop every index.
                if (onVolume is not null && !onVolume.Contains(slot.Drive))
                {
                    Release(slot, "the volume is no longer there");
                    released = true;
                    continue;
                }

                var idle = now - slot.LastAccessUtc;
                if (idle >= IdleFor(slot))
                {
                    Release(slot, $"idle for {idle.TotalMinutes:F0} min");
                    released = true;
                }
            }
        }

        // The working-set measure: the process's private bytes, because that is what
        // the service costs the machine — not the sum of the indexes' own estimates.
        var held = Slots.Where(s => s.Index is not null).ToList();
        var residentTotal = held.Sum(s => s.ResidentBytes);
        // Nothing is charged, so there is nothing to scale against and nothing to release for
        // memory.
        if (residentTotal == 0)
        {
            if (released) ReturnMemory();
            return;
        }

        var footprint = Footprint();
        // Scaling the charged sizes by the same factor keeps the comparison in
        // one unit across the two times it is made this tick.
        var factor = footprint > residentTotal ? (double)footprint / residentTotal : 1.0;
        // If private bytes cannot be read (0), the charged sizes are used instead.
        var total = footprint > 0 ? footprint : residentTotal;
        if (total <= MemoryCeilingBytes)
        {
            if (released) ReturnMemory();
            return;
        }

        // One slot must stay held: released here it would be rebuilt by the
        // next request for it.
        var lru = held.OrderBy(s => s.LastAccessUtc).ToList();
        var remaining = lru.Count;
        foreach (var slot in lru)
        {
            if (total <= MemoryCeilingBytes) break;
            if (remaining <= 1) break;
            // The total is an estimate and is not re-measured between releases.
            total -= (long)(slot.ResidentBytes * factor);
            remaining--;
            released = true;
            Release(slot, $"over the {MemoryCeilingBytes / (1L << 30)} GB ceiling");
        }

        // A GC decommits freed heap only opportunistically; collecting here is what
        // gives the released indexes' memory back.
        if (released)
            ReturnMemory();
    }

    /// <summary>The process's private bytes, or 0 if they cannot be read.</summary>
    private static long Footprint()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.PrivateMemorySize64;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// A blocking, compacting, aggressive collection after a release, so the freed
    /// memory is returned rather than kept committed.
    /// </summary>
    private void ReturnMemory()
    {
        try
        {
            GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);

            _log($"memory reclaimed — now holding {Footprint() / (1L << 20):N0} MB");
        }
        catch (Exception ex)
        {
            _log($"reclaim after eviction failed — {ex.Message}");
        }
    }

    // Under the gate: concurrent Release calls (background eviction racing
    // another release) would otherwise dispose the index twice.
    private void Release(VolumeSlot slot, string why)
    {
        // The gate is taken before checking Index, so of two racing calls only the first disposes
        // it.
        slot.Gate.Wait();
        try
        {
            if (slot.Index is null) return; // a concurrent Release won the gate first

            // A build under way keeps the old index readable until its own lands, and disposes it
            // itself; the state is checked and changed under the lock Request claims a build with.
            lock (_slotsLock)
            {
                if (slot.State == IndexState.Building) return;
                slot.State = IndexState.NotIndexed; // a released volume has no index; the next request rebuilds
            }

            var wasHolding = slot.ResidentBytes;

            slot.Index.Dispose();
            slot.Index = null;
            slot.Message = "released: " + why;
            slot.ResidentBytes = 0;
            slot.Evictions++;
            _log($"{slot.Drive}: released {wasHolding / (1L << 20)} MB — {why}");
        }
        finally
        {
            slot.Gate.Release();
        }
        // Runs outside the gate so a handler that calls back into the manager cannot deadlock on
        // this slot.
        OnReindexed?.Invoke(slot.Drive);
    }

    public async ValueTask DisposeAsync()
    {
        // The sync loop is stopped and awaited first, so it cannot refresh or rebuild a slot while
        // the slots are being freed.
        _stopping.Cancel();
        if (_syncLoop is not null)
        {
            try { await _syncLoop; }
            catch (OperationCanceledException  ){ /* expected at shutdown */ }
        }

        // Every slot is freed under its own gate, so a concurrent rebuild cannot
        // unmap an index another thread is still reading.
        foreach (var slot in Slots)
        {
            await slot.Gate.WaitAsync();
            try { slot.Index?.Dispose(); }
            finally { slot.Gate.Release(); }
        }

        _stopping.Dispose();
    }
}
