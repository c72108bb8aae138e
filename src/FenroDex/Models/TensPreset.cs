/*
 * Holds one TENS preset as a bindable object. Every setter stores through SetField, which raises
 * PropertyChanged only when the value really changes. Setters also coerce their input: ProgramId
 * is clamped to 0..4, TargetIntensity to JumperProtocol's limits, duration and cooldown to at
 * least 0, and null strings become empty. Program and ProgramDisplay are derived from the stored
 * program id and not serialized, so the ProgramId setter re-announces them. Clone copies the
 * stored values into a new instance, and Normalize tidies a preset read from disk.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FenroDex.Models;

/// <summary>
/// One TENS activation: which program, how strong and for how long. Played by the preset
/// engine, which clamps intensity and duration to the operator's safety limits.
/// </summary>
public sealed class TensPreset : INotifyPropertyChanged
{
    private string _id = Guid.NewGuid().ToString("N");
    private string _name = string.Empty;
    private int _programId;
    private int _targetIntensity;
    private double _durationSeconds = 5;
    private int _cooldownSeconds;
    private bool _isEnabled = true;

    /// <summary>Stable id that mappings and settings refer to this preset by.</summary>
    public string Id
    {
        get => _id;
        set => SetField(ref _id, value ?? string.Empty);
    }

    public string Name
    {
        get => _name;
        set => SetField(ref _name, value ?? string.Empty);
    }

    /// <summary>0=Combination, 1=Tapping, 2=Acupuncture, 3=Scraping, 4=Massage.</summary>
    public int ProgramId
    {
        get => _programId;
        set
        {
            // The clamp runs before the comparison: with the field at 4, setting 9 stores 4 again,
            // so nothing is raised and the derived names are left alone.
            if (!SetField(ref _programId, System.Math.Clamp(value, 0, 4))) return;
            OnPropertyChanged(nameof(Program));
            OnPropertyChanged(nameof(ProgramDisplay));
        }
    }

    [JsonIgnore]
    public JumperProgram Program => (JumperProgram)_programId;

    [JsonIgnore]
    public string ProgramDisplay => JumperProtocol.ProgramName(_programId);

    /// <summary>Intensity (0-15) to walk up to once the program runs.</summary>
    public int TargetIntensity
    {
        get => _targetIntensity;
        // Out-of-range values are pulled to the nearest limit instead of being rejected.
        set => SetField(ref _targetIntensity, System.Math.Clamp(value, JumperProtocol.MinIntensity, JumperProtocol.MaxIntensity));
    }

    public double DurationSeconds
    {
        get => _durationSeconds;
        // A negative duration is stored as 0.
        set => SetField(ref _durationSeconds, System.Math.Max(0, value));
    }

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

    public TensPreset Clone()
    {
        // The copy keeps the same Id, so anything that refers to the preset by id finds either
        // instance. The initializer goes through the setters, but the values are already clamped,
        // so they come across unchanged.
        return new TensPreset
        {
            Id = Id,
            Name = Name,
            ProgramId = ProgramId,
            TargetIntensity = TargetIntensity,
            DurationSeconds = DurationSeconds,
            CooldownSeconds = CooldownSeconds,
            IsEnabled = IsEnabled,
        };
    }

    public void Normalize()
    {
        // A blank id gets a fresh one. Any other id is trimmed so that lookups by id still match.
        Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id.Trim();
        Name = Name?.Trim() ?? string.Empty;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The false result lets a setter such as ProgramId's skip its extra notifications when
        // nothing changed.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
