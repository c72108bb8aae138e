namespace FenroDex.Services.Fishing;

/// <summary>Where a Live Bait game is: off, casting open, the last lines coming in, or the results page.</summary>
public enum FishingPhase
{
    /// <summary>
    /// Idle below shares this value, so a switch cannot list both, and ToString may print either
    /// name.
    /// </summary>
    Off,
    /// <summary>The engine rests in <see cref="Off"/>; the view reads the same state as Idle.</summary>
    Idle = Off,
    Open,
    Closing,
    Results,
}

/// <summary>What a <see cref="FishingEvent"/> reports.</summary>
public enum FishingEventKind
{
    Info,
    Started,
    Cast,
    Refused,
    Bite,
    FightStarted,
    KrakenStarted,
    Frenzy,
    Landed,
    Escaped,
    Ended,
}

/// <summary>One line's life: waiting for a bite, the strike, hooked, fighting, then landed or lost.</summary>
public enum FishingLineState
{
    Waiting,
    Bite,
    Hooked,
    Fighting,
    Landed,
    Lost,
}
