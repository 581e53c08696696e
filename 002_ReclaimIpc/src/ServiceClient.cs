/*
 * Opens a named-pipe connection to the service and turns each typed call into one request frame
 * and one reply frame. Every public method does two things: a write delegate lays out the request
 * payload, and a Parse delegate reads the reply fields in the exact order the service writes them.
 * AskAsync holds the pipe for the whole round trip. It then turns an Error reply into a
 * ServiceException, a mismatched opcode into a ProtocolException and a closed pipe into an
 * IOException. Instances come only from ConnectAsync, so Hello has always been exchanged before
 * any other request is sent.
 */
using System.IO.Pipes;

namespace Reclaim.Ipc;

/// <summary>
/// The client end of the pipe: one request at a time, each written as the service reads it and
/// its reply read as the service writes it. A refusal becomes a <see cref="ServiceException"/>;
/// anything else that goes wrong means the connection is lost.
/// </summary>
public sealed class ServiceClient : IDisposable
{
    /// <summary>
    /// Takes the reader by ref, so reads made inside a nested parser, such as a list item, also
    /// move the caller's reader on.
    /// </summary>
    private delegate T Parse<out T>(ref PayloadReader reader);

    /// <summary>
    /// Owned by this client and disposed with it; every frame goes over this one pipe.
    /// </summary>
    private readonly NamedPipeClientStream _pipe;

    /// <summary>The protocol has no request ids, so a request and its reply hold the pipe together.</summary>
    private readonly SemaphoreSlim _turn = new(1, 1);

    /// <summary>
    /// Private, so a client can only be had from ConnectAsync, which fills Hello before handing it
    /// out.
    /// </summary>
    private ServiceClient(NamedPipeClientStream pipe) => _pipe = pipe;

    /// <summary>What the service answered to the Hello that opened this connection.</summary>
    public HelloResult Hello { get; private set; } = null!;

    /// <summary>Connects to the service's pipe (the per-user copy's when <paramref name="userMode"/>) and says Hello.</summary>
    public static async Task<ServiceClient> ConnectAsync(int timeoutMs, CancellationToken cancellation = default, bool userMode = false)
    {
        // "." is the local machine; the pipe name is the only thing userMode changes.
        var pipe = new NamedPipeClientStream(".", userMode ? Protocol.UserPipeName : Protocol.PipeName,
            PipeDirection.InOut, PipeOptions.Asynchronous);
        var client = new ServiceClient(pipe);
        try
        {
            // Waits at most timeoutMs for the service to accept the connection before giving up.
            await pipe.ConnectAsync(timeoutMs, cancellation);
            // Hello must be the first frame on the pipe: it sends the protocol version, and the
            // reply is read as a version, a text and a one-byte flag.
            client.Hello = await client.AskAsync(Opcode.Hello, w => w.WriteUInt16(Protocol.Version),
                (ref PayloadReader r) => new HelloResult(r.ReadUInt16(), Text(ref r), r.ReadByte() != 0), cancellation);
            return client;
        }
        catch
        {
            // Any failure, including a refused Hello, disposes the half-made client so the pipe is
            // not left open, and the original exception is rethrown.
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The request has an empty payload; each volume in the reply is a char, two texts, two int64
    /// values and a state byte.
    /// </summary>
    public Task<IReadOnlyList<VolumeDto>> ListVolumesAsync(CancellationToken cancellation = default)
        => AskAsync(Opcode.ListVolumes, _ => { }, (ref PayloadReader r) => List(ref r,
            (ref PayloadReader v) => new VolumeDto(v.ReadChar(), Text(ref v), Text(ref v), v.ReadInt64(), v.ReadInt64(), (IndexState)v.ReadByte())),
            cancellation);

    public Task<StatusResult> OpenIndexAsync(char drive, CancellationToken cancellation = default)
        => AskAsync(Opcode.OpenIndex, w => w.WriteChar(drive), Status, cancellation);

    public Task<StatusResult> ReindexAsync(char drive, CancellationToken cancellation = default)
        => AskAsync(Opcode.Reindex, w => w.WriteChar(drive), Status, cancellation);

    public Task<StatusResult> GetStatusAsync(char drive, CancellationToken cancellation = default)
        => AskAsync(Opcode.GetStatus, w => w.WriteChar(drive), Status, cancellation);

    /// <summary>
    /// Request layout: drive, node, sort byte, descending as 1 or 0, then offset and count; the
    /// reply is an int32 followed by a list of entries.
    /// </summary>
    public Task<ChildrenResult> GetChildrenAsync(char drive, int node, SortBy sort, bool descending, int offset, int count,
        CancellationToken cancellation = default)
        => AskAsync(Opcode.GetChildren, w =>
            {
                w.WriteChar(drive);
                w.WriteInt32(node);
                w.WriteByte((byte)sort);
                w.WriteByte(descending ? (byte)1 : (byte)0);
                w.WriteInt32(offset);
                w.WriteInt32(count);
            },
            (ref PayloadReader r) => new ChildrenResult(r.ReadInt32(), List(ref r, Entry)), cancellation);

    /// <summary>
    /// The reply payload is a single text.
    /// </summary>
    public Task<string> GetPathAsync(char drive, int node, CancellationToken cancellation = default)
        => AskAsync(Opcode.GetPath, w => { w.WriteChar(drive); w.WriteInt32(node); }, Text, cancellation);

    public Task<ResolvedNode> ResolveAsync(char drive, string path, CancellationToken cancellation = default)
        => AskAsync(Opcode.ResolvePath, w => { w.WriteChar(drive); w.WriteString(path); },
            (ref PayloadReader r) => new ResolvedNode(r.ReadInt32(), r.ReadByte() != 0, Text(ref r), r.ReadInt64(), r.ReadInt64(), r.ReadInt32()),
            cancellation);

    public Task<SearchResult> SearchAsync(char drive, string text, int take, CancellationToken cancellation = default)
        => AskAsync(Opcode.Search, w => { w.WriteChar(drive); w.WriteString(text); w.WriteInt32(take); },
            (ref PayloadReader r) => new SearchResult(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), List(ref r, Hit)), cancellation);

    public Task<FindingsResult> FindingsAsync(char drive, CancellationToken cancellation = default)
        => AskAsync(Opcode.Findings, w => w.WriteChar(drive),
            (ref PayloadReader r) => new FindingsResult(r.ReadInt32(), r.ReadInt32(), List(ref r,
                (ref PayloadReader f) => new FindingDto(Text(ref f), f.ReadInt32(), f.ReadInt64(), f.ReadInt64(), f.ReadInt32(), f.ReadInt32(), Text(ref f)))),
            cancellation);

    public Task<ShadowDto> ShadowCopiesAsync(char drive, CancellationToken cancellation = default)
        => AskAsync(Opcode.ShadowCopies, w => w.WriteChar(drive),
            (ref PayloadReader r) => new ShadowDto(r.ReadInt32(), r.ReadInt64(), r.ReadInt64(), r.ReadInt64(), r.ReadInt64(), r.ReadInt64()),
            cancellation);

    /// <summary>Each call also starts the duplicate job when none is running; poll it while <see cref="DuplicatesResult.Running"/>.</summary>
    public Task<DuplicatesResult> DuplicatesAsync(char drive, long minBytes, CancellationToken cancellation = default)
        => AskAsync(Opcode.Duplicates, w => { w.WriteChar(drive); w.WriteInt64(minBytes); },
            (ref PayloadReader r) => new DuplicatesResult((DuplicateState)r.ReadByte(), r.ReadInt64(), r.ReadInt64(), r.ReadInt64(),
                r.ReadInt64(), r.ReadInt64(), r.ReadByte() != 0, r.ReadInt32(), Text(ref r), r.ReadInt64(), r.ReadInt32(),
                List(ref r, (ref PayloadReader g) => new DuplicateGroupDto(g.ReadInt64(), g.ReadInt32(), g.ReadInt64(),
                    List(ref g, (ref PayloadReader m) => new DuplicateMemberDto(m.ReadInt32(), Text(ref m)))))),
            cancellation);

    /// <summary><paramref name="floor"/> is the category's parameter (a FILETIME cutoff for Stale, a size for Large); a
    /// <paramref name="take"/> of 0 asks for the totals alone.</summary>
    public Task<CategoryResult> CategoryAsync(char drive, Category category, long floor = 0, int take = Protocol.MaxHits,
        CancellationToken cancellation = default)
        => AskAsync(Opcode.Category, w =>
            {
                // floor is always written, even when the category ignores it, so the take field
                // stays at a fixed offset.
                w.WriteChar(drive);
                w.WriteByte((byte)category);
                w.WriteInt64(floor);
                w.WriteInt32(take);
            },
            (ref PayloadReader r) => new CategoryResult(r.ReadInt32(), r.ReadInt64(), r.ReadInt32(), r.ReadInt32(), List(ref r, Hit)),
            cancellation);

    public Task<IReadOnlyList<SubtreeNode>> SubtreeAsync(char drive, int node, CancellationToken cancellation = default)
        => AskAsync(Opcode.GetSubtree, w => { w.WriteChar(drive); w.WriteInt32(node); },
            (ref PayloadReader r) => List(ref r, (ref PayloadReader s) => new SubtreeNode(s.ReadInt32(), Entry(ref s))), cancellation);

    public Task<PhysicalResult> MeasurePhysicalAsync(char drive, int node, CancellationToken cancellation = default)
        => AskAsync(Opcode.PhysicalSize, w => { w.WriteChar(drive); w.WriteInt32(node); },
            (ref PayloadReader r) => new PhysicalResult(r.ReadInt64(), r.ReadInt64(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadByte() != 0),
            cancellation);

    /// <summary>The accounts owning the most space; a <paramref name="take"/> of 0 or less asks for as many as the service gives.</summary>
    public Task<IReadOnlyList<OwnerDto>> OwnersAsync(char drive, int take, CancellationToken cancellation = default)
        => AskAsync(Opcode.Owners, w => { w.WriteChar(drive); w.WriteByte(take <= 0 ? byte.MaxValue : (byte)Math.Min(take, byte.MaxValue)); },
            (ref PayloadReader r) => List(ref r, Owner), cancellation);

    public Task<IReadOnlyList<DiskHealthDto>> DiskHealthAsync(CancellationToken cancellation = default)
        => AskAsync(Opcode.DiskHealth, _ => { }, (ref PayloadReader r) => List(ref r,
            (ref PayloadReader d) => new DiskHealthDto(d.ReadChar(), Text(ref d), d.ReadInt32(), d.ReadInt32(), d.ReadInt32(), d.ReadInt64(),
                d.ReadByte() != 0, d.ReadInt32(), d.ReadInt32(), d.ReadInt32(), d.ReadInt64(), d.ReadInt64(), d.ReadByte() != 0)),
            cancellation);

    /// <summary>Files with one of <paramref name="extensions"/> (the dot optional) of at least <paramref name="minimumBytes"/>, a page at a time.</summary>
    public Task<(int Total, IReadOnlyList<SearchHit> Hits)> ListByExtensionAsync(char drive, IEnumerable<string> extensions,
        long minimumBytes, int skip, int take, CancellationToken cancellation = default)
        => AskAsync(Opcode.ListByExtension, w =>
            {
                w.WriteChar(drive);
                w.WriteInt64(minimumBytes);
                w.WriteInt32(skip);
                w.WriteInt32(take);
                // Extensions travel last, as one comma-joined string; an empty sequence sends an
                // empty string.
                w.WriteString(string.Join(',', extensions));
            },
            (ref PayloadReader r) => (r.ReadInt32(), List(ref r, Hit)), cancellation);

    /// <summary>Drops a path that is gone from the disk from the index; "X:\folder\*" drops the folder's contents alone.</summary>
    /// <returns>How many records were forgotten.</returns>
    public Task<int> ForgetAsync(char drive, string path, CancellationToken cancellation = default)
        => AskAsync(Opcode.Forget, w => { w.WriteChar(drive); w.WriteString(path); },
            (ref PayloadReader r) => r.ReadInt32(), cancellation);

    public void Dispose()
    {
        // Disposing the pipe makes any read or write still in progress on it fail.
        _pipe.Dispose();
        _turn.Dispose();
    }

    private async Task<T> AskAsync<T>(Opcode opcode, Action<PayloadWriter> write, Parse<T> parse, CancellationToken cancellation)
    {
        // The payload is built before taking the turn, so a write delegate that throws never holds
        // the semaphore.
        var request = new PayloadWriter(64);
        write(request);

        (Opcode Opcode, byte[] Payload)? reply;
        // Cancelling while waiting here throws before anything is written, so the pipe stays in
        // step.
        await _turn.WaitAsync(cancellation);
        try
        {
            // The write and the read happen inside the same turn; with no request ids, this is
            // what pairs each reply with its request.
            await Frame.WriteAsync(_pipe, opcode, request.Written.ToArray(), cancellation);
            reply = await Frame.ReadAsync(_pipe, cancellation);
        }
        finally
        {
            // Released in finally, so a failed or cancelled write or read does not block every
            // later call.
            _turn.Release();
        }

        // A null from Frame.ReadAsync is taken to mean the pipe ended with no reply.
        var (answered, payload) = reply ?? throw new IOException("The service closed the connection.");
        var reader = new PayloadReader(payload);
        // A refusal payload is a uint16 error code followed by a text, whatever opcode was asked.
        if (answered == Opcode.Error)
        {
            throw new ServiceException((ErrorCode)reader.ReadUInt16(), Text(ref reader));
        }
        // Any opcode other than the one asked or Error means the two ends are out of step.
        if (answered != opcode)
        {
            throw new ProtocolException($"Asked {opcode}, answered {answered}.");
        }
        // Parsing runs after the turn is released, on this reply's own payload, so a slow parser
        // never holds up other callers.
        return parse(ref reader);
    }

    /// <summary>Paths can be longer than the reader's default bound; the frame itself bounds them.</summary>
    private static string Text(ref PayloadReader r) => r.ReadString(Protocol.MaxFrameBytes);

    private static IReadOnlyList<T> List<T>(ref PayloadReader r, Parse<T> item)
    {
        // Every list on the wire starts with its int32 item count.
        var count = r.ReadInt32();
        // Each item takes at least one byte, so a count the frame cannot hold is refused before allocating.
        if (count < 0 || count > r.Remaining)
        {
            throw new ProtocolException($"List of {count} items is out of range.");
        }
        // The capacity is safe to preallocate because of the check above; for example, a count of
        // 1000 with 200 bytes remaining is refused before any allocation.
        var items = new List<T>(count);
        for (var i = 0; i < count; i++)
        {
            items.Add(item(ref r));
        }
        return items;
    }

    /// <summary>
    /// Wire order of an entry: int32, text, three int64, two int32, three int64, then the flags
    /// byte; children, subtree and hits all share it.
    /// </summary>
    private static EntryDto Entry(ref PayloadReader r)
        => new(r.ReadInt32(), Text(ref r), r.ReadInt64(), r.ReadInt64(), r.ReadInt64(), r.ReadInt32(), r.ReadInt32(),
            r.ReadInt64(), r.ReadInt64(), r.ReadInt64(), (EntryFlags)r.ReadByte());

    /// <summary>
    /// A hit is an entry followed by one extra text.
    /// </summary>
    private static SearchHit Hit(ref PayloadReader r) => new(Entry(ref r), Text(ref r));

    /// <summary>
    /// Fields are read into locals one by one because the wire order is fixed and each read moves
    /// the reader on.
    /// </summary>
    private static StatusResult Status(ref PayloadReader r)
    {
        var drive = r.ReadChar();
        var state = (IndexState)r.ReadByte();
        var message = Text(ref r);
        var recordsDone = r.ReadInt64();
        var recordsTotal = r.ReadInt64();
        // The elapsed time travels as ticks, and the last sync as DateTime ticks taken as UTC.
        var elapsed = TimeSpan.FromTicks(r.ReadInt64());
        var lastSync = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
        var changes = r.ReadInt64();
        var inUse = r.ReadInt64();
        var files = r.ReadInt64();
        var directories = r.ReadInt64();
        var reindexes = r.ReadInt32();
        var partial = r.ReadByte() != 0;
        var partialAllocated = r.ReadInt64();
        var partialUnattributed = r.ReadInt64();
        // The anomaly count is one byte, so a status carries at most 255 anomalies, each made of
        // two texts.
        var anomalies = new AnomalyDto[r.ReadByte()];
        for (var i = 0; i < anomalies.Length; i++)
        {
            anomalies[i] = new AnomalyDto(Text(ref r), Text(ref r));
        }
        // The last four int64 values come after the anomaly list on the wire; C# evaluates
        // arguments left to right, so they are read in that order.
        return new StatusResult(drive, state, message, recordsDone, recordsTotal, elapsed, lastSync, changes, inUse, files,
            directories, reindexes, partial, partialAllocated, partialUnattributed, anomalies,
            r.ReadInt64(), r.ReadInt64(), r.ReadInt64(), r.ReadInt64());
    }

    /// <summary>The service sends an owned folder's figures, not a whole row; the row is made from them.</summary>
    private static OwnerDto Owner(ref PayloadReader r)
    {
        // An owner row on the wire is two texts, an orphaned flag, four int64 totals, then the
        // list of owned places.
        var sid = Text(ref r);
        var name = Text(ref r);
        var orphaned = r.ReadByte() != 0;
        long allocated = r.ReadInt64(), logical = r.ReadInt64(), files = r.ReadInt64(), directories = r.ReadInt64();
        var places = List(ref r, (ref PayloadReader p) =>
        {
            // Each place is sent as a node, a path and then its figures, with no name of its own.
            var node = p.ReadInt32();
            var path = Text(ref p);
            // The service's paths are Windows paths, whatever runs this.
            var trimmed = path.TrimEnd('\\');
            // Only the fields the service sends are read, in order int64, int64, int32 and then
            // three int64; the rest are zero, and the flags are fixed to IsDirectory because each
            // place is an owned folder.
            var entry = new EntryDto(node, trimmed[(trimmed.LastIndexOf('\\') + 1)..], p.ReadInt64(), p.ReadInt64(), 0, p.ReadInt32(), 0,
                p.ReadInt64(), p.ReadInt64(), p.ReadInt64(), EntryFlags.IsDirectory);
            // The place keeps the untrimmed path the service sent.
            return new OwnerPlace(path, entry);
        });
        return new OwnerDto(sid, name, orphaned, allocated, logical, files, directories, places);
    }
}
