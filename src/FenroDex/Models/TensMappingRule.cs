using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FenroDex.Models;

/// <summary>
/// Maps a TikTok gift to a TENS activation. The effect (program, intensity, duration,
/// cooldown) lives on the mapping itself; <see cref="PresetId"/> only names a preset an
/// older mapping pointed at, until its effect has been copied over.
/// </summary>
public sealed class TensMappingRule : INotifyPropertyChanged
{
    public string Id { get; set; } = string.Empty;
    private string _giftName = string.Empty;
    private int _giftId;
    private string _label = "New TENS mapping";
    private bool _isEnabled = true;
    private int _programId;
    private int _targetIntensity;
    private double _durationSeconds = 5;
    private int _cooldownSeconds;
    private string _presetId = string.Empty;
    private string _presetName = string.Empty;

    public string GiftName
    {
        get => _giftName;
        set
        {
            if (value is null) return;
            SetField(ref _giftName, value);
        }
    }

    /// <summary>Numeric TikTok gift ID; 0 = match by name only.</summary>
    public int GiftId
    {
        get => _giftId;
        set => SetField(ref _giftId, System.Math.Max(0, value));
    }

    public string Label
    {
        get => _label;
        set => SetField(ref _label, value ?? string.Empty);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    /// <summary>0=Combination, 1=Tapping, 2=Acupuncture, 3=Scraping, 4=Massage.</summary>
    public int ProgramId
    {
        get => _programId;
        set { if (SetField(ref _programId, System.Math.Clamp(value, 0, 4))) OnPropertyChanged(nameof(EffectSummary)); }
    }

    public int TargetIntensity
    {
        get => _targetIntensity;
        set { if (SetField(ref _targetIntensity, System.Math.Clamp(value, JumperProtocol.MinIntensity, JumperProtocol.MaxIntensity))) OnPropertyChanged(nameof(EffectSummary)); }
    }

    public double DurationSeconds
    {
        get => _durationSeconds;
        set { if (SetField(ref _durationSeconds, System.Math.Max(0, value))) OnPropertyChanged(nameof(EffectSummary)); }
    }

    public int CooldownSeconds
    {
        get => _cooldownSeconds;
        set { if (SetField(ref _cooldownSeconds, System.Math.Max(0, value))) OnPropertyChanged(nameof(EffectSummary)); }
    }

    /// <summary>Preset an older mapping fired by id; empty once migrated.</summary>
    public string PresetId
    {
        get => _presetId;
        set => SetField(ref _presetId, value ?? string.Empty);
    }

    /// <summary>What the mapping's row shows for its effect; refreshed from <see cref="EffectSummary"/>.</summary>
    [JsonIgnore]
    public string PresetName
    {
        get => _presetName;
        set => SetField(ref _presetName, value ?? string.Empty);
    }

    /// <summary>Program, intensity, duration and cooldown in one line.</summary>
    [JsonIgnore]
    public string EffectSummary =>
        $"{JumperProtocol.ProgramName(_programId)} · v{_targetIntensity} · {_durationSeconds:0.#}s"
        + (_cooldownSeconds > 0 ? $" · {_cooldownSeconds}s cooldown" : string.Empty);

    public void Normalize()
    {
        GiftName = GiftName?.Trim() ?? string.Empty;
        Label = string.IsNullOrWhiteSpace(Label) ? "TENS mapping" : Label.Trim();
        PresetId = PresetId?.Trim() ?? string.Empty;
        GiftId = System.Math.Max(0, GiftId);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
