/*
 * Checks that StatsService keeps lifetime totals in lifetime-stats.json and starts from zero when
 * that file cannot be read.
 */
using FenroDex.Services;

namespace FenroDex.Tests;

[Collection("AppData")]
public class StatsServiceTests
{
    [Fact]
    public void LifetimeStatsAreSavedAndReloaded()
    {
        using var scope = new AppDataScope();
        // Disposing this first service saves what it recorded.
        using (var stats = new StatsService())
        {
            stats.Load();
            stats.RecordAction("Shock", 40, 2.5);
            stats.RecordAction("vibrate", 90, 1);
            stats.RecordGift("Rose", 3);
        }

        using var reloaded = new StatsService();
        reloaded.Load();
        var s = reloaded.Snapshot();
        Assert.Equal(1, s.TotalShocks);
        Assert.Equal(1, s.TotalVibrates);
        // Action names are counted regardless of case. Only the shock sets the highest shock
        // intensity, while both lengths add up to 2.5 + 1 = 3.5 s.
        Assert.Equal(40, s.HighestShockIntensity);
        Assert.Equal(3.5, s.TotalActionSeconds);
        Assert.Equal(3, s.GiftCounts["Rose"]);
    }

    [Fact]
    public void CorruptFileStartsFresh()
    {
        using var scope = new AppDataScope();
        Directory.CreateDirectory(Path.Combine(scope.Root, "FenroDex"));
        File.WriteAllText(Path.Combine(scope.Root, "FenroDex", "lifetime-stats.json"), "{not json");
        using var stats = new StatsService();
        stats.Load();
        Assert.Equal(0, stats.Snapshot().TotalShocks);
    }
}
