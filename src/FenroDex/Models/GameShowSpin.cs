namespace FenroDex.Models;

/// <summary>One wedge on the game-show wheel; <see cref="IsSplit"/> marks the split jackpot wedge.</summary>
public sealed record GameShowWedge(WheelSegment Segment, bool IsSplit);

/// <summary>
/// A game-show spin planned in advance: the ring of wedges, the wedge it lands on, which part of
/// a split wedge pays (0 left, 1 jackpot, 2 right; -1 for an ordinary wedge), where on the wedge
/// the pointer stops (0..1), the segment that pays, the split's three parts, and how long the
/// wheel turns.
/// </summary>
public sealed record GameShowSpin(
    IReadOnlyList<GameShowWedge> Ring,
    int Landed,
    int Part,
    double Pos,
    WheelSegment Result,
    WheelSegment? Left,
    WheelSegment? Jackpot,
    WheelSegment? Right,
    int SpinMs)
{
    /// <summary>How long the overlay shows which part of a split wedge pays, after the wheel stops.</summary>
    public const int SplitRevealMs = 2000;

    public bool IsJackpot => Part == 1;

    /// <summary>The prize fires once the wheel has stopped and, on a split wedge, its part is shown.</summary>
    public int ActionDelayMs => SpinMs + (Part >= 0 ? SplitRevealMs : 0);
}
