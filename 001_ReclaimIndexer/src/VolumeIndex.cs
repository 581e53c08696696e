using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using Reclaim.Indexer.Native;
using Reclaim.Indexer.Ntfs;
using Reclaim.Indexer.Usn;

namespace Reclaim.Indexer;

/// <summary>
/// A live connection to one NTFS volume's index.
///
/// Opening does the expensive work once: a full MFT scan, or a directory walk where the MFT cannot be
/// read, into a linked, rolled-up <see cref="NodeStore"/>. After that, when the volume has a USN journal,
/// <see cref="Refresh"/> reads only the change records since the cursor and re-applies just the records
/// they name. When that cannot be done safely, the next <see cref="Sync"/> rebuilds from scratch.
/// </summary>
public sealed class VolumeIndex : IDisposable
{
    private readonly SafeFileHandle? _volume;
    private readonly int? _threads, _ioDepth;
    private readonly bool _useJournal;
    private MftRecordFetcher? _fetcher;
    private int _writer;
    private bool _generic;
    private int[] _alwaysWatch;
    private WalkedRecordFetcher? _byId;
    private int _nextFreeNode;

    /// <summary>Reasons that change a file's name or place.</summary>
    private const UsnReason NameEvents = UsnReason.FileCreate | UsnReason.FileDelete | UsnReason.RenameOldName
        | UsnReason.RenameNewName | UsnReason.HardLinkChange;

    /// <summary>How many unchanged refreshes a changed node stays watched.</summary>
    private const int WatchPolls = 8;

    /// <summary>Upper bound on the watch list.</summary>
    private const int MaxWatched = 4096;

    private readonly Dictionary<FileId128, Seen> _seen = new(4096);
    private readonly List<FileId128> _pendingParents = new(4096);
    /// <summary>
    /// A set, so a (directory, name) pair given by several events is read by path only once.
    /// </summary>
    private readonly HashSet<(FileId128, string)> _touchedNames = new();
    private readonly List<int> _sameFile = new(8);
    private readonly List<NamedState> _names = new(64);
    private readonly byte[] _journalBuffer = new byte[65536];
    private readonly HashSet<int> _touched = new(4096);
    private readonly List<int> _ordered = new(4096);
    private readonly List<Pending> _pending = new(4096);
    private readonly Dictionary<int, int> _watch = new(1024);

    private VolumeIndex(char drive, SafeFileHandle? volume, MftScanResult scan, UsnJournalInfo? journal, long cursor,
        int? threads, int? ioDepth, bool useJournal)
    {
        Drive = drive;
        _volume = volume;
        _threads = threads;
        _ioDepth = ioDepth;
        _useJournal = useJournal;
        Scan = scan;
        Journal = journal;
        Cursor = cursor;
        // No boot sector means the tree came from a directory walk, which selects the FileId-based
        // refresh.
        _generic = scan.Boot is null;
        Map = _generic ? null : new MftMap(scan.Boot!, scan.MftRuns);
        _fetcher = Map is not null && volume is not null ? new MftRecordFetcher(volume, Map) : null;
        // The by-id fetcher exists only when a walked tree can actually be refreshed from a
        // journal.
        _byId = _generic && journal is not null && volume is not null ? new WalkedRecordFetcher(volume) : null;
        _nextFreeNode = scan.NextFreeNode;
        _writer = Store.CreateWriter();
        _alwaysWatch = _generic ? Array.Empty<int>() : CollectPermanentWatchList();
    }

    /// <summary>Records whose name is always worth re-reading: the root directory and all of the reserved files.</summary>
    private int[] CollectPermanentWatchList()
    {
        Store.EnsureLinks();
        var list = new List<int>(32);
        // Records 0 to 15 are always on the list, limited to the store's capacity.
        for (int record = 0; record < 16 && record < Store.Capacity; record++)
        {
            list.Add(record);
        }
        // The system files under $Extend (record 11) are watched as well.
        if (Store.Capacity > 11 && Store.Exists(11))
        {
            for (int child = Store.FirstChild(11); child != -1; child = Store.NextSibling(child))
            {
                list.Add(child);
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Open <paramref name="drive"/> and build its index.
    /// </summary>
    /// <param name="useJournal">False bypasses <c>FSCTL_QUERY_USN_JOURNAL</c> even where a journal exists, for
    /// comparison or for trees that refuse the control code.</param>
    public static VolumeIndex Open(char drive, int? threads = null, int? ioDepth = null, bool buildRollups = true,
        bool replayHistory = true, bool useJournal = true, Action<long, long>? progress = null,
        Action<NodeStore>? storeReady = null, bool walkOnly = false)
    {
        // Best-effort; a journal that refuses us is just an index that cannot refresh.
        UsnJournalInfo? journal = null;
        long cursor = 0;
        if (walkOnly)
        {
            // A walk-only index holds no volume handle and no journal cursor.
            var walked = DirectoryWalker.Scan(drive, progress, storeReady, false);
            walked.Store.InternNames();
            walked.Store.BuildLinks();
            if (buildRollups)
            {
                walked.Store.BuildRollups();
            }
            // A walk-only index passes `useJournal` as false, so `Reindex` never queries a journal
            // either.
            return new VolumeIndex(drive, null, walked, null, 0, threads, ioDepth, false);
        }

        if (useJournal)
        {
            // The probe handle is used only for the journal query and is disposed at the end of
            // this block. The index keeps its own handle, opened at the end of `Open`.
            using var probe = Win32.OpenVolume(drive);
            try
            {
                journal = UsnJournal.Query(probe);
                // Replaying history from the beginning applies every change the journal still holds;
                // `NextUsn` skips all of it.
                cursor = replayHistory ? journal.FirstUsn : journal.NextUsn;
            }
            catch (UsnJournalUnavailableException)
            {
                // No journal is not a reason to refuse to index: the scan below still produces a
                // complete tree, we simply have no cheap way to tell whether it is current.
            }
        }

        string? fallback = null;
        MftScanResult scan;
        try
        {
            scan = MftReader.Scan(drive, threads, ioDepth, progress, storeReady: storeReady);
        }
        // Both are recoverable: the directory walk yields a complete tree, and a geometry failure's
        // message is kept to say why the walk was used.
        catch (Exception ex) when (ex is UnsupportedFilesystemException or VolumeGeometryException)
        {
            if (ex is VolumeGeometryException)
            {
                fallback = ex.Message;
            }
            // The last argument asks the walk for FileIds only when a journal exists to match them
            // against.
            scan = DirectoryWalker.Scan(drive, progress, storeReady, journal is not null);
            // The walk reflects the volume as it is now. Without FileIds it cannot be matched against
            // the journal at all.
            if (scan.Store.HasFileIds)
            {
                // After a walk, the cursor starts at the journal's current end, whatever
                // `replayHistory` asked for. Replaying older records against a freshly walked tree
                // would re-apply changes it already shows.
                cursor = journal.NextUsn;
            }
            else
            {
                journal = null;
            }
        }

        if (fallback is not null)
        {
            scan = scan with { FellBack = fallback };
        }

        scan.Store.InternNames();
        scan.Store.BuildLinks();
        if (buildRollups)
        {
            scan.Store.BuildRollups();
        }
        // The FileId index is built only when the store carries identities. Walked refresh relies
        // on it for every lookup.
        if (scan.Store.HasFileIds)
        {
            scan.Store.BuildFileIdIndex();
        }

        var owned = Win32.OpenVolume(drive);
        return new VolumeIndex(drive, owned, scan, journal, cursor, threads, ioDepth, useJournal);
    }

    public char Drive { get; }
    public NodeStore Store => Scan.Store;
    public MftScanResult Scan { get; private set; }
    public MftMap? Map { get; private set; }

    /// <summary>How many times the index has been rebuilt from scratch. Normally zero.</summary>
    public int Reindexes { get; private set; }

    /// <summary>The journal the index refreshes from, or null when there is none.</summary>
    public UsnJournalInfo? Journal { get; private set; }

    /// <summary>The journal position the index reflects. Persist this to resume cheaply on restart.</summary>
    public long Cursor { get; private set; }

    public bool IsLive => Journal is not null;

    /// <summary>
    /// Set when a refresh could not guarantee a correct incremental update. The next refresh then
    /// does a full rebuild, which is always correct.
    /// </summary>
    public bool NeedsFullReindex { get; private set; }

    /// <summary>True when the store came from a directory walk rather than an MFT scan.</summary>
    public bool IsWalked => _generic;

    // ---------------------------------------------------------------------
    //  Incremental maintenance
    // ---------------------------------------------------------------------

    /// <summary>
    /// Bring the index up to date using the USN journal.
    ///
    /// Reads only the change records since the cursor (usually kilobytes, not a full MFT read), notes which
    /// record numbers they name, then re-reads and re-applies just those. This is valid because an MFT
    /// record is self-contained for everything the index stores: its parent link is inside it, so a
    /// rename touches one record, not the whole subtree.
    ///
    /// If anything here cannot be done safely --- the journal wrapped past us, it was deleted, or the MFT
    /// outgrew our table --- the index is rebuilt from scratch. A stale index is acceptable; a wrong one
    /// is not.
    /// </summary>
    public SyncResult Sync()
    {
        // Without a journal, or with a rebuild already pending, there is nothing to apply incrementally.
        if (Journal is not null && !NeedsFullReindex)
        {
            // A refresh can itself flag a rebuild, which is then done here in the same call.
            var applied = Refresh();
            if (!applied.NeedsFullReindex)
            {
                return new SyncResult { Applied = applied, WasReindex = false, Elapsed = applied.Elapsed };
            }

            // Only three things set `NeedsFullReindex` in `Refresh`. When neither the wrap flag
            // nor the lost flag is set, out-of-range records caused it.
            string reason = applied.JournalWrapped ? "the journal wrapped past our position"
                : applied.JournalLost ? "the journal was removed"
                : "the MFT outgrew the store";
            var sw2 = Stopwatch.StartNew();
            Reindex();
            sw2.Stop();
            return new SyncResult { WasReindex = true, Elapsed = sw2.Elapsed, Reason = reason };
        }

        var sw = Stopwatch.StartNew();
        Reindex();
        sw.Stop();
        return new SyncResult
        {
            WasReindex = true,
            Elapsed = sw.Elapsed,
            Reason = Journal is null ? "this volume has no USN journal" : "a re-index was pending",
        };
    }

    /// <summary>Rebuild the whole index from an MFT scan and re-anchor the cursor.</summary>
    public MftScanResult Reindex()
    {
        UsnJournalInfo? journal = null;
        // A null journal, not the cursor's value, is what says there is no journal.
        long cursor = 0;
        if (_useJournal && _volume is not null)
        {
            try
            {
                journal = UsnJournal.Query(_volume);
                // Taking the position before the scan means any change made during the scan is
                // replayed later, never skipped.
                cursor = journal.NextUsn;   // the scan reflects *now*, so that is the right anchor
            }
            catch (UsnJournalUnavailableException)
            {
            }
        }

        MftScanResult scan = _generic
            ? DirectoryWalker.Scan(Drive, null, null, journal is not null)
            : MftReader.Scan(Drive, _threads, _ioDepth);
        // A walk without FileIds cannot match journal records to nodes, so the index stops
        // refreshing until a rebuild produces identities.
        if (_generic && !scan.Store.HasFileIds)
        {
            // Without identities the walk cannot be matched against the journal.
            journal = null;
        }

        scan.Store.InternNames();
        scan.Store.BuildLinks();
        scan.Store.BuildRollups();
        if (scan.Store.HasFileIds)
        {
            scan.Store.BuildFileIdIndex();
        }

        Scan = scan;
        Journal = journal;
        Cursor = cursor;
        NeedsFullReindex = false;
        Reindexes++;
        Map = _generic ? null : new MftMap(scan.Boot!, scan.MftRuns);
        _fetcher = Map is not null && _volume is not null ? new MftRecordFetcher(_volume, Map) : null;
        _byId = _generic && journal is not null && _volume is not null ? new WalkedRecordFetcher(_volume) : null;
        _nextFreeNode = scan.NextFreeNode;
        _writer = Store.CreateWriter();
        // Node numbers in the watch list and the owner map belong to the old store, so both are
        // discarded with it.
        _watch.Clear();
        _owners = null;
        _alwaysWatch = _generic ? Array.Empty<int>() : CollectPermanentWatchList();
        return scan;
    }

    /// <summary>
    /// Apply pending changes to the live index without a full rescan.
    /// </summary>
    public RefreshResult Refresh()
    {
        if (_generic)
        {
            return RefreshWalked();
        }

        var journal = Journal;
        if (journal is null || _fetcher is null || Map is null || _volume is null)
        {
            return new RefreshResult { StartUsn = Cursor, EndUsn = Cursor };
        }

        long start = Cursor;
        var readTimer = Stopwatch.StartNew();
        // Every change record is read before a single node is rebuilt, so a record named by several
        // events is fetched only once.
        _touched.Clear();
        _ordered.Clear();
        int records = 0, batches = 0;
        long end = Cursor;
        try
        {
            while (true)
            {
                int read = UsnJournal.Read(_volume, journal.JournalId, end, _journalBuffer, out long next,
                    UsnReason.SizeOrShape, false);
                // A read that returns nothing marks the end of the journal. Its `next` becomes the
                // new cursor.
                if (read == 0)
                {
                    end = next;
                    break;
                }

                batches++;
                records += UsnJournal.ForEachRecord(_journalBuffer, read, Collect);
                end = next;
            }
        }
        catch (UsnJournalWrappedException)
        {
            NeedsFullReindex = true;

            readTimer.Stop();
            return new RefreshResult
            {
                StartUsn = start,
                EndUsn = end,
                JournalRecords = records,
                JournalBatches = batches,
                JournalElapsed = readTimer.Elapsed,
                JournalWrapped = true,
            };
        }
        catch (UsnJournalUnavailableException)
        {
            NeedsFullReindex = true;
            readTimer.Stop();
            return new RefreshResult
            {
                StartUsn = start,
                EndUsn = end,
                JournalRecords = records,
                JournalBatches = batches,
                JournalElapsed = readTimer.Elapsed,
                JournalLost = true,
            };
        }

        readTimer.Stop();
        // The cursor moves only after every batch was read. When the journal wraps or disappears,
        // the returns above leave `Cursor` at `start`.
        Cursor = end;

        int watched = 0;
        foreach (int r in _alwaysWatch)
        {
            if (_touched.Add(r))
            {
                watched++;
            }
        }
        foreach (int r in _watch.Keys)
        {
            if (_touched.Add(r))
            {
                watched++;
            }
        }

        var applyTimer = Stopwatch.StartNew();
        long reads0 = _fetcher.ReadCount;
        // `_touched` is a set, so a record named by many events, or also watched, appears once.
        _ordered.AddRange(_touched);
        // Ascending record order moves the disk head monotonically through the MFT rather than
        // seeking back and forth in whatever order the journal happened to list the changes.
        _ordered.Sort();

        // Records are fetched first, in record order, then applied parent-first, so a child's move is
        // applied only after its parent's own link has been rewritten.
        int created = 0, updated = 0, moved = 0, removed = 0, unchanged = 0, outOfRange = 0, skipped = 0;
        _pending.Clear();
        foreach (int record in _ordered)
        {
            var status = _fetcher.TryFetch(record, out FetchedRecord parsed);

            // A record that is neither live nor free keeps its node as it is.
            if (status is not FetchStatus.Live and not FetchStatus.Free)
            {
                skipped++;
                continue;
            }

            // The fetcher's last name is copied into its own string per record, so each pending
            // entry keeps its name until the apply pass. An empty name stays empty.
            _pending.Add(new Pending(record, parsed, _fetcher.LastName.IsEmpty ? string.Empty : new string(_fetcher.LastName)));
        }

        OrderParentsFirst(_pending);

        foreach (Pending p in _pending)
        {
            var record = p.Record;
            NodeStore.ApplyOutcome outcome = Store.Apply(_writer, p.Node, in record, p.Name);

            switch (outcome)
            {
                case NodeStore.ApplyOutcome.Created:
                    created++;
                    break;
                case NodeStore.ApplyOutcome.Updated:
                    updated++;
                    break;
                case NodeStore.ApplyOutcome.Moved:
                    moved++;
                    break;
                case NodeStore.ApplyOutcome.Removed:
                    removed++;
                    break;
                case NodeStore.ApplyOutcome.OutOfRange:
                    outOfRange++;
                    break;
                default:
                    unchanged++;
                    break;
            }

            Rewatch(p.Node, outcome);
        }

        Expire();
        applyTimer.Stop();

        // Whatever was applied stays applied. A record outside the store cannot be represented, so
        // the next `Sync` rebuilds.
        if (outOfRange > 0)
        {
            NeedsFullReindex = true;
        }

        return new RefreshResult
        {
            StartUsn = start,
            EndUsn = end,
            JournalRecords = records,
            JournalBatches = batches,
            NodesTouched = _pending.Count,
            Created = created,
            Updated = updated,
            Moved = moved,
            Removed = removed,
            Unchanged = unchanged,
            OutOfRange = outOfRange,
            Skipped = skipped,
            Watched = watched,
            MftRecordReads = _fetcher.ReadCount - reads0,
            JournalElapsed = readTimer.Elapsed,
            ApplyElapsed = applyTimer.Elapsed,
        };
    }

    /// <summary>
    /// Refresh on a volume whose tree a walk produced, matching by identity.
    ///
    /// Every FileId the journal names is resolved to the node already holding it, or given a new one,
    /// and its record is read by FileId. The parent the journal reported is translated into a store
    /// node, by path when the store does not know it yet. A free record removes every node that held
    /// its FileId. Names given for hard-linked files are checked by path.
    /// </summary>
    private RefreshResult RefreshWalked()
    {
        var journal = Journal;
        if (journal is null || _byId is null || _volume is null)
        {
            return new RefreshResult { StartUsn = Cursor, EndUsn = Cursor };
        }

        long start = Cursor;
        var readTimer = Stopwatch.StartNew();
        _seen.Clear();
        _touchedNames.Clear();
        int records = 0, batches = 0;
        long end = Cursor;
        try
        {
            while (true)
            {
                int read = UsnJournal.Read(_volume, journal.JournalId, end, _journalBuffer, out long next,
                    UsnReason.SizeOrShape, true);
                if (read == 0)
                {
                    end = next;
                    break;
                }

                batches++;
                records += UsnJournal.ForEachRecord(_journalBuffer, read, CollectByIdentity);

                end = next;
            }
        }
        catch (UsnJournalWrappedException)
        {
            NeedsFullReindex = true;
            readTimer.Stop();

            return new RefreshResult
            {
                StartUsn = start,
                EndUsn = end,
                JournalRecords = records,
                JournalBatches = batches,
                JournalElapsed = readTimer.Elapsed,
                JournalWrapped = true,
            };
        }
        catch (UsnJournalUnavailableException)
        {
            NeedsFullReindex = true;
            readTimer.Stop();
            return new RefreshResult
            {
                StartUsn = start,
                EndUsn = end,
                JournalRecords = records,
                JournalBatches = batches,
                JournalElapsed = readTimer.Elapsed,
                JournalLost = true,
            };
        }

        readTimer.Stop();
        Cursor = end;

        // Watched nodes are re-read by FileId like any file the journal named.
        int watched = 0;
        foreach (int r in _watch.Keys)
        {
            var id = Store.FileId(r);
            if (!id.IsNone && !_seen.ContainsKey(id))
            {
                // A watched node is re-read with its parent taken from the store. It gets a null
                // name and no reasons, so it reaches the hard-link branch only when the volume
                // reports more than one link.
                _seen[id] = new Seen(Store.FileId(Store.Parent(r)), null, default, null);
                watched++;
            }
        }

        var applyTimer = Stopwatch.StartNew();
        long reads0 = _byId.ReadCount;
        string prefix = $"\\\\?\\{Drive}:\\";
        _pending.Clear();
        _pendingParents.Clear();
        int unreadable = 0, leftVolume = 0;
        bool resolved = false;
        foreach (var (id, seen) in _seen)
        {
            var status = _byId.TryFetch(id, out FetchedRecord parsed);
            if (status == FetchStatus.Unreadable)
            {
                // Keep whatever the tree already has.
                unreadable++;
                continue;
            }

            if (status == FetchStatus.Free)
            {
                // The file is gone. Every store node that named this record goes --- there can be more
                // than one if it had hard links, and FindAllByFileId says exactly which.
                Store.FindAllByFileId(id, _sameFile);
                foreach (int node in _sameFile)
                {
                    _pending.Add(new Pending(node, parsed, string.Empty));
                    _pendingParents.Add(FileId128.None);
                }

                continue;
            }

            // A hard link's name does not say which directory holds this particular link, so every node
            // with this FileId is re-applied and each name the journal gave is checked by path below.
            if (parsed.HardLinkCount > 1 || (seen.Reason & UsnReason.HardLinkChange) != 0)
            {
                Store.FindAllByFileId(id, _sameFile);
                foreach (int node in _sameFile)
                {
                    _pending.Add(new Pending(node, parsed, string.Empty));
                    _pendingParents.Add(FileId128.None);
                }

                if (seen.Names is not null)
                {
                    foreach (var pair in seen.Names)
                    {
                        _touchedNames.Add(pair);
                    }
                }

                continue;
            }

            // A FileId the store has never held gets a fresh node past the scanned range.
            if (!Store.TryFindByFileId(id, out int child))
            {
                child = NewNode();
                if (child == -1)
                {
                    unreadable++;
                    continue;
                }

                Store.SetFileId(child, id);
                Store.IndexFileId(child);
            }

            _pending.Add(new Pending(child, parsed, seen.Name ?? string.Empty));
            _pendingParents.Add(seen.Parent);
        }

        // Translate each live record's parent FileId into the store node that holds it.
        for (int i = 0; i < _pending.Count; i++)
        {
            var p = _pending[i];
            if (!p.Record.IsLiveBaseRecord)
            {
                continue;
            }

            var wantedParent = _pendingParents[i];
            int parent = -1;
            // A `None` parent, as given to the hard-link and freed entries, skips the lookup and
            // leaves the parent at -1.
            if (!wantedParent.IsNone && !Store.TryFindByFileId(wantedParent, out parent))
            {
                // The directory holding this node is not in the store under its FileId; look it up by
                // its current path instead.
                if (!resolved)
                {
                    Store.EnsureLinks();
                    resolved = true;
                }

                parent = ResolveByPath(wantedParent, prefix);
            }

            // When the parent is unknown and the node was never in use, the node was only just
            // allocated for this FileId. Its identity is released so a later lookup does not find
            // an empty node.
            if (parent == -1 && !Store.InUse(p.Node))
            {
                // It never had a place in our tree and has none now: nothing to file it under.
                leftVolume++;
                Store.UnindexFileId(p.Node);
                Store.SetFileId(p.Node, FileId128.None);
                // It is then applied with a default record and an empty name, the same shape used
                // for a freed record.
                _pending[i] = new Pending(p.Node, default, string.Empty);
                continue;
            }

            // `ParentRecordNumber` arrives in FileId terms. Here it is replaced by the store node,
            // or by -1 when the parent could not be found, before ordering and apply use it.
            var record = p.Record with { ParentRecordNumber = parent };
            _pending[i] = new Pending(p.Node, record, p.Name);
        }

        OrderParentsFirst(_pending);

        int created = 0, updated = 0, moved = 0, removed = 0, unchanged = 0;
        foreach (var p in _pending)
        {
            var record = p.Record;
            NodeStore.ApplyOutcome outcome = Store.Apply(_writer, p.Node, in record, p.Name);
            switch (outcome)
            {
                case NodeStore.ApplyOutcome.Created:
                    created++;
                    break;
                case NodeStore.ApplyOutcome.Updated:
                    updated++;
                    break;
                case NodeStore.ApplyOutcome.Moved:
                    moved++;
                    break;
                case NodeStore.ApplyOutcome.Removed:
                    removed++;
                    break;
                default:
                    unchanged++;
                    break;
            }

            Rewatch(p.Node, outcome);
        }

        int nodesTouched = _pending.Count;

        // Each (directory, name) pair the journal gave for a hard-linked file is read by path: the entry
        // either exists, and is created or updated under that directory, or is gone, and is removed.
        if (_touchedNames.Count > 0)
        {
            // Name lookups under a parent walk child links, so the links must be current before
            // the loop.
            Store.EnsureLinks();
            _names.Clear();
            foreach (var (parentId, leaf) in _touchedNames)
            {
                int parent;
                if (!Store.TryFindByFileId(parentId, out parent))
                {
                    parent = ResolveByPath(parentId, prefix);
                    if (parent == -1)
                    {
                        unreadable++;
                        continue;
                    }
                }

                int child = FindChild(parent, leaf);
                string path = PathUnder(parent, leaf, prefix);
                var status = _byId.TryFetchPath(path, out FetchedRecord parsed, out FileId128 id);
                if (status == FetchStatus.Unreadable)
                {
                    unreadable++;
                    continue;
                }

                _names.Add(new NamedState(parent, leaf, child, status == FetchStatus.Live, parsed, id));
            }

            foreach (var named in _names)
            {
                int child = named.Child;

                // A name that no longer exists on the volume removes the node filed under it, when
                // there is one.
                if (!named.Exists)
                {
                    if (child != -1)
                    {
                        var dead = default(FetchedRecord);
                        if (Store.Apply(_writer, child, in dead, string.Empty) == NodeStore.ApplyOutcome.Removed)
                        {
                            removed++;
                        }
                        nodesTouched++;
                    }

                    continue;
                }

                if (child == -1)
                {
                    child = NewNode();
                    if (child == -1)
                    {
                        unreadable++;
                        continue;
                    }

                    Store.SetFileId(child, named.Id);
                    Store.IndexFileId(child);
                }
                else if (Store.FileId(child) != named.Id)
                {
                    Store.UnindexFileId(child);
                    Store.SetFileId(child, named.Id);
                    Store.IndexFileId(child);
                }

                var record = named.OnDisk with { ParentRecordNumber = named.Parent };
                var outcome = Store.Apply(_writer, child, in record, named.Name);
                switch (outcome)
                {
                    case NodeStore.ApplyOutcome.Created:
                        created++;
                        break;
                    case NodeStore.ApplyOutcome.Updated:
                        updated++;
                        break;
                    case NodeStore.ApplyOutcome.Moved:
                        moved++;
                        break;
                    case NodeStore.ApplyOutcome.Removed:
                        removed++;
                        break;
                    default:
                        unchanged++;
                        break;
                }

                nodesTouched++;
            }
        }

        Expire();
        applyTimer.Stop();
        return new RefreshResult
        {
            StartUsn = start,
            EndUsn = end,
            JournalRecords = records,
            JournalBatches = batches,
            NodesTouched = nodesTouched,
            Created = created,
            Updated = updated,
            Moved = moved,
            Removed = removed,
            Unchanged = unchanged,
            Skipped = unreadable,
            Orphaned = leftVolume,
            Watched = watched,
            MftRecordReads = _byId.ReadCount - reads0,
            JournalElapsed = readTimer.Elapsed,
            ApplyElapsed = applyTimer.Elapsed,
        };
    }

    /// <summary>Journal callback for the MFT tier: note the record, and its directory when a name changed.</summary>
    private void Collect(in UsnRecord record)
    {
        _touched.Add(record.RecordNumber);
        if ((record.Reason & (UsnReason.FileCreate | UsnReason.FileDelete | UsnReason.RenameOldName
            | UsnReason.RenameNewName)) != 0)
        {
            // A create, delete or rename also changes the contents of the directory that holds the
            // entry, so the parent's record is re-read too. `HardLinkChange` is not in this mask,
            // unlike `NameEvents`.
            _touched.Add(record.ParentRecordNumber);
        }
    }

    /// <summary>
    /// Journal callback for the walked tier: fold every event into one entry per FileId, keeping the
    /// latest parent and name, the combined reasons, and each (directory, name) a name event gave.
    /// </summary>
    private void CollectByIdentity(in UsnRecord record)
    {
        UsnReason reason = record.Reason;
        if (_seen.TryGetValue(record.FileId, out Seen earlier))
        {
            reason |= earlier.Reason;
        }

        // An event with no name keeps the name an earlier event gave. On the first event for a
        // FileId, `earlier` is default, so the name stays null.
        string? name = record.Name.IsEmpty ? earlier.Name : new string(record.Name);
        var names = earlier.Names;
        if ((record.Reason & NameEvents) != 0 && !record.Name.IsEmpty)
        {
            names ??= new List<(FileId128, string)>(4);
            // `name` is non-null here because this event's own name is non-empty.
            names.Add((record.ParentFileId, name!));
        }

        // Each event overwrites the parent and name, so after folding, the last event for a FileId
        // decides where it is filed. Reasons accumulate, and the name pairs only grow.
        _seen[record.FileId] = new Seen(record.ParentFileId, name, reason, names);
    }

    /// <summary>
    /// Allocate a node for a file the store has never seen.
    /// </summary>
    private int NewNode()
    {
        int node = _nextFreeNode;
        // When the store cannot grow to this node, -1 is returned and callers count the file as
        // unreadable. `_nextFreeNode` does not advance, so the same slot is tried again next time.
        if (!Store.Reach(node))
        {
            return -1;
        }

        _nextFreeNode = node + 1;
        return node;
    }

    private int FindChild(int parent, string name)
    {
        for (int child = Store.FirstChild(parent); child != -1; child = Store.NextSibling(child))
        {
            if (Store.NameEquals(child, name, true))
            {
                return child;
            }
        }

        return -1;
    }

    private string PathUnder(int parent, string name, string prefix)
    {
        string prefixRoot = Store.GetPath(parent, prefix);
        // Example: the root path `\\?\C:\` ends in a separator and becomes `\\?\C:\name`. A deeper
        // directory `\\?\C:\dir` becomes `\\?\C:\dir\name`.
        return prefixRoot.Length > 0 && prefixRoot[^1] == '\\' ? prefixRoot + name : prefixRoot + "\\" + name;
    }

    /// <summary>
    /// Find the store node a directory currently has, by asking the volume where it now is, and walk
    /// to it by name from the root.
    /// </summary>
    private int ResolveByPath(FileId128 id, string prefix)
    {
        if (_byId is null || !_byId.TryGetPath(id, out string? path))
        {
            return -1;
        }

        // A path outside this drive's prefix cannot be walked from this store's root.
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }

        // MFT record 5 is the root directory.
        int node = 5;
        foreach (string element in path.AsSpan(prefix.Length).ToString().Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            node = FindChild(node, element);
            if (node == -1)
            {
                return -1;
            }
        }

        // A node reached by name that carries no FileId yet takes this one.
        if (Store.FileId(node).IsNone)
        {
            Store.SetFileId(node, id);
            Store.IndexFileId(node);
        }

        return node;
    }

    /// <summary>
    /// Order fetched records parent-first: a record only gets its path applied once its directory's own
    /// store position has been settled by an earlier record in the batch, or was never in the batch at
    /// all.
    /// </summary>
    private static void OrderParentsFirst(List<Pending> pending)
    {
        if (pending.Count < 2)
        {
            return;
        }

        var positionByNode = new Dictionary<int, int>(pending.Count);
        for (int i = 0; i < pending.Count; i++)
        {
            positionByNode[pending[i].Node] = i;
        }

        // depParent[i] is the position of the record whose directory record i lives in, if that record is
        // also in this batch; otherwise -1 (the directory's position is unchanged by this batch).
        // Computed once so the depth pass below is a plain array walk.
        var depParent = new int[pending.Count];
        bool anyDependency = false;
        for (int i = 0; i < pending.Count; i++)
        {
            depParent[i] = -1;
            if (!pending[i].Record.IsLiveBaseRecord)
            {
                continue;
            }

            int parentRecord = pending[i].Record.ParentRecordNumber;
            if (parentRecord == -1)
            {
                continue;
            }

            // A record whose parent is itself (the root) gets no dependency. Without this check,
            // the depth walk below would loop until the bound.
            if (parentRecord != pending[i].Node && positionByNode.TryGetValue(parentRecord, out int parentPosition))
            {
                depParent[i] = parentPosition;
                anyDependency = true;
            }
        }

        if (!anyDependency)
        {
            return;
        }

        // Distance to the nearest batch root, memoized. NTFS directories cannot be their own ancestor
        // (the filesystem rejects a rename into the tree you are renaming), so the walk terminates; the
        // explicit bound is defence against a torn record, not the main guard.
        var depth = new int[pending.Count];
        for (int i = 0; i < pending.Count; i++)
        {
            int d = 0;
            int cur = depParent[i];
            int bound = 0;
            // The bound caps a depth at 512 steps. A cycle would then only misorder its members
            // and could not hang the refresh.
            while (cur >= 0 && bound++ < 512)
            {
                d++;
                cur = depParent[cur];
            }
            depth[i] = d;
        }

        var indices = new int[pending.Count];
        for (int i = 0; i < pending.Count; i++)
        {
            indices[i] = i;
        }

        // Any two records related by an edge get strictly increasing depth, so this sort settles every
        // dependency; ties only ever involve independent subtrees. The node number breaks the remaining
        // ties deterministically.
        Array.Sort(indices, (a, b) => depth[a] != depth[b]
            ? depth[a].CompareTo(depth[b])
            : pending[a].Node.CompareTo(pending[b].Node));

        var ordered = new Pending[pending.Count];
        for (int i = 0; i < indices.Length; i++)
        {
            ordered[i] = pending[indices[i]];
        }

        pending.Clear();
        pending.AddRange(ordered);
    }

    /// <summary>
    /// Decide whether a node stays under observation.
    ///
    /// A node that changed is re-read on each refresh until it has come back unchanged
    /// <see cref="WatchPolls"/> times. The list is capped at <see cref="MaxWatched"/>; a node over the
    /// cap is simply not watched.
    /// </summary>
    private void Rewatch(int node, NodeStore.ApplyOutcome outcome)
    {
        switch (outcome)
        {
            case NodeStore.ApplyOutcome.Created:
            case NodeStore.ApplyOutcome.Updated:
            case NodeStore.ApplyOutcome.Moved:
            {
                // When the list is full, a node already on it is still renewed; only newcomers are
                // refused.
                if (_watch.Count >= MaxWatched && !_watch.ContainsKey(node))
                {
                    return;
                }

                // Each change resets the budget. A node therefore leaves the list only after
                // `WatchPolls` consecutive unchanged refreshes.
                _watch[node] = WatchPolls;
                break;
            }

            // Nothing left to watch.
            case NodeStore.ApplyOutcome.Removed:
            case NodeStore.ApplyOutcome.OutOfRange:
                _watch.Remove(node);
                break;

            // Unchanged: one poll of the budget is spent.
            default:
                if (_watch.TryGetValue(node, out int left))
                {
                    // Only nodes already watched lose budget. With 8 polls, a node is dropped by
                    // `Expire` on the refresh where its count reaches 0.
                    _watch[node] = left - 1;
                }

                break;
        }
    }

    /// <summary>Nodes whose watch budget has run out, applied here rather than inside the enumerator.</summary>
    private readonly List<int> _watchExpired = new(256);

    /// <summary>
    /// Drop the nodes whose watch budget has run out. Runs once per refresh.
    /// </summary>
    private void Expire()
    {
        _watchExpired.Clear();
        // Expired nodes are gathered first and removed in a second loop, so the dictionary is not
        // modified while it is being enumerated.
        foreach (var (node, left) in _watch)
        {
            if (left <= 0)
            {
                _watchExpired.Add(node);
            }
        }

        foreach (int node in _watchExpired)
        {
            _watch.Remove(node);
        }
    }

    /// <summary>Number of nodes currently under observation. For diagnostics only.</summary>
    public int WatchListSize => _watch.Count;

    /// <summary>
    /// Whether this volume can say <em>whose</em> files something is: it needs a record fetcher, the
    /// boot sector and security ids in the store.
    /// </summary>
    public bool HasOwners => _fetcher is not null && _volume is not null && Scan.Boot is not null && Store.HasSecurityIds;

    /// <summary>
    /// The display name behind one node's security id, or <c>null</c> when this volume cannot say.
    /// </summary>
    public string? OwnerOf(uint securityId)
    {
        // Id 0 is treated as "no security id".
        if (securityId == 0 || !HasOwners)
        {
            return null;
        }

        // One read of $Secure's whole map is the translation table; an unknown id re-reads it at most
        // once a minute, so rows being drawn do not re-read the map per row.
        if (_owners is null || !_owners.ContainsKey(securityId))
        {
            // Example: when an id is missing from the map, the map is not re-read if the last read
            // was under a minute ago, and the call returns null.
            if (_owners is null || DateTime.UtcNow - _ownersReadUtc > TimeSpan.FromMinutes(1))
            {
                // When the read fails, the previous map is kept. When there has never been one, an
                // empty map still starts the one-minute timer.
                _owners = SecurityDescriptors.TryReadOwners(_volume!, Scan.Boot!, _fetcher!)
                    ?? _owners ?? new Dictionary<uint, string>();
                _ownersReadUtc = DateTime.UtcNow;
            }
        }

        return _owners.TryGetValue(securityId, out string? name) ? name : null;
    }
    private Dictionary<uint, string>? _owners;
    private DateTime _ownersReadUtc;

    /// <summary>Record reads the fetcher short-circuited by allocated length.</summary>
    public long ShortCircuitedReads => _fetcher?.ShortCircuitedByAllocatedLength ?? 0;

    /// <summary>Is the volume handle reading through the filesystem rather than the kernel's raw path?</summary>
    public bool UsingFilesystemReads => _fetcher?.UsingFilesystemReads ?? false;

    public long RawFallbackReads => _fetcher?.RawFallbackReads ?? 0;
    public long IncompleteAttributeLists => _fetcher?.IncompleteAttributeLists ?? 0;
    public long UnreadableRecords => _fetcher?.Unreadable ?? 0;

    /// <summary>
    /// Re-read the volume's current journal position. A changed identity means the journal was deleted
    /// and recreated, so everything since cannot be trusted; and a cursor that has fallen out of the
    /// journal's window means events were lost, even if the identity still matches. Either one marks
    /// the index for a rebuild.
    /// </summary>
    public UsnJournalInfo? QueryJournal()
    {
        if (Journal is null || _volume is null)
        {
            return null;
        }

        var current = UsnJournal.Query(_volume);
        // A different journal id means the journal was recreated, so USNs from the old one mean
        // nothing. A cursor below the journal's retained window means records were discarded.
        // Either way the incremental path cannot catch up.
        if (current.JournalId != Journal.JournalId || current.HasWrappedPast(Cursor))
        {
            NeedsFullReindex = true;
        }

        // The new journal info is stored even when a rebuild was just flagged; `Sync` checks
        // `NeedsFullReindex` before it uses `Journal`.
        Journal = current;
        return current;
    }

    /// <summary>
    /// Only the index's own volume handle is released; a walk-only index holds none.
    /// </summary>
    public void Dispose() => _volume?.Dispose();

    /// <summary>What the journal said about one FileId during a walked refresh.</summary>
    private readonly record struct Seen(FileId128 Parent, string? Name, UsnReason Reason, List<(FileId128, string)>? Names);

    /// <summary>One (directory, name) pair as read from the volume.</summary>
    private readonly record struct NamedState(int Parent, string Name, int Child, bool Exists, FetchedRecord OnDisk, FileId128 Id);

    /// <summary>A fetched record waiting to be applied to its node.</summary>
    private readonly record struct Pending(int Node, FetchedRecord Record, string Name);
}
