using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace FenroDex.Models;

/// <summary>
/// Bindable gift-to-action rule. Each setter raises its own change, and any setter that feeds the
/// display strings also raises DisplayLabel and DisplaySummary.
/// </summary>
public sealed class GiftMappingRule : INotifyPropertyChanged
{
    public string Id { get; set; } = string.Empty;
    private string _giftName = string.Empty;
    private string _actionType = "Shock";
    private int _intensity = 20;
    private double _durationSeconds = 1.5;
    private int _giftId;
    private string _imageHash = string.Empty;
    private string _imageUrl = string.Empty;
    private bool _useRandomRange;
    private int _cooldownOverrideSeconds;
    private string _label = "New mapping";
    private string _targetDevice = "All";
    private bool _isEnabled = true;
    private bool _useOscillating;
    private bool _useRandom1;
    private bool _useRandom2;
    private bool _useRandomAction;

    [Required, StringLength(200)]
    public string GiftName
    {
        get => _giftName;
        set
        {
            // A null assignment is ignored, so the previous name is kept. ActionType and Label
            // fall back to a default instead.
            if (value is null)
                return;

            if (SetField(ref _giftName, value))
            {
                OnPropertyChanged(nameof(DisplayLabel));
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    /// <summary>
    /// TikTok gift ID (e.g. 5655 for Rose). 0 means not set — match falls back to GiftName only.
    /// Images in the app are looked up by this ID for bundled gifts and by hash for custom ones.
    /// </summary>
    public int GiftId
    {
        get => _giftId;
        // Negative IDs are stored as 0, the "not set" value, so matching falls back to GiftName.
        set => SetField(ref _giftId, System.Math.Max(0, value));
    }

    /// <summary>
    /// Content hash of a user-uploaded gift image, set by GiftImageStore.SaveCustomImage.
    /// Empty string for gifts that use the bundled CDN images.
    /// </summary>
    public string ImageHash
    {
        get => _imageHash;
        set => SetField(ref _imageHash, value?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Live URL to a per-mapping custom image. Set via the rule editor when the
    /// streamer uploads their own artwork — this overrides the global GiftIconUrl
    /// and the bundled bundle by hash, for that rule only.
    /// </summary>
    public string ImageUrl
    {
        get => _imageUrl;
        set
        {
            // A whitespace-only URL trims to empty, so HasOwnImage reads false. HasOwnImage is
            // computed from _imageUrl, so it must be raised from here.
            if (SetField(ref _imageUrl, value?.Trim() ?? string.Empty))
                OnPropertyChanged(nameof(HasOwnImage));
        }
    }

    /// <summary>True when this rule has its own live image URL set.</summary>
    public bool HasOwnImage => _imageUrl.Length > 0;

    [Required, StringLength(20)]
    public string ActionType
    {
        get => _actionType;
        set
        {
            // Null resets to "Shock". Any other string is stored as given, and DisplaySummary
            // shows "•" for a value it does not recognise.
            if (SetField(ref _actionType, value ?? "Shock"))
            {
                OnPropertyChanged(nameof(DisplayLabel));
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
            // The setter stores out-of-range values as given. Normalize is what clamps to 0–100.
            if (SetField(ref _intensity, value))
            {
                OnPropertyChanged(nameof(DisplayLabel));
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    /// <summary>
    /// When true, a random intensity between the device's RandomMinIntensity
    /// and RandomMaxIntensity is chosen on each fire. Overrides Intensity.
    /// </summary>
    public bool UseRandomRange
    {
        get => _useRandomRange;
        set
        {
            if (SetField(ref _useRandomRange, value))
            {
                // Turning one tier on turns the other two off. The nested setters only cascade
                // when a value actually changes, so this stops after one level. Turning a tier off
                // touches nothing, so all three may be false. UseOscillating is not part of this
                // exclusion.
                if (value) { UseRandom1 = false; UseRandom2 = false; }
                OnPropertyChanged(nameof(DisplayLabel));
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    /// <summary>
    /// When true, uses Random 1 tier (1-10) instead of a fixed Intensity or device range.
    /// Mutually exclusive with UseRandomRange.
    /// </summary>
    public bool UseRandom1
    {
        get => _useRandom1;
        set
        {
            if (SetField(ref _useRandom1, value))
            {
                // Same exclusion as UseRandomRange, seen from Random 1.
                if (value) { UseRandomRange = false; UseRandom2 = false; }
                OnPropertyChanged(nameof(DisplayLabel));
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    /// <summary>
    /// When true, uses Random 2 tier (5-15) instead of a fixed Intensity or device range.
    /// Mutually exclusive with UseRandomRange and UseRandom1.
    /// </summary>
    public bool UseRandom2
    {
        get => _useRandom2;
        set
        {
            if (SetField(ref _useRandom2, value))
            {
                // Same exclusion, seen from Random 2.
                if (value) { UseRandomRange = false; UseRandom1 = false; }
                OnPropertyChanged(nameof(DisplayLabel));
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    /// <summary>
    /// When true, the action type is picked randomly (Shock, Vibrate, or Beep)
    /// on each fire. Overrides ActionType.
    /// </summary>
    public bool UseRandomAction
    {
        get => _useRandomAction;
        set
        {
            // Independent of the intensity tier flags. It can be combined with any of them.
            if (SetField(ref _useRandomAction, value))
            {
                OnPropertyChanged(nameof(DisplayLabel));
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    [Range(0.1, 15)]
    public double DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            // Not clamped here. Normalize clamps 0.1–15, e.g. 0 becomes 0.1 and 20 becomes 15.
            if (SetField(ref _durationSeconds, value))
            {
                OnPropertyChanged(nameof(DisplayLabel));
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    /// <summary>
    /// When non-zero, overrides the global GiftCooldownSeconds for this specific
    /// gift rule. Zero means use the app-wide setting.
    /// </summary>
    [Range(0, 3600)]
    public int CooldownOverrideSeconds
    {
        get => _cooldownOverrideSeconds;
        set => SetField(ref _cooldownOverrideSeconds, value);
    }

    [StringLength(200)]
    public string Label
    {
        get => _label;
        set => SetField(ref _label, value ?? "New mapping");
    }

    /// <summary>
    /// Which device to fire when this gift is received. The default "All" means
    /// every connected device of the configured type gets the command. Specify
    /// a device name to target just one — e.g. "Striker" or "Tickler" for
    /// multi-pair OG+ setups.
    /// </summary>
    public string TargetDevice
    {
        get => _targetDevice;
        set
        {
            if (value is null)
                return;

            // Null is ignored, so the "All" default survives a null load.
            SetField(ref _targetDevice, value);
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    /// <summary>
    /// When true, plays medium → high → medium → low across the fixed duration (one intensity per quarter).
    /// End intensity returns to whatever oscillation value would be in the final slice (low).
    /// </summary>
    public bool UseOscillating
    {
        get => _useOscillating;
        set
        {
            if (SetField(ref _useOscillating, value))
            {
                OnPropertyChanged(nameof(DisplayLabel));
                OnPropertyChanged(nameof(DisplaySummary));
            }
        }
    }

    /// <summary>Short label for a table cell when random action is on.</summary>
    public string ActionLabel => UseRandomAction ? "Random" : ActionType;

    /// <summary>Short label for a table cell when a random intensity tier is on.</summary>
    public string IntensityLabel =>
        UseRandom1 ? "Random Tier 1" :
        UseRandom2 ? "Random Tier 2" :
        UseRandomRange ? "Random" :
        UseOscillating ? "Oscillate" :
        Intensity.ToString();

    /// <summary>True when any random/oscillate intensity mode is active.</summary>
    public bool IntensityIsRolled => UseRandom1 || UseRandom2 || UseRandomRange || UseOscillating;

    /// <summary>
    /// DisplayLabel and DisplaySummary read the table-cell labels, so a tier flag shows as text,
    /// e.g. "Rose -&gt; Shock (Random Tier 1, 1.5s)".
    /// </summary>
    private string ActionText => ActionLabel;
    private string IntensityText => IntensityLabel;

    /// <summary>Long form for hover tooltips.</summary>
    public string DisplayLabel =>
        $"{GiftName} -> {ActionText} ({IntensityText}, {DurationSeconds:0.0}s)";

    /// <summary>
    /// Short, compact label for tight table cells, e.g. "⚡ Shock 30 / 1.0s".
    /// </summary>
    public string DisplaySummary
    {
        get
        {
            // UseRandomAction wins over ActionType for the glyph. For example, Shock 30 at 1.0
            // gives "⚡ Shock 30 / 1.0s".
            string glyph = UseRandomAction
                ? "🎲"
                : ActionType switch
                {
                    "Shock"   => "⚡",
                    "Vibrate" => "📳",
                    "Beep"    => "🔔",
                    _         => "•"
                };

            // Oscillation adds a prefix, e.g. Vibrate oscillating at 2 seconds gives "∿ 📳 Vibrate
            // Oscillate / 2.0s".
            string prefix = UseOscillating ? $"∿ {glyph}" : glyph;
            return $"{prefix} {ActionText} {IntensityText} / {DurationSeconds:0.0}s";
        }
    }

    /// <summary>
    /// Runs every change through the setters, so bindings see each correction. Three special
    /// ActionType values become the matching flag plus "Shock". The flag is set before ActionType
    /// changes, and any other ActionType is left alone.
    /// </summary>
    public void Normalize()
    {
        GiftName = GiftName?.Trim() ?? string.Empty;
        // A blank Label becomes "Mapping", not the constructor's "New mapping".
        Label = string.IsNullOrWhiteSpace(Label) ? "Mapping" : Label.Trim();
        GiftId = System.Math.Max(0, GiftId);
        // The hash is lowercased only here. The setter itself only trims.
        ImageHash = ImageHash?.Trim().ToLowerInvariant() ?? string.Empty;
        switch (ActionType)
        {
            case "Random 1":
                UseRandom1 = true;
                ActionType = "Shock";
                break;
            case "Random 2":
                UseRandom2 = true;
                ActionType = "Shock";
                break;
            case "Random Action":
                UseRandomAction = true;
                ActionType = "Shock";
                break;
        }
        // For example, 150 becomes 100 and -5 becomes 0.
        Intensity = System.Math.Clamp(Intensity, 0, 100);
        DurationSeconds = System.Math.Clamp(DurationSeconds, 0.1, 15.0);
        // Only negatives are corrected. Values above 3600 are kept.
        CooldownOverrideSeconds = System.Math.Max(0, CooldownOverrideSeconds);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // No event fires when the value is unchanged. The false return lets callers skip the
        // dependent notifications.
        if (Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
