/*
 * Persists one shocker entry: its share code and label, capability flags and limits, validation
 * state, the account or service it belongs to (two PiShock accounts or OpenShock), OpenShock ids
 * and an operator disable flag. Each setter goes through SetField and raises PropertyChanged only
 * on a real change; Account also announces its two derived flags. Members marked JsonIgnore are
 * computed or runtime-only and stay out of the saved JSON.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FenroDex.Models;

/// <summary>
/// Persisted shocker share code with validation results from PiShock API.
/// </summary>
public sealed class PiShockDeviceEntry : INotifyPropertyChanged
{
    private string _shareCode = string.Empty;
    private string _label = "Shocker";
    private bool _isValidated;
    private string _validationStatus = "Not checked";
    /// <summary>
    /// ShockerId stays 0 until something assigns it; DisplayLabel treats 0 as no id.
    /// </summary>
    private int _shockerId;
    private int _hubId;
    private bool _canShock = true;
    private bool _canVibrate = true;
    private bool _canBeep = true;
    /// <summary>
    /// Default limits when nothing else is stored: intensity 100 and 15000 ms.
    /// </summary>
    private int _maxIntensity = 100;
    private int _maxDurationMs = 15000;

    public string ShareCode
    {
        get => _shareCode;
        set => SetField(ref _shareCode, value);
    }

    public string Label
    {
        get => _label;
        set => SetField(ref _label, value);
    }

    public bool IsValidated
    {
        get => _isValidated;
        set => SetField(ref _isValidated, value);
    }

    public string ValidationStatus
    {
        get => _validationStatus;
        set => SetField(ref _validationStatus, value);
    }

    public int ShockerId
    {
        get => _shockerId;
        set => SetField(ref _shockerId, value);
    }

    public int HubId
    {
        get => _hubId;
        set => SetField(ref _hubId, value);
    }

    public bool CanShock
    {
        get => _canShock;
        set => SetField(ref _canShock, value);
    }

    public bool CanVibrate
    {
        get => _canVibrate;
        set => SetField(ref _canVibrate, value);
    }

    public bool CanBeep
    {
        get => _canBeep;
        set => SetField(ref _canBeep, value);
    }

    public int MaxIntensity
    {
        get => _maxIntensity;
        set => SetField(ref _maxIntensity, value);
    }

    public int MaxDurationMs
    {
        get => _maxDurationMs;
        set => SetField(ref _maxDurationMs, value);
    }

    /// <summary>0 = first PiShock account, 1 = second PiShock account, 2 = OpenShock.</summary>
    private int _account;
    public int Account
    {
        get => _account;
        set
        {
            // IsSecondAccount and IsOpenShock are computed from Account, so they are announced
            // here only after an actual change; going from 0 to 2 tells a bound view IsOpenShock
            // is now true.
            if (SetField(ref _account, value))
            {
                // Notify both derived props so they track Account without per-setter duplication.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSecondAccount)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOpenShock)));
            }
        }
    }
    /// <summary>True when Account == 1.</summary>
    [JsonIgnore] public bool IsSecondAccount => Account == 1;

    /// <summary>
    /// The Account value that marks an entry as OpenShock rather than PiShock.
    /// </summary>
    public const int OpenShockAccount = 2;
    [JsonIgnore] public bool IsOpenShock => Account == OpenShockAccount;

    private string _openShockId = string.Empty;
    public string OpenShockId
    {
        get => _openShockId;
        // Null is stored as an empty string, so readers never see null for either OpenShock id.
        set => SetField(ref _openShockId, value ?? string.Empty);
    }

    private string _openShockHubId = string.Empty;
    /// <summary>OpenShock-only: hub (device) id.</summary>
    public string OpenShockHubId
    {
        get => _openShockHubId;
        set => SetField(ref _openShockHubId, value ?? string.Empty);
    }

    private bool _isDisabled;
    /// <summary>Operator-toggled flag that marks this device as disabled.</summary>
    public bool IsDisabled
    {
        get => _isDisabled;
        set => SetField(ref _isDisabled, value);
    }

    private bool _isUsbReachable;
    /// <summary>
    /// Runtime-only reachability state, excluded from JSON so it is not saved.
    /// </summary>
    [JsonIgnore]
    public bool IsUsbReachable
    {
        get => _isUsbReachable;
        set => SetField(ref _isUsbReachable, value);
    }

    /// <summary>
    /// Uses a non-blank Label first, else "Shocker #42" when ShockerId is 42, else the raw
    /// ShareCode.
    /// </summary>
    [JsonIgnore]
    public string DisplayLabel => !string.IsNullOrWhiteSpace(Label) ? Label : (ShockerId > 0 ? $"Shocker #{ShockerId}" : ShareCode);

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returning false on an equal value suppresses the event and, in Account's setter, the
        // derived notifications.
        if (Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
