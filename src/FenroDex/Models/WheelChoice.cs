using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FenroDex.Models;

/// <summary>A wheel offered in a picker: its id and its current name.</summary>
public sealed class WheelChoice : INotifyPropertyChanged
{
    private string _name;

    public WheelChoice(int id, string name)
    {
        Id = id;
        _name = name;
    }

    public int Id { get; }

    /// <summary>Follows the wheel's name when it is renamed.</summary>
    public string Name
    {
        get => _name;
        set => SetField(ref _name, value);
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
