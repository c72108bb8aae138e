namespace FenroDex.Models;

/// <summary>
/// One row in the session leaderboard. Shows rank, gift name, and how many times that
/// gift has been received this session.
/// </summary>
public sealed class GiftStatRow
{
    public int Rank { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Count { get; init; }

    /// <summary>"#1", "#2", ... for display in the UI.</summary>
    public string RankDisplay => $"#{Rank}";

    /// <summary>"1 time", "2 times", ... for display in the UI.</summary>
    public string CountDisplay => Count == 1 ? "1 time" : $"{Count:N0} times";
}
