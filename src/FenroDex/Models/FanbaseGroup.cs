/*
 * Describes a member group whose chat command triggers a device action or a Rage Mode profile,
 * limited to a number of redemptions per reset period. Each setter clamps or defaults its input
 * and, when the stored value changes, also notifies the computed DisplaySummary that reads it.
 * Normalize sends every value back through the setters, limits ActionType to the four known kinds
 * and applies the one cross-field rule: a birthday-only group resets yearly. Members is a plain
 * settable collection with no notification into the group's summary.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace FenroDex.Models;

public sealed class FanbaseGroup : INotifyPropertyChanged
{
    /// <summary>
    /// New groups get a 32-character hex id, since GUID format "N" drops the hyphens.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N");
    private string _name = "New Group";
    private string _command = string.Empty;
    private string _actionType = "Shock";
    private int _intensity = 50;
    private double _durationSeconds = 5;
    private string _targetDevice = "All";
    private bool _useOscillating;
    private FanbaseResetPeriod _resetPeriod;
    private int _redemptionsPerPeriod = 1;
    private bool _requiresBirthday;
    private bool _isEnabled = true;

    /// <summary>
    /// The action type that runs Rage Mode for this group.
    /// </summary>
    public const string ActionTypeRage = "Rage Mode";
    /// <summary>
    /// Only used when ActionType is Rage Mode.
    /// </summary>
    private int _rageProfile = 1;

    public ObservableCollection<FanbaseMember> Members { get; set; } = new();

    public string Id
    {
        get => _id;
        // A blank id is swapped for a fresh GUID, so Id is never empty after assignment.
        set => SetField(ref _id, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value);
    }

    [Required]
    [StringLength(60)]
    public string Name
    {
        get => _name;
        set
        {
            // Blank names fall back to "New Group"; others are trimmed.
            if (SetField(ref _name, string.IsNullOrWhiteSpace(value) ? "New Group" : value.Trim()))
            {
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    [StringLength(50)]
    public string Command
    {
        get => _command;
        set
        {
            if (SetField(ref _command, value?.Trim().TrimStart('!') ?? string.Empty))
            {
                OnPropertyChanged(nameof(DisplayCommand));
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    public string DisplayCommand => string.IsNullOrWhiteSpace(Command) ? "!command" : "!" + Command;

    public string ActionType
    {
        get => _actionType;
        set
        {
            // Any non-blank text is accepted here; only Normalize limits it to the four known
            // action types.
            if (SetField(ref _actionType, string.IsNullOrWhiteSpace(value) ? "Shock" : value))
            {
                OnPropertyChanged(nameof(IsRageAction));
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    /// <summary>
    /// Compared ignoring case.
    /// </summary>
    public bool IsRageAction => string.Equals(ActionType, ActionTypeRage, StringComparison.OrdinalIgnoreCase);

    /// <summary>Which Rage Mode profile (1–3) to run.</summary>
    [Range(1, 3)]
    public int RageProfile
    {
        get => _rageProfile;
        set
        {
            // Out-of-range values reset to 1 rather than to the nearest bound, so 5 becomes 1, not
            // 3.
            if (SetField(ref _rageProfile, value is < 1 or > 3 ? 1 : value))
            {
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    [Range(0, 100)]
    public int Intensity
    {
        get => _intensity;
        set
        {
            if (SetField(ref _intensity, Math.Clamp(value, 0, 100)))
            {
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    [Range(0.1, 15.0)]
    public double DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            // Clamped, so 0 becomes 0.1 and 20 becomes 15.
            if (SetField(ref _durationSeconds, Math.Clamp(value, 0.1, 15.0)))
            {
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    public string TargetDevice
    {
        get => _targetDevice;
        set => SetField(ref _targetDevice, string.IsNullOrWhiteSpace(value) ? "All" : value);
    }

    /// <summary>Use the oscillating mode instead of the continuous one.</summary>
    public bool UseOscillating
    {
        get => _useOscillating;
        set => SetField(ref _useOscillating, value);
    }

    public FanbaseResetPeriod ResetPeriod
    {
        get => _resetPeriod;
        set
        {
            if (SetField(ref _resetPeriod, value))
            {
                OnPropertyChanged(nameof(ResetPeriodLabel));
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    /// <summary>
    /// Any period other than Monthly, Weekly or Yearly reads "ever".
    /// </summary>
    public string ResetPeriodLabel => ResetPeriod switch
    {
        FanbaseResetPeriod.Monthly => "per month",
        FanbaseResetPeriod.Weekly => "per week",
        FanbaseResetPeriod.Yearly => "per year",
        _ => "ever",
    };

    [Range(1, 100)]
    public int RedemptionsPerPeriod
    {
        get => _redemptionsPerPeriod;
        set
        {
            // The lower bound of 1 means a group always allows at least one redemption per period.
            if (SetField(ref _redemptionsPerPeriod, Math.Clamp(value, 1, 100)))
            {
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    /// <summary>Birthday-only group. Normalize forces the reset period to Yearly.</summary>
    public bool RequiresBirthday
    {
        get => _requiresBirthday;
        set
        {
            if (SetField(ref _requiresBirthday, value))
            {
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    /// <summary>
    /// Example: command "zap", Shock, 40, 2.5 s, 3 weekly gives "!zap → Shock 40% / 2.5s · 3 per
    /// week"; "0.#" drops a trailing zero, so 5.0 shows as "5s", and Rage groups show their profile
    /// instead of intensity and duration.
    /// </summary>
    public string DisplaySummary =>
        $"{DisplayCommand} → {(IsRageAction ? $"🔥 RAGE MODE {RageProfile}" : $"{ActionType} {Intensity}% / {DurationSeconds:0.#}s")}" +
        $" · {RedemptionsPerPeriod} {ResetPeriodLabel}" +
        (RequiresBirthday ? " · birthday only" : string.Empty);

    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(Id))
        {
            Id = Guid.NewGuid().ToString("N");
        }

        Name = string.IsNullOrWhiteSpace(Name) ? "New Group" : Name.Trim();
        Command = Command?.Trim().TrimStart('!') ?? string.Empty;
        // The pattern match is exact and case-sensitive; any other text becomes "Shock".
        ActionType = ActionType is "Shock" or "Vibrate" or "Beep" or ActionTypeRage ? ActionType : "Shock";
        RageProfile = Math.Clamp(RageProfile, 1, 3);
        Intensity = Math.Clamp(Intensity, 0, 100);
        DurationSeconds = Math.Clamp(DurationSeconds, 0.1, 15.0);
        RedemptionsPerPeriod = Math.Clamp(RedemptionsPerPeriod, 1, 100);
        TargetDevice = string.IsNullOrWhiteSpace(TargetDevice) ? "All" : TargetDevice;
        // Setting RequiresBirthday alone leaves ResetPeriod unchanged; the switch to Yearly only
        // happens here.
        if (RequiresBirthday && ResetPeriod != FanbaseResetPeriod.Yearly)
        {
            ResetPeriod = FanbaseResetPeriod.Yearly;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // For DurationSeconds this is an exact double comparison, so any different value counts as
        // a change.
        if (Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
