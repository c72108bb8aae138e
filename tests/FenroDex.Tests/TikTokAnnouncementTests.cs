using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.Tests;

public class TikTokAnnouncementTests
{
    [Fact]
    public void DefaultGiftShockRuleRendersTheEvent()
    {
        var rule = TikTokAnnouncement.CreateDefaults().Single(r => r.Kind == TikTokAnnounceKind.GiftShock);
        var text = TikTokAnnouncement.Render(rule.Template, new Dictionary<string, string?>
        {
            ["user"] = "ann", ["gift"] = "Rose", ["action"] = "Shock", ["intensity"] = "40", ["duration"] = "2",
        });

        Assert.True(rule.IsEnabled);
        Assert.Equal("⚡ ann sent Rose: Shock 40% for 2s!", text);
        Assert.Equal(Enum.GetValues<TikTokAnnounceKind>().Length, TikTokAnnouncement.CreateDefaults().Count());
    }

    [Fact]
    public void NullValuesVanishUnknownPlaceholdersStayAndBlankTemplatesRenderEmpty()
    {
        var values = new Dictionary<string, string?> { ["user"] = null, ["detail"] = "BANG" };

        Assert.Equal("BANG by {who}", TikTokAnnouncement.Render("{user}  {detail} by {who}", values));
        Assert.Equal(string.Empty, TikTokAnnouncement.Render("  ", values));
    }
}
