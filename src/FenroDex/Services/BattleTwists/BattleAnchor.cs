namespace FenroDex.Services.BattleTwists;

/// <summary>A person known by user id, username and nickname.</summary>
public sealed record BattleAnchor(string UserId, string Username, string Nickname)
{
    /// <summary>The name shown for this person: @username, else nickname, else user id.</summary>
    public string Label => !string.IsNullOrWhiteSpace(Username)
        ? "@" + Username
        : string.IsNullOrWhiteSpace(Nickname) ? UserId : Nickname;
}
