using System;
using System.Collections.Generic;
using FenroDex.Models;

namespace FenroDex.Services.Fishing;

/// <summary>
/// One viewer's fishing line. One line per viewer at a time, so an owner lookup by viewer is exact.
/// </summary>
public sealed class FishingLine
{
    /// <summary>
    /// Init-only, like CastAt, while Slot, State and BiteAt stay settable because they change
    /// during the line's life.
    /// </summary>
    public long Id { get; init; }
    /// <summary>Shore: this viewer's fixed rod, reused for every cast. Boat: the slot this line
    /// sits on right now. Either way the overlay positions the line by it.</summary>
    public int Slot { get; set; }
    public bool Dry { get; init; }
    public string Viewer { get; init; } = string.Empty;
    /// <summary>How they're fishing: <c>free</c>, <c>gold</c>, or the name of an owned bait.</summary>
    public string Bait { get; init; } = "free";
    /// <summary>
    /// Whoever changes State should also update StateAt, since that field records when State last
    /// changed.
    /// </summary>
    public FishingLineState State { get; set; }
    /// <summary>When <see cref="State"/> last changed.</summary>
    public long StateAt { get; set; }
    public long CastAt { get; init; }
    /// <summary>When the fish takes the bait.</summary>
    public long BiteAt { get; set; }
    /// <summary>The species that took; only set once a line is hooked.</summary>
    public FishSpecies? Fish { get; set; }
    public double Kg { get; set; }
    public double Fraction { get; set; }
    /// <summary>
    /// False until a fish is hooked, because Fish stays null before then.
    /// </summary>
    public bool Boss => Fish?.IsBoss ?? false;
    /// <summary>0–1: how far in they are (catch) or how far the rod has given (escape).</summary>
    public double Progress { get; set; }
    /// <summary>0–1: how hard it's pulling right now, so the overlay can show struggle vs. steady.</summary>
    public double Pull { get; set; }
    /// <summary>Unix ms: when the escape window closes and the fish is gone.</summary>
    public long FightEndsAt { get; set; }
    public bool Cut { get; set; }
    /// <summary>Unix ms: a finished line stays on the overlay this long, so the catch can show.</summary>
    public long RemoveAt { get; set; }
    /// <summary>Viewers who reeled (or tugged) this line in.</summary>
    public HashSet<string> Reelers { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One thing pulled out of the water. <c>Queued</c> until the payout lands, then <c>Paid</c> or
/// <c>Failed</c>.
/// </summary>
public sealed class FishCatch
{
    public long Id { get; init; }
    public string Viewer { get; init; } = string.Empty;
    public long GameId { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Rarity { get; init; } = "common";
    public bool Boss { get; init; }
    public double Kg { get; init; }
    public double Fraction { get; init; }
    public int Helpers { get; init; }
    public long At { get; init; }
    /// <summary>What was paid for it (numeric, or words like "a boost"); empty while it's still queued.</summary>
    public string PrizeText { get; init; } = string.Empty;
    /// <summary>
    /// Init-only like the other catch details, so it is fixed when the catch is recorded.
    /// </summary>
    public bool Dry { get; init; }
    public int Intensity { get; init; }
    public string Bait { get; init; } = "free";
    public double Seconds { get; init; }
    public int Spins { get; init; }
    /// <summary>
    /// Defaults to a fresh instance, so a catch built without a prize still carries a non-null one.
    /// </summary>
    public FishPrize Prize { get; init; } = new();
    /// <summary>
    /// Starts as "queued". Pay and SendTo are the only settable members here, so the payout step
    /// updates them on the existing record.
    /// </summary>
    public string Pay { get; set; } = "queued";
    /// <summary>Where the prize actually went, as the payout reports it — which can differ from the prize description.</summary>
    public string SendTo { get; set; } = string.Empty;
}

/// <summary>A fish that got away. Counted, not shown.</summary>
public sealed class FishEscape
{
    public long Id { get; init; }
    public string Viewer { get; init; } = string.Empty;
    /// <summary>
    /// The default differs from FishCatch, which defaults to "common", so an escape created without
    /// a rarity counts as uncommon.
    /// </summary>
    public string Rarity { get; init; } = "uncommon";
    public string Key { get; init; } = string.Empty;
    public bool Boss { get; init; }
    /// <summary>The line gave, rather than the escape window running out.</summary>
    public bool Cut { get; init; }
    public long At { get; init; }
}

/// <summary>
/// Catch and Line are null unless the event carries them, and GameId is 0 unless it is set.
/// </summary>
public sealed class FishingEvent
{
    public FishingEventKind Kind { get; init; }
    public string Viewer { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public FishCatch? Catch { get; init; }
    /// <summary>The line the overlay animates off, when there is one.</summary>
    public FishingLine? Line { get; init; }
    /// <summary>Which game this event belongs to.</summary>
    public long GameId { get; init; }
}

/// <summary>What one cast cost, split so the viewer's line can say what happened (`2 placed, 1
/// queued, 2 had no room` is a real outcome, and `didn't fish` for it would be a lie).</summary>
public readonly record struct CastResult(int Placed, int Queued, int Refused, string Message);
