/*
 * Checks TryRedeem on a monthly group with two uses per period. Non-members are refused, and names
 * match regardless of a leading @ or letter case. The third use in March hits the limit, and April
 * 1 opens a new period.
 */
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.Tests;

public class FanbaseServiceTests
{
    [Fact]
    public void RewardIsRedeemedUntilThePeriodsUsesAreSpent()
    {
        var group = new FanbaseGroup { Name = "VIPs", Command = "vip", RedemptionsPerPeriod = 2, ResetPeriod = FanbaseResetPeriod.Monthly };
        group.Members.Add(new FanbaseMember { Username = "Ann" });
        using var fanbase = new FanbaseService();
        var march = new DateTime(2025, 3, 10, 20, 0, 0);

        Assert.Equal(FanbaseRedeemOutcome.NotAMember, fanbase.TryRedeem(group, "", "bob", "Bob", march).Outcome);
        Assert.True(fanbase.TryRedeem(group, "", "@ann", "Ann", march).Granted);
        Assert.True(fanbase.TryRedeem(group, "", "ann", "Ann", march.AddDays(5)).Granted);
        var spent = fanbase.TryRedeem(group, "", "ann", "Ann", march.AddDays(6));
        Assert.Equal(FanbaseRedeemOutcome.LimitReached, spent.Outcome);
        Assert.Equal("@ann has used all 2 of their VIPs perks per month.", spent.Message);
        Assert.True(fanbase.TryRedeem(group, "", "ann", "Ann", new DateTime(2025, 4, 1)).Granted);
        // Only the three granted uses count toward the lifetime total, not the refused one.
        Assert.Equal(3, group.Members[0].LifetimeRedemptions);
    }
}
