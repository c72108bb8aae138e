/*
 * Wheel style logic. It resolves and checks the parts of a split wedge, labels and times wheel
 * sales, opens the overlay preview, and plans and writes the game-show spin. PlanGameShowSpin uses
 * the split it gets from ResolveSplit to fix the ring, the landing wedge and the paying part in
 * advance. WriteGameShowState then serialises that plan for the overlay page on a background task.
 * StartWheelSale runs on the dispatcher. One shared DispatcherTimer calls UpdateWheelSales every
 * second to refresh each style's status text and end expired sales, and it stops once no sale
 * remains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;
using FenroDex.Models;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel
{
    // ============================================ Wheel Style templates : splits

    // Turns one side of a split into a ready-made segment. Returns null with
    // a short reason when that side cannot be offered right now.
    private WheelSegment ResolveSplitPart(WheelStyleConfig style, WheelSplitPart part, WheelSegment custom, int mainGiftId, out string why)
    {
        // why stays empty on success, so a non-null result always comes with an empty reason.
        why = "";

        switch (part.Prize)
        {
            case "rage":
            {
                var profile = part.RageProfile;

                if (!RageSlotAvailable(profile))
                {
                    // Profile 1 is worded plainly and other profiles carry their number, so
                    // profile 3 gives "Rage Mode 3 is switched off".
                    why = profile == 1 ? "Rage Mode is switched off" : $"Rage Mode {profile} is switched off";
                    return null;
                }

                // A non-empty part label wins. Otherwise the default label uses the same profile
                // wording as the message above.
                return new WheelSegment
                {
                    Kind = "rage",
                    RageProfile = profile,
                    Label = part.Label.Length > 0 ? part.Label : profile == 1 ? "Rage Mode" : $"Rage Mode {profile}"
                };
            }

            case "wheel":
            {
                // The wheel is chosen in this order: an explicit TargetWheel; else wheel 1 when
                // style is not the main WheelStyle; else the first entry of _extraWheelSnapshot,
                // or 1 when it is empty. For example, the main style with extra wheels 4 and 7 and
                // no target spins wheel 4.
                var wheelId = part.TargetWheel != 0
                    ? part.TargetWheel
                    : !ReferenceEquals(style, WheelStyle)
                        ? 1
                        : _extraWheelSnapshot.Length == 0
                            ? 1
                            : _extraWheelSnapshot[0].Id;

                // Wheel 1 is never looked up among the extra wheels, so only an extra-wheel target
                // can fail as deleted.
                if (wheelId != 1 && FindExtraWheel(wheelId) == null)
                {
                    why = "the wheel it spins has been deleted";
                    return null;
                }

                var wheelName = WheelNameById(wheelId);

                // A wheel that still exists but is turned off is reported by its name, such as
                // "Wheel 4 is switched off" if that is its name.
                if (!WheelIsOn(wheelId))
                {
                    why = wheelName + " is switched off";
                    return null;
                }

                return new WheelSegment
                {
                    Kind = WheelSegment.SpinWheelKindFor(wheelId),
                    SpinWheelId = wheelId,
                    Label = part.Label.Length > 0 ? part.Label : wheelName
                };
            }

            case "sale":
                // Either a positive sale gift id or a non-blank sale gift name counts as a picked
                // sale gift.
                if (style.SaleGiftId <= 0 && string.IsNullOrWhiteSpace(style.SaleGiftName))
                {
                    why = "no sale gift picked";
                    return null;
                }

                return new WheelSegment
                {
                    Kind = "sale",
                    Label = part.Label.Length > 0 ? part.Label : SaleAutoLabel(mainGiftId, style.SaleGiftId)
                };

            default:
                // Any other prize kind uses the caller's custom segment. It is offered only if it
                // passes the same live checks as an ordinary wedge.
                return SplitPartAvailable(custom, out why) ? custom : null;
        }
    }

    private bool SplitPartAvailable(WheelSegment s, out string why)
    {
        why = "";

        switch (s.Kind)
        {
            case "rage":
                if (RageSlotAvailable(s.RageProfile))
                    return true;

                // Uses the same wording as the rage case in ResolveSplitPart, so both paths report
                // identically.
                why = s.RageProfile == 1 ? "Rage Mode is switched off" : $"Rage Mode {s.RageProfile} is switched off";
                return false;

            case "openseason":
            case "fuzzybuzzy":
            case "triggerhappy":
            {
                (TimedEventConfig Game, bool On) pick = s.Kind switch
                {
                    "openseason" => (OpenSeason, OpenSeason.Enabled && CanOpenSeason),
                    "fuzzybuzzy" => (FuzzyBuzzy, FuzzyBuzzy.Enabled && CanFuzzyBuzzy),
                    _ => (TriggerHappy, TriggerHappy.Enabled && CanTriggerHappy)
                };

                // Both the game's Enabled flag and its matching Can… property must be true.
                if (!pick.On)
                {
                    why = pick.Game.DisplayName + " is switched off";
                    return false;
                }

                // Only one wheel game runs at a time. A non-null result from WheelGameInEffect
                // blocks the start, and its value goes into the reason text.
                var running = WheelGameInEffect();

                if (running != null)
                {
                    why = pick.Game.DisplayName + " waits until " + running + " has finished";
                    return false;
                }

                return true;
            }

            case "shockbox":
            {
                if (!CanShockBox || !ShockBox.Enabled)
                {
                    why = "Shock Box is switched off";
                    return false;
                }

                // Shock Box follows the same one-game-at-a-time rule as the timed games.
                var running = WheelGameInEffect();

                if (running != null)
                {
                    why = "Shock Box waits until " + running + " has finished";
                    return false;
                }

                return true;
            }

            case "doubletrouble":
                if (!CanDoubleTrouble)
                {
                    why = "Double Trouble is switched off";
                    return false;
                }

                // Unlike the timed games and Shock Box, Double Trouble is blocked only by itself
                // already running, not by other wheel games.
                if (IsDoubleTroubleOn)
                {
                    why = "Double Trouble is already running";
                    return false;
                }

                return true;

            default:
                // Kinds with no live switch, including an unrecognised kind, are always offered.
                return true;
        }
    }

    // The automatic label for a sale: the discount of the sale gift against
    // the wheel's own gift, when both prices are known.
    private string SaleAutoLabel(int mainGiftId, int saleGiftId)
    {
        // Copying the field to a local means both lookups read the same dictionary even if the
        // field is replaced in between.
        var costs = _catalogCostById;

        if (costs.TryGetValue(mainGiftId, out var mainCost)
            && costs.TryGetValue(saleGiftId, out var saleCost)
            && saleCost < mainCost)
        {
            // Worked example: main cost 100 and sale cost 75 give 25, so the label is "25% off
            // spins". Main 1000 and sale 996 round to 0, which falls outside 1–99, so the label is
            // "Spin sale".
            var percent = (int)Math.Round((1d - (double)saleCost / mainCost) * 100d);

            if (percent >= 1 && percent <= 99)
                return $"{percent}% off spins";
        }

        return "Spin sale";
    }

    private bool IsWheelSaleGift(WheelStyleConfig style, int giftId, string giftName, string giftHash) =>
        style.IsSaleOn && GiftMatchesConfig(style.SaleGiftId, style.SaleGiftName, giftId, giftName, giftHash);

    /// <summary>
    /// The "0.#" format shows at most one decimal: 2.5 becomes "2.5 min" and 3 becomes "3 min".
    /// </summary>
    private static string SaleLength(WheelStyleConfig style) =>
        style.SaleIsUnlimited ? "until the app closes" : $"{style.SaleMinutes:0.#} min";

    // ======================= Wheel sales

    // Ticks each second while a sale runs; made on the first sale.
    private DispatcherTimer? _wheelSaleTick;

    private void StartWheelSale(WheelStyleConfig style, string wheelName, string username, string label)
    {
        // Invoke is synchronous, so the style, the timer and the status text are all changed on
        // the dispatcher thread before the feed item is added below.
        _dispatcher.Invoke(() =>
        {
            // Read before the new end time is set. Hitting a running sale again resets its end to
            // now plus SaleMinutes rather than adding time to what was left.
            var restarted = style.IsSaleOn;
            // DateTime.MaxValue marks an unlimited sale, and UpdateWheelSales checks for that
            // value.
            style.SaleEndsUtc = style.SaleIsUnlimited ? DateTime.MaxValue : DateTime.UtcNow.AddMinutes(style.SaleMinutes);
            var saleGift = SaleGiftLabel(style);
            // Refreshes the status text at once instead of waiting up to a second for the first
            // tick.
            UpdateWheelSales();

            // The timer is created once and reused. Afterwards only Start and Stop are called, so
            // the Tick handler is attached a single time.
            if (_wheelSaleTick == null)
            {
                _wheelSaleTick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _wheelSaleTick.Tick += (_, _) => UpdateWheelSales();
            }

            _wheelSaleTick.Start();

            StatusMessage = restarted
                ? $"🏷 {wheelName} — {username} hit {label} again: the sale now runs {SaleLength(style)}."
                : $"🏷 {wheelName} — {username} hit {label}! {saleGift} spins this wheel too, {SaleLength(style)}.";

            DebugLog($"[{wheelName}] Sale {(restarted ? "restarted" : "started")} by {username}: {saleGift} spins it {SaleLength(style)}.");
        });

        AddTriggerFeedItem(username, "🎡 " + wheelName + " — 🏷 " + label, SaleLength(style), 0, 0d, false);
    }

    private void EndWheelSale(WheelStyleConfig style, bool early)
    {
        // Returns early when no end time is set, so ending an already ended sale changes nothing.
        if (!style.SaleEndsUtc.HasValue)
            return;

        style.SaleEndsUtc = null;
        style.SaleStatus = "";

        // The second item of WheelOfStyle is used as the wheel name in the messages.
        var wheelName = WheelOfStyle(style).Item2;

        StatusMessage = early
            ? "🏷 " + wheelName + " — sale ended."
            : "🏷 " + wheelName + " — the sale is over; only its own gift spins it now.";

        DebugLog($"[{wheelName}] Sale {(early ? "ended by hand" : "over")}.");
    }

    private void UpdateWheelSales()
    {
        var anyOn = false;

        foreach (var style in AllWheelStyles().ToList())
        {
            if (style.SaleEndsUtc is not { } endsUtc)
                continue;

            var left = endsUtc - DateTime.UtcNow;

            // An expired sale is ended here with early false, which gives the "sale is over"
            // wording.
            if (left <= TimeSpan.Zero)
            {
                EndWheelSale(style, false);
            }
            else
            {
                anyOn = true;
                // Minutes are truncated from TotalMinutes and seconds are padded. For example,
                // 90.5 s left shows "1:30 left".
                style.SaleStatus = endsUtc == DateTime.MaxValue
                    ? "🏷 Sale on — " + SaleGiftLabel(style) + " spins this wheel too, until you end it or close the app"
                    : $"🏷 Sale on — {SaleGiftLabel(style)} spins this wheel too · {(int)left.TotalMinutes}:{left.Seconds:00} left";
            }
        }

        // The timer stops once no sale is running, and StartWheelSale starts it again.
        if (!anyOn)
            _wheelSaleTick?.Stop();
    }

    // ======================= Wheel page buttons: overlay preview

    private void PreviewWheelOverlay()
    {
        try
        {
            // The server is started, the URL properties refreshed, the page written and state
            // seeded, all before the browser is launched.
            _overlayServer.Start(OverlayServerPort);
            RaiseOverlayUrlProperties();
            WriteWheelHtml();
            SeedWheelStateIfMissing();

            // UseShellExecute hands the URL to the system's default browser.
            Process.Start(new ProcessStartInfo($"http://127.0.0.1:{OverlayServerPort}/wheel.html") { UseShellExecute = true });

            StatusMessage = "🎡 Wheel overlay opened in your browser — press Spin (no trigger) to see it. Click the page once if you want sound there (OBS doesn't need that).";
        }
        catch (Exception ex)
        {
            DebugLog("[Wheel] preview failed: " + ex.Message);
            StatusMessage = "Couldn't open the wheel overlay: " + ex.Message;
        }
    }

    // ======================= The game-show wheel (motion `gameshow`)

    // Builds the whole reveal in advance: the ring, an optional split wedge,
    // the landing wedge and, for a split, which of its three parts pays.
    private GameShowSpin PlanGameShowSpin(List<WheelSegment> segments, WheelStyleConfig style, int mainGiftId, bool forceJackpot = false)
    {
        // The capacity of one extra leaves room for a possible split wedge.
        var ring = new List<GameShowWedge>(segments.Count + 1);

        foreach (var segment in segments)
            ring.Add(new GameShowWedge(segment, false));

        WheelSegment left = null;
        WheelSegment jackpot = null;
        WheelSegment right = null;
        var splitAt = -1;

        // forceJackpot builds the split even when the style has it turned off.
        if (style.SplitEnabled || forceJackpot)
        {
            var split = ResolveSplit(style, mainGiftId, out var why);

            if (split is not { } sides)
            {
                DebugLog("[Wheel] split wedge left off: " + why + ".");
            }
            else
            {
                (left, jackpot, right) = sides;
                // SplitPosition is 1-based and clamped to the end of the ring; a value of 0 or
                // less lets PickSplitGap choose. On a 5-wedge ring, position 3 inserts at index 2
                // and position 9 inserts at index 5, the end.
                splitAt = style.SplitPosition > 0 ? Math.Min(style.SplitPosition - 1, ring.Count) : PickSplitGap(ring);
                ring.Insert(splitAt, new GameShowWedge(jackpot, true));
            }
        }

        // A forced jackpot lands on the split only when one was actually inserted. Otherwise every
        // wedge, the split included, is equally likely.
        var landed = forceJackpot && splitAt >= 0 ? splitAt : Random.Shared.Next(ring.Count);
        // Part values: 0 is left, 1 is the centre jackpot, 2 is right, and -1 means an ordinary
        // wedge. A random landing on the split gives each part a one-in-three chance.
        var part = ring[landed].IsSplit ? (forceJackpot ? 1 : Random.Shared.Next(3)) : -1;

        var landedSegment = part switch
        {
            1 => jackpot,
            0 => left,
            2 => right,
            _ => ring[landed].Segment
        };

        // SpinSeconds is converted to whole milliseconds, so 4.25 s becomes 4250. The position
        // value comes from NextDouble and lies in [0, 1).
        return new GameShowSpin(ring, landed, part, Random.Shared.NextDouble(), landedSegment, left, jackpot, right,
            (int)Math.Round(style.SpinSeconds * 1000d));
    }

    // Prefers a gap whose neighbours are both ordinary wedges.
    private static int PickSplitGap(List<GameShowWedge> ring)
    {
        var count = ring.Count;

        // On an empty ring the split goes at index 0.
        if (count == 0)
            return 0;

        var gaps = new List<int>();

        for (var i = 0; i < count; i++)
        {
            // Gap i lies between wedge i and the wedge before it, wrapping around the ring. On 4
            // wedges, gap 0 lies between wedges 3 and 0.
            if (!IsSpecialSegment(ring[(i - 1 + count) % count].Segment) && !IsSpecialSegment(ring[i].Segment))
                gaps.Add(i);
        }

        // If every gap touches a special wedge, one of count + 1 insertion points is picked at
        // random, the end included.
        return gaps.Count > 0 ? gaps[Random.Shared.Next(gaps.Count)] : Random.Shared.Next(count + 1);
    }

    private static string GameShowLabel(WheelSegment s)
    {
        // Falls back to DisplaySummary when the label is blank. It then strips symbol, surrogate
        // and modifier characters, the variation selector and the zero-width joiner, so emoji do
        // not reach the overlay label.
        var label = Regex.Replace(string.IsNullOrWhiteSpace(s.Label) ? s.DisplaySummary : s.Label, "[\\p{So}\\p{Cs}\\p{Sk}\uFE0F\u200D]", "").Trim();

        // If nothing is left after stripping, the segment kind itself is shown.
        if (label.Length == 0)
            label = s.Kind;

        // For example, a jumpscare labelled "Boo" becomes "Boo scare", while "Big Scare" is left
        // as it is.
        if (s.Kind == "jumpscare" && label.IndexOf("scare", StringComparison.OrdinalIgnoreCase) < 0)
            label += " scare";

        return label;
    }

    private static Dictionary<string, object> GameShowSlice(WheelSegment s) => new()
    {
        ["label"] = GameShowLabel(s),
        ["color"] = string.IsNullOrWhiteSpace(s.Color) ? "" : s.Color,
        ["kind"] = s.Kind
    };

    private void WriteGameShowState(string stateFile, string title, string user, GameShowSpin spin, WheelStyleConfig style, long id)
    {
        // The sale block stays null and is serialised as null when no sale runs.
        object sale = null;

        if (style.IsSaleOn)
        {
            // The three split parts are checked in jackpot, left, right order, and the first sale
            // part labels the banner.
            var saleSegment = new[] { spin.Jackpot, spin.Left, spin.Right }.FirstOrDefault(x => x?.Kind == "sale");

            sale = new
            {
                label = saleSegment == null ? "Spin sale" : GameShowLabel(saleSegment),
                note = (string.IsNullOrWhiteSpace(style.SaleGiftName) ? "sale gift" : style.SaleGiftName) + " spins too"
            };
        }

        // File work runs off the calling thread. The method returns before the write completes,
        // and failures only reach the debug log.
        Task.Run(() =>
        {
            try
            {
                var folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                // The page HTML is rewritten on each spin, before the state file.
                File.WriteAllText(Path.Combine(folder, "wheel.html"), BuildWheelHtml());

                var slices = spin.Ring.Select(w =>
                {
                    if (!w.IsSplit)
                        return GameShowSlice(w.Segment);

                    // For a split wedge, the side parts fall back to style.SplitSides when the
                    // spin has no left part, and the right part falls back to the sides. The
                    // centre is always the jackpot wedge.
                    var sides = spin.Left ?? style.SplitSides;
                    var slice = GameShowSlice(sides);

                    slice["split"] = new Dictionary<string, object>
                    {
                        ["sides"] = GameShowSlice(sides),
                        ["right"] = GameShowSlice(spin.Right ?? sides),
                        ["center"] = GameShowSlice(w.Segment)
                    };

                    return slice;
                }).ToArray();

                // pos is rounded to 4 decimals. ts is Unix milliseconds in UTC, while time is
                // local clock text.
                var state = new
                {
                    id,
                    version = WheelTemplateVersion,
                    motion = "gameshow",
                    landed = spin.Landed,
                    part = spin.Part,
                    pos = Math.Round(spin.Pos, 4),
                    user,
                    ring = slices,
                    title,
                    spinMs = spin.SpinMs,
                    splitWidth = style.SplitWidth,
                    sound = style.Sound,
                    volume = style.SoundVolume,
                    sale,
                    ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    time = DateTime.Now.ToString("HH:mm:ss")
                };

                WriteOverlayStateAtomic(Path.Combine(folder, stateFile), JsonSerializer.Serialize(state));
            }
            catch (Exception ex)
            {
                DebugLog("[" + title + "] game show overlay write failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Returns an empty string unless the spin landed on the jackpot part.
    /// </summary>
    private static string GameShowPartNote(GameShowSpin spin) => spin.IsJackpot ? " (JACKPOT)" : "";
}
