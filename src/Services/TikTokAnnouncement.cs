using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// The TikTok chat announcement texts: one default rule per kind, and the filling of a
/// template's <c>{user}</c>, <c>{gift}</c>, <c>{action}</c>, <c>{intensity}</c>, <c>{duration}</c>,
/// <c>{detail}</c> and <c>{count}</c> placeholders.
/// </summary>
public static class TikTokAnnouncement
{
    private static readonly Regex Placeholder = new(@"\{(\w+)\}", RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"\s{2,}", RegexOptions.Compiled);

    /// <summary>The message a kind is announced with until the streamer edits it.</summary>
    public static string DefaultTemplateFor(TikTokAnnounceKind kind) => kind switch
    {
        TikTokAnnounceKind.GiftShock => "⚡ {user} sent {gift}: {action} {intensity}% for {duration}s!",
        TikTokAnnounceKind.LikesMilestone => "❤️ {detail} likes! {action} {intensity}% for {duration}s.",
        TikTokAnnounceKind.RageMode => "🔥 {user} unleashed {detail}!",
        TikTokAnnounceKind.Roulette => "🎲 {user} pulled the trigger: {detail}!",
        TikTokAnnounceKind.WheelSpin => "🎡 {user} spun the wheel: {detail}",
        TikTokAnnounceKind.Jumpscare => "💀 {user} sent a jumpscare: {detail}!",
        TikTokAnnounceKind.ShockPass => "🎟️ {user} used their Shock Pass: {action} {intensity}% for {duration}s.",
        TikTokAnnounceKind.TikFinityAction => "✨ {user} triggered {detail}!",
        TikTokAnnounceKind.WordHunt => "🔤 {user} solved the word: {detail}!",
        TikTokAnnounceKind.Hangman => "🎯 {user} solved the hangman word: {detail}!",
        TikTokAnnounceKind.EmojiHunt => "🧩 {user} cracked the emoji puzzle: {detail}!",
        TikTokAnnounceKind.Fanbase => "⭐ {user} reached {detail}!",
        // Plinko and timed events hand over the whole line as the detail.
        _ => "{detail}",
    };

    /// <summary>The kind's name as the rule list shows it.</summary>
    public static string LabelFor(TikTokAnnounceKind kind) => new TikTokAnnounceRule { Kind = kind }.Label;

    /// <summary>One switched-on rule per kind, with its default message.</summary>
    public static IEnumerable<TikTokAnnounceRule> CreateDefaults() =>
        Enum.GetValues<TikTokAnnounceKind>()
            .Select(kind => new TikTokAnnounceRule { Kind = kind, IsEnabled = true, Template = DefaultTemplateFor(kind) })
            .ToList();

    /// <summary>
    /// Fills the template's placeholders from <paramref name="values"/> (keys without braces). A
    /// value that is null becomes nothing; a placeholder with no key is left as written. Runs of
    /// spaces left behind are folded to one and the ends trimmed.
    /// </summary>
    public static string Render(string? template, IReadOnlyDictionary<string, string?> values)
    {
        if (string.IsNullOrWhiteSpace(template)) return string.Empty;
        string filled = Placeholder.Replace(template, m =>
            values.TryGetValue(m.Groups[1].Value, out var value) ? value ?? string.Empty : m.Value);
        return Spaces.Replace(filled, " ").Trim();
    }
}
