/*
 * Progress messages pair a percentage, or -1 for indeterminate, with a stage text. A helper awaits
 * tasks in the order they finish and reports a percentage for each one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Storm.Ui;

public class FetcherProgress
{
    public const int INDETERMINATE_PROGRESS = -1;

    public FetcherProgress(int progress, string stage)
    {
        Progress = progress;
        Stage = stage;
    }

    public string Stage { get; set; }

    public int Progress { get; set; }
}

public class IndeterminateFetcherProgress : FetcherProgress
{
    public IndeterminateFetcherProgress(string stage) : base(INDETERMINATE_PROGRESS, stage)
    {
    }
}

public static class FetcherUtils
{
    /// <summary>
    /// Returns the tasks it was given. A faulted task does not throw here, since awaiting WhenAny
    /// only returns the task that finished.
    /// </summary>
    public static async Task<IEnumerable<Task>> WhenAll(IEnumerable<Task> tasks, IProgress<FetcherProgress> progress, CancellationToken token, string message)
    {
        var pending = new HashSet<Task>(tasks);
        var count = pending.Count;

        var done = 0;
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();

            var t = await Task.WhenAny(pending);
            done++;
            // Integer percentage; for example, 3 of 8 done gives 300 / 8 = 37.
            progress?.Report(new FetcherProgress((done * 100) / count, message));
            pending.Remove(t);
        }

        return tasks;
    }
}
