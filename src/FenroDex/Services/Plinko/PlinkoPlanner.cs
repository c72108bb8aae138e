using FenroDex.Models;

namespace FenroDex.Services.Plinko;

/// <summary>
/// Builds a round of balls. Every path is drawn and every device cost is predicted before any
/// timing is worked out, so the schedule can make room for the device.
/// </summary>
public static class PlinkoPlanner
{
    /// <summary>Fair path: each row is a coin flip, so the landing slot follows a binomial distribution.</summary>
    public static int[] FairPath(PlinkoRng rng, int rows)
    {
        var p = new int[rows];
        // Each 1 is a step right, so the landing slot is the count of ones, from 0 to rows.
        for (int i = 0; i < rows; i++) p[i] = rng.NextBit();
        return p;
    }

    /// <summary>Path with exactly k rights (landing exactly at slot k): k rights are placed and then shuffled at random,
    /// so the route looks random while the final slot is fixed.</summary>
    public static int[] PathWithRights(PlinkoRng rng, int rows, int k)
    {
        // k must lie in 0..rows; a k above rows writes past the end of the array.
        var p = new int[rows];
        for (int i = 0; i < k; i++) p[i] = 1;
        // Fisher-Yates over the whole path to shuffle the arrangement without changing the sum.
        for (int i = rows - 1; i > 0; i--)
        {
            // j covers 0..i inclusive, which makes every arrangement of the k ones equally likely.
            int j = rng.NextInt(i + 1);
            (p[i], p[j]) = (p[j], p[i]);
        }
        return p;
    }

    public static int SlotOf(int[] path) => path.Sum();

    /// <summary>Draw the path of a ball. Fair type → binomial path. Otherwise the type's jackpot chance decides whether it lands
    /// in the jackpot band or outside it, and a slot on that side is picked proportionally to its binomial weight.
    /// The path lands EXACTLY on the chosen slot (see <see cref="PathWithRights"/>).</summary>
    public static int[] DrawPath(PlinkoRng rng, PlinkoPreset p, string type)
    {
        int rows = p.Rows;
        var jp = PlinkoOdds.JackpotSlots(p);
        if (PlinkoOdds.IsFair(p, type))
            return FairPath(rng, rows);
        var binom = PlinkoOdds.Binomial(rows);
        // The side of the band is settled first, so the jackpot chance holds no matter how the
        // band's binomial weight compares.
        bool inBand = rng.NextDouble() < PlinkoOdds.JackpotChance(p, type);
        long total = 0;
        // Example: rows 4 gives weights 1,4,6,4,1. If the band is slots 0 and 4 and inBand is
        // true, total is 2.
        for (int k = 0; k <= rows; k++) if (jp[k] == inBand) total += binom[k];
        // This happens when the band covers every slot or none of them.
        if (total == 0) return FairPath(rng, rows); // safety: no slot on that side of the band.
        // NextDouble is below 1, so r lies in 0..total-1 and the loop below always picks a slot.
        // With total 2, r 0 picks slot 0 and r 1 picks slot 4.
        long r = (long)Math.Floor(rng.NextDouble() * total);
        int chosen = 0;
        for (int k = 0; k <= rows; k++)
        {
            if (jp[k] != inBand) continue;
            if (r < binom[k]) { chosen = k; break; }
            r -= binom[k];
        }
        return PathWithRights(rng, rows, chosen);
    }

    /// <summary>Schedule balls with per-ball durations: at most <paramref name="inFlight"/> balls in the air, a gap between
    /// releases, and per-ball device time: a ball that needs the device is released late enough that the device is free
    /// <paramref name="lead"/> ms before it lands. Returns release/landing arrays and the last landing, in milliseconds.</summary>
    private static (long[] rel, long[] land, long lastRel) Schedule(
        int n, int rows, PlinkoTier tier, int inFlight, int gap, int[] extra, int[] dev, long free0, int lead)
    {
        var rel = new long[n];
        var land = new long[n];
        int baseTotal = tier.Total(rows);
        long unlockAt = free0; // when the device will be free to receive the next order.
        for (int i = 0; i < n; i++)
        {
            int total = baseTotal + (extra != null ? extra[i] : 0);
            // Releases are at least gap ms apart, in chat order.
            long r = i == 0 ? 0 : rel[i - 1] + gap;
            // Ball i waits until ball i-inFlight has landed, so at most inFlight balls fly at
            // once. inFlight must be at least 1.
            if (i >= inFlight) r = Math.Max(r, land[i - inFlight]);
            // Example: unlockAt 5000, lead 500, total 3000 gives a release of at least 2500. The
            // ball lands at 5500, and the device is free 500 ms earlier.
            if (dev != null && dev[i] > 0) r = Math.Max(r, unlockAt + lead - total);
            rel[i] = r;
            land[i] = r + total;
            // The device is busy from the later of (landing - lead) and its previous free moment, for this ball's device time.
            if (dev != null && dev[i] > 0) unlockAt = Math.Max(land[i] - lead, unlockAt) + dev[i];
        }
        // The third value is the latest landing, not a release. Callers compare it with the
        // budget.
        long lastLand = 0;
        for (int i = 0; i < n; i++) lastLand = Math.Max(lastLand, land[i]);
        return (rel, land, lastLand);
    }

    public static PlinkoPlan Plan(PlinkoPlanInput input)
    {
        var p = input.Preset;
        int rows = p.Rows;
        var rng = input.Rng;
        // Predictor keeps running totals, so one instance per plan makes each ball see what the
        // earlier balls used.
        var pred = new Predictor(input);

        // 1) Everything is drawn and predicted BEFORE letting any ball go, in chat order.
        var specs = new List<Spec>();
        foreach (var type in input.Types)
        {
            // A forced slot puts all its rights in the first rows, with no shuffle. The slot is
            // the clamped ForceSlot.
            int[] path = input.ForceSlot >= 0
                ? Enumerable.Range(0, rows).Select(r => r < Math.Clamp(input.ForceSlot, 0, rows) ? 1 : 0).ToArray()
                : DrawPath(rng, p, type);
            int k = SlotOf(path);
            bool slow = false;
            // Jackpot type: WILL it be slow-motion? If it lands in the top band → always. Optional TEASE: if it lands
            // right next to the band → slow-motion with that chance.
            if (p.Jackpot.SlowMotion)
            {
                var jps = PlinkoOdds.JackpotSlots(p);
                if (jps[k]) slow = true;
                else if (p.Jackpot.TeaseChance > 0 && ((k > 0 && jps[k - 1]) || (k < rows && jps[k + 1])) && rng.NextDouble() < p.Jackpot.TeaseChance)
                    slow = true;
            }
            // Spark: a twin path follows the real one up to a random split row, takes the other branch there
            // and then falls at random, so a second ball diverges and lands elsewhere.
            int split = -1;
            int[]? twin = null;
            // rows >= 6 keeps rows - 5 at least 1 for NextInt.
            if (string.Equals(type, "spark", StringComparison.OrdinalIgnoreCase) && rows >= 6)
            {
                split = 3 + rng.NextInt(rows - 5);
                var tp = new int[rows];
                Array.Copy(path, tp, split);
                // Flipping the split row sets the twin apart from there; the rows before it match
                // the real path.
                tp[split] = 1 - path[split];
                for (int m = split + 1; m < rows; m++) tp[m] = rng.NextBit();
                twin = tp;
            }
            specs.Add(new Spec(type, path, k, slow, split, twin));
        }

        // Exposure prediction: what THESE balls will cost in device time. A twin is a second device action.
        var probCost = specs.Select(s =>
        {
            if (input.Dry) return 0; // Dry-run doesn't burn limits.
            int cost = pred.Predict(PlinkoOutcomes.Resolve(p, s.K, s.Type));
            // The twin is predicted after its ball, so it only gets what the real ball left over.
            if (s.Twin != null) cost += pred.Predict(PlinkoOutcomes.Resolve(p, SlotOf(s.Twin), s.Type, twin: true));
            return cost;
        }).ToArray();

        // 2) Timing: Normal if it fits the budget; otherwise Turbo (twice the balls in flight) if it fits;
        // otherwise Rain (Turbo timing with releases squeezed to fit the budget).
        long budget = Math.Max(2000, input.Pacing.MaxRoundSeconds * 1000L - 2000L);
        int lead = input.Pacing.DeviceLeadMs;
        string tier;
        PlinkoTier tierObj;
        var (rel, land, lastRel) = (Array.Empty<long>(), Array.Empty<long>(), 0L);
        int n = specs.Count;

        // Normal is tried unless Turbo is forced or configured.
        bool auto = !(input.ForceTurbo || input.Pacing.Speed == "turbo");
        tierObj = PlinkoTier.Normal;
        tier = "normal";
        bool fits = false;
        if (auto)
        {
            (rel, land, lastRel) = Schedule(n, rows, PlinkoTier.Normal, p.MaxInFlight, PlinkoTier.Normal.GapMs,
                ExtraPauses(specs, PlinkoTier.Normal), probCost, input.DeviceFreeRel, lead);
            fits = lastRel <= budget;
        }
        if (!fits)
        {
            tierObj = PlinkoTier.Turbo;
            tier = "turbo";
            (rel, land, lastRel) = Schedule(n, rows, PlinkoTier.Turbo, p.MaxInFlight * 2, PlinkoTier.Turbo.GapMs,
                ExtraPauses(specs, PlinkoTier.Turbo), probCost, input.DeviceFreeRel, lead);
            // A single ball cannot be squeezed, so it keeps the Turbo times and the "turbo" tier
            // even when it runs over budget.
            if (lastRel > budget && n > 1)
            {
                // Rain: Turbo timing, with the release times scaled down so the last ball lands within the budget.
                tier = "rain";
                // Rain rebuilds landings from flight time and slow extras only. The device spacing
                // and in-flight cap from Schedule are not kept.
                var slows0 = ExtraPauses(specs, PlinkoTier.Turbo);
                int baseTotal = PlinkoTier.Turbo.Total(rows);
                int maxSlow = slows0 != null ? slows0.Max() : 0;
                long lastRelease = rel[n - 1];
                // Example: budget 28000, baseTotal 4000, no slow ball and last release 48000 give
                // scale 0.5. A last release of 0 gives scale 0, and only the 60 ms spacing
                // remains.
                double scale = lastRelease > 0 ? (double)Math.Max(0, budget - baseTotal - maxSlow) / lastRelease : 0;
                var r2 = new long[n]; var l2 = new long[n];
                long last = 0;
                for (int i = 0; i < n; i++)
                {
                    // A floor of 60 ms between releases can push landings back past the budget,
                    // which is why the fallback below exists.
                    r2[i] = (long)Math.Max(rel[i] * scale, (i > 0 ? r2[i - 1] + 60 : 0));
                    l2[i] = r2[i] + baseTotal + (slows0 != null ? slows0[i] : 0);
                    last = Math.Max(last, l2[i]);
                }
                // If it's still not enough, uniform spacing: first release at 0, last land within the budget.
                if (last > budget && n > 1)
                {
                    // Example: budget 28000, baseTotal 4000, no slow ball and n 9 give step 3000.
                    // The last release is at 24000 and lands at 28000. When the budget is smaller
                    // than one flight, step is 1.
                    long step = Math.Max(1, (budget - baseTotal - maxSlow) / (n - 1));
                    last = 0;
                    for (int i = 0; i < n; i++)
                    {
                        r2[i] = i * step;
                        l2[i] = r2[i] + baseTotal + (slows0 != null ? slows0[i] : 0);
                        last = Math.Max(last, l2[i]);
                    }
                }
                (rel, land, lastRel) = (r2, l2, last);
            }
        }

        // 3) Plan the balls with their release/landing on the plan timeline (t0+rel) and the tier they belong to.
        var balls = new List<PlinkoBall>();
        for (int i = 0; i < n; i++)
        {
            var s = specs[i];
            // Every ball in the plan, twins included, uses the same tier.
            var tt = tierObj;
            // When Owners is missing or shorter than Types, the ball gets a default owner, and
            // Viewer and Gift become empty strings.
            var own = input.Owners != null && i < input.Owners.Count ? input.Owners[i] : default;
            balls.Add(new PlinkoBall
            {
                Key = $"{input.KeyPrefix}|{i + 1}", Index = i + 1, Of = n, Type = s.Type,
                Path = s.Path, Slot = s.K, SplitRow = s.Split, Slow = s.Slow,
                ReleaseAt = input.T0 + rel[i], LandAt = input.T0 + land[i], Tier = tt,
                Outcome = PlinkoOutcomes.Resolve(p, s.K, s.Type),
                // Who sent it (viewer and gift).
                Viewer = own.Viewer ?? string.Empty, Gift = own.Gift ?? string.Empty,
            });
            // Twin: same release as the real ball, landing after the plain tier time (no slow-motion).
            if (s.Twin != null)
            {
                int tk = SlotOf(s.Twin);
                balls.Add(new PlinkoBall
                {
                    Key = $"{input.KeyPrefix}|{i + 1}t", Index = i + 1, Of = n, Type = s.Type, IsTwin = true,
                    Path = s.Twin, Slot = tk, SplitRow = s.Split, Slow = false,
                    ReleaseAt = input.T0 + rel[i], LandAt = input.T0 + rel[i] + tt.Total(rows),
                    Tier = tt, Outcome = PlinkoOutcomes.Resolve(p, tk, s.Type, twin: true),
                    Viewer = own.Viewer ?? string.Empty, Gift = own.Gift ?? string.Empty,
                });
            }
        }
        // Twins are counted here, so this can differ from the scheduled last landing.
        long lastLandRel = balls.Count == 0 ? 0 : balls.Max(b => b.LandAt) - input.T0;
        return new PlinkoPlan { Balls = balls, Tier = tier, LastLandRel = lastLandRel, BudgetMs = budget };
    }

    private sealed record Spec(string Type, int[] Path, int K, bool Slow, int Split, int[]? Twin);

    /// <summary>Admission prediction: what a ball will cost in device time BEFORE sending it. It applies the round limits
    /// (shock count, shock seconds, device seconds), the shock budget per 60 s, the reset time, the gap between shocks
    /// and the rest pause after consecutive shocks. Returns 0 when the action would not be sent.</summary>
    public sealed class Predictor(PlinkoPlanInput input)
    {
        /// <summary>
        /// Added to every admitted device action's predicted cost.
        /// </summary>
        public const int ResetMs = 100;
        private int _shocks, _consec;
        private double _shockSec, _devSec;
        private readonly PlinkoPlanInput _in = input;

        public int Predict(PlinkoOutcome o)
        {
            if (!o.IsDevice) return 0;
            var c = _in.Caps;
            var L = _in.Limits;
            if (o.Kind == PlinkoOutcomeKind.Shock || o.Kind == PlinkoOutcomeKind.Rage)
            {
                // Shock and Rage share one count limit.
                if (_shocks >= L.MaxShocks) return 0;
                // The per-60 s figure is the whole budget and is not reduced by earlier shocks in
                // the round.
                double avail = Math.Min(L.MaxShockSeconds - _shockSec, _in.Exposure.ShockSecondsPer60s);
                double eff; int devMs;
                if (o.Kind == PlinkoOutcomeKind.Shock)
                {
                    double requested = Math.Min(o.DurationSeconds, c.MaxSeconds);
                    if (requested > avail + 1e-9)
                    {
                        // Example: avail 1.27 cuts the shock to 1.2 s. Avail 0.29 refuses it.
                        if (avail >= 0.3) requested = Math.Floor(avail * 10) / 10; // cut down to what's available, in 0.1 s steps (min 0.3 s)
                        else return 0;
                    }
                    eff = requested;
                    devMs = (int)(requested * 1000);
                }
                else
                {
                    var r = _in.Rage(o.RageProfile);
                    if (r == null || !r.Available) return 0;
                    // Example: pulses limited by avail 2.0 with onS 0.5 allow 4, so FullPulses 6
                    // yields 4.
                    double onS = Math.Min(r.OnMs, (int)(c.MaxSeconds * 1000)) / 1000.0;
                    if (onS <= 0) return 0;
                    // The 1e-9 keeps float sums such as 0.1 * 20 from losing a pulse to rounding.
                    int pulses = Math.Min(r.FullPulses, (int)Math.Floor((Math.Min(avail, L.MaxDeviceSeconds - _devSec) + 1e-9) / onS));
                    if (pulses < 1) return 0;
                    eff = pulses * onS;
                    // Off gaps fall only between pulses. Example: 4 pulses, 500 ms on and 300 ms
                    // off give 4 * 800 - 300 = 2900 ms.
                    devMs = (int)(pulses * (onS * 1000 + r.OffMs) - r.OffMs);
                }
                if (_devSec + eff > L.MaxDeviceSeconds + 1e-9) return 0;
                // Counters change only for admitted actions, so a refused one costs nothing for
                // later balls.
                _shocks++; _shockSec += eff; _devSec += eff; _consec++;
                int gap = _in.Exposure.MinShockGapMs;
                // Once the streak reaches the threshold, the rest is added once and the streak
                // starts again.
                if (_in.Exposure.RestAfterConsecutiveShocks > 0 && _consec >= _in.Exposure.RestAfterConsecutiveShocks) { gap += _in.Exposure.RestMs; _consec = 0; }
                return devMs + ResetMs + gap;
            }
            // Other device actions: their seconds count toward the device limit, plus the reset; they end a shock streak.
            double s = Math.Min(o.DurationSeconds, c.MaxSeconds);
            if (_devSec + s > L.MaxDeviceSeconds + 1e-9) return 0;
            _devSec += s;
            _consec = 0;
            // Seconds are truncated to whole milliseconds.
            return (int)(s * 1000) + ResetMs;
        }
    }

    /// <summary>Extra slow-motion time per ball for the given tier. No slow ball in the round → null.</summary>
    private static int[]? ExtraPauses(List<Spec> specs, PlinkoTier t)
    {
        // Null means no slow ball, and every ball's extra time is 0.
        if (!specs.Any(s => s.Slow)) return null;
        return specs.Select(s => s.Slow ? t.SlowExtra : 0).ToArray();
    }
}
