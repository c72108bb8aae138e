using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenroDex.Models;

/// <summary>Ball type descriptors for the falling-ball animation.</summary>
public static class PlinkoBallTypes
{
    public const string Standard = "standard";
    public const string Gold = "gold";
    public const string Spark = "spark";
    public static readonly string[] All = [Standard, Spark, Gold];
    /// <summary>
    /// Matching is case-insensitive, so "GOLD" is known. Null is never known.
    /// </summary>
    public static bool IsKnown(string? t) => t != null && All.Contains(t.ToLowerInvariant());
}

/// <summary>
/// Plinko settings: presets, triggers, and the gift-to-balls economy decided by the gift's diamond value.
/// </summary>
public sealed class PlinkoConfig
{
    /// <summary>Config generation, for upgrading older saved configs.</summary>
    public const int CurrentSchema = 4;
    /// <summary>
    /// A saved file without this field deserializes with the current value, so Normalize runs no
    /// migrations for it.
    /// </summary>
    public int Schema { get; set; } = CurrentSchema;
    public bool Enabled { get; set; }
    private string _activePresetId = "classic";
    /// <summary>The preset whose pegs/payouts play. Blank → "classic".</summary>
    public string ActivePresetId { get => _activePresetId; set => _activePresetId = string.IsNullOrWhiteSpace(value) ? "classic" : value.Trim(); }
    public List<PlinkoPreset> Presets { get; set; } = PlinkoDefaults.Presets();
    public PlinkoTriggers Triggers { get; set; } = new();
    /// <summary>Gift-to-balls economy.</summary>
    public List<PlinkoBallBand> Bands { get; set; } = PlinkoDefaults.Bands();
    public PlinkoBallRules Balls { get; set; } = new();
    public PlinkoPacing Pacing { get; set; } = new();
    public PlinkoRoundLimits Limits { get; set; } = new();
    public PlinkoLateness Lateness { get; set; } = new();
    public PlinkoLook Look { get; set; } = new();
    public PlinkoStatsOptions Stats { get; set; } = new();
    public PlinkoGame Game { get; set; } = new();
    private string _startHotkey = string.Empty;
    private string _cancelHotkey = string.Empty;
    public string StartHotkey { get => _startHotkey; set => _startHotkey = value?.Trim() ?? string.Empty; }
    public string CancelHotkey { get => _cancelHotkey; set => _cancelHotkey = value?.Trim() ?? string.Empty; }

    /// <summary>Unknown properties round-tripped verbatim.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore]
    public PlinkoPreset ActivePreset =>
        Presets.FirstOrDefault(p => string.Equals(p.Id, ActivePresetId, StringComparison.OrdinalIgnoreCase))
        ?? Presets.FirstOrDefault() ?? PlinkoDefaults.Classic();

    public PlinkoPreset? FindPreset(string id) =>
        Presets.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Migrate legacy multi-preset Plinko state to the single-table Classic config.</summary>
    public PlinkoConfig Normalize()
    {
        Presets ??= [];
        Presets.RemoveAll(p => p == null);
        if (Presets.Count == 0)
            Presets = PlinkoDefaults.Presets();

        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Presets)
        {
            // Ids are compared case-insensitively. The first holder keeps its id, and later
            // duplicates or blanks get "preset-" plus 8 hex chars.
            if (string.IsNullOrWhiteSpace(p.Id) || !usedIds.Add(p.Id))
            {
                p.Id = "preset-" + Guid.NewGuid().ToString("N")[..8];
                usedIds.Add(p.Id);
            }
            p.Normalize();
        }

        // Must follow the id repair. Presets is non-empty by now, so index 0 exists.
        if (FindPreset(ActivePresetId) == null)
            ActivePresetId = Presets[0].Id;

        Triggers ??= new PlinkoTriggers();
        Triggers.Gifts ??= [];
        // A gift ref is dropped only when it has neither a positive id nor a name.
        Triggers.Gifts.RemoveAll(g => g == null || (g.GiftId <= 0 && string.IsNullOrWhiteSpace(g.GiftName)));

        Bands ??= [];
        Bands.RemoveAll(b => b == null);
        if (Bands.Count == 0)
            Bands = PlinkoDefaults.Bands();
        foreach (var b in Bands)
        {
            b.Mix ??= [];
            // Non-positive counts are dropped before merging. Two "gold" entries of 2 and 3 become
            // one "gold" of 5.
            b.Mix.RemoveAll(m => m == null || m.Count <= 0);
            // Collapse duplicate types.
            b.Mix = b.Mix.GroupBy(m => m.Type).Select(g => new PlinkoBallCount { Type = g.Key, Count = g.Sum(m => m.Count) }).ToList();
        }
        // Leaves bands ordered from the highest threshold down. The sort is stable, so equal
        // thresholds keep their saved order.
        Bands = Bands.OrderByDescending(b => b.MinDiamonds).ToList();

        Balls ??= new PlinkoBallRules();
        Pacing ??= new PlinkoPacing();
        Limits ??= new PlinkoRoundLimits();
        Lateness ??= new PlinkoLateness();
        Look ??= new PlinkoLook();
        Stats ??= new PlinkoStatsOptions();
        Game ??= new PlinkoGame();

        // Schema 2: a OneIn that merely restates the preset's natural odds becomes 0 (natural odds).
        if (Schema < 2)
        {
            // Each migration runs only for older saves, in ascending order. All of them must stay
            // before Schema is stamped.
            foreach (var p in Presets)
            {
                var c = p.NaturalJackpotChance();
                // The c > 0 check avoids dividing by zero. With chance 0.01, 1/c is 100, so a
                // OneIn of 100.3 reverts to 0.
                if (c > 0 && Math.Abs(p.Jackpot.OneIn - 1.0 / c) < 0.5)
                    p.Jackpot.OneIn = 0;
            }
        }

        // Schema 3: derive the jackpot prize from the first jackpot cell's action.
        if (Schema < 3)
            foreach (var p in Presets)
                p.Jackpot.Prize = PlinkoJackpotPrizes.FromSegment(
                    p.Slots.FirstOrDefault(s => s.IsJackpot)?.Action);

        // Schema 4: a gift runs every matching series.
        if (Schema < 4)
            Triggers.Mode = PlinkoTriggers.ModeEvery;

        // Collapse to a single Classic preset.
        if (Presets.Count > 1 || Presets[0].Mode != PlinkoPreset.ModeClassic)
        {
            // Runs after the migrations, so every preset has been upgraded before all but one are
            // discarded.
            var keep = ActivePreset;
            // Keeps the active preset when it passes these checks. Otherwise it takes the saved
            // Classic default if it is classic, or builds a new one.
            var pick = keep.Mode == PlinkoPreset.ModeClassic && keep.Id != PlinkoDefaults.ChaosId && keep.Id != PlinkoPreset.ModeJackpot
                ? keep
                : FindPreset(PlinkoDefaults.ClassicId) is { Mode: PlinkoPreset.ModeClassic } classic ? classic : PlinkoDefaults.Classic();
            pick.Mode = PlinkoPreset.ModeClassic;
            pick.Normalize();
            Presets = [pick];
            ActivePresetId = pick.Id;
        }

        // Stamped last, so calling Normalize again skips every migration.
        Schema = CurrentSchema;
        return this;
    }

    /// <summary>Apply the user's pinned defaults: 10 rows, mirror on, 6 in flight, odds strip shown.</summary>
    public PlinkoConfig ApplyFixedSettings()
    {
        foreach (var p in Presets)
        {
            // Set before p.Normalize so the slot list is resized to match, giving 11 cells for 10
            // rows.
            p.Rows = 10;
            p.MirrorSlots = true;
            p.MaxInFlight = PlinkoDefaults.BallsAtOnce;
            p.ShowOddsStrip = true;
            p.Jackpot.OneIn = PlinkoDefaults.JackpotOneIn;
            p.Jackpot.LuckyMultiplier = PlinkoDefaults.GoldLuck;
            p.Jackpot.SparkMultiplier = PlinkoDefaults.SparkLuck;
            p.Jackpot.RepeatWindowSeconds = 300;
            p.Jackpot.SlowMotion = true;
            p.Normalize();
        }
        // These four sections reset to defaults, discarding saved values. Look, Stats, triggers
        // and bands are kept.
        Balls = new PlinkoBallRules();
        Pacing = new PlinkoPacing();
        Limits = new PlinkoRoundLimits();
        Lateness = new PlinkoLateness();
        Game.JackpotsAfterGame = true;
        return this;
    }

    public PlinkoConfig Clone()
    {
        // The deep copy is a JSON round trip, so JsonIgnore members are not copied. Unknown
        // properties in Extra survive.
        var clone = JsonSerializer.Deserialize<PlinkoConfig>(JsonSerializer.Serialize(this)) ?? new PlinkoConfig();
        return clone.Normalize();
    }
}

/// <summary>One board/table: a set of payout cells the peg lattice recolours.</summary>
public sealed class PlinkoPreset
{
    /// <summary>One table. A jackpot is a cell on it, never the table itself.</summary>
    public const string ModeClassic = "classic";
    /// <summary>Legacy mode. Migrates to Classic.</summary>
    public const string ModeChaos = "chaos";
    /// <summary>Legacy mode. Migrates to Classic.</summary>
    public const string ModeJackpot = "jackpot";
    public string Id { get; set; } = string.Empty;
    private string _name = "Preset";
    private string _mode = ModeClassic;
    private int _rows = 10;

    public string Name { get => _name; set => _name = string.IsNullOrWhiteSpace(value) ? "Preset" : value.Trim(); }
    /// <summary>
    /// Only the two legacy values are stored as given. Anything else, null included, becomes
    /// Classic.
    /// </summary>
    public string Mode { get => _mode; set => _mode = value == ModeChaos || value == ModeJackpot ? value : ModeClassic; }
    /// <summary>Peg rows; balls land in 0..Rows gate slots (pinned to 10 via ApplyFixedSettings).</summary>
    public int Rows { get => _rows; set { var v = Math.Clamp(value, 8, 14); _rows = v % 2 == 0 ? v : v - 1; } }
    /// <summary>Mirror symmetrically, so the row has Rows+1 gates (pinned true).</summary>
    public bool MirrorSlots { get; set; } = true;
    /// <summary>The payout cells, left→right.</summary>
    public List<PlinkoSlot> Slots { get; set; } = [];
    private int _maxInFlight = 6;
    public int MaxInFlight { get => _maxInFlight; set => _maxInFlight = Math.Clamp(value, 1, 12); }
    public bool ShowOddsStrip { get; set; } = true;
    private string _theme = "arc";
    /// <summary>Colour theme id: arc, gameshow or midnight.</summary>
    public string Theme { get => _theme; set => _theme = value == "gameshow" || value == "midnight" ? value : "arc"; }
    public PlinkoJackpotRules Jackpot { get; set; } = new();
    public PlinkoChaosOptions Chaos { get; set; } = new();

    [JsonIgnore] public bool IsChaos => Mode == ModeChaos;

    /// <summary>The chance a unit ball on this board ends on a jackpot cell, summed over every
    /// path by binomials (mirrored tables read their half twice).</summary>
    public double NaturalJackpotChance()
    {
        int n = Rows;
        // There are 2^n equally likely paths. choose is C(n,k), built incrementally from C(n,k-1).
        double choose = 1, landed = 0, total = Math.Pow(2, n);
        for (int k = 0; k <= n; k++)
        {
            if (k > 0) choose = choose * (n - k + 1) / k;
            // Mirroring folds the right half onto the left. With n = 10, k = 7 reads gate 3, and k
            // = 10 reads gate 0.
            int gate = MirrorSlots && k > n / 2 ? n - k : k;
            // Missing or null cells count as non-jackpot. A mirrored jackpot at gate 0 with n = 10
            // gives 2/1024, about 0.00195.
            if (Slots is not null && gate < Slots.Count && Slots[gate] is { IsJackpot: true })
                landed += choose;
        }
        return landed / total;
    }

    /// <summary>Gate count the board drops into.</summary>
    [JsonIgnore] public int SlotCount => Rows + 1;

    /// <summary>The payout in gate <paramref name="k"/> of this preset's row.</summary>
    public PlinkoSlot SlotAt(int k)
    {
        int n = Rows;
        // Valid gates run from 0 to Rows inclusive.
        if (k < 0 || k > n) throw new ArgumentOutOfRangeException(nameof(k));
        int gate = MirrorSlots && k > n / 2 ? n - k : k;
        // A missing cell plays as a fresh Safe slot, which is not stored.
        var s = gate < Slots.Count ? Slots[gate] : PlinkoSlot.Safe();
        return s.IsJackpot ? JackpotSlot(s) : s;
    }

    /// <summary>Predrawn prize for a random-prize jackpot. Null = use a placeholder.</summary>
    [JsonIgnore] public PlinkoSlot? RandomPick { get; set; }

    /// <summary>The slot played when this round's outcome is a jackpot cell. The prize comes from
    /// the jackpot rules while the cell keeps its own fallback and sound.</summary>
    private PlinkoSlot JackpotSlot(PlinkoSlot s)
    {
        var random = Jackpot.Prize == "random";
        // The cell's own Action is ignored. The prize comes from the jackpot rules, while the cell
        // keeps its fallback and sound.
        var pick = random
            ? (RandomPick ?? new PlinkoSlot
            {
                // Nothing predrawn: a visible placeholder.
                Action = new WheelSegment { Kind = "nothing", Label = "Mystery jackpot" },
            })
            : new PlinkoSlot { Action = PlinkoJackpotPrizes.Segment(Jackpot.Prize) };
        return new PlinkoSlot
        {
            IsJackpot = true,
            IsMystery = random,
            Animation = PlinkoDefaults.JackpotId,
            Action = pick.Action,
            Extra = pick.Extra,
            BonusBalls = pick.BonusBalls,
            BonusBallType = pick.BonusBallType,
            Fallback = s.Fallback,
            SoundPath = s.SoundPath,
            SoundVolume = s.SoundVolume,
        };
    }

    public void Normalize()
    {
        Slots ??= [];
        for (int i = 0; i < Slots.Count; i++) Slots[i] ??= PlinkoSlot.Safe();
        var count = Rows + 1;
        while (Slots.Count < count) Slots.Insert(Slots.Count / 2, (Slots.Count > 0 ? Slots[Slots.Count / 2] : PlinkoSlot.Safe()).Clone());
        while (Slots.Count > count) Slots.RemoveAt(Slots.Count / 2);
        foreach (var s in Slots) s.Normalize();
        Jackpot ??= new PlinkoJackpotRules();
        // RepeatOutcome may be null and is then left alone.
        Jackpot.RepeatOutcome?.Normalize();
        Chaos ??= new PlinkoChaosOptions();
    }

    public PlinkoPreset Clone()
    {
        // RandomPick is JsonIgnore, so a clone carries no predrawn prize.
        var p = JsonSerializer.Deserialize<PlinkoPreset>(JsonSerializer.Serialize(this)) ?? new PlinkoPreset();
        p.Normalize();
        return p;
    }
}

/// <summary>One gate payout.</summary>
public sealed class PlinkoSlot
{
    // At most one extra payout per slot: a challenge or a bonus round of extra balls.
    public const string ExtraNone = "none";
    public const string ExtraChallenge = "challenge";
    public const string ExtraBonusRound = "bonusround";
    public WheelSegment Action { get; set; } = new() { Kind = "nothing" };
    private string _extra = ExtraNone;
    /// <summary>
    /// Any value other than the two extras becomes "none".
    /// </summary>
    public string Extra { get => _extra; set => _extra = value == ExtraChallenge || value == ExtraBonusRound ? value : ExtraNone; }
    private string _challengeText = string.Empty;
    private int _challengeSeconds = 20;
    private int _bonusBalls = 3;
    private string _bonusBallType = PlinkoBallTypes.Spark;
    /// <summary>Blank means the engine's default copy.</summary>
    public string ChallengeText { get => _challengeText; set => _challengeText = (value ?? string.Empty).Trim(); }
    public int ChallengeSeconds { get => _challengeSeconds; set => _challengeSeconds = Math.Clamp(value, 5, 300); }
    public int BonusBalls { get => _bonusBalls; set => _bonusBalls = Math.Clamp(value, 1, 20); }
    /// <summary>
    /// Stored lowercased. Unknown or null becomes "standard", even though the field starts as
    /// Spark.
    /// </summary>
    public string BonusBallType { get => _bonusBallType; set => _bonusBallType = PlinkoBallTypes.IsKnown(value) ? value!.ToLowerInvariant() : PlinkoBallTypes.Standard; }
    public string TensMappingId { get; set; } = string.Empty;

    public bool IsJackpot { get; set; }
    /// <summary>This ball landed on a random-prize jackpot cell.</summary>
    [JsonIgnore] public bool IsMystery { get; set; }
    /// <summary>Optional fallback outcome.</summary>
    public WheelSegment? Fallback { get; set; }

    private string _animation = "pop";
    private int _soundVolume = 80;
    /// <summary>pop / surge / shake / jackpot — how the gate and its ball react.</summary>
    public string Animation { get => _animation; set => _animation = value == "surge" || value == "shake" || value == "jackpot" ? value : "pop"; }
    /// <summary>Optional sound file played for this slot.</summary>
    public string SoundPath { get; set; } = string.Empty;
    public int SoundVolume { get => _soundVolume; set => _soundVolume = Math.Clamp(value, 0, 100); }

    /// <summary>Default empty-board cell: nothing lands, but the ball still animates.</summary>
    public static PlinkoSlot Safe() => new() { Action = new WheelSegment { Kind = "nothing" } };

    public void Normalize() { Action ??= new WheelSegment { Kind = "nothing" }; }

    /// <summary>
    /// IsMystery is JsonIgnore and is not copied.
    /// </summary>
    public PlinkoSlot Clone() => JsonSerializer.Deserialize<PlinkoSlot>(JsonSerializer.Serialize(this)) ?? Safe();
}

public sealed class PlinkoTriggers
{
    public const string ModeGifts = "gifts";
    public const string ModeAnyGift = "anygift";
    /// <summary>Every matching series runs.</summary>
    public const string ModeEvery = "every";
    private string _mode = ModeEvery;
    /// <summary>
    /// Unknown values, null included, fall back to Every.
    /// </summary>
    public string Mode { get => _mode; set => _mode = value == ModeAnyGift || value == ModeGifts ? value : ModeEvery; }
    public List<PlinkoGiftRef> Gifts { get; set; } = [];
    private int _minDiamonds = 1;
    /// <summary>
    /// Clamped to 1..1,000,000, while band thresholds allow up to 10,000,000.
    /// </summary>
    public int MinDiamonds { get => _minDiamonds; set => _minDiamonds = Math.Clamp(value, 1, 1_000_000); }
    public bool SkipMappedGifts { get; set; } = true;
}

public sealed class PlinkoGiftRef
{
    public int GiftId { get; set; }
    public string GiftName { get; set; } = string.Empty;
}

public sealed class PlinkoBallBand
{
    private int _minDiamonds = 1;
    public int MinDiamonds { get => _minDiamonds; set => _minDiamonds = Math.Clamp(value, 1, 10_000_000); }
    public List<PlinkoBallCount> Mix { get; set; } = [];
    public bool Turbo { get; set; }
    /// <summary>
    /// Mix entries of 3 gold and 1 spark read "3 gold, 1 spark". An empty mix reads "nothing".
    /// </summary>
    [JsonIgnore] public string MixSummary => Mix.Count == 0 ? "nothing" : string.Join(", ", Mix.Select(m => $"{m.Count} {m.Type}"));
}
