namespace FenroDex.Models;

/// <summary>One row of a word-game leaderboard: a viewer and how many they solved.</summary>
public sealed class WordHuntScore
{
    public int Rank { get; init; }
    public string User { get; init; } = string.Empty;
    public int Solves { get; init; }
}
