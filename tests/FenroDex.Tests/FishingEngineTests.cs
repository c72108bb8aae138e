/*
 * Runs FishingEngine on a fake millisecond clock (_now) with a fixed seed of 7, and advances it
 * only through Tick, so each test controls when time passes. ForceKey picks the next fish, which
 * makes fights, boss catches and escapes repeatable. The tests cover a game from cast to results,
 * escapes, a boss that needs several reelers, cast limits, and the Battle Link wire format for
 * prizes.
 */
using FenroDex.Models;
using FenroDex.Services.Fishing;

namespace FenroDex.Tests;

public class FishingEngineTests
{
    private long _now = 1_000_000;
    private readonly FishingConfig _cfg = new FishingConfig().Normalize();
    private readonly FishingEngine _game;

    public FishingEngineTests() => _game = new FishingEngine(() => _cfg, () => _now, seed: 7);

    /// <summary>Walks the clock forward in 100 ms ticks, doing <paramref name="each"/> before every tick.</summary>
    private List<FishingEvent> Run(long ms, Action? each = null)
    {
        var events = new List<FishingEvent>();
        // Each step calls each, then Tick at the current time, then moves on 100 ms. For example,
        // Run(20_000) makes 200 ticks.
        for (long end = _now + ms; _now < end; _now += 100)
        {
            each?.Invoke();
            events.AddRange(_game.Tick());
        }
        return events;
    }

    [Fact]
    public void GameRunsFromBaitToAPaidCatchAndEndsOnItsTimer()
    {
        Assert.True(_game.Start("streamer", castSeconds: 60).Ok);
        _game.ForceKey = "bass";   // an uncommon fish: it fights
        Assert.Equal(1, _game.Cast("ann", FishBait.Worm).Placed);

        // bob reels without a line of his own. The landed catch reports Helpers as 1.
        var events = Run(20_000, () => { _game.Reel("ann"); _game.Reel("bob"); });

        var landed = Assert.Single(events, e => e.Kind == FishingEventKind.Landed);
        var c = landed.Catch!;
        Assert.Equal(("ann", "bass", 1, "queued"), (c.Viewer, c.Key, c.Helpers, c.Pay));
        Assert.Equal(FishPrize.KindShock, c.Prize.Kind);
        // Intensity falls within 25-55, and the prize text shows it along with the seconds to at
        // most one decimal.
        Assert.InRange(c.Intensity, 25, 55);
        Assert.Equal($"Shock {c.Intensity}% for {c.Seconds:0.#} s", c.PrizeText);
        Assert.Contains(events, e => e.Kind == FishingEventKind.FightStarted);

        // With 60 s of casting and 20 s already used, another 45 s passes both the cast close and
        // the end, leaving Results with the single catch.
        events = Run(45_000);
        Assert.Contains(events, e => e.Kind == FishingEventKind.Info && e.Text.StartsWith("Casting is closed"));
        Assert.Contains(events, e => e.Kind == FishingEventKind.Ended && e.Text.Contains("Biggest: Bass"));
        Assert.Equal(FishingPhase.Results, _game.Phase);
        Assert.Same(c, Assert.Single(_game.CatchesOf(_game.GameId)));

        // After ResultsMs more, the game returns to Idle.
        Run(FishingEngine.ResultsMs);
        Assert.Equal(FishingPhase.Idle, _game.Phase);
    }

    [Fact]
    public void FishGetAwayWhenTheFightRunsOutOrTheLineIsCut()
    {
        _game.Start("streamer", castSeconds: 600);
        _game.ForceKey = "bass";
        _game.Cast("ann", FishBait.Worm);
        // The forced bass fights, and with nobody reeling the fight runs out within 40 s and the
        // fish escapes.
        var events = Run(40_000);   // nobody reels: the 20 s fight runs out
        Assert.Contains(events, e => e.Kind == FishingEventKind.Escaped && e.Text == "@ann's uncommon fish got away");

        _game.ForceKey = "bass";
        _game.Cast("bob", FishBait.Worm);
        Run(14_000);
        Assert.True(_game.CutLine());
        var escapes = _game.Snapshot().Escapes;
        Assert.Equal(2, escapes.Count);
        Assert.True(escapes[1].Cut);
        Assert.Empty(_game.CatchesOf(_game.GameId));
    }

    [Fact]
    public void TheKrakenLandsOnlyWithEnoughReelers()
    {
        _game.Start("streamer", castSeconds: 600);
        _game.ForceKey = "kraken";
        _game.Cast("ann", FishBait.Gold);
        // One viewer power-reeling alone stalls the kraken at 90-95% progress. Five viewers
        // reeling for 2 s land it as a boss catch with Helpers 5.
        Assert.DoesNotContain(Run(15_000, () => _game.PowerReel("ann", 500)), e => e.Kind == FishingEventKind.Landed);
        Assert.InRange(_game.Snapshot().Lines.Single().Progress, 90, 95);   // stalls short of landing

        var events = Run(2_000, () => { for (int i = 0; i < 5; i++) _game.Reel($"helper{i}"); });
        var c = Assert.Single(events, e => e.Kind == FishingEventKind.Landed).Catch!;
        Assert.True(c.Boss);
        Assert.Equal(5, c.Helpers);
    }

    [Fact]
    public void CastsAreRefusedOutsideTheRules()
    {
        Assert.Equal(1, _game.Cast("ann", FishBait.Free).Refused);   // no game yet

        // Three lines and two queue spots: bob takes one rod. Of ann's 10 casts, 2 are placed, 2
        // are queued and 6 are refused.
        _cfg.Lines = 3;
        _cfg.MaxQueuedCasts = 2;
        _game.Start("streamer", dry: true, castSeconds: 600);
        Assert.False(_game.Start("again").Ok);
        Assert.Equal(1, _game.Cast("bob", FishBait.Free).Placed);
        Assert.Equal(1, _game.Cast("bob", FishBait.Free).Refused);   // one free line at a time
        var r = _game.Cast("ann", FishBait.Lure, 10);
        Assert.Equal((2, 2, 6), (r.Placed, r.Queued, r.Refused));   // three rods, two queue spots

        _game.ForceKey = "perch";
        Run(15_000);
        var caught = _game.CatchesOf(_game.GameId);
        Assert.NotEmpty(caught);
        Assert.All(caught, c => Assert.Equal("dry", c.Pay));   // a dry game pays nothing
    }

    [Fact]
    public void GoFishingPrizeCrossesTheBattleLinkAndBadBundlesAreDropped()
    {
        var sent = new GoFishingPrize("shock", 40, 3.5, 1, 2, 1, 0);
        // Seven leading fields come before the prize, so index 7 holds its kind. Parse reads from
        // there and rebuilds an equal record.
        var fields = ("go|1|2|3|4|5|6|" + GoFishingWire.Fields(sent)).Split('|');
        var back = GoFishingWire.Parse(fields);
        Assert.Equal(sent, back);
        var prize = GoFishingWire.ToFishPrize(back);
        Assert.Equal(("shock", 40, 3.5), (prize.Kind, prize.MaxIntensity, prize.MaxSeconds));

        // An unknown prize kind makes Parse return null, so the bundle is dropped.
        fields[7] = "explode";
        Assert.Null(GoFishingWire.Parse(fields));
    }
}
