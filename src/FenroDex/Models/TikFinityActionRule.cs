using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace FenroDex.Models;

/// <summary>
/// One action offered to the TikFinity plugin: TikFinity shows it as a command and
/// calls it by <see cref="ActionId"/>; it fires like a gift mapping.
/// </summary>
public sealed class TikFinityActionRule : INotifyPropertyChanged
{
    private string _actionId = string.Empty;
    private string _actionName = "Action";
    private string _actionType = "Shock";
    private int _intensity = 20;
    private double _durationSeconds = 1.5;
    private int _cooldownOverrideSeconds;
    private string _targetDevice = "All";
    private bool _isEnabled = true;
    private bool _useRandomRange;
    private bool _useRandom1;
    private bool _useRandom2;
    private bool _useRandomAction;
    private bool _useOscillating;

    /// <summary>A fresh id for a new action.</summary>
    public static string NewActionId() => Guid.NewGuid().ToString("N");

    /// <summary>The id TikFinity calls the action by.</summary>
    public string ActionId
    {
        get => _actionId;
        set => SetField(ref _actionId, value ?? string.Empty);
    }

    [StringLength(200)]
    public string ActionName
    {
        get => _actionName;
        set => SetField(ref _actionName, value ?? string.Empty);
    }

    [Required, StringLength(20)]
    public string ActionType
    {
        get => _actionType;
        set => SetField(ref _actionType, value ?? "Shock");
    }

    [Range(0, 100)]
    public int Intensity
    {
        get => _intensity;
        set => SetField(ref _intensity, value);
    }

    [Range(0.1, 15)]
    public double DurationSeconds
    {
        get => _durationSeconds;
        set => SetField(ref _durationSeconds, value);
    }

    /// <summary>Non-zero overrides the app-wide cooldown for this action.</summary>
    [Range(0, 3600)]
    public int CooldownOverrideSeconds
    {
        get => _cooldownOverrideSeconds;
        set => SetField(ref _cooldownOverrideSeconds, value);
    }

    public string TargetDevice
    {
        get => _targetDevice;
        set => SetField(ref _targetDevice, value ?? "All");
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    /// <summary>A random intensity from 1 to 100 on each fire.</summary>
    public bool UseRandomRange
    {
        get => _useRandomRange;
        set
        {
            if (SetField(ref _useRandomRange, value) && value) { UseRandom1 = false; UseRandom2 = false; }
        }
    }

    /// <summary>A random intensity from the Random 1 tier.</summary>
    public bool UseRandom1
    {
        get => _useRandom1;
        set
        {
            if (SetField(ref _useRandom1, value) && value) { UseRandomRange = false; UseRandom2 = false; }
        }
    }

    /// <summary>A random intensity from the Random 2 tier.</summary>
    public bool UseRandom2
    {
        get => _useRandom2;
        set
        {
            if (SetField(ref _useRandom2, value) && value) { UseRandomRange = false; UseRandom1 = false; }
        }
    }

    /// <summary>Shock or vibrate, picked at random on each fire.</summary>
    public bool UseRandomAction
    {
        get => _useRandomAction;
        set => SetField(ref _useRandomAction, value);
    }

    /// <summary>Medium → high → medium → low across the duration.</summary>
    public bool UseOscillating
    {
        get => _useOscillating;
        set => SetField(ref _useOscillating, value);
    }

    /// <summary>True when the intensity is rolled on each fire (any random tier).</summary>
    public bool UsesRandomIntensity => UseRandom1 || UseRandom2 || UseRandomRange;

    public void Normalize()
    {
        ActionId = ActionId?.Trim() ?? string.Empty;
        ActionName = ActionName?.Trim() ?? string.Empty;
        Intensity = System.Math.Clamp(Intensity, 0, 100);
        DurationSeconds = System.Math.Clamp(DurationSeconds, 0.1, 15.0);
        CooldownOverrideSeconds = System.Math.Max(0, CooldownOverrideSeconds);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
