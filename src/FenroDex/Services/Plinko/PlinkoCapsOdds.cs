/*
 * Computes slot and jackpot probabilities for a board where a ball's slot follows a binomial
 * distribution over Rows + 1 slots. It also reshapes that distribution when a jackpot rate is
 * forced. Binomial and JackpotSlots feed NaturalJackpotChance, which JackpotChance and IsFair
 * compare against. SlotProbability combines these per slot, and Summarise weights each slot's
 * resolved outcome by that probability. The remaining methods format probabilities as text in
 * invariant culture.
 */
using System.Globalization;
using FenroDex.Models;

namespace FenroDex.Services.Plinko;

public static class PlinkoOdds
{
    /// <summary>
    /// Builds row n of Pascal's triangle multiplicatively, e.g. n=4 gives 1, 4, 6, 4, 1. Each
    /// division by k is exact because the running product equals C(n,k)·k, and values stay correct
    /// only while that product fits in a long.
    /// </summary>
    public static long[] Binomial(int n)
    {
        var row = new long[n + 1];
        row[0] = 1;
        for (int k = 1; k <= n; k++)
            row[k] = row[k - 1] * (n - k + 1) / k;
        return row;
    }

    public static bool[] JackpotSlots(PlinkoPreset p)
    {
        var a = new bool[p.Rows + 1];
        for (int k = 0; k <= p.Rows; k++) a[k] = p.SlotAt(k).IsJackpot;
        return a;
    }

    public static double JackpotChance(PlinkoPreset p, string ballType, bool twin = false)
    {
        // A board with no jackpot slot gives 0 and one made only of jackpot slots gives 1. Twins
        // always get the natural rate; configured rates and multipliers apply only after these
        // cases.
        double natural = NaturalJackpotChance(p);
        if (natural <= 0) return 0;
        if (natural >= 1) return 1;
        if (twin) return natural;
        // OneIn of 0 or less keeps the natural rate. Otherwise, for example, OneIn 200 with a gold
        // ball and LuckyMultiplier 3 gives 0.015, and any result is capped at 0.9.
        double chance = p.Jackpot.OneIn > 0 ? 1.0 / p.Jackpot.OneIn : natural;
        if (PlinkoOutcomes.IsLucky(ballType, twin)) chance *= p.Jackpot.LuckyMultiplier;
        else if (string.Equals(ballType, "spark", StringComparison.OrdinalIgnoreCase))
            chance *= p.Jackpot.SparkMultiplier;
        return Math.Min(0.9, chance);
    }

    public static bool IsFair(PlinkoPreset p, string ballType, bool twin = false)
    {
        // Fair means the chosen rate matches the board's own binomial rate within 1e-12, or the
        // board has no jackpot slots or only jackpot slots.
        double natural = NaturalJackpotChance(p);
        return natural <= 0 || natural >= 1
            || Math.Abs(JackpotChance(p, ballType, twin) - natural) < 1e-12;
    }

    public static double SlotProbability(PlinkoPreset p, int k, string ballType, bool twin = false)
    {
        int n = p.Rows;
        var bin = Binomial(n);
        double total = Math.Pow(2, n);
        bool[] jack = JackpotSlots(p);
        if (IsFair(p, ballType, twin))
            return bin[k] / total;

        // Jackpot slots split pJack in proportion to their binomial weights, and the rest split 1
        // - pJack the same way, so the total stays 1. With 4 rows (weights 1,4,6,4,1 of 16), slot
        // 0 as the only jackpot and pJack 0.01, slot 0 gets 0.01 and slot 2 gets 0.99·6/15 =
        // 0.396.
        long jackCount = 0;
        for (int slot = 0; slot <= n; slot++)
            if (jack[slot]) jackCount += bin[slot];
        double pJack = JackpotChance(p, ballType, twin);
        return jack[k] ? pJack * bin[k] / jackCount : (1 - pJack) * bin[k] / (total - jackCount);
    }

    public static double NaturalJackpotChance(PlinkoPreset p)
    {
        var bin = Binomial(p.Rows);
        bool[] jack = JackpotSlots(p);
        double total = Math.Pow(2, p.Rows);
        long count = 0;
        for (int k = 0; k <= p.Rows; k++)
            if (jack[k]) count += bin[k];
        return count / total;
    }

    /// <summary>
    /// Per-ball expectations for one ball type. MeanIntensity and MeanSeconds are averaged over
    /// shock outcomes only, while ShockSecondsPerBall is the expected shock time across all balls.
    /// </summary>
    public sealed class Summary
    {
        public double ShockChance { get; init; }
        public double MeanIntensity { get; init; }
        public double MeanSeconds { get; init; }
        public double ShockSecondsPerBall { get; init; }
        public double DeviceChance { get; init; }
        public double NonDeviceChance { get; init; }
        public double JackpotChance { get; init; }
    }

    public static Summary Summarise(PlinkoPreset p, PlinkoCaps caps, string ballType)
    {
        double shock = 0, sInt = 0, sSec = 0, device = 0, nonDevice = 0, jack = 0;
        for (int k = 0; k <= p.Rows; k++)
        {
            // Slot odds use the non-twin path, and intensity and seconds are the capped values
            // from Sent rather than the raw slot settings.
            double pk = SlotProbability(p, k, ballType);
            var o = PlinkoOutcomes.Resolve(p, k, ballType);
            if (o.IsJackpotWin) jack += pk;
            if (o.Kind == PlinkoOutcomeKind.Shock)
            {
                var (i, s) = PlinkoOutcomes.Sent(o, caps);
                shock += pk;
                sInt += pk * i;
                sSec += pk * s;
            }
            // Every slot counts as either device or non-device, so the two chances add up to the
            // total slot probability.
            if (o.IsDevice) device += pk;
            else nonDevice += pk;
        }
        return new Summary
        {
            ShockChance = shock,
            MeanIntensity = shock > 0 ? sInt / shock : 0,
            MeanSeconds = shock > 0 ? sSec / shock : 0,
            ShockSecondsPerBall = sSec,
            DeviceChance = device,
            NonDeviceChance = nonDevice,
            JackpotChance = jack
        };
    }

    /// <summary>
    /// Formats with dp decimals, e.g. 0.01234 gives "1.23%".
    /// </summary>
    public static string Pct(double x, int dp = 2) =>
        (x * 100).ToString("0." + new string('0', dp), CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Rates at or below 0 read "never". Reciprocals of 100 or more are rounded with thousands
    /// separators (p=0.0008 gives "1 in 1,250"). Smaller ones keep one optional decimal (p=0.3
    /// gives "1 in 3.3", p=0.0625 gives "1 in 16").
    /// </summary>
    public static string OneIn(double p)
    {
        if (p <= 0) return "never";
        double v = 1 / p;
        return "1 in " + (v >= 100 ? Math.Round(v).ToString("#,0", CultureInfo.InvariantCulture)
            : (Math.Round(v * 10) / 10).ToString("0.#", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Values under 1% get two decimals, e.g. 0.0004 shows "0.04%" instead of "0.0%", while 0.25
    /// shows "25.0%".
    /// </summary>
    public static string StripText(double x)
    {
        double pct = x * 100;
        return pct.ToString(x < 0.01 ? "0.00" : "0.0", CultureInfo.InvariantCulture) + "%";
    }
}
