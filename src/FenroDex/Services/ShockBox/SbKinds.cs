namespace FenroDex.Services.ShockBox;

/// <summary>Where a Shock Box game is: no game, picking the held case, opening cases, the House's
/// offer, keep-or-swap on the last two, or the result on screen.</summary>
public enum SbPhase
{
    Off,
    /// <summary>The game rests in <see cref="Off"/>; the view reads the same state as Idle.</summary>
    Idle = Off,
    Pick,
    Open,
    Offer,
    Final,
    Results,
}

/// <summary>What an <see cref="SbEvent"/> reports.</summary>
public enum SbEventKind
{
    Started,
    Queued,
    Picked,
    Opened,
    Offered,
    Took,
    Risked,
    LastTwo,
    FinalChoice,
    Ended,
    Aborted,
}
