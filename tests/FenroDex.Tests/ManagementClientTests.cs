/*
 * Checks that ManagementClient, once attached to a BattleLinkClient, posts a send action with the
 * partner command's kind and data to the link's endpoint. After Attach(null), TryGetAsync is
 * expected to give no client.
 */
using System.Text.Json;
using FenroDex.Services;
using FenroDex.Services.BattleTwists;

namespace FenroDex.Tests;

public class ManagementClientTests
{
    [Fact]
    public async Task SendsAPartnerCommandOverTheAttachedLinkAndNothingOnceDetached()
    {
        JsonElement? sent = null;
        using var server = new LoopbackServer(async ctx =>
        {
            sent = JsonDocument.Parse(await LoopbackServer.ReadBody(ctx)).RootElement.Clone();
            await LoopbackServer.Reply(ctx, 200, "{\"ok\":true}");
        });
        using var link = new BattleLinkClient("dev1", "s3cret", server.Url + "/api.php");

        ManagementClient.Attach(link);
        var mgmt = await ManagementClient.TryGetAsync();
        // The posted data is expected to carry 7, 4.5, crossfire, 3 and 2 as intensity, duration,
        // twist, count and program.
        Assert.True(mgmt!.SendToPartner("tens", 7, 4.5, "Crossfire", "crossfire", 3, 2, 1));
        Assert.Equal(("send", "tens"), (sent!.Value.GetProperty("action").GetString(), sent.Value.GetProperty("kind").GetString()));
        var data = sent.Value.GetProperty("data");
        Assert.Equal((7, 4.5, "crossfire", 3, 2), (data.GetProperty("intensity").GetInt32(), data.GetProperty("duration").GetDouble(),
            data.GetProperty("twist").GetString(), data.GetProperty("count").GetInt32(), data.GetProperty("program").GetInt32()));

        ManagementClient.Attach(null);
        Assert.Null(await ManagementClient.TryGetAsync());
    }
}
