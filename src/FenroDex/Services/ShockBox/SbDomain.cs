using System;
using System.Collections.Generic;
using FenroDex.Models;

namespace FenroDex.Services.ShockBox;

/// <summary>
/// One prize in the pool the box rolls from: its kind, group, label, the device values it carries,
/// and which device(s) it targets.
/// </summary>
public sealed class SbPrize
{
    /// <summary>safe | shock | vibrate | beep | sound | jumpscare | tens | wheel | roulette |
    /// doubletrouble | rage | triggerhappy | openseason.</summary>
    public string Kind { get; init; } = "safe";

    /// <summary>The prize's group, e.g. safe.</summary>
    public string Group { get; init; } = "safe";

    /// <summary>The label shown for the prize.</summary>
    public string Label { get; init; } = "Safe";

    /// <summary>The device's own values: intensity and duration in seconds.</summary>
    public int Intensity { get; init; }
    /// <summary>
    /// For a shock, PointsFor counts at most 15 of these seconds and caps the score at 100.
    /// Intensity 50 for 10 s scores 50 × (0.85 + 0.3) = 57.5, while intensity 100 for 15 s would be
    /// 130 and is held to 100.
    /// </summary>
    public double Seconds { get; init; }

    /// <summary>The wheel that served it.</summary>
    public int WheelId { get; init; }

    /// <summary>Which rage profile a rage prize is.</summary>
    public int RageProfile { get; init; }

    /// <summary>Opaque to this layer: whatever the caller attached to the prize.</summary>
    public object? Tag { get; init; }

    /// <summary>Which device(s) the prize goes to.</summary>
    public string TargetDevice { get; init; } = "All";

    /// <summary>Whether this prize fires a device at all.</summary>
    public bool IsDevice => Kind is "shock" or "vibrate" or "beep";

    /// <summary>
    /// Safe is worth 0 points, which is what PointsFor also gives any kind it does not list, "safe"
    /// included.
    /// </summary>
    public static SbPrize Safe() => new() { Kind = "safe", Group = "safe", Label = "Safe", Points = 0 };

    /// <summary>Simulated points, for the leaderboard.</summary>
    public double Points { get; init; }

    /// <summary>The points a prize of the given kind is worth.</summary>
    public static double PointsFor(string kind, int intensity = 0, double seconds = 0, int rage = 1) => kind switch
    {
        "shock"    => Math.Min(100, Math.Max(1, intensity) * (0.85 + 0.03 * Math.Clamp(seconds, 0, 15))),
        "vibrate"  => Math.Max(1, intensity) / 6.0,
        "beep"     => 2,
        "sound"    => 3,
        "jumpscare" => 15,
        "tens"     => intensity > 0 ? 15 + 0.3 * Math.Clamp(intensity, 0, 100) : 30,
        "wheel"    => 50,
        "roulette" => 55,
        "doubletrouble" => 65,
        "rage"     => rage switch { 2 => 170, 3 => 200, _ => 100 },
        "triggerhappy" => 140,
        "openseason" => 150,
        _ => 0,
    };
}

/// <summary>
/// The prize pool, split into its lists.
/// </summary>
public sealed class SbPool
{
    /// <summary>
    /// The four lists are created once and have no setters, so callers fill and clear them in
    /// place.
    /// </summary>
    public List<SbPrize> Big { get; } = new();
    public List<SbPrize> Med { get; } = new();
    public List<SbPrize> Day { get; } = new();
    public List<SbPrize> Offers { get; } = new();
}

/// <summary>A game event. <see cref="GameId"/> is kept for the UI and logging.</summary>
public sealed class SbEvent
{
    public SbEventKind Kind { get; init; }
    public int GameId { get; init; }
    public string Text { get; init; } = string.Empty;
    public string Player { get; init; } = string.Empty;
    public SbPrize? Prize { get; init; }
    public bool Dry { get; init; }
}

/// <summary>
/// One waiting case.
/// </summary>
public sealed class SbCase
{
    /// <summary>The case's number.</summary>
    public int No { get; init; }

    /// <summary>The case's prize, the result the open reports when this case is revealed.</summary>
    public SbPrize Prize { get; init; } = SbPrize.Safe();

    /// <summary>Whether the case has been revealed.</summary>
    public bool Open { get; set; }

    /// <summary>When the case was opened; 0 = not opened.</summary>
    public long OpenedAt { get; set; }
}

/// <summary>
/// A picked case revealed. <see cref="How"/> is the chat-facing reason it was won.
/// </summary>
public sealed class SbResult
{
    /// <summary>The number of the viewer's case.</summary>
    public int MineNo { get; init; }

    /// <summary>The number of the other case.</summary>
    public int OtherNo { get; init; }

    /// <summary>The best offer refused (0 = none).</summary>
    public int BestRefused { get; init; }

    /// <summary>The chat-facing reason carried onto the announcement.</summary>
    public string How { get; init; } = string.Empty;

    /// <summary>The prize the result grants.</summary>
    public SbPrize Prize { get; init; } = SbPrize.Safe();
}

/// <summary>
/// The UI's whole view of a game, rebuilt after every event. Clocks are wall-clock milliseconds.
/// </summary>
public sealed class SbSnapshot
{
    public SbPhase Phase { get; init; }
    public int GameId { get; init; }
    public string Player { get; init; } = string.Empty;
    public bool ChatDecides { get; init; }
    public bool Dry { get; init; }

    // Clocks, wall-clock ms.
    public long Now { get; init; }
    /// <summary>
    /// Deadline, RevealUntil and ResultsUntil use the same clock as Now, so time left is a plain
    /// difference: a Deadline 15000 ms past Now means 15 s remain.
    /// </summary>
    public long Deadline { get; init; }
    public long RevealUntil { get; init; }

    public int Round { get; init; }
    public int ToOpen { get; init; }
    /// <summary>
    /// This type allows no adding or removing of cases, but each SbCase still has public setters
    /// for Open and OpenedAt.
    /// </summary>
    public IReadOnlyList<SbCase> Cases { get; init; } = Array.Empty<SbCase>();
    public int Mine { get; init; }
    public int LastOpened { get; init; }
    /// <summary>
    /// The collections and strings default to empty rather than null, so an unset snapshot reads
    /// without checks; Result is the only member here that may be null.
    /// </summary>
    public IReadOnlyDictionary<string, int> Votes { get; init; } = new Dictionary<string, int>();
    public int FinalOther { get; init; }
    public int Offer { get; init; }
    public IReadOnlyList<int> Offers { get; init; } = Array.Empty<int>();
    public string OfferLabel { get; init; } = string.Empty;
    public bool BigSealed { get; init; }
    public string BigSealedLabel { get; init; } = string.Empty;
    public SbResult? Result { get; init; }
    public long ResultsUntil { get; init; }
    public IReadOnlyList<string> Line { get; init; } = Array.Empty<string>();
    /// <summary>What the game reports when it ends.</summary>
    public string EndReason { get; init; } = string.Empty;
}
