/*
 * Immutable summary of one refresh pass, holding the USN range read, journal counts, per-outcome
 * node counts and timings, plus derived flags that decide whether a full reindex is needed.
 */
namespace Reclaim.Indexer;

public sealed record RefreshResult
{
	public long StartUsn { get; init; }

	public long EndUsn { get; init; }

	public int JournalRecords { get; init; }

	public int JournalBatches { get; init; }

	public int NodesTouched { get; init; }

	public int Created { get; init; }

	public int Updated { get; init; }

	public int Moved { get; init; }

	public int Removed { get; init; }

	public int Unchanged { get; init; }

	public int OutOfRange { get; init; }

	public int Skipped { get; init; }

	public int Watched { get; init; }

	public int Orphaned { get; init; }

	public long MftRecordReads { get; init; }

	public TimeSpan JournalElapsed { get; init; }

	public TimeSpan ApplyElapsed { get; init; }

	public TimeSpan Elapsed => JournalElapsed + ApplyElapsed;

	public bool JournalWrapped { get; init; }

	public bool JournalLost { get; init; }

	public bool NeedsResize => OutOfRange > 0;

	/// <summary>
	/// A wrapped or lost journal, or any out-of-range node, forces a full reindex; for example,
	/// OutOfRange of 1 makes NeedsResize true and so this flag true.
	/// </summary>
	public bool NeedsFullReindex => JournalWrapped || JournalLost || NeedsResize;

	public int Applied => Created + Updated + Moved + Removed;
}
