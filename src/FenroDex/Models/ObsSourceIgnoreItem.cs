using System;
using System.ComponentModel;

namespace FenroDex.Models;

/// <summary>
/// One OBS source in the hide-manager list; a ticked source is left alone when
/// the manual sources are turned off.
/// </summary>
public sealed class ObsSourceIgnoreItem : INotifyPropertyChanged
{
    private bool _isIgnored;

    public ObsSourceIgnoreItem(string name, bool isIgnored)
    {
        Name = name;
        _isIgnored = isIgnored;
    }

    public string Name { get; }

    public bool IsIgnored
    {
        get => _isIgnored;
        set
        {
            if (_isIgnored == value) return;
            _isIgnored = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsIgnored)));
            IsIgnoredChanged?.Invoke(this, value);
        }
    }

    /// <summary>Raised with the new value when the box is ticked or cleared.</summary>
    public event EventHandler<bool>? IsIgnoredChanged;

    public event PropertyChangedEventHandler? PropertyChanged;
}
