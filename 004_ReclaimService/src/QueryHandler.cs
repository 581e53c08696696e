using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using Reclaim.Indexer;
using Reclaim.Indexer.Native;
using Reclaim.Ipc;
using WalkFlags = Reclaim.Indexer.Ntfs.RecordFlags;

namespace Reclaim.Service;

/// <summary>
/// Answers queries against the indexes.
/// </summary>
/// <remarks>
/// <para>
/// Every reply is written here, on the connection's own thread, one frame at a time.
/// </para>
/// <para>
/// <b>Reads hold no lock on tree data - only the volume's gate, which serializes them against a
/// rebuild.</b>
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed partial class QueryHandler
{
    private readonly IndexManager _indexes;
    private readonly NamedPipeServerStream _pipe;
    private readonly Caller _caller;
    private readonly AccessCache _access;
    private readonly SortCache _sorted;
    private readonly Action<string> _log;
    private readonly PayloadWriter _writer = new(64 * 1024);

    /// <summary>The root node of any index on NTFS.</summary>
    private const int RootNode = 5;

    /// <summary>How much data the duplicate hasher may read in one run.</summary>
    private const long DuplicateBudgetBytes = 256L * 1024 * 1024 * 1024;

    /// <summary>The path separator, written once.</summary>
    private const string Slash = "\\";

    public QueryHandler(IndexManager indexes, NamedPipeServerStream pipe, Caller caller,
        AccessCache access, SortCache sorted, Action<string> log)
    {
        _indexes = indexes;
        _pipe = pipe;
        _caller = caller;
        _access = access;
        _sorted = sorted;
        _log = log;
    }

    /// <summary>Answers one request, or throws <see cref="ServiceException"/> to refuse it.</summary>
    /// <returns><c>false</c> if the connection should no longer be used.</returns>
    public async Task<bool> HandleAsync(Opcode opcode, byte[] payload, CancellationToken cancellation)
    {
        // The shared writer is reset per request, so a request that fails partway leaves no
        // half-written payload for the next reply.
        _writer.Reset();
        try
        {
            switch (opcode)
            {
                case Opcode.Hello: Hello(payload); break;
                case Opcode.ListVolumes: ListVolumes(); break;
                case Opcode.OpenIndex: OpenIndex(payload); break;
                case Opcode.Reindex: Reindex(payload); break;
                case Opcode.GetChildren: GetChildren(payload); break;
                case Opcode.GetPath: GetPath(payload); break;
                case Opcode.GetStatus: GetStatus(payload); break;
                case Opcode.ResolvePath: Resolve(payload); break;
                case Opcode.Search: Search(payload); break;
                case Opcode.Findings: Findings(payload); break;
                case Opcode.ShadowCopies: ShadowCopies(payload); break;
                case Opcode.Duplicates: Duplicates(payload); break;
                case Opcode.Category: Category(payload); break;
                case Opcode.GetSubtree: Subtree(payload); break;
                case Opcode.PhysicalSize: Physical(payload); break;
                case Opcode.Owners: Owners(payload); break;
                case Opcode.DiskHealth: DiskHealthReport(); break;
                case Opcode.ListByExtension: ListByExtension(payload); break;
                case Opcode.Forget: Forget(payload); break;
                default:
                    _log($"refused opcode {(ushort)opcode} from {_caller.Name}: not one this service knows");
                    // An unknown opcode is refused, but the connection stays usable.
                    await Refuse(ErrorCode.UnknownOpcode, $"Opcode {(ushort)opcode}.", cancellation);
                    return true;
            }
            await Frame.WriteAsync(_pipe, opcode, _writer.Written.ToArray(), cancellation);
            return true;
        }
        catch (ServiceException ex)
        {
            await Refuse(ex.Code, ex.Message, cancellation);
            return true;
        }
        catch (ProtocolException)
        {
            // A protocol error means the stream can no longer be framed reliably, so the
            // connection is dropped without a reply.
            return false;
        }
        catch (Exception ex)
        {
            _log($"{opcode} failed: {ex}");
            // Any other failure is sent back as Internal with the exception's type and message,
            // and the connection is kept.
            await Refuse(ErrorCode.Internal, ex.GetType().Name + ": " + ex.Message, cancellation);
            return true;
        }
    }

    private async Task Refuse(ErrorCode code, string message, CancellationToken cancellation)
    {
        // Refusals use a writer of their own, so the shared writer's partial output never mixes
        // with the error frame.
        var writer = new PayloadWriter(256);
        writer.WriteUInt16((ushort)code);
        writer.WriteString(message);
        await Frame.WriteAsync(_pipe, Opcode.Error, writer.Written.ToArray(), cancellation);
    }

    /// <summary>
    /// Checks the protocol version, and answers with the <i>caller's</i> identity - from the pipe,
    /// never from the payload.
    /// </summary>
    private void Hello(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var version = reader.ReadUInt16();
        // Only protocol 14 is accepted; any other version is refused with the version the service
        // speaks.
        if (version != 14)
        {
            throw new ServiceException(ErrorCode.ProtocolVersion,
                $"This service speaks protocol 14; the client offered {version}.");
        }
        _writer.WriteUInt16(14);
        _writer.WriteString(_caller.Name);
        _writer.WriteByte(_caller.IsElevatedAdministrator ? (byte)1 : (byte)0);
    }

    private void OpenIndex(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        RequireDrive(drive);

        // Describe runs as the service, and the readiness check comes before the access check, so
        // a locked volume reports not ready rather than access denied.
        if (!AsService.Run(() => Volumes.Describe(drive)).IsReady)
        {
            throw new ServiceException(ErrorCode.VolumeNotReady, $"{drive}: is not ready - locked, or no media.");
        }
        RequireReadable($"{drive}:\\");

        var slot = _indexes.Request(drive, force: false);
        WriteStatus(slot);
    }

    /// <summary>
    /// Rebuilds from the disk on request.
    /// </summary>
    private void Reindex(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        RequireDrive(drive);
        RequireReadable($"{drive}:\\");

        var slot = _indexes.Request(drive, force: true);
        _log($"{drive}: re-reading the volume on request");
        WriteStatus(slot);
    }

    private void GetStatus(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        var slot = _indexes.Find(drive) ?? throw new ServiceException(ErrorCode.NotIndexed, $"{drive}: has not been indexed.");
        WriteStatus(slot);
    }

    private void WriteStatus(VolumeSlot slot)
    {
        _writer.WriteChar(slot.Drive);
        _writer.WriteByte((byte)slot.State);
        _writer.WriteString(slot.Message);
        _writer.WriteInt64(slot.RecordsDone);
        _writer.WriteInt64(slot.RecordsTotal);
        _writer.WriteInt64(slot.BuildElapsed.Ticks);
        _writer.WriteInt64(slot.LastSyncUtc.Ticks);
        _writer.WriteInt64(slot.ChangesApplied);

        var index = slot.Index;
        _writer.WriteInt64(index?.Scan.RecordsInUse ?? 0L);
        _writer.WriteInt64(index?.Scan.Files ?? 0L);
        _writer.WriteInt64(index?.Scan.Directories ?? 0L);
        _writer.WriteInt32(index?.Reindexes ?? 0);

        var preview = slot.Preview;
        _writer.WriteByte(preview != null ? (byte)1 : (byte)0);
        _writer.WriteInt64(preview?.Allocated ?? 0L);
        _writer.WriteInt64(preview?.Unattributed ?? 0L);

        // The volume's anomalies, at most sixteen of them.
        var anomalies = Anomalies.Evaluate(slot, _indexes.WalkOnly);
        // At most 16 anomalies are sent, which keeps the count inside the one byte it is written
        // as.
        var anomalyCount = Math.Min(anomalies.Count, 16);
        _writer.WriteByte((byte)anomalyCount);
        for (var i = 0; i < anomalyCount; i++)
        {
            _writer.WriteString(anomalies[i].Code);
            _writer.WriteString(anomalies[i].Detail);
        }

        // The live tree's whole totals, and the space the volume has allocated.
        var tree = TreeTotals(index);
        _writer.WriteInt64(tree.Allocated);
        _writer.WriteInt64(tree.Files);
        _writer.WriteInt64(tree.Directories);
        _writer.WriteInt64(VolumeUsage.Allocated(slot, _indexes.WalkOnly));
    }

    /// <summary>
    /// The totals of the tree as it stands, from the index the breakdown already holds.
    /// Zeroes where there is no finished index to read them from.
    /// </summary>
    private static NodeStore.Rollup TreeTotals(VolumeIndex? index)
    {
        var store = index?.Store;
        // Rollups are read only once the store has them, so a store without rollups gives zero
        // totals instead of partial ones.
        return store != null && store.HasRollups ? store.RollupOf(RootNode) : default;
    }

    private void Resolve(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        var input = reader.ReadString(4096);
        var slot = RequireReady(drive);

        string full;
        try { full = System.IO.Path.GetFullPath(input); }
        catch (Exception) { throw new ServiceException(ErrorCode.BadPath, "That is not a usable path."); }

        var root = $"{drive}:\\";
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new ServiceException(ErrorCode.BadPath, $"{full} is not on {drive}:.");
        }

        // Whether the path exists and the caller may open it: one handle, opened under the
        // caller's own token. The record number is the low 48 bits of the file reference number.
        int node;
        try
        {
            ulong reference = 0;
            // The handle is opened under the caller's own token, so a path the caller may not open
            // fails here with a Win32 error instead of being answered from the index.
            _pipe.RunAsClient(new PipeStreamImpersonationWorker(() => reference = Win32.GetFileReferenceNumber(full)));
            // The low 48 bits of the file reference number are the record number; the high 16 bits
            // are the sequence number, dropped here. Example: reference 0x0003_0000_0000_0123
            // gives node 0x123.
            node = (int)(reference & 0x0000_FFFF_FFFF_FFFF);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw Refused(full, ex);
        }

        // Read the record at that number, under the volume's lock.
        slot.Gate.Wait();
        try
        {
            var store = slot.Index.Store;

            // A walked volume numbers its nodes itself, not by file record - resolve the path
            // name by name instead.
            if (slot.Index.IsWalked)
            {
                // A walked volume numbers its nodes itself, so the record number read from the
                // disk above is replaced by a name-by-name lookup from the root.
                var names = full[root.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
                node = store.ResolveNames(RootNode, names);
                if (node == -1) throw new ServiceException(ErrorCode.NotIndexed, full + " is not in the index yet.");
            }

            // The unsigned casts fold a negative node into the range check, so -1 and numbers at
            // or past Capacity are refused before the store is indexed with them.
            if ((uint)node >= (uint)store.Capacity || !store.Exists(node) || !store.InUse(node))
            {
                throw new ServiceException(ErrorCode.NotIndexed, full + " is not in the index yet.");
            }

            var rollup = store.RollupOf(node);
            _writer.WriteInt32(node);
            _writer.WriteByte(store.IsDirectory(node) ? (byte)1 : (byte)0);
            _writer.WriteString(store.GetPath(node, root));
            _writer.WriteInt64(rollup.Allocated);
            _writer.WriteInt64(rollup.Logical);
            _writer.WriteInt32(rollup.Files);
        }
        finally
        {
            slot.Gate.Release();
        }
    }

    /// <summary>
    /// Erases a record from the index once its file is gone from the disk.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Asking for <c>Forget "X:\folder"</c> forgets the folder itself; asking for
    /// <c>"X:\folder\*"</c> forgets <b>the folder's contents, and leaves the folder</b>. The
    /// service checks the path is really gone before it forgets it: the index never changes
    /// under a file that is still on the disk.
    /// </para>
    /// </remarks>
    private void Forget(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        var input = reader.ReadString(4096);
        var slot = RequireReady(drive);

        // "X:\folder\*" asks about the folder's contents.
        var contentsOnly = input.EndsWith("\\*", StringComparison.Ordinal);
        if (contentsOnly)
        {
            input = input[..^2];
        }

        string full;
        try { full = System.IO.Path.GetFullPath(input); }
        catch (Exception) { throw new ServiceException(ErrorCode.BadPath, "That is not a usable path."); }

        var root = $"{drive}:\\";
        // A path equal to the root itself is refused, so the whole volume can never be forgotten
        // in one request.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length <= root.Length)
        {
            throw new ServiceException(ErrorCode.BadPath, $"{full} is not a folder or file on {drive}:.");
        }

        if (contentsOnly)
        {
            ForgetContents(drive, slot, full, root);
            return;
        }

        // The file has to be gone from the disk first, as the service sees it.
        if (AsService.Run(() => System.IO.File.Exists(full) || System.IO.Directory.Exists(full)))
        {
            throw new ServiceException(ErrorCode.BadPath, $"{full} is still on the disk.");
        }

        int forgotten;
        slot.Gate.Wait();
        try
        {
            var store = slot.Index.Store;
            var names = full[root.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
            var node = store.ResolveNames(RootNode, names);
            // A path not in the index forgets nothing and answers 0 rather than refusing.
            forgotten = node == -1 ? 0 : store.Forget(node);
        }
        finally
        {
            slot.Gate.Release();
        }

        if (forgotten > 0)
        {
            _log($"{drive}: forgot {full} ({forgotten:N0} record(s)) - gone from the disk");
        }
        _writer.WriteInt32(forgotten);
    }

    /// <summary>
    /// Forgets what is indexed under a folder but no longer on the disk, and keeps the folder.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The folder's indexed children are compared with the disk: anything indexed that is no
    /// longer there is forgotten, and what is there is left alone.
    /// </para>
    /// </remarks>
    private void ForgetContents(char drive, VolumeSlot slot, string full, string root)
    {
        string[] names = full[root.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var children = new List<(int node, string name)>();
        int folder = -1;

        // Children are gathered under the gate, then the gate is released for the disk checks, so
        // the index may change between the two holds.
        slot.Gate.Wait();
        try
        {
            var store = slot.Index.Store;
            folder = store.ResolveNames(RootNode, names);
            if (folder != -1 && store.IsDirectory(folder))
            {
                for (var child = store.FirstChild(folder); child != -1; child = store.NextSibling(child))
                {
                    if (store.IsLive(child))
                    {
                        children.Add((child, store.NameString(child)));
                    }
                }
            }
        }
        finally
        {
            slot.Gate.Release();
        }

        // The disk is checked with the gate released, so queries on the volume do not wait on it.
        var gone = AsService.Run(() => children
            .Where(child => !File.Exists(Path.Combine(full, child.name))
                         && !Directory.Exists(Path.Combine(full, child.name)))
            .ToList());

        var forgotten = 0;
        if (gone.Count > 0)
        {
            slot.Gate.Wait();
            try
            {
                // Only children still in the same place, under the same name, are forgotten.
                var store = slot.Index.Store;
                // Because the gate was released, each node is rechecked: still live, still under
                // the same folder and still under the same name. A record number reused meanwhile
                // for another file is left alone.
                var nodes = gone
                    .Where(child => store.IsLive(child.node)
                                 && store.Parent(child.node) == folder
                                 && store.NameEquals(child.node, child.name, true))
                    .Select(child => child.node)
                    .ToList();
                forgotten = store.ForgetMany(nodes);
            }
            finally
            {
                slot.Gate.Release();
            }
        }
        
        if (forgotten > 0)
        {
            // The first count is children found gone; the second is records forgotten, which can
            // be larger when a forgotten child had records beneath it.
            _log($"{drive}: forgot {gone.Count:N0} thing(s) under {full} ({forgotten:N0} record(s)) - gone from the disk");
        }
        _writer.WriteInt32(forgotten);
    }

    /// <summary>
    /// Finds files whose name contains the text - the whole index is one flat sequence, so this
    /// never descends a tree, and the answer is clipped to what the caller may read.
    /// </summary>
    private void Search(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        var text = reader.ReadString(512);
        var take = reader.ReadInt32();
        // The length check uses the trimmed text, so padding with spaces cannot get a one- or
        // two-character search past the three-character minimum.
        if (text.Trim().Length < 3)
        {
            throw new ServiceException(ErrorCode.BadPath, "A search needs at least 3 characters.");
        }
        // Clamping take keeps a zero, negative or huge page size within 1 to 500 instead of
        // refusing it.
        take = Math.Clamp(take, 1, 500);

        var slot = RequireReady(drive);
        var root = $"{drive}:\\";
        RequireReadable(root);
        string needle = text.Trim().ToLowerInvariant();

        // Whether the needle is plain ASCII, which the name match is told.
        bool ascii = System.Text.Ascii.IsValid(needle);
        byte[] needleUtf8 = System.Text.Encoding.UTF8.GetBytes(needle);

        var stopwatch = Stopwatch.StartNew();
        var matches = new List<int>(256);
        long scanned = 0;
        slot.Gate.Wait();
        try
        {
            var store = slot.Index.Store;
            store.EnsureLinks();

            // The arena is split into one slice per processor, up to eight. Every slice stops
            // once the shared count of matches reaches the cap.
            int slices = Math.Clamp(Environment.ProcessorCount, 1, 8);
            // The +1 keeps the slices covering the whole arena when Capacity does not divide
            // evenly. Example: Capacity 100 over 8 slices gives span 13, and the last slice is
            // clipped to 100 by the Math.Min below.
            int span = store.Capacity / slices + 1;

            var perSlice = new List<int>[slices];
            long counted = 0;
            int cap = 10000;

            Parallel.For(0, slices, slice =>
            {
                // Each slice writes only its own list, so the lists need no lock; they are merged
                // only after Parallel.For returns.
                var hits = perSlice[slice] = new List<int>(64);
                int start = slice * span;
                int end = Math.Min(start + span, store.Capacity);
                long localScanned = 0;
                for (var node = start; node < end; node++)
                {
                    if (!store.Exists(node) || !store.InUse(node))
                    {
                        continue;
                    }
                    localScanned++;
                    if (store.NameContains(node, needleUtf8, ascii))
                    {
                        hits.Add(node);
                        // The shared count can pass the cap by up to one per slice, since each
                        // slice checks after its own increment; the total of matches reported is
                        // therefore at least the cap, not exactly it.
                        if (Interlocked.Increment(ref counted) >= cap)
                        {
                            break;
                        }
                    }
                }

                Interlocked.Add(ref scanned, localScanned);
            });

            foreach (var hits in perSlice)
            {
                matches.AddRange(hits);
            }

            // Sorts every match, not just the page, biggest allocation first, so the page holds
            // the largest matches the caller may read. Sorting compares rollups, so it runs under
            // the gate.
            matches.Sort((a, b) => store.RollupOf(b).Allocated.CompareTo(store.RollupOf(a).Allocated));

            // Paths are built only until the page is full; each row is checked against the
            // caller's access to its parent folder.
            var named = 0;
            var rowHandles = new List<int>(Math.Min(take, matches.Count));
            foreach (var handle in matches)
            {
                // Rows the caller may not read are skipped without counting toward take, so a page
                // can reach deeper into the sorted matches than its own size.
                if (named >= take) break;
                var path = store.GetPath(handle, root);
                var parent = Path.GetDirectoryName(path) ?? root;
                if (_caller.IsElevatedAdministrator || _access.Lookup(_caller.Sid, drive, store.Parent(handle),
                        () => CallerIdentity.CanRead(_pipe, parent)))
                {
                    rowHandles.Add(handle);
                    named++;
                }
            }
            stopwatch.Stop();

            // The count sent is every match found, before access clipping, while the rows are only
            // those the caller may read.
            _writer.WriteInt32(matches.Count);
            _writer.WriteInt32((int)scanned);
            _writer.WriteInt32((int)stopwatch.ElapsedMilliseconds);
            _writer.WriteInt32(rowHandles.Count);
            foreach (var handle in rowHandles)
            {
                WriteEntry(store, handle, Path.GetDirectoryName(store.GetPath(handle, root)) ?? root, drive);
                _writer.WriteString(store.GetPath(handle, root)); // The full path.
            }
        }
        finally
        {
            slot.Gate.Release();
        }
    }

    /// <summary>
    /// The files on the drive with one of the given extensions, in index order, a page at a
    /// time - computed fresh from the index on every request.
    /// </summary>
    private void ListByExtension(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        var minimumBytes = reader.ReadInt64();
        var skip = Math.Max(0, reader.ReadInt32());
        var take = Math.Clamp(reader.ReadInt32(), 1, 4096);

        // The extensions asked for, lower-cased, each with its leading dot.
        var extensions = reader.ReadString(1024).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(extension => System.Text.Encoding.UTF8.GetBytes((extension.StartsWith('.') ? extension : "." + extension).ToLowerInvariant()))
            .ToArray();
        if (extensions.Length == 0)
        {
            throw new ServiceException(ErrorCode.BadPath, "No extensions given.");
        }

        var slot = RequireReady(drive);
        var root = $"{drive}:\\";
        RequireReadable(root);

        slot.Gate.Wait();
        try
        {
            var store = slot.Index.Store;
            store.EnsureLinks();

            // The extension is the tail of the name - matched against the UTF-8 bytes in place.
            var matched = 0;
            var skipped = 0;
            var kept = new List<int>(take);
            // The skip is applied to the filtered sequence, so every page walks the whole arena
            // from node 0 again.
            for (var node = 0; node < store.Capacity; node++)
            {
                if (!store.Exists(node) || !store.InUse(node) || store.IsDirectory(node) || store.Logical(node) < minimumBytes)
                {
                    continue;
                }
                var name = store.NameUtf8(node);
                var matches = false;
                foreach (var extension in extensions)
                {
                    // The name has to be strictly longer than the extension, so a file named just
                    // ".txt" does not match ".txt".
                    if (name.Length > extension.Length && EndsFolded(name, extension))
                    {
                        matches = true;
                        break;
                    }
                }
                if (!matches)
                {
                    continue;
                }
                if (!_caller.IsElevatedAdministrator)
                {
                    var parentPath = Path.GetDirectoryName(store.GetPath(node, root)) ?? root;
                    if (!_access.Lookup(_caller.Sid, drive, store.Parent(node), () => CallerIdentity.CanRead(_pipe, parentPath)))
                    {
                        continue;
                    }
                }

                // Matched counts every readable match, including those skipped or past the page,
                // so the client can page through the total.
                matched++;
                if (skipped < skip)
                {
                    skipped++;
                }
                else if (kept.Count < take)
                {
                    kept.Add(node);
                }
            }

            _writer.WriteInt32(matched);
            _writer.WriteInt32(kept.Count);
            foreach (var node in kept)
            {
                var path = store.GetPath(node, root);
                WriteEntry(store, node, Path.GetDirectoryName(path) ?? root, drive);
                _writer.WriteString(path);
            }
        }
        finally
        {
            slot.Gate.Release();
        }
    }

    /// <summary>
    /// Whether <paramref name="name"/> ends with <paramref name="suffixLower"/>, folding ASCII case
    /// byte by byte, so extension matching never allocates per record.
    /// </summary>
    private static bool EndsFolded(ReadOnlySpan<byte> name, ReadOnlySpan<byte> suffixLower)
    {
        if (name.Length < suffixLower.Length)
        {
            return false;
        }
        var tail = name[(name.Length - suffixLower.Length)..];
        for (var i = 0; i < tail.Length; i++)
        {
            byte c = tail[i];
            // Only ASCII A to Z are folded; other bytes, including those of multi-byte UTF-8
            // characters, have to match exactly.
            if (c is >= (byte)'A' and <= (byte)'Z')
            {
                c += 0x20;
            }
            if (c != suffixLower[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The practical findings, read fresh from the index on every request, one group per
    /// finding with the size it accounts for and its largest member.
    /// </summary>
    private void Findings(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        var slot = RequireReady(drive);
        var root = $"{drive}:\\";
        RequireReadable(root);

        var stopwatch = Stopwatch.StartNew();
        slot.Gate.Wait();
        try
        {
            var store = slot.Index.Store;
            var hits = FindingsScan.Run(store, $"{drive}:\\", out var overflow);
            var groups = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
            foreach (var hit in hits)
            {
                var path = store.GetPath(hit.Node, root);
                var parent = Path.GetDirectoryName(path) ?? root;
                if (!_caller.IsElevatedAdministrator && !_access.Lookup(_caller.Sid, drive, store.Parent(hit.Node),
                        () => CallerIdentity.CanRead(_pipe, parent)))
                {
                    continue; // Left out of the groups for a caller who may not read it.
                }
                var rollup = store.RollupOf(hit.Node);
                if (!groups.TryGetValue(hit.Rule, out var group))
                {
                    groups[hit.Rule] = group = new Group(hit.Rule);
                }
                group.Count++;
                group.Allocated += rollup.Allocated;
                group.Logical += rollup.Logical;
                group.Files += rollup.Files;
                if (rollup.Allocated > group.LargestBytes)
                {
                    group.LargestBytes = rollup.Allocated;
                    group.LargestNode = hit.Node;
                    group.LargestPath = path;
                }
            }
            stopwatch.Stop();

            // Only the 64 groups with the most allocation are sent; smaller ones are dropped
            // silently.
            var ordered = groups.Values
                .OrderByDescending(group => group.Allocated)
                .Take(64)
                .ToList();
            // The overflow count is clipped to int.MaxValue because the protocol field is 32 bits.
            _writer.WriteInt32((int)Math.Min(overflow, int.MaxValue));
            _writer.WriteInt32((int)stopwatch.ElapsedMilliseconds);
            _writer.WriteInt32(ordered.Count);
            foreach (var group in ordered)
            {
                _writer.WriteString(group.Name);
                _writer.WriteInt32(group.Count);
                _writer.WriteInt64(group.Allocated);
                _writer.WriteInt64(group.Logical);
                _writer.WriteInt32(group.Files);
                _writer.WriteInt32(group.LargestNode);
                _writer.WriteString(group.LargestPath);
            }
        }
        finally
        {
            slot.Gate.Release();
        }
    }

    private sealed class Group(string name)
    {
        public string Name { get; } = name;
        public int Count;
        public long Allocated;
        public long Logical;
        public int Files;
        /// <summary>
        /// Starting at -1 lets the first member become the largest even when its allocation is 0.
        /// </summary>
        public long LargestBytes = -1;
        public int LargestNode = -1;
        public string LargestPath = string.Empty;
    }

    /// <summary>The files behind one Category row - a fresh walk of the index, nothing precomputed.</summary>
    private void Category(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        var category = (global::Reclaim.Ipc.Category)reader.ReadByte();
        var parameter = reader.ReadInt64();
        // Unlike the other pages, take may be 0 here, which sends the totals with no rows.
        var take = Math.Clamp(reader.ReadInt32(), 0, 4000);

        var slot = RequireReady(drive);
        var root = $"{drive}:\\";
        RequireReadable(root);
        var stopwatch = Stopwatch.StartNew();
        slot.Gate.Wait();
        try
        {
            var store = slot.Index.Store;
            List<int> unclipped;
            long counted;
            long bytes;
            switch (category)
            {
                case global::Reclaim.Ipc.Category.Stale:
                    unclipped = StaleScan.Run(store, parameter, out counted, out bytes);
                    break;
                case global::Reclaim.Ipc.Category.Large:
                {
                    unclipped = new List<int>();
                    counted = 0;
                    bytes = 0;
                    for (var i = 0; i < store.Capacity; i++)
                    {
                        // The Large category counts and lists directories only, by their rollup,
                        // so a file never appears here however big.
                        if (!store.Exists(i) || !store.InUse(i) || !store.IsDirectory(i))
                        {
                            continue;
                        }
                        counted++;
                        var rollup = store.RollupOf(i);
                        var size = rollup.Allocated;
                        if (size >= parameter)
                        {
                            unclipped.Add(i);
                            // A large folder inside a large folder is already in that folder's bytes.
                            var parent = store.Parent(i);
                            if (parent == i || (uint)parent >= (uint)store.Capacity || !store.InUse(parent)
                                || store.RollupOf(parent).Allocated < parameter)
                            {
                                bytes += size;
                            }
                        }
                    }
                    break;
                }
                case global::Reclaim.Ipc.Category.Empty:
                    unclipped = EmptyScan.Run(store, out counted, out bytes);
                    break;
                case global::Reclaim.Ipc.Category.Findings:
                {
                    var hits = FindingsScan.Run(store, $"{drive}:\\", out counted);
                    unclipped = new List<int>(hits.Count);
                    bytes = 0;
                    foreach (var hit in hits)
                    {
                        unclipped.Add(hit.Node);
                        bytes += store.RollupOf(hit.Node).Allocated;
                    }
                    break;
                }
                default:
                    throw new ServiceException(ErrorCode.BadPath, "Unknown category.");
            }
            unclipped.Sort((a, b) => store.RollupOf(b).Allocated.CompareTo(store.RollupOf(a).Allocated));
            var rows = new List<int>(Math.Min(take, unclipped.Count));
            foreach (var node in unclipped)
            {
                if (rows.Count >= take)
                {
                    break;
                }
                var path = store.GetPath(node, root);
                var parent = Path.GetDirectoryName(path) ?? root;
                if (_caller.IsElevatedAdministrator || _access.Lookup(_caller.Sid, drive, store.Parent(node),
                        () => CallerIdentity.CanRead(_pipe, parent)))
                {
                    rows.Add(node);
                }
            }
            stopwatch.Stop();
            // The count and bytes sent describe every item found, before access clipping; only the
            // rows are clipped to what the caller may read.
            _writer.WriteInt32(unclipped.Count);
            _writer.WriteInt64(bytes);
            _writer.WriteInt32((int)Math.Min(counted, int.MaxValue));
            _writer.WriteInt32((int)stopwatch.ElapsedMilliseconds);
            _writer.WriteInt32(rows.Count);
            foreach (var node in rows)
            {
                var path = store.GetPath(node, root);
                WriteEntry(store, node, Path.GetDirectoryName(path) ?? root, drive);
                _writer.WriteString(path);
            }
        }
        finally
        {
            slot.Gate.Release();
        }
    }

    /// <summary>
    /// The same bytes, allocated again under another name - see <see cref="DuplicateJob"/> for
    /// the bounds. Starts or reports the volume's duplicate run.
    /// </summary>
    private void Duplicates(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        // Sizes under 64 KB are raised to 64 KB, so a small or negative minimum cannot widen the
        // duplicate run.
        var minBytes = Math.Max(64 * 1024L, reader.ReadInt64());
        var slot = RequireReady(drive);
        var root = $"{drive}:\\";
        RequireReadable(root);

        var job = slot.Duplicates;
        var bounded = AsService.Run(() => Volumes.Describe(drive).Filesystem.Equals("ReFS", StringComparison.OrdinalIgnoreCase));
        job.Start(minBytes, bounded, () =>
        {
            // The candidates are collected under the volume's lock.
            slot.Gate.Wait();
            try
            {
                var candidates = DuplicateScan.Candidates(slot.Index.Store, root, minBytes, out var considered);
                job.Progress.FilesConsidered = considered;
                return candidates;
            }
            finally
            {
                slot.Gate.Release();
            }
        }, DuplicateBudgetBytes, _log);

        // A job that is neither running, failed nor finished is reported as Running.
        var state = job.Running ? DuplicateState.Running
            : job.Error.Length > 0 ? DuplicateState.Failed
            : job.Finished ? DuplicateState.Done
            : DuplicateState.Running;
        _writer.WriteByte((byte)state);
        _writer.WriteInt64(job.MinBytes);
        _writer.WriteInt64(job.Progress.FilesConsidered);
        _writer.WriteInt64(job.Progress.FilesToRead);
        _writer.WriteInt64(job.Progress.FilesRead);
        _writer.WriteInt64(job.Progress.BytesRead);
        _writer.WriteByte((byte)(job.Progress.BudgetSpent ? 1 : 0));
        _writer.WriteInt32(job.Milliseconds);
        _writer.WriteString(job.Error);

        // Until the run is done, the three group fields are still written as zeros, so the reply
        // keeps the same shape in every state.
        if (state != DuplicateState.Done)
        {
            _writer.WriteInt64(0); // What the shown groups could free.
            _writer.WriteInt32(0); // All groups found.
            _writer.WriteInt32(0); // The group rows themselves.
            return;
        }

        var groups = job.Groups;
        var shown = new List<(DuplicateScan.Group Group, List<DuplicateScan.Member> Members)>();
        long deletableWaste = 0;
        var readable = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            var members = new List<DuplicateScan.Member>(group.Members.Count);
            foreach (var member in group.Members)
            {
                if (_caller.IsElevatedAdministrator || CanList(readable, member.Path))
                {
                    members.Add(member);
                }
            }
            // Groups are clipped per caller, so a group whose visible copies drop below two is
            // left out, and what it frees is counted only from the visible copies.
            if (members.Count < 2)
            {
                continue; // Fewer than two copies this caller may see is no duplicate to them.
            }
            shown.Add((group, members));
            deletableWaste += group.Frees(members.Count);
            // At most 200 groups are sent, and at most 16 members of each below, while the member
            // count sent is the full visible count.
            if (shown.Count >= 200)
            {
                break;
            }
        }

        _writer.WriteInt64(deletableWaste);
        // This is every group the job found, not only those shown to this caller.
        _writer.WriteInt32(groups.Count);
        _writer.WriteInt32(shown.Count);
        foreach (var (group, members) in shown)
        {
            var memberCount = Math.Min(members.Count, 16);
            _writer.WriteInt64(group.Size);
            _writer.WriteInt32(members.Count);
            _writer.WriteInt64(group.Frees(members.Count));
            _writer.WriteInt32(memberCount);
            for (var i = 0; i < memberCount; i++)
            {
                _writer.WriteInt32(members[i].Node);
                _writer.WriteString(members[i].Path);
            }
        }
    }

    /// <summary>
    /// Whether the caller may list the folder holding this file. The answer is remembered per
    /// folder, so a folder full of duplicates is asked once, and a file whose folder cannot even
    /// be resolved is not listable at all.
    /// </summary>
    private bool CanList(Dictionary<string, bool> readable, string filePath)
    {
        var folder = Path.GetDirectoryName(filePath) ?? string.Empty;
        // A path with no folder part, such as a root, gives an empty or null folder and is treated
        // as not listable.
        if (folder.Length == 0)
        {
            return false;
        }
        if (readable.TryGetValue(folder, out var answer))
        {
            return answer;
        }
        return readable[folder] = CallerIdentity.CanRead(_pipe, folder);
    }

    private void ShadowCopies(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        RequireDrive(drive);
        RequireReadable($"{drive}:\\");
        var report = ShadowStore.For(drive, _log);
        _writer.WriteInt32(report.Count);
        _writer.WriteInt64(report.OldestFileTime);
        _writer.WriteInt64(report.NewestFileTime);
        _writer.WriteInt64(report.UsedBytes);
        _writer.WriteInt64(report.AllocatedBytes);
        _writer.WriteInt64(report.MaxBytes);
    }

    /// <summary>One health reading per physical drive - see <see cref="DiskHealth"/>.</summary>
    private void DiskHealthReport()
    {
        _log("disk health asked by " + _caller.Name);
        var drives = DiskHealth.Read(_log);
        _log($"disk health asked by {_caller.Name}: {drives.Count} letter(s)");
        _writer.WriteInt32(drives.Count);
        foreach (var drive in drives)
        {
            _writer.WriteChar(drive.Drive);
            _writer.WriteString(drive.Model);
            _writer.WriteInt32(drive.MediaType);
            _writer.WriteInt32(drive.BusType);
            _writer.WriteInt32(drive.Health);
            _writer.WriteInt64(drive.SizeBytes);
            _writer.WriteByte(drive.HasCounters ? (byte)1 : (byte)0);
            _writer.WriteInt32(drive.Temperature);
            _writer.WriteInt32(drive.TemperatureMax);
            _writer.WriteInt32(drive.Wear);
            _writer.WriteInt64(drive.PowerOnHours);
            _writer.WriteInt64(drive.UncorrectedErrors);
            _writer.WriteByte(drive.PredictFailure ? (byte)1 : (byte)0);
        }
    }

    private void GetPath(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        var node = reader.ReadInt32();
        var slot = RequireListable(drive);

        // Still being read - ask the walk itself.
        if (slot.Index == null)
        {
            var reading = slot.PreviewBuilder
                ?? throw new ServiceException(ErrorCode.Unavailable, $"{drive}: is still being read.");
            var store = reading.Store;
            if ((uint)node >= (uint)store.Capacity || !store.Exists(node) || !store.InUse(node))
            {
                throw new ServiceException(ErrorCode.Unavailable, $"{drive}: is still being read; that item has not been reached yet.");
            }
            WriteReadablePath(store, node, drive);
            return;
        }

        slot.Gate.Wait();
        try
        {
            var store = slot.Index.Store;
            RequireNode(store, node);
            WriteReadablePath(store, node, drive);
        }
        finally
        {
            slot.Gate.Release();
        }
    }

    /// <summary>
    /// A node's path, sent only when the caller may read the folder holding it - the refusal names
    /// no path.
    /// </summary>
    private void WriteReadablePath(NodeStore store, int node, char drive)
    {
        var root = $"{drive}:\\";
        var folder = store.Parent(node);
        if (!CanRead(drive, folder, store.Exists(folder) ? store.GetPath(folder, root) : root))
        {
            throw new ServiceException(ErrorCode.AccessDenied, "You do not have permission to read the folder that holds that item.");
        }
        _writer.WriteString(store.GetPath(node, root));
    }

    private void GetChildren(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        var node = reader.ReadInt32();
        var sort = (SortBy)reader.ReadByte();
        var descending = reader.ReadByte() != 0;
        var offset = reader.ReadInt32();
        var count = reader.ReadInt32();

        if (offset < 0)
        {
            throw new ServiceException(ErrorCode.BadPath, "Negative offset.");
        }
        if (count < 0 || count > 4096)
        {
            throw new ServiceException(ErrorCode.BadPath, "Page size must be between 0 and 4096.");
        }

        var slot = RequireListable(drive);
        if (slot.Index == null)
        {
            PreviewChildren(slot, node, sort, descending, offset, count);
            return;
        }

        // Reads hold no lock on tree data - only this, which serializes reads against a rebuild.
        slot.Gate.Wait();
        try
        {
            var store = slot.Index.Store;
            RequireNode(store, node);
            store.EnsureLinks();

            if (!store.IsDirectory(node))
            {
                throw new ServiceException(ErrorCode.BadPath, "That node is not a directory.");
            }
            var nodePath = store.GetPath(node, $"{drive}:\\");
            RequireReadable(nodePath);

            // The sorted order is cached per drive, node, sort and direction; the factory runs
            // only when the cache has none, and it runs under the gate.
            var ordered = _sorted.Ordered(drive, store, node, sort, descending, () =>
            {
                var list = Collect(store, node);
                Sort(store, list, sort, descending);
                return list.ToArray();
            });

            var total = ordered.Length;
            // An offset past the end gives zero rows rather than an error. Example: 10 children
            // with offset 12 gives start 10 and 0 rows.
            var start = Math.Min(offset, total);
            var rows = Math.Min(count, total - start);
            _writer.WriteInt32(total);
            _writer.WriteInt32(rows);
            for (var i = 0; i < rows; i++)
            {
                WriteEntry(store, ordered[start + i], nodePath, drive);
            }
        }
        finally
        {
            slot.Gate.Release();
        }
    }

    /// <summary>
    /// A folder's children while the volume is still being read - from the tree as far as the
    /// walk has got, never from the index.
    /// </summary>
    private void PreviewChildren(VolumeSlot slot, int node, SortBy sort, bool descending, int offset, int count)
    {
        var preview = slot.Preview ?? throw new ServiceException(ErrorCode.Unavailable, $"{slot.Drive}: is still being read ({slot.Progress * 100d:F0}%).");

        IReadOnlyList<PreviewEntry> entries;
        string folder;

        // The volume's own folder is answered from the preview's list, not the builder.
        if (node == preview.RootNode)
        {
            folder = $"{slot.Drive}:\\";
            RequireReadable(folder);
            entries = preview.Entries;
        }
        else
        {
            var reading = slot.PreviewBuilder ?? throw new ServiceException(ErrorCode.Unavailable, $"{slot.Drive}: is still being read ({slot.Progress * 100d:F0}%).");
            var store = reading.Store;

            // A folder not reached yet has no record.
            if ((uint)node >= (uint)store.Capacity || !store.Exists(node) || !store.InUse(node))
            {
                throw new ServiceException(ErrorCode.Unavailable, $"{slot.Drive}: is still being read; that folder has not been reached yet.");
            }
            if (!store.IsDirectory(node))
            {
                throw new ServiceException(ErrorCode.BadPath, "That node is not a directory.");
            }
            folder = store.GetPath(node, $"{slot.Drive}:\\");
            RequireReadable(folder);

            var clock = Stopwatch.StartNew();
            entries = reading.Children(node);
            clock.Stop();
            _log($"{slot.Drive}: partial drill under node {node} — {entries.Count} children in {clock.ElapsedMilliseconds} ms (still reading)");
        }

        var rows = new List<PreviewEntry>(entries);
        rows.Sort(Compare(sort, descending));
        var total = rows.Count;
        var start = Math.Min(offset, total);
        var shown = Math.Min(count, total - start);
        _writer.WriteInt32(total);
        _writer.WriteInt32(shown);
        for (var i = 0; i < shown; i++)
        {
            WritePreviewEntry(rows[start + i], folder, slot.Drive);
        }
    }

    /// <summary>The ordering a <see cref="SortBy"/> asks for, over preview rows.</summary>
    private static Comparison<PreviewEntry> Compare(SortBy by, bool descending)
    {
        Comparison<PreviewEntry> compare = by switch
        {
            SortBy.Logical => (a, b) => a.Logical.CompareTo(b.Logical),
            SortBy.Files => (a, b) => a.Files.CompareTo(b.Files),
            SortBy.Modified => (a, b) => a.LastWriteFileTime.CompareTo(b.LastWriteFileTime),
            SortBy.Name => (a, b) =>
            {
                var ordinal = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                // Names that differ only in case are ordered ordinally as a tiebreak, so the sort
                // is stable across requests.
                return ordinal != 0 ? ordinal : string.CompareOrdinal(a.Name, b.Name);
            },
            _ => (a, b) => a.Allocated.CompareTo(b.Allocated),
        };
        // Descending swaps the arguments instead of negating the result, which avoids negating
        // int.MinValue.
        return descending ? (a, b) => compare(b, a) : compare;
    }

    private void WritePreviewEntry(PreviewEntry entry, string root, char drive)
    {
        var directory = (entry.Flags & WalkFlags.Directory) != 0;

        // A row whose rollup the walk has not completed is marked partial.
        var flags = (entry.Flags & WalkFlags.RollupComplete) != 0 ? EntryFlags.None : EntryFlags.RollupPartial;
        if (directory)
        {
            flags |= EntryFlags.IsDirectory;
        }
        if ((entry.Flags & WalkFlags.ReparsePoint) != 0)
        {
            flags |= EntryFlags.IsReparsePoint;
        }
        if ((entry.Flags & WalkFlags.Compressed) != 0)
        {
            flags |= EntryFlags.IsCompressed;
        }
        if ((entry.Flags & WalkFlags.Sparse) != 0)
        {
            flags |= EntryFlags.IsSparse;
        }
        if ((entry.Flags & WalkFlags.Offline) != 0)
        {
            flags |= EntryFlags.IsOffline;
        }

        // A folder the caller may not look inside is named, but its rollup is not sent.
        var lockedByAccess = directory && !_caller.IsElevatedAdministrator
            && !_access.Lookup(_caller.Sid, drive, entry.NodeId,
                () => CallerIdentity.CanRead(_pipe, Path.Combine(root, entry.Name)));

        // Same field order as the index's own rows, so the client reads one shape.
        _writer.WriteInt32(entry.NodeId);
        _writer.WriteString(entry.Name);
        _writer.WriteInt64(lockedByAccess ? 0 : entry.Allocated);
        _writer.WriteInt64(lockedByAccess ? 0 : entry.Logical);
        // The preview has no reclaimable figure, so 0 is sent in its place to keep the index's row
        // shape.
        _writer.WriteInt64(0);
        _writer.WriteInt32(lockedByAccess ? 0 : entry.Files);
        _writer.WriteInt32(lockedByAccess ? 0 : entry.Directories);
        _writer.WriteInt64(entry.LastWriteFileTime);
        // The preview has no subtree-newest time, so the folder's own write time stands in for it.
        _writer.WriteInt64(lockedByAccess ? 0 : entry.LastWriteFileTime);
        _writer.WriteInt64(0);
        _writer.WriteByte((byte)(lockedByAccess ? flags | EntryFlags.AccessDenied : flags));
    }

    private static List<int> Collect(NodeStore store, int parent)
    {
        var children = new List<int>(64);
        for (var child = store.FirstChild(parent); child != -1; child = store.NextSibling(child))
        {
            if (store.Exists(child) && store.InUse(child))
            {
                children.Add(child);
            }
        }
        return children;
    }

    private static void Sort(NodeStore store, List<int> children, SortBy by, bool descending)
    {
        Comparison<int> compare = by switch
        {
            SortBy.Logical => (a, b) => store.RollupOf(a).Logical.CompareTo(store.RollupOf(b).Logical),
            SortBy.Files => (a, b) => store.RollupOf(a).Files.CompareTo(store.RollupOf(b).Files),
            SortBy.Modified => (a, b) => store.LastWriteFileTime(a).CompareTo(store.LastWriteFileTime(b)),
            SortBy.Name => (a, b) => store.CompareNamesFolded(a, b),
            _ => (a, b) => store.RollupOf(a).Allocated.CompareTo(store.RollupOf(b).Allocated),
        };
        children.Sort(descending ? (a, b) => compare(b, a) : compare);
    }

    /// <summary>
    /// The biggest part of the subtree under a folder, in one round trip.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The walk takes the largest items first, skips anything smaller than a twenty-thousandth of
    /// the folder (and never under 64 KB), stops at 2000 rows, and only enters folders the caller
    /// may read.
    /// </para>
    /// </remarks>
    private void Subtree(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        var folder = reader.ReadInt32();

        var slot = RequireListable(drive);
        if (slot.Index == null)
        {
            // Still being read: there is no subtree to send yet.
            _writer.WriteInt32(0);
            return;
        }

        slot.Gate.Wait();
        try
        {
            var store = slot.Index.Store;
            RequireNode(store, folder);
            store.EnsureLinks();
            if (!store.IsDirectory(folder))
            {
                throw new ServiceException(ErrorCode.BadPath, "That node is not a directory.");
            }
            var folderPath = $"{drive}:\\";
            var folderBase = store.GetPath(folder, folderPath);
            RequireReadable(folderBase);

            var nodes = new List<int> { folder };
            var parents = new List<int> { -1 };
            var paths = new List<string> { folderBase };
            // The floor is a twenty-thousandth of the folder, never under 64 KB. Example: a 100 GB
            // folder gives a floor of about 5 MB; a 1 GB folder gives 64 KB.
            var floor = Math.Max(store.RollupOf(folder).Allocated / 20000, 64 * 1024);
            var frontier = new PriorityQueue<(int Node, int Parent), long>();
            PushChildren(store, folder, 0, floor, frontier);
            // The queue is keyed by negated allocation, so the largest item anywhere in the
            // frontier comes out next, across all depths.
            while (frontier.Count > 0 && nodes.Count < 2000)
            {
                var (child, parent) = frontier.Dequeue();
                var index = nodes.Count;
                var childPath = Path.Combine(paths[parent], store.NameString(child));
                nodes.Add(child);
                parents.Add(parent);
                paths.Add(childPath);

                // Only folders the caller may read are entered.
                if (store.IsDirectory(child) && !store.IsReparsePoint(child) && CanRead(drive, child, childPath))
                {
                    PushChildren(store, child, index, floor, frontier);
                }
            }

            _writer.WriteInt32(nodes.Count);
            for (var i = 0; i < nodes.Count; i++)
            {
                _writer.WriteInt32(parents[i]);
                // The folder itself is row 0, with parent -1; its entry is written against its own
                // parent path so its path hash matches the one a GetChildren row would give it.
                var parent = parents[i] < 0
                    ? Path.GetDirectoryName(folderBase) ?? folderPath // The folder itself, under its own parent.
                    : paths[parents[i]];
                WriteEntry(store, nodes[i], parent, drive);
            }
        }
        finally
        {
            slot.Gate.Release();
        }
    }

    /// <summary>
    /// The accounts that own the most space on the volume, each with the folders it owns,
    /// clipped to the folders the caller may read.
    /// </summary>
    private void Owners(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        var take = Math.Clamp((int)reader.ReadByte(), 1, 50);
        var slot = RequireListable(drive);
        if (slot.Index == null)
        {
            throw new ServiceException(ErrorCode.Unavailable, $"{drive}: is still being read.");
        }

        slot.Gate.Wait();
        try
        {
            var index = slot.Index;
            var store = index.Store;
            var root = $"{drive}:\\";
            // A volume without owner data answers with zero owners instead of refusing.
            if (!index.HasOwners)
            {
                _writer.WriteInt32(0); // No owners to group by.
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            var owners = OwnerScan.Run(index, take);
            _log($"{drive}: owners asked by {_caller.Name} — {owners.Count} accounts in {stopwatch.ElapsedMilliseconds} ms");

            // The links the folder paths below are built from.
            store.EnsureLinks();

            _writer.WriteInt32(owners.Count);
            foreach (var owner in owners)
            {
                _writer.WriteString(owner.Sid);
                _writer.WriteString(owner.Name);
                _writer.WriteByte(owner.Orphaned ? (byte)1 : (byte)0);
                _writer.WriteInt64(owner.Allocated);
                _writer.WriteInt64(owner.Logical);
                _writer.WriteInt64(owner.Files);
                _writer.WriteInt64(owner.Directories);

                // Only folders that still exist and that the caller may open.
                var shown = new List<(OwnerScan.Folder Folder, string Path)>(owner.Folders.Count);
                foreach (var folder in owner.Folders)
                {
                    // An owner folder no longer in the store is left out instead of being refused.
                    if (!store.Exists(folder.Node))
                    {
                        continue;
                    }
                    var path = store.GetPath(folder.Node, root);
                    if (!_caller.IsElevatedAdministrator && !CanRead(slot.Drive, folder.Node, path))
                    {
                        continue;
                    }
                    shown.Add((folder, path));
                }

                _writer.WriteInt32(shown.Count);
                foreach (var (folder, path) in shown)
                {
                    _writer.WriteInt32(folder.Node);
                    _writer.WriteString(path);
                    _writer.WriteInt64(folder.Allocated);
                    _writer.WriteInt64(folder.Logical);
                    _writer.WriteInt32(folder.Files);

                    // The folder's own modification time, the newest of its subtree, and the
                    // path's hash.
                    _writer.WriteInt64(store.LastWriteFileTime(folder.Node));
                    _writer.WriteInt64(store.NewestWriteFileTime(folder.Node));
                    _writer.WriteInt64(PathHash.Of(path));
                }
            }
        }
        finally
        {
            slot.Gate.Release();
        }
    }

    /// <summary>
    /// How much space a folder's files take on the volume, beside what they are allocated,
    /// measured over the subfolders the caller may read.
    /// </summary>
    private void Physical(byte[] payload)
    {
        var reader = new PayloadReader(payload);
        var drive = reader.ReadChar();
        var folder = reader.ReadInt32();

        var slot = RequireListable(drive);
        if (slot.Index == null)
        {
            throw new ServiceException(ErrorCode.Unavailable, $"{drive}: is still being read.");
        }

        slot.Gate.Wait();
        try
        {
            var store = slot.Index.Store;
            RequireNode(store, folder);
            store.EnsureLinks();
            if (!store.IsDirectory(folder))
            {
                throw new ServiceException(ErrorCode.BadPath, "That node is not a directory.");
            }
            var folderPath = store.GetPath(folder, $"{drive}:\\");
            RequireReadable(folderPath);

            // The volume's own cluster size.
            var clusterBytes = PhysicalScan.ClusterBytes(drive);
            var result = PhysicalScan.Measure(store, folder, folderPath, clusterBytes,
                (child, path) => CanRead(drive, child, path));
            _log($"{drive}: measured {folderPath} — {result.Files:N0} files, {result.Allocated / 1_048_576.0:N0} MB allocated, {result.Physical / 1_048_576.0:N0} MB on disk, {result.Unreadable} unreadable, {result.ElapsedMs} ms{(result.Capped ? ", capped" : "")}");

            _writer.WriteInt64(result.Allocated);
            _writer.WriteInt64(result.Physical);
            _writer.WriteInt32(result.Files);
            _writer.WriteInt32(result.Unreadable);
            _writer.WriteInt32(result.ElapsedMs);
            _writer.WriteByte(result.Capped ? (byte)1 : (byte)0);
        }
        finally
        {
            slot.Gate.Release();
        }
    }

    /// <summary>Whether the caller may read this node - an elevated caller always may.</summary>
    private bool CanRead(char drive, int node, string nodePath)
        => _caller.IsElevatedAdministrator || _access.Lookup(_caller.Sid, drive, node,
            () => CallerIdentity.CanRead(_pipe, nodePath));

    /// <summary>A folder's children at or above the floor, queued biggest first.</summary>
    private static void PushChildren(NodeStore store, int parent, int parentIndex, long floor,
        PriorityQueue<(int Node, int Parent), long> frontier)
    {
        foreach (var child in Collect(store, parent))
        {
            var allocated = store.RollupOf(child).Allocated;
            if (allocated >= floor)
            {
                frontier.Enqueue((child, parentIndex), -allocated);
            }
        }
    }

    private void WriteEntry(NodeStore store, int node, string parentPath, char drive, bool partial = false)
    {
        var rollup = store.RollupOf(node);
        var directory = store.IsDirectory(node);

        var flags = EntryFlags.None;
        if (directory)
        {
            flags |= EntryFlags.IsDirectory;
        }
        if (directory && partial)
        {
            flags |= EntryFlags.RollupPartial;
        }
        if (store.IsReparsePoint(node))
        {
            flags |= EntryFlags.IsReparsePoint;
        }
        // Bits 8, 16 and 32 of the node's flags are mapped to compressed, sparse and offline.
        if (((int)store.Flags(node) & 8) != 0)
        {
            flags |= EntryFlags.IsCompressed;
        }
        if (((int)store.Flags(node) & 16) != 0)
        {
            flags |= EntryFlags.IsSparse;
        }
        if (((int)store.Flags(node) & 32) != 0)
        {
            flags |= EntryFlags.IsOffline;
        }
        if (store.HardLinks(node) > 1)
        {
            flags |= EntryFlags.IsHardLinked;
        }

        // A directory the caller has no right to open is named here, but its contents are not
        // described. Without elevation the access cache is always consulted.
        var lockedByAccess = directory
            && !_caller.IsElevatedAdministrator
            && !_access.Lookup(_caller.Sid, drive, node,
                () => CallerIdentity.CanRead(_pipe, Path.Combine(parentPath, store.NameString(node))));
        if (lockedByAccess)
        {
            flags |= EntryFlags.AccessDenied;
            // A denied directory sends a zeroed rollup, no reclaimable figure and no subtree time,
            // so nothing about its contents leaks; its own name and own write time are still sent.
            rollup = default;
        }

        // NodeId, Name, the rollup, the reclaimable bytes, the node's own and its subtree's
        // newest write (0 where access was denied), the path hash, and the flags.
        _writer.WriteInt32(node);
        _writer.WriteUtf8(store.NameUtf8(node));
        _writer.WriteInt64(rollup.Allocated);
        _writer.WriteInt64(rollup.Logical);
        _writer.WriteInt64(lockedByAccess ? 0 : store.ReclaimableOf(node));
        _writer.WriteInt32(rollup.Files);
        _writer.WriteInt32(rollup.Directories);
        _writer.WriteInt64(store.LastWriteFileTime(node)); // The node's own modification time, never its subtree's.
        _writer.WriteInt64(lockedByAccess ? 0 : store.NewestWriteFileTime(node));
        // The full path's hash rather than the node, whose number may be reused.
        _writer.WriteInt64(PathHash.Of(Path.Combine(parentPath, store.NameString(node))));
        _writer.WriteByte((byte)flags);
    }

    private static void RequireDrive(char drive)
    {
        if (!char.IsAsciiLetter(drive))
        {
            throw new ServiceException(ErrorCode.BadPath, "Not a drive letter.");
        }
    }

    /// <summary>
    /// The volume for a query that walks an in-memory index - ready, or refused.
    /// </summary>
    /// <remarks>
    /// A volume that is neither ready, being read nor retired is asked to be read again by the
    /// query itself.
    /// </remarks>
    private VolumeSlot RequireReady(char drive)
    {
        RequireDrive(drive);
        var slot = _indexes.Find(drive) ?? throw new ServiceException(ErrorCode.NotIndexed, $"{drive}: has not been indexed.");
        slot.Touch();
        switch (slot.State)
        {
            // A Ready or Stale slot with no index falls through to Reopen rather than being
            // returned.
            case IndexState.Ready or IndexState.Stale:
                if (slot.Index != null) return slot;
                break;
            case IndexState.Reading:
                throw new ServiceException(ErrorCode.Unavailable, $"{drive}: is still being read ({slot.Progress * 100d:F0}%).");
            case IndexState.Retired:
                throw new ServiceException(ErrorCode.Internal, slot.Message);
        }
        throw Reopen(drive, slot);
    }

    /// <summary>
    /// The volume for a query that does not need an in-memory index - a volume still being read
    /// answers from its <see cref="ScanPreview"/> instead.
    /// </summary>
    private VolumeSlot RequireListable(char drive)
    {
        RequireDrive(drive);
        var slot = _indexes.Find(drive) ?? throw new ServiceException(ErrorCode.NotIndexed, $"{drive}: has not been indexed.");
        slot.Touch();
        // A volume still being read is listable only once its preview exists; otherwise the check
        // falls back to RequireReady, which refuses it.
        if (slot.State == IndexState.Reading && slot.Preview is not null)
        {
            return slot;
        }
        return RequireReady(drive);
    }

    /// <summary>
    /// Starts a read when the query itself needs one, and says the volume is being read.
    /// </summary>
    private ServiceException Reopen(char drive, VolumeSlot slot)
    {
        // The query itself asks for the read, without a rebuild, then refuses with Unavailable so
        // the client can ask again later.
        _indexes.Request(drive, force: false);
        var message = slot.Message;
        var why = message != null && message.Length > 0 ? $"{drive}: {message} — reading it again." : $"{drive}: is being read.";
        return new ServiceException(ErrorCode.Unavailable, why);
    }

    private static void RequireNode(NodeStore store, int node)
    {
        if ((uint)node >= (uint)store.Capacity || !store.Exists(node) || !store.InUse(node))
        {
            throw new ServiceException(ErrorCode.BadPath, "No such node.");
        }
    }

    /// <summary>
    /// Refuses a path the caller cannot read - checked under their own token, unless they are
    /// an elevated administrator.
    /// </summary>
    private void RequireReadable(string path)
    {
        if (_caller.IsElevatedAdministrator || CallerIdentity.CanRead(_pipe, path))
        {
            return;
        }
        throw new ServiceException(ErrorCode.AccessDenied, $"You do not have permission to read {path}.");
    }

    /// <summary>The caller's refusal, in the protocol's own words.</summary>
    private static ServiceException Refused(string path, System.ComponentModel.Win32Exception ex) => ex.NativeErrorCode switch
    {
        ErrorFileNotFound or ErrorPathNotFound or ErrorBadNetPath or ErrorInvalidName =>
            new ServiceException(ErrorCode.BadPath, "There is no such folder as " + path + "."),
        ErrorAccessDenied =>
            new ServiceException(ErrorCode.AccessDenied, "You do not have permission to read " + path + "."),
        _ =>
            new ServiceException(ErrorCode.Internal, "Could not open " + path + ": " + ex.Message),
    };

    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int ErrorAccessDenied = 5;
    private const int ErrorBadNetPath = 53;
    private const int ErrorInvalidName = 123;

    private List<VolumeInfo> KnownVolumes() => Volumes.Enumerate(_indexes.WalkOnly);

    /// <summary>The volumes this service can see, each with its index's state, as the service sees them.</summary>
    private void ListVolumes()
    {
        var volumes = AsService.Run(KnownVolumes);
        _writer.WriteInt32(volumes.Count);
        foreach (var volume in volumes)
        {
            _writer.WriteChar(volume.Drive);
            _writer.WriteString(volume.Label);
            _writer.WriteString(volume.Filesystem);
            _writer.WriteInt64(volume.TotalBytes);
            _writer.WriteInt64(volume.FreeBytes);
            _writer.WriteByte((byte)(_indexes.Find(volume.Drive)?.State ?? IndexState.NotIndexed));
        }
    }
}
