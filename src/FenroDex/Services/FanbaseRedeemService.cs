using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// Result of a channel-point redeem.
/// </summary>
public sealed record FanbaseRedeemResult(
    FanbaseRedeemOutcome Outcome,
    FanbaseMember? Member,
    string Message)
{
    /// <summary>True when the redeem outcome is <see cref="FanbaseRedeemOutcome.Granted"/>.</summary>
    public bool Granted => Outcome == FanbaseRedeemOutcome.Granted;
}
