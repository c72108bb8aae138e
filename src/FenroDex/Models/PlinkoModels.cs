/*
 * Settings models for a Plinko game driven by gift diamonds, where most setters clamp or normalise
 * their input, so a value read back is within range or replaced by a default, including one loaded
 * from JSON. PlinkoBallRules turns a diamond amount into counts of standard, gold and spark balls.
 * PlinkoJackpotPrizes maps prize ids to display names and to WheelSegment actions and back.
 * PlinkoDefaults builds the Classic preset with its mirrored slot row, the diamond bands and the
 * repeat-jackpot outcome, returning newly built objects on every call.
 */
using System.Text.Json.Serialization;

namespace FenroDex.Models;

/// <summary>
/// Ball-count rule for a gift: one ball per diamond up to OneEachUpTo, then one more per ThenEvery
/// diamonds, capped at MaxBalls, with some of those balls turned gold and spark balls counted on
/// top.
/// </summary>
public sealed class PlinkoBallRules
{
    private int _oneEachUpTo = 10;
    private int _thenEvery = 10;
    private int _maxBalls = 30;
    private int _goldEvery = 100;
    private int _sparkEvery = 1000;
    private int _maxSparks = 10;

    /// <summary>
    /// Setters clamp rather than reject, so a stored 0 for OneEachUpTo becomes 1 and a 100 for
    /// MaxBalls becomes 60.
    /// </summary>
    public int OneEachUpTo { get => _oneEachUpTo; set => _oneEachUpTo = Math.Clamp(value, 1, 60); }
    public int ThenEvery   { get => _thenEvery;   set => _thenEvery   = Math.Clamp(value, 1, 100000); }
    public int MaxBalls    { get => _maxBalls;    set => _maxBalls    = Math.Clamp(value, 1, 60); }
    /// <summary>
    /// Zero or a negative value switches gold off and is stored as 0, which MixFor checks before
    /// dividing; SparkEvery follows the same rule.
    /// </summary>
    public int GoldEvery   { get => _goldEvery;   set => _goldEvery   = value <= 0 ? 0 : Math.Clamp(value, 1, 10000000); }
    public int SparkEvery  { get => _sparkEvery;  set => _sparkEvery  = value <= 0 ? 0 : Math.Clamp(value, 1, 10000000); }
    /// <summary>
    /// MaxSparks may be 0, which makes the spark count 0 whatever the gift size.
    /// </summary>
    public int MaxSparks   { get => _maxSparks;   set => _maxSparks   = Math.Clamp(value, 0, 10); }

    /// <summary>Pure: how many of each type a gift of {diamonds} is worth.</summary>
    public Dictionary<string, int> MixFor(long diamonds)
    {
        // Keys compare ignoring case, so a lookup of "Gold" or "gold" finds the same entry.
        var mix = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Zero or negative gifts give an empty mix, which Describe renders as "0 balls".
        if (diamonds <= 0) return mix;

        // Worked with the defaults (10, 10, cap 30): 5 diamonds gives 5 balls, and 250 gives 10 +
        // 240 / 10 = 34, cut to 30. The sum is done in long with integer division, and the cap of
        // at most 60 keeps the int cast in range.
        var total = (int)Math.Min(
            diamonds <= OneEachUpTo ? diamonds : OneEachUpTo + (diamonds - OneEachUpTo) / ThenEvery,
            MaxBalls);

        // Gold balls are taken out of the total, never added to it: 250 diamonds gives min(30, 250
        // / 100) = 2 gold, leaving 28 standard. Sparks come on top of the total and are limited by
        // MaxSparks: 1000 diamonds gives min(10, 1) = 1 spark.
        var gold   = GoldEvery > 0 ? (int)Math.Min(total, diamonds / GoldEvery) : 0;
        var sparks = SparkEvery > 0 ? (int)Math.Min(MaxSparks, diamonds / SparkEvery) : 0;

        // Types with a zero count are left out of the dictionary rather than stored as 0.
        if (total - gold > 0) mix["standard"] = total - gold;
        if (gold > 0)         mix["gold"]     = gold;
        if (sparks > 0)       mix["spark"]    = sparks;
        return mix;
    }

    /// <summary>Pure: "8 balls, 1 gold, 1 spark"</summary>
    public string Describe(long diamonds)
    {
        // Built on MixFor, so the text follows the same numbers; with the defaults, 1000 diamonds
        // gives 20 standard plus 10 gold and reads "30 balls, 10 gold, 1 spark".
        var m = MixFor(diamonds);
        int Get(string t) => m.TryGetValue(t, out var n) ? n : 0;
        // The ball total counts standard and gold together; spark balls appear only in their own
        // clause.
        var total = Get("standard") + Get("gold");
        var s = $"{total} ball{(total == 1 ? "" : "s")}";
        if (Get("gold") > 0)  s += $", {Get("gold")} gold";
        if (Get("spark") > 0) s += $", {Get("spark")} spark";
        return s;
    }
}

/// <summary>
/// One entry of a ball mix: a type and how many of it.
/// </summary>
public sealed class PlinkoBallCount
{
    private string _type = "standard";
    private int _count = 1;

    public string Type
    {
        get => _type;
        // Types that PlinkoBallTypes.IsKnown rejects become "standard"; accepted ones are stored
        // lower-cased.
        set => _type = PlinkoBallTypes.IsKnown(value) ? value.ToLowerInvariant() : "standard";
    }
    /// <summary>
    /// Count may be 0 and is capped at 60, the same ceiling as PlinkoBallRules.MaxBalls.
    /// </summary>
    public int Count { get => _count; set => _count = Math.Clamp(value, 0, 60); }
}

/// <summary>
/// Jackpot prize ids and their links to display names and wheel segments. The ids are lower-case,
/// and PlinkoJackpotRules.Prize lower-cases its input before matching against them.
/// </summary>
public static class PlinkoJackpotPrizes
{
    public const string Rage1        = "rage1";
    public const string Rage2        = "rage2";
    public const string Rage3        = "rage3";
    public const string OpenSeason   = "openseason";
    public const string FuzzyBuzzy   = "fuzzybuzzy";
    public const string TriggerHappy = "triggerhappy";
    public const string DoubleTrouble = "doubletrouble";
    public const string Random       = "random";

    /// <summary>The fixed prizes — Random is a roll over them, not one of them.</summary>
    public static readonly string[] Fixed =
        { Rage1, Rage2, Rage3, OpenSeason, FuzzyBuzzy, TriggerHappy, DoubleTrouble };

    public static readonly string[] All = { Rage1, Rage2, Rage3, OpenSeason, FuzzyBuzzy, TriggerHappy, DoubleTrouble, Random };

    /// <summary>
    /// Matching is exact and case-sensitive, so callers lower-case first; null is never known.
    /// </summary>
    public static bool IsKnown(string v) => v != null && Array.IndexOf(All, v) >= 0;

    /// <summary>The timed random events.</summary>
    public static bool IsTimedGame(string prize) =>
        prize == OpenSeason || prize == FuzzyBuzzy || prize == TriggerHappy;

    /// <summary>
    /// Any id not listed reads as "Rage Mode 1", including Rage1 itself, null or a misspelling.
    /// </summary>
    public static string Name(string prize) => prize switch
    {
        Rage2        => "Rage Mode 2",
        Rage3        => "Rage Mode 3",
        OpenSeason   => "Open Season",
        FuzzyBuzzy   => "Fuzzy Buzzy",
        TriggerHappy => "Trigger Happy",
        DoubleTrouble => "Double Trouble",
        Random       => "Random",
        _            => "Rage Mode 1",
    };

    /// <summary>The wheel segment a fixed prize is.</summary>
    public static WheelSegment Segment(string prize) => prize switch
    {
        Rage2        => new() { Kind = "rage", RageProfile = 2, Label = "Rage Mode 2" },
        Rage3        => new() { Kind = "rage", RageProfile = 3, Label = "Rage Mode 3" },
        OpenSeason   => new() { Kind = OpenSeason,   Label = "Open Season" },
        FuzzyBuzzy   => new() { Kind = FuzzyBuzzy,   Label = "Fuzzy Buzzy" },
        TriggerHappy => new() { Kind = TriggerHappy, Label = "Trigger Happy" },
        DoubleTrouble => new() { Kind = DoubleTrouble, Label = "Double Trouble" },
        _            => new() { Kind = "rage", RageProfile = 1, Label = "Rage Mode 1" },
    };

    /// <summary>
    /// Inverse of Segment for the fixed prizes: a "rage" segment picks Rage2 or Rage3 from
    /// RageProfile and otherwise Rage1, and a null segment or an unknown Kind also gives Rage1.
    /// Segment(Random) builds the Rage Mode 1 segment, so a round trip through a segment turns
    /// Random into Rage1.
    /// </summary>
    public static string FromSegment(WheelSegment? s) => s?.Kind switch
    {
        "rage"       => s.RageProfile == 2 ? Rage2 : s.RageProfile == 3 ? Rage3 : Rage1,
        OpenSeason   => OpenSeason,
        FuzzyBuzzy   => FuzzyBuzzy,
        TriggerHappy => TriggerHappy,
        DoubleTrouble => DoubleTrouble,
        _            => Rage1,
    };
}

/// <summary>
/// Jackpot settings for a preset; like the other models, the setters clamp or fall back instead of
/// throwing.
/// </summary>
public sealed class PlinkoJackpotRules
{
    private string _prize = PlinkoJackpotPrizes.Random;

    public string Prize
    {
        get => _prize;
        set
        {
            // Trimming and lower-casing first lets " Rage2 " be stored as "rage2"; null or an
            // unknown id becomes Random, so Prize is never null.
            var v = value?.Trim().ToLowerInvariant();
            _prize = PlinkoJackpotPrizes.IsKnown(v) ? v! : PlinkoJackpotPrizes.Random;
        }
    }
    /// <summary>Random strikes only over these prizes. Left out of the json when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? EligibleBalls { get; set; }
    private int _oneIn;
    private int _luckyMultiplier = 4;
    private int _sparkMultiplier = 2;
    private double _teaseChance;

    /// <summary>One jackpot in this many balls. 0 = off.</summary>
    public int OneIn
    {
        get => _oneIn;
        // Values from 1 to 24 are raised to 25 and values above 5000 are lowered to 5000, while 0
        // or a negative value is stored as 0, meaning off; the defaults' 2048 lies inside this
        // range.
        set => _oneIn = value <= 0 ? 0 : Math.Clamp(value, 25, 5000);
    }
    /// <summary>
    /// Both multipliers are kept between 1 and 10.
    /// </summary>
    public int LuckyMultiplier { get => _luckyMultiplier; set => _luckyMultiplier = Math.Clamp(value, 1, 10); }
    public int SparkMultiplier { get => _sparkMultiplier; set => _sparkMultiplier = Math.Clamp(value, 1, 10); }
    public bool SlowMotion { get; set; } = true;
    public double TeaseChance
    {
        get => _teaseChance;
        // NaN and infinities store 0; other values are held to the 0..1 range of a probability.
        set => _teaseChance = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
    }
    /// <summary>
    /// Default of five minutes, capped at one day (86400 seconds); 0 is allowed.
    /// </summary>
    private int _repeatWindowSeconds = 300;
    /// <summary>How long after a jackpot a second one turns into this. 0 = off.</summary>
    public int RepeatWindowSeconds { get => _repeatWindowSeconds; set => _repeatWindowSeconds = Math.Clamp(value, 0, 86400); }
    /// <summary>
    /// Null unless set.
    /// </summary>
    public PlinkoSlot? RepeatOutcome { get; set; }
}

/// <summary>
/// Charge-meter settings: charge added per ball, charge needed for a bonus, and the bonus balls
/// given.
/// </summary>
public sealed class PlinkoChaosOptions
{
    private int _chargePerBall = 10;
    private int _chargeToBonus = 120;
    private int _bonusBalls = 3;
    private string _bonusBallType = "spark";

    public int ChargePerBall { get => _chargePerBall; set => _chargePerBall = Math.Clamp(value, 1, 1000); }
    /// <summary>
    /// ChargeToBonus never drops below 10, and BonusBalls never drops below 1.
    /// </summary>
    public int ChargeToBonus { get => _chargeToBonus; set => _chargeToBonus = Math.Clamp(value, 10, 100000); }
    public int BonusBalls    { get => _bonusBalls;    set => _bonusBalls    = Math.Clamp(value, 1, 20); }
    public string BonusBallType
    {
        get => _bonusBallType;
        // Same rule as PlinkoBallCount.Type: unknown types fall back to "standard", even though
        // the default here is "spark".
        set => _bonusBallType = PlinkoBallTypes.IsKnown(value) ? value.ToLowerInvariant() : "standard";
    }
    public bool ChargeMeter { get; set; } = true;
}

/// <summary>
/// Round settings for the game mode and its timing.
/// </summary>
public sealed class PlinkoGame
{
    public const string ModeTimed  = "timed";
    public const string ModeAlways = "always";

    private string _mode = ModeTimed;
    private int _lengthMinutes = 5;
    private int _betSeconds = 15;
    private int _finalCallSeconds = 30;

    public string Mode
    {
        get => _mode;
        // Only the exact string "always" selects ModeAlways; anything else, including "Always" or
        // null, falls back to timed.
        set => _mode = value == ModeAlways ? ModeAlways : ModeTimed;
    }
    /// <summary>Timed modes only. 0 = until you end it.</summary>
    public int LengthMinutes { get => _lengthMinutes; set => _lengthMinutes = Math.Clamp(value, 0, 180); }
    /// <summary>How long the audience has to choose a bet after a ball lands.</summary>
    public int BetSeconds { get => _betSeconds; set => _betSeconds = Math.Clamp(value, 5, 60); }
    /// <summary>Timed only: a last bet round before the end. 0 = off.</summary>
    public int FinalCallSeconds { get => _finalCallSeconds; set => _finalCallSeconds = Math.Clamp(value, 0, 120); }
    public bool FinaleDoubleBalls { get; set; }
    /// <summary>The gift (GiftId 0 = name only) that opens a timed round.</summary>
    public int StartGiftId { get; set; }
    /// <summary>Saved by catalog <em>name</em> — <see cref="StartGiftId"/> is an
    /// install-specific TikTok id.</summary>
    public string StartGiftName { get; set; } = string.Empty;

    /// <summary>
    /// Computed and not saved: either a positive id or a non-blank name counts as a start gift.
    /// </summary>
    [JsonIgnore]
    public bool HasStartGift => StartGiftId > 0 || !string.IsNullOrWhiteSpace(StartGiftName);
    public bool JackpotsAfterGame { get; set; } = true;
    private int _resultsSeconds = 12;

    /// <summary>How long each ball's result is leaned on before the queued
    /// sequence moves on.</summary>
    public int ResultsSeconds { get => _resultsSeconds; set => _resultsSeconds = Math.Clamp(value, 5, 60); }

    /// <summary>
    /// Derived from Mode and not written to JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsTimed => Mode == ModeTimed;
}

/// <summary>
/// Timing and queue settings for rounds.
/// </summary>
public sealed class PlinkoPacing
{
    private string _speed = "normal";
    private int _maxRoundSeconds = 15;
    private int _maxBallsPerRound = 60;
    private int _queueDepthBalls = 60;
    private int _cooldownSeconds;
    private int _queueMaxWaitSeconds = 300;

    public string Speed
    {
        get => _speed;
        // Only the exact string "turbo" is kept; every other value, null included, becomes
        // "normal".
        set => _speed = value == "turbo" ? "turbo" : "normal";
    }
    /// <summary>This long from a round opening to every result being shown.</summary>
    public int MaxRoundSeconds { get => _maxRoundSeconds; set => _maxRoundSeconds = Math.Clamp(value, 8, 60); }
    /// <summary>More than this and the surplus waits for the next round.</summary>
    public int MaxBallsPerRound { get => _maxBallsPerRound; set => _maxBallsPerRound = Math.Clamp(value, 1, 200); }
    public int QueueDepthBalls { get => _queueDepthBalls; set => _queueDepthBalls = Math.Clamp(value, 0, 10000); }
    /// <summary>The pause between rounds.</summary>
    public int CooldownSeconds { get => _cooldownSeconds; set => _cooldownSeconds = Math.Clamp(value, 0, 3600); }
    /// <summary>Recent-window limits that see across round boundaries.</summary>
    public bool RollingShockLimits { get; set; }

    /// <summary>A gift whose balls would spend longer queued than this is
    /// refunded.</summary>
    public int QueueMaxWaitSeconds { get => _queueMaxWaitSeconds; set => _queueMaxWaitSeconds = Math.Clamp(value, 30, 900); }
    public bool QueueEffects { get; set; } = true;
    private int _maxActivationsPerRound = 3;

    /// <summary>
    /// 0 is allowed, up to 10 activations.
    /// </summary>
    public int MaxActivationsPerRound { get => _maxActivationsPerRound; set => _maxActivationsPerRound = Math.Clamp(value, 0, 10); }
    private int _maxBonusSeconds = 8;

    /// <summary>
    /// The floor equals the default of 8, so the value can only be raised, to at most 30.
    /// </summary>
    public int MaxBonusSeconds { get => _maxBonusSeconds; set => _maxBonusSeconds = Math.Clamp(value, 8, 30); }
    private int _deviceLeadMs = 120;
    /// <summary>
    /// Held between 0 and 250 ms.
    /// </summary>
    public int DeviceLeadMs { get => _deviceLeadMs; set => _deviceLeadMs = Math.Clamp(value, 0, 250); }
}

/// <summary>
/// Per-round caps on shock count, shock time and device time.
/// </summary>
public sealed class PlinkoRoundLimits
{
    private int _maxShocks = 5;
    private double _maxShockSeconds = 6.0;
    private double _maxDeviceSeconds = 12.0;

    public int MaxShocks { get => _maxShocks; set => _maxShocks = Math.Clamp(value, 0, 100); }
    /// <summary>
    /// Non-finite input restores the default of 6 or 12 seconds rather than 0, unlike TeaseChance;
    /// finite values are clamped to 0..120 and 0..300.
    /// </summary>
    public double MaxShockSeconds { get => _maxShockSeconds; set => _maxShockSeconds = double.IsFinite(value) ? Math.Clamp(value, 0.0, 120.0) : 6.0; }
    public double MaxDeviceSeconds { get => _maxDeviceSeconds; set => _maxDeviceSeconds = double.IsFinite(value) ? Math.Clamp(value, 0.0, 300.0) : 12.0; }
}

/// <summary>
/// Millisecond values for shock, vibrate and beep, each held between 200 and 30000.
/// </summary>
public sealed class PlinkoLateness
{
    private int _shockMs = 4000;
    private int _vibrateMs = 1500;
    private int _beepMs = 800;
    public int ShockMs   { get => _shockMs;   set => _shockMs   = Math.Clamp(value, 200, 30000); }
    public int VibrateMs { get => _vibrateMs; set => _vibrateMs = Math.Clamp(value, 200, 30000); }
    public int BeepMs    { get => _beepMs;    set => _beepMs    = Math.Clamp(value, 200, 30000); }
}

/// <summary>The show side.</summary>
public sealed class PlinkoLook
{
    public bool ReduceMotion { get; set; }
    public bool Sound { get; set; } = true;
    private int _soundVolume = 70;
    /// <summary>
    /// Volume is clamped to 0..100, and Width below to 50..100.
    /// </summary>
    public int SoundVolume { get => _soundVolume; set => _soundVolume = Math.Clamp(value, 0, 100); }
    public bool ShowLeaderboard { get; set; }
    private int _width = 90;
    /// <summary>How much of the streamer page the Plinko takes for itself.</summary>
    public int Width { get => _width; set => _width = Math.Clamp(value, 50, 100); }
}

public sealed class PlinkoStatsOptions
{
    private int _historySize = 200;
    /// <summary>
    /// HistorySize is held between 10 and 2000.
    /// </summary>
    public int HistorySize { get => _historySize; set => _historySize = Math.Clamp(value, 10, 2000); }
}

/// <summary>
/// Limits on shock exposure over rolling windows, on the gap between shocks and
/// on rest after consecutive shocks.
/// </summary>
public sealed class ExposureLimits
{
    private double _shockSecondsPer60s = 8.0;
    private double _shockSecondsPer10Min = 45.0;
    private int _minShockGapMs = 400;
    private int _restAfterConsecutiveShocks = 3;
    private int _restMs = 1500;

    /// <summary>
    /// Non-finite values restore the defaults of 8 and 45 seconds; finite ones are held to 0..600
    /// and 0..6000.
    /// </summary>
    public double ShockSecondsPer60s    { get => _shockSecondsPer60s;    set => _shockSecondsPer60s    = double.IsFinite(value) ? Math.Clamp(value, 0.0, 600.0)   : 8.0; }
    public double ShockSecondsPer10Min  { get => _shockSecondsPer10Min;  set => _shockSecondsPer10Min  = double.IsFinite(value) ? Math.Clamp(value, 0.0, 6000.0)  : 45.0; }
    /// <summary>Pause inserted between two shocks that are about to be sent
    /// back to back. 0 = off.</summary>
    public int MinShockGapMs { get => _minShockGapMs; set => _minShockGapMs = Math.Clamp(value, 0, 60000); }
    /// <summary>Rest this long after this many consecutive shocks. 0 = off.</summary>
    public int RestAfterConsecutiveShocks { get => _restAfterConsecutiveShocks; set => _restAfterConsecutiveShocks = Math.Clamp(value, 0, 100); }
    /// <summary>
    /// RestMs is held between 0 and 60000, like MinShockGapMs.
    /// </summary>
    public int RestMs { get => _restMs; set => _restMs = Math.Clamp(value, 0, 60000); }
}

/// <summary>The generated setup.</summary>
public static class PlinkoDefaults
{
    public const string ClassicId = "classic";
    public const string ChaosId   = "chaos";
    public const string JackpotId = "jackpot";   // an animation clip, not the preset — so it can't collide

    /// <summary>
    /// BallsAtOnce feeds Classic's MaxInFlight.
    /// </summary>
    public const int BallsAtOnce = 6;
    public const int JackpotOneIn = 2048;
    public const int GoldLuck  = 4;
    public const int SparkLuck = 2;

    /// <summary>Only Classic now.</summary>
    public static List<PlinkoPreset> Presets() => new() { Classic() };

    // ---- outcome builders ----------

    private static WheelSegment Shock(int i, double d)  => new() { Kind = "shock",   ActionType = "Shock",   Intensity = i, DurationSeconds = d };
    /// <summary>
    /// Shock and vibrate take an intensity and seconds, beep always has intensity 0, and Nothing
    /// carries only a label with no ActionType.
    /// </summary>
    private static WheelSegment Vibrate(int i, double d) => new() { Kind = "vibrate", ActionType = "Vibrate", Intensity = i, DurationSeconds = d };
    private static WheelSegment Beep(double d, string label = "") => new() { Kind = "beep", ActionType = "Beep", Intensity = 0, DurationSeconds = d, Label = label };
    private static WheelSegment Nothing(string label = "") => new() { Kind = "nothing", Label = label };

    /// <summary>Mirrors the given half: the last slot is the centre, and the others
    /// follow it again in reverse order.</summary>
    private static List<PlinkoSlot> Mirror(params PlinkoSlot[] half)
    {
        // For a half of n slots the result holds 2n - 1: the half as given, then entries from the
        // second-to-last back to the first, so Classic's six give eleven. An empty half gives an
        // empty list because the loop starts at -2.
        var slots = half.ToList();
        // Mirrored entries are added through Clone() on each original rather than as the original
        // reference.
        for (int i = half.Length - 2; i >= 0; i--) slots.Add(half[i].Clone());
        return slots;
    }

    /// <summary>
    /// Builds fresh objects on each call. Intensity falls from the outer 40/3 s shock to a 0.5 s
    /// beep at the centre. The outer slots are jackpot slots with a rage action and a near-miss
    /// beep fallback, while the jackpot rule itself has OneIn 0 and no tease.
    /// </summary>
    public static PlinkoPreset Classic() => new()
    {
        Id = ClassicId, Name = "Classic", Mode = PlinkoPreset.ModeClassic, Rows = 10, MaxInFlight = BallsAtOnce,
        ShowOddsStrip = true, Theme = "arc",
        Jackpot = new PlinkoJackpotRules { Prize = PlinkoJackpotPrizes.Random, OneIn = 0, TeaseChance = 0.0 },
        Slots = Mirror(
            new PlinkoSlot { IsJackpot = true, Animation = JackpotId,
                             Action = new WheelSegment { Kind = "rage", RageProfile = 1, Label = "Rage Mode 1" },
                             Fallback = Beep(0.5, "Near miss") },
            new PlinkoSlot { Action = Shock(40, 3),   Animation = "surge" },
            new PlinkoSlot { Action = Shock(30, 2),   Animation = "surge" },
            new PlinkoSlot { Action = Shock(20, 1.5) },
            new PlinkoSlot { Action = Vibrate(40, 1) },
            new PlinkoSlot { Action = Beep(0.5) }),
    };

    /// <summary>
    /// Diamond bands listed from the highest MinDiamonds down to 1, each with a fixed mix; for
    /// example, the 100 band gives 4 standard and 1 gold.
    /// </summary>
    public static List<PlinkoBallBand> Bands() => new()
    {
        new() { MinDiamonds = 10000, Mix = { new() { Type = "standard", Count = 6 }, new() { Type = "spark", Count = 2 }, new() { Type = "gold", Count = 4 } } },
        new() { MinDiamonds = 1000,  Mix = { new() { Type = "standard", Count = 5 }, new() { Type = "spark", Count = 1 }, new() { Type = "gold", Count = 2 } } },
        new() { MinDiamonds = 100,   Mix = { new() { Type = "standard", Count = 4 }, new() { Type = "gold", Count = 1 } } },
        new() { MinDiamonds = 10,    Mix = { new() { Type = "standard", Count = 3 } } },
        new() { MinDiamonds = 1,     Mix = { new() { Type = "standard", Count = 1 } } },
    };

    /// <summary>
    /// A bonus-round slot: 3 spark balls, the jackpot animation and an action of kind "nothing".
    /// </summary>
    public static PlinkoSlot DefaultRepeatOutcome() => new()
    {
        Extra = "bonusround", BonusBalls = 3, BonusBallType = "spark",
        Animation = JackpotId, Action = new WheelSegment { Kind = "nothing", Label = "Bonus round" },
    };
}
