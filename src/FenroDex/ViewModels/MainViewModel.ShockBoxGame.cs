using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using FenroDex.Models;
using FenroDex.Services;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Threading.Channels;
using FenroDex.Services.ShockBox;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>The running Shock Box game; built once the page is set up.</summary>
    private ShockBoxGame? _shockBox;

    /// <summary>Bumped by a cancel, so device prizes queued before it are dropped.</summary>
    private int _shockBoxCancelGen;

    /// <summary>Something changed: write the overlay state on the next loop pass.</summary>
    private volatile bool _shockBoxDirty;

    /// <summary>The last "waiting in line" reason said, so it is said once.</summary>
    private string _shockBoxLineHold = string.Empty;

    /// <summary>A spin won in a Shock Box case: who it is for, and until when it can't buy another game.</summary>
    private string? _shockBoxWheelGuardFor;
    private long _shockBoxWheelGuardUntil;

    private string? _shockBoxTemplate;
    private long _shockBoxWriteId;

    /// <summary>How often the Shock Box overlay page polls its state file.</summary>
    private const int ShockBoxPollMs = 200;
    /// <summary>How often the carousel overlay page polls its state file.</summary>
    private const int CarouselPollMs = 1000;

    public System.Collections.ObjectModel.ObservableCollection<string> ShockBoxCaseRows { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<string> ShockBoxLogRows { get; } = new();

    /// <summary>A jackpot-group prize.</summary>
    private static SbPrize Big(string kind, string label, int rage) =>
        new() { Kind = kind, Group = "big", Label = label, RageProfile = rage, Points = SbPrize.PointsFor(kind, rage: rage) };

    /// <summary>A medium-group prize.</summary>
    private static SbPrize Mid(string kind, string label, int rage = 0, int wheelId = 0) =>
        new() { Kind = kind, Group = "med", Label = label, RageProfile = rage, WheelId = wheelId, Points = SbPrize.PointsFor(kind, rage: rage) };

    /// <summary>
    /// A prize enters the pool only when it is ticked in the Shock Box settings, its feature is
    /// enabled and its Can… flag allows it.
    /// </summary>
    private SbPool BuildShockBoxPool()
    {
        var c = ShockBox;
        var p = new SbPool();

        // BIG — jackpots only.
        if (c.BigRage3 && RageMode3Config.Enabled && CanRageMode3) p.Big.Add(Big("rage", "RAGE 3", 3));
        if (c.BigRage2 && RageMode2Config.Enabled && CanRageMode2) p.Big.Add(Big("rage", "RAGE 2", 2));
        if (c.BigOpenSeason && OpenSeason.Enabled && CanOpenSeason) p.Big.Add(Big("openseason", "Open Season", 0));
        if (c.BigTriggerHappy && TriggerHappy.Enabled && CanTriggerHappy) p.Big.Add(Big("triggerhappy", "Trigger Happy", 0));

        // MEDIUM — anything you'd be ok getting for free.
        if (c.MedRage1 && RageModeEnabled && CanRageMode) p.Med.Add(Mid("rage", "Rage 1", 1));
        foreach (int wid in c.MedWheels ?? new List<int>()) if (WheelIsOn(wid)) p.Med.Add(Mid("wheel", $"{WheelNameById(wid)} spin", wheelId: wid));
        if (c.MedRoulette && RouletteEnabled && CanProFeatures) p.Med.Add(Mid("roulette", "Roulette pull"));
        if (c.MedDoubleTrouble && CanDoubleTrouble)
        {
            p.Med.Add(Mid("doubletrouble", "Double Trouble"));
        }

        // DAY — the regulars. Gift mappings…
        foreach (var r in _dispatcher.CheckAccess() ? GiftMappings.ToList() : _dispatcher.Invoke(() => GiftMappings.ToList()))
        {
            if (!r.IsEnabled) continue;
            // The buy-in gift runs the game, it never lands in one as a shock.
            if (c.HasBuyInGift && GiftMatchesConfig(c.BuyInGiftId, c.BuyInGiftName, r.GiftId, r.GiftName, r.ImageHash)) continue;
            var (_, _, _, intensity, seconds, kind2) = ResolveMappingAction(r, 1);
            // Only shock, vibrate and beep mappings become prizes. Any other action is skipped.
            string kind = (kind2 ?? "").ToLowerInvariant() switch { "shock" => "shock", "vibrate" => "vibrate", "beep" => "beep", _ => null };
            if (kind is null) continue;
            // The seconds are held between 0.3 and 15. For example, 20 becomes 15 and 0.1 becomes
            // 0.3.
            seconds = Math.Clamp(seconds, 0.3, 15);
            string label = kind switch { "shock" => $"Shock {intensity}% · {seconds:0.#}s", "vibrate" => $"Vibrate {intensity}%", _ => "Beep" };
            var prize = new SbPrize
            {
                // Target comes from the MAPPING ("All" when it was saved without one): prizes carry it and the
                // executor uses it, so Shock Box fires exactly like the mapping would.
                Kind = kind, Group = "day", Label = label, Intensity = intensity, Seconds = seconds,
                TargetDevice = string.IsNullOrWhiteSpace(r.TargetDevice) ? "All" : r.TargetDevice,
                Points = SbPrize.PointsFor(kind, intensity, seconds, 1), Tag = r,
            };
            // Offers take every shock mapping even when DayMappings is off. Only the everyday
            // cases depend on that tick.
            if (c.DayMappings) p.Day.Add(prize);
            if (kind == "shock") p.Offers.Add(prize);
        }
        // …every enabled TENS preset…
        if (c.DayTens && TensEnabled && CanTens)
            foreach (var t in TensMappings.Where(t => t.IsEnabled).ToList())
                p.Day.Add(new SbPrize { Kind = "tens", Group = "day", Label = "TENS · " + t.EffectSummary,
                    Points = SbPrize.PointsFor("tens", t.TargetIntensity * 100 / Math.Max(1, JumperProtocol.MaxIntensity), 0, 1), Tag = t });
        // …jumpscares, if one is configured…
        if (c.DayJumpscares && JumpscareEnabled && CanJumpscares && JumpscareMappings.Any(j => j.IsEnabled))
            p.Day.Add(new SbPrize { Kind = "jumpscare", Group = "day", Label = "Jumpscare",
                Points = SbPrize.PointsFor("jumpscare", 0, 0, 1) });
        // …and sounds.
        if (c.DaySounds && CanSounds)
            foreach (var sa in SoundAlerts.Where(s => s.IsEnabled && !string.IsNullOrWhiteSpace(s.SoundPath)).ToList())
                p.Day.Add(new SbPrize { Kind = "sound", Group = "day", Label = "Sound · " + sa.SoundName,
                    Points = SbPrize.PointsFor("sound", 0, 0, 1), Tag = sa });

        return p;
    }

    /// <summary>Describes what the pool holds right now, and warns about settings that leave cases empty.</summary>
    private void RefreshShockBoxPool()
    {
        static string Names(List<SbPrize> list) =>
            list.Count != 0 ? string.Join(", ", list.Select(x => x.Label).Distinct()) : "none";

        try
        {
            var pool = BuildShockBoxPool();
            string offers = pool.Offers.Count != 0
                ? $"your {pool.Offers.Count} shock mapping{(pool.Offers.Count == 1 ? "" : "s")} ({string.Join(", ", pool.Offers.OrderBy(o => o.Points).Select(o => o.Label).Distinct())})"
                : "no shock mappings, so a made-up shock";
            string dayFrom = pool.Day.Count <= 0
                ? ""
                : $" ({pool.Day.Count(d => d.IsDevice)} from your gift mappings{(pool.Day.Any(d => d.Kind == "tens") ? ", TENS presets" : "")}{(pool.Day.Any(d => d.Kind == "jumpscare") ? ", jumpscares" : "")}{(pool.Day.Any(d => d.Kind == "sound") ? ", sounds" : "")})";
            ShockBoxPoolText =
                $"Offers come from: {offers}\n" +
                $"Big ({ShockBox.BigCases} a game): {Names(pool.Big)}\n" +
                $"Medium ({ShockBox.MediumCases}): {Names(pool.Med)}\n" +
                $"Everyday ({ShockBox.EverydayCases}): {pool.Day.Count} prize{(pool.Day.Count == 1 ? "" : "s")} to draw from{dayFrom}\n" +
                $"Safe: {ShockBox.SafeCases}";

            var warnings = new List<string>();
            if (!ShockBox.HasBuyInGift)
                warnings.Add("Pick a buy-in gift, or only the Start buttons can start a game.");
            if (pool.Big.Count == 0)
                warnings.Add("No big prize can run, so no game can start. Switch on Rage 2 or 3, Open Season or Trigger Happy, and tick it below.");
            if (pool.Day.Count == 0)
                warnings.Add("Nothing everyday can run, so those cases will be Safe.");
            // These are counted for the warning only. When fired, each one is capped at
            // MaxIntensityAllowed.
            int over = pool.Day.Count(d => d.Kind == "shock" && d.Intensity > MaxIntensityAllowed);
            if (over > 0)
                warnings.Add($"{over} of your shock mappings go above your max intensity ({MaxIntensityAllowed}%). They fire at {MaxIntensityAllowed}%.");
            ShockBoxPoolWarning = string.Join("\n", warnings);
        }
        catch (Exception ex) { DebugLog("[ShockBox] pool: " + ex.Message); }
    }

    /// <summary>Start a game from the page, for the given player; a dry game sends nothing to any device.</summary>
    private void StartShockBoxGame(string player, bool dryRun)
    {
        if (_shockBox is null) return;
        if (!CanShockBox)
        {
            StatusMessage = "📦 Shock Box is Owner only.";
            return;
        }
        if (!dryRun && DisablePiShockTriggers)
        {
            ShockBoxNote("Triggers are disabled, so no game can start. Use Start a test game to try it.");
            return;
        }
        if (_shockBox.IsRunning)
        {
            ShockBoxNote("A game is already running.");
            return;
        }
        // Starting from the page switches Shock Box on if it was off.
        if (!ShockBox.Enabled) ShockBoxEnabled = true;
        UpdateOverlayServer();
        WriteShockBoxHtml();
        _shockBox.MaxOfferPercent = MaxIntensityAllowed;
        // A game is dry when it is started as a test or when the Shock Box settings ask for a dry
        // run.
        var (ok, msg) = _shockBox.Start(player, BuildShockBoxPool(), dryRun || ShockBox.DryRun);
        ShockBoxNote(ok ? (dryRun ? "Test game (dry run): " : "") + msg : "Could not start: " + msg);
        _shockBoxDirty = true;
    }

    /// <summary>Speaks for the current player from the page, to test a step.</summary>
    private void ShockBoxSay(string word, int no)
    {
        if (_shockBox is null || !_shockBox.IsPlaying)
        {
            ShockBoxNote("No game is being played.");
            return;
        }
        string player = _shockBox.Player;
        if (word == "case" && no == 0)
        {
            // No case number given: let the game pick one.
            var move = _shockBox.RandomMove();
            // Only a case move is used. No move, or a move of another kind, means there is no case
            // to open at this step.
            if (move is not { } m || m.Item1 != "case")
            {
                ShockBoxNote("There's no case to open right now.");
                return;
            }
            no = m.Item2;
        }
        bool ok = _shockBox.Command(player, word, no);
        ShockBoxNote(ok
            ? $"Test: @{player} said {(word == "case" ? "#open " + no : "#" + word)}."
            : "Test: #" + word + " doesn't fit this step.");
        _shockBoxDirty = true;
    }

    public void CancelShockBox(string reason, bool keepLine = false)
    {
        if (_shockBox is null) return;
        // This is bumped before Abort so a send that is already queued sees the new generation
        // even if Abort finds nothing to stop.
        Interlocked.Increment(ref _shockBoxCancelGen);        // invalidate sends already queued
        if (_shockBox.Abort(reason, keepLine))
        {
            DebugLog("[ShockBox] cancelled: " + reason);
            // The line is only reported when it was kept. Otherwise the count reads 0.
            int waiting = keepLine ? _shockBox.LineCount : 0;
            _dispatcher.BeginInvoke(() => ShockBoxNote($"Game ended ({reason}). Nothing fired." +
                (waiting > 0 ? $" {waiting} viewer{(waiting == 1 ? " is" : "s are")} still in line; the next plays in a few seconds." : "")));
        }
        _shockBoxDirty = true;
    }

    private void ShutdownShockBox()
    {
        // Each step is caught on its own so closing carries on if the cancel throws.
        try { CancelShockBox("the app is closing"); } catch { }
        try { _shockBoxCts?.Cancel(); } catch { }
    }

    /// <summary>If this gift is the configured buy-in, the viewer buys a game.
    /// Returns false for any other gift, so the caller carries on to shock mappings.</summary>
    private bool TryShockBoxBuyIn(string username, int giftId, string giftName, string giftHash)
    {
        var c = ShockBox;
        if (_shockBox is null || !c.Enabled || !CanShockBox || !c.HasBuyInGift || DisablePiShockTriggers) return false;
        if (!GiftMatchesConfig(c.BuyInGiftId, c.BuyInGiftName, giftId, giftName, giftHash)) return false;
        BuyShockBoxGame(username, "with " + giftName);
        return true;
    }

    /// <summary>Start a game for the viewer, or put them in line if one can't start now.</summary>
    private void BuyShockBoxGame(string username, string via)
    {
        if (_shockBox is null) return;
        if (_shockBox.CanStartNow)
        {
            _shockBox.MaxOfferPercent = MaxIntensityAllowed;
            var (ok, msg) = _shockBox.Start(username, BuildShockBoxPool(), ShockBox.DryRun);
            DebugLog($"[ShockBox] {username} bought in {via}: {(ok ? msg : "could not start: " + msg)}");
            _dispatcher.BeginInvoke(() =>
            {
                if (ok) { UpdateOverlayServer(); WriteShockBoxHtml(); }
                ShockBoxNote(ok ? $"@{username} bought in {via}! {msg}" : $"@{username} bought in {via}, but the game couldn't start: {msg}.");
            });
        }
        else
        {
            // The reason is read before joining, and JoinLine returns 0 or less when the line is
            // full.
            string why = _shockBox.WaitReason;
            int n = _shockBox.JoinLine(username);
            _dispatcher.BeginInvoke(() => ShockBoxNote(n > 0
                ? $"@{username} bought in {via} and is number {n} in line ({(why.Length > 0 ? why : "starting")})."
                : $"@{username} bought in {via}, but the line is full, so it didn't buy a game."));
        }
        _shockBoxDirty = true;
    }

    // ===== Shock Box buy-in by wheel landing =====

    /// <summary>A wheel landed on Shock Box: the viewer buys into the game.</summary>
    private void StartShockBoxFromWheel(string username, string wheelName)
    {
        if (_shockBox is null || !CanShockBox || !ShockBox.Enabled)
        {
            _dispatcher.BeginInvoke(() => ShockBoxNote($"@{username} landed on Shock Box, but Shock Box is switched off."));
            return;
        }
        if (DisablePiShockTriggers)
        {
            _dispatcher.BeginInvoke(() => ShockBoxNote($"@{username} landed on Shock Box: triggers are disabled, so no game."));
            return;
        }
        // A spin won in a Shock Box case doesn't chain into another game.
        if (Environment.TickCount64 < Volatile.Read(in _shockBoxWheelGuardUntil)
            && string.Equals(username, _shockBoxWheelGuardFor, StringComparison.OrdinalIgnoreCase))
        {
            _dispatcher.BeginInvoke(() => ShockBoxNote(
                $"@{username} landed on Shock Box: held, because this spin was won in a Shock Box case (no game chains into another)."));
            AddTriggerFeedItem(username, $"🎡 {wheelName} — Shock Box", "Held (won in Shock Box)", 0, 0, false);
            return;
        }
        AddTriggerFeedItem(username, $"🎡 {wheelName} — 📦 SHOCK BOX", "buys a game", 0, 0, false);
        BuyShockBoxGame(username, "on " + wheelName);
    }

    /// <summary>Passes a chat command to the running game. Returns true when the message starts with the game
    /// prefix; false when no game is playing or it isn't a game command.</summary>
    private bool ProcessShockBoxChat(string username, string message)
    {
        if (_shockBox is null || !ShockBox.Enabled || !CanShockBox || !_shockBox.IsPlaying) return false;
        var parsed = ShockBoxGame.Parse(message, ShockPassPrefixChar);
        if (parsed is null) return false;
        if (_shockBox.Command(username, parsed.Value.cmd, parsed.Value.n)) _shockBoxDirty = true;
        // This returns true only when the message starts with the prefix, even if the command
        // didn't fit the step. A parsed message without the prefix returns false and carries on to
        // other handlers.
        return message.TrimStart().StartsWith(ShockPassPrefixChar);
    }

    /// <summary>Drives the game until cancelled: ticks it, starts the next in line when it can, writes the state
    /// the overlay reads and refreshes the page.</summary>
    private async Task ShockBoxLoopAsync(CancellationToken ct)
    {
        // These start at 0, so the first pass writes the state and refreshes the page at once.
        long lastWrite = 0, lastUi = 0;
        bool wasOn = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_shockBox is not null)
                {
                    // This is re-read every pass so a change to the max intensity applies to the
                    // game in progress.
                    _shockBox.MaxOfferPercent = MaxIntensityAllowed;

                    foreach (var ev in _shockBox.Tick()) OnShockBoxEvent(ev);

                    // Whoever is waiting in line starts when the game is free.
                    if (ShockBox.Enabled && CanShockBox && !DisablePiShockTriggers)
                    {
                        string next = _shockBox.TakeNextInLine();
                        if (next is not null)
                        {
                            var (ok, msg) = _shockBox.Start(next, BuildShockBoxPool(), ShockBox.DryRun);
                            if (ok)
                            {
                                _shockBoxLineHold = string.Empty;                 // waiting over; any hold notice can repeat if it recurs
                                _dispatcher.BeginInvoke(() => ShockBoxNote($"Next in line: {msg}"));
                            }
                            else
                            {
                                // They keep their place and are tried again in ~15 s.
                                _shockBox.ReturnToLine(next, 15000);
                                // A failing start is retried every pass, so the same reason is
                                // only said once. A successful start clears it above.
                                if (_shockBoxLineHold != msg)        // say it once, not every tick
                                {
                                    _shockBoxLineHold = msg;
                                    _dispatcher.BeginInvoke(() => ShockBoxNote($"@{next} is waiting: their game can't start yet ({msg}). It tries again every 15 s."));
                                }
                            }
                            _shockBoxDirty = true;
                        }
                    }

                    long now = Environment.TickCount64;
                    bool busy = _shockBox.IsRunning || _shockBox.LineCount > 0;
                    // The state is written when it is dirty and at least 100 ms have passed.
                    // Otherwise it is written as a heartbeat every 500 ms while busy and every
                    // 1000 ms when idle. wasOn allows one more write on the pass after a game goes
                    // idle, so the overlay sees the final state even with Shock Box switched off.
                    if ((ShockBox.Enabled || busy || wasOn) && ((_shockBoxDirty && now - lastWrite >= 100) || now - lastWrite > (busy ? 500 : 1000)))
                    {
                        _shockBoxDirty = false;
                        WriteShockBoxState();
                        lastWrite = now;
                    }
                    wasOn = busy;
                    // The page refreshes every 300 ms while it is shown. When it isn't shown, it
                    // refreshes only every 1000 ms while a game runs or someone is waiting.
                    if ((IsShockBoxPage && now - lastUi >= 300) || (busy && now - lastUi >= 1000))
                    {
                        lastUi = now;
                        _dispatcher.BeginInvoke(RefreshShockBoxLive);
                    }
                }
            }
            catch (Exception ex) { DebugLog("[ShockBox] loop: " + ex.Message); }
            // The 50 ms pause sets the tick rate. A cancel ends the loop here without a further
            // pass.
            try { await Task.Delay(50, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
        }
    }

    private void OnShockBoxEvent(SbEvent ev)
    {
        _shockBoxDirty = true;
        if (ev.Kind == SbEventKind.Ended) _dispatcher.BeginInvoke(() => PlayNotificationSound());
        _dispatcher.BeginInvoke(() => ShockBoxLog(ev.Text));
        // Only an Ended event that carries a prize fires anything. Other events are only logged.
        if (ev.Kind != SbEventKind.Ended || ev.Prize is null) return;
        var prize = ev.Prize;

        // Dry run: report and stop. Nothing is sent to any device.
        if (ev.Dry || ShockBox.DryRun)
        {
            _dispatcher.BeginInvoke(() => ShockBoxLog("(dry run) " + prize.Label + " would fire on you now."));
            AddTriggerFeedItem(ev.Player, $"📦 SHOCK BOX (test) — {prize.Label}", "dry run", 0, 0, false);
            return;
        }
        // The Safe case only gets a feed row.
        if (prize.Kind == "safe")
        {
            AddTriggerFeedItem(ev.Player, "📦 SHOCK BOX — Safe", "nothing happens", 0, 0, false);
            return;
        }

        // Shutdown is checked here so no prize fires while the app closes.
        if (DisablePiShockTriggers || _isShuttingDown)
        { _dispatcher.BeginInvoke(() => ShockBoxLog(prize.Label + " didn't fire: triggers are disabled.")); return; }
        // The generation is read now, when the prize is won. Any cancel from here on makes the
        // queued send stale.
        int gen = Volatile.Read(in _shockBoxCancelGen);

        if (prize.IsDevice)
        {
            // The result task is not awaited. Failures are logged inside the send, and a full
            // queue is logged by RunShockBoxDevicePrizeAsync.
            _ = RunShockBoxDevicePrizeAsync(prize, ev.Player, gen);
            return;
        }
        FireShockBoxPrize(prize, ev.Player);
    }

    /// <summary>Queues one device prize on the PiShock queue; the task completes once it was sent and has run.
    /// A cancelled game drops it instead of sending it late.</summary>
    private Task<bool> RunShockBoxDevicePrizeAsync(SbPrize prize, string who, int gen)
    {
        // Continuations run asynchronously, so whoever awaits this task never runs inline on the
        // PiShock queue worker that completes it.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The pending counter is raised before the write so it already covers the item if a worker
        // picks it up at once; it is lowered again below when the write fails, so a refused item
        // never stays counted.
        Interlocked.Increment(ref _piShockQueuePending);
        bool queued = _piShockQueue.Writer.TryWrite(async () =>
        {
            try { var ran = await ExecuteShockBoxDeviceAsync(prize, who, gen).ConfigureAwait(false); tcs.TrySetResult(ran); }
            catch (Exception ex) { DebugLog("[ShockBox] send failed: " + ex.Message); tcs.TrySetResult(false); }
        });
        if (!queued)
        {
            Interlocked.Decrement(ref _piShockQueuePending);
            _dispatcher.BeginInvoke(() => ShockBoxLog(prize.Label + ": the device queue is full, so it was dropped."));
            return Task.FromResult(false);
        }
        return tcs.Task;
    }

    private async Task<bool> ExecuteShockBoxDeviceAsync(SbPrize prize, string who, int gen)
    {
        // A cancel after this prize was queued bumps _shockBoxCancelGen, so gen no longer matches
        // and the send is dropped instead of firing late. Shutdown and disabled triggers are
        // checked again here because they can change while the item waits in the queue.
        if (gen != Volatile.Read(in _shockBoxCancelGen) || _isShuttingDown || DisablePiShockTriggers) return false;
        string action = prize.Kind switch { "shock" => "Shock", "vibrate" => "Vibrate", _ => "Beep" };
        // The op code follows the action: 0 for shock, 1 for vibrate and 2 for beep.
        int op = action == "Shock" ? 0 : action == "Vibrate" ? 1 : 2;
        var targets = GetTargetShockers(prize.TargetDevice);
        // A target that matches no shocker falls back to every shocker.
        if (targets.Count == 0) targets = GetTargetShockers("All");
        if (targets.Count == 0)
        { _dispatcher.BeginInvoke(() => ShockBoxLog(prize.Label + ": no shockers to send to.")); return false; }
        var limits = DeviceLimitsOf(targets);
        // A beep sends intensity 0. Otherwise the prize is capped by the lower of the app max and
        // the devices' max. For example, prize 80, app max 50 and device max 60 gives 50.
        int intensity = action == "Beep" ? 0 : Math.Clamp(prize.Intensity, 1, Math.Min(MaxIntensityAllowed, limits.MaxIntensity));
        // The duration is held between 300 ms (or the device minimum, if higher) and 15 s, the app
        // max or the device max, whichever is lowest. For example, 0.2 s becomes 300 ms and 20 s
        // becomes 15000 ms.
        int ms = (int)Math.Clamp(prize.Seconds * 1000, Math.Max(300, limits.MinDurationMs),
            Math.Min(15000, Math.Min(MaxDurationAllowedSeconds * 1000, limits.MaxDurationMs)));

        // The rate-limit spacing is only kept when the realtime connection is down. A call made
        // within the limit waits out the remainder first.
        if (!PiShockRealtimeConnected)
        {
            var elapsed = DateTime.UtcNow - _lastPiShockApiCall;
            if (elapsed < AppConfig.PiShockRateLimit) await Task.Delay(AppConfig.PiShockRateLimit - elapsed).ConfigureAwait(false);
            _lastPiShockApiCall = DateTime.UtcNow;
        }
        long fireStart = Stopwatch.GetTimestamp();
        // The prize counts as fired when at least one shocker accepted it.
        if ((await SendToShockersAsync(action, op, intensity, ms, targets, null, "shockbox", null, false).ConfigureAwait(false)).Any(r => r))
        {
            // This waits out the rest of the run plus 100 ms before recording, so the queue worker
            // is held until the device has finished. For example, ms 2000 with a send that took
            // 300 ms waits 1800 ms.
            int wait = ms + 100 - (int)Stopwatch.GetElapsedTime(fireStart).TotalMilliseconds;
            if (wait > 0) await Task.Delay(wait).ConfigureAwait(false);
            RecordRecentShock(who, "📦 SHOCK BOX", action, intensity, ms / 1000.0, true, false);
            RecordActionStat(action, intensity, ms / 1000.0);
            // Shock Box rolls produce shocks like any other trigger, so the crossfire counter sees them.
            NoteShockForCrossfire(action, intensity, ms / 1000.0, false);
            _dispatcher.BeginInvoke(() => ShockBoxLog($"Fired: {action} {intensity}% for {ms / 1000.0:0.#} s."));
            return true;
        }
        _dispatcher.BeginInvoke(() => ShockBoxLog(prize.Label + ": no device accepted it."));
        return false;
    }
}
