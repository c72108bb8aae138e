/*
 * Bindable settings for Rage Mode, plus a checkbox row for its shocker list. RageModeConfig raises
 * PropertyChanged through Set only when a value really changes. RageShockerChoice reports each
 * tick both as PropertyChanged and through a callback given at construction.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FenroDex.Models;

public sealed class RageModeConfig : INotifyPropertyChanged
{
    private bool _enabled;
    private int _giftId;
    private string _giftName = string.Empty;
    private int _peakIntensity = 100;
    private double _durationSeconds = 45;
    private int _cooldownSeconds = 180;
    private string _actionType = "Shock";
    private string _pattern = "Sustained Max";
    private string _targetDevice = "All";
    private bool _disableAfterUse;
    private bool _megaRage;

    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value);
    }

    public string GiftName
    {
        get => _giftName;
        set
        {
            // A null name is ignored, leaving the previous name in place and raising no event, so
            // GiftName is never null.
            if (value is null)
            {
                return;
            }

            Set(ref _giftName, value);
        }
    }
    public int GiftId
    {
        get => _giftId;
        set => Set(ref _giftId, value);
    }
    public int PeakIntensity
    {
        get => _peakIntensity;
        set => Set(ref _peakIntensity, value);
    }
    public double DurationSeconds
    {
        get => _durationSeconds;
        set => Set(ref _durationSeconds, value);
    }
    public int CooldownSeconds
    {
        get => _cooldownSeconds;
        set => Set(ref _cooldownSeconds, value);
    }
    public string ActionType
    {
        get => _actionType;
        // Null falls back to the default text, so ActionType, Pattern and TargetDevice are never
        // null either.
        set => Set(ref _actionType, value ?? "Shock");
    }
    public string Pattern
    {
        get => _pattern;
        set => Set(ref _pattern, value ?? "Sustained Max");
    }
    public string TargetDevice
    {
        get => _targetDevice;
        set => Set(ref _targetDevice, value ?? "All");
    }
    public bool DisableAfterUse
    {
        get => _disableAfterUse;
        set => Set(ref _disableAfterUse, value);
    }
    public bool MegaRage
    {
        get => _megaRage;
        set => Set(ref _megaRage, value);
    }

    /// <summary>Shockers Rage Mode leaves out.</summary>
    public List<int> ExcludedShockerIds { get; set; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Compares with the type's default equality before storing, so an equal value is a no-op:
    /// setting PeakIntensity to 100 while it is 100 sends nothing. The name comes from
    /// CallerMemberName, so properties pass none.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// One entry in Rage Mode's shocker list. <see cref="INotifyPropertyChanged"/> so
/// the window can tell the config whenever a box is ticked.
/// </summary>
public sealed class RageShockerChoice : INotifyPropertyChanged
{
    private readonly Action _changed;
    private bool _isChecked;

    public RageShockerChoice(int shockerId, string label, bool isChecked, Action changed)
    {
        ShockerId = shockerId;
        Label = label;
        // The constructor sets the field directly, so building a choice neither raises
        // PropertyChanged nor calls the callback.
        _isChecked = isChecked;
        _changed = changed;
    }

    public int ShockerId { get; }
    public string Label { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
            {
                return;
            }

            _isChecked = value;
            // PropertyChanged fires before the callback runs; an unchanged value skips both.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            _changed();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
