namespace FenroDex.Services;

/// <summary>Why the TTS rules refused a chat message; <see cref="None"/> when nothing was refused.</summary>
public enum TtsDenyReason
{
    None,
    Disabled,
    NoApiKey,
    Blocked,
    NotOnAllowList,
    NotModerator,
    NotSubscriber,
    BelowMemberLevel,
    OnCooldown,
    TooLong,
    Empty,
    QueueFull,
}
