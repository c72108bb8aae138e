/*
 * Covers the announcement template renderer, the default rule set it is used with, and the check
 * for local gift image files that no longer exist.
 */
using FenroDex.Models;
using FenroDex.Services;
using Xunit;

namespace FenroDex.Tests;

public class TikTokAnnouncementTests
{
    [Fact]
    public void Render_FillsThePlaceholders_AndClosesUpTheOnesWithNoValue()
    {
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["user"] = "ana", ["count"] = "7", ["detail"] = "hits", ["action"] = null,
        };

        // A null value removes its placeholder along with one of the spaces around it, so "ana
        // {action} and" becomes "ana and".
        Assert.Equal("🔥 ana and chat: 7 hits!", TikTokAnnouncement.Render("🔥 {user} {action} and chat: {count} {detail}!", values));
        // A template made only of whitespace renders as an empty string.
        Assert.Equal(string.Empty, TikTokAnnouncement.Render("  ", values));
    }

    [Fact]
    public void Defaults_GiveEveryKindARule_WhoseTemplateRendersSomething()
    {
        var rules = TikTokAnnouncement.CreateDefaults();

        // Counting distinct kinds against the enum means every kind needs at least one rule, and
        // duplicate rules for a kind still pass.
        Assert.Equal(Enum.GetValues<TikTokAnnounceKind>().Length, rules.Select(r => r.Kind).Distinct().Count());
        Assert.All(rules, r => Assert.NotEmpty(TikTokAnnouncement.Render(r.Template,
            new Dictionary<string, string?> { ["user"] = "ana", ["detail"] = "x" })));
    }

    [Fact]
    public void ALocalGiftImage_IsDeadOnlyOnceItsFileIsGone()
    {
        // A GUID file name keeps parallel test runs from colliding on the temp file.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(path, new byte[] { 1 });
        string url = new Uri(path).AbsoluteUri;

        Assert.False(GiftImagePaths.IsDeadLocal(url));
        File.Delete(path);
        Assert.True(GiftImagePaths.IsDeadLocal(url));
    }
}
