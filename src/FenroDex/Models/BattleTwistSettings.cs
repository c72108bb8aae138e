namespace FenroDex.Models;

/// <summary>
/// Battle Twists: the link to the other streamer and each twist's own setup.
/// </summary>
public sealed class BattleTwistSettings
{
    /// <summary>Bumped when an old default is moved to a new one on load.</summary>
    public int DefaultsVersion { get; set; }

    public bool Enabled { get; set; }
    /// <summary>This app's id on the Battle Link relay (32 hex characters, made on first use).</summary>
    public string DeviceId { get; set; } = string.Empty;
    public string PartnerUsername { get; set; } = string.Empty;
    /// <summary>Chance (0-100) that a linked battle gets a twist.</summary>
    public int ChancePercent { get; set; } = 50;
    /// <summary>Let the linked partner send commands to my devices.</summary>
    public bool AllowIncoming { get; set; }
    public int IncomingMaxIntensity { get; set; } = 100;
    public double IncomingMaxDurationSeconds { get; set; } = 15.0;
    /// <summary>A simulated battle fires for real instead of only logging.</summary>
    public bool SimulateForReal { get; set; }

    /// <summary>The twists switched on (null = all of them).</summary>
    public List<string>? EnabledTwists { get; set; }
    /// <summary>Every twist id this settings file has seen, so a new one can arrive switched on.</summary>
    public List<string>? KnownTwists { get; set; }

    /// <summary>Sent by hand from the Battle Twists page.</summary>
    public int SendIntensity { get; set; } = 25;
    public double SendDurationSeconds { get; set; } = 1.0;

    public int LuckyGiftMaxCoins { get; set; } = 1000;
    public int LuckyGiftIntensity { get; set; } = 30;
    public double LuckyGiftDurationSeconds { get; set; } = 1.0;

    public int BargainMaxCoins { get; set; } = 1000;
    public int BargainMinIntensity { get; set; } = 10;
    public int BargainMaxIntensity { get; set; } = 60;
    public double BargainMinDurationSeconds { get; set; } = 0.5;
    public double BargainMaxDurationSeconds { get; set; } = 3.0;

    public int WildcardMinCoins { get; set; } = 1500;
    public int WildcardMaxCoins { get; set; } = 5000;

    public int LeadTaxIntensity { get; set; } = 30;
    public double LeadTaxDurationSeconds { get; set; } = 1.0;
    /// <summary>Pay again every this many seconds while behind (0 = only when the lead is lost).</summary>
    public int LeadTaxRepeatSeconds { get; set; } = 30;

    /// <summary>During the bonus round each gift counts this many times (1-5).</summary>
    public int FrenzyRepeat { get; set; } = 2;

    /// <summary>Wheel id: "1" is the main wheel, else an extra wheel's id.</summary>
    public string LoserSpinsWheel { get; set; } = "1";
    public string NobodyWinsWheel { get; set; } = "1";

    public int PassPartyCount { get; set; } = 3;
    public int PassPartyMinutes { get; set; } = 5;
    public int PassPartyMaxIntensity { get; set; } = 50;
    public double PassPartyMaxDurationSeconds { get; set; } = 3.0;
    /// <summary>The passes hit the other streamer instead of me.</summary>
    public bool PassPartyToPartner { get; set; }

    public int SniperDelaySeconds { get; set; } = 60;
    public int SniperShots { get; set; } = 3;
    public int SniperIntensity { get; set; } = 40;
    public double SniperDurationSeconds { get; set; } = 1.0;

    public int RevengeIntensity { get; set; } = 50;
    public double RevengeDurationSeconds { get; set; } = 2.0;

    /// <summary>How far into the battle (percent) the seats swap.</summary>
    public int SwapSeatsAtPercent { get; set; } = 50;

    public int QuietGameIntensity { get; set; } = 20;
    public double QuietGameDurationSeconds { get; set; } = 1.0;
    public int QuietGameEverySeconds { get; set; } = 15;

    public int CannotRageIntensity { get; set; } = 20;
    public double CannotRageDurationSeconds { get; set; } = 4.0;
    public int CannotRageEverySeconds { get; set; } = 15;

    /// <summary>Whether a twist is switched on (every twist is when the list was never saved).</summary>
    public bool IsEnabled(string id) => EnabledTwists == null || EnabledTwists.Contains(id);
}
