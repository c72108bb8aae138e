/*
 * Holds a read-only picture of one fishing game: its phase, several long timestamps, counters, the
 * per-slot lines, the queue, catches, escapes and the best catch. Every property is init-only, so
 * values are set once in an object initializer and later code only reads them. FishingLineView
 * describes one line in the same way and is carried in the Lines list.
 */
using System.Collections.Generic;

namespace FenroDex.Services.Fishing;

/// <summary>
/// A finished snapshot of the fishing game.
/// </summary>
public sealed class FishingSnapshot
{
    public long Now { get; init; }
    public FishingPhase Phase { get; init; }
    public long GameId { get; init; }
    public long StartedAt { get; init; }
    public long CastUntil { get; init; }
    public long ClosedAt { get; init; }
    public long ResultsUntil { get; init; }
    public long FrenzyUntil { get; init; }
    public long KrakenReadyAt { get; init; }
    public bool Dry { get; init; }
    public int Casts { get; init; }
    public string StartedBy { get; init; } = string.Empty;
    public string EndReason { get; init; } = string.Empty;
    /// <summary>
    /// Collections and strings start empty rather than null, so readers can enumerate or compare
    /// them without null checks when a builder leaves them unset.
    /// </summary>
    public List<FishingLineView> Lines { get; init; } = new();
    public List<string> Queue { get; init; } = new();
    public List<FishCatch> Catches { get; init; } = new();
    public List<FishEscape> Escapes { get; init; } = new();
    /// <summary>
    /// Unlike the lists, this can be null, meaning no catch is set.
    /// </summary>
    public FishCatch? SessionBest { get; init; }
}

/// <summary>One fishing line in the snapshot.</summary>
public sealed class FishingLineView
{
    public long Id { get; init; }
    public int Slot { get; init; }
    public FishingLineState State { get; init; }
    public long StateAt { get; init; }
    public long BiteAt { get; init; }
    public double Kg { get; init; }
    public double Progress { get; init; }
    public long FightEndsAt { get; init; }
    public int Reelers { get; init; }
    public bool Boss { get; init; }
    public bool Cut { get; init; }
    public bool Dry { get; init; }
    public string Viewer { get; init; } = string.Empty;
    public string Bait { get; init; } = string.Empty;
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Rarity { get; init; } = string.Empty;
}
