namespace FenroDex.Models;

/// <summary>What a Shock Pass chat command asks for.</summary>
public enum ShockPassActionKind
{
    Shock,
    Vibrate,
    Beep,
    Tens,
    Spin,
}

/// <summary>
/// One parsed Shock Pass command, e.g. <c>#50/7</c> (shock 50% for 7s), <c>#v/40/3</c>, <c>#beep</c>,
/// <c>#tens/10/15</c> or <c>#spin/2</c>. Values the command left out are null: the caller's defaults apply.
/// </summary>
public sealed record ShockPassCommand
{
    public ShockPassActionKind Action { get; init; }

    /// <summary>The action as the device calls take it: "Shock", "Vibrate", "Beep", "Tens", "Spin".</summary>
    public string ActionType => Action.ToString();

    /// <summary>Percent for shock/vibrate, the level (1-15) for TENS; null for a beep, a spin or the TENS preset.</summary>
    public int? Intensity { get; init; }

    public double? DurationSeconds { get; init; }

    /// <summary>The device the command names after it (<c>#50/7 collar</c>), or "All".</summary>
    public string OwnerDevice { get; init; } = ShockPassGrant.TargetDeviceAny;

    /// <summary>Spin: the wheel (1 = the first wheel).</summary>
    public int WheelId { get; init; } = 1;

    /// <summary>Spin: how many spins were asked for; null when the command named none.</summary>
    public int? Spins { get; init; }
}
