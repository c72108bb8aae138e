/*
 * Runs a gift-driven Plinko game. Gift requests become rounds of balls planned by PlinkoPlanner,
 * each landing resolves to an outcome, and device outcomes go one at a time through a single lane
 * to the host, gated by DeviceSafetyGate. All mutable state sits behind one lock, and methods
 * ending in Locked expect it held. Host callbacks are collected in a post list and run through
 * Safe after the lock is released. Tick drives everything in a fixed order; the host then answers
 * each dispatched effect with AdmitForSend followed by CompleteSend or AbortDispatch, which frees
 * the lane and sets the spacing before the next write. In timed mode, gifts pool as bets that
 * TakeDropLocked turns into drops.
 */
using FenroDex.Models;

namespace FenroDex.Services.Plinko;

/// <summary>
/// Binds the engine to the application: one live round at a time, the exposure gate
/// in front of the device, and the database behind the stats.
/// </summary>
public sealed class PlinkoRunner
{
    /// <summary>Device commands are sent a little before their landing moment.</summary>
    public const int WriteLeadMs = 250;
    /// <summary>Stop-then-send spacing.</summary>
    public const int ResetMs = 100;
    /// <summary>A lane job abandoned after this long is released.</summary>
    public const int StaleLaneMs = 45_000;

    /// <summary>
    /// Guards every field below. Public entry points take it, and host callbacks are queued and run
    /// only after it is released, so host code never runs while the runner is mid-change.
    /// </summary>
    private readonly object _lock = new();
    private readonly IPlinkoClock _clock;
    private readonly IPlinkoHost _host;
    private readonly DeviceSafetyGate _gate;
    /// <summary>
    /// Read fresh on each use, so edits apply at once. StartNextLocked clones the result, so a
    /// running round keeps the settings it started with.
    /// </summary>
    private readonly Func<PlinkoConfig> _config;
    /// <summary>
    /// Mixed with each round id by PlinkoRng.Derive, which makes a round's random draws
    /// reproducible from the session seed and the round id. It also prefixes every ball key handed
    /// to the planner.
    /// </summary>
    private readonly uint _sessionSeed;

    /// <summary>
    /// Round requests not yet started. Bonus rounds go to the front and gifts or drops to the back,
    /// and StartNextLocked always takes the front one.
    /// </summary>
    private readonly LinkedList<PlinkoRoundRequest> _waiting = new();
    /// <summary>
    /// Up to six finished rounds. AdmitForSend uses them to find the round of an effect that
    /// outlived its round, BoardRounds keeps them lit, and Tick drops any that ended more than 6 s
    /// ago.
    /// </summary>
    private readonly List<PlinkoRound> _recent = new();
    /// <summary>
    /// The last 400 effects of any round, copied into Snapshot for the dashboard and trimmed in
    /// StartNextLocked.
    /// </summary>
    private readonly List<PlinkoEffect> _effects = new();
    /// <summary>
    /// Device effects still owed after their round ended, handed over by TryFinishLocked in queue
    /// mode, plus banked jackpots on release. Tick prunes any entry no longer Scheduled.
    /// </summary>
    private readonly List<(PlinkoRound Round, PlinkoEffect Effect)> _backlog = new();
    /// <summary>
    /// Finished rounds with device effects still pending or in flight. Tick reports each one to
    /// OnRoundSettled once DevicePending is false for all its effects.
    /// </summary>
    private readonly List<PlinkoRound> _unsettled = new();
    /// <summary>
    /// Jackpots that landed during a running game and were held back. ReleaseBankLocked pays them
    /// oldest first once the game has ended.
    /// </summary>
    private readonly List<(PlinkoRound Round, PlinkoEffect Effect)> _bank = new();
    /// <summary>
    /// The bank entry currently being paid. While it is set, ReleaseBankLocked releases nothing
    /// else.
    /// </summary>
    private (PlinkoRound Round, PlinkoEffect Effect)? _paying;
    private long _payingSince;
    /// <summary>
    /// The one round whose balls are falling. StartNextLocked sets it and FinishRoundLocked clears
    /// it, so rounds never overlap.
    /// </summary>
    private PlinkoRound? _current;
    /// <summary>
    /// The device effect handed to the host's Dispatch and not yet answered. While it is set,
    /// DispatchNextLocked is not called, which keeps one frame on the radio at a time.
    /// </summary>
    private PlinkoEffect? _inLane;
    /// <summary>
    /// Past-time sentinels. A quarter of long.MinValue is far enough back that every
    /// now-before-field check passes, yet now minus it cannot overflow: with now at 10_000 the
    /// difference is 10_000 plus 2^61, well inside a long.
    /// </summary>
    private long _shockRetryAt = long.MinValue / 4;
    private long _laneBusyUntil = long.MinValue / 4;
    /// <summary>Shocks rest until this time after a run of consecutive shocks.</summary>
    private long _restUntil = long.MinValue / 4;
    /// <summary>
    /// Start of the repeat window. A device-heavy jackpot landing within RepeatWindowSeconds of
    /// this time is swapped for the repeat outcome instead.
    /// </summary>
    private long _lastHeavyJackpotAt = long.MinValue / 4;
    /// <summary>
    /// Shock writes in a row. A non-shock write resets it, and so does the start of a rest.
    /// </summary>
    private int _consecShocks;
    /// <summary>
    /// Time of the last accepted real gift or bet, used for the cooldown check in RequestCore.
    /// </summary>
    private long _lastRealRequestAt = long.MinValue / 4;
    /// <summary>
    /// Chaos charge meter, filled per ball in LandLocked and emptied when it triggers a charge
    /// bonus round.
    /// </summary>
    private int _charge;
    private int _sinceJackpot;
    private long _roundSeq;
    private long _effectSeq;
    /// <summary>
    /// Preset id from a !setup that could not apply yet. An empty string means none is pending.
    /// </summary>
    private string _pendingPresetId = string.Empty;
    private string _lastMessage = string.Empty;

    // Viewer-pooled timed game. All under _lock.
    public const double QueueHoldSeconds = 15;
    /// <summary>
    /// Off, then Betting and Dropping alternating, then Results, then Off again. GameTickLocked
    /// owns every transition except the start and the move into Results.
    /// </summary>
    private PlinkoGamePhase _phase;
    /// <summary>
    /// _gameEndsAt stays long.MaxValue for a game with no length, and that value turns off both the
    /// final call and the forced end. The other three fields are absolute clock times in
    /// milliseconds.
    /// </summary>
    private long _gameStartedAt, _betEndsAt, _gameEndsAt = long.MaxValue, _resultsUntil;
    private string _gameEndReason = string.Empty;
    /// <summary>
    /// _lastCallSaid makes the final call fire once per game. _holding marks a bet window that is
    /// over but waiting for the device queue to drain below QueueHoldSeconds.
    /// </summary>
    private bool _lastCallSaid, _holding;
    private int _gameDrops, _gameBalls, _gameJackpots;
    private long _gameDiamonds;
    /// <summary>
    /// Pooled bets for the next drop. An Open bet absorbs a viewer's later gifts, while
    /// carried-over remainders are closed, so a new gift starts a fresh bet beside them.
    /// </summary>
    private readonly List<PlinkoBet> _pool = new();
    /// <summary>
    /// Per-game viewer stats behind the results screen, cleared when a game starts. Names match
    /// case-insensitively.
    /// </summary>
    private readonly Dictionary<string, PlinkoViewerStat> _gameViewers =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly List<PlinkoWin> _gameJackpotWinners = new();

    /// <summary>
    /// Session-wide viewer stats for the leaderboard. Names match case-insensitively, and
    /// ResetSession clears them.
    /// </summary>
    private readonly Dictionary<string, PlinkoViewerStat> _viewers = new(StringComparer.OrdinalIgnoreCase);
    // Jackpot history, newest first.
    private readonly List<PlinkoJackpotRecord> _jackpots = new();
    /// <summary>
    /// Recently seen gift event keys with their arrival time, used to drop duplicate deliveries.
    /// </summary>
    private readonly Dictionary<string, long> _seenKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Arrival order of the keys. Once it holds more than 5000, the oldest keys are forgotten.
    /// </summary>
    private readonly Queue<string> _seenOrder = new();
    private PlinkoSessionStats _stats = new();
    /// <summary>
    /// The five highest-ranked results of the session, each of rank 20 or more, kept sorted best
    /// first.
    /// </summary>
    private readonly List<PlinkoWin> _wins = new();

    /// <summary>
    /// Only stores its arguments. Nothing runs until Tick or a request is called.
    /// </summary>
    public PlinkoRunner(IPlinkoClock clock, IPlinkoHost host, DeviceSafetyGate gate,
        Func<PlinkoConfig> config, uint sessionSeed)
    {
        _clock = clock;
        _host = host;
        _gate = gate;
        _config = config;
        _sessionSeed = sessionSeed;
    }

    public uint SessionSeed => _sessionSeed;
    /// <summary>The device gate, so the app can cancel the practice send through the same one.</summary>
    public DeviceSafetyGate Gate => _gate;

    /// <summary>A jackpot that fired: into the database and the UI's history.</summary>
    public event Action<PlinkoJackpotRecord>? JackpotRecorded;
    /// <summary>A preset was switched by a queued !setup, so the app can reload it for editing.</summary>
    public event Action<string>? PresetSwitched;
    /// <summary>
    /// Raised with Started, LastCall or Ended. Always raised after the lock is released, from the
    /// post list.
    /// </summary>
    public event Action<PlinkoGameEvent>? GameEvent;

    /// <summary>True when the whole pipeline has drained (for the "done" callback).</summary>
    public bool IsIdle
    {
        get
        {
            // Counts the pool and the bank as busy, so an open bet or a jackpot held for after the
            // game keeps the runner from reporting idle.
            lock (_lock) return _current == null && _waiting.Count == 0 && _inLane == null
                               && _pool.Count == 0 && _backlog.Count == 0 && _bank.Count == 0
                               && _paying == null;
        }
    }

    /// <summary>
    /// Queue mode decides whether late device effects wait in the backlog or are dropped for
    /// lateness, and whether the next round must wait for the lane.
    /// </summary>
    private bool QueueOn => _config().Pacing.QueueEffects;
    private ExposureLimits Limits()
    {
        // The limits come from the host. With rolling limits switched off, the 60 s and 10 min
        // caps are replaced by 600 s and 6000 s, which equal their window lengths and so can never
        // be reached. The gap and rest settings still apply.
        var l = _host.ExposureLimits;
        if (_config().Pacing.RollingShockLimits) return l;
        return new ExposureLimits
        {
            ShockSecondsPer60s = 600, ShockSecondsPer10Min = 6_000, MinShockGapMs = l.MinShockGapMs,
            RestAfterConsecutiveShocks = l.RestAfterConsecutiveShocks, RestMs = l.RestMs
        };
    }

    /// <summary>
    /// How much queue is ahead of a ball that lands now: what is already on the device
    /// and everything waiting in the backlog.
    /// </summary>
    private double QueueSecondsLocked(long now)
    {
        // Adds the lane's remaining busy time to a worst-case length for each scheduled, unbanked
        // backlog effect. A Rage effect counts its profile duration, or 10 s when there is no
        // spec. Any other effect counts its duration capped at the device maximum, plus 0.3 s.
        // Example: lane free in 2 s and one 5 s shock with a 3 s cap gives 2 + 3.3 = 5.3 s.
        var caps = _host.Caps;
        double queue = Math.Max(0, _laneBusyUntil - now) / 1000.0;
        foreach (var e in _backlog)
        {
            if (e.Effect.State != PlinkoEffectState.Scheduled || e.Effect.Banked) continue;
            var o = e.Effect.Outcome;
            double worst = o.Kind == PlinkoOutcomeKind.Rage
                ? _host.RageSpec(o.RageProfile)?.DurationSeconds ?? 10
                : Math.Min(o.DurationSeconds, caps.MaxSeconds) + 0.3;
            queue += worst;
        }
        return queue;
    }

    /// <summary>True while anything is ahead of a banked jackpot that has not been paid.</summary>
    private bool QueueBusyLocked()
        => _backlog.Count > 0 || _inLane != null;

    /// <summary>Jackpot outcomes that would take over the board wait for the end of a game.</summary>
    internal static bool BanksAfterGame(PlinkoOutcome o) =>
        o.IsJackpotWin
        && (o.Kind == PlinkoOutcomeKind.Rage
            || o.Kind == PlinkoOutcomeKind.OpenSeason || o.Kind == PlinkoOutcomeKind.FuzzyBuzzy
            || o.Kind == PlinkoOutcomeKind.TriggerHappy || o.Kind == PlinkoOutcomeKind.SpinWheel1
            || o.Kind == PlinkoOutcomeKind.SpinWheel2 || o.Kind == PlinkoOutcomeKind.Again
            || o.Kind == PlinkoOutcomeKind.TripleAgain);

    /// <summary>A device effect still to be sent, or on its way.</summary>
    private static bool DevicePending(PlinkoEffect x) =>
        x.IsDevice && (x.State == PlinkoEffectState.Scheduled && !x.Banked || x.IsInFlight);

    /// <summary>True while anything pending is an ordinary effect (not a banked jackpot).</summary>
    private bool RegularPayoutBusyLocked() =>
        _current != null || _waiting.Count > 0 || _inLane != null
        || _backlog.Any(x => x.Effect.State == PlinkoEffectState.Scheduled && !x.Effect.Banked);

    /// <summary>
    /// Pay the banked jackpots after the game: one at a time, and only into a quiet pipe —
    /// nothing scheduled ahead of it, no round running, no Rage, no shock pause.
    /// </summary>
    private bool ReleaseBankLocked(long now, List<Action> post)
    {
        // Returns whether anything changed. An empty bank with nothing being paid has nothing to
        // do.
        if (_bank.Count == 0 && _paying == null) return false;
        bool changed = false;
        // A release in flight: nothing more is released until it has paid.
        if (_paying is { Effect: var pe } pr)
        {
            // A payout with no device write counts as paid after a fixed time from release: 3 s
            // for these three slower kinds and 1.5 s for the rest, and never while the host's
            // timed game is running.
            bool slowGame = pe.Outcome.Kind is PlinkoOutcomeKind.OpenSeason or PlinkoOutcomeKind.FuzzyBuzzy
                                            or PlinkoOutcomeKind.TriggerHappy;
            // A device payout counts as paid once its effect has left Scheduled, is not in flight
            // and is no longer in the lane, whether it was sent, held, late or cancelled.
            if (pe.IsDevice
                    ? pe.State != PlinkoEffectState.Scheduled
                        && !pe.IsInFlight && !ReferenceEquals(_inLane, pe)
                    : now - _payingSince >= (slowGame ? 3000 : 1500)
                        && !_host.TimedGameInEffect)
            {
                // Only a device payout reports OnJackpotPaid.
                if (pe.IsDevice) post.Add(() => _host.OnJackpotPaid(pr.Round, pe));
                _paying = null;
                changed = true;
            }
            else return false;
        }
        // With the previous payout finished, the next one may go out in this same call.
        if (_bank.Count == 0) return changed;
        // A regular game is live: keep them banked, the finale flurry pays them after.
        if (_phase is PlinkoGamePhase.Betting or PlinkoGamePhase.Dropping) return changed;
        // A bank invalidated by the switch (panic button, pause, trigger off) is never paid.
        if (_host.IsPaused || !_host.IsAllowed)
        {
            // Each entry is unbanked, its token is cancelled and it is finalised as Cancelled, so
            // no later path can send it. This returns true even if the entries were already final.
            string why = _host.IsPaused ? "Triggers are disabled" : "Plinko is off";
            foreach (var b in _bank)
            {
                b.Effect.Banked = false;
                try { b.Effect.Cts.Cancel(); } catch { }
                SetFinal(b.Effect, PlinkoEffectState.Cancelled, why);
            }
            _bank.Clear();
            return true;
        }
        // One at a time, into a quiet pipe.
        if (RegularPayoutBusyLocked() || _host.ExternalRageActive || _host.TimedGameInEffect)
            return changed;
        // Oldest banked entry first, so jackpots pay in landing order.
        var (round, effect) = _bank[0];
        _bank.RemoveAt(0);
        effect.Banked = false;
        effect.ReleasedAt = now;
        // An entry settled while it waited, for example by a cancel, is dropped without a payout
        // but still counts as a change.
        if (effect.State != PlinkoEffectState.Scheduled) return true;
        if (!effect.IsDevice)
        {
            // No device to release: the prize pays directly, after the game.
            string why = _host.Unavailable(effect.Outcome);
            // A prize the host cannot deliver right now is held, not paid, and nothing becomes
            // _paying.
            if (why != null)
            {
                SetFinal(effect, PlinkoEffectState.Held, why);
                return true;
            }
            // A non-device prize is settled straight away. A repeat outcome is not counted as an
            // awarded jackpot.
            SetFinal(effect, PlinkoEffectState.Shown, "Paid after the game");
            if (!effect.Outcome.IsRepeat) Awarded(effect);
        }
        else
        {
            // Clears the "After the game" reason. The effect keeps its original DueAt, and
            // DispatchNextLocked orders it by ReleasedAt instead.
            effect.Reason = string.Empty;
            // Through the backlog, so queue pressure and dashboards see the banked jackpot.
            if (!_backlog.Any(b => ReferenceEquals(b.Effect, effect))) _backlog.Add((round, effect));
        }
        // Both kinds become the payment in progress. The next bank entry waits until the checks at
        // the top of this method clear this one.
        _paying = (round, effect);
        _payingSince = now;
        // The message names whose jackpot is paying, for the dashboard.
        _lastMessage = $"Paying {effect.Viewer}'s jackpot: {effect.Label}";
        var rr = round;
        var ee = effect;
        post.Add(() => _host.OnJackpotReleased(rr, ee));
        return true;
    }

    // === The game ===

    public PlinkoGamePhase Phase { get { lock(_lock) return _phase; } }
    public bool AcceptingBets { get { lock (_lock) return AcceptingLocked(_clock.NowMs); } }
    /// <summary>
    /// Bets are accepted during a drop as well, and go into the pool for the next one. StopGame
    /// sets the end time to now, which makes this false at once.
    /// </summary>
    private bool AcceptingLocked(long now) =>
        (_phase == PlinkoGamePhase.Betting || _phase == PlinkoGamePhase.Dropping) && now < _gameEndsAt;

    /// <summary>Opens a timed game: the first bet window starts now; <paramref name="startedBy"/> names who started it.</summary>
    public (bool Ok, string Message) StartGame(string startedBy)
    {
        // Events are collected here and raised only after the lock is released.
        var post = new List<Action>();
        lock (_lock)
        {
            long now = _clock.NowMs;
            var c = _config().Game;
            // The refusals are checked in this order, and each leaves the game untouched.
            if (!c.IsTimed) return (false, "Plinko is set to always on.");
            if (_phase is PlinkoGamePhase.Betting or PlinkoGamePhase.Dropping) return (false, "A game is already running.");
            if (_phase == PlinkoGamePhase.Results) return (false, "The last game's results are still on screen.");
            if (!_host.IsAllowed) return (false, "Plinko is off.");
            if (_host.IsPaused) return (false, "Triggers are disabled.");
            _phase = PlinkoGamePhase.Betting;
            _gameStartedAt = now;
            // A length of zero or less means the game runs until stopped. For 10 minutes the end
            // is now + 600_000 ms.
            _gameEndsAt = c.LengthMinutes > 0 ? now + c.LengthMinutes * 60_000L : long.MaxValue;
            // The first bet window opens now. The first drop comes once it ends and the board is
            // clear.
            _betEndsAt = now + c.BetSeconds * 1000L;
            _gameEndReason = string.Empty;
            _lastCallSaid = _holding = false;
            _gameDrops = _gameBalls = _gameJackpots = 0;
            _gameDiamonds = 0;
            _pool.Clear();
            _gameViewers.Clear();
            _gameJackpotWinners.Clear();
            _lastMessage = c.LengthMinutes > 0 ? $"Game on for {c.LengthMinutes} min." : "Game on until you stop it.";
            // startedBy travels in Reason; null becomes empty.
            var ev = new PlinkoGameEvent { Kind = PlinkoGameEventKind.Started, Reason = startedBy ?? string.Empty,
                                           Minutes = c.LengthMinutes };
            post.Add(() => GameEvent?.Invoke(ev));
        }
        foreach (var a in post) Safe(a);
        // The host is told even when the event list is empty, because the phase has changed.
        Safe(_host.OnChanged);
        return (true, _lastMessage);
    }

    /// <summary>Streamer's early stop: count the remaining window as zero.</summary>
    public (bool Ok, string Message) StopGame()
    {
        // The game is not ended here. Moving the end time to now forces the remaining pool to
        // drop, and GameTickLocked ends the game once the pool is empty and the board is clear.
        // Math.Min keeps an end time that is already earlier.
        lock (_lock)
        {
            long now = _clock.NowMs;
            if (_phase != PlinkoGamePhase.Betting && _phase != PlinkoGamePhase.Dropping)
                return (false, "No game is running.");
            _gameEndsAt = Math.Min(_gameEndsAt, now);
            // Set before the end so EndGameLocked keeps it, since it only fills in an empty
            // reason.
            _gameEndReason = "Stopped by the streamer";
            _lastMessage = _pool.Count > 0
                ? $"Game stopping: the {_pool.Sum(b => b.Balls)} balls already bought drop now, then the results show."
                : "Game stopping: the results show once the board is clear.";
        }
        Safe(_host.OnChanged);
        return (true, _lastMessage);
    }

    private void EndGameLocked(long now, string reason, List<Action> post)
    {
        // Repeat calls do nothing, so the several paths that end a game can each call this safely.
        if (_phase == PlinkoGamePhase.Off || _phase == PlinkoGamePhase.Results) return;
        _phase = PlinkoGamePhase.Results;
        // The results screen stays up at least this long. GameTickLocked also waits for the device
        // queue and the bank before going back to Off.
        _resultsUntil = now + _config().Game.ResultsSeconds * 1000L;
        if (_gameEndReason.Length == 0) _gameEndReason = reason;
        // Bets still in the pool are discarded without a drop.
        _pool.Clear();
        // Banked counts only bank entries still Scheduled, meaning jackpots that will still pay
        // after the game.
        var ev = new PlinkoGameEvent
        {
            Kind = PlinkoGameEventKind.Ended, Reason = _gameEndReason,
            Balls = _gameBalls, Jackpots = _gameJackpots, Top = GameTopLocked(5),
            // Just the banked ones still to pay.
            Banked = _bank.Count(x => x.Effect.State == PlinkoEffectState.Scheduled)
        };
        _lastMessage = $"Plinko game over: {_gameDrops} drop{(_gameDrops == 1 ? "" : "s")}, " +
                       $"{_gameBalls} balls, {_gameJackpots} jackpot{(_gameJackpots == 1 ? "" : "s")}.";
        post.Add(() => GameEvent?.Invoke(ev));
    }

    /// <summary>
    /// Top n players of the current game by jackpots, then balls, then best rank. They are returned
    /// as copies, so the caller cannot change the live stats.
    /// </summary>
    private List<PlinkoViewerStat> GameTopLocked(int n) =>
        _gameViewers.Values.OrderByDescending(v => v.Jackpots).ThenByDescending(v => v.Balls)
            .ThenByDescending(v => v.BestRank).Take(n)
            .Select(v => new PlinkoViewerStat
            {
                Viewer = v.Viewer, Balls = v.Balls, Jackpots = v.Jackpots, Best = v.Best, BestRank = v.BestRank
            }).ToList();

    /// <summary>The round machine: phase transitions, the final call, and the next drop.</summary>
    private bool GameTickLocked(long now, List<Action> post)
    {
        // Returns whether anything changed. Events are added to post and raised after the lock is
        // released.
        var c = _config().Game;
        bool changed = false;
        // Results becomes Off only after the results time has passed, the lane and backlog are
        // empty when queue mode is on, and no banked jackpot is left unpaid.
        if (_phase == PlinkoGamePhase.Results)
        {
            // Off: the board and the starter are free again. Never while the device queue
            // is busy or a banked jackpot is still to pay.
            if (now >= _resultsUntil && (!QueueOn || !QueueBusyLocked()))
            {
                if (_bank.Count == 0 && _paying == null)
                {
                    _phase = PlinkoGamePhase.Off;
                    changed = true;
                }
            }
            return changed;
        }
        if (_phase == PlinkoGamePhase.Off) return false;
        // Switching the config to always on ends a running game on its next tick.
        if (!c.IsTimed) { EndGameLocked(now, "Switched to always on", post); return true; }
        if (_host.IsPaused || !_host.IsAllowed)
        {
            // A pause or a switch-off ends the game with a matching reason. Tick's cancel step has
            // already cleared the pending work on this same tick.
            EndGameLocked(now, _host.IsPaused ? "Triggers were disabled" : "Plinko was switched off", post);
            return true;
        }
        // The fixed final call: one downbeat, no stacking as the end nears.
        if (!_lastCallSaid && c.FinalCallSeconds > 0 && _gameEndsAt != long.MaxValue
            && now >= _gameEndsAt - c.FinalCallSeconds * 1000L && now < _gameEndsAt)
        {
            // Fires once when the clock enters the final window. With 30 final-call seconds and an
            // end at 600_000, the first tick from 570_000 up to just before 600_000 raises it, and
            // Reason "double" tells listeners that finale doubling is on.
            _lastCallSaid = true;
            var ev = new PlinkoGameEvent { Kind = PlinkoGameEventKind.LastCall,
                                           Reason = c.FinaleDoubleBalls ? "double" : "" };
            post.Add(() => GameEvent?.Invoke(ev));
            changed = true;
        }
        // Start the next drop when the board is clear, the window is up and the pool
        // qualifies. The device queue is checked WITHOUT updating _laneBusyUntil:
        // each ball still writes into an empty pipe when due.
        bool boardClear = _current == null && _waiting.Count == 0 && (_inLane == null || QueueOn);
        // Example: 9 s left on the lane plus two 5 s shocks capped at 3 s gives 9 + 3.3 + 3.3 =
        // 15.6 s, which is over the 15 s hold, so a waiting drop holds.
        bool queueOk = !QueueOn || QueueSecondsLocked(now) <= QueueHoldSeconds;
        // After the end time, bet windows close at once, so the pool empties drop by drop.
        bool forced = now >= _gameEndsAt;
        if (_phase == PlinkoGamePhase.Dropping)
        {
            // The last drop has cleared: open the next bet window.
            if (!boardClear) return changed;
            // After a forced end the new bet window closes immediately, so the Betting branch
            // below can take the next drop in this same tick.
            _phase = PlinkoGamePhase.Betting;
            _betEndsAt = forced ? now : now + c.BetSeconds * 1000L;
            changed = true;
        }
        if (_phase == PlinkoGamePhase.Betting && (now >= _betEndsAt || forced) && boardClear)
        {
            // Holding applies only when there is something to drop; an empty pool goes on to the
            // end check or a new window.
            if (_pool.Count > 0 && !queueOk)
            {
                if (!_holding) { _holding = true; changed = true; }
                return changed;
            }
            if (_holding) { _holding = false; changed = true; }
            // Removes the whole pool and puts back only the balls that did not fit.
            var req = TakeDropLocked();
            if (req != null)
            {
                _waiting.AddLast(req);
                _phase = PlinkoGamePhase.Dropping;
                changed = true;
            }
            else if (forced)
            {
                // Time is up and the pool is empty, so the game ends.
                EndGameLocked(now, "Time is up", post);
                changed = true;
            }
            else
            {
                // Nobody bet, so another full bet window opens.
                _betEndsAt = now + c.BetSeconds * 1000L;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Pull one drop from the pool: fair round-robin trim to the per-round ball cap.
    /// Diamonds stay at buy time; each player keeps their remainder,
    /// balls first. The kept balls run as one round; the rest carries over to the next drop.
    /// </summary>
    private PlinkoRoundRequest? TakeDropLocked()
    {
        // Returns null when nothing can drop. Balls beyond MaxBallsPerRound go back into the pool
        // as closed remainder bets.
        var cfg = _config();
        var order = new List<string>();
        var kept = new Dictionary<string, (Dictionary<string, int> Mix, long Diamonds, PlinkoBet Template, bool Finale)>(
            StringComparer.OrdinalIgnoreCase);
        // Merges each viewer's bets in order of first appearance. Mixes and diamonds are summed,
        // the latest bet becomes the template for gift fields, and the finale flag is kept if any
        // bet had it.
        foreach (var b in _pool)
        {
            if (!kept.TryGetValue(b.Viewer, out var k))
            {
                order.Add(b.Viewer);
                k = (new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase), 0L, b, false);
            }
            foreach (var kv in b.Mix) k.Mix[kv.Key] = (k.Mix.TryGetValue(kv.Key, out var v) ? v : 0) + kv.Value;
            kept[b.Viewer] = (k.Mix, k.Diamonds + b.Diamonds, b, k.Finale || b.Finale);
        }
        // Nothing pooled means nothing to drop, and the pool is left as it was.
        if (order.Count == 0) return null;
        // Cleared here; remainders are added back below.
        _pool.Clear();
        // One unit at a time, rotating viewer order, gold first (keeps fairness and
        // packs the drop like a mixed buy). Leftovers become bets for the next pool.
        var unitOrder = new[] { "gold", "spark", "standard" };
        // Balls taken from each viewer, by type.
        var taken = order.ToDictionary(v => v, _ => new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
        // Room is counted in cost units: a spark costs 2, gold and standard cost 1 each.
        int room = cfg.Pacing.MaxBallsPerRound;
        bool progress = true;
        // Each pass gives every viewer one unit, the first of gold, spark and standard they still
        // hold that fits the room, and the loop stops when a pass places nothing. Example: cap 5,
        // A has 2 gold and B has 3 standard, giving A gold, B standard, A gold, B standard, then B
        // standard; room reaches 0 with A at 2 gold and B at 3 standard.
        while (progress && room > 0)
        {
            progress = false;
            foreach (var viewer in order)
            {
                if (room <= 0) break;
                var left = kept[viewer].Mix;
                var unit = unitOrder.FirstOrDefault(t => left.TryGetValue(t, out var v) && v > 0
                                                      && (t == "spark" ? 2 : 1) <= room);
                if (unit == null) continue;
                left[unit]--;
                taken[viewer][unit] = (taken[viewer].TryGetValue(unit, out var n) ? n : 0) + 1;
                room -= unit == "spark" ? 2 : 1;
                progress = true;
            }
        }
        var reqs = new List<PlinkoBet>();
        foreach (var viewer in order)
        {
            var (left, diamonds, template, finale) = kept[viewer];
            // Types used up are removed, so an empty mix means nothing is carried over.
            foreach (var t in left.Where(kv => kv.Value <= 0).Select(kv => kv.Key).ToList()) left.Remove(t);
            var used = taken[viewer];
            // The viewer's full merged diamonds go with the drop that takes any of their balls.
            if (used.Count > 0)
                reqs.Add(new PlinkoBet
                {
                    EventKey = template.EventKey, Viewer = viewer, GiftId = template.GiftId,
                    GiftName = template.GiftName, UnitDiamonds = template.UnitDiamonds,
                    Count = template.Count, Diamonds = diamonds, Finale = finale, Mix = used
                });
            // The remainder gets a key with "+" appended and is closed, so new gifts start a
            // separate open bet. Its diamonds are zero if this drop already counted the viewer,
            // otherwise they carry over.
            if (left.Count > 0)
                _pool.Add(new PlinkoBet
                {
                    EventKey = template.EventKey + "+", Viewer = viewer, GiftId = template.GiftId,
                    GiftName = template.GiftName, UnitDiamonds = template.UnitDiamonds,
                    Count = template.Count, Diamonds = used.Count > 0 ? 0 : diamonds, Finale = finale,
                    Mix = left, Open = false
                });
        }
        // Cleared room with nothing taken (for example a cap of 0) ends with no drop. The
        // leftovers are already back in the pool.
        if (reqs.Count == 0) return null;
        // Only drops that eject count toward drop numbering.
        _gameDrops++;
        // The round is named after its players.
        var viewers = reqs.Select(x => x.Viewer).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Label examples: "Ann", "Ann and Bo", and for five players "Ann, Bo and 3 more".
        string label = viewers.Count == 1 ? viewers[0]
            : viewers.Count == 2 ? $"{viewers[0]} and {viewers[1]}"
            : $"{viewers[0]}, {viewers[1]} and {viewers.Count - 2} more";
        return new PlinkoRoundRequest
        {
            Viewer = label,
            GiftName = $"Drop {_gameDrops}", Count = 1, Bets = reqs, DropNumber = _gameDrops
        };
    }

    /// <summary>
    /// Replace the jackpot history from the database at startup.
    /// </summary>
    public void LoadJackpotHistory(IEnumerable<PlinkoJackpotRecord> records)
    {
        // Keeps the first 2000 records in the order given. The rest of the class treats index 0 as
        // the newest.
        lock (_lock)
        {
            _jackpots.Clear();
            _jackpots.AddRange(records.Take(2000));
        }
    }

    /// <summary>A gift event arrived. Decides now, and queues the effect if it should fly.</summary>
    public PlinkoRequestResult Request(PlinkoRoundRequest r)
    {
        // The host is told of a change only when the request was accepted.
        var result = RequestCore(r);
        if (result.Accepted) Safe(_host.OnChanged);
        return result;
    }

    private PlinkoRequestResult RequestCore(PlinkoRoundRequest r)
    {
        // Every refusal or acceptance through Say also becomes the dashboard's last message. The
        // duplicate-key refusal bypasses it.
        PlinkoRequestResult Say(bool ok, string message, int balls, int trimmed)
        {
            _lastMessage = message;
            return new PlinkoRequestResult(ok, message, balls, trimmed);
        }

        lock (_lock)
        {
            long now = _clock.NowMs;
            var cfg = _config();

            // A key seen within the last 10 minutes is a duplicate: a key first seen at 0 and sent
            // again at 300_000 ms is refused, but at 600_000 it is accepted. The key is remembered
            // before the other checks, so a gift refused for a pause still blocks its own repeat.
            // Requests with no key skip this check.
            if (!string.IsNullOrEmpty(r.EventKey))
            {
                if (_seenKeys.TryGetValue(r.EventKey, out var seen) && now - seen < 600_000)
                    return new PlinkoRequestResult(false, $"Duplicate gift event ignored ({r.Viewer}'s {r.GiftName})", 0, 0);
                Remember(r.EventKey, now);
            }

            // Dry runs and bonus rounds skip the switch, the pause, the game and the cooldown
            // checks.
            if (!r.Dry && !r.IsBonus)
            {
                if (!_host.IsAllowed)
                {
                    _stats.GiftsIgnored++;
                    return Say(false, "Plinko is off", 0, 0);
                }
                if (_host.IsPaused)
                {
                    _stats.GiftsIgnored++;
                    return Say(false, $"Triggers are disabled. {r.Viewer}'s {r.GiftName} dropped nothing.", 0, 0);
                }
                // The timed game: a gift outside the bet window is told,
                // not queued, and the cooldown is unused.
                if (cfg.Game.IsTimed)
                {
                    // In a timed game a gift only ever becomes a bet; it never enters the waiting
                    // queue directly.
                    return PlaceBetLocked(r, cfg, now, out bool placed);
                }
                // Example: a 10 s cooldown and a last gift 4_000 ms ago means this gift is
                // ignored.
                if (cfg.Pacing.CooldownSeconds > 0 && now - _lastRealRequestAt < cfg.Pacing.CooldownSeconds * 1000L)
                {
                    _stats.GiftsIgnored++;
                    return Say(false, $"Plinko is on cooldown ({cfg.Pacing.CooldownSeconds} s).", 0, 0);
                }
            }

            int cap = cfg.Pacing.MaxBallsPerRound;
            PlinkoMix.Result mix;
            // An explicit mix is copied into a case-insensitive dictionary before trimming to the
            // per-round ball cap.
            if (r.Mix != null) mix = PlinkoMix.Trim(new Dictionary<string, int>(r.Mix, StringComparer.OrdinalIgnoreCase), cap);
            else
            {
                // Each factor is at least 1, so a free or zero-count gift still buys the smallest
                // mix: 5 diamonds × 3 gives 15.
                long diamonds = (long)Math.Max(1, r.UnitDiamonds) * Math.Max(1, r.Count);
                mix = PlinkoMix.Trim(cfg.Balls.MixFor(diamonds), cap);
            }
            // Balls cut by the per-round cap; the queue-depth trim below adds to this.
            int trimmed = mix.Trimmed;
            // Waiting-queue cap: trim to the room left.
            if (cfg.Pacing.QueueDepthBalls > 0 && !r.IsBonus)
            {
                // Example: a depth of 20 with 14 already waiting leaves room 6. A mix costing 9 is
                // trimmed again, and if it then costs 6, trimmed grows by 3. Bonus rounds bypass
                // this cap.
                int room = Math.Max(0, cfg.Pacing.QueueDepthBalls - WaitingCostLocked());
                if (mix.Cost > room)
                {
                    int was = mix.Cost;
                    mix = PlinkoMix.Trim(new Dictionary<string, int>(mix.Counts, StringComparer.OrdinalIgnoreCase), room);
                    trimmed += was - mix.Cost;
                }
            }
            // Nothing left after trimming means a full queue. Dry runs are not counted as ignored
            // gifts.
            if (mix.Balls <= 0)
            {
                if (!r.Dry) _stats.GiftsIgnored++;
                return Say(false, $"Plinko queue full: {r.Viewer}'s {r.GiftName} was not added.", 0, trimmed);
            }

            // Bets and DropNumber survive only on dry requests; the mix stored is the trimmed one.
            var req = new PlinkoRoundRequest
            {
                EventKey = r.EventKey, Viewer = r.Viewer, GiftId = r.GiftId, GiftName = r.GiftName,
                UnitDiamonds = r.UnitDiamonds, Count = r.Count, Dry = r.Dry, IsBonus = r.IsBonus,
                Mix = mix.Counts, ForceSlot = r.ForceSlot, ForceTurbo = r.ForceTurbo, Bets = r.Dry ? r.Bets : null,
                DropNumber = r.Dry ? r.DropNumber : 0
            };

            // Bonus requests jump ahead of every waiting gift.
            if (r.IsBonus) _waiting.AddFirst(req); else _waiting.AddLast(req);
            // Only real gifts start the cooldown and add to the trimmed-ball stats.
            if (!r.Dry && !r.IsBonus) { _lastRealRequestAt = now; _stats.BallsTrimmed += trimmed; }

            string detail = $"{r.Viewer} sent {r.GiftName}{(r.Count > 1 ? $" x{r.Count}" : "")}: {mix.Balls} ball{(mix.Balls == 1 ? "" : "s")}"
                            + (trimmed > 0 ? $", {trimmed} over the limit" : "")
                            + (_current != null ? ". Waits for the current round." : ".");
            return Say(true, detail, mix.Balls, trimmed);
        }
    }

    /// <summary>
    /// A gift in the bet window: add it to the viewer's pooled bet. The
    /// diamond threshold is cumulative per player for the whole window, so nothing
    /// settles here; finale double applies only inside the final-call seconds.
    /// </summary>
    private PlinkoRequestResult PlaceBetLocked(PlinkoRoundRequest r, PlinkoConfig cfg,
        long now, out bool placed)
    {
        // Out-parameter for callers; true once the gift has been added to a bet.
        placed = false;
        // Outside the game, or after its end time, the gift is counted as ignored and only
        // reported.
        if (!AcceptingLocked(now))
        {
            _stats.GiftsIgnored++;
            _lastMessage = $"No Plinko game is running: {r.Viewer}'s {r.GiftName} dropped nothing.";
            return new PlinkoRequestResult(false, _lastMessage, 0, 0);
        }
        var g = cfg.Game;
        // Finale doubling applies only to gifts that arrive within FinalCallSeconds of a fixed end
        // time.
        bool finale = g.FinaleDoubleBalls && g.FinalCallSeconds > 0 && _gameEndsAt != long.MaxValue
                      && now >= _gameEndsAt - g.FinalCallSeconds * 1000L;
        // Both factors are clamped to at least 1, as in RequestCore.
        long unit = (long)Math.Max(1, r.UnitDiamonds) * Math.Max(1, r.Count);
        // A bet stays open until a drop takes it; carried-over remainders are closed.
        var bet = _pool.FirstOrDefault(b => b.Open
                                            && string.Equals(b.Viewer, r.Viewer, StringComparison.OrdinalIgnoreCase));
        // A viewer's first gift, or their first since a drop took the previous bet, opens a new
        // bet.
        if (bet == null)
        {
            bet = new PlinkoBet { EventKey = r.EventKey, Viewer = r.Viewer, Open = true, Gifts = 0 };
            _pool.Add(bet);
        }
        // Gift fields follow the latest gift, and TakeDropLocked copies them into the drop.
        bet.GiftId = r.GiftId;
        bet.GiftName = r.GiftName;
        bet.UnitDiamonds = r.UnitDiamonds;
        bet.Count = r.Count;
        bet.Gifts++;
        bet.Diamonds += unit;
        // Diamonds keeps what was really spent, while Value, which decides the balls, doubles in
        // the finale: a 100-diamond gift in the final call adds 100 and 200.
        bet.Value += unit * (finale ? 2 : 1);
        bet.Finale |= finale;
        // The mix is recomputed from the running total, so the thresholds apply to everything the
        // viewer has sent: two 50-diamond gifts are priced as one of 100.
        bet.Mix = cfg.Balls.MixFor(bet.Value);
        _lastRealRequestAt = now;
        placed = true;
        string next = _phase == PlinkoGamePhase.Betting ? "the next drop" : "the drop after this one";
        _lastMessage = $"{r.Viewer} sent {r.GiftName}" +
                       (r.Count > 1 ? $" x{r.Count}" : "") +
                       $": {cfg.Balls.Describe(bet.Value)} in {next}" +
                       (bet.Gifts > 1 ? $" ({bet.Diamonds:#,0} diamonds so far)" : "") +
                       (finale ? " (last call: double)" : "") + ".";
        // Built only to report the ball count of the updated bet; nothing is trimmed at bet time.
        var m = new PlinkoMix.Result
        {
            Counts = bet.Mix, Cost = PlinkoMix.CostOf(bet.Mix), WantedCost = PlinkoMix.CostOf(bet.Mix)
        };
        return new PlinkoRequestResult(true, _lastMessage, m.Balls, 0);
    }

    /// <summary>
    /// Keys live in the order queue as well as the dictionary. Once the queue holds more than 5000,
    /// the oldest entries are removed from both.
    /// </summary>
    private void Remember(string key, long now)
    {
        _seenKeys[key] = now;
        _seenOrder.Enqueue(key);
        while (_seenOrder.Count > 5000) _seenKeys.Remove(_seenOrder.Dequeue());
    }

    /// <summary>
    /// The cost of every waiting request, as PlinkoMix.CostOf computes it. A request without a mix
    /// costs nothing.
    /// </summary>
    private int WaitingCostLocked() => _waiting.Sum(w => w.Mix == null ? 0 : PlinkoMix.CostOf(w.Mix));

    /// <summary>
    /// A queued !setup name switches presets. Never mid-round: applied when idle.
    /// </summary>
    public bool SwitchPreset(string id)
    {
        // Applies at once only when no round runs, nothing waits and the lane is free. Otherwise
        // the id is stored and applied by StartNextLocked or by Tick once the runner is idle.
        lock (_lock)
        {
            if (_current == null && _waiting.Count == 0 && _inLane == null)
            {
                _config().ActivePresetId = id;
                _pendingPresetId = string.Empty;
                return true;
            }
            _pendingPresetId = id;
            return false;
        }
    }

    /// <summary>
    /// Advance the machine; tells the host when anything changed (the view should refresh).
    /// </summary>
    public void Tick()
    {
        // One clock reading serves the whole tick, so every step judges the same moment.
        long now;
        var post = new List<Action>();
        bool changed = false;
        lock (_lock)
        {
            // The order of the steps below matters: cancels come before landings and dispatch,
            // rounds finish before the game ticks, and the bank is released before new rounds
            // start.
            now = _clock.NowMs;

            // If triggers were switched off, drop everything not yet on the device.
            // Checked before releases, so an invalid switch cancels banked jackpots too.
            if (_host.IsPaused || !_host.IsAllowed)
            {
                // realOnly keeps dry runs going while triggers are off.
                string why = _host.IsPaused ? "Triggers are disabled" : "Plinko is off";
                changed |= CancelLocked(why, realOnly: true, post).Effects > 0;
            }

            // Ball landings.
            if (_current is { } live)
            {
                // Balls are landed in time order, so stats, the charge meter and jackpot records
                // follow landing order even when several are due in one tick.
                var due = live.Balls
                    .Where(b => !b.Landed && now >= b.LandAt)
                    .OrderBy(b => b.LandAt)
                    .ToList();
                foreach (var ball in due)
                {
                    LandLocked(live, ball, now, post);
                    changed = true;
                }
            }

            // A sent lane job that never came back is cut free.
            if (_inLane is { } stuck && stuck.State == PlinkoEffectState.Scheduled
                && !stuck.IsInFlight && now - stuck.DispatchedAt > StaleLaneMs)
            {
                // A job dispatched 45 s ago that is still Scheduled and never reached AdmitForSend
                // is marked Late, freeing the lane for the next frame.
                SetFinal(stuck, PlinkoEffectState.Late, "The device queue was busy too long");
                _inLane = null;
                changed = true;
            }

            // Move due effects into the device lane, one at a time.
            if (_inLane == null && now >= _laneBusyUntil)
            {
                // At most one effect is dispatched per tick.
                changed |= DispatchNextLocked(now, post);
            }

            // Finish the running round once its balls are down.
            if (_current is { } after) changed |= TryFinishLocked(after, now, post);

            // Timed game: phase transitions, final call, next drop.
            changed |= GameTickLocked(now, post);

            // Release banked jackpots after a game.
            changed |= ReleaseBankLocked(now, post);

            // Start the next round, or defer a queued !setup switch until idle.
            if (_current == null && (_inLane == null || QueueOn))
            {
                // A loop, because StartNextLocked can discard a paused real request without
                // starting a round; the next waiting request is then tried in the same tick.
                while (_current == null && _waiting.Count > 0)
                {
                    StartNextLocked(now, post);
                    changed = true;
                }
            }

            // Effects settled anywhere in this tick leave the backlog here.
            _backlog.RemoveAll(x => x.Effect.State != PlinkoEffectState.Scheduled);

            // Settle rounds whose devices were cut free or whose writes came back.
            for (int i = _unsettled.Count - 1; i >= 0; i--)
            {
                // A finished round is reported settled once none of its device effects is still
                // scheduled or in flight.
                var r = _unsettled[i];
                if (!r.Effects.Any(DevicePending))
                {
                    _unsettled.RemoveAt(i);
                    post.Add(() => _host.OnRoundSettled(r));
                    changed = true;
                }
            }

            // A deferred !setup applies only when fully idle, and the app is told so it can reload
            // the preset.
            if (_current == null && _waiting.Count == 0 && _inLane == null && _pendingPresetId.Length > 0)
            {
                string id = _pendingPresetId;
                _pendingPresetId = string.Empty;
                _config().ActivePresetId = id;
                post.Add(() => PresetSwitched?.Invoke(id));
                changed = true;
            }

            // Rounds with an EndedAt of 0 have not ended and are never dropped here.
            _recent.RemoveAll(r => now - r.EndedAt > 6000 && r.EndedAt > 0);
        }

        // Callbacks run outside the lock in the order they were added, each guarded by Safe.
        foreach (var a in post) Safe(a);
        if (changed) Safe(_host.OnChanged);
    }

    /// <summary>A failing host callback must not stop the engine.</summary>
    private void Safe(Action a)
    {
        // An exception is only logged, and a failure in logging is swallowed too, so one bad
        // handler does not skip the callbacks after it.
        try { a(); }
        catch (Exception ex)
        {
            try { _host.Log("[Plinko] callback failed: " + ex.Message); } catch { }
        }
    }

    /// <summary>
    /// One random jackpot per drop: pick among the jackpots that can pay
    /// right now.
    /// </summary>
    private PlinkoSlot PickRandomJackpotLocked(PlinkoPreset preset, PlinkoRng rng, long now,
                                               bool dry, List<Action> post)
    {
        // The repeat window and the timed-game state apply only to real rounds; a dry run may show
        // any prize.
        long win = preset.Jackpot.RepeatWindowSeconds * 1000L;
        bool repeat = !dry && win > 0 && now - _lastHeavyJackpotAt < win;
        bool timed = !dry && _host.TimedGameInEffect;
        var available = new List<string>();
        foreach (var prize in PlinkoJackpotPrizes.Fixed)
        {
            // Each fixed prize is turned into a candidate outcome. It is left out if it is a Rage
            // within the repeat window, a timed game while one is running, or anything the host
            // reports unavailable.
            var c = PlinkoOutcomes.FromSlot(new PlinkoSlot { Action = PlinkoJackpotPrizes.Segment(prize) }, 0, true, false, null);
            if (c.Kind == PlinkoOutcomeKind.Rage && repeat) continue;
            if (PlinkoJackpotPrizes.IsTimedGame(prize) && timed) continue;
            if (_host.Unavailable(c) == null) available.Add(prize);
        }
        // A dry run with nothing available still shows the named pool honestly.
        if (available.Count == 0 && dry) available.AddRange(PlinkoJackpotPrizes.Fixed);
        if (available.Count == 0)
        {
            post.Add(() => _host.Log(
                "[Plinko] Random jackpot: nothing can pay right now; this drop's jackpot is the repeat outcome."));
            // Nothing payable means the preset's repeat outcome, or the default one, is copied so
            // the round can change it freely.
            return (preset.Jackpot.RepeatOutcome ?? PlinkoDefaults.DefaultRepeatOutcome()).Clone();
        }
        // Example: three prizes and a draw of 0.7 give index 2. The Math.Min clamp keeps a draw of
        // exactly 1.0 on the last index.
        string pick = available[Math.Min(available.Count - 1, (int)(rng.NextDouble() * available.Count))];
        string names = string.Join(", ", available.Select(PlinkoJackpotPrizes.Name));
        post.Add(() => _host.Log($"[Plinko] Random jackpot for this drop: " +
                                 $"{PlinkoJackpotPrizes.Name(pick)} (from {names})."));
        return new PlinkoSlot { Action = PlinkoJackpotPrizes.Segment(pick) };
    }

    private void StartNextLocked(long now, List<Action> post)
    {
        // The request is removed before any check, so a refused request is dropped, not retried.
        var req = _waiting.First!.Value;
        _waiting.RemoveFirst();

        // Real rounds never start while triggers are off; dry runs still do.
        if (!req.Dry)
        {
            // A paused real request is dropped here, and Tick's loop goes on to the next one.
            if (_host.IsPaused || !_host.IsAllowed) return;
        }

        var cfg = _config();
        // A pending preset is applied only if it still exists; an unknown id stays pending.
        if (_pendingPresetId.Length > 0 && cfg.FindPreset(_pendingPresetId) != null)
        {
            cfg.ActivePresetId = _pendingPresetId;
            string id = _pendingPresetId;
            _pendingPresetId = string.Empty;
            post.Add(() => PresetSwitched?.Invoke(id));
        }
        // The round plans and resolves against this clone, so later edits to the live config do
        // not change a running round.
        var cfgCopy = cfg.Clone();
        var preset = cfgCopy.ActivePreset;
        var caps = _host.Caps;

        long roundId = ++_roundSeq;
        // The round's rng comes from the session seed and this round id. The random jackpot uses a
        // second generator seeded from the same seed XORed with a constant, so it does not consume
        // draws from the round's own rng.
        uint seed = PlinkoRng.Derive(_sessionSeed, roundId);
        var rng = new PlinkoRng(seed);

        // The Random pick: one actual jackpot, drawn at round start.
        if (preset.Jackpot.Prize == "random")
            preset.RandomPick = PickRandomJackpotLocked(preset, new PlinkoRng(seed ^ 0x5bd1e995u), now, req.Dry, post);

        // Ball times start 250 ms ahead, so device writes can be sent before the matching landing.
        long t0 = now + WriteLeadMs;
        List<string> types;
        List<PlinkoBallOwner>? owners = null;
        var roundPlayers = new List<PlinkoPoolEntry>();
        // Balls are interleaved by type in PlinkoBallTypes.All order and round-robin across bets.
        // Example: A with 2 standard and B with 1 standard gives standard A, B, A, and owners line
        // up index for index with types.
        if (req.Bets is { Count: > 0 } bets)
        {
            types = new List<string>();
            owners = new List<PlinkoBallOwner>();
            // Interleave by ball type in first-contribution order (taken round-robin),
            // so every viewer's balls are spread through the run, not back to back.
            foreach (var type in PlinkoBallTypes.All)
            {
                var left = bets.Select(b => b.Mix.TryGetValue(type, out var n) ? n : 0).ToArray();
                while (left.Any(x => x > 0))
                {
                    for (int i = 0; i < bets.Count; i++)
                        if (left[i] > 0) { left[i]--; types.Add(type); owners.Add(new PlinkoBallOwner(bets[i].Viewer, bets[i].GiftName)); }
                }
            }
            // One player entry per viewer, with their total balls and whether any bet held gold.
            foreach (var g in bets.GroupBy(b => b.Viewer, StringComparer.OrdinalIgnoreCase))
                roundPlayers.Add(new PlinkoPoolEntry { Viewer = g.First().Viewer, Balls = g.Sum(b => b.Balls), Gold = g.Any(b => b.Mix.ContainsKey("gold")) });
        }
        else
        {
            // A plain gift or bonus round: one player, with the ball order from PlinkoMix.Ordered.
            types = PlinkoMix.Ordered(req.Mix ?? new Dictionary<string, int>());
            roundPlayers.Add(new PlinkoPoolEntry { Viewer = req.Viewer, Balls = types.Count, Gold = types.Contains("gold") });
        }
        var parent = req.Parent;
        // A bonus round inherits its parent's daily-limit state. Otherwise only real, non-bonus
        // rounds ask the host.
        bool dailyLimited = parent?.DailyLimited ?? (!req.Dry && !req.IsBonus && _host.IsDailyLimitReached());
        var limit = cfgCopy.Pacing;
        // A bonus round takes its length cap from MaxBonusSeconds. Only the cloned pacing changes.
        if (parent != null) limit.MaxRoundSeconds = limit.MaxBonusSeconds;
        // DeviceFreeRel is relative to t0: with the lane busy until t0 + 2_000 and no rest, the
        // planner sees 2_000.
        var result = PlinkoPlanner.Plan(new PlinkoPlanInput
        {
            Preset = preset,
            Pacing = limit,
            Limits = cfgCopy.Limits,
            Exposure = Limits(),
            Caps = caps,
            Types = types,
            Owners = owners,
            Rng = rng,
            T0 = t0,
            // The device is assumed busy until the later of the lane and the shock rest:
            // rounds are still planned and labelled now, but nothing is sent early.
            DeviceFreeRel = Math.Max(_laneBusyUntil, _restUntil) - t0,
            ForceTurbo = req.ForceTurbo,
            Dry = req.Dry,
            ForceSlot = req.ForceSlot,
            Rage = _host.RageSpec,
            KeyPrefix = $"{_sessionSeed}|{roundId}"
        });

        // Balls without an owner (a bonus round of a round: credited to that round's viewer).
        foreach (var b in result.Balls)
        {
            // Balls the planner left without an owner take the request's viewer and gift.
            if (b.Viewer.Length == 0) b.Viewer = req.Viewer;
            if (b.Gift.Length == 0) b.Gift = req.GiftName;
        }

        // Diamonds are the bet totals for a drop, otherwise unit × count with the unit at least 0
        // and the count at least 1. A bonus round shares its parent's exposure budget.
        var round = new PlinkoRound
        {
            Id = roundId, Seed = seed, Viewer = req.Viewer, Gift = req.GiftName, GiftId = req.GiftId,
            Diamonds = req.Bets != null
                ? req.Bets.Sum(b => b.Diamonds)
                : (long)Math.Max(0, req.UnitDiamonds) * Math.Max(1, req.Count),
            Count = req.Count, IsBonus = req.IsBonus, IsDry = req.Dry, PresetId = preset.Id, Preset = preset,
            StartedAt = now, T0 = t0, MaxEnd = t0 + limit.MaxRoundSeconds * 1000L, Tier = result.Tier,
            Budget = parent?.Budget ?? RoundExposureBudget.From(cfgCopy.Limits),
            DailyLimited = dailyLimited, Parent = parent, DropNumber = req.DropNumber, Players = roundPlayers,
            State = PlinkoRoundState.Planned
        };
        // Root collects balls across a round and its bonus rounds, so the ball limit counts them
        // together.
        round.Root.TotalBalls += result.Balls.Count;

        // Effects in landing order; device writes only for real rounds.
        foreach (var ball in result.Balls.OrderBy(b => b.LandAt))
        {
            // Effects are built in landing order, so effect ids increase with landing time.
            var outcome = ball.Outcome;
            if (outcome.IsJackpotWin)
            {
                // A dry run never asks the host, so every jackpot counts as available.
                string? why = req.Dry ? null : _host.Unavailable(outcome);
                // A Rage jackpot with Rage unavailable pays the repeat outcome instead,
                // if that one needs no device and is available.
                if (why != null && outcome.Kind == PlinkoOutcomeKind.Rage)
                {
                    // The substitute keeps IsJackpotWin and the jackpot animation but takes its
                    // kind, label, bonus and challenge fields from the repeat outcome.
                    var fb = PlinkoOutcomes.FromSlot(preset.Jackpot.RepeatOutcome ?? PlinkoDefaults.DefaultRepeatOutcome(),
                        ball.Slot, false, false, null);
                    if (!fb.IsDevice && _host.Unavailable(fb) == null)
                    {
                        outcome = new PlinkoOutcome { Kind = fb.Kind, SlotIndex = ball.Slot, IsJackpotWin = true,
                            Label = fb.Label, BonusBalls = fb.BonusBalls, BonusBallType = fb.BonusBallType,
                            ChallengeText = fb.ChallengeText, ChallengeSeconds = fb.ChallengeSeconds,
                            Animation = "jackpot", Segment = fb.Segment };
                        string w = why;
                        post.Add(() => _host.Log("[Plinko] Rage jackpot unavailable (" + w + "); paid the non-Rage jackpot prize instead."));
                        why = null;
                    }
                }
                if (why != null)
                {
                    // The slot's own result, or a "Near miss" nothing segment, pays instead of the
                    // jackpot.
                    var back = preset.SlotAt(ball.Slot);
                    outcome = PlinkoOutcomes.FromSlot(back, ball.Slot, false, true,
                        back.Fallback ?? new WheelSegment { Kind = "nothing", Label = "Near miss" });
                    post.Add(() => _host.Log("[Plinko] Jackpot prize unavailable (" + why + "); paid the slot's fallback."));
                }
                else if (PlinkoOutcomes.IsDeviceHeavy(outcome) && !req.Dry)
                {
                    // Example: a 300 s window, the last heavy jackpot at 1_000_000 ms and this one
                    // at 1_120_000 ms gives the repeat outcome. Outside the window the timestamp
                    // moves to now.
                    long win = preset.Jackpot.RepeatWindowSeconds * 1000L;
                    if (win > 0 && now - _lastHeavyJackpotAt < win)
                    {
                        var rep = PlinkoOutcomes.FromSlot(preset.Jackpot.RepeatOutcome ?? PlinkoDefaults.DefaultRepeatOutcome(),
                            ball.Slot, false, false, null);
                        outcome = new PlinkoOutcome
                        {
                            Kind = rep.Kind, Intensity = rep.Intensity, DurationSeconds = rep.DurationSeconds,
                            RageProfile = rep.RageProfile, Target = rep.Target, SlotIndex = ball.Slot,
                            IsJackpotWin = true, IsRepeat = true, Label = rep.Label, BonusBalls = rep.BonusBalls,
                            BonusBallType = rep.BonusBallType, ChallengeText = rep.ChallengeText, ChallengeSeconds = rep.ChallengeSeconds,
                            Animation = "jackpot", Segment = rep.Segment
                        };
                        // A repeat outcome that is itself device-heavy falls back to the default.
                        if (PlinkoOutcomes.IsDeviceHeavy(outcome))
                            outcome = PlinkoOutcomes.FromSlot(PlinkoDefaults.DefaultRepeatOutcome(), ball.Slot, false, false, null);
                    }
                    else _lastHeavyJackpotAt = now;
                }
                ball.Outcome = outcome;
            }
            // Dry runs never create device writes, whatever the outcome.
            bool isDevice = outcome.IsDevice && !req.Dry;
            // DueAt is LandAt minus DeviceLeadMs, which is when DispatchNextLocked may first send
            // it. RoundEnd copies the round's maximum end.
            var eff = new PlinkoEffect
            {
                Id = ++_effectSeq, RoundId = roundId, BallKey = ball.Key, Viewer = ball.Viewer,
                Source = $"Ball {ball.Index}/{ball.Of}" + (ball.IsTwin ? " split" : "") + $" · slot {ball.Slot}",
                Outcome = outcome, LandAt = ball.LandAt, DueAt = ball.LandAt - limit.DeviceLeadMs,
                IsDevice = isDevice, IsDry = req.Dry, RoundEnd = round.MaxEnd,
                Label = PlinkoOutcomes.FiresAs(outcome, caps, _host.RageSpec) + (req.Dry ? " (dry run)" : "")
            };
            // A game is running: jackpot outcomes that would steal the board wait for
            // the end of the game.
            if (!req.Dry && round.Root.DropNumber > 0 && cfgCopy.Game.JackpotsAfterGame
                && QueueOn && BanksAfterGame(outcome)
                && _phase is PlinkoGamePhase.Betting or PlinkoGamePhase.Dropping)
            {
                // Only real game drops in queue mode bank a board-taking jackpot, and only while a
                // game phase is live. LandLocked moves it into the bank when it lands.
                eff.Banked = true;
                eff.Reason = "After the game";
            }
            ball.EffectId = eff.Id;
            round.Balls.Add(ball);
            round.Effects.Add(eff);
            _effects.Add(eff);
        }
        // Only the newest 400 effects are kept for the dashboard; the rounds keep their own.
        if (_effects.Count > 400) _effects.RemoveRange(0, _effects.Count - 400);

        // Only now does the round become current, so nothing above sees it half-built.
        round.State = PlinkoRoundState.Running;
        _current = round;

        // Bonus rounds count neither as rounds nor as diamonds, because their parent already did.
        if (req.Dry) _stats.DryRounds++;
        else if (!req.IsBonus)
        {
            _stats.Rounds++;
            _stats.Diamonds += round.Diamonds;
            if (round.DropNumber > 0) _gameDiamonds += round.Diamonds;
        }

        // Dry rounds start silently for the host.
        if (!req.Dry) post.Add(() => _host.OnRoundStarted(round));
        _lastMessage = round.DropNumber > 0
            ? $"Drop {round.DropNumber}: {round.Players.Count} player{(round.Players.Count == 1 ? "" : "s")} · {round.BallCount} ball{(round.BallCount == 1 ? "" : "s")}"
            : $"Round {roundId}: {round.Viewer} · {round.Gift}" + (req.Count > 1 ? $" x{req.Count}" : "")
              + $" · {round.BallCount} ball{(round.BallCount == 1 ? "" : "s")}" + (req.Dry ? " (dry run)" : "");
    }

    /// <summary>One ball lands: resolve, queue what fires, and open the jackpot window.</summary>
    private void LandLocked(PlinkoRound r, PlinkoBall b, long now, List<Action> post)
    {
        // Ball and effect are marked landed even when the effect is missing or already settled.
        b.Landed = true;
        var e = r.Effects.FirstOrDefault(x => x.Id == b.EffectId);
        if (e == null) return;
        e.Landed = true;
        var o = e.Outcome;

        // A jackpot banked after the game: keep it out of the running
        // round, held until the flurry pays it. (Dry rounds never bank.)
        if (e.Banked && e.State == PlinkoEffectState.Scheduled && !r.Cancelled)
        {
            // Added once, even if LandLocked sees the same effect again.
            if (!_bank.Any(x => ReferenceEquals(x.Effect, e))) _bank.Add((r, e));
        }
        // Non-device effects are decided by the engine itself.
        else if (!e.IsDevice && e.State == PlinkoEffectState.Scheduled)
        {
            // Checks in order: a cancelled round, a device outcome in a dry run, a prize
            // unavailable to a real round, then the activation and bonus limits.
            if (r.Cancelled) SetFinal(e, PlinkoEffectState.Cancelled, r.CancelReason.Length > 0 ? r.CancelReason : "Cancelled");
            else if (o.IsDevice && r.IsDry) SetFinal(e, PlinkoEffectState.Shown, "Dry run: nothing sent");
            else if (!r.IsDry && _host.Unavailable(o) is { } why) SetFinal(e, PlinkoEffectState.Held, why);
            else
            {
                // Activation limit: every activation counts per round.
                var root = r.Root;
                // The activation count lives on the root, so a round and its bonus rounds share
                // MaxActivationsPerRound.
                if (IsActivation(o) && root.Activations >= _config().Pacing.MaxActivationsPerRound)
                    SetFinal(e, PlinkoEffectState.Held, "Activation limit");
                else if (o.IsBonus)
                {
                    // Room counts the balls already used by the root and its bonus rounds against
                    // MaxBallsPerRound.
                    int room = _config().Pacing.MaxBallsPerRound - root.TotalBalls;
                    if (r.IsBonus) SetFinal(e, PlinkoEffectState.Held, "No bonus round inside a bonus round");
                    else if (root.BonusUsed) SetFinal(e, PlinkoEffectState.Held, "Bonus limit: one bonus round per round");
                    else if (room <= 0) SetFinal(e, PlinkoEffectState.Held, "Ball limit");
                    else
                    {
                        // The root is marked before queueing, so a second bonus in the same round
                        // family is held.
                        root.BonusUsed = true;
                        root.Activations++;
                        QueueBonusLocked(r, b.Viewer, o.BonusBalls, o.BonusBallType, "Bonus round", room);
                        SetFinal(e, PlinkoEffectState.Shown, "");
                    }
                }
                else
                {
                    if (IsActivation(o)) root.Activations++;
                    SetFinal(e, PlinkoEffectState.Shown, r.IsDry ? "Dry run" : "");
                }
            }
            // Counts an awarded jackpot only when a real, non-repeat jackpot was actually shown.
            // Device jackpots are counted in CompleteSend instead.
            if (e.State == PlinkoEffectState.Shown && o.IsJackpotWin && !o.IsRepeat && !r.IsDry)
                Awarded(e);
        }

        // Dry and cancelled rounds leave every statistic untouched.
        if (!r.IsDry && !r.Cancelled)
        {
            _stats.Balls++;
            _sinceJackpot++;
            // One counter per slot, rows + 1 in total. A preset with a different row count gets a
            // fresh array: 12 rows means 13 counters.
            if (!_stats.SlotLandings.TryGetValue(r.PresetId, out var counts) || counts.Length != r.Preset.Rows + 1)
                _stats.SlotLandings[r.PresetId] = counts = new long[r.Preset.Rows + 1];
            counts[b.Slot]++;
            _stats.EligibleBalls++;
            var v = Viewer(b.Viewer);
            v.Balls++;
            PlinkoViewerStat? s = null;
            // Game stats count only balls from drops that land while a game phase is live.
            bool duringGame = (_phase == PlinkoGamePhase.Betting || _phase == PlinkoGamePhase.Dropping)
                              && r.Root.DropNumber > 0;
            if (duringGame)
            {
                _gameBalls++;
                if (!_gameViewers.TryGetValue(b.Viewer, out s))
                    _gameViewers[b.Viewer] = s = new PlinkoViewerStat { Viewer = b.Viewer };
                s.Balls++;
            }
            if (o.IsJackpotWin)
            {
                _stats.JackpotsLanded++;
                v.Jackpots++;
                _sinceJackpot = 0;
                // Game jackpot winners carry rank 1000, the same rank Rank gives any jackpot.
                if (s != null) { s.Jackpots++; _gameJackpots++;
                    _gameJackpotWinners.Add(new PlinkoWin { Viewer = b.Viewer, Label = e.Label, Gift = b.Gift, Rank = 1000 }); }
                // Result starts as "After the game" for a banked jackpot and "Scheduled" for a
                // device one. Otherwise it is the effect's final state and reason, and SetFinal
                // and CompleteSend keep it up to date.
                var rec = new PlinkoJackpotRecord
                {
                    Time = DateTime.Now, Viewer = b.Viewer, Gift = b.Gift, Ball = b.Type,
                    Outcome = e.Label, Result = e.Banked ? "After the game"
                        : e.IsDevice ? "Scheduled" : StateWord(e.State) + (e.Reason.Length > 0 ? ": " + e.Reason : ""),
                    EffectId = e.Id
                };
                _jackpots.Insert(0, rec);
                // History keeps at least 10 entries whatever the setting, trimming the oldest from
                // the end.
                int cap = Math.Max(10, _config().Stats.HistorySize);
                if (_jackpots.Count > cap) _jackpots.RemoveRange(cap, _jackpots.Count - cap);
                post.Add(() => JackpotRecorded?.Invoke(rec));
            }
            // The same rank decides the viewer's best result, their best in this game, and entry
            // to the top-five wins list.
            double rank = Rank(o);
            if (rank > v.BestRank) { v.BestRank = rank; v.Best = e.Label; }
            if (s != null && rank > s.BestRank) { s.BestRank = rank; s.Best = e.Label; }
            if (rank >= 20)
            {
                _wins.Add(new PlinkoWin { Viewer = b.Viewer, Label = e.Label, Gift = b.Gift, Rank = rank });
                _wins.Sort((a, c) => c.Rank.CompareTo(a.Rank));
                if (_wins.Count > 5) _wins.RemoveRange(5, _wins.Count - 5);
            }

            // Chaos charge bonus round.
            if (r.Preset.IsChaos && r.Preset.Chaos.ChargeMeter && !r.IsBonus)
            {
                // The meter is capped at ChargeToBonus. Example: 7 per ball and a target of 100
                // reach 105 on the 15th ball, which clamps to 100 and triggers the bonus if no
                // bonus, ball room or activation limit stands in the way.
                _charge = Math.Min(r.Preset.Chaos.ChargeToBonus, _charge + r.Preset.Chaos.ChargePerBall);
                int room = _config().Pacing.MaxBallsPerRound - r.Root.TotalBalls;
                if (_charge >= r.Preset.Chaos.ChargeToBonus && !r.Root.BonusUsed && room > 0
                    && r.Root.Activations < _config().Pacing.MaxActivationsPerRound)
                {
                    _charge = 0;
                    r.Root.BonusUsed = true;
                    r.Root.Activations++;
                    QueueBonusLocked(r, b.Viewer, r.Preset.Chaos.BonusBalls, r.Preset.Chaos.BonusBallType, "Charge bonus round", room);
                }
            }
        }

        // Copied into locals so the queued callback captures these exact objects.
        var round = r; var ball = b; var eff = e;
        post.Add(() => _host.OnLanded(round, ball, eff));
    }

    /// <summary>Outcomes that count toward the per-round activation limit.</summary>
    private static bool IsActivation(PlinkoOutcome o) =>
        o.Kind == PlinkoOutcomeKind.OpenSeason || o.Kind == PlinkoOutcomeKind.FuzzyBuzzy
        || o.Kind == PlinkoOutcomeKind.TriggerHappy || o.Kind == PlinkoOutcomeKind.SpinWheel1
        || o.Kind == PlinkoOutcomeKind.SpinWheel2 || o.Kind == PlinkoOutcomeKind.Again
        || o.Kind == PlinkoOutcomeKind.TripleAgain || o.Kind == PlinkoOutcomeKind.BonusRound;

    private void QueueBonusLocked(PlinkoRound r, string viewer, int balls, string type, string name, int room)
    {
        // Bonus balls are clamped to 1–20, then trimmed to the room left, so a room of 3 turns 8
        // balls into 3.
        var mix = PlinkoMix.Trim(new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { [type] = Math.Clamp(balls, 1, 20) },
            Math.Max(0, room));
        if (mix.Balls == 0) return;
        string who = string.IsNullOrEmpty(viewer) ? r.Viewer : viewer;
        // Goes to the front of the queue, so it runs right after the current round. Parent is the
        // root, which shares the budget, the ball count and the bonus flag.
        _waiting.AddFirst(new PlinkoRoundRequest
        {
            Viewer = who,
            GiftName = name, Count = 1, IsBonus = true, Dry = r.IsDry, Parent = r.Root, Mix = mix.Counts
        });
        _lastMessage = $"{name}: {mix.Balls} {type} ball{(mix.Balls == 1 ? "" : "s")} for {who}";
    }

    private PlinkoViewerStat Viewer(string name)
    {
        // Creates the stat on first use; names match case-insensitively.
        if (!_viewers.TryGetValue(name, out var v)) _viewers[name] = v = new PlinkoViewerStat { Viewer = name };
        return v;
    }

    private static double Rank(PlinkoOutcome o)
    {
        // Jackpots rank 1000, the board-taking games 900, the wheels 500, the scares and
        // challenges 300, and a shock ranks intensity × seconds: 40 for 0.5 s is 20, just enough
        // for the wins list.
        if (o.IsJackpotWin) return 1000;
        if (o.Kind == PlinkoOutcomeKind.OpenSeason || o.Kind == PlinkoOutcomeKind.FuzzyBuzzy
            || o.Kind == PlinkoOutcomeKind.TriggerHappy || o.Kind == PlinkoOutcomeKind.BonusRound) return 900;
        if (o.Kind == PlinkoOutcomeKind.SpinWheel1 || o.Kind == PlinkoOutcomeKind.SpinWheel2) return 500;
        if (o.Kind == PlinkoOutcomeKind.Jumpscare || o.Kind == PlinkoOutcomeKind.DoubleTrouble
            || o.Kind == PlinkoOutcomeKind.Challenge) return 300;
        return o.Kind == PlinkoOutcomeKind.Shock ? o.Intensity * o.DurationSeconds : 0;
    }

    /// <summary>
    /// Only counts; the effect argument is not read.
    /// </summary>
    private void Awarded(PlinkoEffect e) => _stats.JackpotsAwarded++;

    /// <summary>Lateness allowed per kind of device effect.</summary>
    private int LatenessFor(PlinkoOutcomeKind k)
    {
        // Vibrate and Beep have their own limits, and every other kind uses the shock limit.
        var l = _config().Lateness;
        return k == PlinkoOutcomeKind.Vibrate ? l.VibrateMs : k == PlinkoOutcomeKind.Beep ? l.BeepMs : l.ShockMs;
    }

    /// <summary>
    /// Tries the next device write. With the queue on, the oldest frame whose exposure
    /// fits may go even while a different round is running: exposure is the contract,
    /// not the lane. With it off, a frame too late for its landing is dropped.
    /// </summary>
    private bool DispatchNextLocked(long now, List<Action> post)
    {
        // Candidates are scheduled, unbanked effects not already in the lane: the backlog, plus
        // the device effects of the running round.
        bool queue = QueueOn;
        var pool = new List<(PlinkoRound Round, PlinkoEffect Effect)>();
        foreach (var e in _backlog) if (e.Effect.State == PlinkoEffectState.Scheduled
                                        && !e.Effect.Banked && !ReferenceEquals(e.Effect, _inLane)) pool.Add(e);
        var cur = _current;
        if (cur != null) foreach (var e in cur.Effects)
            if (e.IsDevice && e.State == PlinkoEffectState.Scheduled && !e.Banked
                && !ReferenceEquals(e, _inLane)) pool.Add((cur, e));
        if (pool.Count == 0) return false;

        bool changed = false;
        long waitCap = _config().Pacing.QueueMaxWaitSeconds * 1000L;
        bool shockBlocked = false;
        // Released jackpots sort by release time, and everything else by due time, then by id.
        foreach (var (r, e) in pool.OrderBy(x => x.Effect.ReleasedAt > 0 ? x.Effect.ReleasedAt : x.Effect.DueAt)
                                   .ThenBy(x => x.Effect.Id))
        {
            // An unreleased effect not yet due ends the scan, since the ones after it in due order
            // are not due either.
            if (e.ReleasedAt == 0 && e.DueAt > now) break;
            if (r.Cancelled) { SetFinal(e, PlinkoEffectState.Cancelled, r.CancelReason); changed = true; continue; }

            // Lateness is counted from the later of landing and release, so a banked jackpot's
            // time in the bank is not counted against it.
            long late = now - Math.Max(e.LandAt, e.ReleasedAt);
            // Without the queue, a frame too late for its landing is dropped: with a 1500 ms shock
            // limit, one 2.0 s late is marked Late.
            if (!queue && late > LatenessFor(e.Outcome.Kind))
            { SetFinal(e, PlinkoEffectState.Late, $"Too late to match the landing ({late / 1000.0:0.0} s)"); changed = true; continue; }
            // With the queue on, lateness only matters past QueueMaxWaitSeconds.
            if (queue && late > waitCap)
            { SetFinal(e, PlinkoEffectState.Late, $"Waited more than {waitCap / 1000} s in the queue"); changed = true; continue; }

            // Rage is treated as a shock for ordering and the rolling limits.
            bool shock = e.Outcome.Kind == PlinkoOutcomeKind.Shock || e.Outcome.Kind == PlinkoOutcomeKind.Rage;
            if (shock && shockBlocked) continue;   // a younger shock cannot jump an older one

            if (queue && shock
                && (RollingShockWaitLocked(now) ?? (now < _shockRetryAt ? "shock-time limit" : null)) is { } rw)
            {
                // The reason is rewritten only when it changes, so an unchanged wait does not
                // count as a change.
                string want = "Waiting: " + rw;
                if (e.Reason != want) { e.Reason = want; changed = true; }
                shockBlocked = true;  // a younger shock cannot pass an older one
                continue;
            }

            string? gap = null;
            // A gap stops the whole scan, so nothing behind the blocked frame is sent this tick,
            // and the scan ends without a dispatch.
            if (_host.ExternalRageActive) gap = "Waiting: Rage Mode is running";
            else if (shock && now < _restUntil) gap = $"Waiting: rest after {Limits().RestAfterConsecutiveShocks} shocks";
            else if (shock) { long g = _gate.Ledger.LastShockEndMs;
                              // LastShockEndMs of long.MinValue means no shock yet, so no gap
                              // applies.
                              if (g != long.MinValue && now < g + Limits().MinShockGapMs) gap = "Waiting: gap between shocks"; }
            if (gap != null)
            {
                if (e.Reason != gap) { e.Reason = gap; changed = true; }
                return changed;
            }

            // The lane stays claimed until AbortDispatch, CompleteSend, or the 45 s stale check in
            // Tick frees it.
            e.DispatchedAt = now;
            e.Reason = string.Empty;
            _inLane = e;
            var eff = e;
            post.Add(() => _host.Dispatch(eff));
            return true;
        }
        return changed;
    }

    /// <summary>
    /// A gate hold caused by the rolling shock-time limits, not by a round's own budget
    /// (those reasons start with "Round").
    /// </summary>
    private static bool IsRollingHold(string? reason)
        => reason != null && reason.Contains("shock-time limit", StringComparison.Ordinal)
           && !reason.StartsWith("Round", StringComparison.Ordinal);

    /// <summary>
    /// True when the configured rolling limits can hold a 0.3 s shock at all, so a
    /// wait for the window to open again can resolve.
    /// </summary>
    private bool RollingLimitsAllowShocks()
    {
        // A limit below 0.3 s could never fit a shock, so waiting on it would never end.
        var l = Limits();
        return l.ShockSecondsPer60s >= 0.3 && l.ShockSecondsPer10Min >= 0.3;
    }

    /// <summary>
    /// Live queue wait line: which rolling shock-time limit a shock must wait for, or null.
    /// </summary>
    private string? RollingShockWaitLocked(long now)
    {
        // Limits too small to ever fit a shock are not waited on.
        if (!RollingLimitsAllowShocks()) return null;
        var l = Limits();
        // Example: a 10 s limit with 9.8 s used in the last 60 s leaves 0.2 s, under 0.3, so the
        // shock waits. The 1e-9 keeps rounding from blocking an exact 0.3 s left.
        if (l.ShockSecondsPer60s
            - _gate.Ledger.ShockSecondsInWindow(now, 60_000L) < 0.3 - 1e-9)
            return "60-second shock-time limit";
        if (l.ShockSecondsPer10Min
            - _gate.Ledger.ShockSecondsInWindow(now, 600_000L) < 0.3 - 1e-9)
            return "10-minute shock-time limit";
        return null;
    }

    /// <summary>Release the lane lock when a claimed dispatch turns out not to want the radio.</summary>
    public void AbortDispatch(PlinkoEffect e, string reason)
    {
        lock (_lock)
        {
            // Only a still-scheduled effect becomes Failed; a settled one keeps its state.
            if (e.State == PlinkoEffectState.Scheduled)
            {
                e.State = PlinkoEffectState.Failed;
                e.Reason = reason;
                if (!e.IsDry) _stats.Failed++;
            }
            // The lane is freed only if this effect holds it.
            if (ReferenceEquals(_inLane, e)) _inLane = null;
        }
        Safe(_host.OnChanged);
    }

    /// <summary>
    /// The last decision before a write. Called at the moment the lane lock is held.
    /// </summary>
    public PlinkoGateDecision AdmitForSend(PlinkoEffect e, DeviceLimits? device = null)
    {
        PlinkoGateDecision decision;
        lock (_lock)
        {
            long now = _clock.NowMs;
            // An effect already settled, for example by a cancel, is refused before the gate is
            // asked.
            if (e.State != PlinkoEffectState.Scheduled)
                return PlinkoGateDecision.Of(GateOutcome.Cancelled, "Already " + StateWord(e.State).ToLowerInvariant());

            // The round is found as the current one, a recent one, or the backlog entry that
            // carries the effect. With none found, the gate request is marked cancelled.
            var round = _current?.Id == e.RoundId ? _current : _recent.FirstOrDefault(x => x.Id == e.RoundId)
                        ?? _backlog.FirstOrDefault(x => ReferenceEquals(x.Effect, e)).Round;
            bool queue = QueueOn;
            var caps = _host.Caps;

            // Every kind other than Shock, Vibrate and Beep is sent as Rage.
            GateEffectKind kind = e.Outcome.Kind switch
            {
                PlinkoOutcomeKind.Shock => GateEffectKind.Shock,
                PlinkoOutcomeKind.Vibrate => GateEffectKind.Vibrate,
                PlinkoOutcomeKind.Beep => GateEffectKind.Beep,
                _ => GateEffectKind.Rage
            };
            PlinkoRageSpec? spec = null;
            // A Rage profile the host lacks, or reports unavailable, is held with the host's own
            // reason when it gives one.
            if (kind == GateEffectKind.Rage)
            {
                spec = _host.RageSpec(e.Outcome.RageProfile);
                if (spec == null || !spec.Available)
                {
                    var held = PlinkoGateDecision.Of(GateOutcome.Held,
                        spec?.Unavailable is { Length: > 0 } u ? u : $"Rage Mode {e.Outcome.RageProfile} is not available");
                    ApplyDecisionLocked(e, held, now);
                    return held;
                }
            }
            // With the queue on, there is no lateness limit and no per-round budget, so only the
            // rolling and device limits apply. Rage is capped at 100% and 60 s instead of the
            // device caps.
            decision = _gate.AdmitPlinko(new PlinkoGateRequest
            {
                Kind = kind, AskedIntensity = e.Outcome.Intensity, AskedSeconds = e.Outcome.DurationSeconds,
                RagePeak = spec?.Peak ?? 0, RagePulses = spec?.FullPulses ?? 0,
                RageOnMs = spec?.OnMs ?? 350, RageOffMs = spec?.OffMs ?? 220, RageAction = spec?.Action ?? "Shock",
                NowMs = now, LandAtMs = e.LandAt,
                LatenessLimitMs = queue ? int.MaxValue : LatenessFor(e.Outcome.Kind),
                Cancelled = round == null || round.Cancelled || e.Cts.IsCancellationRequested,
                Paused = _host.IsPaused, Allowed = _host.IsAllowed,
                DailyLimited = round?.DailyLimited ?? false, ExternalRageActive = _host.ExternalRageActive,
                CapIntensity = kind == GateEffectKind.Rage ? 100 : caps.MaxIntensity,
                CapSeconds = kind == GateEffectKind.Rage ? 60 : caps.MaxSeconds,
                Budget = queue ? null : round?.Budget, Device = device ?? _host.DeviceLimitsFor(e.Outcome.Target),
                Limits = Limits(), RestUntilMs = _restUntil
            });
            // With the queue on, a rolling-limit hold is a wait, as long as the limits
            // can ever fit a shock.
            if (queue && decision.Outcome == GateOutcome.Held && IsRollingHold(decision.Reason)
                && RollingLimitsAllowShocks())
            {
                // In queue mode a rolling-limit hold becomes a wait, and DispatchNextLocked
                // retries the shock no sooner than 500 ms later.
                decision = PlinkoGateDecision.Of(GateOutcome.Wait, decision.Reason);
                _shockRetryAt = now + 500;               // retried shortly
            }
            // Sets the effect's state from the decision while still under the lock.
            ApplyDecisionLocked(e, decision, now);
        }
        // Admission is not reported here; CompleteSend reports the change when the write ends.
        if (decision.Outcome != GateOutcome.Admit) Safe(_host.OnChanged);
        return decision;
    }

    private void ApplyDecisionLocked(PlinkoEffect e, PlinkoGateDecision d, long now)
    {
        // The decision is stored so the dashboard and CompleteSend can read it.
        e.Decision = d;
        switch (d.Outcome)
        {
            case GateOutcome.Admit:
                // Sent and in flight, which keeps DevicePending true until CompleteSend clears
                // IsInFlight.
                e.State = PlinkoEffectState.Sent; e.IsInFlight = true; e.SentAt = now;
                e.SentLabel = SentLabel(e, d);
                // Example reasons: "capped", "trimmed to the budget", or "capped, trimmed to the
                // budget".
                e.Reason = (d.Capped ? "capped" : "") + (d.Trimmed ? (d.Capped ? ", " : "") + "trimmed to the budget" : "");
                break;
            case GateOutcome.Wait:
                // The effect stays Scheduled, so the next dispatch scan sees it again.
                e.Reason = "Waiting: " + d.Reason;   // re-examined next Tick
                break;
            case GateOutcome.Held:
                SetFinal(e, PlinkoEffectState.Held, d.Reason);
                break;
            case GateOutcome.Late:
                SetFinal(e, PlinkoEffectState.Late, d.Reason);
                break;
            default:
                SetFinal(e, PlinkoEffectState.Cancelled, d.Reason);
                break;
        }
    }

    private static string SentLabel(PlinkoEffect e, PlinkoGateDecision d)
    {
        // Example: "Rage · 3 pulses at 60%".
        if (e.Outcome.Kind == PlinkoOutcomeKind.Rage)
            return $"Rage · {d.Pulses} pulse{(d.Pulses == 1 ? "" : "s")} at {d.Intensity}%";
        string secs = PlinkoOutcomes.Fmt(d.DurationMs / 1000.0);
        // A beep has no intensity, so only its duration is shown; anything else shows its action,
        // intensity and duration.
        return d.Action == "Beep" ? "Beep " + secs : $"{d.Action} {d.Intensity}% · {secs}";
    }

    /// <summary>The write finished. Settles the exposure against what actually happened.</summary>
    public void CompleteSend(PlinkoEffect e, PlinkoGateDecision d, PlinkoSendReport? report)
    {
        PlinkoJackpotRecord? jrec = null;
        lock (_lock)
        {
            long now = _clock.NowMs;

            // Any reservation made by the gate is settled, whatever the outcome.
            if (d.Reservation != null) _gate.Ledger.Settle(d.Reservation);

            if (d.Outcome == GateOutcome.Admit)
            {
                e.IsInFlight = false;
                // A null report is replaced by a new PlinkoSendReport.
                var rep = report ?? new PlinkoSendReport();
                if (rep.Delivered > 0)
                {
                    // Acknowledged outranks Sent; dry effects are not counted.
                    if (rep.Acknowledged) { e.State = PlinkoEffectState.Acknowledged; if (!e.IsDry) _stats.Acknowledged++; }
                    else if (!e.IsDry) _stats.Sent++;
                    // A Rage stopped early keeps a label with the pulses that actually left.
                    if (rep.PulsesSent > 0 && rep.PulsesSent < d.Pulses)
                    {
                        e.Reason = $"stopped after {rep.PulsesSent} of {d.Pulses} pulses";
                        e.SentLabel = $"Rage · {rep.PulsesSent} of {d.Pulses} pulses at {d.Intensity}%";
                    }
                    // Partial delivery is added to the reason, for example "2 of 3 devices".
                    if (rep.Delivered < rep.Targets)
                        e.Reason = (e.Reason.Length > 0 ? e.Reason + "; " : "") + $"{rep.Delivered} of {rep.Targets} devices";
                    // A delivered real jackpot counts as awarded here; a failed write does not.
                    if (e.Outcome.IsJackpotWin && !e.Outcome.IsRepeat) Awarded(e);
                }
                else
                {
                    e.State = PlinkoEffectState.Failed;
                    e.Reason = rep.Error.Length > 0 ? rep.Error : "No device accepted it";
                    _stats.Failed++;
                }

                // The device actually left: hold the lane until it has, so the next frame
                // does not cancel this one. One radio, one frame at a time. A Rage stopped
                // early is clipped to the pulses that left, so the gap after it is too.
                if (rep.Delivered > 0 || rep.Attempted)
                {
                    // A partial Rage is busy only for the pulses that left: 3 of 5 pulses at 350
                    // ms on and 220 ms off gives 3 × 570 − 220 = 1490 ms. Otherwise the gate's
                    // BusyMs is used.
                    int left = rep.PulsesSent > 0 && rep.PulsesSent < d.Pulses
                        ? rep.PulsesSent * (d.OnMs + d.OffMs) - d.OffMs : d.BusyMs;
                    // Measured from SentAt, but never earlier than now.
                    long free = Math.Max(now, e.SentAt + left);
                    // The lane stays busy 100 ms past the end of the frame and never moves
                    // earlier.
                    _laneBusyUntil = Math.Max(_laneBusyUntil, free + ResetMs);

                    // Consecutive shocks past the configured count earn a rest.
                    if (DeviceSafetyGate.IsShock(d.Action))
                    {
                        // Example: with a rest after 3 shocks, the third sets the rest to end
                        // RestMs after this frame frees the lane, and the count starts over.
                        _consecShocks++;
                        var lim = Limits();
                        if (lim.RestAfterConsecutiveShocks > 0
                            && _consecShocks >= lim.RestAfterConsecutiveShocks)
                        {
                            _restUntil = free + lim.RestMs;
                            _consecShocks = 0;
                        }
                    }
                    else _consecShocks = 0;
                }
            }

            // The lane is freed whether or not the write reached a device.
            if (ReferenceEquals(_inLane, e)) _inLane = null;

            // Mirror the settled state into the jackpot record the UI shows.
            jrec = _jackpots.FirstOrDefault(j => j.EffectId == e.Id);
            if (jrec != null)
                jrec.Result = StateWord(e.State)
                    + (e.SentLabel.Length > 0 && e.State is PlinkoEffectState.Sent or PlinkoEffectState.Acknowledged
                        ? ": " + e.SentLabel
                        : e.Reason.Length > 0 ? ": " + e.Reason : "");
        }
        Safe(_host.OnChanged);
    }

    /// <summary>Copy of the jackpot history for the UI.</summary>
    public List<PlinkoJackpotRecord> JackpotHistory()
    {
        // Copies leave out EffectId, so UI edits cannot reach the live records.
        lock (_lock)
            return _jackpots.Select(j => new PlinkoJackpotRecord
            {
                Time = j.Time, Viewer = j.Viewer, Gift = j.Gift, Ball = j.Ball,
                Outcome = j.Outcome, Result = j.Result
            }).ToList();
    }

    /// <summary>A round is finished once every landed ball's effect is settled and nothing owed lands later.</summary>
    private bool TryFinishLocked(PlinkoRound r, long now, List<Action> post)
    {
        // A round with any ball still falling is never finished.
        bool anyLeft = r.Balls.Any(b => !b.Landed);
        if (anyLeft) return false;

        // A round with no balls takes t0 as its last landing.
        long lastLand = r.Balls.Count == 0 ? r.T0 : r.Balls.Max(b => b.LandAt);

        // In queue mode the round releases 500 ms after its last landing, and its scheduled device
        // effects move to the backlog, where DispatchNextLocked keeps serving them.
        if (QueueOn)
        {
            // Give the last landing a beat, then hand the round's device effects
            // to the backlog. The round releases now: the next drop does not wait on them.
            if (now < lastLand + 500) return false;
            var owed = r.Effects.Where(x => x.IsDevice && x.State == PlinkoEffectState.Scheduled).ToList();
            foreach (var e in owed) _backlog.Add((r, e));
            // The effect already in the lane is not counted as queued.
            if (!r.IsDry) _stats.Queued += owed.Count(x => !ReferenceEquals(x, _inLane));
            FinishRoundLocked(r, now, lastLand, post);
            return true;
        }

        // Without the queue, the round waits for its own effect in the lane.
        bool laneOurs = _inLane?.RoundId == r.Id;
        // The largest of the three lateness limits, so no kind is cut off before its own limit.
        int lateLimit = Math.Max(_config().Lateness.ShockMs, Math.Max(_config().Lateness.VibrateMs, _config().Lateness.BeepMs));
        var pending = r.Effects.Where(x => x.IsDevice && x.State == PlinkoEffectState.Scheduled && !ReferenceEquals(x, _inLane)).ToList();
        // Example: a 2000 ms largest limit marks unsent effects Late 3000 ms after the last
        // landing.
        if (pending.Count > 0 && now > lastLand + lateLimit + 1000)
            foreach (var e in pending) SetFinal(e, PlinkoEffectState.Late, "Round time up");

        if (laneOurs) return false;
        bool outstanding = r.Effects.Any(x => x.IsDevice && x.State == PlinkoEffectState.Scheduled);
        if (outstanding) return false;
        // A beat of 500 ms after the last landing before the round closes.
        if (now < lastLand + 500) return false;

        FinishRoundLocked(r, now, lastLand, post);
        return true;
    }

    /// <summary>Seals the round and tells the host; settlement continues in the backlog.</summary>
    private void FinishRoundLocked(PlinkoRound r, long now, long lastLand, List<Action> post)
    {
        // A cancelled round ends in Cancelled, otherwise in Finished.
        r.State = r.Cancelled ? PlinkoRoundState.Cancelled : PlinkoRoundState.Finished;
        r.EndedAt = now;
        if (!r.IsDry)
        {
            _stats.FinishedRounds++;
            _stats.TotalRoundMs += Math.Max(0, lastLand - r.T0);
        }
        // Recent rounds are capped at six, oldest out first.
        _recent.Add(r);
        if (_recent.Count > 6) _recent.RemoveAt(0);
        _current = null;
        var round = r;
        post.Add(() => _host.OnRoundFinished(round));
        // The round goes to _unsettled while device effects are pending, otherwise it is reported
        // settled at once.
        if (r.Effects.Any(DevicePending)) _unsettled.Add(r);
        else post.Add(() => _host.OnRoundSettled(round));
    }

    private void SetFinal(PlinkoEffect e, PlinkoEffectState s, string reason)
    {
        // Only a scheduled effect can be finalised, so the first final state wins and later calls
        // do nothing.
        if (e.State != PlinkoEffectState.Scheduled) return;
        e.State = s;
        e.Reason = reason ?? string.Empty;
        switch (s)
        {
            case PlinkoEffectState.Held: if (!e.IsDry) _stats.Held++; break;
            case PlinkoEffectState.Late: if (!e.IsDry) _stats.Late++; break;
            case PlinkoEffectState.Cancelled: if (!e.IsDry) _stats.Cancelled++; break;
            case PlinkoEffectState.Failed: if (!e.IsDry) _stats.Failed++; break;
            case PlinkoEffectState.Shown: if (!e.IsDry) _stats.Shown++; break;
        }
        // Mirrors the final state into the jackpot record, if this effect has one.
        var rec = _jackpots.FirstOrDefault(x => x.EffectId == e.Id);
        if (rec != null) rec.Result = StateWord(s) + (reason != null && reason.Length > 0 ? ": " + reason : "");
    }

    /// <summary>
    /// Any state not listed, Shown included, reads "Shown".
    /// </summary>
    public static string StateWord(PlinkoEffectState s) => s switch
    {
        PlinkoEffectState.Scheduled => "Scheduled",
        PlinkoEffectState.Sent => "Sent",
        PlinkoEffectState.Acknowledged => "Acknowledged",
        PlinkoEffectState.Held => "Held",
        PlinkoEffectState.Late => "Late",
        PlinkoEffectState.Cancelled => "Cancelled",
        PlinkoEffectState.Failed => "Failed",
        _ => "Shown",
    };

    /// <summary>
    /// Cancel the round and every outcome queued or waiting (panic button, triggers off).
    /// Anything already on a device is also told to stop, where supported.
    /// </summary>
    public PlinkoCancelResult CancelAll(string reason)
    {
        var post = new List<Action>();
        PlinkoCancelResult result;
        lock (_lock)
        {
            // realOnly is false, so dry runs are cancelled too.
            result = CancelLocked(reason, realOnly: false, post);
            // A running game ends here.
            if (_phase == PlinkoGamePhase.Betting || _phase == PlinkoGamePhase.Dropping)
            {
                // Set before the end so EndGameLocked keeps this reason.
                _gameEndReason = "Cancelled: " + reason;
                EndGameLocked(_clock.NowMs, _gameEndReason, post);
            }
            _lastMessage = $"Cancelled {result.Effects} effect{(result.Effects == 1 ? "" : "s")}" +
                           (result.Gifts > 0 ? $" and {result.Gifts} waiting gift{(result.Gifts == 1 ? "" : "s")} ({result.Balls} balls)" : "") +
                           (result.StopSent ? ". Stop sent to the devices that support one." : ".");
        }
        foreach (var a in post) Safe(a);
        // Transports are told to stop after the lock is released, whether or not anything was
        // sent.
        Safe(_host.StopTransports);
        Safe(_host.OnChanged);
        return result with { StopSent = true };
    }

    private PlinkoCancelResult CancelLocked(string reason, bool realOnly, List<Action> post)
    {
        // The counts feed the result: cancelled device effects, waiting gifts and bets, and their
        // balls.
        int effects = 0, gifts = 0, balls = 0;
        bool wasSent = false;
        bool dryRound = false;

        // The running round is marked cancelled once, keeping its first reason.
        if (_current is { } r && (!realOnly || !r.IsDry))
        {
            dryRound = r.IsDry && !r.Cancelled;
            if (!r.Cancelled) { r.Cancelled = true; r.CancelReason = reason; }
            // Device effects are finalised now. Non-device effects still falling get only their
            // token cancelled and stay Scheduled, and LandLocked then finalises them as Cancelled
            // from the round's flag.
            foreach (var e in r.Effects.Where(e => e.State == PlinkoEffectState.Scheduled && (e.IsDevice || !e.Landed)))
            {
                try { e.Cts.Cancel(); } catch { }
                if (e.IsDevice) { SetFinal(e, PlinkoEffectState.Cancelled, reason); effects++; }
            }
        }
        // Every backlog round is marked cancelled and its scheduled effects are finalised.
        foreach (var e in _backlog)
        {
            var r2 = e.Round;
            var e2 = e.Effect;
            if (realOnly && r2.IsDry) continue;
            if (!r2.Cancelled) { r2.Cancelled = true; r2.CancelReason = reason; }
            if (e2.State == PlinkoEffectState.Scheduled)
            {
                try { e2.Cts.Cancel(); } catch { }
                SetFinal(e2, PlinkoEffectState.Cancelled, reason);
                effects++;
            }
        }
        // Settled entries leave the backlog at once.
        _backlog.RemoveAll(x => x.Effect.State != PlinkoEffectState.Scheduled);
        // Banked jackpots held for the game's end: cancelled like any other pending effect.
        foreach (var b in _bank)
        {
            // Bank entries already settled are skipped but still cleared below.
            var e = b.Effect;
            if (e.State != PlinkoEffectState.Scheduled) continue;
            e.Banked = false;
            try { e.Cts.Cancel(); } catch { }
            SetFinal(e, PlinkoEffectState.Cancelled, reason);
            effects++;
        }
        _bank.Clear();
        // A non-device payment is dropped at once, while a device one stays so ReleaseBankLocked
        // can still see its write finish.
        if (_paying is { Effect: var pe })
        {
            if (!pe.IsDevice) _paying = null;
            // A paying device effect stays until its write comes back.
        }
        // The lane's token is cancelled but its state is left alone; AdmitForSend or CompleteSend
        // settles it and frees the lane.
        if (_inLane is { } lane && (!realOnly || !lane.IsDry))
        {
            { try { lane.Cts.Cancel(); } catch { } }
            if (lane.State == PlinkoEffectState.Sent) wasSent = true;
        }
        // A copy is iterated so requests can be removed during the loop.
        foreach (var w in _waiting.ToList())
        {
            if (realOnly && w.Dry) continue;
            gifts++; balls += w.Mix == null ? 0 : w.Mix.Values.Sum();
            _waiting.Remove(w);
        }
        // Timed-game pool: each bet counts as a gift.
        gifts += _pool.Count;
        // Pool balls come from each bet's Balls.
        balls += _pool.Sum(b => b.Balls);
        _pool.Clear();
        return new PlinkoCancelResult(effects, gifts, balls, wasSent, dryRound);
    }

    /// <summary>Everything the dashboard needs, as a copy.</summary>
    public PlinkoView Snapshot()
    {
        // Lists and stats are copied, but Current is the live round object itself.
        lock (_lock)
        {
            long now = _clock.NowMs;
            var cur = _current;
            return new PlinkoView
            {
                Queue = QueueViewLocked(now),
                Current = cur, Now = now,
                WaitingGifts = _waiting.Count, WaitingBalls = _waiting.Sum(w => w.Mix == null ? 0 : w.Mix.Values.Sum()),
                Effects = _effects.Select(e => e.Copy()).ToList(),
                Stats = _stats.Copy(),
                Leaderboard = _viewers.Values.OrderByDescending(v => v.Jackpots).ThenByDescending(v => v.Balls).Take(10)
                    .Select(v => new PlinkoViewerStat { Viewer = v.Viewer, Balls = v.Balls, Jackpots = v.Jackpots, Best = v.Best, BestRank = v.BestRank })
                    .ToList(),
                Wins = _wins.Select(w => new PlinkoWin { Viewer = w.Viewer, Label = w.Label, Gift = w.Gift, Rank = w.Rank }).ToList(),
                Jackpots = _jackpots.Take(50).Select(j => new PlinkoJackpotRecord
                {
                    Time = j.Time, Viewer = j.Viewer, Gift = j.Gift, Ball = j.Ball,
                    Outcome = j.Outcome, Result = j.Result
                }).ToList(),
                Charge = _charge, SinceJackpot = _sinceJackpot,
                ShockSecondsLast60 = _gate.Ledger.ShockSecondsInWindow(now, 60_000),
                ShockSecondsLast10Min = _gate.Ledger.ShockSecondsInWindow(now, 600_000),
                Shocks = (cur ?? _recent.LastOrDefault())?.Budget.Shocks ?? 0,
                ShockSeconds = (cur ?? _recent.LastOrDefault())?.Budget.ShockSeconds ?? 0,
                DeviceSeconds = (cur ?? _recent.LastOrDefault())?.Budget.DeviceSeconds ?? 0,
                LaneBusyUntil = _laneBusyUntil, RestUntil = _restUntil,
                PendingPresetId = _pendingPresetId, LastMessage = _lastMessage,
                Game = GameViewLocked(now)
            };
        }
    }

    /// <summary>
    /// What the viewer should see as coming: rounds holding, frames waiting behind a
    /// shock or Rage pause, jackpot actions. The same frames as the lane, read from the
    /// same clock the lane uses.
    /// </summary>
    private List<PlinkoQueuedEffect> QueueViewLocked(long now)
    {
        // The same candidates DispatchNextLocked uses, except that the running round's effects
        // appear only once landed.
        var pool = new List<PlinkoEffect>();
        foreach (var e in _backlog)
            if (e.Effect.State == PlinkoEffectState.Scheduled && !e.Effect.Banked) pool.Add(e.Effect);
        var cur = _current;
        if (cur != null)
            foreach (var e in cur.Effects)
                if (e.IsDevice && e.State == PlinkoEffectState.Scheduled && !e.Banked && e.LandAt <= now) pool.Add(e);
        // Distinct keeps any effect from being listed twice. Only reasons that start with
        // "Waiting" are shown.
        return pool.Distinct().OrderBy(e => e.DueAt).ThenBy(e => e.Id)
            .Select(e => new PlinkoQueuedEffect
            {
                Id = e.Id, Viewer = e.Viewer, Label = e.Label, Kind = e.Outcome.Kind, LandAt = e.LandAt,
                Reason = e.Reason.StartsWith("Waiting", StringComparison.Ordinal) ? e.Reason : string.Empty
            }).ToList();
    }

    private PlinkoGameView GameViewLocked(long now)
    {
        // Pool bets are grouped per viewer and ordered by balls, most first.
        var g = _config().Game;
        var pool = _pool.GroupBy(b => b.Viewer, StringComparer.OrdinalIgnoreCase)
            .Select(x => new PlinkoPoolEntry
            {
                Viewer = x.First().Viewer, Balls = x.Sum(b => b.Balls), Gold = x.Any(b => b.Mix.ContainsKey("gold"))
            })
            .OrderByDescending(x => x.Balls).ToList();
        // Holding is shown only in Betting; the banked count and the payout in progress feed the
        // after-game confirmations.
        return new PlinkoGameView
        {
            Phase = _phase, Accepting = AcceptingLocked(now), StartedAt = _gameStartedAt,
            EndsAt = _gameEndsAt, BetEndsAt = _betEndsAt, ResultsUntil = _resultsUntil,
            LastCall = (_phase == PlinkoGamePhase.Betting || _phase == PlinkoGamePhase.Dropping)
                       && g.FinalCallSeconds > 0 && _gameEndsAt != long.MaxValue
                       && now >= _gameEndsAt - g.FinalCallSeconds * 1000L && now < _gameEndsAt,
            Drops = _gameDrops, Balls = _gameBalls, Jackpots = _gameJackpots, Diamonds = _gameDiamonds,
            Pool = pool, PoolBalls = pool.Sum(x => x.Balls), Holding = _holding && _phase == PlinkoGamePhase.Betting,
            Top = GameTopLocked(5),
            JackpotWinners = _gameJackpotWinners.Select(w => new PlinkoWin
            {
                Viewer = w.Viewer, Label = w.Label, Gift = w.Gift, Rank = w.Rank
            }).ToList(),
            EndReason = _gameEndReason,
            // Banked jackpots live in no device queue: the confirmations show them.
            JackpotsBanked = _bank.Count,
            JackpotPaying = _paying is { } pay ? pay.Effect.Viewer + ": " + pay.Effect.Label : string.Empty
        };
    }

    /// <summary>Rounds still lit on the overlay: the active one and ones that ended very recently.</summary>
    public List<PlinkoRound> BoardRounds()
    {
        lock (_lock)
        {
            long now = _clock.NowMs;
            // Recent rounds stay lit until 1.5 s after their last ball landed.
            var list = _recent.Where(r => r.Balls.Count > 0 && now - r.Balls.Max(b => b.LandAt) < 1500).ToList();
            if (_current != null) list.Add(_current);
            return list;
        }
    }

    /// <summary>
    /// Runs f under the runner's lock, so host code can read several values consistently; every
    /// other entry point waits while f runs.
    /// </summary>
    public T WithLock<T>(Func<T> f) { lock (_lock) return f(); }

    public long NowMs => _clock.NowMs;

    /// <summary>Reset the on-screen stats for a new stream (database keeps everything).</summary>
    public void ResetSession()
    {
        lock (_lock)
        {
            // Only the on-screen stats reset; jackpot history and the running game are untouched.
            _stats = new PlinkoSessionStats();
            _viewers.Clear();
            _wins.Clear();
            _charge = 0;
            _sinceJackpot = 0;
        }
        Safe(_host.OnChanged);
    }
}
