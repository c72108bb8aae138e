/*
 * Holds one gift-to-clip jumpscare rule whose properties raise PropertyChanged through SetField,
 * so a bound editor sees each edit. Setters that change what is shown also announce
 * DisplaySummary, and the clip setters announce SelectedClipKey, so those derived values stay
 * current. SelectedClipKey folds the random flag and the file name into one value by using
 * JumpscareClip.RandomFileName as a sentinel. Normalize re-runs the stored values through the
 * setters to trim and clamp them.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace FenroDex.Models;

/// <summary>
/// Maps a TikTok gift to a jumpscare clip. When a matching gift is received,
/// the clip previously selected for this rule is played once through system
/// audio (same Windows default output as ChatReader speech).
/// </summary>
public sealed class JumpscareMappingRule : INotifyPropertyChanged
{
    /// <summary>
    /// Plain auto-property, so changing Id raises no PropertyChanged event.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    private string _giftName = string.Empty;
    private int _giftId;
    private string _clipFileName = string.Empty;
    private int _volume = 100;
    private bool _useRandomClip;
    private bool _isEnabled = true;
    private int _cooldownSeconds;
    private string _label = "New jumpscare";

    [Required, StringLength(200)]
    public string GiftName
    {
        get => _giftName;
        set
        {
            // A null assignment is ignored and the previous name stays.
            if (value is null)
                return;

            if (SetField(ref _giftName, value))
                OnPropertyChanged(nameof(DisplaySummary));
        }
    }

    public int GiftId
    {
        get => _giftId;
        // Negative IDs are stored as 0; for example, -5 becomes 0.
        set => SetField(ref _giftId, System.Math.Max(0, value));
    }

    public string ClipFileName
    {
        get => _clipFileName;
        set
        {
            if (SetField(ref _clipFileName, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(DisplaySummary));
                OnPropertyChanged(nameof(SelectedClipKey));
            }
        }
    }

    public bool UseRandomClip
    {
        get => _useRandomClip;
        set
        {
            if (SetField(ref _useRandomClip, value))
            {
                OnPropertyChanged(nameof(DisplaySummary));
                OnPropertyChanged(nameof(SelectedClipKey));
            }
        }
    }

    public string SelectedClipKey
    {
        get => UseRandomClip ? JumpscareClip.RandomFileName : ClipFileName;
        set
        {
            if (value is null)
                return;

            // Selecting the sentinel only turns random on and leaves ClipFileName as it was, so
            // turning random off later restores the earlier clip.
            if (value == JumpscareClip.RandomFileName)
            {
                UseRandomClip = true;
                return;
            }

            // Random is cleared before the file name is set, so the key read back afterwards is
            // the new file name.
            UseRandomClip = false;
            ClipFileName = value;
        }
    }

    [Range(0, 100)]
    public int Volume
    {
        get => _volume;
        // Out-of-range values are clamped rather than rejected; for example, 150 becomes 100 and
        // -3 becomes 0.
        set => SetField(ref _volume, System.Math.Clamp(value, 0, 100));
    }

    [Range(0, 3600)]
    public int CooldownSeconds
    {
        get => _cooldownSeconds;
        set => SetField(ref _cooldownSeconds, System.Math.Max(0, value));
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    [StringLength(200)]
    public string Label
    {
        get => _label;
        set => SetField(ref _label, value ?? "New jumpscare");
    }

    public string DisplaySummary
    {
        get
        {
            // Example: with GiftName "Rose" and ClipFileName "scary_door-01.mp3", the summary is
            // "💀 Rose → Scary Door 01".
            string clip = UseRandomClip
                ? "🎲 Random"
                : string.IsNullOrWhiteSpace(ClipFileName)
                    ? "(no clip)"
                    : JumpscareClip.DeriveDisplayName(ClipFileName);

            string gift = string.IsNullOrWhiteSpace(GiftName) ? "(no gift)" : GiftName;
            return "💀 " + gift + " → " + clip;
        }
    }

    public void Normalize()
    {
        GiftName = GiftName?.Trim() ?? string.Empty;
        ClipFileName = ClipFileName?.Trim() ?? string.Empty;
        // A blank label becomes "Jumpscare", not the "New jumpscare" that the setter substitutes
        // for null.
        Label = string.IsNullOrWhiteSpace(Label) ? "Jumpscare" : Label.Trim();
        GiftId = System.Math.Max(0, GiftId);
        Volume = System.Math.Clamp(Volume, 0, 100);
        CooldownSeconds = System.Math.Max(0, CooldownSeconds);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // An equal value returns false and raises no event, so callers also skip their dependent
        // notifications.
        if (Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
