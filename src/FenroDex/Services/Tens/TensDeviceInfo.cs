using System;

namespace FenroDex.Services.Tens;

/// <summary>
/// A TENS device as seen in a Bluetooth LE advertisement, before any connection is made.
/// Address is the raw hex string (e.g. "E2655B91BC32"); <see cref="Display"/> formats it for UI.
/// </summary>
public sealed class TensDeviceInfo
{
    public string Address { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int SignalStrength { get; init; }
    public bool AdvertisesNus { get; init; }

    public string Display =>
        string.IsNullOrWhiteSpace(Name)
            ? $"{FormatAddress(Address)}  ({SignalStrength} dBm)"
            : $"{Name} — {FormatAddress(Address)}  ({SignalStrength} dBm)";

    /// <summary>"E2655B91BC32" → "E2:65:5B:91:BC:32". Non-conforming input is returned unchanged.</summary>
    public static string FormatAddress(string address)
    {
        string a = NormalizeAddress(address);
        // This returns the caller's original text, not the normalized form, and null becomes an
        // empty string.
        if (a.Length != 12) return address ?? string.Empty;

        var parts = new string[6];
        for (int i = 0; i < 6; i++) parts[i] = a.Substring(i * 2, 2);
        return string.Join(":", parts);
    }

    /// <summary>Strips any separators / 0x prefixes and upper-cases a MAC-address string.</summary>
    public static string NormalizeAddress(string address)
    {
        if (string.IsNullOrWhiteSpace(address)) return string.Empty;

        ReadOnlySpan<char> source = address.AsSpan().Trim();
        // Without this, the leading '0' of "0xE2655B91BC32" would be kept as a hex digit, giving
        // 13 digits and an empty result.
        if (source.Length > 1 && source[0] == '0' && (source[1] == 'x' || source[1] == 'X'))
            source = source[2..];

        // Only hex digits are kept; more than 16 of them is rejected outright.
        Span<char> sb = stackalloc char[16];
        int len = 0;
        foreach (char c in source)
        {
            // Any non-hex character is dropped, separator or not.
            if (Uri.IsHexDigit(c))
            {
                // A 17th hex digit ends the scan here, so long input cannot overrun the 16-char
                // stack buffer.
                if (len >= sb.Length) return string.Empty;
                sb[len++] = char.ToUpperInvariant(c);
            }
        }

        // After stripping separators and the optional "0x" prefix, exactly 12 hex chars remain.
        if (len != 12) return string.Empty;
        return new string(sb[..len]);
    }
}
