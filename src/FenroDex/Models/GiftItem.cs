/*
 * A display row for one received gift. The label properties turn zero or blank values into empty
 * text or "No mapping", so bindings need no null checks.
 */
namespace FenroDex.Models;

public sealed class GiftItem
{
    public required string Timestamp { get; init; }
    public required string Username { get; init; }
    public required string GiftName { get; init; }
    public int Count { get; init; }
    public int DiamondValue { get; init; }
    public string? MappedActionLabel { get; init; }
    public string? TriggeredIntegrationLabel { get; init; }
    public string AccentColor { get; init; } = "#A78BFA";
    public bool IsRage { get; init; }
    public bool IsTrigger { get; init; }
    /// <summary>
    /// A zero or negative count shows nothing; Count 3 shows "x3".
    /// </summary>
    public string CountLabel => Count > 0 ? $"x{Count}" : string.Empty;
    public string DiamondLabel => DiamondValue > 0 ? $"{DiamondValue} diamonds" : string.Empty;
    public string ActionLabel => !string.IsNullOrWhiteSpace(MappedActionLabel) ? MappedActionLabel : "No mapping";
    public string TriggeredLabel => !string.IsNullOrWhiteSpace(TriggeredIntegrationLabel)
        ? $"Triggered: {TriggeredIntegrationLabel}"
        : string.Empty;
}
