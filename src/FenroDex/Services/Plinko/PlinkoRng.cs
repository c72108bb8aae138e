namespace FenroDex.Services.Plinko;

/// <summary>Deterministic numbers for Plinko rounds: the same seed gives the
/// same numbers, so a round can be checked and replayed.</summary>
public sealed class PlinkoRng
{
    /// <summary>The seed the generator was built from.</summary>
    public uint Seed { get; }

    /// <summary>A mulberry32 generator, so a board path is reproducible from
    /// its seed.</summary>
    public PlinkoRng(uint seed)
    {
        Seed = seed;
        // Seed keeps the starting value while this state advances on every draw.
        _a = seed;
    }

    private uint _a;

    /// <summary>The next uniform number in [0,1). The arithmetic stays in 32-bit
    /// unsigned integers throughout.</summary>
    public double NextDouble()
    {
        _a += 0x6D2B79F5U;
        var t = _a;
        t = (t ^ (t >> 15)) * (1U | t);
        t ^= t + (t ^ (t >> 7)) * (61U | t);
        // Dividing by 2^32, not uint.MaxValue, keeps the result below 1.
        return (t ^ (t >> 14)) / 4_294_967_296.0;
    }

    /// <summary>The next binary move down one deck row: 0 left, 1 right.</summary>
    public int NextBit() => NextDouble() < 0.5 ? 0 : 1;

    /// <summary>The next integer in [0, n).</summary>
    public int NextInt(int n) => n <= 1 ? 0 : Math.Min(n - 1, (int)(NextDouble() * n));

    /// <summary>The per-round seed: a splitmix64 finaliser over the session
    /// number and round.</summary>
    public static uint Derive(uint session, long roundId)
    {
        // A negative round number wraps to a large ulong here rather than failing.
        var x = unchecked(session + (ulong)roundId * 0x9E3779B97F4A7C15UL);
        var z = unchecked((x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL);
        z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
        // Only the low 32 bits of the mixed value are kept.
        return unchecked((uint)(z ^ (z >> 31)));
    }
}
