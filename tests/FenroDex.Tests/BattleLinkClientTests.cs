using System.Collections.Concurrent;
using System.Text.Json;
using FenroDex.Services.BattleTwists;

namespace FenroDex.Tests;

public class BattleLinkClientTests
{
    private const string PairState = "\"state\":{\"user\":\"me\",\"pair\":{\"id\":\"p1\",\"partner\":\"bob\",\"code\":\"K7\","
        + "\"state\":\"active\",\"acceptedByMe\":true,\"acceptedByPartner\":true,\"partnerTens\":true}}";

    [Fact]
    public async Task SaysHelloStartsABattleAndDeliversPolledMessages()
    {
        var requests = new ConcurrentQueue<JsonElement>();
        int polls = 0;
        using var server = new LoopbackServer(async ctx =>
        {
            var body = JsonDocument.Parse(await LoopbackServer.ReadBody(ctx)).RootElement;
            requests.Enqueue(body);
            var reply = body.GetProperty("action").GetString() switch
            {
                "hello" => "{\"ok\":true," + PairState + "}",
                "battle_start" => "{\"ok\":true,\"battleId\":\"b9\",\"twist\":\"sniper\",\"seed\":42,\"chance\":60,"
                    + "\"proposals\":{\"luckygift\":1},\"proposedBy\":\"bob\"}",
                "poll" when Interlocked.Increment(ref polls) == 1 =>
                    "{\"ok\":true,\"time\":1000,\"seq\":3,\"msgs\":[{\"seq\":3,\"type\":\"partner_cmd\",\"t\":1000}]}",
                "poll" => "{\"ok\":true,\"time\":1000,\"msgs\":[{\"seq\":4,\"type\":\"partner_cmd\",\"t\":990,\"data\":{\"kind\":\"shock\"}}]}",
                _ => "{\"ok\":false}",
            };
            await LoopbackServer.Reply(ctx, 200, reply);
        });
        using var link = new BattleLinkClient("dev1", "s3cret", server.Url + "/api.php");
        var states = new List<BattleLinkState>();
        link.StateChanged += states.Add;
        var messages = new ConcurrentQueue<(string Type, string Data)>();
        link.Message += (type, data) => messages.Enqueue((type, data.GetRawText()));

        Assert.NotNull(await link.HelloAsync("me", 60, new[] { "sniper" }, tens: true));
        var state = Assert.Single(states);
        Assert.Equal(new BattleLinkState("me", "p1", "bob", "K7", "active", true, true, "", true), state);
        Assert.True(link.Online);
        var hello = requests.First();
        Assert.Equal(("dev1", "s3cret", "me"), (hello.GetProperty("device").GetString(),
            hello.GetProperty("secret").GetString(), hello.GetProperty("user").GetString()));
        Assert.Equal("[\"sniper\"]", hello.GetProperty("prefs").GetProperty("twists").GetRawText());

        var roll = await link.BattleStartAsync("b9", "bob", new { luckygift = 1 });
        Assert.Equal(("b9", "sniper", 42L, 60, "bob"), (roll.BattleId, roll.Twist, roll.Seed, roll.Chance, roll.ProposedBy));
        Assert.Equal(1, roll.Proposals.GetProperty("luckygift").GetInt32());

        // The first poll only catches up; the next one delivers what is fresh.
        link.StartPolling();
        await LoopbackServer.Until(() => !messages.IsEmpty);
        link.StopPolling();
        Assert.Equal(("partner_cmd", "{\"kind\":\"shock\"}"), messages.Single());
        var secondPoll = requests.Where(r => r.GetProperty("action").GetString() == "poll").ElementAt(1);
        Assert.Equal((3, 20), (secondPoll.GetProperty("after").GetInt32(), secondPoll.GetProperty("wait").GetInt32()));
    }

    [Fact]
    public async Task ARefusalOrAnUnreachableRelayFailsTheCallWithItsReason()
    {
        using var server = new LoopbackServer(async ctx =>
        {
            var body = await LoopbackServer.ReadBody(ctx);
            if (body.Contains("\"invite\"")) await LoopbackServer.Reply(ctx, 200, "{\"ok\":false,\"error\":\"unknown user\"}");
            else await LoopbackServer.Reply(ctx, 502, "<html>Bad Gateway</html>");
        });
        using var link = new BattleLinkClient("dev1", "s3cret", server.Url + "/api.php");
        var logs = new List<string>();
        link.Log += logs.Add;
        var online = new List<bool>();
        link.OnlineChanged += online.Add;

        Assert.Null(await link.InviteAsync("nobody"));
        Assert.Equal("unknown user", link.LastError);
        Assert.Contains("Relay refused 'invite': unknown user", logs);
        Assert.True(link.Online);

        Assert.False(await link.SendAsync("shock", 50, 1.0, "test"));
        Assert.StartsWith("Can't reach the Battle Link server", link.LastError);
        Assert.Equal(new[] { true, false }, online);
        Assert.Equal(BattleLinkState.Empty, link.State);
    }
}

public class BattleSnapshotTests
{
    [Fact]
    public void LeaderAndBonusFollowTheScoresAndTheBonusWindow()
    {
        var me = new BattleAnchor("1", "me", "");
        var snap = new BattleSnapshot("b", me, null, true, 10, 30, true, DateTime.UtcNow, 300,
            Array.Empty<BattleGifter>(), 2, DateTime.UtcNow.AddSeconds(30));

        Assert.Equal(-1, snap.Leader);
        Assert.Equal(1, (snap with { MyScore = 31 }).Leader);
        Assert.Equal(0, (snap with { MyScore = 99, ScoresKnown = false }).Leader);
        Assert.True(snap.BonusActive);
        Assert.False((snap with { BonusMultiplier = 1 }).BonusActive);
        Assert.False((snap with { BonusEndsUtc = DateTime.UtcNow.AddSeconds(-1) }).BonusActive);
    }
}
