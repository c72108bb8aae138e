using System.Text.Json;

namespace FenroDex.Services.BattleTwists;

/// <summary>
/// Reads the fields of a Battle Link message: a missing field or one of another kind reads as empty / the fallback.
/// </summary>
public static class BattleMessageFields
{
    /// <summary>A string field, or "" when absent or not a string.</summary>
    public static string S(this JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? string.Empty : string.Empty;

    /// <summary>A whole-number field, or <paramref name="fallback"/> when absent or not a whole number.</summary>
    public static int I(this JsonElement e, string name, int fallback = 0)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n : fallback;
}
