/*
 * Names each kind of prize a Plinko slot can pay.
 */
namespace FenroDex.Services.Plinko;

/// <summary>What a Plinko slot pays.</summary>
public enum PlinkoOutcomeKind
{
    /// <summary>
    /// Nothing comes first, so default(PlinkoOutcomeKind) is Nothing.
    /// </summary>
    Nothing, Shock, Vibrate, Beep, Rage, Jumpscare, OpenSeason, FuzzyBuzzy, TriggerHappy, DoubleTrouble,
    SpinWheel1, SpinWheel2, Tens, Challenge, BonusRound, Again, TripleAgain
}
