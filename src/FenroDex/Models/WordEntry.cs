namespace FenroDex.Models;

/// <summary>One word of the word games' bank (wordbank.json): the word, its category and its tier.</summary>
public sealed class WordEntry
{
    /// <summary>The bank's difficulty tiers.</summary>
    public static readonly string[] Tiers = { "easy", "medium", "hard", "veryhard" };

    public required string Word { get; init; }

    public required string Category { get; init; }

    /// <summary>One of <see cref="Tiers"/>.</summary>
    public required string Difficulty { get; init; }

    /// <summary>The word in capitals, as guesses are compared against it.</summary>
    public string Normalized => Word.Trim().ToUpperInvariant();
}
