namespace FenroDex.Models;

/// <summary>How often a fanbase group's redemption allowance starts over.</summary>
public enum FanbaseResetPeriod
{
    Monthly,
    Weekly,
    Yearly,
}
