/*
 * Estimates by simulation how often a jackpot prize would be awarded and pass the predictor check.
 * Each round plans a full set of balls through PlinkoPlanner, drawing from a shared seeded
 * PlinkoRng. It then picks one regular ball as the jackpot winner, weighted by
 * PlinkoOdds.JackpotChance, and replays the landings in order through a Predictor to judge that
 * winner's outcome. The result is the fraction of rounds that pass, from 0 to 1.
 */
using FenroDex.Models;

namespace FenroDex.Services.Plinko;

public static class PlinkoAward
{
    public static double FitRate(PlinkoPlanInput template, IReadOnlyDictionary<string, int> mix, int rounds,
        uint seed, bool prizeAvailable)
    {
        // With no prize available, no jackpot slot on the board, or no ball types in the mix, the
        // rate is 0 without simulating.
        if (!prizeAvailable) return 0;
        var p = template.Preset;
        int jSlot = Array.IndexOf(PlinkoOdds.JackpotSlots(p), true);
        if (jSlot < 0) return 0;
        var order = PlinkoMix.Ordered(mix);
        if (order.Count == 0) return 0;
        // One generator feeds every round's plan and every winner draw, so rounds come from one
        // seeded sequence rather than being reseeded each time.
        var rng = new PlinkoRng(seed);
        int wins = 0;
        for (int i = 0; i < rounds; i++)
        {
            var balls = PlinkoPlanner.Plan(new PlinkoPlanInput
            {
                Preset = p,
                Pacing = template.Pacing,
                Limits = template.Limits,
                Exposure = template.Exposure,
                Caps = template.Caps,
                Types = order,
                Rng = rng,
                Rage = template.Rage,
                T0 = 0,
                KeyPrefix = "est"
            }).Balls;

            var byLand = balls.OrderBy(b => b.LandAt).ToList();
            // Twin balls are left out of the draw, so only regular balls can receive the jackpot.
            var regular = byLand.Where(b => !b.IsTwin).ToList();
            var odds = regular.Select(b => PlinkoOdds.JackpotChance(p, b.Type)).ToArray();
            double total = odds.Sum();
            double roll = rng.NextDouble() * total;
            PlinkoBall winner = regular[^1];
            // Weighted draw: with odds 0.01, 0.02 and 0.01 (total 0.04) and roll 0.025, the first
            // step leaves 0.015, which is below 0.02, so the second ball wins. The last ball stays
            // the winner when the roll never falls below a weight, as when every weight is 0.
            for (int b = 0; b < regular.Count; b++)
            {
                if (roll < odds[b]) { winner = regular[b]; break; }
                roll -= odds[b];
            }

            // The prize comes from the first jackpot slot that JackpotSlots reports, not from the
            // slot the winner landed in.
            var jackpot = PlinkoOutcomes.FromSlot(p.SlotAt(jSlot), jSlot, jackpotWin: true);
            var sim = new PlinkoPlanner.Predictor(template);
            bool ok = false;
            // Balls go to Predict in landing order up to the winner. The winner gets the jackpot
            // outcome, other balls that landed on a jackpot are treated as Nothing, and balls
            // after the winner are never fed.
            foreach (var b in byLand)
            {
                var o = b == winner ? jackpot
                    : b.Outcome.IsJackpotWin ? new PlinkoOutcome
                    {
                        Kind = PlinkoOutcomeKind.Nothing,
                        SlotIndex = b.Slot
                    } : b.Outcome;
                int near = sim.Predict(o);
                // A non-device jackpot always counts; a device jackpot counts only when Predict
                // returns a positive value for it.
                if (b == winner) { ok = !o.IsDevice || near > 0; break; }
            }
            if (ok) wins++;
        }
        return rounds == 0 ? 0 : (double)wins / rounds;
    }
}
