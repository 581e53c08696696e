/*
 * Outcome of one sync: optional refresh detail, reindex flag, elapsed time and reason text.
 */
namespace Reclaim.Indexer;

public sealed record SyncResult
{
	public RefreshResult? Applied { get; init; }

	public required bool WasReindex { get; init; }

	public required TimeSpan Elapsed { get; init; }

	public string Reason { get; init; } = string.Empty;
}
