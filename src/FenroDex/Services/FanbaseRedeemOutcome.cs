namespace FenroDex.Services;

/// <summary>What became of one fanbase redeem.</summary>
public enum FanbaseRedeemOutcome
{
    Granted,
    NotAMember,
    NotBirthday,
    LimitReached,
}
