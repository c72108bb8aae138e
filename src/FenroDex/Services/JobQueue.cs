using System.Threading.Channels;

namespace FenroDex.Services;

/// <summary>
/// Runs queued jobs one at a time, in the order they arrived (a wheel's spins, sound alerts,
/// jumpscares...). A job is refused when the number still waiting has reached the depth the
/// caller passes (0 = no limit).
/// </summary>
public sealed class JobQueue
{
    private readonly Channel<(Func<Task> Job, TaskCompletionSource Done)> _jobs =
        Channel.CreateUnbounded<(Func<Task>, TaskCompletionSource)>(new UnboundedChannelOptions { SingleReader = true });

    /// <summary>Jobs queued and not started yet.</summary>
    private int _waiting;

    public bool TryEnqueue(Func<Task> job, int maxDepth = 0) => TryEnqueue(job, out _, maxDepth);

    /// <summary>
    /// Queues <paramref name="job"/>; <paramref name="completion"/> finishes when it has run
    /// (at once when the job was refused).
    /// </summary>
    public bool TryEnqueue(Func<Task> job, out Task completion, int maxDepth = 0)
    {
        completion = Task.CompletedTask;
        if (Interlocked.Increment(ref _waiting) > maxDepth && maxDepth > 0)
        {
            Interlocked.Decrement(ref _waiting);
            return false;
        }

        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_jobs.Writer.TryWrite((job, done)))
        {
            Interlocked.Decrement(ref _waiting);
            return false;
        }
        completion = done.Task;
        return true;
    }

    /// <summary>
    /// Runs the jobs until <paramref name="token"/> is cancelled. A job that throws is reported
    /// through <paramref name="onError"/> and the next one runs.
    /// </summary>
    public async Task RunAsync(Action<string> onError, CancellationToken token)
    {
        try
        {
            while (await _jobs.Reader.WaitToReadAsync(token).ConfigureAwait(false))
            {
                while (_jobs.Reader.TryRead(out var item))
                {
                    Interlocked.Decrement(ref _waiting);
                    try
                    {
                        await item.Job().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        onError(ex.Message);
                    }
                    finally
                    {
                        item.Done.TrySetResult();
                    }
                    if (token.IsCancellationRequested) return;
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }
}
