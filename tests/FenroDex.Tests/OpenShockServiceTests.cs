/*
 * Tests OpenShockService against loopback servers that answer like the OpenShock API. It covers
 * listing a token's hubs and shockers, and sending a REST control batch that is retried per
 * shocker when refused. It also covers sending live control as a JSON hub invocation over a
 * WebSocket, where each frame ends with RS. The tests check the exact requests and frames sent and
 * the log lines produced for refusals.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using FenroDex.Services;

namespace FenroDex.Tests;

public class OpenShockServiceTests
{
    private const char RS = '\u001E';

    [Fact]
    public async Task ListsTheTokensHubsAndSurfacesARefusedToken()
    {
        using var server = new LoopbackServer(ctx =>
            ctx.Request.Url!.AbsolutePath != "/1/shockers/own" ? LoopbackServer.Reply(ctx, 404, "")
            : ctx.Request.Headers["OpenShockToken"] == "good"
                ? LoopbackServer.Reply(ctx, 200, "{\"data\":[{\"id\":\"h1\",\"name\":\"Hub\",\"shockers\":["
                    + "{\"id\":\"s1\",\"name\":\"Leg\",\"model\":\"CaiXianlin\",\"isPaused\":true},{\"name\":\"no id\"}]}]}")
                : LoopbackServer.Reply(ctx, 401, "{\"title\":\"Unauthorized\"}"));

        // The base URL is accepted with a trailing slash here and without one in the second call.
        var (hubs, error) = await OpenShockService.FetchShockersAsync(server.Url + "/", "good");
        Assert.Null(error);
        var hub = Assert.Single(hubs!);
        // The shocker with no id is dropped, leaving Leg as the hub's only shocker.
        Assert.Equal(new OpenShockShocker("s1", "Leg", "CaiXianlin", true), Assert.Single(hub.Shockers));
        Assert.Equal(("h1", "Hub"), (hub.Id, hub.Name));

        (hubs, error) = await OpenShockService.FetchShockersAsync(server.Url, "bad");
        Assert.Null(hubs);
        // A 401 reply gives null hubs and an error message instead of an exception.
        Assert.Contains("token was refused", error);
    }

    [Fact]
    public async Task RestControlRetriesShockersOneByOneWhenTheBatchIsRefused()
    {
        var bodies = new ConcurrentQueue<string>();
        using var server = new LoopbackServer(async ctx =>
        {
            var body = await LoopbackServer.ReadBody(ctx);
            bodies.Enqueue(body);
            // Any body that mentions shocker b is refused with 412. The batch of a and b fails,
            // then a alone succeeds and b alone fails again: three requests in all.
            bool refuse = ctx.Request.Url!.AbsolutePath != "/2/shockers/control"
                          || ctx.Request.Headers["OpenShockToken"] != "tok" || body.Contains("\"b\"");
            await LoopbackServer.Reply(ctx, refuse ? 412 : 200, refuse ? "{\"detail\":\"b is paused\"}" : "{}");
        });
        var logs = new ConcurrentQueue<string>();
        using var service = new OpenShockService();
        service.OnLog += logs.Enqueue;
        service.SetCredentials(server.Url, "tok");

        // A beep at intensity 80 for 100 ms is expected to go out as type Sound with intensity 0
        // and duration 300, as checked below.
        var results = await service.SendControlRestAsync(new[] { "a", "b" }, "beep", 80, 100);

        Assert.Equal(new[] { true, false }, results);
        Assert.Equal(3, bodies.Count);
        using var first = JsonDocument.Parse(bodies.First());
        Assert.Equal("FenroDex", first.RootElement.GetProperty("customName").GetString());
        var shock = first.RootElement.GetProperty("shocks")[1];
        Assert.Equal("b", shock.GetProperty("id").GetString());
        Assert.Equal("Sound", shock.GetProperty("type").GetString());
        Assert.Equal(0, shock.GetProperty("intensity").GetInt32());
        Assert.Equal(300, shock.GetProperty("duration").GetInt32());
        // The log is expected to explain the 412 as a paused shocker and to add the server's
        // detail text.
        Assert.Contains(logs, l => l.Contains("Shocker b refused (412): a shocker is paused on OpenShock (b is paused)"));
    }

    [Fact]
    public async Task LiveControlGoesOutAsAHubInvocationAndARefusalIsLogged()
    {
        var frames = new BlockingCollection<string>();
        var refuse = new TaskCompletionSource();
        string? token = null;
        using var server = new LoopbackServer(async ctx =>
        {
            token = ctx.Request.Headers["OpenShockToken"];
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            frames.Add(await LoopbackServer.ReceiveText(ws));
            // The server answers the handshake with an empty object, then waits for the control
            // frame.
            await LoopbackServer.SendText(ws, "{}" + RS);
            frames.Add(await LoopbackServer.ReceiveText(ws));
            await refuse.Task;
            // A frame of type 3 carrying an error for invocation 1 is what the service is expected
            // to log as a refusal.
            await LoopbackServer.SendText(ws, "{\"type\":3,\"invocationId\":\"1\",\"error\":\"shocker offline\"}" + RS);
            await Task.Delay(5000);
        });
        var logs = new ConcurrentQueue<string>();
        using var service = new OpenShockService();
        service.OnLog += logs.Enqueue;

        await service.ConnectAsync(server.Url, "tok");
        Assert.True(frames.TryTake(out var handshake, 10_000));
        Assert.Equal("{\"protocol\":\"json\",\"version\":1}" + RS, handshake);
        Assert.Equal("tok", token);
        await LoopbackServer.Until(() => service.IsConnected);

        Assert.True(await service.SendControlLiveAsync(new[] { "s1" }, "shock", 140, 1000));
        Assert.True(frames.TryTake(out var control, 10_000));
        // Intensity 140 is expected to be capped at 100, with shock sent as type 1 and the
        // invocation numbered 1.
        Assert.Equal("{\"type\":1,\"target\":\"ControlV2\",\"arguments\":[[{\"id\":\"s1\",\"type\":1,\"intensity\":100,"
            + "\"duration\":1000,\"exclusive\":false}],\"FenroDex\"],\"invocationId\":\"1\"}" + RS, control);

        refuse.SetResult();
        await LoopbackServer.Until(() => logs.Any(l => l.Contains("OpenShock refused a command: shocker offline")));
        await service.DisconnectAsync();
    }
}
