namespace FenroDex.Models;

/// <summary>What happened, for a message posted to the TikTok LIVE chat.</summary>
public enum TikTokAnnounceKind
{
    GiftShock,
    LikesMilestone,
    RageMode,
    Roulette,
    WheelSpin,
    Plinko,
    Jumpscare,
    TimedEvent,
    ShockPass,
    TikFinityAction,
    WordHunt,
    Hangman,
    EmojiHunt,
    Fanbase,
}
