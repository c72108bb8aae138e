using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FenroDex.Models;

/// <summary>
/// Personal gift configuration for "Mega Ultra Rage Mode" — combines rage mode
/// (per-estim-type overrides) with a TENS program enforcement + custom audio
/// playback, all triggered by a single gift.
///
/// Edited on its own Statistics tab page (NOT shown in the generic Mappings table).
/// One trigger = one press:
///   1. Starts rage mode using the configured Rage Mode 1/2/3 profile — overriding the
///      streamer's own manual settings as long as the gift override is enabled.
///   2. Forcibly enforces the configured TENS program (e.g. Massage at level 3) and
///      schedules an automatic return to the pre-existing program after
///      <see cref="TensDurationSeconds"/> seconds.
///   3. If <see cref="SoundPath"/> is set, plays it through ChatReader / SpeechService at
///      <see cref="SoundVolume"/>%.
/// Triggers can be queued (each fires its own duration), or the streamer can enable
/// "Stop all active estim actions on new trigger" so a new gift cancels in-flight estim
/// before running. Custom audio still finishes and must be stopped manually.
/// </summary>
public sealed class MegaUltraRageRule : INotifyPropertyChanged
{
    /// <summary>Gift display name as it appears in the TikTok events feed.</summary>
    private string _giftName = string.Empty;

    /// <summary>
    /// Numeric TikTok gift ID. Match resolver tries this first, falls back to
    /// case-insensitive name match. 0 = "name match only".
    /// </summary>
    private int _giftId;

    /// <summary>Whether this rule is currently active. Disabled rules are retained but never fire.</summary>
    private bool _isEnabled = true;

    /// <summary>Which Rage Mode profile to use while this gift is active (1, 2, or 3).</summary>
    private int _rageProfile = 1;

    /// <summary>
    /// Cooldown in seconds between consecutive firings of this gift rule.
    /// 0 = no cooldown (every gift ID fires the rule).
    /// </summary>
    private int _cooldownSeconds = 120;

    /// <summary>
    /// Which JKA2 program (0-4) to enforce during the trigger. Defaults to Massage (4) — the
    /// most aggressive of the bundled programs.
    /// </summary>
    private int _tensProgramId = 4;

    /// <summary>
    /// Intensity (0-15) to set when enforcing <see cref="TensProgramId"/>. The watchdog reapplies
    /// this on any external change so the streamer can't slip lower. Defaults to level 3.
    /// </summary>
    private int _tensIntensity = 3;

    /// <summary>
    /// How long (seconds) to hold the enforced TENS program before restoring whatever the streamer
    /// was doing. Defaults to 15 s.
    /// </summary>
    private double _tensDurationSeconds = 15;

    /// <summary>
    /// Fully-resolved local file path of a custom audio clip to play while the rule is active —
    /// downloaded via the in-app downloader and stored in
    /// %APPDATA%/FenroDex/DownloadedSounds/. Empty string = no sound.
    /// </summary>
    private string _soundPath = string.Empty;

    /// <summary>Audio playback volume (0-100). Maps to SpeechService.PlaySoundFileAsync.</summary>
    private int _soundVolume = 80;

    /// <summary>
    /// Runtime-only warning text. It is not serialized and Clone does not copy it.
    /// </summary>
    private string _rageWarning = string.Empty;

    /// <summary>
    /// Not serialized, so a restart forgets the last firing. The MinValue start makes any
    /// elapsed-time check against it report a very long gap.
    /// </summary>
    [JsonIgnore]
    public DateTime LastFiredUtc { get; set; } = DateTime.MinValue;

    public string GiftName
    {
        get => _giftName;
        set
        {
            // Null is ignored and the previous name is kept.
            if (value is null) return;
            if (SetField(ref _giftName, value)) OnSummariesChanged();
        }
    }

    public int GiftId
    {
        get => _giftId;
        set => SetField(ref _giftId, System.Math.Max(0, value));
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    public int RageProfile
    {
        get => _rageProfile;
        set
        {
            // The value is clamped before the equality check, so 0 stores 1. A clamped value equal
            // to the current one raises nothing.
            if (!SetField(ref _rageProfile, System.Math.Clamp(value, 1, 3))) return;
            OnPropertyChanged(nameof(RageProfileDisplay));
            OnSummariesChanged();
        }
    }

    [JsonIgnore]
    public string RageProfileDisplay
    {
        get => $"Rage Mode {_rageProfile}";
        set
        {
            if (value is null) return;
            // Accepts only "Rage Mode 1" to "Rage Mode 3", trimmed and case-insensitive. Any other
            // text is ignored and the profile is unchanged.
            for (var p = 1; p <= 3; p++)
            {
                if (string.Equals(value.Trim(), $"Rage Mode {p}", StringComparison.OrdinalIgnoreCase))
                {
                    RageProfile = p;
                    return;
                }
            }
        }
    }

    public int CooldownSeconds
    {
        get => _cooldownSeconds;
        // For example, 5000 becomes 3600 and -1 becomes 0.
        set => SetField(ref _cooldownSeconds, System.Math.Clamp(value, 0, 3600));
    }

    /// <summary>0=Combination, 1=Tapping, 2=Acupuncture, 3=Scraping, 4=Massage.</summary>
    public int TensProgramId
    {
        get => _tensProgramId;
        set
        {
            // Clamped to the JumperProgram range, so 7 becomes 4 (Massage).
            if (!SetField(ref _tensProgramId, System.Math.Clamp(value, 0, 4))) return;
            OnPropertyChanged(nameof(TensProgramDisplay));
            OnSummariesChanged();
        }
    }

    [JsonIgnore]
    public string TensProgramDisplay
    {
        get => JumperProtocol.ProgramName(_tensProgramId);
        set
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Matched against JumperProtocol.ProgramName, so the display and parse always agree.
            // "—" never maps to a program.
            for (var p = 0; p <= 4; p++)
            {
                if (string.Equals(JumperProtocol.ProgramName(p), value.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    TensProgramId = p;
                    return;
                }
            }
        }
    }

    public int TensIntensity
    {
        get => _tensIntensity;
        // Clamped to the protocol range 0–15, e.g. 20 becomes 15.
        set { if (SetField(ref _tensIntensity, System.Math.Clamp(value, JumperProtocol.MinIntensity, JumperProtocol.MaxIntensity))) OnSummariesChanged(); }
    }

    public double TensDurationSeconds
    {
        get => _tensDurationSeconds;
        // For example, 0 becomes 0.5 and 1000 becomes 900. Format "0.#" then shows 15 as "15s" and
        // 2.5 as "2.5s".
        set { if (SetField(ref _tensDurationSeconds, System.Math.Clamp(value, 0.5, 900))) OnSummariesChanged(); }
    }

    public string SoundPath
    {
        get => _soundPath;
        set
        {
            if (SetField(ref _soundPath, value ?? string.Empty))
                OnPropertyChanged(nameof(SoundName));
        }
    }

    public int SoundVolume
    {
        get => _soundVolume;
        set => SetField(ref _soundVolume, System.Math.Clamp(value, 0, 100));
    }

    [JsonIgnore]
    public string SoundName
    {
        get
        {
            // Shows only the file name, e.g. "horn.mp3" from a full path.
            if (!string.IsNullOrWhiteSpace(_soundPath))
                return System.IO.Path.GetFileName(_soundPath);
            return "(none)";
        }
    }

    /// <summary>Concise top-row summary: program + intensity + duration.</summary>
    [JsonIgnore]
    public string TensDescription =>
        $"{TensProgramDisplay} {TensIntensity}/{JumperProtocol.MaxIntensity} · {TensDurationSeconds:0.#}s";

    /// <summary>Concise single-string summary for the firing log header.</summary>
    [JsonIgnore]
    public string EffectSummary => $"Rage {RageProfile} + {TensDescription}";

    /// <summary>
    /// Rage profiles can damage equipment or exceed recommended operating limits.
    /// </summary>
    [JsonIgnore]
    public string RageWarning
    {
        get => _rageWarning;
        set => SetField(ref _rageWarning, value ?? string.Empty);
    }

    private void OnSummariesChanged()
    {
        OnPropertyChanged(nameof(TensDescription));
        OnPropertyChanged(nameof(EffectSummary));
    }

    /// <summary>
    /// Copies only persisted settings. LastFiredUtc and RageWarning start fresh, and every value
    /// passes through its setter clamp again.
    /// </summary>
    public MegaUltraRageRule Clone()
    {
        return new MegaUltraRageRule
        {
            GiftName = GiftName,
            GiftId = GiftId,
            IsEnabled = IsEnabled,
            RageProfile = RageProfile,
            CooldownSeconds = CooldownSeconds,
            TensProgramId = TensProgramId,
            TensIntensity = TensIntensity,
            TensDurationSeconds = TensDurationSeconds,
            SoundPath = SoundPath,
            SoundVolume = SoundVolume,
        };
    }

    /// <summary>
    /// Only trims text and floors GiftId. The other fields are already clamped by their setters.
    /// </summary>
    public void Normalize()
    {
        GiftName = GiftName?.Trim() ?? string.Empty;
        SoundPath = SoundPath?.Trim() ?? string.Empty;
        GiftId = System.Math.Max(0, GiftId);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // No event fires when the value is unchanged. The false return lets callers skip summary
        // updates.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
