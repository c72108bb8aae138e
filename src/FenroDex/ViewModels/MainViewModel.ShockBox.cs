/*
 * Turns a Shock Box result into its consequence, keeps a rolling game log, builds the live status
 * text for the page, and writes the overlay's HTML and JSON state. FireShockBoxPrize checks the
 * gate for the prize's kind. It starts the consequence on a background task or the dispatcher,
 * then always logs the outcome and adds a feed item. RefreshShockBoxLive and BuildShockBoxState
 * each read one snapshot from _shockBox, and the overlay's game times go through SbW to become
 * wall-clock values. The HTML template is read from the assembly once, cached in
 * _shockBoxTemplate, and has its placeholders filled on every build.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FenroDex.Models;
using FenroDex.Services.ShockBox;

namespace FenroDex.ViewModels;

    public sealed partial class MainViewModel
    {
        /// <summary>
        /// Fires a prize — the one place a Shock Box result becomes a consequence.
        /// Every kind routes through the consequence's own gates, so chat can't get
        /// anything that's switched off, and a prize that can't fire says why.
        /// The sound prize rings the alert the tester picked for it, with no overlay.
        /// </summary>
        private void FireShockBoxPrize(SbPrize p, string who)
        {
            // why stays null when the prize fires; a gate that refuses sets the reason and breaks
            // out of its case, and the log line after the switch reports it.
            string why = null;
            switch (p.Kind)
            {
                case "roulette":
                    if (!RouletteEnabled) { why = "the roulette is switched off"; break; }
                    // Each trigger runs through Task.Run so the calling thread never waits on the
                    // consequence itself.
                    Task.Run(() => TriggerRoulette(who));
                    break;
                case "wheel":
                    if (!WheelIsOn(p.WheelId)) { why = WheelNameById(p.WheelId) + " is switched off"; break; }
                    // Armed before the spin starts, so the spin knows who it is for.
                    _shockBoxWheelGuardFor = who;
                    // The guard expires 300000 ms after now on the TickCount64 clock; the player
                    // is stored first, and the deadline goes through Volatile.Write so other
                    // threads see it.
                    Volatile.Write(ref _shockBoxWheelGuardUntil, Environment.TickCount64 + 300000);
                    // The spin is started only after both guard fields are set.
                    Task.Run(() => TriggerWheelById(p.WheelId, who, 1, false, null, null, false, false, true, false));
                    break;
                case "doubletrouble":
                    Task.Run(() =>
                    {
                        // StartDoubleTrouble reports failure only after the task runs, so the
                        // shared log line below has already said "Fired"; this extra line is
                        // marshalled to the dispatcher because ShockBoxLog changes
                        // ShockBoxLogRows.
                        if (!StartDoubleTrouble(who, "Shock Box"))
                            _dispatcher.BeginInvoke(() => ShockBoxLog("Double Trouble didn't start: it's switched off."));
                    });
                    break;
                case "rage":
                    // Profiles 2 and 3 use their own config; any other value, 0 and 1 included,
                    // falls to the default rage mode. This case checks no gate here.
                    switch (p.RageProfile)
                    {
                        case 2: TriggerRageProfile(RageMode2Config, 2, who); break;
                        case 3: TriggerRageProfile(RageMode3Config, 3, who); break;
                        default: TriggerRageMode(who); break;
                    }
                    break;
                case "triggerhappy":
                    if (!TriggerHappy.Enabled || !CanTriggerHappy) { why = "Trigger Happy is switched off"; break; }
                    // OpenTimedWindow is queued on the UI thread rather than run inline.
                    _dispatcher.BeginInvoke(() => OpenTimedWindow(TriggerHappy, who));
                    break;
                case "openseason":
                    if (!OpenSeason.Enabled || !CanOpenSeason) { why = "Open Season is switched off"; break; }
                    _dispatcher.BeginInvoke(() => OpenTimedWindow(OpenSeason, who));
                    break;
                case "tens":
                    // A missing or non-TENS tag is reported the same way as TENS being off.
                    if (p.Tag is TensMappingRule tensRule && TensEnabled && CanTens)
                        Task.Run(() => FireTensRule(tensRule, who, "Shock Box", 1));
                    else
                        why = "the TENS is switched off";
                    break;
                case "jumpscare":
                    // Only enabled mappings count; with 3 enabled, Next(3) returns 0, 1 or 2, so
                    // each has an equal chance.
                    var scares = JumpscareMappings.Where(j => j.IsEnabled).ToList();
                    if (scares.Count == 0 || !JumpscareEnabled) { why = "jumpscares are switched off"; break; }
                    EnqueueJumpscare(scares[Random.Shared.Next(scares.Count)], who,
                        "📦 SHOCK BOX — jumpscare", true);
                    break;
                case "sound":
                    // Sound has no feature gate; a tag that is not a SoundAlertRule plays nothing,
                    // but why stays null.
                    if (p.Tag is SoundAlertRule soundRule)
                        // Plays the real alert, no overlay.
                        _dispatcher.BeginInvoke(() => QueueSoundAlert(soundRule, "Shock Box"));
                    break;
            }
            // The dispatcher always receives one line, for example "Rage Mode 2 didn't fire:
            // Trigger Happy is switched off." when a gate refused, or "Fired: <label>." otherwise.
            _dispatcher.BeginInvoke(() => ShockBoxLog(why == null ? "Fired: " + p.Label + "." : p.Label + " didn't fire: " + why + "."));
            // The feed item is added whether or not a gate refused; the last flag is true only for
            // the rage kind.
            AddTriggerFeedItem(who, "📦 SHOCK BOX — " + p.Label, p.Label, 0, 0, p.Kind == "rage");
        }

        /// <summary>
        /// A note goes to three places: the Shock Box status line, the app-wide status with the box
        /// prefix, and the log.
        /// </summary>
        private void ShockBoxNote(string text)
        {
            ShockBoxStatusLine = text;
            StatusMessage = "📦 SHOCK BOX — " + text;
            ShockBoxLog(text);
        }

        private void ShockBoxLog(string text)
        {
            // Blank text is dropped, so the log never holds an empty row.
            if (string.IsNullOrWhiteSpace(text))
                return;
            DebugLog("[ShockBox] " + text);
            // Newest rows go on top with a local HH:mm:ss stamp.
            ShockBoxLogRows.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + text);
            // Keeps at most 80 rows by dropping the oldest from the end.
            while (ShockBoxLogRows.Count > 80)
                ShockBoxLogRows.RemoveAt(ShockBoxLogRows.Count - 1);
        }

        /// <summary>
        /// Rounds up to whole seconds and never goes below zero: 1 ms and 1000 ms give "1 s", 1001
        /// ms gives "2 s", and -2000 ms gives "0 s".
        /// </summary>
        private static string Secs(long ms) => $"{Math.Max(0L, (ms + 999) / 1000)} s";

        private void RefreshShockBoxLive()
        {
            // With no game service there is nothing to show, and every live field keeps its last
            // value.
            if (_shockBox == null)
                return;
            var s = _shockBox.Snapshot();
            // Running means any phase except Idle.
            ShockBoxRunning = s.Phase != SbPhase.Idle;

            string whose = s.Dry ? "Test game · " : "";
            string who = s.ChatDecides ? "chat votes" : "@" + s.Player;
            // With no deadline set, left is 0, so the clock reads "0 s".
            long left = s.Deadline > 0 ? s.Deadline - s.Now : 0;
            switch (s.Phase)
            {
                case SbPhase.Pick:
                    ShockBoxTitle = whose + "@" + s.Player + " bought in · picking your case";
                    ShockBoxClock = Secs(left) + " left";
                    break;
                case SbPhase.Open:
                    // Round is zero-based in the snapshot, so Round 0 is shown as "Round 1 of N".
                    ShockBoxTitle = $"{whose}Round {s.Round + 1} of {ShockBoxGame.Rounds.Length} · {s.ToOpen} to open · {who}";
                    ShockBoxClock = s.Deadline > 0 ? Secs(left) + " for this case" : "showing a case";
                    break;
                case SbPhase.Offer:
                    // The offer number is how many offers have been made so far.
                    ShockBoxTitle = $"{whose}Offer {s.Offers.Count} of {ShockBoxGame.Rounds.Length}: {s.OfferLabel} · {who}";
                    ShockBoxClock = Secs(left) + " to answer";
                    break;
                case SbPhase.Final:
                    ShockBoxTitle = $"{whose}Last two: case {s.Mine} or case {s.FinalOther} · {who}";
                    ShockBoxClock = Secs(left) + " to answer";
                    break;
                case SbPhase.Results:
                    // A Results phase with no result object shows "?" as the prize.
                    ShockBoxTitle = whose + "Game over: " + (s.Result?.Prize.Label ?? "?");
                    // Once ResultsUntil has passed, the difference is negative and Secs shows "0
                    // s".
                    ShockBoxClock = "overlay hides in " + Secs(s.ResultsUntil - s.Now);
                    break;
                default:
                    ShockBoxTitle = "No game running";
                    ShockBoxClock = "";
                    break;
            }

            // Only in chat-vote mode: the top four choices by count, for example " · votes: 3 ×5,
            // 7 ×2".
            string votes = s.ChatDecides && s.Votes.Count > 0
                ? " · votes: " + string.Join(", ", s.Votes.OrderByDescending(v => v.Value).Take(4)
                    .Select(v => $"{v.Key} ×{v.Value}"))
                : "";
            // While idle this shows the queue or a waiting line; otherwise it shows the player's
            // case, the offers joined with arrows, whether the big prize is sealed, the queue and
            // the votes.
            ShockBoxSub = s.Phase == SbPhase.Idle
                ? (s.Line.Count > 0
                    ? "Next in line: " + string.Join(", ", s.Line.Select(l => "@" + l)) + "."
                    : "Waiting for someone to send the buy-in gift.")
                : "Your case: " + (s.Mine > 0 ? s.Mine.ToString() : "not picked yet")
                  + " · offers so far: " + (s.Offers.Count == 0 ? "none" : string.Join(" → ", s.Offers.Select(o => o + "%")))
                  + (s.BigSealed ? " · " + s.BigSealedLabel + " is still sealed" : s.Mine > 0 ? " · the big prize is gone" : "")
                  + (s.Line.Count > 0 ? " · next up: " + string.Join(", ", s.Line.Select(l => "@" + l)) : "")
                  + votes;

            // Each case becomes one row that marks the player's case and any opened case.
            Replace(ShockBoxCaseRows, s.Cases.Select(c =>
                $"Case {c.No}{(c.No == s.Mine ? " (yours)" : "")}: {c.Prize.Label}{(c.Open ? " · opened" : "")}"), "No game running");

            // The time since the overlay last read state is shown to one decimal, and only while
            // the overlay server runs.
            ShockBoxOverlayReadText = _overlayServer.IsRunning
                ? (_overlayServer.LastShockBoxReadUtc is DateTime u
                    ? $"Overlay last read {(DateTime.UtcNow - u).TotalSeconds:0.0} s ago."
                    : "No overlay has read the game yet.")
                : "The overlay server is not running.";
        }

        private void WriteShockBoxHtml()
        {
            // Write failures are logged rather than thrown, so a locked folder never stops the
            // game.
            try
            {
                string folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                // The page is rebuilt from the template on every write, so the current port and
                // poll interval are filled in.
                File.WriteAllText(Path.Combine(folder, "shockbox.html"), BuildShockBoxHtml());
            }
            catch (Exception ex)
            {
                DebugLog("[ShockBox] overlay html write failed: " + ex.Message);
            }
        }

        private string BuildShockBoxHtml()
        {
            // The overlay page ships as an embedded resource; it is read once and kept.
            if (_shockBoxTemplate == null)
            {
                // The first resource name ending in shockbox.html, compared without case, is used.
                var assembly = Assembly.GetExecutingAssembly();
                string resource = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("shockbox.html", StringComparison.OrdinalIgnoreCase));
                using var stream = resource == null ? null : assembly.GetManifestResourceStream(resource);
                // A missing resource returns an empty page and leaves the cache null, so the next
                // call looks again.
                if (stream == null)
                {
                    DebugLog("[ShockBox] embedded overlay html not found");
                    return "<!DOCTYPE html><html><body></body></html>";
                }
                using var reader = new StreamReader(stream);
                _shockBoxTemplate = reader.ReadToEnd();
            }
            // The placeholders are filled on every call, not cached; the template value "4"
            // matches tpl = 4 in the state JSON.
            return _shockBoxTemplate
                .Replace("__STATE_URL__", $"http://127.0.0.1:{OverlayServerPort}/shockbox-state.json")
                .Replace("__POLL_MS__", ShockBoxPollMs.ToString())
                .Replace("__TPL__", "4");
        }

        private void WriteShockBoxState()
        {
            // This check also covers BuildShockBoxState, which reads _shockBox without checking
            // it.
            if (_shockBox == null)
                return;
            try
            {
                // Serialization and the file write share one try, so either failure is only
                // logged.
                string json = JsonSerializer.Serialize(BuildShockBoxState());
                string folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                WriteOverlayStateAtomic(Path.Combine(folder, "shockbox-state.json"), json);
            }
            catch (Exception ex)
            {
                DebugLog("[ShockBox] state write failed: " + ex.Message);
            }
        }

        /// <summary>Turns a monotonic game time into wall-clock ms for the overlay; 0 stays 0.</summary>
        private static long SbW(long mono) => mono > 0 ? mono + ShockBoxWallOffset : 0;

        // --- overlay contract: the overlay page reads this state ---
        /// <summary>
        /// The game state the overlay draws: which case the player grabbed, what
        /// the opened cases held, the offers, the final pair and the result.
        /// </summary>
        private object BuildShockBoxState()
        {
            // A single snapshot keeps every field of this write consistent with the others.
            var s = _shockBox.Snapshot();
            var cfg = ShockBox;
            // The result beat shows what every case held.
            bool showAll = s.Phase == SbPhase.Results;
            // writeId goes up on every build, so a reader can tell a new write from a repeated
            // one; board lists the unopened prizes from most to fewest points.
            return new
            {
                tpl = 4,
                writeId = Interlocked.Increment(ref _shockBoxWriteId),
                wallNow = SbW(s.Now),
                show = cfg.Enabled && CanShockBox,
                shocksDisabled = DisablePiShockTriggers,
                heightPercent = cfg.OverlayHeight,
                keepClear = cfg.KeepClear,
                backdropPercent = cfg.BackdropPercent,
                phase = s.Phase.ToString().ToLowerInvariant(),
                gameId = s.GameId,
                player = s.Player,
                chatDecides = s.ChatDecides,
                dry = s.Dry || cfg.DryRun,
                deadline = SbW(s.Deadline),
                revealUntil = SbW(s.RevealUntil),
                resultsUntil = SbW(s.ResultsUntil),
                round = s.Round + 1,
                rounds = ShockBoxGame.Rounds.Length,
                toOpen = s.ToOpen,
                mine = s.Mine,
                lastOpened = s.LastOpened,
                finalOther = s.FinalOther,
                cases = s.Cases.Select(c => (showAll || c.Open) ? (object)new { no = c.No, open = true, value = c.Prize.Label, group = c.Prize.Group } : new { no = c.No, open = false }),
                board = s.Cases.Where(c => !c.Open).OrderByDescending(c => c.Prize.Points).Select(c => new { label = c.Prize.Label, group = c.Prize.Group }),
                offers = s.Offers,
                offer = s.Offer,
                offerSec = cfg.OfferShockSeconds,
                offerLabel = s.OfferLabel,
                sealedBig = s.BigSealedLabel,
                votes = s.Votes,
                line = s.Line,
                results = s.Result is { } r ? (object)new
                {
                    // Case numbers are 1-based positions, so case n's prize is read from s.Cases[n
                    // - 1] (OtherNo 4 reads Cases[3]); a 0 number gives empty strings, and the
                    // kept case is filled only when how is "took".
                    how = r.How, // took | swapped | flat
                    prize = r.Prize.Label,
                    group = r.Prize.Group,
                    mineNo = r.MineNo,
                    otherNo = r.OtherNo,
                    otherValue = r.OtherNo > 0 ? s.Cases[r.OtherNo - 1].Prize.Label : "",
                    otherGroup = r.OtherNo > 0 ? s.Cases[r.OtherNo - 1].Prize.Group : "",
                    keptValue = r.How == "took" && s.Mine > 0 ? s.Cases[s.Mine - 1].Prize.Label : "",
                    keptGroup = r.How == "took" && s.Mine > 0 ? s.Cases[s.Mine - 1].Prize.Group : "",
                    bestRefused = r.BestRefused,
                } : null,
                buyInItem = cfg.HasBuyInGift ? new
                {
                    name = cfg.BuyInGiftName,
                    pic = ImageFor(cfg.BuyInGiftName, cfg.BuyInGiftId),
                    cdn = CdnImageFor(cfg.BuyInGiftName, cfg.BuyInGiftId),
                } : null,
                prefix = ShockPassPrefixChar.ToString(),
            };
        }
    }
