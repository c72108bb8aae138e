/*
 * Catalog entry for a gift; DisplayLabel shows its name followed by its diamond cost, e.g. "Rose
 * (1)".
 */
namespace FenroDex.Models;

public sealed class GiftCatalogItem
{
    public int GiftId { get; init; }
    public required string Name { get; init; }
    public int DiamondCost { get; init; }
    public string Category { get; init; } = "General";
    public string? ImageUrl { get; init; }
    public string? ImageHash { get; init; }
    public string DisplayLabel => $"{Name} ({DiamondCost})";
}
