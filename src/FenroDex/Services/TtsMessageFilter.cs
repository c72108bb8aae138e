namespace FenroDex.Services;

/// <summary>
/// One chat message as the TTS filter sees it.
/// </summary>
/// <param name="Username">Display name of the sender.</param>
/// <param name="Message">What we'd speak.</param>
/// <param name="MemberLevel">Membership level of the sender; <c>0</c> when there is none.</param>
/// <param name="IsSubscriber">Whether the sender is a subscriber.</param>
/// <param name="IsModerator">Whether the sender is a moderator.</param>
/// <param name="IsHost">Whether the sender is the stream host.</param>
public sealed record TtsRequest(
    string Username,
    string Message,
    int MemberLevel,
    bool IsSubscriber,
    bool IsModerator,
    bool IsHost = false);

/// <summary>
/// The TTS configuration the filter applies.
/// </summary>
/// <param name="Enabled">The Text-to-Speech toggle.</param>
/// <param name="HasApiKey">Whether an API key is saved.</param>
/// <param name="Prefix">Required message prefix. Empty = no prefix check.</param>
/// <param name="MinMemberLevel">Minimum membership level.</param>
/// <param name="SubscribersOnly">Only subscribers' messages.</param>
/// <param name="ModeratorsOnly">Only moderators' messages.</param>
/// <param name="AssignedUsersOnly">Only messages from assigned users.</param>
/// <param name="MaxCharacters">Maximum message length.</param>
/// <param name="SkipLinks">Skip messages containing links.</param>
/// <param name="ReadEveryMessage">Whether every message is read.</param>
/// <param name="ReadHostMessages">Whether the host's own messages are read.</param>
public sealed record TtsRules(
    bool Enabled,
    bool HasApiKey,
    string Prefix,
    int MinMemberLevel,
    bool SubscribersOnly,
    bool ModeratorsOnly,
    bool AssignedUsersOnly,
    int MaxCharacters,
    bool SkipLinks,
    bool ReadEveryMessage = true,
    bool ReadHostMessages = true);
