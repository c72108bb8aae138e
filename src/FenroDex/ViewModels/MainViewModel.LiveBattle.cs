/*
 * Runs the live side of battle twists and the carousel editor for the main view model. During a
 * battle it grants timed passes to top gifters, tears twist state down, and relays twist actions
 * to and from the linked partner. Incoming partner commands pass a sender check, a sliding rate
 * limit and the streamer's own caps before they reach the shock queue or the TENS engine. A
 * periodic tick advances the time-based twists, and a simulator builds a fixed snapshot so real
 * twist code can run without a live battle. The carousel half exposes the selected board's fields
 * as flat bindable properties, and each setter refreshes the overlay and saves.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using FenroDex.Models;
using FenroDex.Services.BattleTwists;

namespace FenroDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until EditBoard is first read, which then falls back to the first board; removing a
        /// board sets it directly to a neighbour.
        /// </summary>
        private CarouselBoard? _editBoard;
        /// <summary>
        /// Backing field for the gift picker; it is cleared on the dispatcher after every add so
        /// the same gift can be picked again.
        /// </summary>
        private GiftCatalogItem? _carouselGiftToAdd;

        /// <summary>
        /// Takes up to PassPartyCount gifters (clamped 1–10) with a positive score, in the
        /// snapshot's order; e.g. a count of 3 with scores 400, 200, 0, 50 rewards 400, 200 and 50.
        /// A null snapshot or no positive scores ends with a "no passes" message.
        /// </summary>
        private void GrantBattlePasses(Services.BattleTwists.BattleSnapshot? snap)
        {
            var gifters = (snap?.MyTopGifters ?? Array.Empty<Services.BattleTwists.BattleGifter>())
                .Where(g => g.Score > 0)
                .Take(Math.Clamp(_bt.PassPartyCount, 1, 10))
                .ToList();
            if (gifters.Count == 0)
            {
                BattleLogLine("Shock Pass Party: no gifters on your side to reward.");
                ShowBattleTwistResult("Shock Pass Party", "Nobody gifted — no passes.");
                return;
            }
            // Expiry is computed once so every pass from this party ends at the same moment;
            // minutes are clamped 1–30, so a setting of 45 gives 30.
            var expiry = DateTime.UtcNow.AddMinutes(Math.Clamp(_bt.PassPartyMinutes, 1, 30));
            // BattleTick prunes this list under the same lock, so both edits must hold it.
            lock (_battlePasses)
            {
                // Expired passes are dropped first so the list only carries live passes plus the
                // new ones.
                _battlePasses.RemoveAll(p => p.ExpiresUtc <= DateTime.UtcNow);
                foreach (var g in gifters)
                {
                    // Any earlier pass for the same user is removed, so a repeat gifter gets a
                    // fresh expiry rather than a second pass.
                    _battlePasses.RemoveAll(p => p.UserId == g.UserId);
                    _battlePasses.Add(new BattlePass
                    {
                        UserId = g.UserId,
                        Name = g.Nickname,
                        ExpiresUtc = expiry,
                        ToPartner = _bt.PassPartyToPartner
                    });
                }
            }
            var who = string.Join(", ", gifters.Select(g => g.Nickname));
            BattleLogLine($"Shock Pass Party: {who} can use #50/7 for {_bt.PassPartyMinutes} min (max {_bt.PassPartyMaxIntensity}% / {_bt.PassPartyMaxDurationSeconds:0.#}s).");
            ShowBattleTwistResult("Shock Pass Party", $"{who}: Shock Pass for {_bt.PassPartyMinutes} min!");
        }

        /// <summary>
        /// Each window is closed in its own try, so one failing close does not stop the others; the
        /// list is cleared afterwards either way.
        /// </summary>
        private void CloseTwistWindows()
        {
            foreach (var config in _twistOpenedWindows)
            {
                try { CloseTimedWindow(config, "the battle ended"); } catch { }
            }
            _twistOpenedWindows.Clear();
        }

        /// <summary>
        /// Resets every twist field to its idle value. With no reason the reset is silent: nothing
        /// is logged and the overlay is left as it is.
        /// </summary>
        private void EndTwist(string? why = null)
        {
            // Logs only when a twist was active and a reason was given.
            if (_twist != null && why != null) BattleLogLine(_twist.Name + " switched off: " + why);
            CloseTwistWindows();
            _twist = null;
            _twistLive = false;
            _twistGift = null;
            _twistIsSim = false;
            _twistWaitingForResult = false;
            _simBonus = false;
            _swapDone = false;
            _swapAtUtc = DateTime.MinValue;
            // Mic and go-fishing side effects are undone here too, so ending a twist in any way
            // releases them.
            UnmuteMicTwist("the twist was switched off");
            EndGoFishing();
            if (why != null) HideBattleTwistOverlay();
        }

        // --- sending / receiving twist actions between linked streamers ---

        private async Task SendToPartnerAsync(string kind, int intensity, double duration,
            string reason, string twist = "", int repeat = 1, int program = 0, int profile = 1)
        {
            // Sends only when twists are enabled and the link is up; otherwise, or when no
            // management client is returned, the task completes without sending anything.
            if (_bt.Enabled && BattleIsLinked)
            {
                var mgmt = await Services.ManagementClient.TryGetAsync();
                if (mgmt != null)
                {
                    // The send runs on a pool thread and is awaited, so the caller's thread is not
                    // held while it goes out.
                    await Task.Run(() => mgmt.SendToPartner(kind, intensity, duration, reason, twist, repeat, program, profile));
                    return;
                }
            }
        }

        /// <summary>
        /// Text events are handled before the partner check, so go-fishing messages and event lines
        /// are accepted from any sender. Every other kind must pass the partner, setting and rate
        /// checks, then goes by kind: rage, tens, or a vibrate/beep/shock action.
        /// </summary>
        private void OnPartnerCommand(System.Text.Json.JsonElement data)
        {
            string kind = data.S("kind");
            string from = data.S("from");
            string reason = data.S("reason");
            // A missing or non-integer intensity reads as 0; a missing duration reads as 0 and
            // becomes 1 s further down.
            int intensity = data.TryGetProperty("intensity", out var el) && el.TryGetInt32(out var ei) ? ei : 0;
            double duration = data.TryGetProperty("duration", out var dEl) && dEl.TryGetDouble(out var dd) ? dd : 0;
            if (kind == "event" && TryGoFishingMessage(data)) return;
            if (kind == "event") { BattleLogLine("@" + from + ": " + data.S("text")); return; }
            // The sender must match the linked partner name, ignoring case.
            if (!CanBattleTwists || !_bt.Enabled || !BattleIsLinked || !string.Equals(from, _linkState.Partner, StringComparison.OrdinalIgnoreCase))
            {
                BattleLogLine($"Ignored a {kind} from @{from} (not your linked partner, or Battle Twists is off).");
                return;
            }
            if (!_bt.AllowIncoming)
            {
                BattleLogLine($"@{from} sent a {kind} — ignored, partner commands are off.");
                return;
            }
            // Rate limit: max 10 in 10 s.
            var now = DateTime.UtcNow;
            while (_partnerIncoming.Count > 0 && (now - _partnerIncoming.Peek()).TotalSeconds > 10) _partnerIncoming.Dequeue();
            // Sliding window of 10 s: older stamps were dropped just above, and a command arriving
            // while 10 remain is rejected without being recorded. E.g. commands at 0–9 s fill it,
            // one at 9.5 s is refused, and at 10.1 s the 0 s stamp expires (10.1 > 10).
            if (_partnerIncoming.Count >= 10) { BattleLogLine("@" + from + " is sending too fast — ignored one."); return; }
            // Only accepted commands take a slot in the window.
            _partnerIncoming.Enqueue(now);

            if (kind == "rage")
            {
                // Repeat count is clamped 1–3.
                int count = Math.Clamp(data.I("count", 1), 1, 3);
                int rageProfile = data.I("profile", 1); // 2 = Rage 2, 3 = Rage 3
                // A requested Rage 2 or 3 that is disabled or unavailable here falls back to the
                // plain rage profile.
                if (rageProfile == 2 && (!RageMode2Config.Enabled || !CanRageMode2)) rageProfile = 1;
                if (rageProfile == 3 && (!RageMode3Config.Enabled || !CanRageMode3)) rageProfile = 1;
                string rageLabel = $"@{from} ({reason})";
                BattleLogLine($"@{from} → RAGE MODE{(rageProfile > 1 ? " " + rageProfile : "")} x{count} ({reason}).");
                switch (rageProfile)
                {
                    case 2: TriggerRageProfile(RageMode2Config, 2, rageLabel, count, true); break;
                    case 3: TriggerRageProfile(RageMode3Config, 3, rageLabel, count, true); break;
                    default: TriggerRageMode(rageLabel, count, true); break;
                }
                StatusMessage = $"⚔ @{from}: RAGE MODE ({reason})";
                return;
            }
            // TENS requests carry their own count, clamped 1–5, and skip the shock-queue path
            // below.
            if (kind == "tens")
            {
                // A partner's hit runs through YOUR TENS — but EVERY one of your limits wins.
                RunPartnerTens(from, reason, intensity, duration, data.I("program", 0),
                    Math.Clamp(data.I("count", 1), 1, 5));
                return;
            }
            // Any kind other than vibrate or beep, including an unknown one, runs as a Shock.
            string action = kind == "vibrate" ? "Vibrate" : kind == "beep" ? "Beep" : "Shock";
            // Capped by the streamer's incoming limit, which is itself kept in 0–100; e.g. an
            // asked 80% with a limit of 40 plays 40%.
            int finalIntensity = Math.Clamp(intensity, 0, Math.Clamp(_bt.IncomingMaxIntensity, 0, 100));
            // A zero or negative duration becomes 1 s, then it is kept between 0.1 s and the
            // incoming limit (0.1–15 s); e.g. an asked 20 s with a limit of 5 plays 5 s.
            double finalDuration = Math.Clamp(duration <= 0 ? 1.0 : duration, 0.1, Math.Clamp(_bt.IncomingMaxDurationSeconds, 0.1, 15.0));
            // The "held to your partner limits" suffix is added only when a clamp lowered the
            // intensity or the duration.
            BattleLogLine($"@{from} → {action} {finalIntensity}% for {finalDuration:0.#}s ({reason})" + (finalIntensity < intensity || finalDuration < duration ? $" — asked {intensity}%/{duration:0.#}s, held to your partner limits" : ""));
            // The pending counter is raised before the write and lowered again if the write is
            // refused, so it counts only actions that entered the queue.
            Interlocked.Increment(ref _piShockQueuePending);
            if (!_piShockQueue.Writer.TryWrite(() => ExecutePiShockActionAsync(action, finalIntensity, finalDuration, "All", true)))
            {
                Interlocked.Decrement(ref _piShockQueuePending);
                BattleLogLine("The shock queue is full — dropped it.");
            }
            StatusMessage = $"⚔ @{from}: {action} {finalIntensity}% ({reason})";
            // The name is read from index 7 on; e.g. a reason of "Sniper TopFan" shows "TopFan".
            if (reason.StartsWith("Sniper", StringComparison.Ordinal)) FlashTwistDetail("🎯 Sniped by " + reason[7..] + "!");
        }

        /// <summary>Runs a partner's TENS hit through YOUR TENS box. Every one of your own limits
        /// applies, and the amount really played, with any downgrade spelled out, is logged.</summary>
        private void RunPartnerTens(string from, string reason, int level, double seconds, int program, int count)
        {
            // The first failing check, in this order, becomes the reason; e.g. TENS off and
            // disarmed together reports "switched off".
            string? blocked = !MyTensOn ? "your TENS is switched off"
                : DisablePiShockTriggers ? "\"Disable triggers\" is on"
                : !TensArmed ? "your TENS is disarmed"
                : (!TensIsConnected || _tensEngine == null) ? "no TENS is connected"
                : TensElectrodeDetached ? "the TENS electrode is detached" : null;
            if (blocked != null)
            {
                BattleLogLine($"@{from} sent a TENS hit ({reason}) — not played: {blocked}.");
                return;
            }
            // Program is clamped 0–4, level to the protocol's range, duration 1–60 s; cooldown is
            // 0 so repeats in one command are not held back by it.
            var preset = new Models.TensPreset
            {
                Name = "@" + from + ": " + reason,
                ProgramId = Math.Clamp(program, 0, 4),
                TargetIntensity = Math.Clamp(level, JumperProtocol.MinIntensity, JumperProtocol.MaxIntensity),
                DurationSeconds = Math.Clamp(seconds, 1, 60),
                CooldownSeconds = 0
            };
            int played = 0;
            // Each enqueue can be refused, so played counts only the accepted hits and the log
            // shows "xN" only when more than one went in.
            for (int i = 0; i < count; i++)
                if (_tensEngine.TryEnqueue(preset, PartnerTensLabel + " @" + from + " (" + reason + ")",
                        TensGiftStillAllowed)) played++;
            // The logged level is the lower of the requested level and the program's cap, and the
            // time the lower of the preset and the max activation; e.g. level 12 with a cap of 8
            // logs 8 and adds the "held to your TENS cap" note.
            int after = Math.Min(preset.TargetIntensity, TensCapFor(preset.Program));
            double heldSeconds = Math.Min(preset.DurationSeconds, TensMaxActivationSeconds);
            BattleLogLine($"@{from} → TENS {preset.Program} level {after}/15 for {heldSeconds:0.#}s{(played > 1 ? $" x{played}" : "")} ({reason})"
                + (after < level ? $" — asked level {level}, held to your TENS cap" : ""));
            AddTriggerFeedItem("@" + from, "⚔ ⚡ TENS (" + reason + ")",
                $"{preset.ProgramDisplay} · v{after} · {heldSeconds:0.#}s", 0, 0, false);
            RefreshTensActivityText();
            StatusMessage = $"⚔ @{from}: TENS level {after} ({reason})";
        }

        // --- running a twist's own step ---

        private void QueueTwistShock(string action, int intensity, double duration)
        {
            // A dry simulation only logs what would fire and touches no queue.
            if (TwistSimDry)
            {
                BattleLogLine($"(sim) Would fire here: {action} {intensity}% for {duration:0.#}s.");
                return;
            }
            Interlocked.Increment(ref _piShockQueuePending);
            // Same pending-counter pattern as incoming partner commands: raise first, undo if the
            // queue refuses.
            if (!_piShockQueue.Writer.TryWrite(() => ExecutePiShockActionAsync(action, intensity, duration, "All", false)))
            {
                Interlocked.Decrement(ref _piShockQueuePending);
                BattleLogLine("The shock queue is full — dropped a twist shock.");
            }
        }

        // --- polling tick, live battle header ---

        private void BattleTick()
        {
            // The tracker gets the current username on every tick, before it ticks.
            _battleTracker.MyUsername = BattleMyUsername;
            // Re-sync the battle link whenever the username changes.
            if (_settingsApplied && _bt.Enabled && CanBattleTwists && BattleMyUsername != _battleSyncedUser)
            {
                // The synced name is stored before the async sync starts, so each username change
                // starts one sync rather than one per tick.
                _battleSyncedUser = BattleMyUsername;
                SyncBattleLinkAsync();
            }
            _battleTracker.Tick();
            // Expired passes are pruned on every tick, under the same lock as GrantBattlePasses.
            lock (_battlePasses) _battlePasses.RemoveAll(p => p.ExpiresUtc <= DateTime.UtcNow);

            // MinValue means no swap is scheduled; the swap fires once the scheduled time has
            // passed, and _swapDone keeps it from firing again.
            if (TwistIs("swapseats") && !_swapDone && _swapAtUtc != DateTime.MinValue && DateTime.UtcNow >= _swapAtUtc)
            {
                SwapSeatsNow();
            }

            MicTwistTick();

            // Lead tax applies only in real battles, and only once scores are known.
            if (TwistIs("leadtax") && !_twistIsSim)
            {
                var snap = _battleTracker.Current;
                if (snap != null && snap.ScoresKnown)
                {
                    if (snap.Leader < 0) // Opponent is leading
                    {
                        if (_behindSinceUtc == DateTime.MinValue) _behindSinceUtc = DateTime.UtcNow;
                        // Counts from whichever is later, the last tax or the moment the streamer
                        // fell behind, so time before falling behind does not count; e.g. behind
                        // at 100 s, last tax at 40 s, repeat 30 s fires at 130 s. A repeat of 0 or
                        // less never fires.
                        var reference = _leadTaxLastUtc > _behindSinceUtc ? _leadTaxLastUtc : _behindSinceUtc;
                        if (_bt.LeadTaxRepeatSeconds > 0 && (DateTime.UtcNow - reference).TotalSeconds >= _bt.LeadTaxRepeatSeconds)
                            PayLeadTax("still behind");
                    }
                    else _behindSinceUtc = DateTime.MinValue;
                }
            }
            // An empty sniper id means none is picked yet; after SniperDelaySeconds from battle
            // start the first positive-score entry in MyTopGifters is chosen. With no gifter yet,
            // it tries again on the next tick.
            if (TwistIs("sniper") && _sniperUserId.Length == 0 && !_twistIsSim)
            {
                var snap = _battleTracker.Current;
                if (snap != null && (DateTime.UtcNow - snap.StartedUtc).TotalSeconds >= _bt.SniperDelaySeconds)
                {
                    var top = snap.MyTopGifters.FirstOrDefault(g => g.Score > 0);
                    if (top != null)
                    {
                        _sniperUserId = top.UserId;
                        _sniperName = top.Nickname;
                        BattleLogLine($"Sniper: {_sniperName} (top gifter) has {_sniperShotsLeft} shots — #snipe.");
                        WriteBattleTwistState();
                    }
                }
            }
        }

        /// <summary>
        /// A finished battle takes priority and shows the final result; otherwise the last live
        /// snapshot is shown, or "No battle" when there is none.
        /// </summary>
        private void UpdateBattleNowText(Services.BattleTwists.BattleEnded? end = null)
        {
            var snap = _lastBattleSnap;
            if (end != null)
            {
                BattleNowText = $"Last battle vs {end.Opponent?.Label ?? "?"}: {end.Result} {end.MyScore}–{end.TheirScore}.";
                return;
            }
            if (snap == null)
            {
                BattleNowText = "No battle right now.";
                return;
            }
            var twist = _twist == null ? "normal battle" : "twist: " + _twist.Name;
            // The bonus shows when the snapshot or the simulator turns it on, and the multiplier
            // is shown as at least 2; e.g. 0 or 1 reads x2.
            var bonus = (snap.BonusActive || _simBonus) ? $" · TikTok bonus x{Math.Max(2, snap.BonusMultiplier)} ON for you" : "";
            BattleNowText = $"vs {snap.Opponent?.Label ?? "?"} — you {snap.MyScore} · them {snap.TheirScore}{bonus} · {twist}";
        }

        /// <summary>
        /// Writes to the debug log at once, then posts the UI entry through the dispatcher so it
        /// can be called from any thread. Entries go in newest first, and the list is cut back to
        /// 80 lines.
        /// </summary>
        private void BattleLogLine(string line)
        {
            DebugLog("[BattleTwists] " + line);
            _dispatcher.BeginInvoke(() =>
            {
                BattleTwistLog.Insert(0, $"{DateTime.Now:HH:mm:ss}  {line}");
                while (BattleTwistLog.Count > 80) BattleTwistLog.RemoveAt(BattleTwistLog.Count - 1);
            });
        }

        // --- the "Battle now" simulator (reuses every real code path) ---

        private void SimulateBattleTwist(string? id)
        {
            // "none" is kept as is, a known id resolves to its catalog entry, and a null or
            // unknown id picks a random catalog twist.
            var chosenId = id == "none"
                ? "none"
                : Services.BattleTwists.BattleTwistCatalog.Find(id)?.Id
                  ?? Services.BattleTwists.BattleTwistCatalog.All[_twistRandom.Next(Services.BattleTwists.BattleTwistCatalog.All.Count)].Id;
            // Proposals are serialized now, so the roll carries the state as it stood when the
            // simulation began.
            var frozen = System.Text.Json.JsonSerializer.SerializeToElement(BuildTwistProposals());
            string partner = BattleIsLinked ? _linkState.Partner : "partner";
            // A fixed snapshot with three gifters scoring 400, 200 and 50 stands in for live data,
            // so gifter-based twists have someone to act on.
            _lastBattleSnap = new Services.BattleTwists.BattleSnapshot("sim",
                new Services.BattleTwists.BattleAnchor("1", BattleMyUsername, ""),
                new Services.BattleTwists.BattleAnchor("2", partner, ""),
                true, 120, 80, true, DateTime.UtcNow, 300,
                new[] { new Services.BattleTwists.BattleGifter("sim-1", "TopFan", 400), new Services.BattleTwists.BattleGifter("sim-2", "SecondFan", 200), new Services.BattleTwists.BattleGifter("sim-3", "ThirdFan", 50) },
                1, DateTime.MinValue);
            // Tick-based ids keep each simulated roll distinct.
            ActivateTwist(new Services.BattleTwists.BattleTwistRoll("sim-" + DateTime.UtcNow.Ticks, chosenId,
                1L, _bt.ChancePercent, frozen, BattleMyUsername), true);
            // BattleTick never picks a sniper while a simulation runs, so the top simulated fan is
            // set as sniper here.
            if (chosenId == "sniper")
            {
                _sniperUserId = "sim-1";
                _sniperName = "TopFan";
                WriteBattleTwistState();
            }
            UpdateBattleNowText();
        }

        private void SimulateBattleEnd(string result)
        {
            // Only runs after SimulateBattleTwist has started a simulated twist.
            if (!_twistIsSim || _twist == null) { BattleLogLine("Start a simulated battle first."); return; }
            bool weWon = result == "won";
            // Kept in a local so the Winner's Revenge check below still has the twist after the
            // finish call has run.
            var twistNow = _twist;
            string partner = BattleIsLinked ? _linkState.Partner : "partner";
            string winner = weWon ? BattleMyUsername : partner;
            string loser = weWon ? partner : BattleMyUsername;
            FinishTwistAtBattleEnd(_lastBattleSnap, weWon ? Services.BattleTwists.BattleResultKind.Won : Services.BattleTwists.BattleResultKind.Lost);
            if (twistNow.Id == "winnersrevenge")
            {
                _twistWaitingForResult = false;
                // Only the winner sends the revenge, and a dry simulation just logs it; a loss
                // only explains that the partner must send it from their side.
                if (weWon && !TwistSimDry)
                {
                    BattleLogLine("(test) You won — sending @" + partner + " Winner's Revenge.");
                    // Intensity is clamped 1–100 and duration 0.1–15 s, whatever the settings
                    // hold.
                    _ = SendToPartnerAsync("shock", Math.Clamp(_bt.RevengeIntensity, 1, 100), Math.Clamp(_bt.RevengeDurationSeconds, 0.1, 15.0),
                        "Winner's Revenge", "winnersrevenge");
                }
                else BattleLogLine(weWon
                    ? $"(sim) You won — would send @{partner} {_bt.RevengeIntensity}% for {_bt.RevengeDurationSeconds:0.#}s."
                    : "(test) You lost — your partner presses \"End — I win\" on their app to send you Winner's Revenge.");
                ShowBattleTwistResult("@" + winner + " wins", "Winner's Revenge on @" + loser + "!");
            }
            BattleNowText = "(sim) Battle over — you " + (weWon ? "won" : "lost") + ".";
        }

        // ===== Carousel — gift cards on your own stream =====
        //
        // Several boards can be turned on at once, and each one is its own overlay
        // source. The editor works on ONE board at a time — the dropdown above the
        // tabs picks it — so existing bindings read with a "Carousel" prefix.

        /// <summary>The board the carousel editor is working on (never null once loaded).</summary>
        private CarouselBoard EditBoard => _editBoard ??= CarouselBoards[0];

        /// <summary>The editor's selected board. The dropdown above the tabs binds here.</summary>
        public CarouselBoard? SelectedCarouselBoard
        {
            // Reading this first time also fixes the first board as the edit target.
            get => EditBoard;
            set
            {
                // Null, the board already selected, or a board not in the list is ignored, so a
                // stale pick cannot select a deleted board.
                if (value == null || ReferenceEquals(value, _editBoard) || !CarouselBoards.Contains(value)) return;
                _editBoard = value;
                NotifyCarouselEditBoardChanged();
            }
        }

        /// <summary>Any board is on — drives the carousel tab's header light.</summary>
        public bool AnyCarouselEnabled => CarouselBoards.Any(b => b.Enabled);

        /// <summary>"Editing" label for whichever board is selected.</summary>
        public string CarouselEditingName => EditBoard.ShownName;

        public string CarouselName
        {
            get => EditBoard.Name;
            set
            {
                // Null is stored as empty; a real change also updates the "Editing" label and
                // schedules a save.
                if (EditBoard.Name == (value ?? string.Empty)) return;
                EditBoard.Name = value ?? string.Empty;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CarouselEditingName));
                SaveSettingsDebounced();
            }
        }

        /// <summary>
        /// Board 1 is permanent, so the remove button is off while it is selected.
        /// </summary>
        public bool CarouselCanRemoveBoard => EditBoard.Id != 1;

        /// <summary>Adds a new carousel board.</summary>
        public RelayCommand AddCarouselBoardCommand { get; private set; } = null!;

        /// <summary>Deletes the selected carousel board. The first board is permanent.</summary>
        public RelayCommand RemoveCarouselBoardCommand { get; private set; } = null!;

        private void AddCarouselBoard()
        {
            // The new id is one past the highest; e.g. with ids 1, 2, 3, removing 2 gives 4 next,
            // while removing 3 gives 3 again.
            int nextId = CarouselBoards.Max(b => b.Id) + 1;
            var board = NewCarouselBoard(nextId);
            CarouselBoards.Add(board);
            // The HTML is written before the new board is selected and refreshed.
            WriteCarouselHtml();
            SelectedCarouselBoard = board;
            RefreshCarousel();
            SaveSettingsDebounced();
            SetCarouselStatus(board, $"Added {board.ShownName}. Name it, add its gifts, then tick Enable.");
        }

        private void RemoveCarouselBoard()
        {
            var board = EditBoard;
            // Board 1 is never removed, even if the command is called directly.
            if (board.Id == 1) return;
            if (MessageBox.Show($"Delete \"{board.ShownName}\" and all of its cards?\n\nAny OBS source using its link will go blank. This can't be undone.",
                    "Delete carousel", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            // After removal the board before the old position is selected, clamped into range;
            // e.g. removing index 2 selects index 1.
            int index = CarouselBoards.IndexOf(board);
            CarouselBoards.Remove(board);
            _editBoard = CarouselBoards[Math.Clamp(index - 1, 0, CarouselBoards.Count - 1)];
            WriteCarouselStateOff(board);   // an OBS source left open on this board's link goes dark
            NotifyCarouselEditBoardChanged();
            UpdateOverlayServer();
            SaveSettingsDebounced();
            StatusMessage = $"🎠 Deleted {board.ShownName}.";
        }

        /// <summary>A board wired the same way the original one always was.</summary>
        private CarouselBoard NewCarouselBoard(int id)
        {
            // New boards start on the "custom" source and are hooked before being added anywhere.
            var board = new CarouselBoard(id, "custom");
            HookCarouselBoard(board);
            return board;
        }

        /// <summary>
        /// Unhooks removed cards and hooks added ones, unhooking first so a card added twice is
        /// never hooked twice. Any change to the list refreshes the carousel unless a sync is
        /// writing to it.
        /// </summary>
        private void HookCarouselBoard(CarouselBoard board)
        {
            board.Cards.CollectionChanged += (_, args) =>
            {
                if (args.OldItems != null)
                    foreach (var c in args.OldItems.Cast<CarouselCard>()) c.PropertyChanged -= OnCarouselCardEdited;
                if (args.NewItems != null)
                    foreach (var c in args.NewItems.Cast<CarouselCard>()) { c.PropertyChanged -= OnCarouselCardEdited; c.PropertyChanged += OnCarouselCardEdited; }
                if (!_carouselSyncing) RefreshCarousel();
            };
        }

        /// <summary>Tells the editor every binding about a newly selected board.</summary>
        private void NotifyCarouselEditBoardChanged()
        {
            // Lists every property that reads the edit board; a new one that is left out keeps
            // showing the previous board's value after a switch.
            foreach (var property in new[]
            {
                nameof(SelectedCarouselBoard), nameof(CarouselEditingName), nameof(CarouselName),
                nameof(CarouselCanRemoveBoard), nameof(CarouselEnabled), nameof(CarouselTitle),
                nameof(CarouselSource), nameof(CarouselSourceIsMappings), nameof(CarouselSourceIsCustom),
                nameof(CarouselSecondsPerCard), nameof(CarouselTheme),
                nameof(CarouselShowPiShock), nameof(CarouselShowRage), nameof(CarouselShowJumpscares),
                nameof(CarouselShowRoulette), nameof(CarouselShowWheel), nameof(CarouselShowTens), nameof(CarouselShowTimedEvents),
                nameof(CarouselCards), nameof(CarouselStatus), nameof(CarouselPreview),
                nameof(CarouselOverlayUrl), nameof(CarouselOverlayFilePath), nameof(AnyCarouselEnabled)
            }) OnPropertyChanged(property);
        }

        public bool CarouselEnabled
        {
            get => EditBoard.Enabled;
            set
            {
                // SetField writes the board's field by reference and returns false when nothing
                // changed, so the steps below run only on a real change.
                if (!SetField(ref EditBoard.Enabled, value, nameof(CarouselEnabled))) return;
                OnPropertyChanged(nameof(AnyCarouselEnabled));
                EditBoard.RaiseLabel();
                UpdateOverlayServer();
                RefreshCarousel();
            }
        }

        public string CarouselTitle
        {
            get => EditBoard.Title;
            set { if (SetField(ref EditBoard.Title, value ?? string.Empty, nameof(CarouselTitle))) RefreshCarousel(); }
        }

        public string CarouselSource
        {
            get => EditBoard.Source;
            set
            {
                // A blank source falls back to "mappings".
                if (!SetField(ref EditBoard.Source, string.IsNullOrWhiteSpace(value) ? "mappings" : value, nameof(CarouselSource))) return;
                OnPropertyChanged(nameof(CarouselSourceIsMappings));
                OnPropertyChanged(nameof(CarouselSourceIsCustom));
                RefreshCarousel();
            }
        }

        public bool CarouselSourceIsMappings
        {
            get => EditBoard.IsMappings;
            // These two work as a radio pair: only a true sets the source, so unticking one
            // changes nothing.
            set { if (value) CarouselSource = "mappings"; }
        }

        public bool CarouselSourceIsCustom
        {
            get => EditBoard.IsCustom;
            set { if (value) CarouselSource = "custom"; }
        }

        public int CarouselSecondsPerCard
        {
            get => EditBoard.SecondsPerCard;
            // Kept between 2 and 60 seconds; e.g. 1 is stored as 2.
            set { if (SetField(ref EditBoard.SecondsPerCard, Math.Clamp(value, 2, 60), nameof(CarouselSecondsPerCard))) RefreshCarousel(); }
        }

        public string CarouselTheme
        {
            get => EditBoard.Theme;
            // A blank theme falls back to "dark".
            set { if (SetField(ref EditBoard.Theme, string.IsNullOrWhiteSpace(value) ? "dark" : value, nameof(CarouselTheme))) RefreshCarousel(); }
        }

        /// <summary>
        /// Each toggle refreshes the carousel only when its value actually changed.
        /// </summary>
        public bool CarouselShowPiShock { get => EditBoard.ShowPiShock; set { if (SetField(ref EditBoard.ShowPiShock, value, nameof(CarouselShowPiShock))) RefreshCarousel(); } }
        public bool CarouselShowRage { get => EditBoard.ShowRage; set { if (SetField(ref EditBoard.ShowRage, value, nameof(CarouselShowRage))) RefreshCarousel(); } }
        public bool CarouselShowJumpscares { get => EditBoard.ShowJumpscares; set { if (SetField(ref EditBoard.ShowJumpscares, value, nameof(CarouselShowJumpscares))) RefreshCarousel(); } }
        public bool CarouselShowRoulette { get => EditBoard.ShowRoulette; set { if (SetField(ref EditBoard.ShowRoulette, value, nameof(CarouselShowRoulette))) RefreshCarousel(); } }
        public bool CarouselShowWheel { get => EditBoard.ShowWheel; set { if (SetField(ref EditBoard.ShowWheel, value, nameof(CarouselShowWheel))) RefreshCarousel(); } }
        public bool CarouselShowTens { get => EditBoard.ShowTens; set { if (SetField(ref EditBoard.ShowTens, value, nameof(CarouselShowTens))) RefreshCarousel(); } }
        public bool CarouselShowTimedEvents { get => EditBoard.ShowTimedEvents; set { if (SetField(ref EditBoard.ShowTimedEvents, value, nameof(CarouselShowTimedEvents))) RefreshCarousel(); } }

        /// <summary>
        /// The selected board's own collection, so adds and removes go through the hook set in
        /// HookCarouselBoard.
        /// </summary>
        public ObservableCollection<CarouselCard> CarouselCards => EditBoard.Cards;

        /// <summary>The selected board's last status line.</summary>
        public string CarouselStatus => EditBoard.Status;

        /// <summary>Adds a blank card for the selected board to fill in by hand.</summary>
        public RelayCommand AddCarouselCardCommand { get; private set; } = null!;
        public RelayCommand<CarouselCard> RemoveCarouselCardCommand { get; private set; } = null!;
        /// <summary>Asks TikTok for the selected board's gift names and images again.</summary>
        public RelayCommand RefreshCarouselCommand { get; private set; } = null!;
        /// <summary>Puts the selected board's URL on the clipboard, ready for a Browser source.</summary>
        public RelayCommand CopyCarouselUrlCommand { get; private set; } = null!;
        /// <summary>Fills the selected board's cards from the mapping tables — one gift becomes an identical card.</summary>
        public RelayCommand ImportCarouselFromMappingsCommand { get; private set; } = null!;

        public GiftCatalogItem? CarouselGiftToAdd
        {
            get => _carouselGiftToAdd;
            set
            {
                // Nothing happens for a null pick or a repeat of the held value.
                if (!SetField(ref _carouselGiftToAdd, value, nameof(CarouselGiftToAdd)) || value == null) return;
                // Each pick adds one card with the gift's name and id, leaving its action text to
                // fill in.
                CarouselCards.Add(new CarouselCard { GiftName = value.Name, GiftId = value.GiftId });
                SaveSettingsDebounced();
                RefreshCarousel();
                SetCarouselStatus(EditBoard, $"Added {value.Name} to {CarouselEditingName}. Type what it does on its card below.");
                // Letting the box keep the pick meant choosing the same gift twice added nothing:
                // the control re-asserted the object it already held.
                _dispatcher.BeginInvoke(() => { _carouselGiftToAdd = null; OnPropertyChanged(nameof(CarouselGiftToAdd)); });
            }
        }

        /// <summary>Records a carousel status line on its own board, and shows it only while that board is selected.</summary>
        private void SetCarouselStatus(CarouselBoard board, string text)
        {
            // Status is kept on its own board so switching boards shows that board's last line.
            board.Status = text;
            // Another board finishing its sync must not name an unrelated board on the visible tab.
            if (ReferenceEquals(board, EditBoard)) OnPropertyChanged(nameof(CarouselStatus));
        }
    }
}
