using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// The outcome of running one chat message past the rules.
///
/// It carries the text to speak rather than the original message, because the
/// prefix gets stripped off before any of the other rules look at it.
/// </summary>
public sealed record TtsDecision(bool Allowed, string Text, TtsDenyReason Reason)
{
    public static TtsDecision Speak(string text) => new(true, text, TtsDenyReason.None);
    public static TtsDecision Deny(TtsDenyReason reason) => new(false, string.Empty, reason);

    /// <summary>A line the streamer can read, for the TTS page and the log.</summary>
    public string Explain(string username) => Reason switch
    {
        TtsDenyReason.Disabled => "TTS is switched off.",
        TtsDenyReason.NoApiKey => "No ElevenLabs API key is set.",
        TtsDenyReason.Blocked => $"{username} is blocked from TTS.",
        TtsDenyReason.BelowMemberLevel => $"{username} is below the member level you require.",
        TtsDenyReason.NotSubscriber => $"{username} isn't a subscriber.",
        TtsDenyReason.NotModerator => $"{username} isn't a moderator.",
        TtsDenyReason.NotOnAllowList => $"{username} hasn't been given a voice.",
        TtsDenyReason.OnCooldown => $"{username} is still on cooldown.",
        TtsDenyReason.TooLong => $"{username}'s message was over the character limit.",
        TtsDenyReason.Empty => $"{username} sent nothing to read out.",
        TtsDenyReason.QueueFull => "The speech queue is full.",
        _ => string.Empty
    };
}

/// <summary>
/// Decides whether a chat message should be spoken, and what should be spoken from it.
///
/// Everything in here is pure: no clock, no queue, no API. Blocked users always
/// lose, the host skips the access rules when ReadHostMessages is on, and a
/// per-user AlwaysAllow does the same.
///
/// Order is:
///   1. TTS on at all, API key present
///   2. Blocked users die here, no exceptions
///   3. Extract the spoken text (prefix or read-everything)
///   4. Host messages skip the access rules when ReadHostMessages is on
///   5. Otherwise the access rules run — AlwaysAllow bypasses them, same as a host does
///   6. Links, then whitespace and repeat collapsing, then an empty check, then length
///
/// "Read all" only changes step 3. Every later rule still runs, so the allow list,
/// Mods only, Subs only and the member level all still gate who gets read out.
/// </summary>
public static class TtsAccessRules
{
    // Links and bare domains, removed from the text when SkipLinks is on.
    private static readonly System.Text.RegularExpressions.Regex LinkPattern = new(
        @"\b(?:https?://|www\.)\S+|\b\S+\.(?:com|net|org|io|gg|tv|co|uk|au)\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// First characters that mark a chat command. In read-all mode a message that
    /// starts with one of them is not read out.
    /// </summary>
    private const string CommandStarters = "!#/";

    /// <summary>
    /// Finds the spoken text in a chat message.
    ///
    /// Prefixed mode: the message has to start with the prefix and the prefix has to
    /// be its own token — "!tts hello" and "!tts" both match, "!ttstop" doesn't.
    ///
    /// Read-all mode: the whole message is the text. A leading prefix is cut off
    /// when it's there as its own token; otherwise anything starting with !, # or /
    /// is dropped so an ordinary command can't be read out.
    ///
    /// Case-insensitive, because Twitch chatters don't always type the prefix
    /// the way it's displayed.
    /// </summary>
    public static string? TryExtractText(string message, string? prefix, bool readEveryMessage = false)
    {
        // A null return means the message is not meant for TTS, and Evaluate treats that as
        // silence rather than a denial.
        if (string.IsNullOrWhiteSpace(message)) return null;

        // Only leading whitespace is trimmed here so "  !tts hi" still matches the prefix.
        // Trailing space goes in the Trim calls below.
        var text = message.TrimStart();

        if (readEveryMessage)
        {
            if (!string.IsNullOrWhiteSpace(prefix) && text.StartsWith(prefix!, StringComparison.OrdinalIgnoreCase))
            {
                var after = text[prefix!.Length..];
                // "!tts hi" gives "hi" and a bare "!tts" gives "". An empty result is refused
                // later as Empty, not silently ignored.
                if (after.Length == 0 || char.IsWhiteSpace(after[0]))
                    return after.Trim();
            }
            // This runs after the prefix check, so a prefix that itself starts with ! is cut off
            // rather than dropped as a command.
            if (text.Length > 0 && CommandStarters.Contains(text[0])) return null;
            return text.Trim();
        }

        // In prefixed mode, a missing prefix means nothing is ever read.
        if (string.IsNullOrWhiteSpace(prefix)) return null;

        if (!text.StartsWith(prefix!, StringComparison.OrdinalIgnoreCase)) return null;

        var rest = text[prefix!.Length..];
        // For "!ttstop", rest is "top", which doesn't start with whitespace, so the message is not
        // for TTS.
        if (rest.Length > 0 && !char.IsWhiteSpace(rest[0])) return null;

        return rest.Trim();
    }

    public static TtsDecision Evaluate(TtsRequest request, TtsRules rules, TtsUserVoice? assignment)
    {
        if (!rules.Enabled) return TtsDecision.Deny(TtsDenyReason.Disabled);
        if (!rules.HasApiKey) return TtsDecision.Deny(TtsDenyReason.NoApiKey);

        // This runs before AlwaysAllow and the host bypass are considered, so a blocked user who
        // also has AlwaysAllow is still refused.
        if (assignment?.IsBlocked == true) return TtsDecision.Deny(TtsDenyReason.Blocked);

        var text = TryExtractText(request.Message, rules.Prefix, rules.ReadEveryMessage);
        if (text is null) return TtsDecision.Deny(TtsDenyReason.None); // not for us — silence, not a denial

        var bypass = assignment?.AlwaysAllow == true;
        var hostBypass = request.IsHost && rules.ReadHostMessages;

        if (!bypass && !hostBypass)
        {
            // The allow list is checked outside the moderator exemption, so moderators still need
            // an assignment when AssignedUsersOnly is on.
            if (rules.AssignedUsersOnly && assignment is null)
                return TtsDecision.Deny(TtsDenyReason.NotOnAllowList);

            // Moderators skip the role and member level rules.
            if (!request.IsModerator)
            {
                if (rules.ModeratorsOnly)
                    return TtsDecision.Deny(TtsDenyReason.NotModerator);

                if (rules.SubscribersOnly && !request.IsSubscriber)
                    return TtsDecision.Deny(TtsDenyReason.NotSubscriber);

                // A MinMemberLevel of zero or less turns this rule off.
                if (rules.MinMemberLevel > 0 && request.MemberLevel < rules.MinMemberLevel)
                    return TtsDecision.Deny(TtsDenyReason.BelowMemberLevel);
            }
        }

        if (rules.SkipLinks)
            text = LinkPattern.Replace(text, " ").Trim();

        // Collapsing happens before the empty and length checks, so a message made only of links
        // is Empty, and "soooooo" counts as the four characters of "sooo".
        text = Collapse(text);
        if (string.IsNullOrWhiteSpace(text)) return TtsDecision.Deny(TtsDenyReason.Empty);

        // Zero or negative becomes 1 and 1000 becomes 500, so the limit is always between 1 and
        // 500.
        var limit = Math.Clamp(rules.MaxCharacters, 1, 500);
        if (text.Length > limit) return TtsDecision.Deny(TtsDenyReason.TooLong);

        return TtsDecision.Speak(text);
    }

    /// <summary>
    /// Collapses runs of whitespace to one space and caps repeated characters at three.
    /// </summary>
    private static string Collapse(string text)
    {
        var output = new System.Text.StringBuilder(text.Length);
        char last = '\0';
        int run = 0;

        foreach (var raw in text)
        {
            // A tab or non-breaking space is whitespace here, whatever the codepoint.
            var c = char.IsWhiteSpace(raw) ? ' ' : raw;
            // The run is counted after whitespace is mapped to a space, so mixed tabs and spaces
            // count as one run.
            if (c == last)
            {
                // The fourth and later copies are dropped: "aaaaa" becomes "aaa".
                if (++run > 3) continue;
            }
            else
            {
                last = c;
                run = 1;
            }

            // Leading spaces and a space after a space are never written. The final Trim only has
            // a single trailing space left to remove.
            if (c == ' ' && (output.Length == 0 || output[^1] == ' ')) continue;
            output.Append(c);
        }
        return output.ToString().Trim();
    }
}
