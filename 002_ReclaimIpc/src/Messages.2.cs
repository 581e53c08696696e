namespace Reclaim.Ipc;

/// <summary>
/// What <c>scan.start</c> found — one record for folder cleanup, one for categories: the two
/// share a shape but the fields differ, so each gets its own <c>scan.snapshot</c> (ipc.md §4).
/// </summary>
public sealed record SearchResult(int Matches, long Scanned, int Milliseconds, IReadOnlyList<SearchHit> Hits);

/// <summary><c>category.snapshot</c> — categories.md §4.</summary>
public sealed record CategoryResult(int Total, long Allocated, long Scanned, int Milliseconds,
                                    IReadOnlyList<SearchHit> Hits);

/// <summary>
/// <c>dupes.snapshot</c> — ipc.md §8.4 / duplicates.md §5.5. One shape whatever the state:
/// <c>Idle</c> reports <c>MinBytes</c> and zeroed counters, <c>Running</c> the budget paid so far,
/// <c>Done</c> the groups.
/// </summary>
public sealed record DuplicatesResult(DuplicateState State, long MinBytes, long FilesConsidered,
                                      long FilesToRead, long FilesRead, long BytesRead, bool BudgetSpent,
                                      int Milliseconds, string Message, long Wasted, int GroupsFound,
                                      IReadOnlyList<DuplicateGroupDto> Groups)
{
    /// <summary>Fraction of the step-3 read pass paid for — 0..1; zero while nothing is to read.</summary>
    public double Progress => FilesToRead > 0 ? Math.Clamp((double)FilesRead / FilesToRead, 0, 1) : 0;

    /// <summary>
    /// Running and Done are derived only from State, so the counters need not agree with them; a
    /// Running snapshot can still carry FilesRead equal to FilesToRead before Done arrives.
    /// </summary>
    public bool Running => State == DuplicateState.Running;
    public bool Done    => State == DuplicateState.Done;
}

/// <summary><c>findings.snapshot</c> — surface (wholes-scan) machinery, diagnostics.md.</summary>
public sealed record FindingsResult(long Scanned, int Milliseconds, IReadOnlyList<FindingDto> Groups)
{
    /// <summary>Bytes those groups cover — what the results header totals.</summary>
    public long Allocated => Groups.Sum(g => g.Allocated);
    /// <summary>
    /// Sums each group's Count on every read, so an empty Groups list gives 0; a large total can
    /// overflow int, since Sum on int is checked and throws rather than wrapping.
    /// </summary>
    public int  Count     => Groups.Sum(g => g.Count);
}
