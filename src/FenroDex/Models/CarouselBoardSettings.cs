namespace FenroDex.Models;

/// <summary>
/// The saved form of one gift carousel board: its overlay options and its own cards.
/// </summary>
public sealed class CarouselBoardSettings
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public int SecondsPerCard { get; set; } = 6;
    public string Theme { get; set; } = "dark";
    public bool ShowPiShock { get; set; } = true;
    public bool ShowRage { get; set; } = true;
    public bool ShowJumpscares { get; set; } = true;
    public bool ShowRoulette { get; set; } = true;
    public bool ShowWheel { get; set; } = true;
    public bool ShowTens { get; set; } = true;
    public bool ShowTimedEvents { get; set; } = true;
    public List<CarouselCard> Cards { get; set; } = new();
}
