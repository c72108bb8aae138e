/*
 * Checks the exposure ledger against a 60-second shock-time limit and a per-round budget. The
 * helper builds shock requests against one shared ledger, so each reservation and recorded gift
 * counts against the later calls.
 */
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.Tests;

public class TensExposureLedgerTests
{
    [Fact]
    public void LedgerTrimsToWhatIsLeftThenRefusesPastTheBudget()
    {
        var ledger = new ExposureLedger();
        var limits = new ExposureLimits { ShockSecondsPer60s = 5 };
        // Shock seconds and device seconds are set to the same value, so one call spends both the
        // 60-second shock allowance and the round's device time.
        ExposureReserveResult Shock(double seconds, long now, RoundExposureBudget? round = null) => ledger.TryReserve(new ExposureReserveRequest
        {
            Kind = ExposureKind.Shock, Intensity = 40, ShockSeconds = seconds, DeviceSeconds = seconds,
            ShockLike = true, Limits = limits, Budget = round, NowMs = now,
        });

        ledger.Record("gift", ExposureKind.Shock, 40, 4, nowMs: 0);
        // The gift recorded 4 of the 5 allowed seconds, so a request for 3 is cut down to the
        // remaining 1.0 instead of refused.
        var trimmed = Shock(3, 1_000);
        Assert.Equal((true, true, 1.0), (trimmed.Ok, trimmed.Trimmed, trimmed.GrantedShockSeconds));
        Assert.Equal("60-second shock-time limit", Shock(1, 1_000).HeldReason);
        // At 62 s both the gift at 0 and the 1-second grant at 1 s are more than 60 s old, so the
        // window has room again.
        Assert.True(Shock(1, 62_000).Ok);

        // A TENS pass spends the round's device time; one that never ran gives it back.
        var round = new RoundExposureBudget { MaxShocks = 5, MaxShockSeconds = 10, MaxDeviceSeconds = 2 };
        var tens = ledger.TryReserve(new ExposureReserveRequest { Kind = ExposureKind.Tens, Intensity = 4, DeviceSeconds = 2, Budget = round, Limits = limits, NowMs = 200_000 });
        Assert.True(tens.Ok);
        Assert.Equal("Round limit: device time", Shock(0.5, 200_000, round).HeldReason);
        ledger.Settle(tens.Reservation!);
        Assert.True(Shock(0.5, 200_000, round).Ok);
    }
}
