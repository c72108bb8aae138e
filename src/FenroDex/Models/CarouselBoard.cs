using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FenroDex.Models;

/// <summary>
/// One gift-card carousel at run time. Board 1 follows the mappings and is saved in the old
/// top-level settings; the others are saved as <see cref="CarouselBoardSettings"/>. Each board
/// has its own overlay page and state file. The editor sets the plain fields through its own
/// change notification.
/// </summary>
public sealed class CarouselBoard : INotifyPropertyChanged
{
    private string _name = string.Empty;

    public bool Enabled;
    public string Title = string.Empty;
    /// <summary>"mappings" (the enabled triggers, then the board's own cards) or "custom" (its own cards only).</summary>
    public string Source;
    public int SecondsPerCard = 6;
    public string Theme = "dark";
    public bool ShowPiShock = true;
    public bool ShowRage = true;
    public bool ShowJumpscares = true;
    public bool ShowRoulette = true;
    public bool ShowWheel = true;
    public bool ShowTens = true;
    public bool ShowTimedEvents = true;

    public CarouselBoard(int id, string source)
    {
        Id = id;
        Source = source;
    }

    public int Id { get; }

    public static string DefaultName(int id) => id == 1 ? "Carousel" : $"Carousel {id}";

    /// <summary>The name typed for this board; empty = <see cref="DefaultName"/>.</summary>
    public string Name
    {
        get => _name;
        set
        {
            if (_name == (value ?? string.Empty)) return;
            _name = value ?? string.Empty;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShownName));
            OnPropertyChanged(nameof(Label));
        }
    }

    public string ShownName => string.IsNullOrWhiteSpace(_name) ? DefaultName(Id) : _name.Trim();

    /// <summary>The board picker's entry: the name, and whether the board is on.</summary>
    public string Label => Enabled ? ShownName : ShownName + " (off)";

    /// <summary>Call after <see cref="Enabled"/> changes, so the picker shows it.</summary>
    public void RaiseLabel() => OnPropertyChanged(nameof(Label));

    public bool IsMappings => Source == "mappings";

    public bool IsCustom => Source == "custom";

    public ObservableCollection<CarouselCard> Cards { get; } = new();

    /// <summary>The board's last status line.</summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>What the last sync of a custom board changed; empty when nothing.</summary>
    public string SyncNote { get; set; } = string.Empty;

    public string HtmlFileName => Id == 1 ? "carousel.html" : $"carousel{Id}.html";

    public string StateFileName => Id == 1 ? "carousel-state.json" : $"carousel{Id}-state.json";

    /// <summary>Takes every saved value but the id; a blank source becomes <paramref name="defaultSource"/>.</summary>
    public void LoadFrom(CarouselBoardSettings s, string defaultSource)
    {
        Name = s.Name ?? string.Empty;
        Enabled = s.Enabled;
        Title = s.Title ?? string.Empty;
        Source = string.IsNullOrWhiteSpace(s.Source) ? defaultSource : s.Source;
        SecondsPerCard = s.SecondsPerCard;
        Theme = string.IsNullOrWhiteSpace(s.Theme) ? "dark" : s.Theme;
        ShowPiShock = s.ShowPiShock;
        ShowRage = s.ShowRage;
        ShowJumpscares = s.ShowJumpscares;
        ShowRoulette = s.ShowRoulette;
        ShowWheel = s.ShowWheel;
        ShowTens = s.ShowTens;
        ShowTimedEvents = s.ShowTimedEvents;
        Cards.Clear();
        foreach (var card in s.Cards ?? new List<CarouselCard>()) Cards.Add(card);
        RaiseLabel();
    }

    public CarouselBoardSettings ToSettings() => new()
    {
        Id = Id,
        Name = Name,
        Enabled = Enabled,
        Title = Title,
        Source = Source,
        SecondsPerCard = SecondsPerCard,
        Theme = Theme,
        ShowPiShock = ShowPiShock,
        ShowRage = ShowRage,
        ShowJumpscares = ShowJumpscares,
        ShowRoulette = ShowRoulette,
        ShowWheel = ShowWheel,
        ShowTens = ShowTens,
        ShowTimedEvents = ShowTimedEvents,
        Cards = Cards.ToList(),
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
