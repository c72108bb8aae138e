using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FenroDex.Models;

/// <summary>
/// What one part of the game-show wheel's split wedge pays (the sides, the jackpot centre or the
/// right side): a Rage Mode, a spin of another wheel, a spin sale, or (any other
/// <see cref="Prize"/>) the slice set up for that part.
/// </summary>
public sealed class WheelSplitPart : INotifyPropertyChanged
{
    private string _prize = "custom";
    private string _label = string.Empty;
    private int _rageProfile = 1;
    private int _targetWheel;

    /// <summary>"rage", "wheel", "sale", or "custom" for the part's own slice.</summary>
    public string Prize
    {
        get => _prize;
        set => SetField(ref _prize, value ?? "custom");
    }

    /// <summary>Text on the wedge; empty = a label made from the prize.</summary>
    public string Label
    {
        get => _label;
        set => SetField(ref _label, value ?? string.Empty);
    }

    /// <summary>Which Rage Mode (1..3) a "rage" part starts.</summary>
    public int RageProfile
    {
        get => _rageProfile;
        set => SetField(ref _rageProfile, value);
    }

    /// <summary>The wheel a "wheel" part spins; 0 = not chosen yet.</summary>
    public int TargetWheel
    {
        get => _targetWheel;
        set => SetField(ref _targetWheel, value);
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
