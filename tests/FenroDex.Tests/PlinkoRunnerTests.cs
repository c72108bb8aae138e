/*
 * Drives PlinkoRunner end to end on a clock the tests advance by hand. Each Tick lets the runner
 * plan, drop and land balls. Every landed effect goes to Host.Dispatch, which asks the runner's
 * gate for admission and reports the send back through CompleteSend. Host records landings, device
 * sends, settlements, jackpot releases and payouts, so the tests can compare them with the
 * runner's Snapshot and JackpotHistory. The config lambda returns the test's own _cfg, so any
 * change made before a call takes effect on that call.
 */
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.Plinko;

namespace FenroDex.Tests;

public class PlinkoRunnerTests
{
    /// <summary>
    /// Starts at 1,000,000 ms and moves only when a test advances it.
    /// </summary>
    private sealed class Clock : IPlinkoClock { public long NowMs { get; set; } = 1_000_000; }

    /// <summary>Plays the host the way the view model does: every dispatched effect goes through
    /// AdmitForSend, reaches the "device" when admitted, and is completed.</summary>
    private sealed class Host : IPlinkoHost
    {
        /// <summary>
        /// This is set right after the runner is built. The runner takes the host in its
        /// constructor, and the host needs the runner to admit sends.
        /// </summary>
        public PlinkoRunner Runner = null!;
        public readonly List<(PlinkoBall Ball, PlinkoEffect Effect)> Landed = new();
        /// <summary>
        /// Holds only the sends the gate admitted, each with the capped decision that was actually
        /// sent.
        /// </summary>
        public readonly List<(PlinkoEffect Effect, PlinkoGateDecision Sent)> Device = new();
        public readonly List<PlinkoRound> Settled = new();
        public readonly List<PlinkoEffect> Released = new(), Paid = new();
        public int Stops;

        public bool IsPaused => false;
        public bool IsAllowed => true;
        public bool ExternalRageActive => false;
        public bool TimedGameInEffect => false;
        public PlinkoCaps Caps => new(25, 1.0);
        public ExposureLimits ExposureLimits { get; } = new();
        public DeviceLimits DeviceLimitsFor(string target) => DeviceLimits.None;
        public bool IsDailyLimitReached() => false;
        public PlinkoRageSpec? RageSpec(int profile) => new() { Profile = profile };
        public string? Unavailable(PlinkoOutcome o) => null;

        public void Dispatch(PlinkoEffect e)
        {
            var d = Runner.AdmitForSend(e);
            // A refused effect is still completed, with no report, so the runner can settle it
            // without any device send.
            if (d.Outcome != GateOutcome.Admit) { Runner.CompleteSend(e, d, null); return; }
            Device.Add((e, d));
            Runner.CompleteSend(e, d, new PlinkoSendReport
            { Attempted = true, Targets = 1, Delivered = 1, Acknowledged = true, PulsesSent = d.Pulses });
        }

        public void OnRoundStarted(PlinkoRound round) { }
        public void OnLanded(PlinkoRound round, PlinkoBall ball, PlinkoEffect effect) => Landed.Add((ball, effect));
        public void OnRoundFinished(PlinkoRound round) { }
        public void OnRoundSettled(PlinkoRound round) => Settled.Add(round);
        public void OnJackpotReleased(PlinkoRound round, PlinkoEffect effect) => Released.Add(effect);
        public void OnJackpotPaid(PlinkoRound round, PlinkoEffect effect) => Paid.Add(effect);
        public void OnChanged() { }
        public void StopTransports() => Stops++;
        public void Log(string message) { }
    }

    private readonly Clock _clock = new();
    private readonly Host _host = new();
    /// <summary>
    /// ModeAlways lets requests play without a started game; the timed-game test switches the mode.
    /// </summary>
    private readonly PlinkoConfig _cfg = new() { Game = { Mode = PlinkoGame.ModeAlways } };
    private readonly PlinkoRunner _runner;

    public PlinkoRunnerTests()
    {
        // Seed 7 fixes the runner's randomness, so slots and timing repeat from run to run.
        _runner = new PlinkoRunner(_clock, _host, new DeviceSafetyGate(new ExposureLedger()), () => _cfg, 7u);
        _host.Runner = _runner;
    }

    private void Run(int ms, Func<bool>? until = null)
    {
        // Each step moves the clock 50 ms and then ticks. The stop condition is tested before each
        // step, so a true result ends the run early and a null one runs the full span.
        for (int t = 0; t < ms && until?.Invoke() != true; t += 50) { _clock.NowMs += 50; _runner.Tick(); }
    }

    /// <summary>
    /// Gives every slot of the active preset the same action, so every landing has a known outcome.
    /// </summary>
    private void AllSlots(WheelSegment prize, bool jackpot = false) =>
        _cfg.ActivePreset.Slots.ForEach(s => { s.Action = prize; s.IsJackpot = jackpot; });

    [Fact]
    public void GiftPlaysARoundAndEveryBallPaysItsSlotWithinTheCaps()
    {
        var res = _runner.Request(new PlinkoRoundRequest { EventKey = "g1", Viewer = "ann", GiftName = "Rose", UnitDiamonds = 1, Count = 5 });
        Assert.True(res.Accepted);
        Assert.Equal(5, res.Balls);
        // A second request with the same event key is refused, so a repeated gift event plays only
        // once.
        Assert.False(_runner.Request(new PlinkoRoundRequest { EventKey = "g1", Viewer = "ann", UnitDiamonds = 1 }).Accepted);

        Run(60_000, () => _runner.IsIdle && _host.Settled.Count > 0);

        Assert.Equal(5, _host.Landed.Count);
        var preset = _cfg.ActivePreset;
        foreach (var (ball, effect) in _host.Landed)
        {
            // Each effect carries what its ball's slot resolves to in the active preset.
            Assert.Equal(PlinkoOutcomes.Resolve(preset, ball.Slot, "standard").Kind, effect.Outcome.Kind);
            Assert.Equal(PlinkoEffectState.Acknowledged, effect.State);
        }
        Assert.Equal(5, _host.Device.Count);
        Assert.Contains(_host.Device, x => x.Sent.Capped);
        // Rage sends are left out because the caps are not checked for them. All other sends must
        // fit within 25% and 1,000 ms.
        Assert.All(_host.Device.Where(x => x.Effect.Outcome.Kind != PlinkoOutcomeKind.Rage), x =>
        {
            Assert.InRange(x.Sent.Intensity, 0, 25);
            Assert.InRange(x.Sent.DurationMs, 1, 1000);
        });
        Assert.Equal(5, _runner.Snapshot().Stats.Balls);
        Assert.Equal("ann", Assert.Single(_runner.Snapshot().Leaderboard).Viewer);
    }

    [Fact]
    public void JackpotWonInAGameIsBankedAndPaidWhenTheGameEnds()
    {
        _cfg.Game.Mode = PlinkoGame.ModeTimed;
        _cfg.Game.LengthMinutes = 0;
        _cfg.Game.BetSeconds = 5;
        _cfg.ActivePreset.Jackpot.Prize = PlinkoJackpotPrizes.Rage1;
        AllSlots(new WheelSegment { Kind = "beep" }, jackpot: true);
        var events = new List<PlinkoGameEvent>();
        _runner.GameEvent += events.Add;

        // In timed mode a gift is refused until a game has been started.
        Assert.False(_runner.Request(new PlinkoRoundRequest { Viewer = "bob", UnitDiamonds = 1 }).Accepted);
        Assert.True(_runner.StartGame("ann").Ok);
        Assert.True(_runner.Request(new PlinkoRoundRequest { Viewer = "bob", GiftName = "Rose", UnitDiamonds = 1 }).Accepted);
        // Runs until the ball has landed and the game is taking bets again.
        Run(15_000, () => _host.Landed.Count > 0 && _runner.Phase == PlinkoGamePhase.Betting);

        var landed = Assert.Single(_host.Landed).Effect;
        Assert.True(landed.Outcome.IsJackpotWin);
        // A jackpot won during a game is banked rather than sent. The device is untouched and the
        // history marks it for after the game.
        Assert.Empty(_host.Device);
        Assert.Equal("After the game", Assert.Single(_runner.JackpotHistory()).Result);
        Assert.Equal(1, _runner.Snapshot().Game.JackpotsBanked);

        Assert.True(_runner.StopGame().Ok);
        // Stopping the game releases and pays the banked jackpot before the phase reaches Off.
        Run(20_000, () => _runner.Phase == PlinkoGamePhase.Off);

        Assert.Equal(new[] { PlinkoGameEventKind.Started, PlinkoGameEventKind.Ended }, events.Select(e => e.Kind));
        Assert.Equal(1, events[1].Banked);
        // The same effect that landed is released and paid, and its Rage1 prize is the only device
        // send.
        Assert.Same(landed, Assert.Single(_host.Released));
        Assert.Same(landed, Assert.Single(_host.Paid));
        Assert.Equal(PlinkoOutcomeKind.Rage, Assert.Single(_host.Device).Effect.Outcome.Kind);
        Assert.StartsWith("Acknowledged", _runner.JackpotHistory()[0].Result);
        Assert.Equal(1, _runner.Snapshot().Stats.JackpotsAwarded);
    }

    [Fact]
    public void CancelAllStopsQueuedEffectsAndWaitingGifts()
    {
        // Every slot is a 30%, 1 s shock, so ten landings give ten shocks that must queue behind
        // the gap and rest.
        AllSlots(new WheelSegment { Kind = "shock", Intensity = 30, DurationSeconds = 1 });
        _runner.Request(new PlinkoRoundRequest { Viewer = "ann", UnitDiamonds = 1, Count = 10 });
        // The round is down; its shocks still queue behind the gap and rest between shocks.
        Run(30_000, () => _runner.Snapshot() is { Current: null, Queue.Count: > 0 });
        Assert.NotEmpty(_host.Device);
        // Bob's two-ball gift waits behind the queued shocks. It is the one gift and the two balls
        // that CancelAll reports.
        _runner.Request(new PlinkoRoundRequest { Viewer = "bob", UnitDiamonds = 1, Count = 2 });

        // Counts the sends made before the cancel; the device count must not grow after it.
        var sent = _host.Device.Count;
        var result = _runner.CancelAll("Panic button");
        Run(60_000);

        // StopSent and the single StopTransports call show that the cancel also told the
        // transports to stop.
        Assert.Equal((1, 2, true), (result.Gifts, result.Balls, result.StopSent));
        // Only the shocks not yet sent count as cancelled effects, and each carries the given
        // reason.
        Assert.Equal(10 - sent, result.Effects);
        Assert.Equal(sent, _host.Device.Count);
        Assert.Equal(1, _host.Stops);
        var effects = _runner.Snapshot().Effects;
        Assert.Equal(10 - sent, effects.Count(e => e.State == PlinkoEffectState.Cancelled && e.Reason == "Panic button"));
        Assert.DoesNotContain(effects, e => e.State == PlinkoEffectState.Scheduled);
        Assert.True(_runner.IsIdle);
    }

    [Fact]
    public void CancelAllReportsTheTestDropOnTheBoardAndNeverTouchesADevice()
    {
        AllSlots(new WheelSegment { Kind = "shock", Intensity = 30, DurationSeconds = 1 });
        // A dry test drop of three standard balls, given as a mix rather than a count.
        Assert.True(_runner.Request(new PlinkoRoundRequest { Viewer = "You (test)", Dry = true, Mix = new() { ["standard"] = 3 } }).Accepted);
        // Waits only until the round appears on the board, so the cancel catches it in play.
        Run(5_000, () => _runner.Snapshot().Current != null);

        var result = _runner.CancelAll("Cancelled by the streamer");
        Run(30_000);

        Assert.True(result.DryRound);
        // With nothing left in play, a second CancelAll reports no dry round.
        Assert.False(_runner.CancelAll("again").DryRound);
        Assert.Empty(_host.Device);
    }
}
