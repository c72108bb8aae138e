using System.Text.Json;

namespace FenroDex.Services.BattleTwists;

/// <summary>
/// Der Zustand einer Battle-Kopplung zweier Kanaele.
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
    public static readonly BattleLinkState Empty = new("", "", "", "", "none", false, false, "");

    public bool IsActive => PairState == "active";
}

/// <summary>
/// Ein Twist-Wurf einer Battle-Kopplung samt Vorschlaegen.
/// </summary>
public sealed record BattleTwistRoll(string BattleId, string Twist, long Seed, int Chance, JsonElement Proposals, string ProposedBy);
