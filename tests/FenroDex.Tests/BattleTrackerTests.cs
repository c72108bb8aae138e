/*
 * Feeds BattleTracker JSON events by type (battle, battle_score, battle_task) and records every
 * raised event as a short string, so each test can assert the exact sequence. The tracker reads
 * time from the _now field through its clock delegate, and tests move _now and call Tick to let
 * time-based rules fire. The helpers build battle b1 between user 1 (me) and user 2 (rival).
 */
using System.Text.Json;
using FenroDex.Services.BattleTwists;

namespace FenroDex.Tests;

public class BattleTrackerTests
{
    private DateTime _now = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly BattleTracker _t;
    private readonly List<string> _events = new();

    public BattleTrackerTests()
    {
        // MyUsername carries an @ and a different case than the anchor's "me", and the battle is
        // still tracked as mine.
        _t = new BattleTracker(() => _now) { MyUsername = "@Me" };
        _t.Started += s => _events.Add($"started {s.Opponent?.Label} {s.DurationSeconds}");
        _t.ScoreChanged += s => _events.Add($"score {s.MyScore}-{s.TheirScore}");
        _t.LeadChanged += (s, lost) => _events.Add($"lead {_t.ConfirmedLeader} lost={lost}");
        _t.FellBehind += s => _events.Add("behind");
        _t.BonusChanged += s => _events.Add($"bonus x{s.BonusMultiplier} {s.BonusActive}");
        _t.Ended += e => _events.Add($"ended {e.Result} {e.MyScore}-{e.TheirScore} {e.Opponent?.Label}");
    }

    private void Send(string type, string json) => _t.Handle(type, JsonDocument.Parse(json).RootElement);

    private void Start(string id = "b1") => Send("battle", "{\"battleId\":\"" + id + "\",\"status\":\"started\",\"startedAt\":\"2025-01-01T12:00:00.000Z\","
        + "\"durationSeconds\":300,\"anchors\":[{\"userId\":\"2\",\"username\":\"rival\",\"nickname\":\"R\"},{\"userId\":\"1\",\"username\":\"me\",\"nickname\":\"M\"}],\"results\":[]}");

    /// <summary>
    /// My gifters are listed as 5 then 9. The first test expects them reordered so that One (9)
    /// comes first.
    /// </summary>
    private void Score(int mine, int theirs) => Send("battle_score", "{\"battleId\":\"b1\",\"scores\":[{\"userId\":\"1\",\"score\":" + mine
        + ",\"topGifters\":[{\"userId\":\"g2\",\"nickname\":\"Two\",\"score\":5},{\"userId\":\"g1\",\"nickname\":\"One\",\"score\":9}]},"
        + "{\"userId\":\"2\",\"score\":" + theirs + ",\"topGifters\":[]}]}");

    [Fact]
    public void FollowsABattleFromStartThroughLeadAndBonusToItsEnd()
    {
        Start();
        Score(10, 0);
        // Three seconds of holding 10-0, followed by a Tick, confirms the lead as "lead 1".
        _now = _now.AddSeconds(3);
        _t.Tick();
        Assert.Equal("One", _t.Current!.MyTopGifters[0].Nickname);
        Score(10, 50);
        _now = _now.AddSeconds(3);
        // The trailing score has now held for 3 s, so the lead flips to -1 with lost=True, and
        // FellBehind fires.
        Score(10, 60);
        // bonusEndsAt is taken from the real clock, a minute ahead, so the bonus still reads as
        // active.
        Send("battle_task", "{\"battleId\":\"b1\",\"phase\":\"settle\",\"result\":\"succeeded\",\"bonusMultiplier\":3,\"bonusEndsAt\":\""
            + DateTime.UtcNow.AddMinutes(1).ToString("o") + "\"}");
        // The end event's results, 12-70, replace the last tracked 10-60 in the Ended report, and
        // Current becomes null.
        Send("battle", "{\"battleId\":\"b1\",\"status\":\"ended\",\"anchors\":[],\"results\":[{\"userId\":\"1\",\"result\":\"lost\",\"score\":12},{\"userId\":\"2\",\"result\":\"won\",\"score\":70}]}");

        Assert.Equal(new[] { "started @rival 300", "score 10-0", "lead 1 lost=False", "score 10-50", "score 10-60",
            "lead -1 lost=True", "behind", "bonus x3 True", "ended Lost 12-70 @rival" }, _events);
        Assert.Null(_t.Current);
    }

    [Fact]
    public void ALeadThatFlipsBackBeforeItHoldsIsNotALeadChange()
    {
        Start();
        // The lead goes to me at 1 s and back to the rival 1 s later. Neither holds, so
        // ConfirmedLeader stays 0 and no lead event fires.
        Score(0, 10);
        _now = _now.AddSeconds(1);
        Score(20, 10);
        _now = _now.AddSeconds(1);
        Score(20, 30);
        _t.Tick();
        Assert.Equal(0, _t.ConfirmedLeader);
        Assert.DoesNotContain(_events, e => e.StartsWith("lead"));
    }

    [Fact]
    public void IgnoresABattleWithoutMeAndTheScoresAndEndOfAnotherBattle()
    {
        // A battle whose anchors do not include MyUsername is not tracked.
        _t.MyUsername = "someoneelse";
        Start();
        Assert.Null(_t.Current);
        _t.MyUsername = "me";
        Start();
        // Scores for another battle id leave b1 at 0 with ScoresKnown false, and the end of b0
        // neither ends b1 nor raises Ended.
        Send("battle_score", "{\"battleId\":\"other\",\"scores\":[{\"userId\":\"1\",\"score\":99}]}");
        Assert.Equal(0, _t.Current!.MyScore);
        Assert.False(_t.Current.ScoresKnown);
        Send("battle", "{\"battleId\":\"b0\",\"status\":\"ended\",\"anchors\":[{\"userId\":\"1\",\"username\":\"me\",\"nickname\":\"M\"}],\"results\":[]}");
        Assert.Equal("b1", _t.Current!.BattleId);
        Assert.DoesNotContain(_events, e => e.StartsWith("ended"));
    }

    [Fact]
    public void ABattleTikTokNeverEndsIsEndedFromItsLastScoresAfterTheGrace()
    {
        Start();
        Score(40, 30);
        // At exactly the 300 s duration plus EndGrace the battle is still open. One second later
        // it is ended from the last scores, 40-30, as a win.
        _now = _now.AddSeconds(300) + BattleTracker.EndGrace;
        _t.Tick();
        Assert.NotNull(_t.Current);
        _now = _now.AddSeconds(1);
        _t.Tick();
        Assert.Null(_t.Current);
        Assert.Equal("ended Won 40-30 @rival", _events[^1]);
    }

    [Fact]
    public void AnEndedBonusRoundIsReportedOnTheTick()
    {
        Start();
        // The bonus ends 300 ms ahead on the real clock. After sleeping 400 ms, Tick reports it
        // turning off. Skip(1) drops the started event.
        Send("battle_task", "{\"battleId\":\"b1\",\"phase\":\"settle\",\"result\":\"succeeded\",\"bonusMultiplier\":2,\"bonusEndsAt\":\""
            + DateTime.UtcNow.AddMilliseconds(300).ToString("o") + "\"}");
        Thread.Sleep(400);
        _t.Tick();
        Assert.Equal(new[] { "bonus x2 True", "bonus x2 False" }, _events.Skip(1));
    }
}
