using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>What a device did to the streamer: the kinds the ledger keeps apart.</summary>
public enum ExposureKind { Shock, Vibrate, Beep, Tens }

/// <summary>One shock and/or vibe exposure.</summary>
public sealed class ExposureEntry
{
    public long Id { get; init; }
    public ExposureKind Kind { get; init; }
    public int Intensity { get; set; }
    public string Source { get; init; } = string.Empty;

    /// <summary>Absolute start, Unix ms.</summary>
    public long StartMs { get; set; }

    /// <summary>Absolute end, Unix ms. For reservations this is the committed end.</summary>
    public long EndMs { get; set; }

    /// <summary>Seconds of hard shock contributed (vibe counts 0).</summary>
    public double ShockSeconds { get; set; }

    /// <summary>Seconds of device output of any kind (shock + vibe).</summary>
    public double DeviceSeconds { get; set; }

    /// <summary>True while the queue item that owns this entry may still change its total.</summary>
    public bool Reserved { get; set; }

    public ExposureEntry Copy() => (ExposureEntry)MemberwiseClone();
}

/// <summary>Per-round allowance. Split totals: vibe is not free, it counts toward device time.</summary>
public sealed class RoundExposureBudget
{
    public int MaxShocks { get; init; }
    public double MaxShockSeconds { get; init; }
    public double MaxDeviceSeconds { get; init; }

    public int Shocks { get; internal set; }
    public double ShockSeconds { get; internal set; }
    public double DeviceSeconds { get; internal set; }

    public static RoundExposureBudget From(Models.PlinkoRoundLimits l) => new()
    {
        MaxShocks = l.MaxShocks,
        MaxShockSeconds = l.MaxShockSeconds,
        MaxDeviceSeconds = l.MaxDeviceSeconds,
    };
}

/// <summary>Handle for one queued planned effect's exposure hold.</summary>
public sealed class ExposureReservation
{
    internal ExposureEntry Entry { get; init; } = null!;
    internal RoundExposureBudget? Budget { get; init; }
    internal bool CountsAsShock { get; init; }

    /// <summary>Shock seconds granted at reservation time (after trimming once).</summary>
    public double ReservedShockSeconds { get; init; }

    /// <summary>Device seconds granted at reservation time (after trimming once).</summary>
    public double ReservedDeviceSeconds { get; init; }

    /// <summary>Running consumption; starts at 0 and grows as pulses/controller commands actually run.</summary>
    internal double ConsumedShock { get; set; }
    internal double ConsumedDevice { get; set; }
    internal bool AnyConsumed { get; set; }
    public bool Settled { get; internal set; }

    public double ConsumedShockSeconds => ConsumedShock;
    public double ConsumedDeviceSeconds => ConsumedDevice;
}

public sealed class ExposureReserveRequest
{
    public ExposureKind Kind { get; init; }
    public int Intensity { get; init; }
    public double ShockSeconds { get; init; }
    public double DeviceSeconds { get; init; }

    /// <summary>Per-pulse length for pulse-chunked plans. 0 when not applicable.</summary>
    public double PulseSeconds { get; init; }

    /// <summary>Whether this action counts as one hard shock for the per-round shock cap.</summary>
    public bool ShockLike { get; init; }

    /// <summary><see langword="null"/> means no round budget at all is charged (only rolling limits gate it).</summary>
    public RoundExposureBudget? Budget { get; init; }

    public ExposureLimits Limits { get; init; } = new();
    public string Source { get; init; } = "plinko";
    public long NowMs { get; init; }

    /// <summary>
    /// Smallest a trimmed shock is allowed to become. A trim below this is held
    /// instead of granting a shorter shock.
    /// </summary>
    public double MinShockSeconds { get; init; } = 0.3;
}

public readonly record struct ExposureReserveResult(
    bool Ok,
    ExposureReservation? Reservation,
    double GrantedShockSeconds,
    double GrantedDeviceSeconds,
    int GrantedPulses,
    bool Trimmed,
    string? HeldReason);

/// <summary>
/// Single exposure window used by every path that can cause a shock or vibration.
/// Anything that records or reserves here is trimmed once against the same limits.
/// </summary>
public sealed class ExposureLedger
{
    public const long Window60Ms = 60_000;
    public const long Window10MinMs = 600_000;

    private readonly object _lock = new();
    private readonly List<ExposureEntry> _entries = new();
    private long _nextId;

    /// <summary>Records an exposure starting at <paramref name="nowMs"/>.</summary>
    public void Record(string source, ExposureKind kind, int intensity,
        double durationSeconds, long nowMs)
    {
        if (durationSeconds <= 0) return;
        if (kind == ExposureKind.Shock && intensity <= 0) return;
        lock (_lock)
        {
            _entries.Add(new ExposureEntry
            {
                Id = ++_nextId,
                Source = source,
                Kind = kind,
                Intensity = intensity,
                StartMs = nowMs,
                EndMs = nowMs + (long)Math.Round(durationSeconds * 1000.0),
                ShockSeconds = kind == ExposureKind.Shock ? durationSeconds : 0,
                DeviceSeconds = durationSeconds,
            });
            Prune(nowMs);
        }
    }

    /// <summary>
    /// Reserve a planned run of shock and/or vibe seconds against the rolling windows and the
    /// optional per-round budget. Trims once up front (never splits into many small entries);
    /// if even the trimmed need exceeds a hard cap, returns a held result.
    /// </summary>
    public ExposureReserveResult TryReserve(ExposureReserveRequest r)
    {
        lock (_lock)
        {
            Prune(r.NowMs);
            RoundExposureBudget? b = r.Budget;
            bool wantsShock = r.ShockSeconds > 0 || (r.ShockLike && r.Kind == ExposureKind.Shock);
            double wantShock = Math.Max(0, r.ShockSeconds);
            double wantDevice = Math.Max(0, r.DeviceSeconds);
            int pulses = r.PulseSeconds > 0 ? (int)Math.Round(wantDevice / r.PulseSeconds) : 0;
            bool trimmed = false;

            if (r.ShockLike && b != null && b.Shocks >= b.MaxShocks)
                return Held($"Round limit: {b.MaxShocks} shock{(b.MaxShocks == 1 ? "" : "s")}");

            if (wantsShock && wantShock > 0)
            {
                double roundLeft = b == null ? double.MaxValue : b.MaxShockSeconds - b.ShockSeconds;
                double rolling60Left = r.Limits.ShockSecondsPer60s - SumShock(r.NowMs, Window60Ms);
                double rolling10Left = r.Limits.ShockSecondsPer10Min - SumShock(r.NowMs, Window10MinMs);
                double limit = Math.Min(roundLeft, Math.Min(rolling60Left, rolling10Left));
                string why = roundLeft <= rolling60Left && roundLeft <= rolling10Left ? "Round limit: shock time"
                    : rolling60Left <= rolling10Left ? "60-second shock-time limit"
                    : "10-minute shock-time limit";

                if (wantShock > limit + 1e-9)
                {
                    // Pulse-chunked plans only: whole pulses are the real unit; a partial pulse is
                    // worse than a skipped one, so trim down to whole pulses.
                    if (r.PulseSeconds > 0)
                    {
                        int fit = (int)Math.Floor((limit + 1e-9) / r.PulseSeconds);
                        if (fit < 1) return Held(why);
                        pulses = Math.Min(pulses, fit);
                        wantShock = pulses * r.PulseSeconds;
                        wantDevice = pulses * r.PulseSeconds;
                    }
                    else
                    {
                        if (limit + 1e-9 < r.MinShockSeconds) return Held(why); // below the floor → HELD.
                        wantShock = Math.Floor((limit + 1e-9) * 10) / 10;       // strip float dust once.
                        if (wantShock < r.MinShockSeconds) return Held(why);    // same floor on the STORED value,
                        wantDevice = Math.Min(wantDevice, wantShock);           // never off the raw 0.29999 float.
                    }
                    trimmed = true;
                }
            }

            if (b != null && b.DeviceSeconds + wantDevice > b.MaxDeviceSeconds + 1e-9)
            {
                if (r.PulseSeconds > 0)
                {
                    int fit = (int)Math.Floor((b.MaxDeviceSeconds - b.DeviceSeconds + 1e-9) / r.PulseSeconds);
                    if (fit < 1) return Held("Round limit: device time");
                    pulses = Math.Min(pulses, fit);
                    wantDevice = pulses * r.PulseSeconds;
                    if (wantShock > 0) wantShock = wantDevice;
                    trimmed = true;
                }
                else return Held("Round limit: device time");
            }

            var entry = new ExposureEntry
            {
                Id = ++_nextId,
                Source = r.Source,
                Kind = r.Kind,
                Intensity = r.Intensity,
                StartMs = r.NowMs,
                EndMs = r.NowMs + (long)Math.Round(wantDevice * 1000.0),
                ShockSeconds = wantShock,
                DeviceSeconds = wantDevice,
                Reserved = true,
            };
            _entries.Add(entry);
            if (b != null)
            {
                if (r.ShockLike) b.Shocks += 1;
                b.ShockSeconds += wantShock;
                b.DeviceSeconds += wantDevice;
            }
            var res = new ExposureReservation
            {
                Entry = entry,
                Budget = b,
                CountsAsShock = r.ShockLike,
                ReservedShockSeconds = wantShock,
                ReservedDeviceSeconds = wantDevice,
            };
            return new ExposureReserveResult(true, res, wantShock, wantDevice, pulses, trimmed, null);
        }
    }

    /// <summary>
    /// Running metering ticks: report the latest consumption for this reservation.
    /// Call Consume as often as you tick (cap updates lag by at most one tick); call Settle once
    /// at the end/cancel which snaps the entry to what truly ran and refunds the rest.
    /// </summary>
    public void Consume(ExposureReservation res, double shockSeconds, double deviceSeconds,
        long startMs, long endMs)
    {
        lock (_lock)
        {
            if (res.Settled) return;
            if (!res.AnyConsumed)
            {
                res.Entry.StartMs = startMs;
                res.AnyConsumed = true;
            }
            res.ConsumedShock = Math.Min(res.ReservedShockSeconds, res.ConsumedShock + Math.Max(0, shockSeconds));
            res.ConsumedDevice = Math.Min(res.ReservedDeviceSeconds, res.ConsumedDevice + Math.Max(0, deviceSeconds));
            if (endMs > res.Entry.EndMs || res.Entry.Reserved)
                res.Entry.EndMs = Math.Max(endMs, res.Entry.StartMs);
        }
    }

    public void Settle(ExposureReservation res)
    {
        lock (_lock)
        {
            if (res.Settled) return;
            res.Settled = true;
            ExposureEntry e = res.Entry;
            RoundExposureBudget? b = res.Budget;
            if (b != null)
            {
                b.ShockSeconds -= res.ReservedShockSeconds - res.ConsumedShock;
                b.DeviceSeconds -= res.ReservedDeviceSeconds - res.ConsumedDevice;
                if (!res.AnyConsumed && res.CountsAsShock) b.Shocks -= 1;
                if (b.ShockSeconds < 1e-9) b.ShockSeconds = Math.Max(0, b.ShockSeconds);
                if (b.DeviceSeconds < 1e-9) b.DeviceSeconds = Math.Max(0, b.DeviceSeconds);
            }
            if (!res.AnyConsumed)
            {
                _entries.Remove(e); // cancelled before it ever ran
                return;
            }
            e.ShockSeconds = res.ConsumedShock;
            e.DeviceSeconds = res.ConsumedDevice;
            e.Reserved = false;
        }
    }

    /// <summary>Shock seconds of entries starting in (now - window, now + 60s].</summary>
    public double ShockSecondsInWindow(long nowMs, long windowMs)
    {
        lock (_lock) return SumShock(nowMs, windowMs);
    }

    /// <summary>Latest shock end across every entry; <see cref="long.MinValue"/> if there is none.</summary>
    public long LastShockEndMs
    {
        get
        {
            lock (_lock) return LastShockEndLocked();
        }
    }

    public IReadOnlyList<ExposureEntry> Snapshot()
    {
        lock (_lock) return _entries.Select(e => e.Copy()).ToList();
    }

    public int Count
    {
        get { lock (_lock) return _entries.Count; }
    }

    // Lock must already be held.
    private double SumShock(long nowMs, long windowMs)
    {
        double sum = 0;
        foreach (var e in _entries)
        {
            if (e.ShockSeconds <= 0) continue;
            if (e.StartMs > nowMs - windowMs && e.StartMs <= nowMs + Window60Ms)
                sum += e.ShockSeconds;
        }
        return sum;
    }

    private long LastShockEndLocked()
    {
        long max = long.MinValue;
        foreach (var e in _entries)
            if (e.ShockSeconds > 0 && e.EndMs > max) max = e.EndMs;
        return max;
    }

    private void Prune(long nowMs)
    {
        long cutoff = nowMs - Window10MinMs - 5_000;
        _entries.RemoveAll(e => !e.Reserved && e.StartMs < cutoff);
    }

    private static ExposureReserveResult Held(string why)
        => new(false, null, 0, 0, 0, false, why);
}
