/*
 * Checks the wheel style config: a JSON round trip followed by CopyFrom into a live instance,
 * which side counts toward UsesSale, and how spin-wheel segment kinds map to wheel targets.
 */
using System.Text.Json;
using FenroDex.Models;
using Xunit;

namespace FenroDex.Tests;

public class WheelStyleConfigTests
{
    [Fact]
    public void SavedStyle_ComesBackIntoTheLiveStyle_WithItsSplitParts_ButNotTheRunningSale()
    {
        // SaleMinutes of 0 is what makes SaleIsUnlimited true below.
        var saved = new WheelStyleConfig { IsGameShow = true, SidesMatch = false, SaleMinutes = 0 };
        saved.Jackpot.Prize = "wheel";
        saved.Jackpot.TargetWheel = 3;
        saved.RightSide.Prize = "sale";
        saved.SplitSides.Intensity = 40;
        // A sale that is still running at save time must not come back as running in the live
        // style.
        saved.SaleEndsUtc = DateTime.UtcNow.AddMinutes(5);

        var loaded = JsonSerializer.Deserialize<WheelStyleConfig>(JsonSerializer.Serialize(saved))!;
        var live = new WheelStyleConfig();
        // The part objects are captured before CopyFrom so the test can prove that they are filled
        // in place and not replaced.
        var parts = (live.Jackpot, live.SplitSides);
        live.CopyFrom(loaded);

        Assert.Same(parts.Jackpot, live.Jackpot);
        Assert.Same(parts.SplitSides, live.SplitSides);
        Assert.Equal((3, 40), (live.Jackpot.TargetWheel, live.SplitSides.Intensity));
        Assert.True(live.IsGameShow && live.UsesSale && live.SaleIsUnlimited);
        Assert.False(live.IsSaleOn);
    }

    [Fact]
    public void UsesSale_CountsTheRightSideOnlyWhenTheSidesDiffer()
    {
        var style = new WheelStyleConfig();
        style.RightSide.Prize = "sale";
        // SidesMatch is true by default, and then the right side's prize does not count.
        Assert.False(style.UsesSale);
        style.SidesMatch = false;
        Assert.True(style.UsesSale);
    }

    [Fact]
    public void SpinWheelSegment_TargetsTheWheelItsKindWasMadeFor()
    {
        foreach (var id in new[] { 1, 2, 5 })
        {
            // Only wheel 5 also sets SpinWheelId; for wheels 1 and 2 the target must come from the
            // kind alone.
            var seg = new WheelSegment { Kind = WheelSegment.SpinWheelKindFor(id), SpinWheelId = id == 5 ? 5 : 0 };
            Assert.True(WheelSegment.IsSpinWheel(seg.Kind));
            Assert.Equal(id, seg.SpinWheelTarget);
        }
    }
}
