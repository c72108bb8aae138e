using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FenroDex.Models;

/// <summary>One sound from the MyInstants library, as listed in the sound browser.</summary>
public sealed class MyInstantsSound : INotifyPropertyChanged
{
    private bool _isPlaying;

    public string Name { get; init; } = string.Empty;

    /// <summary>The sound's media address on myinstants.com.</summary>
    public string Url { get; init; } = string.Empty;

    public string Slug { get; init; } = string.Empty;

    /// <summary>The button colour the site gives the sound, as #rrggbb.</summary>
    public string Color { get; init; } = "#64748b";

    /// <summary>True while its preview plays.</summary>
    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            if (_isPlaying == value) return;
            _isPlaying = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>A country whose MyInstants lists can be browsed: its site code and its name.</summary>
public sealed record SoundRegion(string Code, string Name);

/// <summary>A MyInstants list to browse (trending, best, newest or a category): its key and its name.</summary>
public sealed record SoundBrowseSource(string Key, string Name);
