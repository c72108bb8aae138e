using System.Collections.Generic;

namespace FenroDex.Models;

/// <summary>
/// All-time aggregate stats saved to %AppData%/FenroDex/stats.json.
/// Separate from SessionStats which resets every launch.
/// </summary>
public sealed class LifetimeStats
{
    /// <summary>
    /// Plain settable counters so the stats file round-trips through JSON. A field missing from the
    /// file loads as 0.
    /// </summary>
    public int TotalShocks { get; set; }
    public int TotalVibrates { get; set; }
    public int TotalBeeps { get; set; }

    /// <summary>Total seconds of shock received across all sessions.</summary>
    public double TotalShockSeconds { get; set; }

    /// <summary>Total seconds of any action (shock + vibrate + beep) across all sessions.</summary>
    public double TotalActionSeconds { get; set; }

    /// <summary>Highest shock intensity ever triggered in any session.</summary>
    public int HighestShockIntensity { get; set; }

    public int RageModeActivations { get; set; }
    /// <summary>
    /// Seconds are fractional, so durations add up without rounding.
    /// </summary>
    public double RageModeSeconds { get; set; }

    /// <summary>
    /// Roulette and Plinko tallies are independent fields. Nothing in this class keeps them
    /// consistent with each other.
    /// </summary>
    public int RouletteSpins { get; set; }
    public int RouletteHits { get; set; }
    public int RouletteSurvives { get; set; }
    public int PlinkoRounds { get; set; }
    public int PlinkoBalls { get; set; }
    public int PlinkoJackpots { get; set; }

    /// <summary>Total gifts received across all sessions.</summary>
    public long TotalGiftsReceived { get; set; }

    /// <summary>Total likes received across all sessions.</summary>
    public long TotalLikesReceived { get; set; }

    /// <summary>
    /// Per-gift-name counts across all sessions. Key = exact gift name.
    /// </summary>
    public Dictionary<string, int> GiftCounts { get; set; } = new();

    /// <summary>
    /// Counts sessions across launches, unlike SessionStats.
    /// </summary>
    public int SessionsStreamed { get; set; }

    /// <summary>ISO 8601 string of when the stats file was first created.</summary>
    public string FirstRecorded { get; set; } = string.Empty;

    /// <summary>ISO 8601 string of the last save.</summary>
    public string LastUpdated { get; set; } = string.Empty;
}
