/*
 * Plays ShockBoxGame, a case-opening game with offers, on a millisecond counter read through a
 * lambda, with seed 3 fixing the randomness. Chat text goes through the static Parse and then
 * Command. Timed steps happen only when Tick is called, and each Tick returns the events it
 * produced. Start takes a pool of big, medium, day and offer prizes, and refuses to start without
 * a big prize.
 */
using FenroDex.Models;
using FenroDex.Services.ShockBox;

namespace FenroDex.Tests;

public class ShockBoxGameTests
{
    private long _now = 1_000_000;
    /// <summary>
    /// Normalize is applied once here. Later tests change fields on this same object, and the game
    /// reads them through its config lambda.
    /// </summary>
    private readonly ShockBoxConfig _cfg = new ShockBoxConfig().Normalize();
    private readonly ShockBoxGame _game;

    public ShockBoxGameTests() => _game = new ShockBoxGame(() => _cfg, () => _now, seed: 3);

    private static SbPrize Shock(int pct, string group = "day") =>
        new() { Kind = "shock", Group = group, Label = $"Shock {pct}%", Intensity = pct, Seconds = 2, Points = SbPrize.PointsFor("shock", pct, 2) };

    private static SbPool Pool()
    {
        var pool = new SbPool();
        pool.Big.Add(new SbPrize { Kind = "rage", Group = "big", Label = "Rage 3", RageProfile = 3, Points = SbPrize.PointsFor("rage", rage: 3) });
        pool.Med.Add(new SbPrize { Kind = "roulette", Group = "med", Label = "Roulette", Points = SbPrize.PointsFor("roulette") });
        pool.Day.AddRange([Shock(10), Shock(20), Shock(30)]);
        pool.Offers.AddRange([Shock(15), Shock(40)]);
        return pool;
    }

    /// <summary>
    /// Ticks every 100 ms from the current time through end inclusive. This leaves _now past end,
    /// so the next call continues from there.
    /// </summary>
    private List<SbEvent> Run(long ms)
    {
        var events = new List<SbEvent>();
        for (long end = _now + ms; _now <= end; _now += 100) events.AddRange(_game.Tick());
        return events;
    }

    /// <summary>The player's chat line, parsed and applied the way chat commands are.</summary>
    private bool Say(string player, string text)
    {
        // Only text that Parse accepts is passed in; the parsed command and number go to Command
        // for the given player.
        var (cmd, n) = ShockBoxGame.Parse(text, '#')!.Value;
        return _game.Command(player, cmd, n);
    }

    [Fact]
    public void RoundRunsFromBuyInToTheTakenOffer()
    {
        Assert.True(_game.Start("ann", Pool(), dry: false).ok);
        Assert.True(Say("ann", "#pick 5"));
        var events = new List<SbEvent>();
        foreach (var no in new[] { 1, 2, 3, 4 })
        {
            Assert.True(Say("ann", $"#open {no}"));
            // Each opening is given RevealMs of ticks before the next command, and four openings
            // bring the first offer.
            events.AddRange(Run(ShockBoxGame.RevealMs));
        }
        var offered = Assert.Single(events, e => e.Kind == SbEventKind.Offered);
        Assert.Equal(SbPhase.Offer, _game.Phase);

        Assert.True(Say("ann", "#take"));
        // Taking the offer ends the game on the next Tick, and the ended prize is the one named in
        // the offer text.
        var ended = Assert.Single(_game.Tick(), e => e.Kind == SbEventKind.Ended);
        var result = _game.Snapshot().Result!;
        Assert.Equal("took", result.How);
        Assert.Same(result.Prize, ended.Prize);
        Assert.Equal("shock", ended.Prize!.Kind);
        Assert.Contains(ended.Prize.Label, offered.Text);

        // Results stay up for ResultsSeconds. The game is then idle but cannot restart until
        // SecondsBetweenGames has passed.
        Run(_cfg.ResultsSeconds * 1000L);
        Assert.Equal(SbPhase.Idle, _game.Phase);
        Assert.False(_game.CanStartNow);   // the pause between games
        Run(_cfg.SecondsBetweenGames * 1000L);
        Assert.True(_game.CanStartNow);
    }

    [Fact]
    public void BuyInIsRefusedWhileAGameRunsOrWithoutABigPrize()
    {
        var noBig = Pool();
        noBig.Big.Clear();
        Assert.Contains("big prizes", _game.Start("ann", noBig, false).reason);

        Assert.True(_game.Start("ann", Pool(), false).ok);
        Assert.Equal((false, "a game is already running"), _game.Start("bob", Pool(), false));
        // JoinLine returns each player's place in line; the fourth player gets 0.
        Assert.Equal([1, 2, 3, 0], new[] { "bob", "cy", "di", "ed" }.Select(_game.JoinLine));
        Assert.False(Say("bob", "#pick 2"));   // only the player moves in a solo game
        Assert.Null(_game.TakeNextInLine());

        Assert.True(_game.Abort("streamer stopped it", keepLine: true));
        Assert.Equal(SbEventKind.Aborted, _game.Tick().Last().Kind);
        // TakeNextInLine also waits out the pause after an abort, and 3,000 ms covers it here.
        Assert.Null(_game.TakeNextInLine());   // a short pause after an abort
        Run(3000);
        Assert.Equal("bob", _game.TakeNextInLine());
    }

    [Fact]
    public void TimeoutsPlayTheGameOutToTheHeldCase()
    {
        // Offers are capped at 20 percent and must still be at least OfferMinPercent.
        _game.MaxOfferPercent = 20;
        _game.Start("ann", Pool(), dry: true);
        var events = Run(600_000);   // nobody answers anything

        Assert.Equal(14, events.Count(e => e.Kind == SbEventKind.Opened));   // 4, 4, 3, 2 and 1
        Assert.All(_game.Snapshot().Offers, o => Assert.InRange(o, _cfg.OfferMinPercent, 20));
        // Each round's unanswered offer counts as one risk, and the game ends by keeping the case
        // picked at the start.
        Assert.Equal(5, events.Count(e => e.Kind == SbEventKind.Risked));
        var ended = Assert.Single(events, e => e.Kind == SbEventKind.Ended);
        var result = _game.Snapshot().Result!;
        Assert.Equal("kept", result.How);
        // Cases are numbered from 1, so case MineNo sits at index MineNo - 1.
        Assert.Same(_game.Snapshot().Cases[result.MineNo - 1].Prize, ended.Prize);
        Assert.True(ended.Dry);
    }

    [Fact]
    public void ChatVotesDecideAndBanterIsIgnored()
    {
        Assert.Null(ShockBoxGame.Parse("take the money", '#'));
        Assert.Null(ShockBoxGame.Parse("#pick", '#'));
        Assert.Equal(("swap", 0), ShockBoxGame.Parse("#SWAP", '#'));
        // A bare number with no prefix is read as a case vote, and keywords match regardless of
        // case.
        Assert.Equal(("case", 12), ShockBoxGame.Parse("12", '#'));

        _cfg.ChatDecides = true;
        _game.Start("ann", Pool(), false);
        Assert.True(Say("bob", "#pick 7"));
        Assert.True(Say("cy", "7"));
        Assert.True(Say("di", "#pick 3"));
        // Two of the three votes name case 7, so when the pick time runs out the chat's choice is
        // 7.
        Run(_cfg.PickSeconds * 1000L);
        Assert.Equal(7, _game.Snapshot().Mine);
    }
}
