using FenroDex.Models;

namespace FenroDex.Services.Plinko;

public enum PlinkoRoundState { Planned, Running, Finished, Cancelled }

public enum PlinkoEffectState { Scheduled, Sent, Acknowledged, Held, Late, Cancelled, Failed, Shown }

/// <summary>One player's share of a drop.</summary>
public sealed class PlinkoPoolEntry
{
    public string Viewer { get; init; } = string.Empty;
    public int Balls { get; init; }
    public bool Gold { get; init; }
}

/// <summary>One gift's (or one drop's) balls on the board, with the effects they fire.</summary>
public sealed class PlinkoRound
{
    public long Id { get; init; }
    public uint Seed { get; init; }
    public string Viewer { get; init; } = string.Empty;
    public string Gift { get; init; } = string.Empty;
    public int GiftId { get; init; }
    public long Diamonds { get; init; }
    public int Count { get; init; } = 1;
    public bool IsBonus { get; init; }
    public bool IsDry { get; init; }
    public string PresetId { get; init; } = string.Empty;
    public PlinkoPreset Preset { get; init; } = PlinkoDefaults.Classic();
    public long StartedAt { get; init; }
    public long T0 { get; init; }
    public long MaxEnd { get; init; }
    public string Tier { get; init; } = "normal";
    public RoundExposureBudget Budget { get; init; } = new();
    public bool DailyLimited { get; init; }
    /// <summary>The round a bonus round was won in.</summary>
    public PlinkoRound? Parent { get; init; }
    public int DropNumber { get; init; }
    public List<PlinkoPoolEntry> Players { get; init; } = new();
    public PlinkoRoundState State { get; set; }

    public List<PlinkoBall> Balls { get; } = new();
    public List<PlinkoEffect> Effects { get; } = new();
    public bool Cancelled { get; set; }
    public string CancelReason { get; set; } = string.Empty;
    public long EndedAt { get; set; }

    /// <summary>The balls thrown; a spark's split twin is not one of them.</summary>
    public int BallCount => Balls.Count(b => !b.IsTwin);

    /// <summary>The round its bonus rounds count against: the ball, bonus and activation limits.</summary>
    public PlinkoRound Root => Parent?.Root ?? this;
    public int TotalBalls { get; set; }
    public int Activations { get; set; }
    public bool BonusUsed { get; set; }
}

public sealed record PlinkoRequestResult(bool Accepted, string Message, int Balls, int Trimmed);

public sealed record PlinkoCancelResult(int Effects, int Gifts, int Balls, bool StopSent, bool DryRound);

/// <summary>What a device write actually did.</summary>
public sealed class PlinkoSendReport
{
    public bool Attempted { get; init; }
    public int Targets { get; init; }
    public int Delivered { get; init; }
    public bool Acknowledged { get; init; }
    public int PulsesSent { get; init; }
    public string Route { get; init; } = string.Empty;
    public string Error { get; init; } = string.Empty;
}
