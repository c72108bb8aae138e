using System.ComponentModel;
using System.Runtime.CompilerServices;
using FenroDex.ViewModels;

namespace FenroDex.Models;

/// <summary>One bait gift in the Live Bait editor: the gift and which bait it casts.</summary>
public sealed class FishingBaitGiftRow : INotifyPropertyChanged
{
    private readonly MainViewModel _vm;

    public FishingBaitGiftRow(FishingBaitGift gift, MainViewModel vm)
    {
        Gift = gift;
        _vm = vm;
    }

    public FishingBaitGift Gift { get; }

    public string GiftName => Gift.GiftName;

    /// <summary>One of <see cref="FishBait.Paid"/>; a change is saved at once.</summary>
    public string Bait
    {
        get => Gift.Bait;
        set
        {
            if (Gift.Bait == value) return;
            Gift.Bait = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(BaitName));
            _vm.OnFishingEdited();
        }
    }

    public string BaitName => FishBait.Name(Gift.Bait);

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
