/*
 * Describes what a ball landing in one slot resolves to: the action kind, its device settings,
 * jackpot flags, and the slot's bonus, challenge and presentation details.
 */
using FenroDex.Models;

namespace FenroDex.Services.Plinko;

public sealed class PlinkoOutcome
{
    public PlinkoOutcomeKind Kind { get; init; }
    public int Intensity { get; init; }
    public double DurationSeconds { get; init; }
    public int RageProfile { get; init; } = 1;
    public string Target { get; init; } = "All";
    public int SlotIndex { get; init; }
    public bool IsJackpotWin { get; init; }
    public bool IsNearJackpot { get; init; }
    public bool IsRepeat { get; init; }
    public string Label { get; init; } = "";
    public int BonusBalls { get; init; }
    public string BonusBallType { get; init; } = "spark";
    public string ChallengeText { get; init; } = "";
    public int ChallengeSeconds { get; init; } = 20;
    public string Animation { get; init; } = "pop";
    public string SoundPath { get; init; } = "";
    public int SoundVolume { get; init; } = 80;
    public string TensMappingId { get; init; } = "";
    public WheelSegment Segment { get; init; } = new() { Kind = "nothing" };

    /// <summary>
    /// Only Shock, Vibrate, Beep and Rage count as device outcomes; PlinkoAward.FitRate and
    /// PlinkoOdds.Summarise split outcomes on this.
    /// </summary>
    public bool IsDevice => Kind is PlinkoOutcomeKind.Shock or PlinkoOutcomeKind.Vibrate
        or PlinkoOutcomeKind.Beep or PlinkoOutcomeKind.Rage;

    public bool IsBonus => Kind == PlinkoOutcomeKind.BonusRound;
}
