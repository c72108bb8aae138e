using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using FenroDex.Models;

namespace FenroDex.Services.Plinko;

/// <summary>
/// One tier's timing: entry, per-row, fall and gap durations in milliseconds.
/// </summary>
public readonly record struct PlinkoTier(
    string Name,
    int EntryMs,
    int RowMs,
    int FallMs,
    int GapMs)
{
    /// <summary>180 -> 150 * (rows-1) -> 320 -> 450.</summary>
    public static readonly PlinkoTier Normal = new("normal", 180, 150, 320, 450);

    /// <summary>120 -> 80 * (rows-1) -> 220 -> 220.</summary>
    public static readonly PlinkoTier Turbo = new("turbo", 120, 80, 220, 220);

    /// <summary>Total simulated duration of one ball walked through <paramref name="rows"/> net rows.</summary>
    public int Total(int rows) => EntryMs + (rows - 1) * RowMs + FallMs;

    /// <summary>The extra time a slow ball takes: <c>RowMs * 1.5 + FallMs * 0.8</c>, rounded.</summary>
    public int SlowExtra => (int)Math.Round(RowMs * 1.5 + FallMs * 0.8);
}

/// <summary>One ball of a schedule, in lane-relative milliseconds.</summary>
public sealed class PlinkoBall
{
    public int Index { get; init; }
    public int Of { get; init; }
    public bool IsTwin { get; init; }
    public int Slot { get; init; }
    public bool Slow { get; init; }

    /// <summary>
    /// Unlike the init-only members around them, these four stay writable after the ball is built.
    /// </summary>
    public long ReleaseAt { get; set; }
    public long LandAt { get; set; }
    public bool Landed { get; set; }
    public long EffectId { get; set; }

    public string Key { get; init; } = string.Empty;
    public string Type { get; init; } = "standard";
    public int[] Path { get; init; } = Array.Empty<int>();
    public int SplitRow { get; init; } = -1;

    /// <summary>
    /// PlinkoTier is a readonly record struct, so each ball holds its own copy. Normal over 8 rows
    /// gives a Total of 180 + 7 * 150 + 320 = 1550 ms and a SlowExtra of 225 + 256 = 481. Turbo
    /// gives 900 and 296.
    /// </summary>
    public PlinkoTier Tier { get; set; } = PlinkoTier.Normal;
    public PlinkoOutcome Outcome { get; set; } = new();
    public string Viewer { get; set; } = string.Empty;
    public string Gift { get; set; } = string.Empty;
}

/// <summary>
/// Who threw a given ball, and with which gift.
/// </summary>
public readonly record struct PlinkoBallOwner(string Viewer, string Gift);

/// <summary>
/// Owners has no default and stays null unless set, while the other lists and Rage start non-null.
/// DeviceFreeRel starts at long.MinValue / 4, far below any real time yet leaving room to subtract
/// offsets without wrapping.
/// </summary>
public sealed class PlinkoPlanInput
{
    /// <summary>
    /// A const is copied into calling assemblies at compile time, so changing it needs them
    /// rebuilt.
    /// </summary>
    public const int TailMs = 2000;

    /// <summary>One entry per ball, in index order: which viewer, and under which gift.</summary>
    public List<PlinkoBallOwner> Owners { get; init; }

    public long T0 { get; init; }

    public bool ForceTurbo { get; init; }

    public bool Dry { get; init; }

    public PlinkoPreset Preset { get; init; } = PlinkoDefaults.Classic();

    public PlinkoPacing Pacing { get; init; } = new();

    public PlinkoRoundLimits Limits { get; init; } = new();

    public ExposureLimits Exposure { get; init; } = new();
    public PlinkoCaps Caps { get; init; } = new(40, 1.5);

    /// <summary>The ball types these balls are drawn from.</summary>
    public List<string> Types { get; init; } = new();

    /// <summary>
    /// Each input left without an Rng gets a new PlinkoRng built from 1u, so default inputs all
    /// start alike.
    /// </summary>
    public PlinkoRng Rng { get; init; } = new PlinkoRng(1u);

    /// <summary>When the device is next free, in lane-relative milliseconds.</summary>
    public long DeviceFreeRel { get; init; } = long.MinValue / 4;

    /// <summary>Which board slot every ball is directed at, or -1 where none applies.</summary>
    public int ForceSlot { get; init; } = -1;

    /// <summary>The rage spec for a ball index, or null for none.</summary>
    public Func<int, PlinkoRageSpec?> Rage { get; init; } = (_ => null);

    public string KeyPrefix { get; init; } = "0|0";

}

/// <summary>The schedule one request produces, in lane-relative milliseconds.</summary>
public sealed class PlinkoPlan
{
    public List<PlinkoBall> Balls { get; init; } = new();

    /// <summary>The tier the round ran under: "normal" or "turbo".</summary>
    public string Tier { get; init; } = "normal";

    /// <summary>When the last ball lands, in lane-relative milliseconds.</summary>
    public long LastLandRel { get; init; }

    public long BudgetMs { get; init; }
}
