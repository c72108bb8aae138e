/*
 * Runs the battle twist for one TikTok battle. ActivateTwist takes an agreed roll, resets the
 * per-battle fields and times the twist. It times it from the local tracker, then the partner's
 * timing, then a five-minute estimate, and starts whatever the twist needs at once. While the
 * battle runs, the hooks for lead changes, gifts, chat, shocks and TENS presses check the live
 * twist through TwistIs and either queue local effects or send commands over the partner link.
 * RetimeTwist follows the battle's real end once it is known. OnBattleEnded reports the result and
 * pays the twist off in FinishTwistAtBattleEnd; Winner's Revenge pays only when
 * OnBattleResultAgreed arrives.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.BattleTwists;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // === battle twist state ===

    private BattleTwistSettings _bt = new();
    /// <summary>
    /// Its Current snapshot times non-simulated twists in TimeTwist and supplies the bonus-round
    /// flag that FrenzyActiveNow reads.
    /// </summary>
    private readonly Services.BattleTwists.BattleTracker _battleTracker = new();
    /// <summary>
    /// Latest snapshot handed to the lead and fell-behind hooks. Simulated timing, the swap clock
    /// and the opponent fallback in SwapPartnerName read it, and OnBattleEnded passes it on to the
    /// pass grant.
    /// </summary>
    private Services.BattleTwists.BattleSnapshot? _lastBattleSnap;
    private Services.BattleTwists.BattleLinkState _linkState = Services.BattleTwists.BattleLinkState.Empty;
    private Services.BattleTwists.BattleLinkClient? _battleLink;
    /// <summary>
    /// Lets OnBattleEnded report the result over the relay; it is cleared on every battle end.
    /// </summary>
    private bool _battleIsWithPartner;

    /// <summary>
    /// Null for a normal battle. _twistLive below is true only while a known twist still has an
    /// effect.
    /// </summary>
    private Services.BattleTwists.BattleTwistInfo? _twist;
    private Services.BattleTwists.BattleTwistGift? _twistGift;
    /// <summary>
    /// Battle the current twist belongs to. Retiming, end handling and the agreed result all ignore
    /// any other battle id.
    /// </summary>
    private string _twistBattleId = string.Empty;
    private bool _twistIsSim;
    private bool _twistLive;
    /// <summary>
    /// Set only for Winner's Revenge at battle end, so the agreed result is acted on once.
    /// </summary>
    private bool _twistWaitingForResult;
    /// <summary>
    /// Start and end of the twist's battle. They begin as an estimate and are corrected by
    /// RetimeTwist.
    /// </summary>
    private DateTime _twistStartUtc;
    private DateTime _twistEndsUtc;
    private readonly Random _twistRandom = new();
    /// <summary>
    /// Timed games this twist opened, so RetimeTwist can move their end to the battle's real end.
    /// </summary>
    private readonly List<TimedEventConfig> _twistOpenedWindows = new();

    /// <summary>
    /// Set to 1 for simulated rolls and 0 otherwise by ActivateTwist.
    /// </summary>
    private int _simLeader;
    private bool _simBonus;
    /// <summary>
    /// Swap Seats state: _swapDone flips once the swap happens; _swapAtUtc is the planned moment.
    /// </summary>
    private bool _swapDone;
    private DateTime _swapAtUtc;
    /// <summary>
    /// Reset to MinValue when a twist starts; PayLeadTax stamps it with each charge.
    /// </summary>
    private DateTime _leadTaxLastUtc;
    private DateTime _behindSinceUtc;
    /// <summary>
    /// Shocks mirrored within 400 ms of this moment are dropped.
    /// </summary>
    private DateTime _crossfireLastSend;
    /// <summary>
    /// Empty until a Sniper is picked; ProcessBattleTwistChat only fires for this user id.
    /// </summary>
    private string _sniperUserId = string.Empty;
    private string _sniperName = string.Empty;
    /// <summary>
    /// Remaining #snipe shots; ActivateTwist seeds it from the configured count.
    /// </summary>
    private int _sniperShotsLeft;
    private DateTime _sniperLastShot;

    /// <summary>Shock Passes handed out by Shock Pass Party, until they expire.</summary>
    private readonly List<BattlePass> _battlePasses = new();

    /// <summary>When the partner's last commands arrived: more than a few in 10 seconds are dropped.</summary>
    private readonly Queue<DateTime> _partnerIncoming = new();

    /// <summary>The trigger label of a TENS run sent by the partner, so it is never mirrored back.</summary>
    private const string PartnerTensLabel = "⚔ Partner TENS";

    /// <summary>
    /// Starts the twist for a roll. It also runs with a null twist, which announces a normal
    /// battle.
    /// </summary>
    private void ActivateTwist(Services.BattleTwists.BattleTwistRoll roll, bool sim = false)
    {
        // A second roll for the same non-empty battle id is ignored. An empty id never matches, so
        // it always starts a fresh twist.
        if (roll.BattleId.Length > 0 && roll.BattleId == _twistBattleId) return; // already ours
        // EndTwist is called before any twist field below is overwritten.
        EndTwist();
        _twistBattleId = roll.BattleId;
        _twistIsSim = sim;
        // An id the catalog doesn't know gives null, which is treated as a normal battle.
        _twist = Services.BattleTwists.BattleTwistCatalog.Find(roll.Twist);
        _twistLive = _twist != null;
        _twistGift = null;
        _sniperName = _sniperUserId = string.Empty;
        _sniperShotsLeft = 0;
        _twistWaitingForResult = false;
        // Both lead-tax stamps go back to MinValue so nothing from the last battle counts.
        _leadTaxLastUtc = _behindSinceUtc = DateTime.MinValue;
        _swapDone = false;
        _swapAtUtc = DateTime.MinValue;
        ResetBattleGames();
        // The last field set before timing, which reads the tracker or the last snapshot.
        _simLeader = sim ? 1 : 0;

        // Time the twist: our own tracker first, else the partner's timing, else an estimate.
        TimeTwist(roll, sim);

        // A normal battle still shows the reveal and refreshes the battle text before returning.
        if (_twist == null)
        {
            BattleLogLine($"Normal battle this time (twist chance {roll.Chance}%).");
            ShowBattleTwistReveal(normal: true);
            UpdateBattleNowText();
            return;
        }

        // Resolve a gift type from the agreed proposal.
        if (roll.Twist == "luckygift" || roll.Twist == "randombargain" || roll.Twist == "wildcardrage")
        {
            // The proposal is read under the twist's own id as its key.
            _twistGift = ReadProposal(roll.Proposals, roll.Twist);
            if (_twistGift == null)
            {
                BattleLogLine(_twist.Name + " rolled, but no gift could be picked — it does nothing this battle.");
                // The twist is still announced and revealed below, but TwistIs and the gift hook
                // treat it as inactive.
                _twistLive = false;
            }
        }

        // The suffix stays empty when this app proposed the gift or no proposer is named.
        var who = string.IsNullOrEmpty(roll.ProposedBy) || roll.ProposedBy == BattleMyUsername
            ? "" : " (gift picked by @" + roll.ProposedBy + "'s app)";
        BattleLogLine($"{(sim ? "(sim) " : "")}TWIST: {_twist.Name} — {TwistRuleNow()}{who}");

        if (_twistLive)
        {
            // Only these five twists act at the start; the others wait for battle events. A twist
            // that isn't live skips this switch.
            switch (_twist.Id)
            {
                case "openseason":  OpenTwistWindow(OpenSeason); break;
                case "triggerhappy": OpenTwistWindow(TriggerHappy); break;
                // Shared Revolver opens Trigger Happy only when it is enabled and entitled here;
                // otherwise nothing opens and nothing is logged.
                case "sharedrevolver" when TriggerHappy.Enabled && EntitledFor(TriggerHappy):
                    OpenTwistWindow(TriggerHappy); break;
                // At least one shot, so a configured 0 still gives 1. The shooter is picked later.
                case "sniper": _sniperShotsLeft = Math.Max(1, _bt.SniperShots); break;
                case "gofishing": StartGoFishing(sim); break;
                case "swapseats": TimeSwapSeats(); break;
            }
        }

        // Status, reveal and battle text are updated last, after every state change above.
        StatusMessage = "⚔ Battle twist: " + _twist.Name;
        ShowBattleTwistReveal(normal: false);
        UpdateBattleNowText();
    }

    /// <summary>Reads one twist's gift id + name out of the consensus <c>proposals</c> object.</summary>
    private static BattleTwistGift? ReadProposal(JsonElement proposals, string key)
    {
        // Null unless proposals is an object holding an object under the key.
        if (proposals.ValueKind != JsonValueKind.Object || !proposals.TryGetProperty(key, out var p) ||
            p.ValueKind != JsonValueKind.Object) return null;
        // A missing id, or one that isn't an Int32, becomes 0 and is rejected below.
        var id = p.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var ie) ? ie : 0;
        var name = p.TryGetProperty("name", out var nEl) ? nEl.GetString() ?? "" : "";
        var coins = p.TryGetProperty("coins", out var cEl) && cEl.TryGetInt32(out var ce) ? ce : 0;
        var image = p.TryGetProperty("image", out var mEl) ? mEl.GetString() ?? "" : "";
        // Only id and name are required; coins and image default to 0 and an empty string.
        if (id <= 0 || name.Length == 0) return null;
        return new BattleTwistGift(id, name, coins, image);
    }

    /// <summary>Opens one timed game for the twist if it isn't already running and its
    /// page entitles.</summary>
    private void OpenTwistWindow(TimedEventConfig cfg)
    {
        // In a dry simulation the window is only logged.
        if (TwistSimDry) { BattleLogLine($"(sim) {cfg.DisplayName} would open now."); return; }
        if (!cfg.Enabled || !EntitledFor(cfg)) { BattleLogLine(cfg.DisplayName + " is switched off here, so it didn't open."); return; }
        // A window that is already open keeps its own end and isn't added to the twist's list.
        if (WindowFor(cfg).IsOpen) { BattleLogLine(cfg.DisplayName + " was already running — left as it is."); return; }
        // Runs to 30 seconds past the twist's end, at least one minute. A twist ending in 10 s
        // gives 40 s, raised to 60 s; one ending in 4 minutes gives 4:30.
        var dur = _twistEndsUtc - DateTime.UtcNow + TimeSpan.FromSeconds(30);
        if (dur < TimeSpan.FromMinutes(1)) dur = TimeSpan.FromMinutes(1);
        OpenTimedWindow(cfg, "Battle Twist", dur);
        // Recorded so RetimeTwist can move its end later.
        _twistOpenedWindows.Add(cfg);
    }

    // === twist timing ===

    private static DateTime BattleEndOf(Services.BattleTwists.BattleSnapshot snap) =>
        snap.StartedUtc.AddSeconds(Math.Max(60, snap.DurationSeconds));

    /// <summary>Sets the twist's start/end UTC: from our own tracker when it watches this
    /// battle, else from the partner's timing (endsInMs) when they sent one, else a
    /// 5-minute estimate from our own clock.</summary>
    private void TimeTwist(Services.BattleTwists.BattleTwistRoll roll, bool sim)
    {
        // Both fallbacks below are measured from this moment.
        var now = DateTime.UtcNow;
        // Our own tracker is authoritative when it's watching this very battle.
        var own = sim ? _lastBattleSnap : _battleTracker.Current;
        // A simulated twist uses the last snapshot whatever its id; a real one only uses a tracker
        // snapshot of the same battle.
        if (own != null && (sim || own.BattleId == roll.BattleId))
        {
            _twistStartUtc = own.StartedUtc;
            _twistEndsUtc = BattleEndOf(own);
            return;
        }
        // Partner timing counts only when timing.endsInMs is an integer between 0 and one hour,
        // both excluded.
        if (roll.Proposals.ValueKind == JsonValueKind.Object &&
            roll.Proposals.TryGetProperty("timing", out var timing) &&
            timing.ValueKind == JsonValueKind.Object &&
            timing.TryGetProperty("endsInMs", out var msEl) && msEl.TryGetInt64(out var endsInMs) &&
            endsInMs > 0 && endsInMs < 3600000)
        {
            // Length defaults to 300 s and is clamped to 60–3600. Example: endsInMs 90000 with
            // duration 300 ends 90 s from now, with a start 210 s ago.
            var dur = timing.TryGetProperty("duration", out var dEl) && dEl.TryGetInt32(out var d)
                ? Math.Clamp(d, 60, 3600) : 300;
            _twistEndsUtc = now.AddMilliseconds(endsInMs);
            _twistStartUtc = _twistEndsUtc.AddSeconds(-dur);
            BattleLogLine($"Twist timed from @{roll.ProposedBy}'s app ({FormatRemaining(_twistEndsUtc - now)} left) — your TikTok feed hasn't shown this battle yet.");
            return;
        }
        // Nobody's tracker knows the end yet; the twist is re-timed once the battle shows up.
        _twistStartUtc = now;
        // Estimate only; RetimeTwist replaces it once a snapshot of this battle arrives.
        _twistEndsUtc = now.AddMinutes(5);
        BattleLogLine("Twist timed as a 5-minute battle until your TikTok feed shows it.");
    }

    /// <summary>Fixes the seat-swap moment at a percentage of the battle's length.</summary>
    private void TimeSwapSeats()
    {
        // Example: a 300 s battle with SwapSeatsAtPercent 50 swaps 150 s after the start. The
        // length is never taken as under 60 s.
        var totalSec = Math.Max(60, (_twistEndsUtc - _twistStartUtc).TotalSeconds);
        _swapAtUtc = _twistStartUtc.AddSeconds(totalSec * SwapSeatsFraction);
        // A moment already passed, or under 5 s away, is pushed to 5 s from now so the swap still
        // happens.
        if (_swapAtUtc < DateTime.UtcNow.AddSeconds(5)) _swapAtUtc = DateTime.UtcNow.AddSeconds(5);
    }

    /// <summary>When the battle's real end is known (a tracker observation or TikTok's
    /// feed), the twist's end and the timed games follow it instead of the estimate.
    /// A swap moment not yet passed is timed off the corrected end.</summary>
    private void RetimeTwist(Services.BattleTwists.BattleSnapshot snap)
    {
        // Simulated twists are never retimed, and only a snapshot of the twist's own battle
        // applies.
        if (_twistIsSim || _twist == null || snap.BattleId.Length == 0 || snap.BattleId != _twistBattleId) return;
        var end = BattleEndOf(snap);
        // Ends within 5 s of the current one are left alone, so repeated snapshots don't re-log or
        // reset the windows.
        if (Math.Abs((end - _twistEndsUtc).TotalSeconds) < 5) return;
        // The times are corrected even when the twist isn't live; games and swap timing follow
        // only when it is.
        _twistStartUtc = snap.StartedUtc;
        _twistEndsUtc = end;
        if (!_twistLive) return;
        var remaining = end - DateTime.UtcNow;
        BattleLogLine($"Re-timed {_twist.Name} to the battle's real end ({FormatRemaining(remaining)} left).");
        // Same 30 s padding as OpenTwistWindow.
        foreach (var w in _twistOpenedWindows) SetTimedWindowEnd(w, end.AddSeconds(30));
        if (_twist.Id == "gofishing") RetimeGoFishing(end);
        // A swap that already happened is not re-planned.
        if (_twist.Id == "swapseats" && !_swapDone) TimeSwapSeats();
    }

    /// <summary>
    /// Text of the twist's rule as it stands now. Gift twists with no gift, and Lead Tax with no
    /// repeat, fall through to the catalog's rule.
    /// </summary>
    private string TwistRuleNow()
    {
        if (_twist == null) return string.Empty;
        // Sniper and Swap Seats change their wording once the shooter is picked or the seats have
        // swapped.
        return _twist.Id switch
        {
            "luckygift" when _twistGift != null => $"{_twistGift.Name} shocks this battle only!",
            "randombargain" when _twistGift != null => $"{_twistGift.Name} fires a completely random shock or vibrate on BOTH streamers!",
            "wildcardrage" when _twistGift != null => $"{_twistGift.Name} triggers RAGE MODE on BOTH streamers!",
            "frenzy" => $"During TikTok's bonus round, every gift counts x{Math.Clamp(_bt.FrenzyRepeat, 1, 5)}: shocks, spins, roulette, everything.",
            "leadtax" when _bt.LeadTaxRepeatSeconds > 0 => $"Lose the lead and you pay — again every {_bt.LeadTaxRepeatSeconds}s while you're behind.",
            "loserspins" => $"The loser spins {BattleWheelName(_bt.LoserSpinsWheel)}.",
            "nobodywins" => $"Both streamers spin {BattleWheelName(_bt.NobodyWinsWheel)}, whatever the score.",
            "sharedrevolver" => RevolverRuleNow(),
            "confused" => $"The {BattleWheelName("1")} gift is confused: each spin lands on {BattleWheelName("1")} half the time, otherwise on another wheel.",
            "quietgame" or "cannotrage" => MicTwistRuleNow(_twist.Id),
            "gofishing" => GoFishingRuleNow(),
            "swapseats" => _swapDone
                ? $"SEATS SWAPPED! Gifts to @{BattleMyUsername} now shock @{SwapPartnerName}, and gifts to @{SwapPartnerName} shock @{BattleMyUsername}."
                : $"At {SwapSeatsClock} the seats swap: from then on your gifts shock the other streamer.",
            "shockpassparty" => $"Top {_bt.PassPartyCount} gifters get a {_bt.PassPartyMinutes}-minute Shock Pass when this battle ends.",
            "sniper" => _sniperUserId.Length > 0
                ? $"{_sniperName} is the Sniper — type #snipe ({_sniperShotsLeft} shot{(_sniperShotsLeft == 1 ? "" : "s")} left)"
                : $"After {_bt.SniperDelaySeconds}s, the top gifter gets {_bt.SniperShots} shots at the other streamer (#snipe).",
            _ => _twist.Rule
        };
    }

    /// <summary>
    /// False for every id once _twistLive is off, so effects stop at battle end or when a gift
    /// twist has no gift.
    /// </summary>
    private bool TwistIs(string id) => _twistLive && _twist?.Id == id;

    /// <summary>Frenzy counts while TikTok's bonus round is active on the tracked
    /// battle (or the simulated bonus round is on).</summary>
    private bool FrenzyActiveNow => TwistIs("frenzy") &&
        (_simBonus || (_battleTracker.Current?.BonusActive ?? false));

    // === twist battle hooks ===

    private void OnBattleLeadChanged(Services.BattleTwists.BattleSnapshot? snap, bool weLost)
    {
        // The snapshot is cached even when the lead change needs no tax.
        if (snap != null) _lastBattleSnap = snap;
        UpdateBattleNowText();
        // Only losing the lead charges here; the repeat charge while behind does not come from
        // this method.
        if (!weLost) return;
        if (TwistIs("leadtax")) PayLeadTax("you lost the lead");
    }

    private void OnBattleFellBehind(Services.BattleTwists.BattleSnapshot? snap)
    {
        if (snap != null) _lastBattleSnap = snap;
        // Checks run in order: plan, clips, dry simulation; only after all pass does a clip play.
        if (!TwistIs("jumpscarelead")) return;
        if (!CanJumpscares) { BattleLogLine("Jumpscare Lead: they went ahead, but Jumpscares isn't available on this plan."); return; }
        // A built-in rule with a random clip and no cooldown, so every lead change can scare.
        var synth = new JumpscareMappingRule { GiftName = "Battle Twist", UseRandomClip = true, Volume = JumpscareLikesVolume, CooldownSeconds = 0, IsEnabled = true };
        if (PickClipFor(synth) == null) { BattleLogLine("Jumpscare Lead: they went ahead, but there are no jumpscare clips to play — add some on the Jumpscares page."); return; }
        if (TwistSimDry) { BattleLogLine("(sim) Jumpscare Lead: they went ahead — a jumpscare would play now."); return; }
        BattleLogLine("Jumpscare Lead: they went ahead — jumpscare!");
        EnqueueJumpscare(synth, "Battle Twist", "💀 Jumpscare Lead", false);
        FlashTwistDetail("They took the lead — jumpscare!");
    }

    private void PayLeadTax(string why)
    {
        // Stamped first so the repeat interval counts from this charge.
        _leadTaxLastUtc = DateTime.UtcNow;
        BattleLogLine($"Lead Tax: {why} — {_bt.LeadTaxIntensity}% for {_bt.LeadTaxDurationSeconds:0.#}s.");
        QueueTwistShock("Shock", _bt.LeadTaxIntensity, _bt.LeadTaxDurationSeconds);
        // The flash text depends on the exact reason string passed in.
        FlashTwistDetail(why == "you lost the lead" ? "Lost the lead — Lead Tax!" : "Still behind — Lead Tax again!");
    }

    /// <summary>Frenzy's repeat for a wheel gift or spin command while TikTok's bonus
    /// round is running; 1 otherwise.</summary>
    private int BattleFrenzyRepeat(string username, string giftName)
    {
        // The multiplier is 1 unless Frenzy is live and a bonus round is on.
        if (!FrenzyActiveNow) return 1;
        // Clamped to 1–5, so a configured 8 gives x5.
        var n = Math.Clamp(_bt.FrenzyRepeat, 1, 5);
        if (n <= 1) return 1;
        // A dry simulation logs the multiplier but still counts the gift once.
        if (TwistSimDry) { BattleLogLine($"(sim) Frenzy: @{username}'s {giftName} would count x{n}."); return 1; }
        BattleLogLine($"Frenzy: @{username}'s {giftName} counts x{n} (TikTok bonus round).");
        return n;
    }

    /// <summary>Lucky Gift / Random Bargain / Wildcard Rage: the twist's gift runs its
    /// effect unless a VIP sent it or, with box gifts off, it wasn't for the host.
    /// Each Bargain roll is also sent to the partner so both streamers take the same
    /// hit; Wildcard's RAGE goes over the partner link too.</summary>
    private void TryBattleTwistGift(string username, int giftId, string giftName, int count, bool isForHost)
    {
        // Needs a live gift twist with a resolved gift.
        if (_twistGift == null || !_twistLive || _twist == null) return;
        // Matches on gift id when one is given, else on the name ignoring case.
        var matches = giftId > 0 ? giftId == _twistGift.Id
            : string.Equals(giftName, _twistGift.Name, StringComparison.OrdinalIgnoreCase);
        if (!matches) return;
        // VIP gifts never count; with box gifts off, gifts not sent to the host don't count
        // either.
        if (IsVip(username) || (DisableBoxGifts && !isForHost)) return;
        // Count is kept to 1–50: 0 becomes 1, 200 becomes 50.
        count = Math.Clamp(count, 1, 50);
        switch (_twist.Id)
        {
            case "luckygift":
                BattleLogLine($"Lucky Gift: @{username} sent {giftName} x{count}.");
                // One queued shock per gift in the count.
                for (var i = 0; i < count; i++)
                    QueueTwistShock("Shock", _bt.LuckyGiftIntensity, _bt.LuckyGiftDurationSeconds);
                break;
            case "randombargain":
                for (var i = 0; i < count; i++)
                {
                    // Each unit rolls its own action, level and length, and the same roll goes to
                    // the partner.
                    var action = _twistRandom.Next(2) == 0 ? "Shock" : "Vibrate";
                    // A reversed min and max are swapped and clamped to 1–100. Example: min 60,
                    // max 20 gives 20–60; the +1 makes 60 reachable, since Next's upper bound is
                    // exclusive.
                    var minI = Math.Clamp(Math.Min(_bt.BargainMinIntensity, _bt.BargainMaxIntensity), 1, 100);
                    var maxI = Math.Clamp(Math.Max(_bt.BargainMinIntensity, _bt.BargainMaxIntensity), 1, 100);
                    var intensity = _twistRandom.Next(minI, maxI + 1);
                    var minD = Math.Clamp(Math.Min(_bt.BargainMinDurationSeconds, _bt.BargainMaxDurationSeconds), 0.3, 15);
                    var maxD = Math.Clamp(Math.Max(_bt.BargainMinDurationSeconds, _bt.BargainMaxDurationSeconds), 0.3, 15);
                    // Length is rounded to 0.1 s. Example: 1–3 s with NextDouble 0.37 gives 1.74,
                    // shown as 1.7 s.
                    var duration = Math.Round(minD + _twistRandom.NextDouble() * (maxD - minD), 1);
                    BattleLogLine($"Random Bargain: @{username}'s {giftName} → {action} {intensity}% for {duration:0.#}s on both streamers.");
                    QueueTwistShock(action, intensity, duration);
                    SendToPartnerAsync(action.ToLowerInvariant(), intensity, duration,
                        "Random Bargain @" + username, "randombargain", repeat: 1, program: 0, profile: 1);
                }
                break;
            case "wildcardrage":
                BattleLogLine($"Wildcard Rage: @{username} sent {giftName} — RAGE MODE on both streamers!");
                // A dry simulation skips the local rage, but the partner is still sent the rage.
                if (TwistSimDry) BattleLogLine("(sim) RAGE MODE would fire here now.");
                else TriggerRageMode(username, count, fromPartner: false);
                // The partner's rage repeat is capped at 3 whatever the count.
                SendToPartnerAsync("rage", 0, 0, "Wildcard Rage @" + username, "wildcardrage",
                    repeat: Math.Min(count, 3), program: 0, profile: 1);
                break;
        }
    }

    private void ProcessBattleTwistChat(string username, string userId, string message)
    {
        // Messages with no user id are ignored, since both the Sniper and passes match on user id.
        if (string.IsNullOrWhiteSpace(message) || string.IsNullOrWhiteSpace(userId)) return;
        var text = message.Trim();
        // Sniper: only the picked gifter can fire (#snipe); each shot goes to the partner.
        if (TwistIs("sniper") && _sniperUserId.Length > 0 && userId == _sniperUserId &&
            text.StartsWith("#snipe", StringComparison.OrdinalIgnoreCase))
        {
            // No shots left ends the command silently.
            if (_sniperShotsLeft <= 0) return;
            // A fresh _sniperLastShot is MinValue, so the first shot always passes.
            if ((DateTime.UtcNow - _sniperLastShot).TotalSeconds < 3) return; // a burst is one shot
            _sniperLastShot = DateTime.UtcNow;
            _sniperShotsLeft--;
            BattleLogLine($"Sniper @{username} fired ({_sniperShotsLeft} left).");
            // A sniper shot goes only to the partner; nothing runs locally.
            SendToPartnerAsync("shock", _bt.SniperIntensity, _bt.SniperDurationSeconds,
                "Sniper @" + username, "sniper", repeat: 1, program: 0, profile: 1);
            FlashTwistDetail($"🎯 {_sniperName} fired! {_sniperShotsLeft} left");
            return;
        }
        // Shock Pass Party: the battle's top gifters hold a timed pass with the party's
        // own caps; a pass aimed at the partner hits the other streamer.
        BattlePass? pass;
        // The list is read under its lock; only an unexpired pass for this user id counts.
        lock (_battlePasses)
            pass = _battlePasses.FirstOrDefault(p => p.UserId == userId && p.ExpiresUtc > DateTime.UtcNow);
        // Without a pass, or without the prefix character, the message is left alone.
        if (pass == null || text.FirstOrDefault() != ShockPassPrefixChar) return;
        if (ShockPassCommandParser.TryParse(text, ShockPassPrefixChar, out var parsed, out _) != ShockPassParseOutcome.Ok || parsed == null)
            return;
        // Only shock, vibrate and beep; any other parsed action is dropped.
        if (parsed.Action is not (ShockPassActionKind.Shock or ShockPassActionKind.Vibrate or ShockPassActionKind.Beep))
            return;
        // Per-pass cooldown of at least 5 s, even when the configured one is lower.
        var cooldown = Math.Max(5, ShockPassCooldownSeconds);
        if (DateTime.UtcNow - pass.LastUse < TimeSpan.FromSeconds(cooldown)) return;
        pass.LastUse = DateTime.UtcNow;
        // A missing intensity becomes 0. Example: 80% asked with a party cap of 50 runs at 50%.
        var inten = Math.Min(parsed.Intensity ?? 0, _bt.PassPartyMaxIntensity); // the party's own cap
        // A missing length uses the beep length, then is capped by the party's maximum.
        var dur = Math.Min(parsed.DurationSeconds ?? ShockPassBeepSeconds, _bt.PassPartyMaxDurationSeconds);
        var kind = parsed.Action switch
        {
            ShockPassActionKind.Vibrate => "vibrate",
            ShockPassActionKind.Beep => "beep",
            _ => "shock"
        };
        BattleLogLine($"Shock Pass Party: @{username} → {kind} {inten}% {dur:0.#}s{(pass.ToPartner ? " at the other streamer" : "")}.");
        // A pass aimed at the partner never runs locally.
        if (pass.ToPartner)
        {
            SendToPartnerAsync(kind, inten, dur, "Shock Pass @" + username, "shockpassparty", repeat: 1, program: 0, profile: 1);
        }
        else
        {
            // The local queue is given capitalised action names.
            QueueTwistShock(kind == "shock" ? "Shock" : kind == "vibrate" ? "Vibrate" : "Beep", inten, dur);
        }
    }

    /// <summary>Crossfire 🔀: a local shock is mirrored at the partner on the dispatcher.
    /// Shocks that came from the partner aren't mirrored back.</summary>
    private void NoteShockForCrossfire(string actionType, int intensity, double durationSeconds, bool fromPartner)
    {
        // Only local shocks with a positive intensity are mirrored, and only while Crossfire is
        // live.
        if (fromPartner || !TwistIs("crossfire")) return;
        if (!actionType.Equals("shock", StringComparison.OrdinalIgnoreCase) || intensity <= 0) return;
        // Shocks within 400 ms of the last mirror are dropped, so a burst mirrors once.
        if ((DateTime.UtcNow - _crossfireLastSend).TotalMilliseconds < 400) return; // back-to-back shocks mirror once
        _crossfireLastSend = DateTime.UtcNow;
        void Send() => SendToPartnerAsync("shock", intensity, durationSeconds,
            "Crossfire", "crossfire", repeat: 1, program: 0, profile: 1);
        // The send itself is queued onto the dispatcher.
        _dispatcher.BeginInvoke(Send);
    }

    /// <summary>Crossfire: a local TENS press also fires the same preset at the partner,
    /// capped to this streamer's level and run length, when battle TENS is on for both.</summary>
    private void NoteTensForCrossfire(TensPreset preset, string trigger)
    {
        // Partner-sent runs carry this label prefix, so mirroring them would bounce them back.
        if (trigger.StartsWith(PartnerTensLabel, StringComparison.Ordinal)) return; // a partner TENS doesn't loop back
        // Level and length are capped now; the twist and TENS-on-both checks run inside the
        // dispatched callback.
        var level = Math.Min(preset.TargetIntensity, TensCapFor(preset.Program));
        var secs = Math.Min(preset.DurationSeconds, TensMaxActivationSeconds);
        var program = preset.ProgramId;
        _dispatcher.BeginInvoke(() =>
        {
            if (!TwistIs("crossfire") || level <= 0) return;
            // Without battle TENS on both sides, only a dry simulation still sends.
            if (!BattleTensBoth && !TwistSimDry) return;
            SendToPartnerAsync("tens", level, secs, "Crossfire", "crossfire", repeat: 1, program: program, profile: 1);
        });
    }

    /// <summary>Swap Seats 🔄: once the seats have swapped, a local TENS press fires the
    /// same preset at the partner instead.</summary>
    private bool TrySwapTens(TensPreset preset, string what, int count = 1)
    {
        // Needs the swap to be active and TENS on both sides, or a dry simulation.
        if (!SwapSeatsActive || (!BattleTensBoth && !TwistSimDry)) return false;
        var level = Math.Min(preset.TargetIntensity, TensCapFor(preset.Program));
        // False tells the caller nothing was sent, so the press runs locally.
        if (level <= 0) return false;
        var secs = Math.Min(preset.DurationSeconds, TensMaxActivationSeconds);
        // A count is sent as a repeat of 1–5.
        var n = Math.Clamp(count, 1, 5);
        var program = preset.ProgramId;
        _dispatcher.BeginInvoke(() => SendToPartnerAsync(
            "tens", level, secs, "Swap Seats: " + what, "swapseats", repeat: n, program: program, profile: 1));
        // True means the partner takes the press instead of this streamer.
        return true;
    }

    /// <summary>Swap Seats 🔄: a local Pi box shock/vibrate/beep runs at the OTHER
    /// streamer instead, then waits out its length.</summary>
    private async Task SwapPiShockToPartnerAsync(string actionType, int intensity, double durationSeconds)
    {
        // Any action other than shock or beep is sent as vibrate.
        var kind = actionType.ToLowerInvariant() switch { "shock" => "shock", "beep" => "beep", _ => "vibrate" };
        // Length clamps to 16 ms–15 s: 0.5 s gives 500 ms, 20 s gives 15000 ms.
        var ms = (int)Math.Clamp(durationSeconds * 1000, 16, 15000);
        var pct = Math.Clamp(intensity, 0, 100);
        // Unwrap waits for the send task started on the dispatcher, not just its scheduling.
        await _dispatcher.InvokeAsync(() => SendToPartnerAsync(
            kind, pct, ms / 1000.0, "Swap Seats", "swapseats", repeat: 1, program: 0, profile: 1)).Task.Unwrap().ConfigureAwait(false);
        // Waits out the run plus 100 ms, so the caller's sequence takes as long as a local run
        // would.
        await Task.Delay(ms + 100).ConfigureAwait(false);
    }

    /// <summary>Swap Seats 🔄: Rage Mode runs at the OTHER streamer while swapped.
    /// <paramref name="profile"/> is the shock profile sent along with the rage.</summary>
    private bool TrySwapRage(string username, int profile, int count)
    {
        // Outside a swap, false lets Rage Mode run locally.
        if (!SwapSeatsActive) return false;
        // The rage repeat is capped at 3.
        var n = Math.Clamp(count, 1, 3);
        _dispatcher.BeginInvoke(() => SendToPartnerAsync(
            "rage", 0, 0, "Swap Seats @" + username, "swapseats", repeat: n, program: 0, profile: profile));
        return true;
    }

    // === Swap Seats ===

    /// <summary>The twist's own setting for when swapping happens, as a fraction of the battle.</summary>
    private double SwapSeatsFraction =>
        Math.Clamp(_bt.SwapSeatsAtPercent, 10, 90) / 100.0;

    /// <summary>The other streamer's name: the partner's from the link, or — with no
    /// partner — who we're playing, else "partner".</summary>
    private string SwapPartnerName => BattleIsLinked
        ? _linkState.Partner
        : _lastBattleSnap?.Opponent?.Username ?? "partner";

    /// <summary>The swap moment as minutes:seconds of this battle (twist or sim).</summary>
    private string SwapSeatsClock
    {
        // Uses the twist's span when it has one, else the tracker's or last snapshot's duration,
        // else 300 s; never under 60 s.
        get
        {
            var total = _twistEndsUtc > _twistStartUtc
                ? Math.Max(60, (_twistEndsUtc - _twistStartUtc).TotalSeconds)
                : Math.Max(60, (_battleTracker.Current ?? _lastBattleSnap)?.DurationSeconds ?? 300);
            // Example: 300 s at 50% gives 150 s.
            var at = TimeSpan.FromSeconds(Math.Round(total * SwapSeatsFraction));
            // 150 s shows as "2:30".
            return $"{(int)at.TotalMinutes}:{at.Seconds:00}";
        }
    }

    /// <summary>Marks the seats as swapped: from now until the battle ends the
    /// streamer's gifts hit the other streamer.</summary>
    private void SwapSeatsNow()
    {
        // TwistRuleNow switches to its swapped text once this is set.
        _swapDone = true;
        var extra = BattleTensBoth ? " TENS hits swap too." : "";
        BattleLogLine("Swap Seats: SEATS SWAPPED — your gifts now hit @" + SwapPartnerName + " until the battle ends." + extra);
        StatusMessage = "🔄 Seats swapped — your gifts now hit @" + SwapPartnerName;
        FlashTwistDetail("🔄 SEATS SWAPPED!");
        UpdateBattleNowText();
    }

    private void OnBattleEnded(Services.BattleTwists.BattleEnded end)
    {
        // The snapshot is taken before the battle text is refreshed, for the pass grant below.
        var snap = _lastBattleSnap;
        UpdateBattleNowText(end);
        // A simulated battle neither reports nor pays off.
        if (_twistIsSim) return;
        // Report our result over the battle relay.
        if (_battleIsWithPartner && _battleLink != null && end.BattleId == _twistBattleId)
        {
            // Any result other than won, lost or draw is reported as "unknown".
            var res = end.Result switch
            {
                Services.BattleTwists.BattleResultKind.Won => "won",
                Services.BattleTwists.BattleResultKind.Lost => "lost",
                Services.BattleTwists.BattleResultKind.Draw => "draw",
                _ => "unknown"
            };
            // The report is not awaited.
            _ = _battleLink.BattleEndAsync(end.BattleId, res, end.MyScore, end.TheirScore);
            BattleLogLine($"Reported our result to the relay: {res} {end.MyScore}–{end.TheirScore}.");
        }
        // Cleared for every battle end, including battles that weren't the twist's.
        _battleIsWithPartner = false;
        // Only the twist's own battle pays off.
        if (end.BattleId != _twistBattleId) return;
        FinishTwistAtBattleEnd(snap, end.Result);
    }

    private void FinishTwistAtBattleEnd(Services.BattleTwists.BattleSnapshot? snap, Services.BattleTwists.BattleResultKind myResult)
    {
        // Without a twist there is nothing to pay; the overlay is just hidden.
        if (_twist == null) { HideBattleTwistOverlay(); return; }
        var twist = _twist;
        // The mic is unmuted and the twist's timed games closed before any payoff.
        UnmuteMicTwist("the battle ended");
        CloseTwistWindows();
        switch (twist.Id)
        {
            case "nobodywins":
                BattleLogLine("Nobody Wins: spinning " + BattleWheelName(_bt.NobodyWinsWheel) + ".");
                SpinBattleWheel(_bt.NobodyWinsWheel, "Battle Twist — Nobody Wins");
                ShowBattleTwistResult("Nobody wins", "Both streamers spin their wheel!");
                break;
            case "shockpassparty":
                GrantBattlePasses(snap);
                break;
            case "gofishing":
                FinishGoFishing();
                break;
            // Only the losing app spins; on a win the partner's app is expected to spin.
            case "loserspins":
            {
                var theirs = BattleIsLinked ? _linkState.Partner : "partner";
                if (myResult == Services.BattleTwists.BattleResultKind.Lost)
                {
                    BattleLogLine("Loser Spins: you lost — spinning " + BattleWheelName(_bt.LoserSpinsWheel) + ".");
                    SpinBattleWheel(_bt.LoserSpinsWheel, "Battle Twist — Loser Spins");
                    ShowBattleTwistResult("@" + theirs + " wins", $"@{BattleMyUsername} spins {BattleWheelName(_bt.LoserSpinsWheel)}!");
                }
                else if (myResult == Services.BattleTwists.BattleResultKind.Won)
                {
                    BattleLogLine("Loser Spins: you won — your partner's app spins their wheel.");
                    ShowBattleTwistResult("@" + BattleMyUsername + " wins", "@" + theirs + " spins their wheel!");
                }
                else
                {
                    BattleLogLine("Loser Spins: no clear result from TikTok — nobody spins.");
                    ShowBattleTwistResult("No clear result", "Nobody spins this time.");
                }
                break;
            }
            case "winnersrevenge":
                // The payoff waits for OnBattleResultAgreed.
                _twistWaitingForResult = true;
                ShowBattleTwistResult("Battle over", "Checking the result with both apps…");
                break;
            default:
                ShowBattleTwistResult("Battle over", twist.Name + " is finished.");
                break;
        }
        // Turned off after every payoff, so TwistIs fails for the rest of the battle.
        _twistLive = false;
    }

    private void OnBattleResultAgreed(JsonElement data)
    {
        // {type:"battle-result-agreed", battleId, outcome:"agreed"|"mismatch"|"no-reports", winner?, draw?}
        var bid = data.TryGetProperty("battleId", out var b) ? b.GetString() ?? "" : "";
        // Missing fields read as empty strings; draw is true only for a JSON true.
        var outcome = data.TryGetProperty("outcome", out var o) ? o.GetString() ?? "" : "";
        var winner = data.TryGetProperty("winner", out var w) && w.ValueKind == System.Text.Json.JsonValueKind.String ? w.GetString() ?? "" : "";
        var draw = data.TryGetProperty("draw", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.True;
        // Ignored unless a result is awaited for this same battle.
        if (bid != _twistBattleId || !_twistWaitingForResult || _twist == null) return;
        // Cleared first, so a repeated message does nothing.
        _twistWaitingForResult = false;
        if (outcome != "agreed")
        {
            BattleLogLine($"Result {outcome}: the two apps didn't report the same result, so {_twist.Name} pays nothing.");
            ShowBattleTwistResult("No result", "The two apps didn't agree on who won — no payoff this time.");
            return;
        }
        // A draw pays nothing.
        if (draw) { BattleLogLine("It's a draw — no payoff."); ShowBattleTwistResult("Draw", "Nobody pays this time."); return; }
        // The winner is matched to this streamer ignoring case.
        var iWon = string.Equals(winner, BattleMyUsername, StringComparison.OrdinalIgnoreCase);
        var loserName = iWon ? _linkState.Partner : BattleMyUsername;
        BattleLogLine("Result agreed: @" + winner + " won.");
        // Only Winner's Revenge pays here, and only the winner's app sends the shock.
        if (_twist.Id == "winnersrevenge")
        {
            // Winner's Revenge: the WINNER's client shocks the other streamer.
            if (iWon)
                SendToPartnerAsync("shock", _bt.RevengeIntensity, _bt.RevengeDurationSeconds,
                    "Winner's Revenge", "winnersrevenge", repeat: 1, program: 0, profile: 1);
            ShowBattleTwistResult("@" + winner + " wins", "Winner's Revenge on @" + loserName + "!");
        }
    }
}
