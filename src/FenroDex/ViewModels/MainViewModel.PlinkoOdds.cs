/*
 * Backs the Plinko feature of the main view model: it turns the active board preset and the
 * Settings caps into the odds, slot, warning and jackpot texts the Plinko page binds to, decides
 * whether an incoming gift starts a Plinko round, and forwards real and dry-run requests to
 * `_plinkoRunner`. A background loop ticks the runner, writes the overlay state JSON when
 * `_plinkoDirty` is set or a gap timer runs out, and asks for UI refreshes. Because that loop
 * continues on pool threads after `ConfigureAwait(false)`, every UI update from the loop, from
 * gift triggers and from cancelling goes through `_dispatcher.BeginInvoke`. `CancelAllPlinko` and
 * the write path share `_plinkoDirty` and `_plinkoCancelledAtWall`.
 */
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.Plinko;
using FenroDex.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using System.Windows.Threading;
using FenroDex;

namespace FenroDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        // Diamond price per gift id, swapped whole when the gift catalog is rebuilt.
        private Dictionary<int, int> _catalogCostById = new();

        private string _plinkoGoldOddsNote = string.Empty;
        // Wall-clock ms of the last Cancel all, so the overlay can mark what it cancelled.
        private long _plinkoCancelledAtWall;
        /// <summary>
        /// Incremented with Interlocked on each state write and passed to the overlay state, so
        /// every written snapshot carries a larger id than the one before.
        /// </summary>
        private long _plinkoWriteId;

        /// <summary>
        /// Like `PlinkoJackpotRows`, cleared and rebuilt from scratch on every
        /// `RecomputePlinkoOdds`.
        /// </summary>
        public ObservableCollection<PlinkoBallExample> PlinkoBallExamples { get; } = new();
        public ObservableCollection<PlinkoJackpotBandRow> PlinkoJackpotRows { get; } = new();

        /// Refreshes the Plinko page's odds, slot table, jackpot bands and notes from the active
        /// preset and the caps from Settings.
        private void RecomputePlinkoOdds()
        {
            // Reads the preset once so every text below comes from the same board, even if the
            // active preset changes while this runs.
            var preset = PlinkoActivePreset;
            var caps = new PlinkoCaps(MaxIntensityAllowed, MaxDurationAllowedSeconds);
            var host = new PlinkoHost(this);

            var warnings = new List<string>();
            // `jackpot` is the board's own natural chance. The per-type chances follow the
            // configured jackpot odds, so the two differ whenever `Jackpot.OneIn` is set.
            double jackpot = PlinkoOdds.NaturalJackpotChance(preset);
            double standardJackpot = PlinkoOdds.JackpotChance(preset, "standard");
            double goldJackpot = PlinkoOdds.JackpotChance(preset, "gold");
            // Three wordings: `OneIn` of 0 means the board's own odds, the default value means
            // fixed odds, and any other value is a user setting, shown next to the natural figure.
            PlinkoGoldOddsNote = jackpot <= 0
                ? "No slot on this board is a jackpot."
                : $"Every ball can win the jackpot. Each ball: {PlinkoOdds.OneIn(standardJackpot)}" +
                    (preset.Jackpot.OneIn == 0 ? " (the board's own odds)"
                     : preset.Jackpot.OneIn == PlinkoDefaults.JackpotOneIn ? " (fixed, so a gift's jackpot chance is about the same as a wheel spin's)"
                     : $" (set by you; the board alone gives {PlinkoOdds.OneIn(jackpot)})") +
                    $". Gold balls are lucky: {PlinkoOdds.OneIn(goldJackpot)}. " +
                    $"Spark balls: {PlinkoOdds.OneIn(PlinkoOdds.JackpotChance(preset, "spark"))}, and the half it splits off {PlinkoOdds.OneIn(jackpot)}.";
            // The gold figure here is the natural chance times `LuckyMultiplier`, clamped to 0.9.
            // For example, 1/200 × 5 gives 1 in 40, while 0.5 × 3 would give 1.5 and is cut to
            // 0.9.
            PlinkoBoardOddsText = jackpot <= 0
                ? "No jackpot slot on this board."
                : $"This board ({preset.Rows} rows): {PlinkoOdds.OneIn(jackpot)} per ball. Gold (lucky) balls: {PlinkoOdds.OneIn(Math.Min(0.9, jackpot * preset.Jackpot.LuckyMultiplier))}.";
            // Rewrites the existing rows in place. `row.Index` must be a valid index into
            // `preset.Slots`.
            foreach (PlinkoSlotRow row in PlinkoSlotRows)
            {
                int i = row.Index;
                PlinkoSlot slot = preset.Slots[i];
                // On mirrored boards the chance is labelled "each" except for the middle slot,
                // where i equals Rows − i (slot 4 on an 8-row board).
                bool per = preset.MirrorSlots && i != preset.Rows - i;
                double chance = PlinkoOdds.SlotProbability(preset, i, "standard");
                row.ChanceText = PlinkoOdds.Pct(chance, 2) + (per ? " each" : "");
                row.GoldChanceText = slot.IsJackpot
                    ? "gold " + PlinkoOdds.Pct(PlinkoOdds.SlotProbability(preset, i, "gold"), 3) + (per ? " each" : "")
                    : "";

                // Jackpot slots take their payout from `SlotAt(i)` rather than `Slots[i]`, and
                // pass the jackpot flag.
                PlinkoOutcome payout = PlinkoOutcomes.FromSlot(slot.IsJackpot ? preset.SlotAt(i) : slot, i, slot.IsJackpot);
                string firesAs = PlinkoOutcomes.FiresAs(payout, caps, host.RageSpec);
                // Null means the outcome can run now; otherwise it is the reason the outcome is
                // off.
                string unavailable = host.Unavailable(payout);
                if (slot.IsJackpot)
                {
                    string prize = preset.Jackpot.Prize;
                    firesAs = prize == "random"
                        ? "Jackpot: Random (see Jackpot below)"
                        : $"Jackpot: {firesAs}";
                }
                // The fallback wording depends on the slot: a Rage jackpot pays a bonus round, any
                // other jackpot pays a near miss, and a plain slot lands Held.
                if (unavailable != null)
                    firesAs += " — off: " + unavailable + (slot.IsJackpot
                        ? (payout.Kind == PlinkoOutcomeKind.Rage ? " (pays a bonus round instead)" : " (pays a near miss)")
                        : " (lands Held)");
                row.FiresAsText = firesAs;

                string warn = "";
                switch (payout.Kind)
                {
                    case PlinkoOutcomeKind.Shock:
                    case PlinkoOutcomeKind.Vibrate:
                    case PlinkoOutcomeKind.Beep:
                    {
                        // A beep asks 0% intensity, so only its duration can go over the caps. The
                        // 1e-9 tolerance stops a duration equal to the cap from counting as over
                        // it through floating-point error.
                        int asked = payout.Kind == PlinkoOutcomeKind.Beep ? 0 : payout.Intensity;
                        if (asked > caps.MaxIntensity || payout.DurationSeconds > caps.MaxSeconds + 1e-9)
                        {
                            // Gives the clipped intensity and duration that are actually sent, so
                            // the warning can show both the asked and the sent values.
                            var (sentIntensity, sentDuration) = PlinkoOutcomes.Sent(payout, caps);
                            string clipped = $"Asks {asked}% · {PlinkoOutcomes.Fmt(payout.DurationSeconds)}, above your caps: fires as {sentIntensity}% · {PlinkoOutcomes.Fmt(sentDuration)}, and the board shows that.";
                            warn = clipped;
                            warnings.Add("Slot " + row.SlotText + " " + clipped);
                        }
                        break;
                    }
                    case PlinkoOutcomeKind.Rage:
                    {
                        // For Rage, only the peak is compared with the cap; the text states that
                        // the profile still runs for its full duration.
                        PlinkoRageSpec? profile = host.RageSpec(payout.RageProfile);
                        if (profile is not null && profile.Peak > caps.MaxIntensity)
                        {
                            warn = $"Rage peak {profile.Peak}% runs at {caps.MaxIntensity}% (your intensity cap, same as on the Rage Mode page), for its full {PlinkoOutcomes.Fmt(profile.DurationSeconds)}.";
                        }
                        break;
                    }
                }
                row.WarningText = warn;
            }
            // Only shock, vibrate and beep clipping reaches this page-wide list; Rage warnings
            // stay on their row.
            PlinkoWarningText = string.Join("\n", warnings);

            // Summaries for standard and gold balls; the gold one is used only for its jackpot
            // chance.
            var summary = PlinkoOdds.Summarise(preset, caps, "standard");
            var gold = PlinkoOdds.Summarise(preset, caps, "gold");
            PlinkoSummaryText = $"Standard ball: shocks {PlinkoOdds.OneIn(summary.ShockChance)} ({PlinkoOdds.Pct(summary.ShockChance, 2)}){(summary.ShockChance > 0 ? $", average {summary.MeanIntensity:0.0}% · {summary.MeanSeconds:0.00} s as sent, {summary.ShockSecondsPerBall:0.000} s of shock per ball" : "")} · no device {PlinkoOdds.Pct(summary.NonDeviceChance, 2)}" +
                (gold.JackpotChance > 0
                    ? $" · jackpot {PlinkoOdds.OneIn(summary.JackpotChance)} per ball, {PlinkoOdds.OneIn(gold.JackpotChance)} for a gold ball"
                    : " · no jackpot slot on this board");
            PlinkoCapsText = $"Your caps (Settings): {MaxIntensityAllowed}% · {PlinkoOutcomes.Fmt(MaxDurationAllowedSeconds)}. They cap Plinko's shocks and vibrates. A Rage jackpot runs exactly as set on its Rage Mode page.";

            PlinkoJackpotRows.Clear();
            // The first jackpot slot from the left, or −1 when the board has none. That −1 drives
            // every "no jackpot" branch below.
            int jackpotSlot = Enumerable.Range(0, preset.Rows + 1).FirstOrDefault(k => preset.SlotAt(k).IsJackpot, -1);
            // The land rate uses the standard-ball chance, whichever slot is the jackpot.
            double landRate = jackpotSlot < 0 ? 0 : standardJackpot;
            PlinkoOutcome? jackpotPayout = jackpotSlot < 0 ? null : PlinkoOutcomes.FromSlot(preset.SlotAt(jackpotSlot), jackpotSlot, true);
            // The prize counts as on only when a jackpot exists and the host reports no reason it
            // is off.
            bool prizeOn = jackpotPayout is not null && host.Unavailable(jackpotPayout) is null;
            // Input for the `FitRate` simulation: the board, pacing, limits, exposure, caps and
            // Rage lookup as set now.
            var limitsProbe = new PlinkoPlanInput { Preset = preset, Pacing = Plinko.Pacing, Limits = Plinko.Limits, Exposure = ExposureLimits, Caps = caps, Rage = host.RageSpec };
            PlinkoBallExamples.Clear();
            // One example line per configured diamond total, showing the balls that total buys.
            foreach (var (total, sent) in PlinkoExampleTotals)
                PlinkoBallExamples.Add(new PlinkoBallExample { Sent = sent, Gets = Plinko.Balls.Describe(total) });
            foreach (var (total, _) in PlinkoExampleTotals)
            {
                // `band` maps ball type to ball count for this total; `balls` is their sum.
                var band = Plinko.Balls.MixFor(total);
                int balls = band.Values.Sum();
                // At least one ball in this band wins, chanced with the odds you set.
                double none = 1.0;
                foreach (var kv in band)
                {
                    double won = PlinkoOdds.JackpotChance(preset, kv.Key);
                    none *= Math.Pow(1.0 - won, kv.Value);
                    // A spark ball also splits off a half that rolls at the board's own odds.
                    if (string.Equals(kv.Key, "spark", StringComparison.OrdinalIgnoreCase))
                        none *= Math.Pow(1.0 - jackpot, kv.Value);
                }
                double roundChance = 1.0 - none;
                // `pays` is the share of simulated rounds whose limits had room for the jackpot:
                // 300 rounds with a fixed seed, so the figure is repeatable. With the queue on, it
                // is 1.
                double pays = balls == 0 || landRate == 0 ? 0
                    : Plinko.Pacing.QueueEffects ? 1 // with the queue on a jackpot that lands always pays
                    : PlinkoAward.FitRate(limitsProbe, band, 300, 4242u, prizeOn);
                // "Awarded" is the round chance times `pays`. Rows with no balls or no jackpot
                // show a dash.
                PlinkoJackpotRows.Add(new PlinkoJackpotBandRow
                {
                    Band = $"{total:#,0} diamond{(total == 1 ? "" : "s")}",
                    Eligible = balls.ToString(),
                    Land = balls == 0 || landRate == 0 ? "—" : PlinkoOdds.OneIn(landRate),
                    RoundChance = balls == 0 || landRate == 0 ? "—" : PlinkoOdds.OneIn(roundChance),
                    Award = balls == 0 || landRate == 0 ? "—"
                        : prizeOn ? PlinkoOdds.OneIn(roundChance * pays) + (Plinko.Pacing.QueueEffects ? "" : $" ({pays:P0} fit the round)")
                        : "never (prize off)",
                });
            }
            {
                double natural = PlinkoOdds.NaturalJackpotChance(preset);
                // The prize sentence is built separately by `PlinkoPrizeNote` from the same host.
                PlinkoJackpotPrizeNote = MainViewModel.PlinkoPrizeNote(preset, host);
                // Reuses the three `OneIn` cases from the gold note. The repeat-window sentence
                // appears only when the jackpot payout is device-heavy or the prize is random.
                PlinkoJackpotNote = jackpotSlot < 0
                        ? "No slot on this board is a jackpot."
                        : (preset.Jackpot.OneIn == 0
                            ? $"The jackpot uses the board's own odds: {PlinkoOdds.OneIn(natural)} per ball, exactly like a real board. "
                            : preset.Jackpot.OneIn == PlinkoDefaults.JackpotOneIn
                                ? $"The jackpot is fixed at 1 in {preset.Jackpot.OneIn:N0} per standard ball (gold balls {preset.Jackpot.LuckyMultiplier}× luckier, spark balls {preset.Jackpot.SparkMultiplier}×), so a Hammer's worth of gifts has about the same jackpot chance as one wheel spin. "
                                : $"You set 1 in {preset.Jackpot.OneIn} per ball (the board alone gives {PlinkoOdds.OneIn(natural)}). ") +
                            (jackpotPayout is not null && (PlinkoOutcomes.IsDeviceHeavy(jackpotPayout) || preset.Jackpot.Prize == "random")
                                ? $"A Rage jackpot pays at most once every {preset.Jackpot.RepeatWindowSeconds / 60.0:0.#} min; inside that window it pays a bonus round instead. "
                                : "") +
                            (Plinko.Pacing.QueueEffects
                                ? "With the queue on (Safety tab), a jackpot that lands always pays; if the device is busy it waits its turn."
                                : "\"Awarded\" also needs the round's limits to have room when the ball lands, estimated from 300 seeded rounds (the repeat window is not in that estimate).");
                // With slow motion on, balls beside a jackpot slot are slowed too; say how many are
                // slowed and how often a slowed ball is a jackpot.
                if (jackpotSlot >= 0 && preset.Jackpot.SlowMotion)
                {
                    // `landTotal` sums the chances of the jackpot slots. Each non-jackpot slot
                    // next to a jackpot adds its chance times `TeaseChance`, counted once even
                    // with a jackpot on both sides. For example, 0.01 landing plus 0.04 in
                    // neighbours at a 0.25 tease chance gives 2% slowed, and half of those are
                    // jackpots.
                    double landTotal = 0, slowedTotal = 0;
                    for (int k = 0; k <= preset.Rows; k++)
                    {
                        double p = PlinkoOdds.SlotProbability(preset, k, "standard");
                        if (preset.SlotAt(k).IsJackpot) landTotal += p;
                        else if ((k > 0 && preset.SlotAt(k - 1).IsJackpot) || (k < preset.Rows && preset.SlotAt(k + 1).IsJackpot)) slowedTotal += p * preset.Jackpot.TeaseChance;
                    }
                    // `Math.Max` keeps the division defined when both totals are zero.
                    PlinkoJackpotNote += $" Slow motion: {PlinkoOdds.Pct(landTotal + slowedTotal, 2)} of balls; a slowed ball is a jackpot {PlinkoOdds.Pct(landTotal / Math.Max(1e-12, landTotal + slowedTotal), 0)} of the time.";
                }
            }
        }

        /// Names what a board's jackpot pays right now, for the sentence under the Prize box.
        private static string PlinkoPrizeNote(PlinkoPreset preset, PlinkoHost host)
        {
            // Appended to the sentences for a random prize and for a prize that is on, but not to
            // the "can't run" sentences.
            const string Tail = " During a game, jackpots wait: they pay once time is up and every other payout has finished, one after another in the order they were won.";
            if (preset.Jackpot.Prize == "random")
            {
                // Splits the fixed prizes into those the host can run now and those switched off,
                // by whether `Unavailable` returns a reason.
                var possible = PlinkoJackpotPrizes.Fixed.Where(x => host.Unavailable(JackpotPrizeOutcome(x)) is null).Select(PlinkoJackpotPrizes.Name).ToList();
                var off = PlinkoJackpotPrizes.Fixed.Where(x => host.Unavailable(JackpotPrizeOutcome(x)) is not null).Select(PlinkoJackpotPrizes.Name).ToList();
                // With nothing switched on, the random prize falls back to a bonus round.
                return (possible.Count == 0
                        ? "Random: nothing is switched on right now, so a jackpot pays a bonus round."
                        : "Random picks one per drop, all equally likely, from: " + string.Join(", ", possible) + ".")
                    + (off.Count > 0 ? " Left out while switched off: " + string.Join(", ", off) + "." : "")
                    + " A game that is already running is left out until it ends, and Rage is left out within 5 minutes of the last Rage jackpot. "
                    + "The board shows \"mystery\" until a ball lands." + Tail;
            }
            // For a named prize, the sentence depends on whether the host can run it and, if not,
            // on whether it is Rage.
            var named = JackpotPrizeOutcome(preset.Jackpot.Prize);
            string why = host.Unavailable(named);          // null when the prize is switched on
            string name = PlinkoJackpotPrizes.Name(preset.Jackpot.Prize);
            if (why == null)
                return $"Every jackpot pays {name}, exactly as it is set up on its own page.{Tail}";
            return named.Kind == PlinkoOutcomeKind.Rage
                ? $"{name} can't run right now ({why}), so a jackpot pays a bonus round instead."
                : $"{name} can't run right now ({why}), so a jackpot pays a near miss.";
        }

        public string PlinkoGoldOddsNote { get => _plinkoGoldOddsNote; private set => SetField(ref _plinkoGoldOddsNote, value); }
        /// <summary>
        /// Checks are ordered: Plinko must be enabled and allowed. A timed game also needs an open
        /// bet window. Then the trigger mode decides: "every" accepts all gifts, "anygift" applies
        /// a price floor, and any other mode matches the configured gift list.
        /// </summary>
        private bool IsPlinkoGift(int giftId, string giftName, string giftHash, int unitDiamonds, GiftMappingRule? mapping)
        {
            if (!Plinko.Enabled || !CanPlinko) return false;
            if (Plinko.Game.IsTimed)
            {
                // The runner is read once into a local so the null check and the `AcceptingBets`
                // read see the same object.
                var acceptingRun = _plinkoRunner; // local copy: the loop clears the field on its own thread
                if (acceptingRun is null || !acceptingRun.AcceptingBets) return false; // outside the bet window a gift is not a Plinko gift
            }
            PlinkoTriggers trigger = Plinko.Triggers;
            if (trigger.Mode == "every") return true;
            if (trigger.Mode == "anygift")
            {
                if (trigger.SkipMappedGifts && mapping is not null && mapping.IsEnabled) return false;
                // When the gift carried no price and the catalog has none, the price is 0, so it
                // passes only if `MinDiamonds` is 0 or less.
                int price = unitDiamonds > 0 ? unitDiamonds : (_catalogCostById.TryGetValue(giftId, out int d) ? d : 0);
                return price >= trigger.MinDiamonds;
            }
            return trigger.Gifts.Any(g => GiftMatchesConfig(g.GiftId, g.GiftName, giftId, giftName, giftHash));
        }

        private void TriggerPlinko(string username, int giftId, string giftName, int unitDiamonds, int count, string eventKey)
        {
            if (_plinkoRunner is null) return; // never materialised (design time); nothing to decline
            // Here an unknown price falls back to 1 diamond, unlike the 0 in `IsPlinkoGift`.
            // `Math.Max` also keeps the price and count at least 1.
            int price = unitDiamonds > 0 ? unitDiamonds :
                (_catalogCostById.TryGetValue(giftId, out int d) ? d : 1); // catalog cost if the wire carried none; else 1 diamond
            var res = _plinkoRunner.Request(new PlinkoRoundRequest
            {
                EventKey = eventKey ?? string.Empty, Viewer = username, GiftId = giftId, GiftName = giftName,
                UnitDiamonds = Math.Max(1, price), Count = Math.Max(1, count)
            });
            // BeginInvoke, not Invoke: the UI update must not block the caller.
            DebugLog("[Plinko] " + res.Message);
            // The status update is queued on the UI thread; the caller returns without waiting for
            // it.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                StatusMessage = "🟡 PLINKO — " + res.Message;
                PlinkoStatusLine = res.Message;
            }));
        }


        // Test buttons: dry runs reach the board and the overlay, never a device.
        private void TestPlinkoDrop(string type)
        {
            // Unknown types fall back to "standard". The label capitalises the first letter, so
            // "gold" becomes "Gold ball".
            string t = PlinkoBallTypes.IsKnown(type) ? type.ToLowerInvariant() : "standard";
            DryRequest("You (test)", char.ToUpperInvariant(t[0]) + t[1..] + " ball", new Dictionary<string, int> { [t] = 1 });
        }

        private void TestPlinkoGift(string which)
        {
            // Test prices in diamonds: Doughnut 30, Confetti 100, Galaxy 1000, Lion 29,999.
            var (gift, price, count) = (which ?? "").ToLowerInvariant() switch
            {
                "doughnut" => ("Doughnut", 30, 1),
                "confetti" => ("Confetti", 100, 1),
                "galaxy" => ("Galaxy", 1000, 1),
                "lion" => ("Lion", 29999, 1),
                "lion5" => ("Lion", 29999, 5),
                _ => ("Rose", 1, 1),
            };
            if (_plinkoRunner is null) return;
            // The mix is trimmed to `MaxBallsPerRound`. For example, "lion5" asks for 149,995
            // diamonds' worth of balls, which the trim can cut down.
            var mix = PlinkoMix.Trim(Plinko.Balls.MixFor((long)price * count), Plinko.Pacing.MaxBallsPerRound);
            var res = _plinkoRunner.Request(new PlinkoRoundRequest
            {
                Viewer = "You (test)", GiftName = gift, UnitDiamonds = price, Count = count,
                Dry = true, Mix = mix.Counts,
            });
            ReportDry(res);
        }

        /// Drops one test ball straight onto a jackpot slot, picked at random when the board has
        /// several.
        private void PreviewPlinkoJackpot()
        {
            var preset = PlinkoActivePreset;
            // Lists every jackpot slot index from 0 to Rows.
            var jackpots = Enumerable.Range(0, preset.Rows + 1).Where(k => preset.SlotAt(k).IsJackpot).ToList();
            if (jackpots.Count == 0) { StatusMessage = "🟡 This board has no jackpot slot."; return; }
            int j = jackpots[Random.Shared.Next(jackpots.Count)];
            // A single standard ball with `ForceSlot` lands on the chosen jackpot slot as a dry
            // run.
            var res = _plinkoRunner.Request(new PlinkoRoundRequest
            {
                Viewer = "You (test)", GiftName = "Jackpot preview",
                Dry = true, Mix = new Dictionary<string, int> { ["standard"] = 1 }, ForceSlot = j,
            });
            ReportDry(res);
        }

        private void TestPlinkoDropRound()
        {
            if (_plinkoRunner is null) return;
            int max = Plinko.Pacing.MaxBallsPerRound;
            // Builds a bet whose mix is that player's own trimmed mix for price × count.
            PlinkoBet Bet(string who, string gift, int price, int n)
                => new() { Viewer = who, GiftName = gift, UnitDiamonds = price, Count = n, Diamonds = (long)price * n, Mix = PlinkoMix.Trim(Plinko.Balls.MixFor((long)price * n), max).Counts };
            // Three test players: 3 Roses (3 diamonds), one Doughnut (30) and one Confetti (100).
            var bets = new List<PlinkoBet> { Bet("Ava (test)", "Rose", 1, 3), Bet("Ben (test)", "Doughnut", 30, 1), Bet("Cleo (test)", "Confetti", 100, 1) };
            // Merges the players' mixes into one round mix; ball-type keys compare
            // case-insensitively, so "Gold" and "gold" add together.
            var mix = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in bets) foreach (var kv in b.Mix)
                    mix[kv.Key] = mix.TryGetValue(kv.Key, out int c) ? c + kv.Value : kv.Value;
            var res = _plinkoRunner.Request(new PlinkoRoundRequest
            {
                Viewer = "3 players (test)", GiftName = "Test drop",
                Dry = true, Mix = mix, Bets = bets,
            });
            ReportDry(res);
        }

        private void DryRequest(string who, string what, Dictionary<string, int> mix)
        {
            if (_plinkoRunner is null) return;
            ReportDry(_plinkoRunner.Request(new PlinkoRoundRequest
            {
                Viewer = who, GiftName = what, Dry = true, Mix = mix,
            }));
        }

        /// <summary>
        /// Refreshes the overlay server and rewrites the overlay page before reporting, so the
        /// board shows the dry run. A declined request shows its message unchanged.
        /// </summary>
        private void ReportDry(PlinkoRequestResult res)
        {
            UpdateOverlayServer();
            WritePlinkoHtml();
            PlinkoStatusLine = res.Accepted ? res.Message + " Dry run: nothing reaches a device." : res.Message;
            StatusMessage = "🟡 PLINKO (test) — " + PlinkoStatusLine;
        }

        /// Cancels every Plinko effect and waiting gift, and reports what was stopped.
        public void CancelAllPlinko(string reason)
        {
            if (_plinkoRunner is null) return;
            // Records the wall-clock time and marks the state dirty, so the loop's next write
            // carries the cancel mark to the overlay.
            var res = _plinkoRunner.CancelAll(reason);
            _plinkoCancelledAtWall = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _plinkoDirty = true;
            // Counts are pluralised, and the gift and dry-round parts appear only when they apply.
            string msg = $"Cancelled {res.Effects} effect{(res.Effects == 1 ? "" : "s")}" +
                (res.Gifts > 0 ? $" and {res.Gifts} waiting gift{(res.Gifts == 1 ? "" : "s")} ({res.Balls} balls)" : "") +
                (res.DryRound ? ". The dry-run round on the board is cancelled too; its balls land showing Cancelled" : "") +
                ". Stop sent to USB, OpenShock and TENS where connected; the PiShock broker has no stop command, so an effect already on the device runs out (at most your duration cap).";
            DebugLog("[Plinko] Cancel all: " + msg);
            _dispatcher.BeginInvoke(new Action(() =>
            {
                PlinkoStatusLine = msg;
                StatusMessage = "🟡 PLINKO — " + msg;
            }));
        }

        private async System.Threading.Tasks.Task PlinkoLoopAsync(System.Threading.CancellationToken ct)
        {
            // The loop ticks every 25 ms. The UI refresh is throttled to 120 ms after writes, 250
            // ms while busy, and 1000 ms while the page is open.
            const int RefreshIntervalMs = 120, GapCheckMs = 2000, TickMs = 25;
            long lastWrite = 0, lastUi = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    _plinkoRunner?.Tick();
                    long now = Environment.TickCount64;
                    // True only when a runner exists and is not idle.
                    bool busy = _plinkoRunner is { IsIdle: false };
                    // Keep writing the state while effects run, even with Plinko switched off, so the
                    // overlay does not freeze mid-effect.
                    if (Plinko.Enabled || busy)
                    {
                        // Writes when dirty and at least 60 ms have passed since the last write,
                        // or after a 2-second gap as a heartbeat even if nothing changed.
                        if ((_plinkoDirty && now - lastWrite >= 60) || now - lastWrite > GapCheckMs)
                        {
                            _plinkoDirty = false;
                            WritePlinkoState();
                            lastWrite = now;
                            if (now - lastUi >= RefreshIntervalMs)
                            {
                                lastUi = now;
                                _dispatcher.BeginInvoke(new Action(RefreshPlinkoLive));
                            }
                        }
                        else if (busy && now - lastUi >= 250)
                        {
                            lastUi = now;
                            _dispatcher.BeginInvoke(new Action(RefreshPlinkoLive)); // live readout while effects run
                        }
                    }
                    // Runs whether or not Plinko is enabled, and shares `lastUi` with the
                    // refreshes above.
                    if (IsPlinkoPage && now - lastUi >= 1000)
                    {
                        lastUi = now;
                        _dispatcher.BeginInvoke(new Action(RefreshPlinkoLive)); // ball readout while the page is open
                    }
                }
                catch (Exception ex) { DebugLog("[Plinko] loop: " + ex.Message); }
                // Cancelling the token during the delay ends the loop through the catch.
                try { await System.Threading.Tasks.Task.Delay(TickMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        private void WritePlinkoState()
        {
            if (_plinkoRunner is null) return;
            try
            {
                var caps = new PlinkoCaps(MaxIntensityAllowed, MaxDurationAllowedSeconds);
                // Passes the enabled-and-allowed flag, "panic" while PiShock triggers are
                // disabled, and the last cancel time.
                var json = PlinkoOverlayState.Build(_plinkoRunner, Plinko, caps, 6,
                    System.Threading.Interlocked.Increment(ref _plinkoWriteId), PlinkoWallOffset,
                    Plinko.Enabled && CanPlinko,
                    DisablePiShockTriggers ? "panic" : null,
                    _plinkoCancelledAtWall);
                string folder = GetOverlayFolder();
                // Creates the folder if it is missing before each write; a failed write is logged
                // and skipped.
                Directory.CreateDirectory(folder);
                WriteOverlayStateAtomic(Path.Combine(folder, "plinko-state.json"), JsonSerializer.Serialize(json));
            }
            catch (Exception ex) { DebugLog("[Plinko] state write failed: " + ex.Message); }
        }


        /// Writes the Plinko overlay page into the overlay folder.
        private void WritePlinkoHtml()
        {
            try
            {
                string folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                // Overwrites plinko.html with the freshly built page each time.
                File.WriteAllText(Path.Combine(folder, "plinko.html"), BuildPlinkoHtml());
            }
            catch (Exception ex) { DebugLog("[Plinko] overlay html write failed: " + ex.Message); }
        }

    }
}
