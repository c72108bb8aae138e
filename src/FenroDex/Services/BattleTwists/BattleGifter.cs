namespace FenroDex.Services.BattleTwists;

/// <summary>A gifter with their score.</summary>
public sealed record BattleGifter(string UserId, string Nickname, int Score);
