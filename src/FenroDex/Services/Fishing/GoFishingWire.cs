/*
 * Converts a prize between a record, a pipe-separated text form and a FishPrize. Fields writes
 * seven values with invariant culture. Parse reads them back from positions 7 to 13 of a split
 * array and clamps each number into range. ToFishPrize turns the result into a prize whose minimum
 * and maximum are equal.
 */
using System;
using System.Globalization;
using System.Linq;
using FenroDex.Models;

namespace FenroDex.Services.Fishing;

/// <summary>
/// A prize as a positional bundle of values for sending.
/// </summary>
public sealed record GoFishingPrize(string Kind, int Intensity, double Seconds, int Spins, int WheelId, int Rage, int TensLevel);

public static class GoFishingWire
{
    public static string Fields(GoFishingPrize p) =>
        string.Join("|", p.Kind, I(p.Intensity), p.Seconds.ToString("0.#", CultureInfo.InvariantCulture), I(p.Spins), I(p.WheelId), I(p.Rage), I(p.TensLevel));

    /// <summary>Reads the fields back from index 7. An invalid bundle → null.</summary>
    public static GoFishingPrize Parse(string[] p)
    {
        // Unparseable text falls back to the lower bound, and parsed values are clamped, so an
        // intensity of "250" gives 100 and "x" gives 1.
        int N(int i, int lo, int hi) =>
            int.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                ? Math.Clamp(v, lo, hi)
                : lo;
        if (p.Length < 14) { return null; }
        var kind = p[7].Trim();
        if (!FishPrize.Kinds.Contains(kind)) { return null; }
        // NaN and infinity are treated as invalid and give 2 seconds, the same as unparseable
        // text.
        var seconds = double.TryParse(p[9], NumberStyles.Float, CultureInfo.InvariantCulture, out var dv) && double.IsFinite(dv)
            ? Math.Clamp(dv, 2, 15)
            : 2;
        return new GoFishingPrize(kind, N(8, 1, 100), seconds, N(10, 1, 10), N(11, 1, 50), N(12, 1, 3), N(13, 0, 15));
    }

    /// <summary>Maps the bundle onto a FishPrize.</summary>
    public static FishPrize ToFishPrize(GoFishingPrize w)
    {
        var p = new FishPrize
        {
            Kind = w.Kind,
            MinIntensity = w.Intensity,
            MaxIntensity = w.Intensity,
            MinSeconds = w.Seconds,
            MaxSeconds = w.Seconds,
            MinSpins = w.Spins,
            MaxSpins = w.Spins,
            WheelId = w.WheelId,
            RageProfile = w.Rage,
            TensMappingId = w.TensLevel > 0 ? FishPrize.TensAuto(w.TensLevel) : string.Empty,
        };
        p.Normalize();
        return p;
    }

    static string I(int n) => n.ToString(CultureInfo.InvariantCulture);
}
