using FenroDex.Services;

namespace FenroDex.Tests;

public class TtsTests
{
    private static TtsRules Rules(bool subscribersOnly = false) =>
        new(true, true, "!tts", 0, subscribersOnly, false, false, 200, true, false, true);

    [Fact]
    public void PrefixedChatLineIsSpokenWithoutItsLinkAndRepeats()
    {
        // The prefix is removed, spaces are collapsed, the link is dropped and "woooooow" is cut
        // to three o's.
        var request = new TtsRequest("ann", "!tts hello    www.spam.com woooooow", 0, false, false);

        var decision = TtsAccessRules.Evaluate(request, Rules(), null);

        Assert.True(decision.Allowed);
        Assert.Equal("hello wooow", decision.Text);
    }

    [Fact]
    public void SubscribersOnlyRefusesANonSubscriberAndSaysWhy()
    {
        var request = new TtsRequest("bob", "!tts hi", 0, false, false);

        var decision = TtsAccessRules.Evaluate(request, Rules(subscribersOnly: true), null);

        Assert.False(decision.Allowed);
        Assert.Equal(TtsDenyReason.NotSubscriber, decision.Reason);
        // Explain puts in the name it is given, as it is.
        Assert.Equal("@bob isn't a subscriber.", decision.Explain("@bob"));
    }

    [Fact]
    public async Task QueuedJobIsSynthesisedByTheApiAndPlayed()
    {
        byte[] audio = { 0x49, 0x44, 0x33, 1, 2, 3 };
        string? path = null, key = null, body = null;
        // The handler captures the request so it can be checked once playback has happened.
        using var server = new LoopbackServer(async ctx =>
        {
            path = ctx.Request.Url!.AbsolutePath;
            key = ctx.Request.Headers["xi-api-key"];
            body = await LoopbackServer.ReadBody(ctx);
            await ctx.Response.OutputStream.WriteAsync(audio);
        });
        // The base ends in "/v1/" so that the voice path is added beneath it.
        using var api = new ElevenLabsClient(server.Url + "/v1/");
        var played = new TaskCompletionSource<byte[]>();
        using var tts = new TtsService(api, _ => { }, (file, _, _) =>
        {
            // The player gets a file path. Reading the bytes back proves the API reply reached the
            // file unchanged.
            played.TrySetResult(File.ReadAllBytes(file));
            return Task.CompletedTask;
        }) { ApiKey = "key-1" };

        tts.TryEnqueue(new TtsJob("ann", "hello there", "voice-1", "Rachel"));

        // The 10-second wait makes a stalled queue fail rather than hang.
        Assert.Equal(audio, await played.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("/v1/text-to-speech/voice-1", path);
        // ApiKey is sent in the xi-api-key header.
        Assert.Equal("key-1", key);
        Assert.Contains("\"text\":\"hello there\"", body);
    }

    [Fact]
    public async Task ApiRefusalIsReportedForTheJob()
    {
        using var server = new LoopbackServer(ctx =>
            LoopbackServer.Reply(ctx, 422, "{\"detail\":{\"message\":\"text is too long\"}}"));
        using var api = new ElevenLabsClient(server.Url + "/v1/");
        var spoken = new TaskCompletionSource<ElevenLabsResult>();
        using var tts = new TtsService(api, _ => { }, (_, _, _) => Task.CompletedTask) { ApiKey = "key-1" };
        tts.Spoken += (_, result) => spoken.TrySetResult(result);

        tts.TryEnqueue(new TtsJob("ann", "hello", "voice-1", "Rachel"));

        var outcome = await spoken.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(outcome.Ok);
        // The reported message joins the status code with the reply's detail.message.
        Assert.Equal("ElevenLabs rejected the request (422). text is too long", outcome.Message);
    }
}
