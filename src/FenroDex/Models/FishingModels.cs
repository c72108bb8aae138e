/*
 * Holds the fishing game's saved settings, its lake of species with a prize for each catch, and
 * the built-in tables for bait odds and fight values. FishingConfig.Normalize repairs a loaded
 * config. It clamps each number into range and fills empty gift settings once. When the stored
 * DefaultsVersion is older, it rebuilds the species list from FishingDefaults.Lake, then
 * normalizes every FishSpecies and its FishPrize. FishBait and FishRarity supply the string ids
 * everything compares against. Lake builds on LakeV2, which builds on LakeV1, so the older packs
 * remain available to recognise old default prizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenroDex.Models;

public sealed class FishingConfig
{
    /// <summary>
    /// Normalize re-merges the lake whenever DefaultsVersion is below this, so raising it makes
    /// every saved config pick up the new Lake() on its next load.
    /// </summary>
    public const int CurrentDefaultsVersion = 3;

    /// <summary>
    /// Version of the default lake this config was last merged with; it is 0 on a new object, so a
    /// fresh config is always rebuilt by Normalize.
    /// </summary>
    public int DefaultsVersion { get; set; }
    public int CastWindowSeconds { get; set; } = 120;

    public bool Enabled { get; set; } = false;
    public bool DryRun { get; set; }
    public int StartGiftId { get; set; } = 14382;
    public string StartGiftName { get; set; } = "Floating Octopus";
    public string StartHotkey { get; set; } = string.Empty;
    public int Lines { get; set; } = 6;
    public int MaxQueuedCasts { get; set; } = 40;
    public bool FreeCasts { get; set; } = true;
    public int FreeCastCooldownSeconds { get; set; } = 60;
    /// <summary>
    /// Must be one of FishRarity.Free; Normalize resets any other value to uncommon.
    /// </summary>
    public string FreeCastMaxRarity { get; set; } = FishRarity.Uncommon;
    /// <summary>
    /// Set by Normalize after it first fills empty gift settings, so a gift the user later clears
    /// is not filled again on the next load.
    /// </summary>
    public bool GiftDefaultsApplied { get; set; } = false;

    /// <summary>
    /// A new FishingConfig's copy of this list is also the default that Normalize uses when a saved
    /// list is empty.
    /// </summary>
    public List<FishingBaitGift> BaitGifts { get; set; } = new()
    {
        new FishingBaitGift { GiftId = 11960, GiftName = "Choco Strawberries", Bait = FishBait.Worm },
        new FishingBaitGift { GiftId = 437561, GiftName = "Pearl Chime", Bait = FishBait.Lure },
        new FishingBaitGift { GiftId = 9807, GiftName = "Glowing Jellyfish", Bait = FishBait.Gold }
    };

    public int FrenzyGiftId { get; set; } = 11375;
    public string FrenzyGiftName { get; set; } = "Fish and Chips";
    public int FrenzySeconds { get; set; } = 45;

    public double ReelPercent { get; set; } = 4;
    public double OwnReelPercent { get; set; } = 6;
    public bool TapsHelp { get; set; } = true;
    public double TapPercent { get; set; } = 0.2;
    public double TapMaxPercentPerSecond { get; set; } = 15;
    public bool GiftsPowerReel { get; set; } = true;
    public double PowerReelPercent { get; set; } = 15;
    public double BigPowerReelPercent { get; set; } = 40;
    public int BigPowerReelCoins { get; set; } = 100;
    public bool Kraken { get; set; } = true;
    public int KrakenCooldownMinutes { get; set; } = 15;
    public int KrakenReelers { get; set; } = 5;

    public int OverlayHeight { get; set; } = 540;
    public string Background { get; set; } = "full"; // "full" or "water"
    public bool KeepClear { get; set; } = true;
    public bool ShowHowToPlay { get; set; } = true;

    public double ShockSecondsPerMinute { get; set; } = 30;
    public double PrizeGapSeconds { get; set; } = 3;
    public int DropPrizeAfterSeconds { get; set; } = 120;

    public List<FishSpecies> Fish { get; set; } = new();

    /// <summary>
    /// Repairs the config in place and returns the same instance for chaining. The order matters.
    /// Null bait entries are dropped before the default fill checks Count. The lake merge runs
    /// before the final Fish filter and the per-species Normalize, so merged and saved species are
    /// both cleaned.
    /// </summary>
    public FishingConfig Normalize()
    {
        CastWindowSeconds = Math.Clamp(CastWindowSeconds, 20, 1800);
        Lines = Math.Clamp(Lines, 3, 6);
        MaxQueuedCasts = Math.Clamp(MaxQueuedCasts, 0, 200);
        FreeCastCooldownSeconds = Math.Clamp(FreeCastCooldownSeconds, 0, 600);
        // A free cast can only be capped at a rarity listed in FishRarity.Free, so a value such as
        // "rare" becomes "uncommon".
        if (!FishRarity.Free.Contains(FreeCastMaxRarity)) FreeCastMaxRarity = FishRarity.Uncommon;
        FrenzySeconds = Math.Clamp(FrenzySeconds, 10, 300);
        // Fin returns the field's default for NaN or infinity instead of clamping, e.g.
        // ReelPercent 80 becomes 50 and NaN becomes 4.
        ReelPercent = Fin(ReelPercent, 4, 0, 50);
        OwnReelPercent = Fin(OwnReelPercent, 6, 0, 50);
        TapPercent = Fin(TapPercent, 0.2, 0, 5);
        TapMaxPercentPerSecond = Fin(TapMaxPercentPerSecond, 15, 0, 100);
        PowerReelPercent = Fin(PowerReelPercent, 15, 0, 100);
        BigPowerReelPercent = Fin(BigPowerReelPercent, 40, 0, 100);
        BigPowerReelCoins = Math.Clamp(BigPowerReelCoins, 1, 100000);
        KrakenCooldownMinutes = Math.Clamp(KrakenCooldownMinutes, 1, 240);
        KrakenReelers = Math.Clamp(KrakenReelers, 1, 20);
        OverlayHeight = Math.Clamp(OverlayHeight, 400, 720);
        // Only the exact, case-sensitive "water" survives; null, "Water" or anything else becomes
        // "full".
        Background = Background is "water" ? "water" : "full";
        ShockSecondsPerMinute = Fin(ShockSecondsPerMinute, 30, 2, 600);
        PrizeGapSeconds = Fin(PrizeGapSeconds, 3, 0, 60);
        DropPrizeAfterSeconds = Math.Clamp(DropPrizeAfterSeconds, 10, 900);

        StartGiftName ??= string.Empty;
        FrenzyGiftName ??= string.Empty;
        StartHotkey ??= string.Empty;
        // A null list becomes empty and null entries are dropped, so the loop below can
        // dereference each entry.
        BaitGifts = (BaitGifts ?? new List<FishingBaitGift>()).Where(b => b is not null).ToList();
        // Runs once per config. A new FishingConfig supplies values for any gift setting that is
        // empty, and the flag stops this from refilling settings the user clears later.
        if (!GiftDefaultsApplied)
        {
            var d = new FishingConfig();
            if (BaitGifts.Count == 0) BaitGifts = d.BaitGifts;
            // A gift counts as set when it has a positive id or a non-blank name (see
            // HasStartGift), so a gift given only by name is kept.
            if (!HasStartGift) { StartGiftId = d.StartGiftId; StartGiftName = d.StartGiftName; }
            if (!HasFrenzyGift) { FrenzyGiftId = d.FrenzyGiftId; FrenzyGiftName = d.FrenzyGiftName; }
            GiftDefaultsApplied = true;
        }
        foreach (FishingBaitGift b in BaitGifts)
        {
            b.GiftName ??= string.Empty;
            // Unknown baits, including "free", fall back to worm, since only FishBait.Paid values
            // may be bought by a gift.
            if (!FishBait.Paid.Contains(b.Bait)) b.Bait = FishBait.Worm;
        }

        // Rebuild the lake from the current defaults, keeping saved enabled flags and prizes that differ from every earlier default.
        if (Fish is null || Fish.Count == 0 || DefaultsVersion < CurrentDefaultsVersion)
        {
            // Saved species are looked up case-insensitively by key. Entries with a null key are
            // skipped, and when a key repeats, only its first entry is kept.
            var byKey = (Fish ?? new()).Where(f => f is not null && f.Key is not null)
                .GroupBy(f => f.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Each earlier default pack becomes a key lookup, used to tell whether a saved prize
            // is only an old default.
            var packs = new[] { FishingDefaults.LakeV1(), FishingDefaults.LakeV2() }
                .Select(l => l.ToDictionary(f => f.Key, StringComparer.OrdinalIgnoreCase)).ToList();
            Fish = FishingDefaults.Lake();
            foreach (FishSpecies f in Fish)
            {
                // Species that are new in the current pack, or whose saved entry has no prize,
                // keep their defaults entirely, including Enabled.
                if (!byKey.TryGetValue(f.Key, out FishSpecies o) || o.Prize is null) continue;
                f.Enabled = o.Enabled;
                // A saved prize survives only if it matches neither LakeV1's nor LakeV2's prize
                // for that key. For example, a saved perch with V1's shock of 8–15% over 2–3 s is
                // replaced by the new default, while a perch edited to 9–15% is kept.
                if (!packs.Any(l => l.TryGetValue(f.Key, out FishSpecies m) && SamePrize(o.Prize, m.Prize)))
                    f.Prize = o.Prize;
            }
            // Stamps the version so the merge runs again only if Fish becomes empty or the
            // constant is raised.
            DefaultsVersion = CurrentDefaultsVersion;
        }
        // Runs even when no merge happened, dropping null or blank-key species from a saved list
        // before each is normalized.
        Fish = Fish.Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Key)).ToList();
        foreach (FishSpecies f in Fish) f.Normalize();
        return this;
    }

    /// <summary>
    /// Compares every field that FishPrize.Normalize keeps, with seconds compared within 1e-9
    /// because they are doubles; the TensMappingId comparison is ordinal.
    /// </summary>
    static bool SamePrize(FishPrize a, FishPrize b) =>
        a.Kind == b.Kind && a.MinIntensity == b.MinIntensity && a.MaxIntensity == b.MaxIntensity
        && Math.Abs(a.MinSeconds - b.MinSeconds) < 1e-9 && Math.Abs(a.MaxSeconds - b.MaxSeconds) < 1e-9
        && a.WheelId == b.WheelId && a.MinSpins == b.MinSpins && a.MaxSpins == b.MaxSpins
        && a.TensMappingId == b.TensMappingId && a.RageProfile == b.RageProfile;

    static double Fin(double v, double fallback, double lo, double hi) =>
        double.IsFinite(v) ? Math.Clamp(v, lo, hi) : fallback;
    public bool HasStartGift => StartGiftId > 0 || !string.IsNullOrWhiteSpace(StartGiftName);
    public bool HasFrenzyGift => FrenzyGiftId > 0 || !string.IsNullOrWhiteSpace(FrenzyGiftName);
}

public sealed class FishingBaitGift
{
    public int GiftId { get; set; }
    public string GiftName { get; set; } = string.Empty;
    public string Bait { get; set; } = FishBait.Worm;
}

public static class FishBait
{
    /// <summary>
    /// Bait ids stored in config. Free has no case of its own in Name or Odds, so it lands in their
    /// fallback arms, as any unknown id does.
    /// </summary>
    public const string Free = "free", Worm = "worm", Lure = "lure", Gold = "gold";
    /// <summary>
    /// The only baits a FishingBaitGift may hold after Normalize.
    /// </summary>
    public static readonly string[] Paid = { Worm, Lure, Gold };
    public static string Name(string bait) => bait switch
    {
        Worm => "Worm", Lure => "Lure", Gold => "Golden lure", _ => "Free cast"
    };
}

public static class FishRarity
{
    public const string Trash = "trash", Common = "common", Uncommon = "uncommon",
        Rare = "rare", Epic = "epic", Legend = "legend";
    /// <summary>
    /// Rank is the index in this array, so the order runs from lowest to highest; any unlisted
    /// string ranks -1.
    /// </summary>
    public static readonly string[] Order = { Trash, Common, Uncommon, Rare, Epic, Legend };
    /// <summary>
    /// The rarities a free cast may be capped at.
    /// </summary>
    public static readonly string[] Free = { Trash, Common, Uncommon };
    public static int Rank(string r) => Array.IndexOf(Order, r);
    public static string Name(string r) => r switch
    {
        Trash => "Trash", Common => "Common", Uncommon => "Uncommon",
        Rare => "Rare", Epic => "Epic", Legend => "Legendary", _ => r
    };
    /// <summary>
    /// True from uncommon upward, the same rarities for which Fight returns a nonzero length.
    /// </summary>
    public static bool Fights(string r) => Rank(r) >= Rank(Uncommon);
}

public sealed class FishSpecies
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Rarity { get; set; } = FishRarity.Common;
    public double MinKg { get; set; } = 1.0;
    public double MaxKg { get; set; } = 2.0;
    public bool IsBoss { get; set; } = false;
    public bool Enabled { get; set; } = true;
    public FishPrize Prize { get; set; } = new();

    public void Normalize()
    {
        // A blank name falls back to the key; otherwise the name is trimmed.
        Name = string.IsNullOrWhiteSpace(Name) ? Key : Name.Trim();
        if (FishRarity.Rank(Rarity) < 0) Rarity = FishRarity.Common;
        // A non-finite or non-positive MinKg becomes 0.1. MaxKg is then raised to at least MinKg
        // and capped at 100000, e.g. Min 5 and Max 2 give Max 5.
        if (!double.IsFinite(MinKg) || MinKg <= 0) MinKg = 0.1;
        if (!double.IsFinite(MaxKg) || MaxKg < MinKg) MaxKg = MinKg;
        MaxKg = Math.Min(MaxKg, 100000);
        // A null prize from saved data is replaced before it is normalized.
        Prize ??= new FishPrize();
        Prize.Normalize();
    }
}

public sealed class FishPrize
{
    public const string KindNothing = "nothing", KindBeep = "beep",
        KindVibrate = "vibrate", KindShock = "shock", KindWheel = "wheel", KindTens = "tens",
        KindRage = "rage", KindTriggerHappy = "triggerhappy", KindOpenSeason = "openseason";
    public string Kind { get; set; } = KindNothing;
    // Device kinds
    public int MinIntensity { get; set; } = 10;
    public int MaxIntensity { get; set; } = 20;
    public double MinSeconds { get; set; } = 2;
    public double MaxSeconds { get; set; } = 3;
    // Wheel
    public int WheelId { get; set; } = 1;
    public int MinSpins { get; set; } = 1;
    public int MaxSpins { get; set; } = 1;
    // Tens
    public string TensMappingId { get; set; } = string.Empty;
    // Rage
    public int RageProfile { get; set; } = 1;

    /// <summary>Prefix of the Auto TENS ids "auto:1".."auto:15".</summary>
    public const string TensAutoPrefix = "auto:";
    /// <summary>
    /// Levels outside the range are clamped, e.g. TensAuto(20) gives "auto:15" and TensAuto(0)
    /// gives "auto:1".
    /// </summary>
    public static string TensAuto(int level) => TensAutoPrefix + Math.Clamp(level, 1, 15);
    /// <summary>Set only for the Auto entries; null for other mapping ids.</summary>
    public int? TensAutoLevel => TensMappingId.StartsWith(TensAutoPrefix, StringComparison.Ordinal)
        && int.TryParse(TensMappingId.AsSpan(TensAutoPrefix.Length), out int lv)
        ? Math.Clamp(lv, 1, 15) : null;

    /// <summary>
    /// Only these kinds use the intensity and seconds fields.
    /// </summary>
    public bool IsDevice => Kind is KindBeep or KindVibrate or KindShock;

    /// <summary>
    /// Unknown kinds become nothing. Each maximum is clamped after its minimum, so every pair ends
    /// in order: MinIntensity 0 and MaxIntensity 5 become 1 and 5, and MinSpins 8 with MaxSpins 3
    /// become 8 and 8.
    /// </summary>
    public void Normalize()
    {
        if (!Kinds.Contains(Kind)) Kind = KindNothing;
        MinIntensity = Math.Clamp(MinIntensity, 1, 100);
        MaxIntensity = Math.Clamp(MaxIntensity, MinIntensity, 100);
        MinSeconds = double.IsFinite(MinSeconds) ? Math.Clamp(MinSeconds, 2, 15) : 2;
        // A non-finite maximum collapses to the already clamped minimum.
        MaxSeconds = double.IsFinite(MaxSeconds) ? Math.Clamp(MaxSeconds, MinSeconds, 15) : MinSeconds;
        WheelId = Math.Clamp(WheelId, 1, 50);
        MinSpins = Math.Clamp(MinSpins, 1, 10);
        MaxSpins = Math.Clamp(MaxSpins, MinSpins, 10);
        TensMappingId ??= string.Empty;
        RageProfile = Math.Clamp(RageProfile, 1, 3);
    }

    /// <summary>
    /// A shallow copy suffices because every field is a value type or an immutable string.
    /// </summary>
    public FishPrize Clone() => (FishPrize)MemberwiseClone();

    public static readonly string[] Kinds = { KindNothing, KindBeep, KindVibrate, KindShock, KindWheel, KindTens, KindRage, KindTriggerHappy, KindOpenSeason };

    /// <summary>
    /// Builds a one-line summary of the prize. wheelName maps a wheel id to a display name; "Wheel
    /// N" is used when it is null or returns null. Equal ranges collapse to one number, e.g. spins
    /// 2–2 read "2 spins on Wheel 1".
    /// </summary>
    public string Describe(Func<int, string>? wheelName = null) => Kind switch
    {
        KindNothing => "Nothing",
        KindBeep => $"Beep · {Secs(MinSeconds, MaxSeconds)}",
        KindVibrate => $"Vibrate {Pct(MinIntensity, MaxIntensity)} · {Secs(MinSeconds, MaxSeconds)}",
        KindShock => $"Shock {Pct(MinIntensity, MaxIntensity)} · {Secs(MinSeconds, MaxSeconds)}",
        KindWheel => $"{(MinSpins == MaxSpins ? $"{MinSpins}" : $"{MinSpins}–{MaxSpins}")} spin{(MaxSpins != 1 ? "s" : "")} on {wheelName?.Invoke(WheelId) ?? $"Wheel {WheelId}"}",
        KindTens => $"TENS preset",
        KindRage => $"Rage {RageProfile}",
        KindTriggerHappy => $"Trigger Happy",
        KindOpenSeason => $"Open Season",
        _ => Kind
    };
    static string Pct(int a, int b) => a == b ? $"{a}%" : $"{a}–{b}%";
    /// <summary>
    /// Bounds within 0.05 of each other show as a single value, formatted with at most one decimal,
    /// e.g. 2 and 3.5 show "2–3.5 s".
    /// </summary>
    static string Secs(double a, double b) => Math.Abs(a - b) < 0.05 ? $"{a:0.#} s" : $"{a:0.#}–{b:0.#} s";
}

/// <summary>One entry of a fishing editor picker: the value stored and the text shown.</summary>
public sealed record FishingChoice(string Id, string Name);

/// <summary>
/// Built-in species packs, bait odds and fight values. Each Odds table sums to 100; gold bait has
/// no trash entry, and the fallback table covers only trash, common and uncommon.
/// </summary>
public static class FishingDefaults
{
    /// <summary>Kraken's share of the legend-rarity bite pool (0.35 = 35% of legend nibbles).</summary>
    public const double KrakenShareOfLegend = 0.35;

    /// <summary>
    /// Builds a device prize with intensity range i1–i2 and seconds s1–s2.
    /// </summary>
    static FishPrize Dev(string kind, int i1, int i2, double s1, double s2) =>
        new() { Kind = kind, MinIntensity = i1, MaxIntensity = i2, MinSeconds = s1, MaxSeconds = s2 };

    // Default lake: the second tuning with single spins on wheel 1 for catfish and carp.
    public static List<FishSpecies> Lake()
    {
        // Works on the fresh list that LakeV2 returns, itself a fresh LakeV1, so these edits never
        // touch a list another caller holds.
        List<FishSpecies> lake = LakeV2();

        // First throws if no species has the key, and the comparison is case-sensitive, so each
        // key set here must exist exactly in LakeV1.
        void Set(string key, FishPrize p) => lake.First(f => f.Key == key).Prize = p;
        Set("catfish", new FishPrize { Kind = FishPrize.KindWheel, WheelId = 1, MinSpins = 1, MaxSpins = 1 });
        Set("carp", new FishPrize { Kind = FishPrize.KindWheel, WheelId = 1, MinSpins = 1, MaxSpins = 1 });
        return lake;
    }

    /// <summary>Second tuning: stronger shocks, Auto TENS levels 5 on pike and 10 on puffer.</summary>
    public static List<FishSpecies> LakeV2()
    {
        List<FishSpecies> lake = LakeV1();

        void Set(string key, FishPrize p) => lake.First(f => f.Key == key).Prize = p;
        Set("perch", Dev(FishPrize.KindShock, 10, 25, 2, 3));
        Set("sunfish", Dev(FishPrize.KindShock, 15, 30, 2, 4));
        Set("bass", Dev(FishPrize.KindShock, 25, 55, 3, 6));
        Set("swordfish", Dev(FishPrize.KindShock, 50, 100, 5, 12));
        Set("jelly", Dev(FishPrize.KindShock, 40, 80, 8, 15));
        Set("pike", new FishPrize { Kind = FishPrize.KindTens, TensMappingId = FishPrize.TensAuto(5) });
        Set("puffer", new FishPrize { Kind = FishPrize.KindTens, TensMappingId = FishPrize.TensAuto(10) });
        return lake;
    }

    /// <summary>
    /// Each call builds new objects, because Normalize and the merge change species and prizes in
    /// place.
    /// </summary>
    public static List<FishSpecies> LakeV1() => new()
    {
        F("weeds", "Weed clump", FishRarity.Trash, 0.2, 0.8, new FishPrize { Kind = FishPrize.KindNothing }),
        F("boot", "Old boot", FishRarity.Trash, 0.4, 1.2, Dev(FishPrize.KindBeep, 1, 1, 2, 2)),
        F("can", "Tin can", FishRarity.Trash, 0.1, 0.3, Dev(FishPrize.KindVibrate, 20, 30, 2, 2)),
        F("minnow", "Minnow", FishRarity.Common, 0.05, 0.2, Dev(FishPrize.KindVibrate, 30, 50, 2, 3)),
        F("perch", "Perch", FishRarity.Common, 0.3, 1.5, Dev(FishPrize.KindShock, 8, 15, 2, 3)),
        F("sunfish", "Sunfish", FishRarity.Common, 0.2, 0.9, Dev(FishPrize.KindShock, 12, 20, 2, 3)),
        F("bass", "Bass", FishRarity.Uncommon, 1.0, 5.0, Dev(FishPrize.KindShock, 18, 30, 2, 4)),
        F("catfish", "Catfish", FishRarity.Uncommon, 2.0, 12.0, new FishPrize { Kind = FishPrize.KindWheel, WheelId = 1, MinSpins = 1, MaxSpins = 2 }),
        F("pike", "Pike", FishRarity.Uncommon, 2.0, 9.0, new FishPrize { Kind = FishPrize.KindTens }),
        F("carp", "Golden carp", FishRarity.Rare, 3.0, 10.0, new FishPrize { Kind = FishPrize.KindWheel, WheelId = 2, MinSpins = 2, MaxSpins = 2 }),
        F("puffer", "Pufferfish", FishRarity.Rare, 0.5, 3.0, new FishPrize { Kind = FishPrize.KindTens }),
        F("swordfish", "Swordfish", FishRarity.Rare, 20.0, 60.0, Dev(FishPrize.KindShock, 35, 50, 3, 5)),
        F("jelly", "Jellyfish", FishRarity.Rare, 0.5, 4.0, Dev(FishPrize.KindShock, 25, 40, 5, 8)),
        F("angler", "Anglerfish", FishRarity.Epic, 2.0, 12.0, new FishPrize { Kind = FishPrize.KindTriggerHappy }),
        F("eel", "Electric eel", FishRarity.Epic, 5.0, 20.0, new FishPrize { Kind = FishPrize.KindRage, RageProfile = 1 }),
        F("barracuda", "Barracuda", FishRarity.Epic, 8.0, 40.0, new FishPrize { Kind = FishPrize.KindRage, RageProfile = 2 }),
        F("shark", "Great white", FishRarity.Legend, 300.0, 1100.0, new FishPrize { Kind = FishPrize.KindOpenSeason }),
        F("kraken", "The Kraken", FishRarity.Legend, 2000.0, 5000.0, new FishPrize { Kind = FishPrize.KindRage, RageProfile = 3 }, boss: true),
    };

    static FishSpecies F(string key, string name, string rarity, double lo, double hi, FishPrize prize, bool boss = false) =>
        new() { Key = key, Name = name, Rarity = rarity, MinKg = lo, MaxKg = hi, Prize = prize, IsBoss = boss };

    /// <summary>Rarity odds (percent) per bait.</summary>
    public static IReadOnlyDictionary<string, double> Odds(string bait) => bait switch
    {
        FishBait.Worm => new Dictionary<string, double> { ["trash"] = 30, ["common"] = 40, ["uncommon"] = 18, ["rare"] = 9, ["epic"] = 2.6, ["legend"] = 0.4 },
        FishBait.Lure => new Dictionary<string, double> { ["trash"] = 10, ["common"] = 35, ["uncommon"] = 28, ["rare"] = 18, ["epic"] = 7.5, ["legend"] = 1.5 },
        FishBait.Gold => new Dictionary<string, double> { ["common"] = 15, ["uncommon"] = 30, ["rare"] = 32, ["epic"] = 18, ["legend"] = 5 },
        _ => new Dictionary<string, double> { ["trash"] = 47, ["common"] = 47, ["uncommon"] = 6 },
    };

    /// <summary>Fight length in seconds and intervention value for a bite.</summary>
    public static (double Seconds, double Intervention) Fight(string rarity, bool boss) =>
        boss ? (45, 9) :
        rarity switch { FishRarity.Uncommon => (20, 3), FishRarity.Rare => (25, 5), FishRarity.Epic => (30, 7), FishRarity.Legend => (40, 8), _ => (0, 0) };
}
