using System.Text.Json;

namespace FenroDex.Services.BattleTwists;

/// <summary>
/// The state of a Battle Link pairing of two channels.
/// </summary>
public sealed record BattleLinkState(
    string User,
    string PairId,
    string Partner,
    string Code,
    string PairState,        // "none" | "pending" | "active"
    bool AcceptedByMe,
    bool AcceptedByPartner,
    string InviteTo,
    bool PartnerTens = false)
{
    /// <summary>
    /// Stands for no pairing: every string blank, state "none", nothing accepted.
    /// </summary>
    public static readonly BattleLinkState Empty = new("", "", "", "", "none", false, false, "");

    /// <summary>
    /// Exact, case-sensitive match, so "pending", "none" and Empty all count as inactive.
    /// </summary>
    public bool IsActive => PairState == "active";
}

/// <summary>
/// One twist roll of a Battle Link pairing, with its proposals.
/// </summary>
public sealed record BattleTwistRoll(string BattleId, string Twist, long Seed, int Chance, JsonElement Proposals, string ProposedBy);
