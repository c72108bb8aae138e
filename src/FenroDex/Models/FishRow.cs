using System.ComponentModel;
using System.Runtime.CompilerServices;
using FenroDex.ViewModels;

namespace FenroDex.Models;

/// <summary>
/// One fish in the Live Bait editor. Edits go straight into <see cref="Species"/> and raise
/// <see cref="Edited"/>; <see cref="Refresh"/> re-reads the (normalised) values and describes
/// the prize.
/// </summary>
public sealed class FishRow : INotifyPropertyChanged
{
    private string _prizeText = string.Empty;
    private string? _unavailable;

    public FishRow(FishSpecies species)
    {
        Species = species;
    }

    public FishSpecies Species { get; }

    /// <summary>A value on this row was changed in the editor.</summary>
    public event Action? Edited;

    public string Name => Species.Name;

    public string RarityName => FishRarity.Name(Species.Rarity);

    public bool Enabled
    {
        get => Species.Enabled;
        set { Species.Enabled = value; Changed(); }
    }

    /// <summary>One of <see cref="FishPrize.Kinds"/>.</summary>
    public string PrizeKind
    {
        get => Species.Prize.Kind;
        set { Species.Prize.Kind = value; Changed(); }
    }

    public int MinIntensity
    {
        get => Species.Prize.MinIntensity;
        set { Species.Prize.MinIntensity = value; Changed(); }
    }

    public int MaxIntensity
    {
        get => Species.Prize.MaxIntensity;
        set { Species.Prize.MaxIntensity = value; Changed(); }
    }

    public double MinSeconds
    {
        get => Species.Prize.MinSeconds;
        set { Species.Prize.MinSeconds = value; Changed(); }
    }

    public double MaxSeconds
    {
        get => Species.Prize.MaxSeconds;
        set { Species.Prize.MaxSeconds = value; Changed(); }
    }

    public int WheelId
    {
        get => Species.Prize.WheelId;
        set { Species.Prize.WheelId = value; Changed(); }
    }

    public int MinSpins
    {
        get => Species.Prize.MinSpins;
        set { Species.Prize.MinSpins = value; Changed(); }
    }

    public int MaxSpins
    {
        get => Species.Prize.MaxSpins;
        set { Species.Prize.MaxSpins = value; Changed(); }
    }

    public string TensMappingId
    {
        get => Species.Prize.TensMappingId;
        set { Species.Prize.TensMappingId = value ?? string.Empty; Changed(); }
    }

    public int RageProfile
    {
        get => Species.Prize.RageProfile;
        set { Species.Prize.RageProfile = value; Changed(); }
    }

    /// <summary>What the prize does, in words.</summary>
    public string PrizeText => _prizeText;

    /// <summary>Why the prize can't fire right now; null when it can.</summary>
    public string? Unavailable => _unavailable;

    public bool IsUnavailable => _unavailable != null;

    /// <summary>Re-reads every value and re-describes the prize.</summary>
    public void Refresh(MainViewModel vm)
    {
        _prizeText = vm.DescribeFishPrize(Species.Prize);
        _unavailable = vm.FishPrizeUnavailableText(Species.Prize);
        OnPropertyChanged(string.Empty);
    }

    private void Changed([CallerMemberName] string? propertyName = null)
    {
        OnPropertyChanged(propertyName);
        Edited?.Invoke();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
