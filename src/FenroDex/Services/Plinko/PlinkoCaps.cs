/*
 * Holds the limits applied to device output and the settings of one Rage profile, whose pulse
 * count is derived from its timing.
 */
using System.Text.Json.Serialization;

namespace FenroDex.Services.Plinko;

public readonly record struct PlinkoCaps(int MaxIntensity, double MaxSeconds);

public sealed class PlinkoRageSpec
{
    public int Profile { get; init; } = 1;
    public int Peak { get; init; } = 80;
    public double DurationSeconds { get; init; } = 10;
    public int OnMs { get; init; } = 350;
    public int OffMs { get; init; } = 220;
    public string Action { get; init; } = "Shock";
    public string Pattern { get; init; } = "Sustained Max";
    public string Target { get; init; } = "All";
    public bool Available { get; init; } = true;
    public string Unavailable { get; init; } = "";

    /// <summary>
    /// Duration divided by one on-plus-off cycle, rounded and never below 2. With the defaults,
    /// 10000 ms / 570 ms is about 17.5, giving 18.
    /// </summary>
    public int FullPulses =>
        Math.Max(2, (int)Math.Round((DurationSeconds * 1000d) / Math.Max(1, OnMs + OffMs)));
}
