using System;
using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>The kinds of Plinko reward the gate admits.</summary>
public enum GateEffectKind { Shock, Vibrate, Beep, Rage }

/// <summary>The gate's verdict: send now, try again shortly, or not at all (and why not).</summary>
public enum GateOutcome { Admit, Wait, Held, Late, Cancelled }

/// <summary>The device's own limits for one action: peak intensity and the allowed duration range.</summary>
public readonly record struct DeviceLimits(int MaxIntensity, int MaxDurationMs, int MinDurationMs)
{
    public int MaxIntensity { get; init; } = MaxIntensity;
    public int MaxDurationMs { get; init; } = MaxDurationMs;
    public int MinDurationMs { get; init; } = MinDurationMs;

    /// <summary>A device that reports no usable limits: fall back to the PiShock maxima.</summary>
    public static DeviceLimits None => new(MaxIntensity: 100, MaxDurationMs: 15000, MinDurationMs: 0);
}

/// <summary>
/// Everything the gate needs to know about one Plinko reward: what was asked for, when it
/// landed, and the caps, limits and budget that apply to it.
/// </summary>
public sealed class PlinkoGateRequest
{
    public GateEffectKind Kind { get; init; }
    public int AskedIntensity { get; init; }
    public double AskedSeconds { get; init; }
    /// <summary>Rage assembly: the peak intensity, the on/off timings, and the wanted pulse count.</summary>
    public int RagePeak { get; init; }
    public int RageOnMs { get; init; } = 350;
    public int RageOffMs { get; init; } = 220;
    public int RagePulses { get; init; }
    /// <summary>Rage's own action; Rage is the only effect whose type the streamer picks.</summary>
    public string RageAction { get; init; } = "Shock";

    public long NowMs { get; init; }
    public long LandAtMs { get; init; }
    /// <summary>Landed-to-arrival gap beyond which a reward is cancelled, not delivered.</summary>
    public int LatenessLimitMs { get; init; }
    public bool Cancelled { get; init; }
    public bool Paused { get; init; }
    public bool Allowed { get; init; } = true;
    /// <summary>The device's own limits for this action.</summary>
    public DeviceLimits Device { get; init; } = DeviceLimits.None;

    /// <summary>The daily trigger count is enforced in one place, here.</summary>
    public bool DailyLimited { get; init; }
    /// <summary>Rage must not overlap an external rage mode or a curated burst.</summary>
    public bool ExternalRageActive { get; init; }
    public long RestUntilMs { get; init; } = long.MinValue;

    public ExposureLimits Limits { get; init; } = new();
    public int CapIntensity { get; init; }
    public double CapSeconds { get; init; }
    public RoundExposureBudget? Budget { get; init; }
}

/// <summary>
/// The admission result for one Plinko reward. The caller sends exactly <see cref="Pulses"/>
/// pulses of <see cref="DurationMs"/> each, and must release <see cref="Reservation"/> if
/// delivery is aborted.
/// </summary>
public sealed class PlinkoGateDecision
{
    public GateOutcome Outcome { get; init; }
    public string Reason { get; init; } = string.Empty;
    public int Intensity { get; init; }
    public int DurationMs { get; init; }
    public int Pulses { get; init; }
    /// <summary>Rage cadence; a single action uses DurationMs / 0.</summary>
    public int OnMs { get; init; }
    public int OffMs { get; init; }
    public string Action { get; init; } = "Shock";
    public bool Capped { get; init; }
    public bool Trimmed { get; init; }
    public ExposureReservation? Reservation { get; init; }
    /// <summary>Device time the admitted reward will occupy, including Rage's gaps.</summary>
    public int BusyMs { get; init; }

    public static PlinkoGateDecision Of(GateOutcome o, string reason) => new() { Outcome = o, Reason = reason };
}

/// <summary>
/// Clamps a Plinko reward to everything the server and the device allow, and checks cadence and
/// lateness before anything is sent. Pure: the caller owns the queue, the timer and the devices.
/// </summary>
public sealed class DeviceSafetyGate
{
    /// <summary>The shortest single pulse the gate will admit, whatever the account minimum says.</summary>
    public const int OpenShockMinDurationMs = 300;
    public ExposureLedger Ledger { get; }

    public DeviceSafetyGate(ExposureLedger ledger) => Ledger = ledger;

    /// <summary>Clamps intensity and duration to the caps and the device limits; reports whether anything changed.</summary>
    public static (int intensity, int durationMs, bool clamped) Clamp(
        int intensity, int durationMs, int capIntensity, double capSeconds, DeviceLimits device)
    {
        var capMs = (int)Math.Round(Math.Max(0, capSeconds) * 1000);
        var i = Math.Clamp(intensity, 0, Math.Max(0, Math.Min(capIntensity, device.MaxIntensity)));
        var d = Math.Max(0, Math.Min(durationMs, Math.Min(capMs, device.MaxDurationMs)));
        return (i, d, i != intensity || d != durationMs);
    }

    public static bool BelowDeviceMinimum(int durationMs, DeviceLimits device)
        => device.MinDurationMs > 0 && durationMs < device.MinDurationMs;

    public PlinkoGateDecision AdmitPlinko(PlinkoGateRequest r)
    {
        if (r.Cancelled) return PlinkoGateDecision.Of(GateOutcome.Cancelled, "Cancelled");
        if (r.Paused) return PlinkoGateDecision.Of(GateOutcome.Cancelled, "Triggers are disabled");
        if (!r.Allowed) return PlinkoGateDecision.Of(GateOutcome.Cancelled, "Plinko is off or not on this plan");

        var lateMs = r.NowMs - r.LandAtMs;
        if (lateMs > r.LatenessLimitMs)
            return PlinkoGateDecision.Of(GateOutcome.Late, $"Too late to match the landing ({lateMs / 1000.0:0.0} s)");

        if (r.DailyLimited)
            return PlinkoGateDecision.Of(GateOutcome.Held, "Daily trigger limit reached");
        if (r.ExternalRageActive)
            return PlinkoGateDecision.Of(GateOutcome.Wait, "Rage Mode is running");

        // Shocks are the only thing the pacing applies to. A Rage of a harmless action just waits
        // for its own run to finish; delaying it by the gap between shocks helps nobody.
        if (r.Kind == GateEffectKind.Shock || (r.Kind == GateEffectKind.Rage && IsShock(r.RageAction)))
        {
            if (r.NowMs < r.RestUntilMs)
                return PlinkoGateDecision.Of(GateOutcome.Wait, $"Rest after {r.Limits.RestAfterConsecutiveShocks} shocks in a row");
            var lastEnd = Ledger.LastShockEndMs;
            if (lastEnd != long.MinValue && r.NowMs < lastEnd + r.Limits.MinShockGapMs)
                return PlinkoGateDecision.Of(GateOutcome.Wait, "Gap between shocks");
        }

        if (r.Kind == GateEffectKind.Rage)
        {
            var (peak, onMs, peakClamped) = Clamp(r.RagePeak, r.RageOnMs, r.CapIntensity, r.CapSeconds, r.Device);
            if (onMs <= 0 || r.RagePulses <= 0)
                return PlinkoGateDecision.Of(GateOutcome.Held, "Rage has nothing to send under the caps");
            var pulseSeconds = onMs / 1000.0;
            var rageKind = ExposureKindOf(r.RageAction);
            var reserveR = Ledger.TryReserve(new ExposureReserveRequest
            {
                Source = "plinko", Kind = rageKind, Intensity = peak,
                ShockSeconds = rageKind == ExposureKind.Shock ? r.RagePulses * pulseSeconds : 0,
                DeviceSeconds = r.RagePulses * pulseSeconds, PulseSeconds = pulseSeconds,
                ShockLike = rageKind == ExposureKind.Shock,
                Budget = r.Budget, Limits = r.Limits, NowMs = r.NowMs,
            });
            if (!reserveR.Ok)
                return PlinkoGateDecision.Of(GateOutcome.Held, reserveR.HeldReason ?? "Held");
            var granted = Math.Max(1, reserveR.GrantedPulses);
            return new PlinkoGateDecision
            {
                Outcome = GateOutcome.Admit, Intensity = peak, DurationMs = onMs,
                Pulses = granted, OnMs = onMs, OffMs = r.RageOffMs,
                Capped = peakClamped || peak < r.RagePeak,
                Trimmed = reserveR.Trimmed || granted < r.RagePulses,
                Reservation = reserveR.Reservation,
                BusyMs = granted * (onMs + r.RageOffMs) - r.RageOffMs,
                Action = NormalAction(r.RageAction),
            };
        }

        var askedMs = (int)Math.Round(Math.Max(0, r.AskedSeconds) * 1000);
        var (f, fMs, capped) = Clamp(r.Kind == GateEffectKind.Beep ? 0 : r.AskedIntensity,
            askedMs, r.CapIntensity, r.CapSeconds, r.Device);
        if (fMs <= 0) return PlinkoGateDecision.Of(GateOutcome.Held, "Nothing to send under the caps");
        var kind = r.Kind == GateEffectKind.Shock ? ExposureKind.Shock
            : r.Kind == GateEffectKind.Vibrate ? ExposureKind.Vibrate : ExposureKind.Beep;
        var seconds = fMs / 1000.0;
        var reserved = Ledger.TryReserve(new ExposureReserveRequest
        {
            Source = "plinko", Kind = kind, Intensity = f,
            ShockSeconds = kind == ExposureKind.Shock ? seconds : 0,
            DeviceSeconds = seconds, ShockLike = kind == ExposureKind.Shock,
            Budget = r.Budget, Limits = r.Limits, NowMs = r.NowMs,
            MinShockSeconds = Math.Max(OpenShockMinDurationMs / 1000.0, r.Device.MinDurationMs / 1000.0),
        });
        if (!reserved.Ok) return PlinkoGateDecision.Of(GateOutcome.Held, reserved.HeldReason ?? "Held");
        var grantedMs = (int)Math.Round(reserved.GrantedDeviceSeconds * 1000);
        return new PlinkoGateDecision
        {
            Outcome = GateOutcome.Admit, Intensity = f, DurationMs = grantedMs,
            Pulses = 1, OnMs = grantedMs,
            Capped = capped, Trimmed = reserved.Trimmed, Reservation = reserved.Reservation,
            BusyMs = grantedMs, Action = r.Kind == GateEffectKind.Shock ? "Shock" : r.Kind == GateEffectKind.Vibrate ? "Vibrate" : "Beep",
        };
    }

    public static bool IsShock(string? action) => string.Equals(action?.Trim(), "Shock", StringComparison.OrdinalIgnoreCase);

    public static ExposureKind ExposureKindOf(string? action) => (action ?? "Shock").Trim().ToLowerInvariant() switch
    {
        "vibrate" => ExposureKind.Vibrate, "beep" => ExposureKind.Beep, _ => ExposureKind.Shock,
    };

    private static string NormalAction(string? action) => ExposureKindOf(action) switch
    {
        ExposureKind.Vibrate => "Vibrate", ExposureKind.Beep => "Beep", _ => "Shock",
    };
}
