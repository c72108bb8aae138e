/*
 * Runs the battle-twist side games of the main view model and the overlay cards that show them. A
 * Shared Revolver pull goes through SharedRevolverPullAsync, which asks the battle link or the
 * simulator what the gun did. ApplyRevolverAsync then updates the revolver counters and decides
 * whether this app's roulette wheel fires, and the partner's pulls reach the same method through
 * OnRevolverMessage. MicTwistTick runs on the battle tick and uses _micTwistNextZapUtc as its
 * on/off state to mute Windows microphones, schedule shocks and unmute, with a marker file so a
 * later start can undo a mute left behind. Every card change updates a few fields and then calls
 * WriteBattleTwistState, which writes the JSON state file that the generated overlay page polls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using FenroDex.Models;
using FenroDex.Services.BattleTwists;

namespace FenroDex.ViewModels
{
    public sealed partial class MainViewModel
    {
        // ---- the twist overlay's cards, the shared revolver and the mic twists -----
        private const string BattleTwistOverlayStateFile = "battle-twist-state.json";
        /// <summary>
        /// Counts reveal cards. Each ShowBattleTwistReveal bumps it and it goes out as "seq" in the
        /// state file; result and flash cards leave it unchanged.
        /// </summary>
        private long _battleOverlaySeq;
        /// <summary>
        /// Overlay phase sent to the page: "idle" hides every card, "live" shows the reveal card
        /// and "result" shows the result card.
        /// </summary>
        private string _battleOverlayPhase = "idle";
        /// <summary>
        /// True when the reveal is a normal battle. The page then shows "Normal battle" and "No
        /// twist this time." instead of the twist's name and rule.
        /// </summary>
        private bool _battleRevealNormal;
        /// <summary>
        /// Unix-millisecond stamps on the NowMs scale, passed to the page as revealAt and resultAt.
        /// </summary>
        private long _battleRevealAtMs;
        private string _battleResultTitle = string.Empty;
        private string _battleResultLine = string.Empty;
        private long _battleResultAtMs;
        /// <summary>
        /// The detail card's text and the NowMs instant it stops showing. The state file carries
        /// the text only while that instant is still ahead.
        /// </summary>
        private string _battleFlashText = string.Empty;
        private long _battleFlashUntilMs;
        private string _battleNowText = "No battle right now.";
        private string _battlePartnerInput = string.Empty;

        /// <summary>
        /// Revolver state as last reported by the server or the simulator: whose pull is next,
        /// which chamber (1-based) it fires, and the running pull and bang counts.
        /// </summary>
        private string _revolverNext = string.Empty;
        private int _revolverNextChamber = 1;
        private int _revolverPulls;
        private int _revolverBangs;
        /// <summary>
        /// The simulator's gun: which side holds it, the 0-based chamber with the bullet (0 to 5),
        /// and the 0-based chamber the next pull fires.
        /// </summary>
        private bool _simGunAtMe;
        private int _simGunBullet;
        private int _simGunPos;

        /// <summary>The microphones this app muted for Quiet Game / Cannot Rage.</summary>
        private List<string> _micMutedIds = new();
        /// <summary>
        /// Name of the mic twist that did the last mute. It is kept so the unmute messages can
        /// still name the twist after it has ended.
        /// </summary>
        private string _micTwistName = string.Empty;
        /// <summary>
        /// DateTime.MinValue means the mic twist is not running. Any other value is the UTC time of
        /// the next shock, and both MicTwistTick and MicTwistRuleNow read it as the active flag.
        /// </summary>
        private DateTime _micTwistNextZapUtc = DateTime.MinValue;

        // ---- duel roulette ---------------------------------------------------
        private void ResetBattleGames()
        {
            // Clears the shared-revolver view and re-arms the simulator gun. The bullet goes into
            // a random chamber from 0 to 5, the first pull fires chamber 0, and a coin flip
            // decides whether the gun starts at this streamer.
            _revolverNext = string.Empty;
            _revolverNextChamber = 1;
            _revolverPulls = _revolverBangs = 0;
            _simGunBullet = Random.Shared.Next(6);
            _simGunPos = 0;
            _simGunAtMe = Random.Shared.Next(2) == 0;
        }

        /// <summary>The state card line for a staged match: it changes every pull.</summary>
        private string RevolverRuleNow()
        {
            // The next-pull part only appears once a pull has named whose turn it is. For example,
            // _revolverNext "bob" with chamber 3 gives " Next pull: @bob, chamber 3 of 6."
            string next = _revolverNext.Length > 0
                ? $" Next pull: @{_revolverNext}, chamber {_revolverNextChamber} of 6."
                : "";
            return $"One gun for both of you — every roulette pull takes the next chamber.{next}";
        }

        /// <summary>One roulette gift in a Shared Revolver match: ask the server (or the simulator) what the gun did.
        /// Without an answer the pull spins your own gun instead.</summary>
        private async Task SharedRevolverPullAsync(string viewer, bool quietMisses)
        {
            // The response stays null when there is no link, when the pair isn't active, or when
            // the link call returns nothing. All three cases fall back to spinning this app's own
            // wheel.
            JsonElement? response;
            if (_twistIsSim)
            {
                response = SimRevolverPull(viewer);
            }
            else
            {
                // The link field is read once into a local so the null check and the call use the
                // same object.
                var link = _battleLink;
                response = (link != null && BattleIsLinked)
                    ? await link.RevolverPullAsync(_twistBattleId, viewer).ConfigureAwait(false)
                    : null;
            }

            if (response is not { } m)
            {
                BattleLogLine("Shared Revolver: the server didn't answer — @" + viewer + "'s pull used your own gun instead.");
                await RunRouletteSpinAsync(viewer, false, quietMisses).ConfigureAwait(false);
                return;
            }

            // A pull made here is applied only through this call, because OnRevolverMessage skips
            // messages whose sender is this user.
            await ApplyRevolverAsync(m, fromMyPull: true, quietMisses).ConfigureAwait(false);
        }

        /// <summary>What the shared gun did — arrives for EVERY pull of the match, from either app, and it's what
        /// decides both whose turn is next and whose wheel gets fired.</summary>
        private async Task ApplyRevolverAsync(JsonElement m, bool fromMyPull, bool quietMisses = false)
        {
            // Fields are read with S and I. chamber is floored at 1 and chambers at 2, so chambers
            // - 1 below is at least 1 and Random.Next always gets a positive bound.
            string by         = m.S("by");
            string viewer     = m.S("viewer");
            string target     = m.S("target");             // whose seat the gun was at
            bool   bang       = m.TryGetProperty("bang", out var b) && b.ValueKind == JsonValueKind.True;
            int    chamber    = Math.Max(1, m.I("chamber"));
            int    chambers   = Math.Max(2, m.I("chambers"));

            // These overwrite the local counters with the message's values, so after each pull
            // handled here the page shows the next player and chamber exactly as the message gave
            // them.
            _revolverNext        = m.S("next");
            _revolverNextChamber = Math.Max(1, m.I("nextChamber"));
            _revolverPulls       = m.I("pulls");
            _revolverBangs       = m.I("bangs");

            // The target is compared case-insensitively with the normalised username. Only a gun
            // aimed at this streamer fires this app's wheel.
            bool onMe = string.Equals(target, BattleMyUsername, StringComparison.OrdinalIgnoreCase);
            string who = fromMyPull ? viewer : $"{viewer} (@{by}'s viewer)";
            // For example, chamber 2 of 6 without a bang logs "click — 4 chambers left"; when
            // exactly one chamber is left the plural s is dropped.
            BattleLogLine($"Shared Revolver: {who} pulled — gun on @{target}, chamber {chamber}/{chambers}: " +
                          $"{(bang ? "BANG!" : "click")}{(bang ? "" : $" — {chambers - chamber} chamber{(chambers - chamber == 1 ? "" : "s")} left")}. " +
                          $"Next: @{_revolverNext}.");
            // View updates go through the dispatcher because this method can continue on a
            // thread-pool thread after ConfigureAwait(false).
            _dispatcher.BeginInvoke(new Action(UpdateBattleLinkView));

            if (onMe)
            {
                // A pull from the partner's viewer aimed at this streamer is honoured only when
                // incoming partner commands are allowed. Pulls from this streamer's own viewers
                // always go through.
                if (!fromMyPull && !_bt.AllowIncoming)
                {
                    BattleLogLine("Shared Revolver: that one was aimed at you by your partner's viewer — ignored, partner commands are off.");
                    return;
                }

                // chosen is the 0-based chamber. On a bang, skip holds that chamber. On a click it
                // holds a different one, computed as (chosen + 1 + r) % chambers with r from 0 to
                // chambers - 2. For example, chosen 2, chambers 6 and r 4 give 1, and the result
                // can never equal chosen.
                int chosen = chamber - 1;
                int[] skip = bang
                    ? new[] { chosen }
                    : new[] { (chosen + 1 + Random.Shared.Next(chambers - 1)) % chambers };
                var shot = new RevolverShot(chambers, chosen, bang, skip);
                string label = who + " 🔫";
                // A pull made here spins at once on this task. A pull from the partner's side goes
                // to the roulette queue instead, and is only logged if the queue refuses it.
                if (fromMyPull) await RunRouletteSpinAsync(label, false, quietMisses, shot, true).ConfigureAwait(false);
                else if (!_rouletteQueue.TryEnqueue(() => RunRouletteSpinAsync(label, false, quietMisses, shot, true), 0))
                    BattleLogLine("Shared Revolver: the roulette queue refused that spin.");
            }
            else if (fromMyPull)
            {
                // The gun was aimed at the partner, so nothing spins here. The pull is shown in
                // the trigger feed, and this call then waits 3.7 seconds before finishing.
                AddTriggerFeedItem(viewer, bang ? "🔫 BANG → @" + target : "🔫 click → @" + target, "Shared Revolver", 0, 0, false);
                try { await Task.Delay(3700).ConfigureAwait(false); } catch { /* shutting down */ }
            }
            // other player pulled at someone else: nobody's wheel spins
        }

        /// <summary>Server messages about a shared-revolver match (other player's pulls, turn passing).</summary>
        private void OnRevolverMessage(JsonElement data)
        {
            // A missing battleId or by reads as an empty string. Messages for another battle, or
            // arriving while the current twist is not Shared Revolver, are dropped.
            string id = data.TryGetProperty("battleId", out var b) ? b.GetString() ?? "" : "";
            string by = data.TryGetProperty("by", out var w) ? w.GetString() ?? "" : "";
            if (id != _twistBattleId || !TwistIs("sharedrevolver")) return;
            // Messages whose sender is this user are skipped, because SharedRevolverPullAsync has
            // already applied pulls made here.
            if (string.Equals(by, BattleMyUsername, StringComparison.OrdinalIgnoreCase)) return;
            // Fire-and-forget: the handler returns at once, and the apply, including any spin or
            // queueing, runs on its own task.
            _ = ApplyRevolverAsync(data, fromMyPull: false);
        }

        /// <summary>With no partner's app to ask, the simulator runs the gun itself: one bullet in six chambers,
        /// the gun passing between the two of you after every pull.</summary>
        private JsonElement SimRevolverPull(string viewer)
        {
            // Returns a message shaped like the server's, so ApplyRevolverAsync treats simulated
            // and real pulls alike. Traced with the bullet in chamber 2: the first two pulls fire
            // chambers 1 and 2 as clicks, the third is a bang, then a new bullet is loaded and
            // counting restarts at chamber 1.
            string partner = BattleIsLinked ? _linkState.Partner : "partner";
            string holder = _simGunAtMe ? BattleMyUsername : partner;
            // n is the 1-based chamber fired now. The gun is aimed at whoever holds it before it
            // is passed.
            int n = _simGunPos + 1;
            bool bang = _simGunPos == _simGunBullet;
            // A bang reloads and counts itself here. ApplyRevolverAsync then writes the same count
            // back into _revolverBangs from "bangs".
            if (bang) { _simGunBullet = Random.Shared.Next(6); _simGunPos = 0; _revolverBangs++; }
            else _simGunPos++;
            // The gun changes hands after every pull, bang or click.
            _simGunAtMe = !_simGunAtMe;
            string nextIsMe = _simGunAtMe ? BattleMyUsername : partner;
            // pulls is sent as the current count plus one, because ApplyRevolverAsync stores the
            // message's value back into _revolverPulls.
            return JsonSerializer.SerializeToElement(new
            {
                battleId = _twistBattleId, by = BattleMyUsername,
                viewer, target = holder, bang, chamber = n, chambers = 6,
                next = nextIsMe, nextChamber = _simGunPos + 1, pulls = _revolverPulls + 1, bangs = _revolverBangs,
            });
        }

        /// <summary>Confused on a gift SPIN: gifts spin WHEELS. Each pull is a coin flip between your own wheel
        /// and the other spinnable ones. Returns false when there's nothing else spinnable, and the normal
        /// count goes ahead.</summary>
        private ExtraWheel[] ConfusedOtherWheels()
            => ExtraWheels.Where(w => BattleWheelReady(w.Config.Id.ToString())).ToArray();

        /// <summary>
        /// Returns false when the twist isn't Confused or no extra wheel is ready, so the caller
        /// runs its normal spin count. Otherwise this method takes over the gift's spins and
        /// returns true.
        /// </summary>
        private bool TryConfusedWheelSpins(string username, int count)
        {
            if (!TwistIs("confused")) return false;
            ExtraWheel[] others = ConfusedOtherWheels();
            if (others.Length == 0) return false;

            // Each of the count pulls (at least one) is a coin flip: heads goes to wheel "1",
            // tails to a uniformly random ready extra wheel. For example, count 3 with heads,
            // tails to wheel B, heads gives "<own wheel> x2, B".
            int pulls = Math.Max(1, count), spins = 0;
            int[] otherSpins = new int[others.Length];
            for (int i = 0; i < pulls; i++)
            {
                if (_twistRandom.NextDouble() < 0.5) spins++;
                else otherSpins[_twistRandom.Next(others.Length)]++;
            }

            var parts = new List<string>();
            // A wheel with a single spin gets no "x1" suffix, and wheels that got no spins are
            // left out of the list.
            if (spins > 0) parts.Add(BattleWheelName("1") + (spins > 1 ? $" x{spins}" : ""));
            for (int i = 0; i < others.Length; i++)
                if (otherSpins[i] > 0) parts.Add(others[i].Name + (otherSpins[i] > 1 ? $" x{otherSpins[i]}" : ""));
            string where = string.Join(", ", parts);
            BattleLogLine($"Confused: @{username}'s wheel gift spins {where}.");
            // The flash card is raised on the dispatcher thread.
            _dispatcher.BeginInvoke(() => FlashTwistDetail("😵 Confused! → " + where));

            // In a dry simulation the split is logged and shown, but no wheel is triggered. True
            // is still returned, so the caller doesn't spin normally either.
            if (TwistSimDry)
            {
                BattleLogLine("(sim) Those wheels would spin now.");
                return true;
            }
            if (spins > 0) TriggerWheel(username, spins);
            for (int i = 0; i < others.Length; i++)
                if (otherSpins[i] > 0) TriggerExtraWheel(others[i], username, otherSpins[i]);
            return true;
        }

        // ---- Cannot Rage / Quiet Game (the mic twists) -----------------------

        /// <summary>Where the microphones muted by the twist are remembered, so a restart can still put them back.</summary>
        private static string MicMuteMarkerPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"FenroDex\mic-muted-by-battle.json");

        /// <summary>True while THIS app has your microphone muted for the twist.</summary>
        private bool MicTwistMuted => _micMutedIds.Count > 0;

        /// <summary>Which of the two mic twists is in play right now, or null.</summary>
        private string? MicTwistId => TwistIs("cannotrage") ? "cannotrage"
                                    : TwistIs("quietgame")  ? "quietgame"
                                    : null;

        /// <summary>Their name, their icon, and how hard and how often it shocks — from their own setup.</summary>
        private (string Name, string Icon, int Percent, double Duration, int Every, string LeadRule, string BehindRule) MicTwistSpec(string id)
            => id == "quietgame"
                ? ("Quiet Game", "🤫", _bt.QuietGameIntensity, _bt.QuietGameDurationSeconds, _bt.QuietGameEverySeconds,
                    "you fell behind", "Still behind")
                : ("Cannot Rage", "🔇", _bt.CannotRageIntensity, _bt.CannotRageDurationSeconds, _bt.CannotRageEverySeconds,
                    "you took the lead", "Still in the lead");

        /// <summary>Called from the same battle tick as the other twists. Cannot Rage mutes your mic when you're
        /// AHEAD and shocks every few seconds while you stay ahead; Quiet Game mutes it when you're BEHIND.</summary>
        private void MicTwistTick()
        {
            // With no mic twist in play, any leftover mute or pending shock is cleared. The check
            // means this happens once, not on every tick.
            string? id = MicTwistId;
            if (id == null)
            {
                if (MicTwistMuted || _micTwistNextZapUtc != DateTime.MinValue) UnmuteMicTwist("the twist is over");
                return;
            }
            var spec = MicTwistSpec(id);
            // In a simulated battle, lead comes from the simulator's leader; otherwise from the
            // tracker's confirmed leader, or 0 when no battle is tracked. Positive means this
            // streamer leads and negative means behind.
            int lead = _twistIsSim ? _simLeader : _battleTracker.Current == null ? 0 : _battleTracker.ConfirmedLeader;
            // Quiet Game triggers on a negative lead and Cannot Rage on a positive one. A level
            // score triggers neither.
            bool inTrouble = id == "quietgame" ? lead < 0 : lead > 0;
            // The setup's interval is kept between 5 and 300 seconds, so 2 becomes 5 and 600
            // becomes 300.
            int every = Math.Clamp(spec.Every, 5, 300);

            if (inTrouble)
            {
                // On the first tick in trouble the mic is muted and a shock is scheduled. Later
                // ticks only shock once that time has passed, then push the next shock one
                // interval further on.
                if (_micTwistNextZapUtc == DateTime.MinValue)
                {
                    MuteForMicTwist(id);
                    _micTwistNextZapUtc = DateTime.UtcNow.AddSeconds(every);   // the shock comes on the interval, not at once
                }
                else if (DateTime.UtcNow >= _micTwistNextZapUtc)
                {
                    _micTwistNextZapUtc = DateTime.UtcNow.AddSeconds(every);
                    BattleLogLine($"{spec.Name}: {spec.BehindRule.ToLowerInvariant()} — {spec.Percent}% for {spec.Duration:0.#}s.");
                    // Intensity is clamped to 1–100 percent and duration to 0.3–15 seconds before
                    // the shock is queued.
                    QueueTwistShock("Shock", Math.Clamp(spec.Percent, 1, 100), Math.Clamp(spec.Duration, 0.3, 15));
                    FlashTwistDetail(spec.Icon + " " + spec.BehindRule + " — ZAP!");
                }
            }
            else if (_micTwistNextZapUtc != DateTime.MinValue)
            {
                // Leaving trouble ends the effect. The reason names what changed: for example,
                // Quiet Game with lead > 0 reports "you took the lead".
                UnmuteMicTwist(lead == 0 ? "it's level" : id == "quietgame" ? "you took the lead" : "you lost the lead");
            }
        }

        /// <summary>
        /// Called on the first tick in trouble. It records the twist name that UnmuteMicTwist
        /// reports later and, outside a dry simulation, mutes through WindowsMicMute.MuteAll and
        /// keeps the returned ids.
        /// </summary>
        private void MuteForMicTwist(string id)
        {
            var spec = MicTwistSpec(id);
            string line = id == "quietgame"
                ? spec.Icon + " Behind — MIC MUTED!" : spec.Icon + " In the lead — MIC MUTED!";
            _micTwistName = spec.Name;
            WriteBattleTwistState();                 // tells the overlay WHICH twist, before the detail card lands

            // A dry simulation only logs and flashes. No microphone is touched, and the id list is
            // left as it was.
            if (TwistSimDry)
            {
                BattleLogLine($"(sim) {spec.Name}: {spec.LeadRule} — your mic would be muted now.");
                FlashTwistDetail(line);
                return;
            }
            // The ids MuteAll returns become the list to restore. The marker file is written only
            // when at least one microphone was muted, so an empty mute leaves no file behind.
            var muted = WindowsMicMute.MuteAll(m => BattleLogLine(spec.Name + ": " + m));
            _micMutedIds = muted;
            if (muted.Count > 0) SaveMicMuteMarker();
            string until = id == "quietgame"
                ? "until you take the lead" : "while you stay ahead";
            // Even when nothing was muted the shocks still come, because MicTwistTick keys them on
            // the zap time, not on the mute list.
            string report = muted.Count > 0
                ? $"{spec.Name}: {spec.LeadRule} — {muted.Count} microphone{(muted.Count == 1 ? "" : "s")} MUTED in Windows. {spec.Percent}% every {spec.Every}s {until}."
                : spec.Name + ": " + spec.LeadRule + " — but there was no unmuted microphone to mute. The zaps still come.";
            BattleLogLine(report);
            StatusMessage = id == "quietgame" ? $"{spec.Icon} Quiet Game — you're behind, your mic is muted" : $"{spec.Icon} Cannot Rage — you're in the lead, your mic is muted";
            FlashTwistDetail(line);
        }

        /// <summary>
        /// The zap time is cleared first, so shocks stop even if the unmute below goes wrong. With
        /// no microphones held, it only logs that the zaps stop, and only if they were running.
        /// </summary>
        private void UnmuteMicTwist(string why)
        {
            string name = _micTwistName;
            bool wasZapping = _micTwistNextZapUtc != DateTime.MinValue;
            _micTwistNextZapUtc = DateTime.MinValue;
            if (_micMutedIds.Count == 0)
            {
                if (wasZapping) BattleLogLine(name + ": " + why + " — the zaps stop.");
                return;
            }
            // The list is swapped for an empty one before unmuting. MicTwistMuted reads false
            // straight away, and a second call finds nothing to undo.
            var ids = _micMutedIds;
            _micMutedIds = new List<string>();
            // unmuted can be lower than ids.Count, and the log shows both numbers, for example
            // "back on (1 of 2)".
            int unmuted = WindowsMicMute.Unmute(ids, m => BattleLogLine(name + ": " + m));
            DeleteMicMuteMarker();
            BattleLogLine($"{name}: {why} — microphone{(ids.Count == 1 ? "" : "s")} back on ({unmuted} of {ids.Count}).");
            _dispatcher.BeginInvoke(() =>
            {
                StatusMessage = $"🎙 {name} — your mic is back on";
                // If a mic twist is still in play, the reason is flashed with its first letter
                // capitalised, so "it's level" becomes "It's level". Otherwise the state is
                // rewritten so the overlay picks up the change.
                if (MicTwistId != null)
                    FlashTwistDetail($"🎙 {char.ToUpperInvariant(why[0])}{why.Substring(1)} — mic back on");
                else
                    WriteBattleTwistState();
            });
        }

        /// <summary>If the app closes while your mic is muted, the mute outlives it — so remember which ones to
        /// unmute and do it next start.</summary>
        private void SaveMicMuteMarker()
        {
            // The whole current id list is written as a JSON array, replacing any earlier marker.
            // A failure is only logged.
            try { File.WriteAllText(MicMuteMarkerPath, JsonSerializer.Serialize(_micMutedIds)); }
            catch (Exception ex) { DebugLog("[BattleTwists] couldn't save the mic-mute list: " + ex.Message); }
        }

        private static void DeleteMicMuteMarker()
        {
            // Any error while deleting is ignored.
            try { if (File.Exists(MicMuteMarkerPath)) File.Delete(MicMuteMarkerPath); } catch { /* best effort */ }
        }

        /// <summary>
        /// Does nothing when there is no marker file. Otherwise it unmutes the listed ids, deletes
        /// the marker and logs the count. A file that deserialises to null counts as an empty list,
        /// and any exception is logged instead of thrown.
        /// </summary>
        private void RecoverMicTwistMute()
        {
            try
            {
                if (!File.Exists(MicMuteMarkerPath)) return;
                var ids = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(MicMuteMarkerPath)) ?? new List<string>();
                int n = WindowsMicMute.Unmute(ids, m => DebugLog("[BattleTwists] mic-mute recovery: " + m));
                DeleteMicMuteMarker();
                BattleLogLine($"Battle twist: the app closed last time while your mic was muted — unmuted {n} microphone{(n == 1 ? "" : "s")}.");
            }
            catch (Exception ex) { DebugLog("[BattleTwists] mic-mute recovery failed: " + ex.Message); }
        }

        /// <summary>
        /// The text depends on the zap time, not on whether a microphone was actually muted. While
        /// the zap time is set the card describes the current penalty; otherwise it states the rule
        /// as a warning.
        /// </summary>
        private string MicTwistRuleNow(string id)
        {
            var spec = MicTwistSpec(id);
            string me = "@" + BattleMyUsername, every = $"{spec.Percent}% every {spec.Every}s";
            bool active = _micTwistNextZapUtc != DateTime.MinValue;
            if (id == "quietgame")
                return active ? $"{spec.Icon} {me} is behind — MIC MUTED and {every} until they take the lead."
                              : "Fall behind and you go quiet: your mic is muted and you get " + every + " until you take the lead back.";
            return active ? $"{spec.Icon} {me} is in the lead — MIC MUTED and {every} until somebody takes it."
                          : "Take the lead and you can't rage: your mic is muted and you get " + every + " while you stay ahead.";
        }

        // ==========================================================================
        //  The battle-twists overlay — a transparent browser source that polls a state file and shows
        //  the twist, its reveal, the result and the detail cards.
        // ==========================================================================
        public string BattleTwistOverlayUrl => $"https://twist-overlays.example/overlays/battle-twist.html?port={OverlayServerPort}";

        /// <summary>Where the rendered page is written — into the current session's own overlay folder.</summary>

        public string BattleTwistOverlayFilePath => Path.Combine(GetOverlayFolder(), "battle-twist.html");

        /// <summary>Writes the page. No socket involved, so this is testable on its own.</summary>
        private void WriteBattleTwistHtml()
        {
            // The template's three placeholders become the state file's URL on the overlay server
            // port, a 400 ms poll interval and template number 2, which matches the template value
            // in the state file. The folder is created first, and any failure is logged.
            try
            {
                string dir = GetOverlayFolder();
                Directory.CreateDirectory(dir);
                // After each successful poll the page keeps skew as state.now minus the browser
                // clock, so its flashUntil check runs on the app's clock. A failed fetch keeps the
                // last state and polling carries on.
                string html = BattleTwistHtmlTemplate
                    .Replace("__STATE_URL__", $"http://127.0.0.1:{OverlayServerPort}/battle-twist-state.json")
                    .Replace("__POLL_MS__", "400")
                    .Replace("__TPL__",      "2");
                File.WriteAllText(Path.Combine(dir, "battle-twist.html"), html);
            }
            catch (Exception ex) { DebugLog("[BattleTwists] overlay html write failed: " + ex.Message); }
        }

        /// <summary>The overlay page: polls the state file and shows the reveal, the rule, the result and the detail card.</summary>
        private const string BattleTwistHtmlTemplate = """
            <!doctype html><html><head><meta charset="utf-8"><style>
              html,body{margin:0;background:transparent;font-family:Segoe UI,Arial,sans-serif;color:#fff}
              .card{display:none;margin:16px;padding:14px 18px;border-radius:16px;width:420px;background:rgba(10,14,30,.88);border-left:6px solid #f97316}
              #head{font-size:14px;letter-spacing:2px;opacity:.75}#name{font-size:26px;font-weight:700;margin:4px 0}
              #rule,#line{font-size:17px}#gift{display:flex;align-items:center;gap:10px;margin-top:8px}#gift img{width:44px;height:44px;object-fit:contain}
              #bonus{margin-top:6px;color:#facc15;font-weight:700}#flash{border-left-color:#22d3ee;font-size:22px;font-weight:700}
            </style></head><body data-tpl="__TPL__">
            <div id="live" class="card"><div id="head"></div><div id="name"></div><div id="rule"></div>
              <div id="gift"><img id="gimg"><span id="gname"></span></div><div id="bonus"></div></div>
            <div id="result" class="card"><div id="title" style="font-size:24px;font-weight:700"></div><div id="line"></div></div>
            <div id="flash" class="card"></div>
            <script>
              var s = null, skew = 0;
              function el(id){ return document.getElementById(id); }
              function show(id, on){ el(id).style.display = on ? 'block' : 'none'; }
              function render(){
                var on = s && s.enabled && s.phase !== 'idle', now = Date.now() + skew;
                show('live', on && s.phase === 'live');
                show('result', on && s.phase === 'result');
                show('flash', on && !!s.flashText && now < s.flashUntil);
                if (!on) return;
                el('head').textContent = (s.sim ? '(SIM) ' : '') + '⚔ BATTLE TWIST' + (s.partner ? ' · @' + s.me + ' vs @' + s.partner : '');
                el('name').textContent = s.reveal || !s.twist ? 'Normal battle' : s.twist.icon + ' ' + s.twist.name;
                el('rule').textContent = s.reveal || !s.twist ? 'No twist this time.' : s.twist.rule;
                el('gift').style.display = s.gift && !s.reveal ? 'flex' : 'none';
                if (s.gift){ el('gimg').src = s.gift.image || ''; el('gname').textContent = s.gift.name + ' (' + s.gift.coins + ')'; }
                el('bonus').textContent = s.bonus ? 'TikTok bonus x' + s.bonusMult + (s.confettiLive ? ' · every gift counts x' + s.confettiN : '') : '';
                el('title').textContent = s.resultTitle; el('line').textContent = s.resultLine;
                el('flash').textContent = s.flashText;
              }
              async function poll(){
                try{ s = await (await fetch('__STATE_URL__?t=' + Date.now(), {cache:'no-store'})).json(); skew = s.now - Date.now(); }catch(e){}
                render();
                setTimeout(poll, __POLL_MS__);
              }
              poll();
            </script></body></html>
            """;

        // ---- the cards the overlay shows -----------------------------------------

        /// <summary>Milliseconds since 1970, the scale the overlay's clock works in.</summary>
        private static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>The reveal card — the number and the rule.</summary>
        private void ShowBattleTwistReveal(bool normal)
        {
            // A new reveal bumps the sequence and clears the old result and flash text, so the
            // page shows only the fresh reveal card.
            _battleOverlaySeq++;
            _battleOverlayPhase = "live";
            _battleRevealNormal = normal;
            _battleRevealAtMs   = NowMs;
            _battleResultTitle  = _battleResultLine = _battleFlashText = string.Empty;
            WriteBattleTwistState();
        }

        /// <summary>The result card.</summary>
        private void ShowBattleTwistResult(string title, string line)
        {
            // Switches the page to the result card. The sequence number and any running flash are
            // left as they are.
            _battleOverlayPhase = "result";
            _battleResultTitle  = title;
            _battleResultLine   = line;
            _battleResultAtMs   = NowMs;
            WriteBattleTwistState();
        }

        /// <summary>A detail card, shown for four seconds.</summary>
        private void FlashTwistDetail(string text)
        {
            // The card lasts 4000 ms from now. A new flash before then replaces the text and
            // restarts the four seconds.
            _battleFlashText  = text;
            _battleFlashUntilMs = NowMs + 4000;
            WriteBattleTwistState();
        }

        /// <summary>Nothing on screen.</summary>
        private void HideBattleTwistOverlay()
        {
            // Only the phase changes. The stored texts stay, but the page shows nothing while the
            // phase is idle.
            _battleOverlayPhase = "idle";
            WriteBattleTwistState();
        }

        private void WriteBattleTwistState()
        {
            // The state object is built on the calling thread, including TwistRuleNow. Serialising
            // and the file write then run on the thread pool, and that task is not awaited.
            var t = _twist;
            var g = _twistGift;
            var sn = _lastBattleSnap;
            // enabled needs both the setting and CanBattleTwists. partner prefers the live
            // battle's opponent, then the linked partner, then an empty string. bonusMult is at
            // least 2 and confettiN is 1 to 5.
            var state = new
            {
                now          = NowMs,
                template     = 2,
                enabled      = _bt.Enabled && CanBattleTwists,
                seq          = _battleOverlaySeq,
                phase        = _battleOverlayPhase,
                reveal       = _battleRevealNormal,
                revealAt     = _battleRevealAtMs,
                sim          = _twistIsSim,
                twist        = t == null ? null : new { id = t.Id, name = t.Name, icon = t.Icon, rule = TwistRuleNow() },
                gift         = g == null ? null : new { name = g.Name, image = g.Image, coins = g.Coins },
                wheel        = BattleTwistCatalog.All.Select(tw => new { icon = tw.Icon, name = tw.Name }).ToArray(),
                me           = BattleMyUsername,
                partner      = sn?.Opponent?.Username ?? (_linkState.Partner.Length > 0 ? _linkState.Partner : ""),
                bonus        = (sn?.BonusActive == true) || _simBonus,
                bonusMult    = Math.Max(2, sn?.BonusMultiplier ?? 2),
                confettiLive = t?.Id == "frenzy" && _twistLive,
                confettiN    = Math.Clamp(_bt.FrenzyRepeat, 1, 5),
                flashText    = NowMs < _battleFlashUntilMs ? _battleFlashText : "",
                flashUntil   = _battleFlashUntilMs,
                resultTitle  = _battleResultTitle,
                resultLine   = _battleResultLine,
                resultAt     = _battleResultAtMs,
            };
            _ = Task.Run(() => WriteOverlayStateAtomic(Path.Combine(GetOverlayFolder(), BattleTwistOverlayStateFile), JsonSerializer.Serialize(state)));
        }

        /// <summary>After a revolver pull: the page's link lines, the battle line and the overlay's rule (whose pull is next) catch up.</summary>
        private void UpdateBattleLinkView()
        {
            // Reached through the dispatcher from ApplyRevolverAsync, so the property
            // notifications and the state write happen on the UI thread.
            RaiseBattleLinkProps();
            UpdateBattleNowText();
            WriteBattleTwistState();
        }

        /// <summary>Whether to offer the twists at all.</summary>
        public bool CanBattleTwists => CanDev;

        /// <summary>Battle Twists is the current navigation page.</summary>
        public bool IsBattleTwistsPage => CurrentPage == AppPage.BattleTwists;

        public RelayCommand ShowBattleTwistsCommand { get; private set; } = null!;

        /// <summary>
        /// Returns the same _bt instance that the properties below read and write.
        /// </summary>
        public BattleTwistSettings BattleTwistConfig => _bt;

        /// <summary>
        /// The setter does nothing when the value is unchanged. Otherwise it notifies, saves with
        /// debounce, updates the overlay server and resyncs the link, in that order.
        /// </summary>
        public bool BattleTwistsEnabled
        {
            get => _bt.Enabled;
            set
            {
                if (_bt.Enabled == value) return;
                _bt.Enabled = value;
                OnPropertyChanged();
                SaveSettingsDebounced();
                UpdateOverlayServer();
                SyncBattleLinkAsync();
            }
        }

        /// <summary>
        /// The value is clamped to 0–100 before the comparison, so setting 150 while already at 100
        /// changes nothing and sends no hello.
        /// </summary>
        public int BattleTwistChance
        {
            get => _bt.ChancePercent;
            set
            {
                int c = Math.Clamp(value, 0, 100);
                if (_bt.ChancePercent == c) return;
                _bt.ChancePercent = c;
                OnPropertyChanged();
                SaveSettingsDebounced();

                // Tell the other streamer about it.
                QueueBattleHello();
            }
        }

        /// <summary>
        /// Changing this also rechecks which twists are available.
        /// </summary>
        public bool BattleAllowIncoming
        {
            get => _bt.AllowIncoming;
            set
            {
                if (_bt.AllowIncoming == value) return;
                _bt.AllowIncoming = value;
                OnPropertyChanged();
                SaveSettingsDebounced();
                RefreshTwistAvailability();
            }
        }

        /// <summary>A simulated battle that only pretends: the "simulate for real" switch is off.</summary>
        private bool TwistSimDry => _twistIsSim && !_bt.SimulateForReal;

        /// <summary>The "simulate for real" switch: simulated battles become the real thing.</summary>
        public bool BattleSimulateForReal
        {
            get => _bt.SimulateForReal;
            set
            {
                if (_bt.SimulateForReal == value) return;
                _bt.SimulateForReal = value;
                OnPropertyChanged();
                SaveSettingsDebounced();
            }
        }

        /// <summary>
        /// This app's TENS output counts only when it is both switched on and allowed.
        /// </summary>
        private bool MyTensOn => TensEnabled && CanTens;

        /// <summary>
        /// Both sides count as having TENS only while linked and when the partner has reported
        /// TENS.
        /// </summary>
        private bool BattleTensBoth => MyTensOn && BattleIsLinked && _linkState.PartnerTens;

        /// <summary>
        /// Swap Seats counts as active only after the swap has happened, and only while it is still
        /// the current twist.
        /// </summary>
        private bool SwapSeatsActive => _swapDone && TwistIs("swapseats");

        // ------------------------------------------------------------------
        //  Battle Link
        // ------------------------------------------------------------------

        public string BattlePartnerInput { get => _battlePartnerInput; set => SetField(ref _battlePartnerInput, value ?? string.Empty); }

        public string BattleMyUsername
        {
            get
            {
                // The dashboard's box, or the default TikTok username when it's blank.
                string raw = string.IsNullOrWhiteSpace(Username) ? DefaultTikTokUsername : Username;
                return raw?.Trim().TrimStart('@').ToLowerInvariant() ?? string.Empty;
            }
        }

        /// <summary>
        /// These are read straight from the link state on every get.
        /// </summary>
        public bool BattleLinkOnline => _linkOnline;
        public bool BattleIsLinked => _linkState.IsActive;
        /// <summary>
        /// "confirm" means a pair code is waiting to be accepted. Accept is offered only while this
        /// side hasn't accepted yet.
        /// </summary>
        public bool BattleIsConfirming => _linkState.PairState == "confirm";
        public bool BattleShowAccept => BattleIsConfirming && !_linkState.AcceptedByMe;
        /// <summary>
        /// Both "none" and an empty state count as unlinked.
        /// </summary>
        public bool BattleIsUnlinked => _linkState.PairState is "none" or "";
        public string BattlePairCode => _linkState.Code;
        public string BattlePartnerName => _linkState.Partner;

        /// <summary>
        /// The checks run in order and the first that applies wins: switched off, then no username,
        /// then offline (showing the link's last error if there is one), then the pairing state.
        /// </summary>
        public string BattleLinkStatus
        {
            get
            {
                if (!BattleTwistsEnabled) return "Switched off.";
                if (string.IsNullOrEmpty(BattleMyUsername)) return "Type your TikTok username on the Dashboard first — your partner invites you by it.";
                if (!_linkOnline) return _battleLink?.LastError is { Length: > 0 } m ? m : "Connecting to the Battle Link server…";

                switch (_linkState.PairState)
                {
                    case "active":  return "Linked with @" + _linkState.Partner + ". Every battle between you can get a twist.";
                    case "confirm":
                        return _linkState.AcceptedByMe
                            ? $"You accepted. Waiting for @{_linkState.Partner} to accept code {_linkState.Code}."
                            : $"@{_linkState.Partner} wants to link. Check they see code {_linkState.Code} too, then press Accept.";
                    // Any other state, including "none", shows either the pending invite or the
                    // instructions for inviting.
                    default:
                        return _linkState.InviteTo.Length > 0
                            ? $"Invite sent to @{_linkState.InviteTo}. It links when they invite @{BattleMyUsername} from their app (invites last 10 minutes)."
                            : "Not linked. Type the other streamer's TikTok name and press Invite — they do the same with yours.";
                }
            }
        }

        public string BattleNowText { get => _battleNowText; private set => SetField(ref _battleNowText, value); }

        public RelayCommand BattleInviteCommand { get; private set; } = null!;
        public RelayCommand BattleAcceptCommand { get; private set; } = null!;
        public RelayCommand BattleUnpairCommand { get; private set; } = null!;
        public RelayCommand BattleSendShockCommand { get; private set; } = null!;
        public RelayCommand BattleSendVibrateCommand { get; private set; } = null!;
        public RelayCommand<string> BattleSimulateTwistCommand { get; private set; } = null!;
        public RelayCommand BattleSimulateLeadLostCommand { get; private set; } = null!;
        public RelayCommand BattleSimulateBonusCommand { get; private set; } = null!;
        public RelayCommand<string> BattleSimulateEndCommand { get; private set; } = null!;
        public RelayCommand BattleSimulateSwapCommand { get; private set; } = null!;
        public RelayCommand BattleSimulateLeadTakenCommand { get; private set; } = null!;
        public RelayCommand BattleCopyOverlayUrlCommand { get; private set; } = null!;
    }
}
