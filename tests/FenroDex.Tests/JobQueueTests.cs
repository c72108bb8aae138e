/*
 * Checks that the job queue accepts at most the given number of waiting jobs and runs them one at
 * a time, in enqueue order, from RunAsync. It also checks that a thrown job's message goes to the
 * error callback while later jobs still run.
 */
using FenroDex.Services;

namespace FenroDex.Tests;

public class JobQueueTests
{
    [Fact]
    public async Task JobsRunOneAtATimeInOrderAndAFullQueueRefuses()
    {
        var queue = new JobQueue();
        var gate = new TaskCompletionSource();
        var started = new TaskCompletionSource();
        var ran = new List<int>();
        int running = 0, most = 0;
        // Each job records the highest number of jobs running at once in most. A waiting job
        // signals started and then holds until gate opens, so the test can enqueue while that job
        // runs.
        Func<Task> Job(int n, bool wait = false, bool fail = false) => async () =>
        {
            most = Math.Max(most, Interlocked.Increment(ref running));
            if (wait) { started.SetResult(); await gate.Task; }
            await Task.Yield();
            lock (ran) ran.Add(n);
            Interlocked.Decrement(ref running);
            if (fail) throw new InvalidOperationException("boom " + n);
        };

        Assert.True(queue.TryEnqueue(Job(1, wait: true, fail: true), 2));
        Assert.True(queue.TryEnqueue(Job(2), out var second, 2));
        // With a limit of 2 and two jobs already waiting, a third job is refused, and its task
        // comes back already completed.
        Assert.False(queue.TryEnqueue(Job(3), out var refused, 2));
        Assert.True(refused.IsCompleted);

        var errors = new List<string>();
        using var cts = new CancellationTokenSource();
        var loop = queue.RunAsync(errors.Add, cts.Token);
        await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The first job has started, so one place is free again.
        Assert.True(queue.TryEnqueue(Job(4), 2));
        gate.SetResult();
        await second.WaitAsync(TimeSpan.FromSeconds(5));
        while (ran.Count < 3) await Task.Delay(10);

        Assert.Equal(new[] { 1, 2, 4 }, ran);
        Assert.Equal(1, most);
        Assert.Equal(new[] { "boom 1" }, errors);
        cts.Cancel();
        await loop.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
