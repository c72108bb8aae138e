using FenroDex.Models;

namespace FenroDex.Services.Plinko;

/// <summary>The runner's clock, in milliseconds; tests drive their own.</summary>
public interface IPlinkoClock
{
    /// <summary>
    /// Build turns these values into overlay times by adding a wall offset, so they need not be
    /// wall-clock times.
    /// </summary>
    long NowMs { get; }
}

/// <summary>
/// What the runner needs from the application: switches, caps and limits, the device lane,
/// and the callbacks that show a round and pay its prizes.
/// </summary>
public interface IPlinkoHost
{
    bool IsPaused { get; }
    bool IsAllowed { get; }
    bool ExternalRageActive { get; }
    bool TimedGameInEffect { get; }

    PlinkoCaps Caps { get; }
    ExposureLimits ExposureLimits { get; }
    DeviceLimits DeviceLimitsFor(string target);
    bool IsDailyLimitReached();
    PlinkoRageSpec? RageSpec(int profile);
    /// <summary>Why this outcome cannot pay right now, or null when it can.</summary>
    string? Unavailable(PlinkoOutcome o);

    void OnRoundStarted(PlinkoRound round);
    /// <summary>Put a device effect onto the device lane.</summary>
    void Dispatch(PlinkoEffect effect);
    void OnLanded(PlinkoRound round, PlinkoBall ball, PlinkoEffect effect);
    void OnRoundFinished(PlinkoRound round);
    void OnRoundSettled(PlinkoRound round);
    void OnJackpotReleased(PlinkoRound round, PlinkoEffect effect);
    void OnJackpotPaid(PlinkoRound round, PlinkoEffect effect);
    void OnChanged();
    void StopTransports();
    void Log(string message);
}
