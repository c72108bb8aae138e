/*
 * Turns a snapshot from the Plinko runner into the live view's text, meters, tiles and lists, and
 * carries Plinko effects out on the shockers. RefreshPlinkoLive reads one Snapshot and fills
 * everything from it, handing the game tab to RefreshPlinkoGamePanel. SetMeters, SetTiles and
 * Replace update the bound collections in place, or only when their content changed. Game and
 * jackpot events are logged, shown in the status and announced to chat. Jackpot history is kept in
 * a JSON file in the app data folder. Effects enter the shared serial device queue through
 * DispatchPlinkoEffect; there RunPlinkoJobAsync picks the shockers, asks the runner to admit the
 * send, sends, and reports back through CompleteSend.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.Plinko;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // The live view's lists: effects, meters, tiles and the game and history tables.
    public ObservableCollection<PlinkoEffectRow> PlinkoEffectRows { get; } = new();
    public ObservableCollection<PlinkoMeter> PlinkoMeters { get; } = new();
    public ObservableCollection<PlinkoStatTile> PlinkoStatTiles { get; } = new();
    public ObservableCollection<string> PlinkoQueueCounts { get; } = new();
    public ObservableCollection<string> PlinkoLeaderboardRows { get; } = new();
    public ObservableCollection<string> PlinkoWinRows { get; } = new();
    public ObservableCollection<string> PlinkoJackpotHistoryRows { get; } = new();
    public ObservableCollection<string> PlinkoGamePoolRows { get; } = new();
    public ObservableCollection<string> PlinkoGameTopRows { get; } = new();

    // How many jackpots the history file held when last read or written.
    private int _plinkoHistoryCount;

    /// <summary>
    /// Does nothing until a runner exists. Every time value below is measured against the
    /// snapshot's own Now, so the fields agree with each other within one refresh.
    /// </summary>
    private void RefreshPlinkoLive()
    {
        if (_plinkoRunner is not { } r) return;
        var v = r.Snapshot();
        // The snapshot's last message fills the status line only while it is empty, so a message
        // already on screen is not overwritten.
        if (v.LastMessage.Length > 0 && PlinkoStatusLine.Length == 0) PlinkoStatusLine = v.LastMessage;

        // Live round: title, progress toward the cap, what is going on.
        var cur = v.Current;
        if (cur is not null)
        {
            // Clamped so an overrun round reads 0 rather than a negative time: with MaxEnd 5000
            // and Now 6200 this gives 0.
            var remainingMs = Math.Max(0L, cur.MaxEnd - v.Now);
            // A single player outside a game drop reads like "Round 7 · viewer · gift x3".
            // Anything else shows the drop number or round id, and the player count with a plural.
            PlinkoRoundTitle = cur.Players.Count <= 1 && cur.Root.DropNumber <= 0
                ? $"Round {cur.Id} · {cur.Viewer} · {cur.Gift}" + (cur.Count > 1 ? $" x{cur.Count}" : "") + (cur.IsDry ? " (dry run)" : "") + (cur.IsBonus ? " (bonus)" : "")
                // A game round can drop a single ball, so the one-player branch
                // above is only for rounds outside a game drop.
                : (cur.Root.DropNumber > 0 ? $"Drop {cur.Root.DropNumber}" : $"Round {cur.Id}")
                  + $" · {cur.Players.Count} player{(cur.Players.Count == 1 ? "" : "s")}"
                  + (cur.IsDry ? " (dry run)" : "") + (cur.IsBonus ? " · bonus for " + cur.Viewer : "");
            // Only "normal" and "turbo" are named; any other tier value is described as rain.
            PlinkoRoundSub = $"{cur.BallCount} balls · {(cur.Tier == "normal" ? "normal speed" : cur.Tier == "turbo" ? "turbo" : "rain (turbo, fitted gap)")}"
                             + $" · {remainingMs / 1000d:0.0} s left of {Plinko.Pacing.MaxRoundSeconds} s"
                             + (v.WaitingGifts > 0 ? $" · {v.WaitingGifts} gift{(v.WaitingGifts == 1 ? "" : "s")} waiting ({v.WaitingBalls} balls)" : "")
                             + (cur.DailyLimited ? " · daily trigger limit reached: device effects are held" : "");
            // The share of the round cap still left: with a 60 s cap and 15000 ms remaining this
            // is 0.25. The clamp keeps the value between 0 and 1.
            PlinkoRoundFraction = Math.Clamp(remainingMs / (Plinko.Pacing.MaxRoundSeconds * 1000d), 0d, 1d);
        }
        else
        {
            PlinkoRoundTitle = "Nothing on the board";
            // With no round on the board, disabled triggers take priority over the timed-game
            // hint, which takes priority over the plain queue text.
            PlinkoRoundSub = DisablePiShockTriggers ? "Triggers are disabled: gifts drop nothing (test drops still play)."
                           : Plinko.Game.IsTimed ? "In a game, gifts wait for the countdown and drop together."
                           : "Gifts wait their turn; one round plays at a time.";
            PlinkoRoundFraction = 0;
        }
        // The game tab is filled from the same snapshot, then both announce properties are
        // re-notified so their bindings read them again on each refresh.
        RefreshPlinkoGamePanel(v);
        OnPropertyChanged(nameof(PlinkoAnnounceNote));
        OnPropertyChanged(nameof(PlinkoAnnounceInChat));

        // Protection: this round's own caps plus the shared exposure windows.
        var lim = Plinko.Limits;
        // Each meter's fraction is value over cap. A cap of zero (or below zero, for the time
        // caps) gives 0 instead of dividing by it.
        SetMeters(
        [
            new PlinkoMeter("Shocks this round", $"{v.Shocks} / {lim.MaxShocks}", lim.MaxShocks == 0 ? 0 : (double)v.Shocks / lim.MaxShocks),
            new PlinkoMeter("Shock time this round", $"{v.ShockSeconds:0.0} / {lim.MaxShockSeconds:0.0} s", lim.MaxShockSeconds <= 0 ? 0 : v.ShockSeconds / lim.MaxShockSeconds),
            new PlinkoMeter("Shock time, last 60 s (every feature)", $"{v.ShockSecondsLast60:0.0} / {ExposureLimits.ShockSecondsPer60s:0.0} s", ExposureLimits.ShockSecondsPer60s <= 0 ? 0 : v.ShockSecondsLast60 / ExposureLimits.ShockSecondsPer60s),
            new PlinkoMeter("Shock time, last 10 min", $"{v.ShockSecondsLast10Min:0.0} / {ExposureLimits.ShockSecondsPer10Min:0} s", ExposureLimits.ShockSecondsPer10Min <= 0 ? 0 : v.ShockSecondsLast10Min / ExposureLimits.ShockSecondsPer10Min),
            new PlinkoMeter("Device time this round", $"{v.DeviceSeconds:0.0} / {lim.MaxDeviceSeconds:0.0} s", lim.MaxDeviceSeconds <= 0 ? 0 : v.DeviceSeconds / lim.MaxDeviceSeconds),
        ]);

        // Whether an overlay is actually reading the board.
        var lastRead = _overlayServer.LastPlinkoReadUtc;
        // The age of the last overlay read is measured in UTC against the server's last read time.
        PlinkoOverlayReadText = _overlayServer.IsRunning
            ? (lastRead.HasValue ? $"Overlay last read {(DateTime.UtcNow - lastRead.Value).TotalSeconds:0.0} s ago ({_overlayServer.PlinkoReads:#,0} reads)." : "No overlay has read the board yet.")
            : "The overlay server is not running.";
        // Busy is checked before resting, so when both deadlines are still ahead the device shows
        // as busy.
        PlinkoLaneText = v.Now < v.LaneBusyUntil ? $"Device busy {(v.LaneBusyUntil - v.Now) / 1000d:0.0} s"
                       : v.Now < v.RestUntil ? $"Resting {(v.RestUntil - v.Now) / 1000d:0.0} s"
                       : "Device ready";

        // Effects: the most recent ones stay visible.
        PlinkoEffectRows.Clear();
        if (v.Effects.Count > 0)
            _ = v.Effects.Min(e => e.LandAt);
        // Reversing and taking 30 lists the last 30 entries of v.Effects, last entry first. The
        // landing time becomes a wall clock by offsetting the current local time by LandAt minus
        // Now, so a future landing shows a later time.
        foreach (var e in v.Effects.AsEnumerable().Reverse().Take(30))
            PlinkoEffectRows.Add(new PlinkoEffectRow
            {
                When = DateTime.Now.AddMilliseconds(e.LandAt - v.Now).ToString("HH:mm:ss"),
                From = e.Viewer + " · " + e.Source,
                Effect = ((e.State is PlinkoEffectState.Sent or PlinkoEffectState.Acknowledged) && e.SentLabel.Length > 0 ? e.SentLabel : e.Label)
                         + (e.IsDevice || e.IsDry ? "" : " (no device)"),
                Status = e.IsDevice || e.State != PlinkoEffectState.Shown ? PlinkoRunner.StateWord(e.State) : "Shown",
                Reason = e.Reason,
                StatusKey = PlinkoOverlayState.StatusOf(e).Split(':')[0],
            });

        // Only device effects are counted, one row per state, in the enum order of the states.
        PlinkoQueueCounts.Clear();
        foreach (var g in v.Effects.Where(e => e.IsDevice).GroupBy(e => e.State).OrderBy(g => g.Key))
            PlinkoQueueCounts.Add($"{PlinkoRunner.StateWord(g.Key)} {g.Count()}");

        // Statistics.
        var st = v.Stats;
        // Tiles keep a fixed order, because SetTiles matches them up by position. Average round is
        // TotalRoundMs / FinishedRounds / 1000: 90000 ms over 3 rounds shows "30.0 s", and a dash
        // shows until a round finishes.
        SetTiles(
        [
            new PlinkoStatTile("Rounds", st.Rounds.ToString("#,0")),
            new PlinkoStatTile("Balls", st.Balls.ToString("#,0")),
            new PlinkoStatTile("Diamonds in", st.Diamonds.ToString("#,0")),
            new PlinkoStatTile("Sent", st.Sent.ToString("#,0")),
            new PlinkoStatTile("Acknowledged", st.Acknowledged.ToString("#,0")),
            new PlinkoStatTile("Held by limits", st.Held.ToString("#,0")),
            new PlinkoStatTile("Late", st.Late.ToString("#,0")),
            new PlinkoStatTile("Cancelled", st.Cancelled.ToString("#,0")),
            new PlinkoStatTile("Failed", st.Failed.ToString("#,0")),
            new PlinkoStatTile("Jackpots", st.JackpotsLanded.ToString("#,0")),
            new PlinkoStatTile("Avg round", st.FinishedRounds > 0 ? $"{st.TotalRoundMs / (double)st.FinishedRounds / 1000d:0.0} s" : "—"),
            new PlinkoStatTile("Test rounds", st.DryRounds.ToString("#,0")),
        ]);
        PlinkoJackpotSession = $"This session: {st.Balls:#,0} balls, {st.JackpotsLanded} landed a jackpot, {st.JackpotsAwarded} awarded.";
        // The top five are numbered from 1. Jackpot and best parts appear only when they have
        // something to show.
        Replace(PlinkoLeaderboardRows, v.Leaderboard.Take(5)
            .Select((l, i) => $"{i + 1}. {l.Viewer} · {l.Balls} balls" + (l.Jackpots > 0 ? $" · {l.Jackpots} jackpot{(l.Jackpots == 1 ? "" : "s")}" : "") + (l.Best.Length > 0 ? $" · best {l.Best}" : "")), "No balls yet");
        Replace(PlinkoWinRows, v.Wins.Select(w => $"{w.Viewer} · {w.Label} · {w.Gift}"), "No wins yet");
        Replace(PlinkoJackpotHistoryRows, v.Jackpots.Take(10).Select(j => $"{j.Time:HH:mm} · {j.Viewer} · {j.Gift} · {j.Ball} ball · {j.Outcome} → {j.Result}"),
            "No jackpots yet. Any ball can win one; gold balls are lucky.");
    }

    // "1:02:05" for an hour or more, "2:05" below that.
    private static string Clock(long ms)
    {
        // Negative times clamp to zero. 3725000 ms gives "1:02:05" and 125000 ms gives "2:05";
        // seconds are truncated, so callers add 999 to round up.
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }

    // The Game tab: countdown, drops happening, results, or nothing, per the game's state.
    private void RefreshPlinkoGamePanel(PlinkoView v)
    {
        var g = v.Game;
        var timed = Plinko.Game.IsTimed;
        // Counts as running in both the betting and the dropping phase.
        PlinkoGameRunning = g.Phase is PlinkoGamePhase.Betting or PlinkoGamePhase.Dropping;
        // Without a timed game the always-on text is shown whatever phase the game reports.
        if (!timed)
        {
            PlinkoGameTitle = "Always on";
            PlinkoGameSub = "Every gift drops its balls straight away, all stream. Switch to a timed game on the Play tab for countdowns and drops.";
            PlinkoGameClock = "";
            PlinkoGameFraction = 0;
            PlinkoDashboardText = $"Always on · {v.Stats.Balls:#,0} balls this session";
        }
        else switch (g.Phase)
        {
            case PlinkoGamePhase.Betting or PlinkoGamePhase.Dropping:
                {
                    // EndsAt of long.MaxValue marks a game with no end time; -1 stands in for its
                    // time left.
                    var left = g.EndsAt == long.MaxValue ? -1L : g.EndsAt - v.Now;
                    // The second test keeps an open-ended game, whose left is also negative, from
                    // reading as ending.
                    var ending = left == 0 || (left < 0 && g.EndsAt != long.MaxValue);
                    PlinkoGameTitle = ending ? "Finishing: last balls dropping"
                        : g.Phase == PlinkoGamePhase.Betting
                            ? "Bets open · next drop in " + Clock(g.BetEndsAt - v.Now + 999)
                            : $"Drop {g.Drops} on the board";
                    PlinkoGameClock = g.EndsAt == long.MaxValue ? "until you stop it"
                        : ending ? "time up"
                        : Clock(left + 999) + " left" + (g.LastCall ? " · LAST CALL" : "");
                    // The fraction is the share of the game's span still left. An open-ended game
                    // has a span of 0 and so a fraction of 0.
                    var span = g.EndsAt == long.MaxValue ? 0 : g.EndsAt - g.StartedAt;
                    PlinkoGameFraction = span > 0 ? Math.Clamp((double)(g.EndsAt - v.Now) / span, 0, 1) : 0;
                    PlinkoGameSub = $"{g.Drops} drop{(g.Drops == 1 ? "" : "s")} · {g.Balls:#,0} balls · {g.Jackpots} jackpot{(g.Jackpots == 1 ? "" : "s")}"
                        + (g.PoolBalls > 0 ? $" · {g.PoolBalls} ball{(g.PoolBalls == 1 ? "" : "s")} waiting for the next drop" : "");
                    PlinkoDashboardText = $"Game on · {PlinkoGameClock} · {g.Balls:#,0} balls";
                    break;
                }
            case PlinkoGamePhase.Results:
                PlinkoGameTitle = "Game over: results on screen";
                PlinkoGameSub = $"{g.Drops} drop{(g.Drops == 1 ? "" : "s")} · {g.Balls:#,0} balls · {g.Jackpots} jackpot{(g.Jackpots == 1 ? "" : "s")}" + (g.EndReason.Length > 0 ? " · " + g.EndReason : "");
                // The same 999 ms round-up counts down to when the results board hides.
                PlinkoGameClock = "board hides in " + Clock(g.ResultsUntil - v.Now + 999);
                PlinkoGameFraction = 0;
                PlinkoDashboardText = "Game over · results on screen";
                break;
            default:
                PlinkoGameTitle = "No game running";
                // Covers Off and any other phase. With no length set, the text says the game runs
                // until Stop.
                PlinkoGameSub = (Plinko.Game.LengthMinutes > 0 ? $"Start runs a {Plinko.Game.LengthMinutes}-minute game" : "Start runs a game until you press Stop")
                    + $": a {Plinko.Game.BetSeconds} s countdown, then everyone's balls drop together, again and again. Outside a game, gifts keep their normal mappings.";
                PlinkoGameClock = "";
                PlinkoGameFraction = 0;
                PlinkoDashboardText = g.Drops <= 0 ? "Ready to start a game" : $"Ready · last game {g.Balls:#,0} balls, {g.Jackpots} jackpot{(g.Jackpots == 1 ? "" : "s")}";
                break;
        }
        // A start failure notice replaces the subtitle only while its TickCount64 deadline is
        // ahead and the game is Off. Otherwise it is cleared, so it cannot show again later.
        if (_plinkoNotice.Length > 0 && Environment.TickCount64 < _plinkoNoticeUntil && g.Phase == PlinkoGamePhase.Off)
            PlinkoGameSub = "Could not start: " + _plinkoNotice;
        else
            _plinkoNotice = string.Empty;
        // The placeholder row depends on the phase: a betting countdown says no bets yet, any
        // other phase shows a dash.
        Replace(PlinkoGamePoolRows, g.Pool.Select(p => $"{p.Viewer} · {p.Balls} ball{(p.Balls == 1 ? "" : "s")}{(p.Gold ? " · gold" : "")}"), g.Phase == PlinkoGamePhase.Betting ? "No bets yet this countdown" : "—");
        Replace(PlinkoGameTopRows, g.Top.Select((t, i) => $"{i + 1}. {t.Viewer} · {t.Balls} ball{(t.Balls == 1 ? "" : "s")}" + (t.Jackpots > 0 ? $" · {t.Jackpots} jackpot{(t.Jackpots == 1 ? "" : "s")}" : "") + (t.Best.Length > 0 ? " · best " + t.Best : "")), "No balls this game yet");
    }

    // Game events that should be readable: started, last call, is over.
    private void OnPlinkoGameEvent(PlinkoGameEvent ev)
    {
        // Any kind other than Started and LastCall is treated as game over. That message names the
        // first top player, or falls back to a thanks line when there is none.
        var text = ev.Kind switch
        {
            PlinkoGameEventKind.Started => (ev.Reason.Length > 0 ? $"{ev.Reason} started PLINKO! " : "") + (ev.Minutes > 0 ? $"🟡 PLINKO is open for {ev.Minutes} min! Send a gift to drop a ball. Bigger gifts drop more balls." : "🟡 PLINKO is open! Send a gift to drop a ball. Bigger gifts drop more balls."),
            PlinkoGameEventKind.LastCall => ev.Reason == "double" ? "⏰ PLINKO last call: every gift now drops DOUBLE balls!"
                 : "⏰ PLINKO last call: get your gifts in!",
            _ => ev.Top.FirstOrDefault() is { } t
                ? $"🏁 PLINKO is over! {ev.Balls} balls dropped{(ev.Jackpots > 0 ? $", {ev.Jackpots} jackpot{(ev.Jackpots == 1 ? "" : "s")}" : "")}." + $" Top player: {t.Viewer} ({t.Balls} balls)." + (ev.Banked > 0 ? $" Now paying the jackpot{(ev.Banked == 1 ? "" : "s")}!" : "")
                : "🟡 PLINKO is over. Thanks for playing!",
        };
        DebugLog("[Plinko] " + text);
        // The property writes are queued through the dispatcher rather than made on the calling
        // thread.
        _dispatcher.BeginInvoke(() => { StatusMessage = text; PlinkoStatusLine = text; });
        AnnounceToTikTok(TikTokAnnounceKind.Plinko, null, null, null, 0, 0, text);
    }

    // A jackpot: say who, so the chat sees it.
    private void OnPlinkoJackpot(PlinkoJackpotRecord rec)
    {
        // The extra sentence is added only when the record's Result is exactly "After the game".
        var text = $"🎉 {rec.Viewer} hit the PLINKO JACKPOT: {rec.Outcome}!" + (rec.Result == "After the game" ? " It pays when the game is over." : "");
        DebugLog("[Plinko] " + text);
        AnnounceToTikTok(TikTokAnnounceKind.Plinko, rec.Viewer, null, null, 0, 0, text);
    }

    // Replace meters in place so each keeps its own place in the list.
    private void SetMeters(PlinkoMeter[] m)
    {
        // A change in count rebuilds the list. Otherwise each meter is updated in place by index,
        // so the meters must always be passed in the same order.
        if (PlinkoMeters.Count != m.Length)
        {
            PlinkoMeters.Clear();
            foreach (var x in m) PlinkoMeters.Add(x);
            return;
        }
        for (var i = 0; i < m.Length; i++) PlinkoMeters[i].Update(m[i]);
    }

    private void SetTiles(PlinkoStatTile[] t)
    {
        if (PlinkoStatTiles.Count != t.Length)
        {
            PlinkoStatTiles.Clear();
            foreach (var x in t) PlinkoStatTiles.Add(x);
            return;
        }
        // Only the value is copied into an existing tile, so a new label at the same position does
        // not show until the tile count changes.
        for (var i = 0; i < t.Length; i++) PlinkoStatTiles[i].Value = t[i].Value;
    }

    // Replace an observable list's contents only when they actually changed, so the
    // tables do not rebuild (and lose their selection) on every refresh for nothing.
    private static void Replace(ObservableCollection<string> c, IEnumerable<string> items, string empty)
    {
        // The items are listed once. An empty result becomes a single placeholder row, and the
        // collection is rewritten only when the rows differ in content or order.
        var list = items.ToList();
        if (list.Count == 0) list.Add(empty);
        if (c.SequenceEqual(list)) return;
        c.Clear();
        foreach (var i in list) c.Add(i);
    }

    // The jackpot history, kept between sessions.

    private static string PlinkoHistoryPath => Path.Combine(GetAppDataFolder(), "plinko-history.json");

    /// <summary>
    /// A missing file is not an error, and JSON that reads as null becomes an empty list. The count
    /// is recorded even when no runner exists yet, and failures are logged, not thrown.
    /// </summary>
    private void LoadPlinkoHistory()
    {
        try
        {
            if (!File.Exists(PlinkoHistoryPath)) return;
            var rows = System.Text.Json.JsonSerializer.Deserialize<List<PlinkoJackpotRecord>>(File.ReadAllText(PlinkoHistoryPath)) ?? new();
            _plinkoRunner?.LoadJackpotHistory(rows);
            _plinkoHistoryCount = rows.Count;
        }
        catch (Exception ex) { DebugLog("[Plinko] history load failed: " + ex.Message); }
    }

    private void SavePlinkoHistory()
    {
        if (_plinkoRunner is null) return;
        try
        {
            var rows = _plinkoRunner.JackpotHistory();
            // Writing is skipped only when there are no rows and none were loaded or saved before.
            // Once history existed, an empty list is still written out.
            if (rows.Count == 0 && _plinkoHistoryCount <= 0) return;
            _plinkoHistoryCount = rows.Count;
            // The file is written through WriteOverlayStateAtomic as indented JSON.
            WriteOverlayStateAtomic(PlinkoHistoryPath, System.Text.Json.JsonSerializer.Serialize(rows, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { DebugLog("[Plinko] history save failed: " + ex.Message); }
    }

    // On close: cancel what is running, stop the loop, keep the history.
    private void ShutdownPlinko()
    {
        // Running work is cancelled only when the runner is busy. Each step has its own try so a
        // failure cannot block the next, and history is saved last.
        try { if (_plinkoRunner is { IsIdle: false } r) _plinkoRunner.CancelAll("The app is closing"); } catch { }
        try { _plinkoLoopCts?.Cancel(); } catch { }
        SavePlinkoHistory();
    }

    // The most conservative limits among a list of shockers: the least intensity and duration
    // any of them allows, so a round can only burn what the least capable unit can take.
    private static DeviceLimits DeviceLimitsOf(IReadOnlyList<PiShockDeviceEntry> targets)
    {
        // An empty target list yields DeviceLimits.None.
        if (targets.Count == 0) return DeviceLimits.None;
        // A limit of zero or less counts as 100 intensity or 15000 ms, and the smallest across
        // targets wins: 80 and unset give 80.
        var intensity = targets.Min(t => t.MaxIntensity > 0 ? t.MaxIntensity : 100);
        var duration = targets.Min(t => t.MaxDurationMs > 0 ? t.MaxDurationMs : 15000);
        // A single OpenShock target is enough to apply the OpenShock minimum duration to the whole
        // set; otherwise it is 0.
        var opens = targets.Any(t => t.IsOpenShock) ? DeviceSafetyGate.OpenShockMinDurationMs : 0;
        return new DeviceLimits(intensity, duration, opens);
    }

    /// <summary>Queue one Plinko effect onto the device lane. Regular actions and rage
    /// ride the same serial lane, so a Plinko effect can never overlap with anything.</summary>
    private void DispatchPlinkoEffect(PlinkoEffect e)
    {
        // The pending counter goes up before the write and back down if the queue refuses the job,
        // so it matches what is queued. The runner is told the dispatch was aborted.
        Interlocked.Increment(ref _piShockQueuePending);
        if (!_piShockQueue.Writer.TryWrite(() => RunPlinkoJobAsync(e)))
        {
            Interlocked.Decrement(ref _piShockQueuePending);
            _plinkoRunner?.AbortDispatch(e, "The device queue is full");
            DebugLog($"[Plinko] Device queue full — effect {e.Id} failed (never retried).");
        }
    }

    // Cancel all: an "end" to every shocker on the USB hub, and a Stop to every OpenShock
    // shocker. Both are fire-and-forget; what they could not stop runs out on its own.
    private void PiShockUsbEndAll()
    {
        // Does nothing unless the USB hub is connected. The "end" goes to all of its shocker ids
        // and its task is not awaited.
        var usb = _piShockUsb;
        if (usb is not { IsConnected: true }) return;
        _ = usb.SendOperationsAsync(usb.ShockerIds, "end", 0, 0);
    }

    private void OpenShockStopAll()
    {
        // Only shockers from the "All" target that are OpenShock and have an id are stopped;
        // nothing is sent when none qualify.
        var ids = GetTargetShockers("All").Where(s => s.IsOpenShock && s.OpenShockId.Length > 0).Select(s => s.OpenShockId).ToList();
        if (ids.Count == 0) return;
        // The live connection is used when it is up, otherwise the REST call.
        if (_openShock.IsConnected) _ = _openShock.SendControlLiveAsync(ids, "Stop", 0, 0);
        else _ = _openShock.SendControlRestAsync(ids, "Stop", 0, 0);
    }

    private async Task RunPlinkoJobAsync(PlinkoEffect e)
    {
        var runner = _plinkoRunner!;
        // A rage outcome takes its target and numbers from the rage mode's spec.
        var o = e.Outcome;
        // Only a rage outcome reads a rage spec, and the spec's target overrides the outcome's
        // own.
        var spec = o.Kind == PlinkoOutcomeKind.Rage ? new MainViewModel.PlinkoHost(this).RageSpec(o.RageProfile) : null;
        var target = spec?.Target ?? o.Target;
        var targets = GetTargetShockers(target);
        // The rage mode's own shocker deny list: those shockers sit a rage round out
        // and the round runs on the rest.
        if (o.Kind == PlinkoOutcomeKind.Rage)
        {
            // Each rage mode has its own deny list.
            var excluded = o.RageProfile switch { 2 => RageMode2Config.ExcludedShockerIds.ToArray(), 3 => RageMode3Config.ExcludedShockerIds.ToArray(), _ => _rageModeExcludedShockerIds.ToArray() };
            // Profiles 2 and 3 use their own deny lists; any other profile uses the default rage
            // list.
            targets.RemoveAll(t => excluded.Contains(t.ShockerId));
        }

        // One last decision at send time, against the shockers the pulses will actually
        // hit (the rage mode's deny list is already out).
        var admit = runner.AdmitForSend(e, DeviceLimitsOf(targets));
        // The final gate runs against the limits of the remaining shockers. A refused effect is
        // completed with no report and nothing is sent.
        if (admit.Outcome != GateOutcome.Admit) { runner.CompleteSend(e, admit, null); return; }
        PlinkoSendReport report;
        try
        {
            // With every shocker excluded, an error report is made instead of sending.
            if (targets.Count == 0)
                report = new PlinkoSendReport { Error = "No shockers to send to" };
            else if (o.Kind == PlinkoOutcomeKind.Rage)
                report = await ExecutePlinkoRageAsync(e, admit, targets, spec!).ConfigureAwait(false);
            else
                report = await ExecutePlinkoActionAsync(e, admit, targets).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception from sending becomes an attempted report carrying its message, so the
            // runner still hears back.
            report = new PlinkoSendReport { Attempted = true, Error = ex.Message };
            DebugLog("[Plinko] send failed: " + ex.Message);
        }
        // Each admitted effect is completed exactly once here, whether it succeeded, failed or had
        // no targets.
        runner.CompleteSend(e, admit, report);

        // The feed and the statistics record the effect only when at least one delivery got
        // through.
        if (report.Delivered > 0)
        {
            // Rage time is pulses times on-time: 12 pulses at 250 ms give 3.0 s. Other actions use
            // the admitted duration.
            var seconds = o.Kind == PlinkoOutcomeKind.Rage
                ? report.PulsesSent * admit.OnMs / 1000d
                : admit.DurationMs / 1000d;
            // The feed names the effect's source.
            AddTriggerFeedItem(e.Viewer, "🟡 PLINKO — " + e.Source, admit.Action, admit.Intensity, seconds, o.Kind == PlinkoOutcomeKind.Rage);
            // Rage time goes to the rage statistics; every other action goes to the action
            // statistics.
            if (o.Kind != PlinkoOutcomeKind.Rage)
                RecordActionStat(admit.Action, admit.Intensity, seconds);
            else
                _stats.RecordRage(seconds, admit.Intensity);
        }
    }
}
