/*
 * Serves a fixed results page from a loopback server and checks that BrowseAsync builds the list
 * path from its key, region and page. It also checks that each instant's name, sound URL, slug and
 * button color are parsed from the page.
 */
using FenroDex.Services;

namespace FenroDex.Tests;

public class MyInstantsClientTests
{
    private const string Page = """
        <html><body>
        <div class="instant"><div class="circle small-button-background" style="background-color:#ff0000"></div>
        <button class="small-button" onclick="play('/media/sounds/bruh.mp3', 'loader-1', 'bruh-123')"></button>
        <a href="/en/instant/bruh-123/" class="instant-link link-secondary">Bruh &amp; co</a></div>
        <div class="instant"><button class="small-button" onclick="play('/media/sounds/wow.mp3', 'loader-2', 'wow-9')"></button>
        <a href="/en/instant/wow-9/" class="instant-link">Wow</a></div>
        </body></html>
        """;

    [Fact]
    public async Task RegionListIsFetchedAndItsSoundsParsed()
    {
        string? asked = null;
        using var server = new LoopbackServer(ctx =>
        {
            asked = ctx.Request.Url!.PathAndQuery;
            return LoopbackServer.Reply(ctx, 200, Page);
        });

        // The client is pointed at the loopback server, yet the sound URL is expected under the
        // public myinstants.com host, so media links do not follow the base address.
        var (items, more) = await new MyInstantsClient(server.Url)
            .BrowseAsync(MyInstantsClient.KeyBest, "", "gb", 2);

        Assert.Equal("/en/best_of_all_time/gb/?page=2", asked);
        Assert.False(more);
        Assert.Equal(2, items.Count);
        // The &amp; entity in the link text is expected to be decoded.
        Assert.Equal("Bruh & co", items[0].Name);
        Assert.Equal("https://www.myinstants.com/media/sounds/bruh.mp3", items[0].Url);
        Assert.Equal("bruh-123", items[0].Slug);
        Assert.Equal("#ff0000", items[0].Color);
        // The second instant has no colored circle, so it is expected to get the default color.
        Assert.Equal("#64748b", items[1].Color);
    }
}
