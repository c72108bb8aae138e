/*
 * Connects PiShockWebSocketService to a loopback WebSocket server set as its broker. It checks the
 * connection query, the JSON PUBLISH message built for one operation, and that an error reply from
 * the broker is logged.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using FenroDex.Services;

namespace FenroDex.Tests;

public class PiShockWebSocketServiceTests
{
    [Fact]
    public async Task PublishesTheOperationAndSurfacesABrokerError()
    {
        var published = new TaskCompletionSource<string>();
        var done = new TaskCompletionSource();
        string? query = null;
        using var server = new LoopbackServer(async ctx =>
        {
            query = ctx.Request.Url!.Query;
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            published.SetResult(await LoopbackServer.ReceiveText(ws));
            await LoopbackServer.SendText(ws, "{\"IsError\":true,\"Message\":\"Shocker is paused\"}");
            await done.Task;
        });
        var logs = new ConcurrentQueue<string>();
        using var service = new PiShockWebSocketService { BrokerUrl = server.Url.Replace("http", "ws") + "/v2" };
        service.OnLog += logs.Enqueue;

        await service.ConnectAsync("fen ro", "k&y", 42);
        Assert.True(service.IsConnected);
        // The username and API key are URL-encoded in the query, so the space and the ampersand
        // arrive escaped.
        Assert.Equal("?Username=fen%20ro&ApiKey=k%26y", query);

        // The first argument 7 gives target c7-ops, and the body carries shocker 99, mode s for
        // Shock, intensity 30, duration 500, and the 42 given to ConnectAsync under l.u.
        Assert.True(await service.SendOperationAsync(7, 99, "Shock", 30, 500));
        using var doc = JsonDocument.Parse(await published.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        var root = doc.RootElement;
        Assert.Equal("PUBLISH", root.GetProperty("Operation").GetString());
        var publish = Assert.Single(root.GetProperty("Publishes").EnumerateArray());
        Assert.Equal("c7-ops", publish.GetProperty("Target").GetString());
        var body = publish.GetProperty("Body");
        Assert.Equal(99, body.GetProperty("id").GetInt32());
        Assert.Equal("s", body.GetProperty("m").GetString());
        Assert.Equal(30, body.GetProperty("i").GetInt32());
        Assert.Equal(500, body.GetProperty("d").GetInt32());
        Assert.Equal(42, body.GetProperty("l").GetProperty("u").GetInt32());

        await LoopbackServer.Until(() => logs.Any(l => l.Contains("Broker error: Shocker is paused")));
        done.SetResult();
        await service.DisconnectAsync();
    }
}
