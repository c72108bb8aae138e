using System;
using System.Collections.Generic;
using System.Linq;
using FenroDex.Models;

namespace FenroDex.Services.Plinko
{
    /// <summary>
    /// How one diamond unit buys a pack of balls: the unit price picks a band, the band's mix is
    /// scaled by the count and then trimmed to the cost cap.
    /// </summary>
    public static class PlinkoMix
    {
        /// <summary>
        /// The band a given dropper unit price falls in: the highest minimum it reaches, or the
        /// lowest band when the unit is below all of them.
        /// </summary>
        public static PlinkoBallBand? BandFor(IReadOnlyList<PlinkoBallBand> bands, int unitDiamonds)
        {
            // Sorting descending makes the first band reached the highest one. Equal minimums keep
            // their list order.
            foreach (var band in bands.OrderByDescending((PlinkoBallBand b) => b.MinDiamonds))
                if (unitDiamonds >= band.MinDiamonds)
                    return band;
            // This is reached only when the unit is below every minimum or there are no bands.
            // With minimums 5, 20 and 100, unit 30 picks 20 and unit 3 picks 5.
            return bands.OrderBy((PlinkoBallBand b) => b.MinDiamonds).FirstOrDefault();
        }

        /// <summary>
        /// Diamonds a mix spends per dropper. <c>spark</c> costs two; every other type costs one.
        /// </summary>
        public static int CostOf(IReadOnlyDictionary<string, int> m)
        {
            // Matching is case-insensitive. For example, {standard: 3, spark: 2} costs 3 + 4 = 7.
            return m.Sum((KeyValuePair<string, int> kv) => kv.Value * (string.Equals(kv.Key, "spark", StringComparison.OrdinalIgnoreCase) ? 2 : 1));
        }

        /// <summary>
        /// The band mix for the unit price, scaled by <paramref name="count"/> and trimmed down to
        /// <paramref name="maxCost"/> diamonds a dropper.
        /// </summary>
        public static Result For(IReadOnlyList<PlinkoBallBand> bands, int unitDiamonds, int count, int maxCost)
        {
            var m = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // A unit of zero or less is priced as 1, and a count below 1 still buys one pack.
            // Repeated types in a band mix add up.
            var band = BandFor(bands, Math.Max(1, unitDiamonds));
            if (band is not null)
                foreach (PlinkoBallCount line in band.Mix)
                    m[line.Type] = (m.TryGetValue(line.Type, out var have) ? have : 0) + line.Count * Math.Max(1, count);
            return Trim(m, maxCost);
        }

        /// <summary>
        /// Lowers the mix until it fits <paramref name="maxCost"/>, removing balls type by type in
        /// <see cref="PlinkoBallTypes.All"/> order. The result is <b>never</b> raised.
        /// </summary>
        public static Result Trim(Dictionary<string, int> m, int maxCost)
        {
            var wantedCost = CostOf(m);
            // Types missing from All are never removed, so the result can still exceed maxCost.
            // Taking a spark drops two, so left may end one below maxCost.
            var left = wantedCost;
            foreach (var type in PlinkoBallTypes.All)
                while (left > maxCost && m.TryGetValue(type, out var have) && have > 0)
                {
                    m[type] = have - 1;
                    left -= string.Equals(type, "spark", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                }

            // Keys are copied to a list first, because removing entries while enumerating throws.
            // Any entry at zero or below goes, not only trimmed ones.
            foreach (var type in m.Where((KeyValuePair<string, int> kv) => kv.Value <= 0).Select((KeyValuePair<string, int> kv) => kv.Key).ToList())
                m.Remove(type);
            // Counts is the dictionary passed in, so the caller sees the trimming.
            return new Result
            {
                Counts = m,
                Cost = Math.Max(0, left),
                WantedCost = wantedCost
            };
        }

        /// <summary>The mix expanded into one entry per ball, in <see cref="PlinkoBallTypes.All"/> order.</summary>
        public static List<string> Ordered(IReadOnlyDictionary<string, int> counts)
        {
            var list = new List<string>();
            foreach (var type in PlinkoBallTypes.All)
                if (counts.TryGetValue(type, out var count))
                    for (var i = 0; i < count; i++)
                        list.Add(type);
            return list;
        }

        public sealed class Result
        {
            public Dictionary<string, int> Counts { get; init; } = new(StringComparer.OrdinalIgnoreCase);

            public int Cost { get; init; }

            /// <summary>What the mix cost before trimming; <see cref="Cost"/> is what it costs now.</summary>
            public int WantedCost { get; init; }

            public int Balls => Counts.Values.Sum();
            /// <summary>
            /// This counts diamonds, not balls. With {standard: 2, spark: 3} trimmed from 8 to 4,
            /// it is 4 though only three balls went.
            /// </summary>
            public int Trimmed => WantedCost - Cost;
        }
    }
}
