/*
 * Routes wheel triggers by id and runs every wheel other than wheel 1 on its own settings, and
 * holds the fishing page's settings and status properties. A trigger goes to TriggerWheelById,
 * then through the triggers-disabled check, the cooldown check and the wheel's bounded queue in
 * TriggerExtraWheel. The queue later runs RunExtraWheelSpinAsync, which rebuilds the slices
 * through ComputeExtraWheelSegments and AddExtraWheelSlices, picks a result, writes that wheel's
 * overlay state, waits, fires the slice and holds. ApplyExtraWheelSettings rebuilds the
 * ExtraWheels list from settings and SaveExtraWheelSettings writes it back. WriteWheelIndex
 * publishes the live wheel ids from _extraWheelSnapshot. Each wheel's StateId counter is shared by
 * the game-show and classic state writes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        // ======================================================================
        // Wheel 2 (and any wheel beyond it).
        // Wheel 1 is the original wheel; each extra wheel is wholly
        // independent: its own trigger gift, its own build mode, its own
        // cooldown, its own spin queue, style and state file.
        // ======================================================================
        int TriggerWheelById(int id, string username, int count = 1, bool dryRun = false,
            Action? onSpinFinished = null, Func<bool>? mayStart = null,
            bool classicOverlay = false, bool forceJackpot = false,
            bool bypassCooldown = false, bool chainLimited = false)
        {
            // Id 1 goes to the original wheel's own trigger method with every argument passed
            // through unchanged. Any other id is looked up among the extra wheels.
            if (id == 1)
                return TriggerWheel(username, count, dryRun, onSpinFinished, mayStart, classicOverlay, forceJackpot, bypassCooldown, chainLimited);
            var extra = FindExtraWheel(id);
            // An id with no matching extra wheel is logged and returns 0. Callers see the same
            // result as a trigger whose spins were all dropped.
            if (extra == null)
            {
                DebugLog($"[Wheel] Wheel {id} doesn't exist (deleted?) — nothing spun for {username}.");
                return 0;
            }
            return TriggerExtraWheel(extra, username, count, dryRun, onSpinFinished, mayStart, classicOverlay, forceJackpot, bypassCooldown, chainLimited);
        }

        // ---- Wheel 2: spin queue + state file ----

        int TriggerWheel2(string username, int count = 1, bool dryRun = false,
            bool bypassCooldown = false, bool chainLimited = false)
            => TriggerWheelById(2, username, count, dryRun, bypassCooldown: bypassCooldown, chainLimited: chainLimited);

        // ---- Extra wheels (2 .. 10): several, all independent ----

        /// <summary>
        /// Cooldown gate, then the wheel's bounded spin queue. Queue full → the
        /// surplus spins are dropped and the status line says so.
        /// <paramref name="onSpinFinished"/> fires when a queued spin completes.
        /// Returns the number of spins queued; 0 = everything was dropped.
        /// </summary>
        int TriggerExtraWheel(ExtraWheel w, string username, int count = 1, bool dryRun = false,
            Action? onSpinFinished = null, Func<bool>? mayStart = null,
            bool classicOverlay = false, bool forceJackpot = false,
            bool bypassCooldown = false, bool chainLimited = false)
        {
            var cfg = w.Config;
            // This check runs before the cooldown, so a blocked trigger never records a cooldown
            // time. Dry runs are let through.
            if (DisablePiShockTriggers && !dryRun)
            {
                _dispatcher.Invoke(() => StatusMessage = $"{cfg.Name} blocked — PiShock triggers are disabled.");
                return 0;
            }

            // Dry runs and bypass calls neither check nor start the cooldown. The trigger is
            // recorded only after the check passes, so a trigger skipped during cooldown does not
            // extend it.
            if (!dryRun && !bypassCooldown)
            {
                if (IsCooldownActive(w.CooldownKey, cfg.CooldownSeconds))
                {
                    DebugLog($"[{cfg.Name}] On cooldown ({cfg.CooldownSeconds}s) — skipping.");
                    return 0;
                }
                RecordTrigger(w.CooldownKey);
            }

            // A positive depth clamps the request to 1..depth. For example, count 7 with depth 3
            // gives take 3, and the 4 spins over the depth are cut here and never counted as
            // dropped. With depth 0 or less there is no cap. A count of 0 or below still yields
            // one spin.
            int depth = cfg.QueueDepth;
            int take = depth > 0 ? Math.Clamp(count, 1, depth) : Math.Max(1, count);
            int queued = 0;
            // One delegate is reused for every queued spin. mayStart is checked when the queue
            // actually starts the spin, not when it is queued. If mayStart returns false then,
            // that slot finishes at once without spinning.
            Func<Task> start = mayStart == null
                ? () => RunExtraWheelSpinAsync(w, username, dryRun, classicOverlay, forceJackpot, chainLimited)
                : () => mayStart()
                    ? RunExtraWheelSpinAsync(w, username, dryRun, classicOverlay, forceJackpot, chainLimited)
                    : Task.CompletedTask;

            for (int i = 0; i < take; i++)
            {
                // With no callback, the TryEnqueue overload that returns no task is used.
                if (onSpinFinished == null)
                {
                    if (w.Queue.TryEnqueue(start, depth)) queued++;
                    continue;
                }

                // With a callback, the spin's task gets a ContinueWith on the default scheduler.
                // Without options, ContinueWith runs when the task completes, faults or is
                // cancelled, so onSpinFinished fires in every case.
                if (w.Queue.TryEnqueue(start, out Task spinTask, depth))
                {
                    queued++;
                    _ = spinTask.ContinueWith(_ => onSpinFinished(), TaskScheduler.Default);
                }
            }

            // If take is 3 and the queue had room for only 1, dropped is 2 and the status line
            // reports it. A single successful spin leaves the status line as it is; only two or
            // more spins get the queued message.
            int dropped = take - queued;
            if (dropped > 0)
            {
                DebugLog($"[{cfg.Name}] Queue full — dropped {dropped} of {take} spin(s) for {username}.");
                // Invoke runs the assignment synchronously on the dispatcher thread, so the bound
                // StatusMessage changes there even when this method runs elsewhere.
                _dispatcher.Invoke(() => StatusMessage =
                    $"🎡 {cfg.Name} — queue full, dropped {dropped} spin(s) from {username}.");
            }
            else if (queued > 1)
            {
                _dispatcher.Invoke(() => StatusMessage = $"🎡 {cfg.Name} — {queued} spins queued ({username})…");
            }

            return queued;
        }

        /// <summary>
        /// One extra wheel's spin, serialized through that wheel's queue (started
        /// by the queue loop): slices from its mode/custom list, the classic or
        /// game-show overlay flow, the wheel's own state file, then the result
        /// hold.
        /// </summary>
        async Task RunExtraWheelSpinAsync(ExtraWheel w, string username, bool dryRun = false,
            bool classicOverlay = false, bool forceJackpot = false, bool chainLimited = false)
        {
            // This is checked again at run time, so spins that were already queued when triggers
            // were disabled do nothing, unless they are dry runs.
            if (DisablePiShockTriggers && !dryRun) return;

            var cfg = w.Config;
            // Slices are rebuilt for every spin, so config or slice edits made after a spin was
            // queued apply when that spin runs.
            var segs = ComputeExtraWheelSegments(w);
            if (segs.Count == 0)
            {
                _dispatcher.Invoke(() => StatusMessage = $"🎡 {cfg.Name} — nothing to spin (add slices on its page).");
                return;
            }

            int holdMs = WheelResultHoldMs;
            int actionDelay;
            string revealNote = "";
            // classicOverlay forces the plain random pick and classic state file, even on a wheel
            // styled as a game show.
            bool useGameShow = w.Style.IsGameShow && !classicOverlay;
            WheelSegment seg;
            if (useGameShow)
            {
                // The game-show plan supplies the result, its own action delay and its note. The
                // state write takes a StateId from the same counter the classic path increments in
                // WriteExtraWheelState, so ids keep rising whichever flow ran.
                var plan = PlanGameShowSpin(segs, w.Style, cfg.GiftId, forceJackpot);
                seg = plan.Result;
                actionDelay = plan.ActionDelayMs;
                holdMs = GameShowResultHoldMs;
                revealNote = GameShowPartNote(plan);
                PlayNotificationSound();
                WriteGameShowState(w.StateFileName, cfg.Name, username, plan, w.Style,
                    Interlocked.Increment(ref w.StateId));
            }
            else
            {
                // The pick is uniform over list positions, so a slice that appears twice in the
                // list is twice as likely to land.
                int pick = Random.Shared.Next(segs.Count);
                seg = segs[pick];
                actionDelay = WheelActionDelayMs;
                PlayNotificationSound();
                // The classic state write runs in the background, and the spin goes on to its
                // delay without waiting for the file.
                WriteExtraWheelState(w, username, segs, pick);
            }
            // A blank Label falls back to DisplaySummary. The game-show note is appended only on
            // that path; otherwise revealNote stays empty.
            string label = (string.IsNullOrWhiteSpace(seg.Label) ? seg.DisplaySummary : seg.Label) + revealNote;

            // Any exception from the delay, such as one caused by a negative value, is swallowed
            // so the spin still goes on.
            try { await Task.Delay(actionDelay).ConfigureAwait(false); } catch { }

            // A test spin fires no shock action and logs the feed entry as "no trigger". Sale and
            // double-trouble slices still start their effects, and a spin-wheel slice chains into
            // a dry spin of its target wheel.
            if (dryRun)
            {
                AddTriggerFeedItem(username, $"🎡 {cfg.Name} (test) — {label}", "no trigger", 0, 0, false);
                _dispatcher.Invoke(() => StatusMessage =
                    $"🎡 {cfg.Name} (test) — landed on {label}. Nothing was fired.");
                if (seg.Kind == "sale") StartWheelSale(w.Style, cfg.Name, username, GameShowLabel(seg));
                if (seg.Kind == "doubletrouble") StartDoubleTrouble(username, "a test spin");
                // The chained dry spin goes through TriggerWheelById, so a target of 1 reaches the
                // original wheel and an unknown id only logs.
                if (WheelSegment.IsSpinWheel(seg.Kind))
                    TriggerWheelById(seg.SpinWheelTarget, username, dryRun: true);
                // Test spins keep the same result hold as real ones, because the wheel's queue
                // starts its next spin only after this method returns.
                try { await Task.Delay(holdMs).ConfigureAwait(false); } catch { }
                return;
            }

            // Real spins hand the landed slice to the shared executor with the wheel's name and
            // style. chainLimited is passed on for spin-wheel chaining.
            await ExecuteWheelSegmentAsync(seg, label, username, cfg.Name, w.Style, chainLimited).ConfigureAwait(false);

            // The hold comes after the action, keeping the result on screen before the queue moves
            // on.
            try { await Task.Delay(holdMs).ConfigureAwait(false); } catch { }
        }

        /// <summary>Resolve an extra wheel's slices from its mode (all-triggers /
        /// escalator / custom), plus the optional extra slices.</summary>
        List<WheelSegment> ComputeExtraWheelSegments(ExtraWheel w)
        {
            var cfg = w.Config;
            var segs = new List<WheelSegment>();

            // One slice is made per enabled gift mapping. A blank action type becomes "Shock" and
            // a null device becomes "All", and the label joins the gift name and its intensity.
            if (cfg.Mode == "alltriggers")
            {
                foreach (var rule in GiftMappings)
                {
                    if (!rule.IsEnabled) continue;
                    segs.Add(new WheelSegment
                    {
                        Kind = ActionKindOf(rule.ActionType),
                        ActionType = string.IsNullOrWhiteSpace(rule.ActionType) ? "Shock" : rule.ActionType,
                        Intensity = rule.Intensity,
                        DurationSeconds = rule.DurationSeconds,
                        TargetDevice = rule.TargetDevice ?? "All",
                        Label = $"{rule.GiftName} {rule.Intensity}%"
                    });
                }
            }
            else if (cfg.Mode == "escalator")
            {
                // Escalator mode builds 21 base slices: one "No shock", then 5%, 10% … 100% in
                // steps of 5, all with the wheel's shock duration and target device.
                segs.Add(new WheelSegment { Kind = "nothing", Label = "No shock" });
                for (int pct = 5; pct <= 100; pct += 5)
                    segs.Add(new WheelSegment
                    {
                        Kind = "shock", ActionType = "Shock", Intensity = pct,
                        DurationSeconds = cfg.ShockDurationSeconds, TargetDevice = cfg.TargetDevice,
                        Label = $"{pct}%"
                    });
            }
            else
            {
                // Any mode other than the two names above is treated as custom. CustomSegments is
                // copied on the dispatcher thread, directly when already on it and otherwise
                // through a synchronous Invoke, so the spin works on a snapshot.
                List<WheelSegment> custom;
                if (_dispatcher.CheckAccess())
                    custom = w.CustomSegments.ToList();
                else
                    custom = _dispatcher.Invoke(() => w.CustomSegments.ToList());
                segs.AddRange(custom);
            }

            // The extras are appended before ArrangeWheelSegments runs, so they are arranged
            // together with the mode slices.
            AddExtraWheelSlices(cfg, segs);
            ArrangeWheelSegments(segs);
            return segs;
        }

        /// <summary>Toggled extras on an extra wheel, read from that wheel's
        /// config flags.</summary>
        void AddExtraWheelSlices(WheelConfig cfg, List<WheelSegment> list)
        {
            // Each rage slice needs both the wheel's IncludeRage flag and that rage profile's own
            // enabled and access flags. This gives zero to three rage slices, numbered by profile.
            if (cfg.IncludeRage)
            {
                if (RageModeEnabled && CanRageMode)
                    list.Add(new WheelSegment { Kind = "rage", RageProfile = 1, Label = "RAGE" });
                if (RageMode2Config.Enabled && CanRageMode2)
                    list.Add(new WheelSegment { Kind = "rage", RageProfile = 2, Label = "RAGE 2" });
                if (RageMode3Config.Enabled && CanRageMode3)
                    list.Add(new WheelSegment { Kind = "rage", RageProfile = 3, Label = "RAGE 3" });
            }

            // The remaining toggles are each handed, with the list, to a shared helper that adds
            // its slices only when its flag allows.
            AddWheelTimedEventSlices(list, cfg.IncludeOpenSeason, cfg.IncludeFuzzyBuzzy, cfg.IncludeTriggerHappy);

            AddWheelDoubleTroubleSlice(list, cfg.IncludeDoubleTrouble);

            AddWheelShockBoxSlice(list, cfg.IncludeShockBox);

            AddWheelTensSlices(list, cfg.IncludeTens);

            AddWheelMegaUltraSlices(list, cfg.IncludeMegaUltra);

            // One jumpscare slice is added per enabled mapping, carrying the gift id and name. A
            // blank gift name gets a generic label.
            if (cfg.IncludeJumpscares)
                foreach (var rule in JumpscareMappings)
                    if (rule.IsEnabled)
                        list.Add(new WheelSegment
                        {
                            Kind = "jumpscare",
                            JumpscareGiftId = rule.GiftId,
                            JumpscareGiftName = rule.GiftName,
                            Label = string.IsNullOrWhiteSpace(rule.GiftName) ? "💀 Jumpscare" : "💀 " + rule.GiftName
                        });
        }

        /// <summary>Add one MEGA ULTRA RAGE slice per enabled rule that names a
        /// gift.</summary>
        void AddWheelMegaUltraSlices(List<WheelSegment> list, bool include)
        {
            // Nothing is added when the wheel's flag is off or Tens access is missing.
            if (!include || !CanTens) return;   // MEGA ULTRA requires the Tens module
            // This reads the _megaUltraRageSnapshot field, not an editable collection.
            foreach (var megaRule in _megaUltraRageSnapshot)
            {
                if (!megaRule.IsEnabled) continue;
                // A rule must name a gift by a positive id or a non-blank name. A rule with an id
                // but no name still gets a slice, labelled "MEGA ULTRA RAGE".
                if (megaRule.GiftId <= 0 && string.IsNullOrWhiteSpace(megaRule.GiftName)) continue;
                var label = string.IsNullOrWhiteSpace(megaRule.GiftName) ? "MEGA ULTRA RAGE" : megaRule.GiftName;
                list.Add(new WheelSegment { Kind = "megaultra", Label = label, MegaRule = megaRule });
            }
        }

        /// <summary>One-line summary for an extra wheel.</summary>
        void RefreshExtraWheelSummary(ExtraWheel w)
        {
            var cfg = w.Config;
            // A disabled wheel shows only "Switched off.", whatever its mode or gift.
            if (!cfg.Enabled)
            {
                w.Summary = "Switched off.";
                return;
            }
            string gift = string.IsNullOrWhiteSpace(cfg.GiftName) ? "(no trigger gift)" : cfg.GiftName;
            // This mirrors ComputeExtraWheelSegments: any mode other than the two named ones is
            // described as custom. For example, an unknown mode with 4 slices reads "4 custom
            // slice(s)".
            string what = cfg.Mode switch
            {
                "alltriggers" => "every enabled trigger",
                "escalator" => "the 5–100% escalator",
                _ => $"{w.CustomSegments.Count} custom slice(s)"
            };
            w.Summary = $"\"{cfg.Name}\" spins on {gift}, built from {what}.";
        }

        /// <summary>Write an extra wheel's overlay state file, plus the
        /// wheel's name so the page can be told apart from the others.</summary>
        void WriteExtraWheelState(ExtraWheel w, string user, List<WheelSegment> segments, int landed)
        {
            // The whole write runs as a fire-and-forget thread-pool task. Any failure is logged
            // under the wheel's name and never reaches the spin.
            _ = Task.Run(() =>
            {
                try
                {
                    var overlayFolder = GetOverlayFolder();
                    Directory.CreateDirectory(overlayFolder);

                    // Ensure the page carrying the current template version exists.
                    File.WriteAllText(Path.Combine(overlayFolder, "wheel.html"), BuildWheelHtml());

                    // The id is taken inside the background task from the counter shared with the
                    // game-show write. The file carries a new id for each spin.
                    long id = Interlocked.Increment(ref w.StateId);
                    // Each slice is sent as label, colour and kind. A blank label falls back to
                    // DisplaySummary and a blank colour to WheelSliceColor.
                    var wire = segments.Select(s => new
                    {
                        label = string.IsNullOrWhiteSpace(s.Label) ? s.DisplaySummary : s.Label,
                        color = string.IsNullOrWhiteSpace(s.Color) ? WheelSliceColor(s) : s.Color,
                        kind = s.Kind
                    }).ToArray();
                    // landed indexes the same arranged list that becomes the segments array, so it
                    // points at the winning entry of that array.
                    var obj = new
                    {
                        id,
                        version = WheelTemplateVersion,
                        landed,
                        user,
                        segments = wire,
                        wheelName = w.Name,
                        startMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        clock = DateTime.Now.ToString("HH:mm:ss")
                    };
                    var json = JsonSerializer.Serialize(obj);
                    // Each wheel writes to its own StateFileName, so wheels do not overwrite each
                    // other's state.
                    WriteOverlayStateAtomic(Path.Combine(overlayFolder, w.StateFileName), json);
                }
                catch (Exception ex)
                {
                    DebugLog($"[{w.Name}] overlay write failed: {ex.Message}");
                }
            });
        }

        // ---- Wheel list + settings ----

        /// <summary>The extra wheels as last published (read off the UI thread).</summary>
        ExtraWheel[] _extraWheelSnapshot = Array.Empty<ExtraWheel>();

        /// <summary>Keeps wheels.json writes one at a time.</summary>
        readonly object _wheelIndexGate = new();

        /// <summary>
        /// wheels.json: the ids of every live wheel (1 plus the extra wheels)
        /// and the wheel template version, for the overlay page to read.
        /// </summary>
        void WriteWheelIndex()
        {
            _ = Task.Run(() =>
            {
                try
                {
                    lock (_wheelIndexGate)
                    {
                        // Snapshot taken under the gate, with the list and the
                        // write in one critical section, so two concurrent writers
                        // can't leave a stale wheels.json behind.
                        var ids = new[] { 1 }.Concat(_extraWheelSnapshot.Select(w => w.Id)).ToArray();
                        var folder = GetOverlayFolder();
                        Directory.CreateDirectory(folder);
                        WriteOverlayStateAtomic(Path.Combine(folder, "wheels.json"),
                            JsonSerializer.Serialize(new { ids, v = WheelTemplateVersion }));
                    }
                }
                catch (Exception ex) { DebugLog($"[Wheel] wheel list write failed: {ex.Message}"); }
            });
        }

        /// <summary>
        /// Build the extra wheels from Settings (ExtraWheels, or the legacy
        /// Wheel2 fields when there is no list yet), each with its own style
        /// and custom slices.
        /// </summary>
        void ApplyExtraWheelSettings(SettingsModel settings)
        {
            // Full rebuild. Cancel every live runner first so no spin outlives
            // the wheels it belongs to.
            foreach (var old in ExtraWheels)
            {
                // Exceptions from Cancel are ignored, so one failing runner does not stop the
                // rebuild.
                try { old.Runner?.Cancel(); } catch { }
            }
            ExtraWheels.Clear();

            // Settings from before the wheel list carried only Wheel2 /
            // Wheel2CustomSegments / Wheel2Style: those become the one extra wheel.
            List<WheelConfig> loaded;
            // A null list means legacy settings. A non-null but empty list is kept as is and gives
            // no extra wheels.
            if (settings.ExtraWheels != null)
                loaded = settings.ExtraWheels.Where(c => c != null).ToList();
            else
            {
                loaded = new List<WheelConfig>();
                var legacy = settings.Wheel2;
                if (legacy != null)
                {
                    // The legacy Wheel2 config becomes wheel 2, taking its separately stored
                    // custom slices (an empty list when null) and its style.
                    legacy.Id = 2;
                    legacy.CustomSegments = settings.Wheel2CustomSegments ?? new List<WheelSegment>();
                    legacy.Style = settings.Wheel2Style;
                    loaded.Add(legacy);
                }
                else
                    loaded.Add(new WheelConfig { Id = 2 });
            }

            // Ids must stay DISTINCT or their file names (and overlay
            // addresses) collide — so a hand-edited settings file gets sane ids
            // rather than two wheels writing one state file.
            var seen = new HashSet<int>();
            // At most 9 configs are loaded. A repeated id becomes one above the highest id seen,
            // and never less than 2. For example, ids 2, 2, 3 become 2, 3, 4: the second 2 becomes
            // 3, and then the real 3 collides and becomes 4.
            foreach (var cfg in loaded.Take(9))
            {
                if (!seen.Add(cfg.Id))
                {
                    int next = Math.Max(seen.Max(), 1) + 1;
                    cfg.Id = next;
                    seen.Add(next);
                }
                // Style is copied into the wheel's own object and custom slices are added one by
                // one. The wheel is hooked before it joins ExtraWheels.
                var w = new ExtraWheel(cfg);
                w.Style.CopyFrom(cfg.Style);
                foreach (var seg in cfg.CustomSegments ?? new List<WheelSegment>()) w.CustomSegments.Add(seg);
                HookExtraWheel(w);
                ExtraWheels.Add(w);
            }
        }

        /// <summary>Snapshot every wheel's config into the settings object so it's
        /// saved (call right before SaveSettings).</summary>
        void SaveExtraWheelSettings()
        {
            var list = new List<WheelConfig>();
            foreach (var w in ExtraWheels)
            {
                // Custom slices are copied into the config as a new list, and the wheel's style
                // object itself is stored.
                w.Config.CustomSegments = w.CustomSegments.ToList();
                w.Config.Style = w.Style;
                list.Add(w.Config);
            }
            _settings.ExtraWheels = list;
            // The legacy Wheel2 fields mirror wheel 2, so builds that read
            // those fields still find it.
            var first = ExtraWheels.FirstOrDefault(x => x.Id == 2);
            _settings.Wheel2 = first?.Config ?? new WheelConfig { Id = 2 };
            _settings.Wheel2CustomSegments = first?.CustomSegments.ToList() ?? new List<WheelSegment>();
            _settings.Wheel2Style = first?.Style;
        }

        /// <summary>The fishing tab is available with Dev access.</summary>
        public bool CanFishing => CanDev;

        public bool IsFishingPage => CurrentPage == AppPage.Fishing;

        // Commands and runtime state ------------------------------------------

        public RelayCommand ShowFishingCommand { get; private set; } = null!;
        public RelayCommand StartFishingCommand { get; private set; } = null!;
        public RelayCommand StartFishingDryCommand { get; private set; } = null!;
        public RelayCommand StopFishingCommand { get; private set; } = null!;
        public RelayCommand CloseFishingCastingCommand { get; private set; } = null!;
        public RelayCommand CutFishingLineCommand { get; private set; } = null!;
        public RelayCommand CancelAllFishingCommand { get; private set; } = null!;
        public RelayCommand<string> TestFishingCastCommand { get; private set; } = null!;
        public RelayCommand TestFishingReelCommand { get; private set; } = null!;
        public RelayCommand TestFishingTapsCommand { get; private set; } = null!;
        public RelayCommand TestFishingGiftReelCommand { get; private set; } = null!;
        public RelayCommand TestFishingFrenzyCommand { get; private set; } = null!;
        public RelayCommand<string> TestFishingRarityCommand { get; private set; } = null!;
        public RelayCommand TestFishingKrakenCommand { get; private set; } = null!;
        public RelayCommand<FishRow> TestFishingFishCommand { get; private set; } = null!;
        public RelayCommand AddFishingBaitCommand { get; private set; } = null!;
        public RelayCommand<FishingBaitGiftRow> RemoveFishingBaitCommand { get; private set; } = null!;
        public RelayCommand ClearFishingStartGiftCommand { get; private set; } = null!;
        public RelayCommand ClearFishingFrenzyGiftCommand { get; private set; } = null!;
        public RelayCommand OpenFishingOverlayCommand { get; private set; } = null!;
        public RelayCommand CopyFishingOverlayCommand { get; private set; } = null!;
        public RelayCommand ResetFishingFishCommand { get; private set; } = null!;

        /// <summary>
        /// Backing fields for the fishing status and the page's pickers. All of them are set
        /// through SetField so the bound view is notified.
        /// </summary>
        string _fishingTitle = "";
        string _fishingSub = "";
        string _fishingClock = "";
        double _fishingFraction;
        bool _fishingRunning;
        string _fishingStatusLine = "";
        GiftCatalogItem? _selectedFishingGift;
        string _selectedFishingBait = "worm";
        GiftCatalogItem? _selectedFishingStartGift;
        GiftCatalogItem? _selectedFishingFrenzyGift;

        string? _fishingOverlayReadText;
        public string? FishingOverlayReadText { get => _fishingOverlayReadText; private set => SetField(ref _fishingOverlayReadText, value); }

        public string FishingTitle { get => _fishingTitle; private set => SetField(ref _fishingTitle, value); }
        public string FishingSub { get => _fishingSub; private set => SetField(ref _fishingSub, value); }
        public string FishingClock { get => _fishingClock; private set => SetField(ref _fishingClock, value); }
        public double FishingFraction { get => _fishingFraction; private set => SetField(ref _fishingFraction, value); }
        /// <summary>
        /// FishingIdle is raised only when FishingRunning actually changes, because SetField
        /// returns false for an equal value.
        /// </summary>
        public bool FishingRunning { get => _fishingRunning; private set { if (SetField(ref _fishingRunning, value)) OnPropertyChanged(nameof(FishingIdle)); } }
        public bool FishingIdle => !_fishingRunning;

        public string FishingStatusLine { get => _fishingStatusLine; private set => SetField(ref _fishingStatusLine, value); }
        public string FishingOverlayUrl => $"https://overlay-host.example/overlays/fishing.html?port={OverlayServerPort}";
        /// <summary>
        /// Both overlay addresses are built from OverlayServerPort each time they are read.
        /// </summary>
        public string FishingOverlayLocalUrl => $"http://127.0.0.1:{OverlayServerPort}/fishing.html";
        /// <summary>
        /// The suggested y position is 1380 for the "water" background and 730 for any other value.
        /// </summary>
        public string FishingOverlaySizeText =>
            $"Browser source size: 1080 × {Fishing.OverlayHeight}. On a 1080 × 1920 canvas put it at x 0, y {(Fishing.Background == "water" ? 1380 : 730)} for the gameplay box.";
        // Fishing page settings -----------------------------------------------

        /// <summary>Turns the fishing game on or off; switching it off ends
        /// any running game. The save is debounced.</summary>
        public bool FishingEnabled
        {
            get => Fishing.Enabled;
            set
            {
                // Setting the same value does nothing. Switching off also cancels every running
                // fishing game. Each real change refreshes the overlay server, marks the fishing
                // settings dirty and schedules a debounced save.
                if (Fishing.Enabled == value) return;
                Fishing.Enabled = value;
                OnPropertyChanged(nameof(FishingEnabled));
                if (!value) CancelAllFishing("Live Bait switched off");
                UpdateOverlayServer();
                _fishingDirty = true;
                SaveSettingsDebounced();
            }
        }

        /// <summary>Keyboard shortcut that opens the lake (and, while a game
        /// is running, ends it). Empty turns it off.</summary>
        public string FishingStartHotkey
        {
            get => Fishing.StartHotkey;
            set
            {
                // Input is trimmed and null becomes empty. A value equal after trimming raises no
                // change and saves nothing.
                var v = value?.Trim() ?? "";
                if (Fishing.StartHotkey == v) return;
                Fishing.StartHotkey = v;
                OnPropertyChanged(nameof(FishingStartHotkey));
                SaveSettingsDebounced();
            }
        }

        /// <summary>Result of the last start-hotkey registration.</summary>
        string _fishingHotkeyStatus = "";
        public string FishingHotkeyStatus { get => _fishingHotkeyStatus; private set => SetField(ref _fishingHotkeyStatus, value); }

        public void ReportFishingHotkeyRegistration(bool ok, string combo, string clash = "")
        {
            // A clash message takes precedence over the ok flag. Only a successful registration is
            // logged.
            if (clash.Length > 0)
            {
                FishingHotkeyStatus = $"{combo} is already the {clash} hotkey. Pick a different combo.";
                return;
            }
            FishingHotkeyStatus = ok
                ? $"{combo} opens the lake, or ends the game running."
                : $"{combo} could not be registered: another app may already use it.";
            if (ok) DebugLog($"[Fishing] Start/stop hotkey registered: {combo}");
        }

        public bool FishingBackgroundFull
        {
            // Any background other than "water", an empty one included, counts as full.
            get => Fishing.Background != "water";
            set
            {
                // Like a radio button, only an assignment of true acts. Both flags are
                // re-announced and the edit is recorded.
                if (!value) return;
                Fishing.Background = "full";
                OnPropertyChanged(nameof(FishingBackgroundFull));
                OnPropertyChanged(nameof(FishingBackgroundWater));
                OnFishingEdited();
            }
        }

        public bool FishingBackgroundWater
        {
            get => Fishing.Background == "water";
            set
            {
                if (!value) return;
                Fishing.Background = "water";
                OnPropertyChanged(nameof(FishingBackgroundWater));
                OnPropertyChanged(nameof(FishingBackgroundFull));
                OnFishingEdited();
            }
        }

        /// <summary>Gift picked to add as paid bait.</summary>
        public GiftCatalogItem? SelectedFishingGift
        {
            get => _selectedFishingGift;
            set => SetField(ref _selectedFishingGift, value);
        }

        /// <summary>Bait picked on the page; null falls back to "worm".</summary>
        public string SelectedFishingBait
        {
            get => _selectedFishingBait;
            // A null from the view is stored as "worm", so the bait is never null.
            set => SetField(ref _selectedFishingBait, value ?? "worm");
        }

        public GiftCatalogItem? SelectedFishingStartGift
        {
            get => _selectedFishingStartGift;
            set
            {
                // An unchanged or null pick returns at once, so clearing the picker leaves the
                // saved start gift in place.
                if (!SetField(ref _selectedFishingStartGift, value) || value == null) return;
                Fishing.StartGiftId = value.GiftId;
                Fishing.StartGiftName = value.Name;
                OnPropertyChanged(nameof(FishingStartGiftText));
                OnFishingEdited();
            }
        }

        /// <summary>
        /// The text depends on HasStartGift, so it is re-announced whenever the start gift changes.
        /// </summary>
        public string FishingStartGiftText =>
            Fishing.HasStartGift
                ? $"{Fishing.StartGiftName} opens the lake when no game is running, and is that viewer's first cast."
                : "None. Only the Start button and the hotkey open the lake.";

        public GiftCatalogItem? SelectedFishingFrenzyGift
        {
            get => _selectedFishingFrenzyGift;
            set
            {
                // As with the start gift, clearing this picker does not clear the saved frenzy
                // gift.
                if (!SetField(ref _selectedFishingFrenzyGift, value) || value == null) return;
                Fishing.FrenzyGiftId = value.GiftId;
                Fishing.FrenzyGiftName = value.Name;
                OnPropertyChanged(nameof(FishingFrenzyGiftText));
                OnFishingEdited();
            }
        }

        /// <summary>
        /// The frenzy length is read from the settings each time, so the text shows the current
        /// FrenzySeconds.
        /// </summary>
        public string FishingFrenzyGiftText =>
            Fishing.HasFrenzyGift
                ? $"{Fishing.FrenzyGiftName} starts a {Fishing.FrenzySeconds} s Fishing Frenzy while casting is open: free casts lose their cooldown and bites come twice as fast."
                : "None. No gift starts a Frenzy.";
    }
}
