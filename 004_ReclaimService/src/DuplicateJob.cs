/*
 * Runs one duplicate scan at a time in the background and keeps its answer for clients that poll.
 * Start resets the shared state under a lock and swaps in a fresh cancellation source. It then
 * hands the candidate list to DuplicateScan.Run on the thread pool. The result is published under
 * the same lock, but only if that run was not superseded. Forget cancels the scan and clears the
 * answer. Progress is one object reused across runs, so readers holding it keep seeing live
 * counts.
 */
namespace Reclaim.Service;

/// <summary>
/// The background duplicate job. Holding the scan in a job lets callers poll
/// its progress and answer instead of waiting on a long read.
/// </summary>
public sealed class DuplicateJob
{
    /// <summary>
    /// Guards every state change made by Start, Forget and the worker task.
    /// </summary>
    readonly object _gate = new();

    public bool Running { get; private set; }
    public bool Finished { get; private set; }
    public long MinBytes { get; private set; }
    public DuplicateScan.Progress Progress { get; } = new();
    public string Error { get; private set; } = string.Empty;
    public List<DuplicateScan.Group> Groups { get; private set; } = new();
    public long WastedTotal { get; private set; }
    public DateTime FinishedUtc { get; private set; }
    public int Milliseconds { get; private set; }
    CancellationTokenSource? _stopping;

    /// <summary>
    /// Compares only the threshold, so it is true for the current or last run whether or not that
    /// run finished.
    /// </summary>
    public bool Matches(long minBytes) => MinBytes == minBytes;


    public void Start(long minBytes, bool clonesPossible, Func<List<DuplicateScan.Candidate>> candidates,
                     long budgetBytes, Action<string> log)
    {
        CancellationTokenSource source;
        lock (_gate)
        {
            if (Running && MinBytes == minBytes) return;        // the click the user already started
            if (Finished && MinBytes == minBytes) return;       // answer exists; a client poll must not restart it
            // A previous scan at another threshold is cancelled here; its task later finds its
            // token stopped and publishes nothing.
            _stopping?.Cancel();
            MinBytes = minBytes;
            Running = true;
            Finished = false;
            Error = string.Empty;
            Groups = new List<DuplicateScan.Group>();
            WastedTotal = 0;
            // Counters are zeroed in place because Progress is a get-only instance shared with
            // pollers.
            Progress.FilesConsidered = 0;
            Progress.FilesToRead = 0;
            Progress.FilesRead = 0;
            Progress.BytesRead = 0;
            Progress.BudgetSpent = false;

            source = _stopping = new CancellationTokenSource();
        }
        var stop = source.Token;
        _ = Task.Run(() =>
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The candidate list is built on the worker thread, so Start returns before any
                // pass over the index.
                var bucket = candidates();
                Progress.FilesToRead = bucket.Count;
                var groups = DuplicateScan.Run(bucket, budgetBytes, Progress, stop,
                                               clonesPossible);
                long wasted = groups.Sum(g => g.Wasted);
                lock (_gate)
                {
                    // A run superseded by a later Start or Forget drops its result here, so it
                    // cannot overwrite the newer state.
                    if (stop.IsCancellationRequested) return;
                    Groups = groups;
                    WastedTotal = wasted;
                    FinishedUtc = DateTime.UtcNow;
                    Milliseconds = (int)timer.ElapsedMilliseconds;
                    Finished = true;
                    Running = false;
                }
                // Dividing by 1073741824 (2^30) gives GiB; 3221225472 wasted bytes print as 3.0.
                log($"duplicates: {groups.Count:N0} groups, {wasted / 1073741824.0:F1} GB wasted, {Progress.BytesRead / 1073741824.0:F1} GB read in {timer.Elapsed.TotalSeconds:F1} s");
            }
            catch (OperationCanceledException)
            {
                // Only the source that is still current may clear Running, so an older cancelled
                // run cannot mark the newer scan idle.
                lock (_gate) if (_stopping == source) Running = false;
            }
            catch (Exception e)
            {
                lock (_gate) if (_stopping == source) { Error = e.Message; Running = false; Finished = false; }
                log("duplicates: stopped — " + e.Message);
            }
        }, stop);
    }


    /// <summary>
    /// Cancels any running scan and drops its answer.
    /// </summary>
    public void Forget()
    {
        lock (_gate)
        {
            // The task is not awaited; it notices the cancel on its own and publishes no groups.
            _stopping?.Cancel();
            Running = false;
            Finished = false;
            Groups = new List<DuplicateScan.Group>();
            WastedTotal = 0;
            // With MinBytes zeroed, Matches no longer reports the old threshold.
            MinBytes = 0;
        }
    }
}
