namespace FenroDex.Models;

/// <summary>Run state from the status frame's state letter (R / S / L); Unknown until a frame says.</summary>
public enum JumperState { Unknown, Running, Stopped, ElectrodeDetached }

/// <summary>
/// Snapshot of the most recent status the Jumper has reported via its NUS TX
/// characteristic. New instances are produced on each parsed frame; consumers
/// should hold the latest one.
/// </summary>
public sealed class JumperStatus
{
    public bool Connected { get; init; }

    /// <summary>
    /// Last active program slot (0–4). -1 when it cannot be determined. On real
    /// hardware the i-field on telemetry reflects the slot on the front panel
    /// (0 = OSK default) even while running <see cref="JumperProtocol.StartCommand"/>
    /// programs — it is not yet interpretable as "running program id".
    /// </summary>
    public int ProgramId { get; init; } = -1;

    /// <summary>0–15.</summary>
    public int Intensity { get; init; }

    /// <summary>Seconds counting down. 0 when stopped.</summary>
    public int RemainingSeconds { get; init; }

    public JumperState State { get; init; }

    /// <summary>Battery gauge per Appendix B (66–101). -1 when unknown.</summary>
    public int BatteryRaw { get; init; } = -1;

    /// <summary>Optional hex token from the status frame — meaning still OTA-dependent.</summary>
    public string UnknownBValue { get; init; } = string.Empty;

    /// <summary>Raw text the parser accepted; useful for diagnostics.</summary>
    public string RawFrame { get; init; } = string.Empty;

    /// <summary>
    /// Stamped when the snapshot object is built, i.e. at parse time.
    /// </summary>
    public DateTime ReceivedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Shared default instance: Connected false, ProgramId -1, State Unknown, BatteryRaw -1. Its
    /// ReceivedUtc is fixed when the type is first used.
    /// </summary>
    public static readonly JumperStatus Disconnected = new();

    public string BatteryDisplay => BatteryRaw >= 0 ? BatteryRaw.ToString() : "—";

    public string ProgramName => JumperProtocol.ProgramName(ProgramId);

    /// <summary>
    /// Minutes do not roll into hours, e.g. 125 gives "02:05" and 6000 gives "100:00".
    /// </summary>
    public string RemainingDisplay =>
        RemainingSeconds > 0
            ? $"{RemainingSeconds / 60:00}:{RemainingSeconds % 60:00}"
            : "--:--";

    public string StateDisplay => State switch
    {
        JumperState.Running => "Running",
        JumperState.Stopped => "Stopped",
        JumperState.ElectrodeDetached => "ELECTRODE DETACHED",
        _ => "Unknown"
    };
}
