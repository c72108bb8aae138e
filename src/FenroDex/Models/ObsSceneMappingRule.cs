/*
 * Holds one rule linking a gift name to an OBS source name, with a delay, a duration and enable,
 * priority and turn-off flags, and raises PropertyChanged so a bound view stays current. Every
 * setter goes through SetField. The four settings shown in the labels also announce DisplayLabel
 * and DisplaySummary, because those are recomputed on each read.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace FenroDex.Models;

/// <summary>
/// One TikTok gift → OBS source mapping rule.
/// </summary>
public sealed class ObsSceneMappingRule : INotifyPropertyChanged
{
    private string _giftName = string.Empty;
    private string _obsSourceName = string.Empty;
    private int _delaySeconds;
    private int _durationSeconds;
    private bool _isEnabled = true;
    private bool _isPriority;
    private bool _turnOffActiveSources;

    /// <summary>
    /// The Required, StringLength and Range attributes only matter to code that runs
    /// data-annotation validation; the setters accept any value and turn only null into an empty
    /// string.
    /// </summary>
    [Required]
    [StringLength(200)]
    public string GiftName
    {
        get => _giftName;
        // The label notifications fire only when SetField reports a real change, so assigning the
        // same name again raises nothing.
        set { if (SetField(ref _giftName, value ?? string.Empty)) { OnPropertyChanged(nameof(DisplayLabel)); OnPropertyChanged(nameof(DisplaySummary)); } }
    }

    [Required]
    [StringLength(200)]
    public string ObsSourceName
    {
        get => _obsSourceName;
        set { if (SetField(ref _obsSourceName, value ?? string.Empty)) { OnPropertyChanged(nameof(DisplayLabel)); OnPropertyChanged(nameof(DisplaySummary)); } }
    }

    [Range(0, 300)]
    public int DelaySeconds
    {
        get => _delaySeconds;
        set { if (SetField(ref _delaySeconds, value)) { OnPropertyChanged(nameof(DisplayLabel)); OnPropertyChanged(nameof(DisplaySummary)); } }
    }

    [Range(0, 300)]
    public int DurationSeconds
    {
        get => _durationSeconds;
        set { if (SetField(ref _durationSeconds, value)) { OnPropertyChanged(nameof(DisplayLabel)); OnPropertyChanged(nameof(DisplaySummary)); } }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    /// <summary>
    /// When multiple rules match an event, higher priority wins.
    /// </summary>
    public bool IsPriority
    {
        get => _isPriority;
        set => SetField(ref _isPriority, value);
    }

    /// <summary>
    /// Turn off all other mapped sources (except the rule source itself) before this one.
    /// </summary>
    public bool TurnOffActiveSources
    {
        get => _turnOffActiveSources;
        set => SetField(ref _turnOffActiveSources, value);
    }

    public string DisplayLabel => $"{GiftName} -> {ObsSourceName} ({DelaySeconds}s delay, {DurationSeconds}s duration)";
    public string DisplaySummary
    {
        get
        {
            // A blank source reads "No source" here, while DisplayLabel prints it unchanged.
            var source = string.IsNullOrWhiteSpace(ObsSourceName) ? "No source" : ObsSourceName;
            // A zero delay is left out: source "Cam", delay 0, duration 5 gives "OBS Cam / 5s";
            // delay 3 gives "OBS Cam / 3s delay / 5s".
            if (DelaySeconds > 0)
                return $"OBS {source} / {DelaySeconds}s delay / {DurationSeconds}s";
            return $"OBS {source} / {DurationSeconds}s";
        }
    }

    /// <summary>
    /// Assigns through the setters, so any trim or clamp that changes a value raises the usual
    /// notifications; for example a delay of 450 becomes 300.
    /// </summary>
    public void Normalize()
    {
        GiftName = GiftName?.Trim() ?? string.Empty;
        ObsSourceName = ObsSourceName?.Trim() ?? string.Empty;
        DelaySeconds = Math.Clamp(DelaySeconds, 0, 300);
        DurationSeconds = Math.Clamp(DurationSeconds, 0, 300);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns whether the value changed so setters can chain dependent notifications; Equals
    /// compares strings by value and handles null.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
