/*
 * One emoji icon of the answer rendering, whose picture can be filled in after the object is
 * created. Setting Image notifies both Image and HasImage, so a bound view can swap a placeholder
 * for the picture.
 */
using System.ComponentModel;

using System.Windows.Media;

namespace FenroDex.Models;

/// <summary>
/// One icon of the answer rendering.
/// </summary>
public sealed class EmojiArt : INotifyPropertyChanged
{
    public required string Emoji { get; init; }

    /// <summary>The component's emoji reading.</summary>
    public string Reading { get; init; } = string.Empty;

    public bool ShowPlus { get; init; }

    private ImageSource? _image;
    public ImageSource? Image
    {
        get => _image;
        set
        {
            // There is no equality check, so every assignment raises both notifications.
            _image = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasImage)));
        }
    }

    public bool HasImage => _image is not null;

    public event PropertyChangedEventHandler? PropertyChanged;
}
