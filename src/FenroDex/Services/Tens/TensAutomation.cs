using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using FenroDex.Models;

namespace FenroDex.Services.Tens;

/// <summary>
/// The safety envelope every automated TENS activation must pass through.
/// </summary>
public sealed class TensSafetyLimits
{
    /// <summary>The operator's armed switch. Off means nothing reaches the unit even if queued.</summary>
    public bool Armed { get; init; }

    /// <summary>Highest intensity an activation may use, per programme (0..15). All zero by default:
    /// no programme is permitted until the operator has chosen a ceiling deliberately.</summary>
    public int[] MaxIntensityByProgram { get; init; } = new int[5];

    public int MaxIntensityFor(JumperProgram program)
    {
        int i = (int)program;
        return MaxIntensityByProgram is null || i < 0 || i >= MaxIntensityByProgram.Length
            ? 0 : Math.Clamp(MaxIntensityByProgram[i], 0, 15);
    }

    /// <summary>Longest a single event-fired activation may run, in seconds.</summary>
    public double MaxActivationSeconds { get; init; } = 30.0;
}

/// <summary>
/// Plays <see cref="TensPreset"/>s against the unit, off the caller's threads, on a queue.
///
/// Activations are handed to one pump, which runs them strictly in order, so two triggers firing
/// at once cannot trample each other. Every run ends the same way: intensity back to 0, then stop.
/// </summary>
public sealed class TensPresetEngine : IAsyncDisposable
{
    private readonly JumperController _controller;
    private readonly Func<TensSafetyLimits> _limits;
    private readonly Action<string> _log;

    private readonly Channel<QueuedPreset> _queue;
    private readonly Task _pump;
    private readonly CancellationTokenSource _shutdown = new();
    private CancellationTokenSource _runCts = new();
    private int _queued;
    private bool _disposed;

    public TensPresetEngine(JumperController controller, Func<TensSafetyLimits> limits, Action<string> log)
    {
        _controller = controller;
        _limits     = limits;
        _log        = log;
        _queue = Channel.CreateUnbounded<QueuedPreset>(new UnboundedChannelOptions { SingleReader = false });
        _pump = Task.Run(PumpAsync);
    }

    /// <summary>The preset currently driving the unit, or null. Published on every transition so the
    /// overlay reflects automation as well as manual tests.</summary>
    public TensPreset? Active { get; private set; }

    public event Action<TensPreset?, string>? ActiveChanged;

    /// <summary>Time left in the running activation, or null when none is running.</summary>
    public TimeSpan? ActiveRemaining
    {
        get
        {
            if (Active is null || _activeDeadlineUtc == default) return null;
            var left = _activeDeadlineUtc - DateTime.UtcNow;
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }
    }

    /// <summary>When the running activation ends. Recorded by <see cref="RunAsync"/>.</summary>
    private DateTime _activeDeadlineUtc;

    /// <summary>How many activations are waiting behind the one that is running.</summary>
    public int QueueDepth => Volatile.Read(ref _queued);

    /// <summary>
    /// Queue an activation. <paramref name="trigger"/> is logged; the sequence is:
    /// skip if disarmed, no longer allowed, disconnected or the pads are off → clamp intensity and
    /// duration to the limits → start the programme → set the intensity → hold until the deadline
    /// or until it is no longer safe → intensity 0 → stop. Returns false only when the engine is
    /// disposed or the queue refuses the write; returning true still does nothing when the limits
    /// say no, and says so in the log.
    /// </summary>
    public bool TryEnqueue(TensPreset preset, string trigger, Func<string?>? stillAllowed = null)
    {
        if (_disposed || preset is null) return false;
        Interlocked.Increment(ref _queued);
        if (_queue.Writer.TryWrite(new QueuedPreset(preset.Clone(), trigger, stillAllowed))) return true;
        Interlocked.Decrement(ref _queued);
        return false;
    }

    /// <summary>Abandon everything waiting and stop whatever is running. The emergency path — for
    /// the operator's own use, and for a session end that must not be delayed by a 30s hold.</summary>
    public void CancelAll()
    {
        int dropped = 0;
        while (_queue.Reader.TryRead(out _)) { Interlocked.Decrement(ref _queued); dropped++; }
        var old = Interlocked.Exchange(ref _runCts, new CancellationTokenSource());
        try { old.Cancel(); } catch { /* disposed underneath us */ }
        if (dropped > 0) _log($"[TENS] Cleared {dropped} queued activation(s).");
    }

    // -------------------------------------------------------------------

    private async Task PumpAsync()
    {
        try
        {
            while (await _queue.Reader.WaitToReadAsync(_shutdown.Token).ConfigureAwait(false))
            for (var token = Volatile.Read(ref _runCts).Token; _queue.Reader.TryRead(out var job); token = Volatile.Read(ref _runCts).Token)
            {
                Interlocked.Decrement(ref _queued);
                try { await RunAsync(job, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { _log($"[TENS] Preset '{job.Preset.Name}' failed: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task RunAsync(QueuedPreset job, CancellationToken runToken)
    {
        var preset = job.Preset;
        var limits = _limits();

        if (!limits.Armed)
        {
            _log($"[TENS] '{preset.Name}' skipped — TENS is DISARMED.");
            return;
        }
        if (job.StillAllowed?.Invoke() is { } why)
        {
            _log($"[TENS] '{preset.Name}' skipped — {why}.");
            return;
        }
        if (!_controller.IsConnected)
        {
            _log($"[TENS] '{preset.Name}' skipped — device not connected.");
            return;
        }
        if (_controller.Status.State == JumperState.ElectrodeDetached)
        {
            _log($"[TENS] '{preset.Name}' skipped — ELECTRODE DETACHED. Reattach the pads first.");
            return;
        }

        var program = preset.Program;
        int cap = limits.MaxIntensityFor(program);
        int target = Math.Clamp(Math.Min(preset.TargetIntensity, cap), 0, 15);
        if (target <= 0)
        {
            _log($"[TENS] '{preset.Name}' skipped — the {program} cap is {cap}/15, so it would do nothing.");
            return;
        }
        if (preset.TargetIntensity > cap)
            _log($"[TENS] '{preset.Name}' clamped from v{preset.TargetIntensity:00} to the {program} cap v{cap:00}.");

        double duration = Math.Clamp(Math.Min(preset.DurationSeconds, limits.MaxActivationSeconds), 1, 600);
        if (preset.DurationSeconds > limits.MaxActivationSeconds)
            _log($"[TENS] '{preset.Name}' shortened from {preset.DurationSeconds:0.#}s to the {limits.MaxActivationSeconds:0.#}s maximum activation.");

        SetActive(preset, job.Trigger);
        _log($"[TENS] ▶ '{preset.Name}' ({job.Trigger}) — {program} at v{target:00} for {duration:0.#}s.");

        try
        {
            if (!await _controller.StartProgramAsync(program, runToken).ConfigureAwait(false))
            {
                _log($"[TENS] '{preset.Name}' aborted — the device did not start {program}.");
                return;
            }

            var deadline = DateTime.UtcNow.AddSeconds(duration);
            _activeDeadlineUtc = deadline;
            if (await _controller.SetIntensityAsync(target, runToken).ConfigureAwait(false))
                await HoldAsync(deadline, runToken).ConfigureAwait(false);
        }
        finally
        {
            await _controller.SetIntensityAsync(0, CancellationToken.None).ConfigureAwait(false);
            await _controller.StopAsync(CancellationToken.None).ConfigureAwait(false);
            _log("[TENS] ■ '" + preset.Name + "' finished.");
            _activeDeadlineUtc = default;
            SetActive(null, string.Empty);
        }
    }

    private static readonly TimeSpan Slice = TimeSpan.FromMilliseconds(100);

    /// <summary>Hold until the deadline, checking in short slices that it is still safe to go on.</summary>
    private Task HoldAsync(DateTime deadline, CancellationToken ct)
        => WaitAsync(deadline - DateTime.UtcNow, deadline, ct);

    private async Task WaitAsync(TimeSpan span, DateTime deadline, CancellationToken ct)
    {
        var until = DateTime.UtcNow + span;
        if (until > deadline) until = deadline;
        while (DateTime.UtcNow < until)
        {
            if (!IsSafe(ct)) return;
            var left = until - DateTime.UtcNow;
            try { await Task.Delay(left < Slice ? left : Slice, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>False once the run is cancelled, the link is gone, the pads are off or TENS is disarmed.</summary>
    private bool IsSafe(CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return false;
        if (!_controller.IsConnected) return false;
        if (_controller.Status.State == JumperState.ElectrodeDetached) return false;
        return _limits().Armed;
    }

    // -------------------------------------------------------------------

    private void SetActive(TensPreset? preset, string trigger)
    {
        Active = preset;
        ActiveChanged?.Invoke(preset, trigger);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        CancelAll();                       // cancel any programme in progress
        _queue.Writer.TryComplete();
        try { _shutdown.Cancel(); } catch { }
        try { await _pump.ConfigureAwait(false); } catch { }
        _shutdown.Dispose();
    }

    private sealed record QueuedPreset(TensPreset Preset, string Trigger, Func<string?>? StillAllowed);
}
