using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FenroDex.Services;
using FenroDex.ViewModels;

namespace FenroDex.Models;

/// <summary>
/// One extra wheel (id 2 and up) at run time: its saved <see cref="WheelConfig"/>, its own
/// style and custom slices, its spin queue and state file, and the commands on its page.
/// </summary>
public sealed class ExtraWheel : INotifyPropertyChanged
{
    private string _summary = string.Empty;

    public ExtraWheel(WheelConfig config)
    {
        Config = config;
        Config.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(WheelConfig.Name) or nameof(WheelConfig.Id)) OnPropertyChanged(nameof(Name));
        };
    }

    public WheelConfig Config { get; }

    public int Id => Config.Id;

    public string Name => Config.Name;

    /// <summary>This wheel's look; copied into <see cref="Config"/> when the settings are saved.</summary>
    public WheelStyleConfig Style { get; } = new();

    /// <summary>The slices of a custom wheel; copied into <see cref="Config"/> when the settings are saved.</summary>
    public ObservableCollection<WheelSegment> CustomSegments { get; } = new();

    /// <summary>Spins wait here and run one at a time.</summary>
    public JobQueue Queue { get; } = new();

    /// <summary>Stops this wheel's queue loop; null until the queue is started.</summary>
    public CancellationTokenSource? Runner { get; set; }

    /// <summary>Id of the last state written to the overlay (a field, so it can be incremented in place).</summary>
    public long StateId;

    public string CooldownKey => $"__wheel{Id}__";

    /// <summary>This wheel's overlay state file; wheel 1 writes wheel-state.json.</summary>
    public string StateFileName => $"wheel{Id}-state.json";

    /// <summary>One-line description shown on the wheel's page.</summary>
    public string Summary
    {
        get => _summary;
        set => SetField(ref _summary, value ?? string.Empty);
    }

    public RelayCommand TestCommand { get; set; } = null!;
    public RelayCommand TestDryCommand { get; set; } = null!;
    public RelayCommand TestJackpotCommand { get; set; } = null!;
    public RelayCommand RemoveCommand { get; set; } = null!;
    /// <summary>Adds a slice of the kind named by the parameter.</summary>
    public RelayCommand<string> AddSegmentCommand { get; set; } = null!;
    public RelayCommand<WheelSegment> RemoveSegmentCommand { get; set; } = null!;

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
