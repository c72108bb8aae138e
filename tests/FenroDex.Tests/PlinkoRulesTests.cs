/*
 * Checks the Plinko rules without a runner or clock. PlinkoOdds turns the Classic preset's
 * binomial slot weights into summary chances, and PlinkoPlanner builds seeded paths and timing for
 * a round. DeviceSafetyGate decides what a landed effect may send, and at what capped strength.
 * The gate test uses one gate and ledger across all its calls, so the shock it admits at 10,000 ms
 * sets up the gap refusal that follows.
 */
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.Plinko;

namespace FenroDex.Tests;

public class PlinkoRulesTests
{
    // Classic, 10 rows: gates 0/10 jackpot, 1/9 shock 40% 3 s, 2/8 shock 30% 2 s, 3/7 shock 20% 1.5 s,
    // 4/6 vibrate, 5 beep. Binomial weights over 1024: 1, 10, 45, 120, 210, 252.
    private static readonly PlinkoPreset Classic = PlinkoDefaults.Classic();
    /// <summary>
    /// These caps are 25 percent and 1.0 second. Every Classic shock is longer than the seconds
    /// cap, and the 40% and 30% gates are above the intensity cap.
    /// </summary>
    private static readonly PlinkoCaps Caps = new(25, 1.0);

    [Fact]
    public void OddsSummaryWeighsEachSlotAndCountsShocksAtTheCappedStrength()
    {
        var s = PlinkoOdds.Summarise(Classic, Caps, "standard");
        // The shock gates 1-3 and 7-9 weigh 2 × (10 + 45 + 120) = 350 of 1024.
        Assert.Equal(350 / 1024.0, s.ShockChance, 9);
        // Intensity is averaged after capping. The 40% and 30% shocks drop to 25 and the 20% shock
        // stays, so the mean is (250 + 1125 + 2400) / 175 ≈ 21.57.
        Assert.Equal((10 * 25 + 45 * 25 + 120 * 20) / 175.0, s.MeanIntensity, 9);
        // Each shock length (3, 2 and 1.5 s) is cut to the 1.0 s cap, so the mean is exactly 1.0.
        Assert.Equal(1.0, s.MeanSeconds, 9);
        Assert.Equal(2 / 1024.0, s.JackpotChance, 9);
        // A random-prize jackpot is not known to touch a device until its round draws the prize.
        Assert.Equal(1 - 2 / 1024.0, s.DeviceChance, 9);
        Assert.Equal("1 in 512", PlinkoOdds.OneIn(s.JackpotChance));
        // Slot 1 resolves to the 40%, 3 s shock and is described at its capped strength.
        Assert.Equal("Shock 25% · 1.0s", PlinkoOutcomes.FiresAs(PlinkoOutcomes.Resolve(Classic, 1, "standard"), Caps));

        // Gold is lucky: its jackpot odds are multiplied, the rest shrink so the board still sums to one.
        var gold = Enumerable.Range(0, 11).Select(k => PlinkoOdds.SlotProbability(Classic, k, "gold")).ToArray();
        Assert.Equal(1.0, gold.Sum(), 9);
        // Both jackpot gates together rise from 2/1024 to 8/1024.
        Assert.Equal(4 * 2 / 1024.0, gold[0] + gold[10], 9);
        Assert.Equal(4 * 2 / 1024.0, PlinkoOdds.Summarise(Classic, Caps, "gold").JackpotChance, 9);
    }

    /// <summary>
    /// Seed 42 and T0 1000 make the plan repeatable, and every plan built here is dry.
    /// </summary>
    private static PlinkoPlan Plan(List<string> types, int forceSlot = -1) => PlinkoPlanner.Plan(new PlinkoPlanInput
    {
        Preset = Classic, Caps = Caps, Types = types, ForceSlot = forceSlot, Rng = new PlinkoRng(42), T0 = 1000, Dry = true
    });

    [Fact]
    public void PlannedPathsLandOnTheirSlotAndASparkSplitsOffATwin()
    {
        var rng = new PlinkoRng(3);
        // A path with k rightward steps over 10 rows ends in slot k, for every k from 0 to 10.
        for (int k = 0; k <= 10; k++) Assert.Equal(k, PlinkoPlanner.SlotOf(PlinkoPlanner.PathWithRights(rng, 10, k)));

        var plan = Plan(new() { "standard", "spark" }, forceSlot: 3);
        var main = plan.Balls.Where(b => !b.IsTwin).ToList();
        Assert.All(main, b => Assert.Equal(3, PlinkoPlanner.SlotOf(b.Path)));
        // Forcing slot 3 steers only the main balls; the twin's slot only has to match its own
        // path.
        Assert.All(plan.Balls, b => Assert.Equal(b.Slot, PlinkoPlanner.SlotOf(b.Path)));
        var twin = Assert.Single(plan.Balls, b => b.IsTwin);
        var spark = main[1];
        // The twin copies the spark's path up to its split row and takes the other direction at
        // that row.
        Assert.Equal(spark.Path.Take(twin.SplitRow), twin.Path.Take(twin.SplitRow));
        Assert.NotEqual(spark.Path[twin.SplitRow], twin.Path[twin.SplitRow]);
        Assert.Equal(spark.ReleaseAt, twin.ReleaseAt);
        Assert.True(main[0].LandAt < spark.LandAt);
    }

    [Fact]
    public void ARoundTooBigForNormalPaceSpeedsUpToLandWithinItsBudget()
    {
        Assert.Equal("normal", Plan(new() { "standard", "standard" }).Tier);
        // Forty balls do not fit the budget at normal pace, so the planner picks a faster tier
        // instead of dropping balls.
        var big = Plan(Enumerable.Repeat("standard", 40).ToList());
        Assert.NotEqual("normal", big.Tier);
        Assert.InRange(big.LastLandRel, 1, big.BudgetMs);
        Assert.Equal(40, big.Balls.Count);
    }

    [Fact]
    public void SafetyGateDeniesWhatMustNotBeSentAndCapsTheRest()
    {
        var gate = new DeviceSafetyGate(new ExposureLedger());
        // The defaults describe a shock that passes every check: it arrives exactly at its land
        // time and asks for 50%/2 s. That is above the 30%/1.5 s caps, so an admitted shock comes
        // back capped.
        PlinkoGateDecision Admit(long now = 10_000, bool cancelled = false, bool paused = false, bool allowed = true,
            bool daily = false, bool rage = false, long rest = long.MinValue, ExposureLimits? limits = null,
            RoundExposureBudget? budget = null, GateEffectKind kind = GateEffectKind.Shock, int pulses = 5)
            => gate.AdmitPlinko(new PlinkoGateRequest
            {
                Kind = kind, AskedIntensity = 50, AskedSeconds = 2, RagePeak = 80, RagePulses = pulses,
                NowMs = now, LandAtMs = 10_000, LatenessLimitMs = 4000, Cancelled = cancelled, Paused = paused,
                Allowed = allowed, DailyLimited = daily, ExternalRageActive = rage, RestUntilMs = rest,
                Limits = limits ?? new ExposureLimits(), Budget = budget, CapIntensity = 30, CapSeconds = 1.5
            });

        Assert.Equal(GateOutcome.Cancelled, Admit(cancelled: true).Outcome);
        Assert.Equal("Triggers are disabled", Admit(paused: true).Reason);
        Assert.Equal(GateOutcome.Cancelled, Admit(allowed: false).Outcome);
        // 15,000 ms is 5,000 ms past the 10,000 land time, which is beyond the 4,000 ms lateness
        // limit.
        Assert.Equal(GateOutcome.Late, Admit(now: 15_000).Outcome);
        Assert.Equal(GateOutcome.Held, Admit(daily: true).Outcome);
        Assert.Equal(GateOutcome.Wait, Admit(rage: true).Outcome);
        Assert.Equal(GateOutcome.Wait, Admit(rest: 20_000).Outcome);
        Assert.Equal("Round limit: 0 shocks", Admit(budget: new RoundExposureBudget { MaxShocks = 0 }).Reason);
        // The capped 1.5 s shock on its own exceeds 0.2 s of shock time per 60 s.
        Assert.Equal("60-second shock-time limit", Admit(limits: new ExposureLimits { ShockSecondsPer60s = 0.2 }).Reason);
        Assert.Equal(GateOutcome.Held, Admit(kind: GateEffectKind.Rage, pulses: 0).Outcome);
        // None of the refused requests were written to the ledger.
        Assert.Equal(0, gate.Ledger.Count);

        var ok = Admit();
        Assert.Equal((GateOutcome.Admit, 30, 1500, true), (ok.Outcome, ok.Intensity, ok.DurationMs, ok.Capped));
        // This shock comes 1,600 ms after the one admitted at 10,000 and is refused for the gap.
        // The vibrate at 12,000 is not held to that gap.
        Assert.Equal("Gap between shocks", Admit(now: 11_600).Reason);
        Assert.Equal(GateOutcome.Admit, Admit(now: 12_000, kind: GateEffectKind.Vibrate).Outcome);
    }
}
