/*
 * Checks the card that TimedEventFeed.Describe builds for a timed event: scene, wheel number,
 * mode, counts and the generated feed text.
 */
using FenroDex.Models;

namespace FenroDex.Tests;

public class TimedEventFeedTests
{
    [Fact]
    public void WheelEventCardNamesTheWheelAndTheCap()
    {
        // MaxTriggersPerWindow becomes both the card's Count and the "max 10 spins" limit line.
        var cfg = new TimedEventConfig { Kind = TimedEventConfig.KindWheelUnlock, DisplayName = "Open Season", TriggerGiftName = "Rose", WheelSlot = 2, MaxTriggersPerWindow = 10 };

        var card = TimedEventFeed.Describe(cfg);

        Assert.Equal(("wheel", 2, "spins", 10), (card.Scene, card.Wheel, card.Mode, card.Count));
        Assert.Equal("Send Rose to spin wheel 2", card.Feed);
        Assert.Equal("max 10 spins this window", card.UnderLimit);
        // The display name is upper-cased for the title.
        Assert.Equal("OPEN SEASON", card.Title);
    }

    [Fact]
    public void ShockEventGuaranteesOnlyAFixedStrength()
    {
        // Random intensity uses only the min and max range, so no single strength can be promised.
        var random = new TimedEventConfig { Kind = TimedEventConfig.KindShockBurst, RandomIntensity = true, MinIntensity = 30, MaxIntensity = 80 };
        var fixedOne = new TimedEventConfig { Kind = TimedEventConfig.KindShockBurst, RandomIntensity = false, FixedIntensity = 25, TriggerGiftName = "Donut" };

        var r = TimedEventFeed.Describe(random);
        var f = TimedEventFeed.Describe(fixedOne);

        // A shock event has no wheel, so Wheel is 0. No trigger cap is set here, so the limit line
        // reads "no limit on hits".
        Assert.Equal(("shock", 0, "hits", "30–80%", "no limit on hits"), (r.Scene, r.Wheel, r.Mode, r.WinWedge, r.UnderLimit));
        Assert.Null(r.Guaranteed);
        // With a fixed strength, the gift name and the percentage make up the guaranteed line.
        Assert.Equal("Every Donut = 25% shock", f.Guaranteed);
    }
}
