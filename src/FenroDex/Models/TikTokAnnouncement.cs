using System.Text.RegularExpressions;

namespace FenroDex.Models;

/// <summary>
/// The messages posted to the TikTok LIVE chat: each kind's default template, its label, and the
/// rendering of a template's {placeholders} ({user}, {gift}, {action}, {intensity}, {duration},
/// {detail}, {count}).
/// </summary>
public static class TikTokAnnouncement
{
    /// <summary>One rule per kind, switched on, with its default template.</summary>
    public static List<TikTokAnnounceRule> CreateDefaults() =>
        Enum.GetValues<TikTokAnnounceKind>()
            .Select(kind => new TikTokAnnounceRule { Kind = kind, IsEnabled = true, Template = DefaultTemplateFor(kind) })
            .ToList();

    public static string DefaultTemplateFor(TikTokAnnounceKind kind) => kind switch
    {
        TikTokAnnounceKind.GiftShock => "⚡ {user} sent {gift}: {action} {intensity}% for {duration}s",
        TikTokAnnounceKind.LikesMilestone => "❤️ {detail} likes! {action} {intensity}% for {duration}s",
        TikTokAnnounceKind.RageMode => "🔥 {user} set off {detail}!",
        TikTokAnnounceKind.Roulette => "🔫 {user} pulled the trigger: {detail}",
        TikTokAnnounceKind.WheelSpin => "🎡 {user} spun the wheel: {detail}",
        TikTokAnnounceKind.Jumpscare => "👻 {user} sent a jumpscare: {detail}",
        TikTokAnnounceKind.ShockPass => "🎟 {user} used their Shock Pass: {action} {intensity}% for {duration}s",
        TikTokAnnounceKind.TikFinityAction => "✨ {user} triggered {detail}",
        TikTokAnnounceKind.WordHunt => "🔤 {user} found the word {detail}!",
        TikTokAnnounceKind.Hangman => "🎯 {user} solved {detail}!",
        TikTokAnnounceKind.EmojiHunt => "🧩 {user} guessed {detail}!",
        TikTokAnnounceKind.Fanbase => "⭐ {user} redeemed {detail}",
        // Plinko and the timed events pass their whole line as the detail.
        _ => "{detail}",
    };

    /// <summary>The kind's name, as the rule list shows it.</summary>
    public static string LabelFor(TikTokAnnounceKind kind) => new TikTokAnnounceRule { Kind = kind }.Label;

    /// <summary>
    /// Fills each {name} with its value; a name with no value (or a null one) renders as nothing, and the
    /// spaces left behind are closed up. An empty template renders empty.
    /// </summary>
    public static string Render(string? template, IReadOnlyDictionary<string, string?> values)
    {
        if (string.IsNullOrWhiteSpace(template)) return string.Empty;
        string text = Regex.Replace(template, @"\{(\w+)\}",
            m => values.TryGetValue(m.Groups[1].Value, out var v) && v != null ? v : string.Empty);
        return Regex.Replace(text, @"[ \t]{2,}", " ").Trim();
    }
}
