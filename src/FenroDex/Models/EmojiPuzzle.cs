using System.Collections.Generic;
using FenroDex.Services;

namespace FenroDex.Models;

/// <summary>
/// One Emoji Hunt puzzle.
/// </summary>
public sealed class EmojiPuzzle
{
    /// <summary>The four difficulty tiers.</summary>
    public static readonly string[] Tiers =
        { DifficultyEasy, DifficultyMedium, DifficultyHard, DifficultyExtreme };

    /// <summary>
    /// Tier strings are lowercase, and the tier checks in this type compare case-sensitively.
    /// </summary>
    public const string DifficultyEasy = "easy";
    public const string DifficultyMedium = "medium";
    public const string DifficultyHard = "hard";
    public const string DifficultyExtreme = "extreme";

    public required string Answer { get; init; }

    /// <summary>How the answer is read aloud.</summary>
    public IReadOnlyList<string> Readings { get; init; } = [];

    public required string Category { get; init; }

    /// <summary>One of <see cref="Tiers"/> — "easy", "medium", "hard" or
    /// "extreme".</summary>
    public required string Difficulty { get; init; }

    public required IReadOnlyList<string> Emojis { get; init; }

    /// <summary>The words that make up the answer.</summary>
    public IReadOnlyList<string> Parts { get; init; } = [];

    /// <summary>Other acceptable spellings, e.g. "ny" for "new york".</summary>
    public IReadOnlyList<string> Alternates { get; init; } = [];

    /// <summary>The revealable hint text.</summary>
    public string Tip { get; init; } = string.Empty;

    /// <summary>The puzzle's theme buckets. Empty when unclassified.</summary>
    public IReadOnlyList<string> Kinds { get; init; } = [];

    /// <summary>
    /// Recomputed from Answer on every read; puzzles whose answers normalize to the same text share
    /// a key.
    /// </summary>
    public string Key => EmojiHuntRound.Normalize(Answer);

    /// <summary>
    /// Exact match against the constants, so "Hard" or "EXTREME" does not count as hard tier.
    /// </summary>
    public bool IsHardTier => Difficulty is DifficultyHard or DifficultyExtreme;
}
