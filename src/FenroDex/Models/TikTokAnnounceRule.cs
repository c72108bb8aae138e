/*
 * Holds one chat-announcement rule as a bindable object. Kind, IsEnabled and Template each store
 * through SetField, which raises PropertyChanged only on a real change. Label is computed from
 * Kind, and a kind without a case falls back to its enum name. A null template is stored as an
 * empty string.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FenroDex.Models;

/// <summary>
/// Whether one kind of event is announced in the TikTok LIVE chat, and the message
/// template it is announced with.
/// </summary>
public sealed class TikTokAnnounceRule : INotifyPropertyChanged
{
    private TikTokAnnounceKind _kind;
    private bool _isEnabled;
    private string _template = string.Empty;

    public TikTokAnnounceKind Kind
    {
        get => _kind;
        // Label has no field of its own. Without this second notification, a list bound to Label
        // would keep showing the old name after Kind changes.
        set { if (SetField(ref _kind, value)) OnPropertyChanged(nameof(Label)); }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    public string Template
    {
        get => _template;
        set => SetField(ref _template, value ?? string.Empty);
    }

    /// <summary>The kind's name as shown in the list.</summary>
    public string Label => Kind switch
    {
        TikTokAnnounceKind.GiftShock => "Gift shock",
        TikTokAnnounceKind.LikesMilestone => "Likes milestone",
        TikTokAnnounceKind.RageMode => "Rage Mode",
        TikTokAnnounceKind.Roulette => "Russian Roulette",
        TikTokAnnounceKind.WheelSpin => "Wheel spin",
        TikTokAnnounceKind.Plinko => "Plinko",
        TikTokAnnounceKind.Jumpscare => "Jumpscare",
        TikTokAnnounceKind.TimedEvent => "Timed event",
        TikTokAnnounceKind.ShockPass => "Shock Pass",
        TikTokAnnounceKind.TikFinityAction => "TikFinity action",
        TikTokAnnounceKind.WordHunt => "Word Hunt",
        TikTokAnnounceKind.Hangman => "Hangman",
        TikTokAnnounceKind.EmojiHunt => "Emoji Hunt",
        TikTokAnnounceKind.Fanbase => "Fanbase",
        _ => Kind.ToString(),
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equals compares enums, bools and strings by value, so assigning the current value again
        // raises nothing.
        if (Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
