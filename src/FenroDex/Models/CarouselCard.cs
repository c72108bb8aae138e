using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace FenroDex.Models;

/// <summary>
/// One card of the gift carousel overlay: a gift and what it does. A card made from a
/// trigger keeps that trigger's key and the text it last had (Synced*), so it follows
/// the trigger until the streamer rewords it.
/// </summary>
public sealed class CarouselCard : INotifyPropertyChanged
{
    private string _giftName = string.Empty;
    private int _giftId;
    private string _action = string.Empty;
    private string _detail = string.Empty;
    private string _coins = string.Empty;
    private string _image = string.Empty;
    private string _accent = string.Empty;
    private bool _isEnabled = true;
    private bool _autoHidden;
    private string _sourceKey = string.Empty;
    private string _syncedGiftName = string.Empty;
    private int _syncedGiftId;
    private string _syncedAction = string.Empty;
    private string _syncedDetail = string.Empty;

    public string GiftName
    {
        get => _giftName;
        set { if (SetField(ref _giftName, value)) OnPropertyChanged(nameof(DisplaySummary)); }
    }

    public int GiftId
    {
        get => _giftId;
        set => SetField(ref _giftId, value);
    }

    public string Action
    {
        get => _action;
        set { if (SetField(ref _action, value)) OnPropertyChanged(nameof(DisplaySummary)); }
    }

    public string Detail
    {
        get => _detail;
        set { if (SetField(ref _detail, value)) OnPropertyChanged(nameof(DisplaySummary)); }
    }

    /// <summary>The gift's coin price as shown ("" when unknown).</summary>
    public string Coins
    {
        get => _coins;
        set => SetField(ref _coins, value);
    }

    /// <summary>An image of the card's own; "" uses the gift's.</summary>
    public string Image
    {
        get => _image;
        set => SetField(ref _image, value);
    }

    /// <summary>CSS colour of the card.</summary>
    public string Accent
    {
        get => _accent;
        set => SetField(ref _accent, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    /// <summary>Switched off by the sync because its trigger went away, not by the streamer.</summary>
    public bool AutoHidden
    {
        get => _autoHidden;
        set => SetField(ref _autoHidden, value);
    }

    /// <summary>The trigger this card was made from ("" for a card made by hand).</summary>
    public string SourceKey
    {
        get => _sourceKey;
        set => SetField(ref _sourceKey, value);
    }

    public string SyncedGiftName
    {
        get => _syncedGiftName;
        set => SetField(ref _syncedGiftName, value);
    }

    public int SyncedGiftId
    {
        get => _syncedGiftId;
        set => SetField(ref _syncedGiftId, value);
    }

    public string SyncedAction
    {
        get => _syncedAction;
        set => SetField(ref _syncedAction, value);
    }

    public string SyncedDetail
    {
        get => _syncedDetail;
        set => SetField(ref _syncedDetail, value);
    }

    [JsonIgnore]
    public string DisplaySummary
    {
        get
        {
            string gift = string.IsNullOrWhiteSpace(GiftName) ? "(no gift)" : GiftName;
            string text = gift + " → " + (string.IsNullOrWhiteSpace(Action) ? "(no action)" : Action);
            return string.IsNullOrWhiteSpace(Detail) ? text : text + " · " + Detail;
        }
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
