/*
 * Static state and pure helpers shared by the main view model. They cover JSON options for the
 * gift catalog cache, status brushes, two HTTP clients, folder paths, timing constants, TTS choice
 * lists, and small builders for Fishing, Plinko, Shock Box and rage rules. The three wall offsets
 * each pair wall-clock milliseconds with Environment.TickCount64 when the type is initialised. A
 * later TickCount64 reading plus an offset therefore gives an approximate Unix time in
 * milliseconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows.Media;
using FenroDex.Models;
using FenroDex.Services.Fishing;
using FenroDex.Services.Plinko;
using FenroDex.Services.ShockBox;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private static readonly Assembly s_assembly = Assembly.GetExecutingAssembly();

    /// <summary>
    /// Reading is lenient, accepting any property case, trailing commas and skipped comments.
    /// Writing is indented so the cache file stays readable.
    /// </summary>
    private static readonly JsonSerializerOptions GiftCatalogCacheJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        WriteIndented = true
    };

    private static readonly Brush ConnectedBrush = (Brush)new BrushConverter().ConvertFromString("#22C55E");
    private static readonly Brush IdleBrush = (Brush)new BrushConverter().ConvertFromString("#FACC15");
    private static readonly Brush DisconnectedBrush = (Brush)new BrushConverter().ConvertFromString("#EF4444");

    /// <summary>
    /// The tick count is taken once, when the type is initialised, and stored as invariant-culture
    /// text. It stays the same for the whole process, so it identifies one run of the app.
    /// </summary>
    private static readonly string RecentShocksSession = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// One client serves the whole process. The 10-second timeout applies to every request sent
    /// through it.
    /// </summary>
    private static readonly HttpClient s_httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Keys are compared ignoring case, so two keys that differ only in letter case share one gate
    /// object.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> _overlayWriteGates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Membership is tested ignoring case, so "Followed" matches "followed".
    /// </summary>
    private static readonly HashSet<string> SidecarEventPhrases = new(StringComparer.OrdinalIgnoreCase)
    {
        "joined the stream",
        "shared the stream",
        "followed",
        "interacted"
    };

    private static readonly HttpClient AvatarHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static readonly string[] KnownThemes = ["Dark", "Medium", "Light", "Pink", "Purple", "Green"];

    /// <summary>
    /// Worked example: with Unix time 1,700,000,000,000 ms and TickCount64 5,000 at start, the
    /// offset is 1,699,999,995,000. A later TickCount64 of 65,000 then maps to 1,700,000,060,000.
    /// Wall-clock changes made after start are not followed.
    /// </summary>
    private static readonly long FishingWallOffset = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Environment.TickCount64;

    private static readonly Brush NeutralBrush = (Brush)new BrushConverter().ConvertFromString("#9CA3AF");

    /// <summary>
    /// Same calculation as FishingWallOffset, done separately. The two values differ only by the
    /// time between their initialisers.
    /// </summary>
    private static readonly long PlinkoWallOffset = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Environment.TickCount64;

    // ==================================================================== Plinko tests

    private static readonly (long Value, string Note)[] PlinkoExampleTotals =
    [
        (  1, "1 rose"),
        (  5, "5 roses"),
        ( 30, "30 diamonds (a Doughnut)"),
        (100, "100 diamonds"),
        (1000, "1,000 diamonds (1,000 roses, or one big gift)"),
        (3000, "3,000 diamonds"),
        (10000, "10,000 diamonds (the most; more adds nothing)")
    ];

    /// <summary>
    /// A third offset from the same formula, used for Shock Box timing.
    /// </summary>
    private static readonly long ShockBoxWallOffset = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Environment.TickCount64;

    private static readonly string SoundsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDex", "sounds");

    private static readonly string SoundPreviewFolder = Path.Combine(Path.GetTempPath(), "FenroDex-sound-previews");

    private static readonly TimeSpan TensArmGrace = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan BurstMaxLength = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan BurstDetectWindow = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan EchoWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan TtsSearchDebounce = TimeSpan.FromMilliseconds(220);

    public static IReadOnlyList<TtsCategoryOption> TtsCategories { get; } =
    [
        new TtsCategoryOption("", "Everything", "The whole Library, every category and language"),
        new TtsCategoryOption("characters_animation", "Characters & animation", "Monsters, villains, cartoons — where Raging Rex lives"),
        new TtsCategoryOption("entertainment_tv", "Entertainment & TV", "Presenters, hosts, trailer voices"),
        new TtsCategoryOption("social_media", "Social media", "Punchy, casual, short-form"),
        new TtsCategoryOption("narrative_story", "Narration & story", "Storytellers and audiobook voices"),
        new TtsCategoryOption("conversational", "Conversational", "Everyday speaking voices"),
        new TtsCategoryOption("advertisement", "Advertising", "Announcer and ad-read voices")
    ];

    public static IReadOnlyList<TtsModelOption> TtsModels { get; } =
    [
        new TtsModelOption("eleven_flash_v2_5", "Flash v2.5", "Fastest reply, lowest latency — the pick for live chat"),
        new TtsModelOption("eleven_turbo_v2_5", "Turbo v2.5", "Fast, a little richer than Flash"),
        new TtsModelOption("eleven_multilingual_v2", "Multilingual v2", "Most lifelike, slower and twice the credits")
    ];

    private static readonly TimeSpan TtsConnectGrace = TimeSpan.FromSeconds(6);

    // Wheel style properties that only reflect the running state, not saved settings.
    private static readonly HashSet<string> WheelStyleRuntimeProps =
    [
        "SaleStatus",
        "SaleEndsUtc",
        "IsSaleOn",
        "SalePick",
        "PrizeSummary",
        "UsesSale",
        "SidesDiffer",
        "SaleGiftNameText",
        "DisplaySummary"
    ];

    /// <summary>
    /// Null counts as empty and both sides are trimmed. The comparison is ordinal, so case matters:
    /// " Bob " equals "Bob" but not "bob".
    /// </summary>
    internal static bool SameTrimmed(string a, string b) =>
        string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.Ordinal);

    // Strips the field separator and caps the length at 30 characters.
    internal static string PipeSafeName(string s)
    {
        // Pipes are removed before trimming, then anything past 30 characters is cut. For example,
        // "a|b" becomes "ab", and a 35-character name keeps its first 30. The cut can leave a
        // trailing space.
        var text = (s ?? "").Replace("|", "").Trim();
        return text.Length <= 30 ? text : text.Substring(0, 30);
    }

    /// <summary>
    /// Applies exactly the same rule as PipeSafeName.
    /// </summary>
    internal static string PipeSafeLabel(string s)
    {
        var text = (s ?? "").Replace("|", "").Trim();
        return text.Length <= 30 ? text : text.Substring(0, 30);
    }

    /// <summary>
    /// Returns null when there is no best entry. Otherwise it returns a flat anonymous object with
    /// lower-case member names, carrying both the raw kg and its text from FishingEngine.FormatKg.
    /// </summary>
    private static object GoFishingBestView(GoFishingBest best) =>
        best is null
            ? null
            : new { key = best.Key, name = best.Name, kg = best.Kg, kgText = FishingEngine.FormatKg(best.Kg), viewer = best.Viewer };

    /// <summary>
    /// A rule counts as having a gift when it has either a positive id or a non-blank name.
    /// </summary>
    internal static bool HasRuleGift(MegaUltraRageRule r) => r.GiftId > 0 || !string.IsNullOrWhiteSpace(r.GiftName);

    /// <summary>
    /// The prize's segment text is wrapped in a one-off PlinkoSlot and sent through the ordinary
    /// PlinkoOutcomes.FromSlot path. A jackpot prize therefore resolves the same way a landed slot
    /// does.
    /// </summary>
    internal static PlinkoOutcome JackpotPrizeOutcome(string prize) => PlinkoOutcomes.FromSlot(
        new PlinkoSlot { Action = PlinkoJackpotPrizes.Segment(prize) },
        0, true, false, null);

    /// <summary>
    /// Counts effects whose decision action matches, ignoring case. For example, "Shock" matches
    /// effects whose action is "shock" or "SHOCK".
    /// </summary>
    private static int CountFired(string action, IEnumerable<PlinkoEffect> fired) =>
        fired.Count(e => string.Equals(e.Decision.Action, action, StringComparison.OrdinalIgnoreCase));

    // ============================================================== Shock Box

    internal static FenroDex.Services.ShockBox.SbPrize BigPrize(string kind, string label, int rage = 0) => new FenroDex.Services.ShockBox.SbPrize { Kind = kind, Group = "big", Label = label, RageProfile = rage, Points = SbPrize.PointsFor(kind, 0, 0, rage) };

    /// <summary>
    /// Builds a prize in the "med" group, where BigPrize uses "big". It also carries a WheelId, and
    /// its points come from SbPrize.PointsFor with zero for the two middle arguments.
    /// </summary>
    internal static SbPrize MediumPrize(string kind, string label, int rage = 0, int wheel = 0) => new SbPrize { Kind = kind, Group = "med", Label = label, RageProfile = rage, WheelId = wheel, Points = SbPrize.PointsFor(kind, 0, 0d, rage) };
}
