/*
 * Runs a real TikFinityServerService on a free local port and talks to it over HTTP. The server
 * gets two callbacks: one lists the actions and one runs an action by id. Each request carries an
 * Origin header, and the server checks it against AllowedOrigins before it lists or runs anything.
 */
using System.Net;
using System.Net.Http.Json;
using FenroDex.Services;

namespace FenroDex.Tests;

public class TikFinityServerServiceTests
{
    private const string TikFinity = "https://tikfinity.zerody.one";

    /// <summary>
    /// Returns the server, a client aimed at its port, and the list of every run the exec callback
    /// received, so tests can assert on what ran.
    /// </summary>
    private static (TikFinityServerService Server, HttpClient Http, List<(string Id, TikFinityServerService.ExecContext Ctx)> Runs) Start()
    {
        var runs = new List<(string, TikFinityServerService.ExecContext)>();
        // Only "a1" counts as existing; any other id is still recorded, but its result is a
        // failure with a message.
        var server = new TikFinityServerService(
            () => [new TikFinityServerService.ActionInfo("a1", "Zap")],
            (id, ctx) =>
            {
                runs.Add((id, ctx));
                return id == "a1" ? new TikFinityServerService.ExecResult(true) : new TikFinityServerService.ExecResult(false, "Action no longer exists in FenroDex.");
            })
        { AllowedOrigins = [TikFinity] };
        // If Start fails, the assertion message shows the server's LastError.
        int port = OverlayServerTests.FreePort();
        server.Start(port);
        Assert.True(server.IsRunning, server.LastError);
        return (server, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") }, runs);
    }

    /// <summary>
    /// The body is sent as JSON only when one is given, so GET requests carry no content.
    /// </summary>
    private static HttpRequestMessage Request(HttpMethod method, string path, string origin, object? body = null)
    {
        var req = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        req.Headers.Add("Origin", origin);
        return req;
    }

    [Fact]
    public async Task ListsTheActionsAndRunsOneForAnAllowedOrigin()
    {
        var (server, http, runs) = Start();
        using (server) using (http)
        {
            var list = await http.SendAsync(Request(HttpMethod.Get, "actions", TikFinity));
            // An allowed origin is echoed back in the CORS header exactly as it was sent.
            Assert.Equal(TikFinity, list.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("{\"actions\":[{\"id\":\"a1\",\"name\":\"Zap\"}]}", await list.Content.ReadAsStringAsync());

            var run = await http.SendAsync(Request(HttpMethod.Post, "exec", TikFinity, new { actionId = "a1", username = "bob", coins = 5 }));
            Assert.Equal(HttpStatusCode.OK, run.StatusCode);
            // The JSON fields reach the callback as an ExecContext carrying the user name and the
            // coin count.
            Assert.Equal(("a1", new TikFinityServerService.ExecContext("bob", 5)), Assert.Single(runs));

            // An action that fails to run is returned as 409 Conflict, and its message appears in
            // the response body.
            var gone = await http.SendAsync(Request(HttpMethod.Post, "exec", TikFinity, new { actionId = "old" }));
            Assert.Equal(HttpStatusCode.Conflict, gone.StatusCode);
            Assert.Contains("no longer exists", await gone.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task RefusesAnOriginNotAllowedAndKeepsItForTheAllowList()
    {
        var (server, http, runs) = Start();
        using (server) using (http)
        {
            var run = await http.SendAsync(Request(HttpMethod.Post, "exec", "https://evil.example/", new { actionId = "a1" }));
            Assert.Equal(HttpStatusCode.Forbidden, run.StatusCode);
            Assert.Empty(runs);
            // The refused origin is kept with the trailing slash removed, so it can be added to
            // the allow list as the browser sends it.
            Assert.Equal("https://evil.example", server.LastSeenOrigin);

            var list = await http.SendAsync(Request(HttpMethod.Get, "actions", "https://evil.example"));
            Assert.Equal(HttpStatusCode.Forbidden, list.StatusCode);
            // The refused listing must not leak the action names.
            Assert.DoesNotContain("Zap", await list.Content.ReadAsStringAsync());
        }
    }
}
