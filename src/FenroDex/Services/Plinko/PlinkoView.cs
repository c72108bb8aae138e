/*
 * Plain data types for the timed Plinko game and a snapshot of its state for the dashboard and
 * overlay: game phases and chat-worthy game events, per-viewer stats, jackpot wins and history,
 * queued effects, session counters, and PlinkoView, which gathers them into one object. The only
 * logic is PlinkoSessionStats.Copy, which makes a counter snapshot that stays detached from the
 * live instance.
 */
namespace FenroDex.Services.Plinko;

public enum PlinkoGamePhase { Off, Betting, Dropping, Settling, Results }

public enum PlinkoGameEventKind { Started, LastCall, Ended }

/// <summary>A moment of the timed game worth telling the chat.</summary>
public sealed class PlinkoGameEvent
{
    public PlinkoGameEventKind Kind { get; init; }
    public string Reason { get; init; } = string.Empty;
    public int Minutes { get; init; }
    public int Balls { get; init; }
    public int Jackpots { get; init; }
    public int Banked { get; init; }
    public List<PlinkoViewerStat> Top { get; init; } = new();
}

/// <summary>
/// Unlike the init-only records around it, the counters and best result here have setters, so one
/// instance can be updated in place as a viewer's balls land.
/// </summary>
public sealed class PlinkoViewerStat
{
    public string Viewer { get; init; } = string.Empty;
    public int Balls { get; set; }
    public int Jackpots { get; set; }
    public string Best { get; set; } = string.Empty;
    public double BestRank { get; set; }
}

public sealed class PlinkoWin
{
    public string Viewer { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Gift { get; init; } = string.Empty;
    public double Rank { get; init; }
}

/// <summary>One jackpot in the history kept between sessions.</summary>
public sealed class PlinkoJackpotRecord
{
    public DateTime Time { get; set; }
    public string Viewer { get; set; } = string.Empty;
    public string Gift { get; set; } = string.Empty;
    public string Ball { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public string Result { get; set; } = string.Empty;
    public long EffectId { get; set; }
}

/// <summary>
/// An effect still waiting to fire; an empty Reason means it is only waiting for the effects ahead
/// of it.
/// </summary>
public sealed class PlinkoQueuedEffect
{
    public long Id { get; init; }
    public string Viewer { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public PlinkoOutcomeKind Kind { get; init; }
    public long LandAt { get; init; }
    /// <summary>What it waits for; empty when it only waits its turn.</summary>
    public string Reason { get; init; } = string.Empty;
}

/// <summary>This stream's counters for the dashboard.</summary>
public sealed class PlinkoSessionStats
{
    public int Rounds { get; set; }
    public int DryRounds { get; set; }
    public int FinishedRounds { get; set; }
    public long TotalRoundMs { get; set; }
    public long Diamonds { get; set; }
    public int Balls { get; set; }
    public int EligibleBalls { get; set; }
    public int BallsTrimmed { get; set; }
    public int GiftsIgnored { get; set; }
    public int Queued { get; set; }
    public int Sent { get; set; }
    public int Acknowledged { get; set; }
    public int Shown { get; set; }
    public int Held { get; set; }
    public int Late { get; set; }
    public int Cancelled { get; set; }
    public int Failed { get; set; }
    public int JackpotsLanded { get; set; }
    public int JackpotsAwarded { get; set; }
    /// <summary>Landings per slot, per preset id.</summary>
    public Dictionary<string, long[]> SlotLandings { get; set; } = new();

    /// <summary>
    /// Snapshot of the counters, so a reader can hold a view while the live stats keep changing.
    /// </summary>
    public PlinkoSessionStats Copy()
    {
        // MemberwiseClone copies every int and long counter by value, but it copies only the
        // reference to SlotLandings, so the copy would still share the live dictionary and its
        // arrays.
        var c = (PlinkoSessionStats)MemberwiseClone();
        // Rebuilds the dictionary and clones each per-preset array so later landings don't reach
        // the snapshot. Example: if a preset maps to [3, 5] and slot 1 is later incremented on the
        // live stats to 6, the copy still reads 5.
        c.SlotLandings = SlotLandings.ToDictionary(kv => kv.Key, kv => (long[])kv.Value.Clone());
        return c;
    }
}

/// <summary>
/// The timed game's part of the view: phase, deadlines, totals, the current pool of players and the
/// top viewers and jackpot winners.
/// </summary>
public sealed class PlinkoGameView
{
    public PlinkoGamePhase Phase { get; init; }
    public bool Accepting { get; init; }
    public long StartedAt { get; init; }
    public long EndsAt { get; init; }
    public long BetEndsAt { get; init; }
    public long ResultsUntil { get; init; }
    public bool LastCall { get; init; }
    public int Drops { get; init; }
    public int Balls { get; init; }
    public int Jackpots { get; init; }
    public long Diamonds { get; init; }
    public List<PlinkoPoolEntry> Pool { get; init; } = new();
    public int PoolBalls { get; init; }
    public bool Holding { get; init; }
    public List<PlinkoViewerStat> Top { get; init; } = new();
    public List<PlinkoWin> JackpotWinners { get; init; } = new();
    public string EndReason { get; init; } = string.Empty;
    public int JackpotsBanked { get; init; }
    public string JackpotPaying { get; init; } = string.Empty;
}

/// <summary>Everything the dashboard and the overlay show, as a copy.</summary>
public sealed class PlinkoView
{
    public long Now { get; init; }
    public PlinkoRound? Current { get; init; }
    public List<PlinkoQueuedEffect> Queue { get; init; } = new();
    public int WaitingGifts { get; init; }
    public int WaitingBalls { get; init; }
    public List<PlinkoEffect> Effects { get; init; } = new();
    public PlinkoSessionStats Stats { get; init; } = new();
    public List<PlinkoViewerStat> Leaderboard { get; init; } = new();
    public List<PlinkoWin> Wins { get; init; } = new();
    public List<PlinkoJackpotRecord> Jackpots { get; init; } = new();
    public int Charge { get; init; }
    public int SinceJackpot { get; init; }
    public double ShockSecondsLast60 { get; init; }
    public double ShockSecondsLast10Min { get; init; }
    public int Shocks { get; init; }
    public double ShockSeconds { get; init; }
    public double DeviceSeconds { get; init; }
    public long LaneBusyUntil { get; init; }
    public long RestUntil { get; init; }
    public string PendingPresetId { get; init; } = string.Empty;
    public string LastMessage { get; init; } = string.Empty;
    public PlinkoGameView Game { get; init; } = new();
}
