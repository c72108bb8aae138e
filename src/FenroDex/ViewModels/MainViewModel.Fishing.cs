/*
 * Runs the app side of the fishing game. A background loop takes landed catches from a concurrent
 * queue in arrival order and settles each one's Pay code. A catch is dropped if its game was
 * cancelled or it waited too long, logged if it is a dry run, sent to a partner, passed through
 * the shared device queue, or fired directly. Device prizes are spaced by a gap after the last
 * device prize, and shocks must also fit a rolling one-minute budget; ExecuteFishingDeviceAsync
 * adds to that budget's log as it sends. RefreshFishingLive turns an engine snapshot into the game
 * window's text and rows. WriteFishingHtml and WriteFishingState write the overlay page and the
 * JSON state it polls.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.Fishing;

namespace FenroDex.ViewModels;

// ========================================================================
// LIVE BAIT — prize queue, prize effects, overlay wiring
//
// The engine lives in Services/Fishing; this partial is the app side: the
// payout order, what a prize does, and the numbers on screen and in the overlay.
// ========================================================================
public sealed partial class MainViewModel
{
    /// <summary>Landed prizes waiting their turn, oldest first.</summary>
    private readonly ConcurrentQueue<FishingPayout> _fishingPayouts = new();

    /// <summary>Why the head of the queue waits ("gap", "budget"), for the page.</summary>
    private string _fishingPayStatus = "";

    /// <summary>When the last device prize finished (TickCount64 ms).</summary>
    private long _fishingLastDeviceEnd;

    /// <summary>Shocks sent in the last minute, for Live Bait's shock budget.</summary>
    private readonly List<(long At, double Seconds)> _fishingShockLog = new();

    /// <summary>
    /// Overlay HTML template read from the embedded resource on the first BuildFishingHtml call and
    /// reused afterwards. It stays null if the resource is missing, so the next call looks it up
    /// again.
    /// </summary>
    private string? _fishingTemplate;
    /// <summary>
    /// Bumped on every BuildFishingState call, so each written state carries a higher gen than the
    /// one before it.
    /// </summary>
    private long _fishingWriteId;

    /// <summary>When the PiShock web API was last called, to keep to its rate limit.</summary>
    private DateTime _lastPiShockApiCall = DateTime.MinValue;

    /// <summary>
    /// Page log rows, newest first. FishingLog trims this list to 60 rows.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<string> FishingLogRows { get; } = new();
    /// <summary>
    /// Page rows rebuilt from each snapshot by RefreshFishingLive: one row per line, the recent
    /// catches and the waiting prizes.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<string> FishingLineRows { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<string> FishingCatchRows { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<string> FishingPayoutRows { get; } = new();

    // --- Fishing prize queue -------------------------------------------------
    // Device prizes (shock/vibrate/beep) go one at a time through the device
    // queue, a gap apart and within Live Bait's own shock budget; other prizes
    // fire directly. A prize that waits too long is dropped.

    private async Task FishingPayoutLoopAsync(System.Threading.CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Peeks instead of dequeuing, so a head prize that must wait for the gap or the
                // budget stays in front. Every prize behind it waits too, which keeps payouts in
                // order.
                if (!_fishingPayouts.TryPeek(out FishingPayout? p))
                {
                    _fishingPayStatus = "";
                    await Task.Delay(100, ct).ConfigureAwait(false);
                    continue;
                }
                long now = Environment.TickCount64;
                FishCatch c = p.Catch;
                // A generation mismatch means the fishing was cancelled after this prize was
                // queued. It is dropped without a log line.
                if (p.Gen != Volatile.Read(ref _fishingCancelGen))
                {
                    _fishingPayouts.TryDequeue(out _);
                    c.Pay = "dropped";
                    continue;
                }
                // Age is measured from QueuedAt in TickCount64 milliseconds. For example, with
                // DropPrizeAfterSeconds at 90, a prize queued at 10,000 ms is still live at
                // 100,000 ms and is dropped from 100,001 ms on.
                if (now - p.QueuedAt > Fishing.DropPrizeAfterSeconds * 1000L)
                {
                    _fishingPayouts.TryDequeue(out _);
                    c.Pay = "dropped";
                    FishingLogAsync($"Dropped @{c.Viewer}'s {c.Name} prize ({c.PrizeText}): it waited over {Fishing.DropPrizeAfterSeconds} s, and prizes never fire late.");
                    _fishingDirty = true;
                    continue;
                }
                // Dry runs are settled before the triggers-disabled check, so a test game still
                // shows its results. The 400 ms pause spaces out the feed entries.
                if (p.Dry)
                {
                    _fishingPayouts.TryDequeue(out _);
                    c.Pay = "dry";
                    FishingLogAsync(c.SendTo.Length > 0
                        ? $"(dry run) @{c.Viewer}'s {c.Name} would go to @{c.SendTo}: {c.PrizeText}."
                        : $"(dry run) @{c.Viewer}'s {c.Name} would fire: {c.PrizeText}.");
                    AddTriggerFeedItem(c.Viewer, $"🎣 LIVE BAIT (test) — {c.Name} {FishingEngine.FormatKg(c.Kg)} kg", "dry run", 0, 0, false);
                    _fishingDirty = true;
                    await Task.Delay(400, ct).ConfigureAwait(false);
                    continue;
                }
                // Nothing is dequeued at this point. The head is looked at again on the next pass,
                // after CancelAllFishing has run.
                if (DisablePiShockTriggers || _isShuttingDown)
                {
                    CancelAllFishing("triggers are disabled");
                    continue;
                }
                // A catch that goes to a partner is sent now; it still waits its turn,
                // and a sent device prize holds the queue for its length plus the gap.
                if (c.SendTo.Length > 0)
                {
                    // The prize is dequeued before the await, so the loop can't pick up the same
                    // partner catch twice while the send is in progress.
                    _fishingPayouts.TryDequeue(out _);
                    c.Pay = "paying";
                    _fishingDirty = true;
                    bool sent = await SendFishToPartnerAsync(c).ConfigureAwait(false);
                    c.Pay = sent ? "sent" : "failed";
                    _fishingDirty = true;
                    // The pause holds the queue instead of updating _fishingLastDeviceEnd. It is
                    // 300 ms after a failed send and 1 s after a sent non-device prize. A sent
                    // device prize holds for its length plus the gap: 3 s with a 2 s gap gives
                    // 5,000 ms.
                    await Task.Delay(!sent ? 300
                        : c.Prize.IsDevice ? (int)(c.Seconds * 1000 + Fishing.PrizeGapSeconds * 1000)
                        : 1000, ct).ConfigureAwait(false);
                    continue;
                }
                if (c.Prize.IsDevice)
                {
                    // Worked case: the last device prize ended at 10,000 ms and the gap is 2 s, so
                    // gapAt is 12,000. At now = 11,500 the loop polls again every 100 ms until
                    // 12,000.
                    long gapAt = _fishingLastDeviceEnd + (long)(Fishing.PrizeGapSeconds * 1000);
                    if (now < gapAt)
                    {
                        _fishingPayStatus = "gap";
                        await Task.Delay(100, ct).ConfigureAwait(false);
                        continue;
                    }
                    // Only shocks count against the budget; vibrate and beep skip this check. The
                    // Pay != "held" guard writes the waiting log line once, not on every 250 ms
                    // retry.
                    if (c.Prize.Kind == "shock" && !FishingBudgetFits(c.Seconds, now))
                    {
                        if (c.Pay != "held")
                        {
                            c.Pay = "held";
                            _fishingDirty = true;
                            FishingLogAsync($"@{c.Viewer}'s {c.Name} waits: Live Bait's shock budget ({Fishing.ShockSecondsPerMinute:0.#} s a minute) is used up. It pays when there is room.");
                        }
                        _fishingPayStatus = "budget";
                        await Task.Delay(250, ct).ConfigureAwait(false);
                        continue;
                    }
                    // RunFishingDevicePrizeAsync completes only after the prize has run its
                    // length, so the loop stays blocked meanwhile. The end time is stamped even
                    // after a failure, so the gap also follows failed prizes.
                    _fishingPayouts.TryDequeue(out _);
                    c.Pay = "paying";
                    _fishingDirty = true;
                    bool ok = await RunFishingDevicePrizeAsync(c, p.Gen).ConfigureAwait(false);
                    c.Pay = ok ? "paid" : "failed";
                    _fishingLastDeviceEnd = Environment.TickCount64;
                    _fishingDirty = true;
                    continue;
                }
                _fishingPayouts.TryDequeue(out _);
                // FishingUnavailable gives a reason why this prize kind can't fire, or null when
                // it can.
                string? why = FishingUnavailable(c.Prize);
                if (why != null)
                {
                    c.Pay = "off";
                    FishingLogAsync($"@{c.Viewer}'s {c.Name} ({c.PrizeText}) didn't fire: {why}.");
                }
                else
                {
                    c.Pay = "paid";
                    FireFishingPrize(c);
                }
                _fishingDirty = true;
                // One second between direct prizes, so several queued wheel or rage prizes don't
                // all land at once.
                await Task.Delay(1000, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Any other error is logged and the loop retries after 250 ms. If that delay is
                // cancelled, the catch-all ends the loop.
                DebugLog("[Fishing] payout loop: " + ex.Message);
                try { await Task.Delay(250, ct).ConfigureAwait(false); } catch { break; }
            }
        }
    }

    /// <summary>
    /// Removes entries older than 60 s, then checks whether the remaining seconds plus the new
    /// shock stay within ShockSecondsPerMinute. With a limit of 10 and logged shocks of 4 s and 5
    /// s, a 1 s shock fits (10) and a 2 s shock doesn't (11). The 1e-9 absorbs floating-point error
    /// at the exact limit. The lock is needed because the device queue adds entries from another
    /// thread.
    /// </summary>
    private bool FishingBudgetFits(double seconds, long now)
    {
        lock (_fishingShockLog)
        {
            _fishingShockLog.RemoveAll(e => now - e.At > 60_000);
            return _fishingShockLog.Sum(e => e.Seconds) + seconds <= Fishing.ShockSecondsPerMinute + 1e-9;
        }
    }

    /// Shock/vibrate/beep prizes go through the device queue so nothing stacks.
    private Task<bool> RunFishingDevicePrizeAsync(FishCatch cat, int gen)
    {
        // RunContinuationsAsynchronously keeps the awaiting payout loop from resuming inline on
        // the device queue's worker once the result is set.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The pending count is raised before the write and lowered again here if the write is
        // refused, so a rejected prize leaves the count as it was.
        Interlocked.Increment(ref _piShockQueuePending);
        // TryWrite returns false when the channel won't take the item. The prize is then reported
        // as dropped and settles as failed.
        if (!_piShockQueue.Writer.TryWrite(async () =>
        {
            // The catch turns any exception into false, so the returned task completes on this
            // path as well and the payout loop is released.
            try { tcs.TrySetResult(await ExecuteFishingDeviceAsync(cat, gen).ConfigureAwait(false)); }
            catch (Exception e) { DebugLog("[Fishing] send failed: " + e.Message); tcs.TrySetResult(false); }
        }))
        {
            Interlocked.Decrement(ref _piShockQueuePending);
            FishingLogAsync($"@{cat.Viewer}'s {cat.Name}: the device queue is full, so its prize was dropped.");
            return Task.FromResult(false);
        }
        return tcs.Task;
    }

    /// A fish's device prize, sent to all shockers. Returns once the prize has
    /// run its length, so the next prize waits its turn.
    private async Task<bool> ExecuteFishingDeviceAsync(FishCatch cat, int gen)
    {
        // Checked again at run time, because the prize may have sat in the device queue while its
        // game was cancelled or triggers were switched off.
        if (gen != Volatile.Read(ref _fishingCancelGen) || _isShuttingDown || DisablePiShockTriggers)
            return false;
        string action = cat.Prize.Kind switch { "shock" => "Shock", "vibrate" => "Vibrate", _ => "Beep" };
        // op is the numeric form of the same choice: 0 shock, 1 vibrate, 2 beep.
        int op = action switch { "Shock" => 0, "Vibrate" => 1, _ => 2 };
        var targets = GetTargetShockers("All");
        if (targets.Count == 0)
        {
            FishingLogAsync($"@{cat.Viewer}'s {cat.Name}: no shockers to send to.");
            return false;
        }
        var limits = DeviceLimitsOf(targets);
        // A beep carries no intensity. Otherwise the catch's intensity is clamped to at least 1
        // and at most the lower of the app cap and the devices' cap. For example, 80 with caps of
        // 50 and 70 gives 50.
        int intensity = action == "Beep"
            ? 0
            : Math.Clamp(cat.Intensity, 1, Math.Min(MaxIntensityAllowed, limits.MaxIntensity));
        // Duration is raised to at least 2,000 ms and capped at the smallest of 15,000 ms, the
        // app's maximum and the devices' maximum. A 1.2 s prize runs as 2,000 ms and a 20 s prize
        // as 15,000 ms. If the caps fall below 2,000, the cap wins.
        int ms = (int)Math.Min(Math.Max(cat.Seconds * 1000, 2000),
            Math.Min(15_000, Math.Min(MaxDurationAllowedSeconds * 1000, limits.MaxDurationMs)));
        if (!PiShockRealtimeConnected)
        {
            // Without the realtime connection, calls go through the web API. This sleeps off
            // whatever is left of PiShockRateLimit since the previous call.
            var wait = DateTime.UtcNow - _lastPiShockApiCall;
            if (wait < AppConfig.PiShockRateLimit) await Task.Delay(AppConfig.PiShockRateLimit - wait).ConfigureAwait(false);
            _lastPiShockApiCall = DateTime.UtcNow;
        }
        // The budget entry is added before sending and uses the clamped length. A 1.2 s shock is
        // therefore counted as 2 s, even if no device accepts it.
        if (cat.Prize.Kind == "shock")
            lock (_fishingShockLog) _fishingShockLog.Add((Environment.TickCount64, ms / 1000.0));
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        var results = await SendToShockersAsync(
            action, op, intensity, ms, targets, null, "fishing").ConfigureAwait(false);
        int accepted = results.Count(r => r);
        if (accepted > 0)
        {
            // The wait is measured from before the send, so the whole call lasts about ms + 100.
            // For example, 3,000 ms with a 400 ms send waits 2,700 ms more. A rejected prize
            // returns at once and doesn't hold the queue.
            int wait = ms + 100 - (int)System.Diagnostics.Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
            if (wait > 0) await Task.Delay(wait).ConfigureAwait(false);
            string what = $"🎣 LIVE BAIT · {cat.Name} {FishingEngine.FormatKg(cat.Kg)} kg";
            RecordRecentShock(cat.Viewer, what, action, intensity, ms / 1000.0, true, false);
            RecordActionStat(action, intensity, ms / 1000.0);
            NoteShockForCrossfire(action, intensity, ms / 1000.0, false);
            return true;
        }
        FishingLogAsync($"@{cat.Viewer}'s {cat.Name}: no device accepted the {action.ToLowerInvariant()}.");
        return false;
    }

    // --- Prizes ---------------------------------------------------------------

    private void FireFishingPrize(FishCatch cat)
    {
        string who = cat.Viewer;
        FishPrize p = cat.Prize;
        // Wheel and tens prizes run on the thread pool, and the timed windows open on the
        // dispatcher. Rage profiles 2 and 3 start on this thread and their returned task is not
        // awaited. A kind that no case matches does nothing, but it still gets a feed entry below.
        switch (p.Kind)
        {
            case "wheel":
                _ = Task.Run(() => TriggerWheelById(p.WheelId, who, cat.Spins, false, null, null, false, false, true, false));
                break;
            case "tens":
                // The tens rule is looked up at fire time. If no rule resolves, the prize does
                // nothing, though it is still marked paid.
                if (ResolveFishingTens(p) is TensMappingRule tens)
                    _ = Task.Run(() => FireTensRule(tens, who, $"the {cat.Name}"));
                break;
            case "rage":
                switch (p.RageProfile)
                {
                    case 2: TriggerRageProfile(RageMode2Config, 2, who, 1); break;
                    case 3: TriggerRageProfile(RageMode3Config, 3, who, 1); break;
                    default: TriggerRageMode(who, 1); break;
                }
                break;
            case "triggerhappy":
                _dispatcher.BeginInvoke(() => OpenTimedWindow(TriggerHappy, who));
                break;
            case "openseason":
                _dispatcher.BeginInvoke(() => OpenTimedWindow(OpenSeason, who));
                break;
            case "nothing":
                break;
        }
        AddTriggerFeedItem(who, $"🎣 LIVE BAIT — {cat.Name} {FishingEngine.FormatKg(cat.Kg)} kg",
            cat.PrizeText, 0, 0, p.Kind == "rage");
    }

    /// <summary>Triggers Rage Mode 2 or 3 with its own page's settings, queuing up to
    /// <paramref name="count"/> barrages, the way <see cref="TriggerRageMode"/> does for Rage Mode.</summary>
    private Task TriggerRageProfile(RageModeConfig cfg, int profile, string username, int count = 1, bool fromPartner = false)
    {
        // Gates run in a fixed order: plan, triggers disabled, swap, daily limit, cooldown. Each
        // one that stops the trigger returns a completed task. Partner triggers skip the swap
        // check.
        if (!(profile == 3 ? CanRageMode3 : CanRageMode2))
        {
            DebugLog($"[Rage {profile}] Ignored for {username} — not on this plan.");
            return Task.CompletedTask;
        }
        if (DisablePiShockTriggers)
        {
            _dispatcher.Invoke(() => StatusMessage = $"RAGE MODE {profile} blocked — PiShock triggers are disabled.");
            return Task.CompletedTask;
        }
        if (!fromPartner && TrySwapRage(username, profile, count))
            return Task.CompletedTask;
        if (IsDailyLimitReached())
        {
            DebugLog($"[Rage {profile}] Daily trigger limit reached ({DailyMaxTriggers}) — skipping.");
            _dispatcher.Invoke(() => StatusMessage = $"Daily trigger limit reached ({DailyMaxTriggers}).");
            return Task.CompletedTask;
        }
        string key = $"__ragemode{profile}__";
        if (IsCooldownActive(key, cfg.CooldownSeconds))
        {
            DebugLog($"[Rage {profile}] On cooldown ({cfg.CooldownSeconds}s) — skipping.");
            _dispatcher.Invoke(() => StatusMessage = $"RAGE MODE {profile} on cooldown ({cfg.CooldownSeconds}s).");
            return Task.CompletedTask;
        }
        // The cooldown starts here, before queuing, so it runs even if every barrage is turned
        // away by a full queue.
        RecordTrigger(key);

        // A one-shot profile gets a single barrage. Otherwise count is clamped to
        // 1..RageQueueDepth, so 5 requests with a depth of 3 queue 3 barrages.
        var barrages = cfg.DisableAfterUse ? 1 : Math.Clamp(count, 1, RageQueueDepth);
        var tasks = new List<Task>(barrages);
        for (var i = 0; i < barrages; i++)
        {
            // The returned task waits on every task that TryEnqueue hands back, including those
            // from rejected enqueues.
            if (!_rageQueue.TryEnqueue(() => RunRageProfileBarrageAsync(cfg, profile, username), out var accepted, RageQueueDepth))
                DebugLog($"[Rage {profile}] Queue full ({RageQueueDepth}) — dropped a barrage for {username}.");
            tasks.Add(accepted);
        }
        return Task.WhenAll(tasks);
    }

    /// <summary>One Rage Mode 2/3 barrage on the shared rage queue.</summary>
    private async Task RunRageProfileBarrageAsync(RageModeConfig cfg, int profile, string username)
    {
        // Checked again when the barrage's turn comes on the rage queue, since triggers may have
        // been switched off while it waited.
        if (DisablePiShockTriggers) return;
        // Peak is held to 1–100 and duration to 1–60 s. Null settings fall back to Sustained Max
        // shock on all devices.
        var peak = Math.Clamp(cfg.PeakIntensity, 1, 100);
        var duration = Math.Clamp(cfg.DurationSeconds, 1.0, 60.0);
        var action = cfg.ActionType ?? "Shock";
        var pattern = cfg.Pattern ?? "Sustained Max";
        var target = cfg.TargetDevice ?? "All";

        _overlayRageActive = true;
        _overlayRageUser = username;
        _dispatcher.Invoke(() =>
        {
            RageModeBannerText = $"{username} UNLEASHED RAGE MODE {profile}";
            IsRageModeActive = true;
            StatusMessage = $"🔥 RAGE MODE {profile} — {pattern} {peak}% for {duration:0}s ({username})";
            // A one-shot profile switches itself off and saves as its barrage starts. Later
            // triggers then fail the enabled check elsewhere, not here.
            if (cfg.DisableAfterUse)
            {
                cfg.Enabled = false;
                CollectSettings();
                _ = Task.Run(SaveSettingsInternalAsync);
            }
        });

        PlayNotificationSound();
        // The recorded, announced and counted intensities are capped at MaxIntensityAllowed.
        RecordRecentShock(username, $"🔥 RAGE MODE {profile} 🔥", action, Math.Min(peak, MaxIntensityAllowed), duration, true, true);
        AnnounceToTikTok(TikTokAnnounceKind.RageMode, username, null, action, Math.Min(peak, MaxIntensityAllowed), duration, $"RAGE MODE {profile}");
        _stats.RecordRage(duration, Math.Min(peak, MaxIntensityAllowed));
        _sessionRage++;
        _sessionActions++;
        if (EnableRecentShocksOverlay) _ = Task.Run(WriteRecentShocksState);

        await ExecuteRageModeAsync(pattern, action, peak, duration, target,
            excludedShockerIds: cfg.ExcludedShockerIds.ToArray()).ConfigureAwait(false);
    }

    // --- Game-window text, overlay HTML, state file --------------------------

    private void FishingNote(string text)
    {
        // Shows the text in the game window's status line and the app status bar, and adds it to
        // the log.
        FishingStatusLine = text;
        StatusMessage = "🎣 LIVE BAIT — " + text;
        FishingLog(text);
    }

    private void FishingLog(string text)
    {
        // Blank text is ignored. The newest row is inserted at the top and the oldest rows are
        // trimmed to keep 60.
        if (string.IsNullOrWhiteSpace(text)) return;
        DebugLog("[Fishing] " + text);
        FishingLogRows.Insert(0, $"{DateTime.Now:HH:mm:ss}  {text}");
        while (FishingLogRows.Count > 60) FishingLogRows.RemoveAt(FishingLogRows.Count - 1);
    }

    /// <summary>
    /// For callers off the UI thread: the row insert is sent through the dispatcher.
    /// </summary>
    private void FishingLogAsync(string text) => _dispatcher.BeginInvoke(() => FishingLog(text));

    /// Drives the game window's picture. No-op when the engine isn't built.
    private void RefreshFishingLive()
    {
        // Reads one engine snapshot and builds every value from it, using the snapshot's own
        // clock.
        if (_fishing == null) return;
        FishingSnapshot snap = _fishing.Snapshot();
        long now = snap.Now;
        // Only the Open and Closing phases count as running; Results and Idle do not.
        FishingRunning = snap.Phase is FishingPhase.Open or FishingPhase.Closing;
        switch (snap.Phase)
        {
            case FishingPhase.Open:
                FishingTitle = (snap.Dry ? "Test game · " : "") +
                               (now < snap.FrenzyUntil ? "Casting open · FRENZY" : "Casting open");
                FishingClock = FishingEngine.Clock(snap.CastUntil - now + 999) + " left to cast";
                // Share of the cast window still left. 30,000 ms left of a 120,000 ms window gives
                // 0.25. Max(1, …) avoids dividing by zero, and the clamp holds the value at 0 once
                // CastUntil has passed.
                FishingFraction = Math.Clamp(
                    (double)(snap.CastUntil - now) / Math.Max(1, snap.CastUntil - snap.StartedAt), 0.0, 1.0);
                break;
            case FishingPhase.Closing:
                FishingTitle = (snap.Dry ? "Test game · " : "") + "Casting closed · last lines coming in";
                FishingClock = "ends when every line is in";
                FishingFraction = 0;
                break;
            case FishingPhase.Results:
                FishingTitle = "Game over · results on screen";
                FishingClock = "overlay hides in " + FishingEngine.Clock(snap.ResultsUntil - now + 999);
                FishingFraction = 0;
                break;
            default:
                FishingTitle = "Lake closed";
                FishingClock = "";
                FishingFraction = 0;
                break;
        }
        int fighting = snap.Lines.Count(l => l.State == FishingLineState.Fighting);
        int paying = _fishingPayouts.Count;
        // A line counts as "in" until it is landed or lost. The budget note appears only while the
        // loop is holding a shock.
        FishingSub = snap.Phase == FishingPhase.Idle
            ? $"Start opens casting for {FishingEngine.Clock(Fishing.CastWindowSeconds * 1000)}. Then the last lines play out and the game ends by itself."
            : $"{snap.Lines.Count(l => l.State is not FishingLineState.Landed and not FishingLineState.Lost)} lines in · " +
              $"{snap.Queue.Count} waiting · {fighting} fight · {snap.Catches.Count} landed · " +
              $"{snap.Escapes.Count} got away · {paying} prize{(paying == 1 ? "" : "s")} queued" +
              (_fishingPayStatus == "budget" ? " (waiting for the shock budget)" : "");
        // The last argument is the text Replace is given for when the list is empty.
        Replace(FishingLineRows, snap.Lines.OrderBy(l => l.Slot).Select(l =>
        {
            string where = $"Spot {l.Slot + 1} · @{l.Viewer} · {FishBait.Name(l.Bait)} · ";
            string what = l.State switch
            {
                FishingLineState.Waiting => $"waiting for a bite ({Math.Max(0, (l.BiteAt - now) / 1000.0):0} s)",
                FishingLineState.Bite => "bite!",
                FishingLineState.Hooked => $"{FishRarity.Name(l.Rarity)} on the hook, waiting to fight",
                FishingLineState.Fighting => $"fighting {(l.Boss ? "THE KRAKEN" : FishRarity.Name(l.Rarity))} · " +
                    $"{l.Progress:0}% · {Math.Max(0, (l.FightEndsAt - now) / 1000.0):0} s · {l.Reelers} reeler{(l.Reelers == 1 ? "" : "s")}",
                FishingLineState.Landed => "landed " + l.Name,
                _ => l.Cut ? "line cut" : "got away",
            };
            return where + what;
        }), "No lines in the water");
        // The twelve most recent catches, each with its Pay code turned into a word by PayWord.
        Replace(FishingCatchRows, snap.Catches.OrderByDescending(c => c.At).Take(12)
            .Select(c => $"@{c.Viewer} · {c.Name} {FishingEngine.FormatKg(c.Kg)} kg · {c.PrizeText} · {PayWord(c.Pay)}"),
            "Nothing landed yet");
        // ToArray takes a point-in-time copy of the concurrent queue in payout order, so the list
        // is safe to enumerate while the loop dequeues.
        Replace(FishingPayoutRows, _fishingPayouts.ToArray()
            .Select(p => $"@{p.Catch.Viewer} · {p.Catch.Name} · {p.Catch.PrizeText}{(p.Dry ? " (dry run)" : "")}"),
            "No prizes waiting");
        var read = _overlayServer.LastFishingReadUtc;
        FishingOverlayReadText = _overlayServer.IsRunning
            ? (read.HasValue ? $"Overlay last read {(DateTime.UtcNow - read.Value).TotalSeconds:0.0} s ago."
                             : "No overlay has read the lake yet.")
            : "The overlay server is not running.";
    }

    /// <summary>
    /// Maps the loop's Pay codes to page words. An unknown code is shown as it stands.
    /// </summary>
    private static string PayWord(string pay) => pay switch
    {
        "queued" => "waiting",
        "paying" => "firing",
        "paid" => "paid",
        "held" => "waiting for the budget",
        "dropped" => "dropped",
        "dry" => "dry run",
        "off" => "switched off",
        "failed" => "failed",
        _ => pay,
    };

    // --- Overlay: HTML (once, from the embedded resource) ---------------------

    private void WriteFishingHtml()
    {
        // Failures are logged and not thrown, so a bad overlay folder doesn't stop the caller.
        try
        {
            string folder = GetOverlayFolder();
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "fishing.html"), BuildFishingHtml());
        }
        catch (Exception ex) { DebugLog("[Fishing] overlay html write failed: " + ex.Message); }
    }

    private string BuildFishingHtml()
    {
        if (_fishingTemplate == null)
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // The first embedded resource whose name ends in fishing.html is used, whatever its
            // namespace prefix.
            string? name = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("fishing.html", StringComparison.OrdinalIgnoreCase));
            using Stream? s = name == null ? null : asm.GetManifestResourceStream(name);
            // A missing resource gives an empty page and caches nothing, so the next build looks
            // for it again.
            if (s == null) { DebugLog("[Fishing] embedded overlay html not found"); return "<!DOCTYPE html><html><body></body></html>"; }
            using var r = new StreamReader(s);
            _fishingTemplate = r.ReadToEnd();
        }
        // The placeholders are filled on every build, so a rewrite after a port change points the
        // overlay at the new state URL on the loopback address.
        return _fishingTemplate
            .Replace("__STATE_URL__", $"http://127.0.0.1:{OverlayServerPort}/fishing-state.json")
            .Replace("__POLL_MS__", "150")
            .Replace("__TPL__", "3");
    }

    /// Write fishing-state.json next to the HTML: the snapshot the overlay page polls.
    private void WriteFishingState()
    {
        if (_fishing == null) return;
        try
        {
            // Written through WriteOverlayStateAtomic, not a plain file write, because the overlay
            // page keeps polling this file.
            string json = JsonSerializer.Serialize(BuildFishingState());
            string folder = GetOverlayFolder();
            Directory.CreateDirectory(folder);
            WriteOverlayStateAtomic(Path.Combine(folder, "fishing-state.json"), json);
        }
        catch (Exception ex) { DebugLog("[Fishing] state write failed: " + ex.Message); }
    }

    /// Monotonic ms → wall ms for the overlay.
    private static long W(long mono) => mono <= 0 ? 0 : mono + FishingWallOffset;

    private object BuildFishingState()
    {
        // Shared projection for the recent list, the biggest list and the session best. A catch
        // bound for a partner shows "→ @partner" after its prize, unless the prize is nothing.
        object Catch(FishCatch c) => new
        {
            id = c.Id, viewer = c.Viewer, key = c.Key, name = c.Name,
            rarity = c.Rarity,
            boss = c.Boss, kg = c.Kg, kgText = FishingEngine.FormatKg(c.Kg),
            prize = c.SendTo.Length > 0 && c.Prize.Kind != "nothing"
                ? c.PrizeText + " → @" + c.SendTo : c.PrizeText,
            bait = c.Bait,
            helpers = c.Helpers, at = W(c.At), pay = c.Pay,
        };
        // One snapshot feeds the whole state, so its times, lines and counts agree with each
        // other.
        FishingSnapshot snap = _fishing.Snapshot();
        FishingConfig cfg = Fishing;
        var giftBlocks = cfg.BaitGifts.Select(b => new {
            bait = b.Bait, gift = b.GiftName, giftImg = ImageFor(b.GiftName, b.GiftId),
            giftCdn = CdnImageFor(b.GiftName, b.GiftId) }).ToList();
        var frenzyBlock = cfg.HasFrenzyGift
            ? new { gift = cfg.FrenzyGiftName, giftImg = ImageFor(cfg.FrenzyGiftName, cfg.FrenzyGiftId),
                    giftCdn = CdnImageFor(cfg.FrenzyGiftName, cfg.FrenzyGiftId),
                    seconds = cfg.FrenzySeconds } : (object?)null;
        var startBlock = cfg.HasStartGift
            ? new { gift = cfg.StartGiftName, giftImg = ImageFor(cfg.StartGiftName, cfg.StartGiftId),
                    giftCdn = CdnImageFor(cfg.StartGiftName, cfg.StartGiftId) } : (object?)null;
        return new
        {
            v = 3,
            gen = Interlocked.Increment(ref _fishingWriteId),
            wall = W(snap.Now),
            enabled = cfg.Enabled && CanFishing,
            triggersOff = DisablePiShockTriggers,
            height = cfg.OverlayHeight,
            background = cfg.Background,
            keepClear = cfg.KeepClear,
            showHowToPlay = cfg.ShowHowToPlay,
            phase = snap.Phase.ToString().ToLowerInvariant(),
            seq = snap.GameId,
            dry = snap.Dry || cfg.DryRun,
            startedAt = W(snap.StartedAt),
            castUntil = W(snap.CastUntil),
            resultsUntil = W(snap.ResultsUntil),
            // Wall time of the frenzy's end, for the overlay's countdown.
            frenzyUntil = snap.FrenzyUntil > snap.Now ? W(snap.FrenzyUntil) : 0L,
            end = snap.EndReason,
            // Each line's state, plus the facts its graphics need (what was
            // hooked, what landed).
            lines = snap.Lines.Select(l => new {
                id = l.Id, slot = l.Slot, viewer = l.Viewer,
                bait = l.Bait,
                state = l.State switch
                {
                    FishingLineState.Waiting => "wait", FishingLineState.Bite => "bite",
                    FishingLineState.Hooked => "hooked", FishingLineState.Fighting => "fight",
                    FishingLineState.Landed => "landed", _ => "lost",
                },
                stateAt = W(l.StateAt),
                key = l.State == FishingLineState.Waiting ? "" : l.Key,
                rarity = l.State is FishingLineState.Hooked or FishingLineState.Fighting
                         or FishingLineState.Landed ? l.Rarity : "",
                name = l.State == FishingLineState.Landed ? l.Name : "",
                kg = l.State == FishingLineState.Landed ? l.Kg : 0.0,
                progress = Math.Round(l.Progress, 1), fightEndsAt = W(l.FightEndsAt),
                reelers = l.Reelers, boss = l.Boss, cut = l.Cut,
            }),
            maxLines = cfg.Lines,
            queueDepth = snap.Queue.Count,
            krakenReelers = cfg.KrakenReelers,
            catches = snap.Catches.OrderByDescending(x => x.At).Take(6).Select(Catch),
            biggestCatches = snap.Catches.OrderByDescending(x => x.Kg).Take(3).Select(Catch),
            sessionBest = snap.SessionBest != null ? Catch(snap.SessionBest) : null,
            metrics = new { casts = snap.Casts, landed = snap.Catches.Count, escaped = snap.Escapes.Count },
            giftBlocks,
            frenzyBlock,
            startBlock,
            freeCasts = cfg.FreeCasts,
            freeCastCooldown = cfg.FreeCastCooldownSeconds,
            shock_prefix = ShockPassPrefixChar.ToString(),
            tapsHelp = cfg.TapsHelp,
            giftsPowerReel = cfg.GiftsPowerReel,
            goFishingGame = GoFishingOverlayState(),
        };
    }
}
