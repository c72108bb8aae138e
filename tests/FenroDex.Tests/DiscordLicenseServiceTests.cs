/*
 * Tests DiscordLicenseService with three delegates over a dictionary: the base URL, a secret read,
 * and a secret write in which an empty value removes the key. The service reads license_token,
 * sends it as a Bearer token to /validate, and returns a verdict. That verdict's tier and error
 * depend on whether the server was reached, the status it returned, and whether the body parsed.
 */
using FenroDex.Services;

namespace FenroDex.Tests;

public class DiscordLicenseServiceTests
{
    private static DiscordLicenseService Client(string baseUrl, Dictionary<string, string> secrets) => new(
        () => baseUrl,
        key => Task.FromResult(secrets.GetValueOrDefault(key)),
        (key, value) => { if (value.Length == 0) secrets.Remove(key); else secrets[key] = value; return Task.CompletedTask; });

    [Fact]
    public async Task ValidatesTheStoredTokenAndReturnsTheServersVerdict()
    {
        string? auth = null;
        using var server = new LoopbackServer(ctx =>
        {
            auth = ctx.Request.Headers["Authorization"];
            // Only /validate answers; any other path gets a 404.
            return ctx.Request.Url!.AbsolutePath == "/validate"
                ? LoopbackServer.Reply(ctx, 200, "{\"ok\":true,\"tier\":\"elite\",\"flags\":[\"beta\"],\"username\":\"sam\",\"avatarUrl\":\"https://cdn.example/a.png\"}")
                : LoopbackServer.Reply(ctx, 404, "");
        });
        var secrets = new Dictionary<string, string> { ["license_token"] = "t0k" };
        var license = Client(server.Url + "/", secrets);

        Assert.Equal("t0k", await license.GetStoredTokenAsync());
        var r = await license.ValidateAsync();
        // Flags is taken from r itself because an array field compares by reference inside the
        // record. Its contents are checked on their own below.
        Assert.Equal(new DiscordLicenseService.LicenseResult(true, "elite", r.Flags, "sam", "https://cdn.example/a.png"), r);
        Assert.Equal(["beta"], r.Flags!);
        Assert.Equal("Bearer t0k", auth);

        await license.ClearAsync();
        Assert.Null(await license.GetStoredTokenAsync());
    }

    [Fact]
    public async Task AnUnreachableOrFailingServerGivesUnknownNeverAPaidTier()
    {
        var secrets = new Dictionary<string, string> { ["license_token"] = "t0k" };
        // A free port with nothing listening gives error network and tier unknown, never a paid
        // tier.
        var unreachable = await Client($"http://127.0.0.1:{OverlayServerTests.FreePort()}", secrets).ValidateAsync();
        Assert.Equal(("unknown", "network", false), (unreachable.Tier, unreachable.Error, unreachable.Ok));

        // A failing status wins over a body that names a tier.
        using var server = new LoopbackServer(ctx => ctx.Request.Url!.AbsolutePath == "/validate"
            ? LoopbackServer.Reply(ctx, 503, "{\"ok\":true,\"tier\":\"owner\"}")
            : LoopbackServer.Reply(ctx, 200, "<html>captive portal</html>"));
        var failing = await Client(server.Url, secrets).ValidateAsync();
        Assert.Equal(("unknown", "http_503"), (failing.Tier, failing.Error));
        // With the /other base the request misses /validate and gets the 200 HTML page, so the
        // body fails to parse as JSON.
        var garbled = await Client(server.Url + "/other", secrets).ValidateAsync();
        Assert.Equal(("unknown", "bad_json"), (garbled.Tier, garbled.Error));
    }

    [Fact]
    public async Task ARevokedTokenIsAVerdictAndNoTokenSendsNothing()
    {
        int calls = 0;
        using var server = new LoopbackServer(ctx =>
        {
            Interlocked.Increment(ref calls);
            return LoopbackServer.Reply(ctx, 401, "{\"ok\":false,\"error\":\"revoked\"}");
        });
        var secrets = new Dictionary<string, string> { ["license_token"] = "t0k" };
        var revoked = await Client(server.Url, secrets).ValidateAsync();
        // A 401 with error revoked is a real verdict: tier none rather than unknown.
        Assert.Equal(("none", "revoked"), (revoked.Tier, revoked.Error));

        secrets.Clear();
        // With no stored token the result is not_linked and no request is made, so calls stays at
        // 1.
        var unlinked = await Client(server.Url, secrets).ValidateAsync();
        Assert.Equal(("none", "not_linked"), (unlinked.Tier, unlinked.Error));
        Assert.Equal(1, calls);
    }
}
