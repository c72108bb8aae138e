using System.Text.RegularExpressions;

namespace FenroDex.Models;

/// <summary>The unit's built-in programs; each value is the program number the protocol sends and reports.</summary>
public enum JumperProgram { Combination = 0, Tapping = 1, Acupuncture = 2, Scraping = 3, Massage = 4 }

/// <summary>
/// Source of truth for the E-Stim Systems / JKA2 / Moggie Bluetooth protocol.
/// Packaged from the cross-checked reverse-engineered spec so it can be
/// dropped into a new code editor without re-deriving anything.
/// </summary>
public static class JumperProtocol
{
    /// <summary>
    /// Nordic UART Service UUIDs used by all of the JKA2-family JPD+ and OG+ boxes.
    /// </summary>
    public static readonly Guid NusServiceUuid = new("6E400001-B5A3-F393-E0A9-E50E24DCCA9E");
    /// <summary>
    /// Standard NUS direction: the app writes commands to RX, and the unit's replies arrive as TX
    /// notifications.
    /// </summary>
    public static readonly Guid NusRxCharacteristicUuid = new("6E400002-B5A3-F393-E0A9-E50E24DCCA9E");
    public static readonly Guid NusTxCharacteristicUuid = new("6E400003-B5A3-F393-E0A9-E50E24DCCA9E");

    /// <summary>
    /// Observed advertisement name. BLE device names are clipped to ~20 chars,
    /// so we filter with a prefix match.
    /// </summary>
    public const string DefaultDeviceNameFilter = "JPD THERAPY";

    // ---- Output-free init/query commands (safe; no esS00) ----
    public const string CmdStatus = "esH00";          // -> iVtMM:SSStbAAAence
    public const string CmdVersion = "esV00";         // -> FTTss?hvv.vvsvv.vv

    /// <summary>
    /// Start command for the given program; unknown programs fall back to Combination.
    /// </summary>
    public static string StartCommand(JumperProgram program) => program switch
    {
        JumperProgram.Combination => "esr5015000",
        JumperProgram.Tapping => "esr5115000",
        JumperProgram.Acupuncture => "esr5215000",
        JumperProgram.Scraping => "esr5315000",
        JumperProgram.Massage => "esr5415000",
        _ => "esr5015000",
    };

    /// <summary>Optional select program while stopped (observed valid). Ignoring still works via start.</summary>
    public static string ModeSelectCommand(JumperProgram program) =>
        $"esi1{(int)program}0";

    /// <summary>
    /// Up raises output, so only Down is listed by IsOutputFreeCommand.
    /// </summary>
    public const string CmdIntensityUp = "esu00";
    public const string CmdIntensityDown = "esd00";

    /// <summary>Stops output after the active run completes.</summary>
    public const string CmdStop = "esp00";

    /// <summary>Valid intensity range observed live (0–15).</summary>
    public const int MinIntensity = 0;
    /// <summary>
    /// Parsed intensities are clamped into this range, so a reported 16–99 reads as 15.
    /// </summary>
    public const int MaxIntensity = 15;

    /// <summary>
    /// True for packets that do not start or raise TENS output — NUS writes that are safe
    /// (intensity down, select mode, stop output, read state or version).
    /// </summary>
    public static bool IsOutputFreeCommand(string command)
    {
        // Null or blank counts as not output-free.
        if (string.IsNullOrWhiteSpace(command))
            return false;

        // Trimmed and case-insensitive, so " ESP00 " counts as stop. Start commands and
        // CmdIntensityUp always return false.
        var t = command.Trim();
        if (string.Equals(t, CmdStatus, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(t, CmdVersion, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(t, CmdStop, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(t, CmdIntensityDown, StringComparison.OrdinalIgnoreCase)) return true;

        // The bound 4 is the last JumperProgram value. A new program needs this loop, ProgramName,
        // IsValidProgram and StartCommand widened together.
        for (var p = 0; p <= 4; p++)
        {
            if (string.Equals(t, ModeSelectCommand((JumperProgram)p), StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Out-of-range IDs show "—", including the -1 used when no status was parsed.
    /// </summary>
    public static string ProgramName(int programId) => programId switch
    {
        0 => "Combination",
        1 => "Tapping",
        2 => "Acupuncture",
        3 => "Scraping",
        4 => "Massage",
        _ => "—"
    };

    public static bool IsValidProgram(int programId) => programId is >= 0 and <= 4;

    // iVtMM:SSStbAAAence
    // i = program (0..4)
    // v = intensity (0..15)
    // t = time left MM:SS, possibly >= 60
    // R / S / L = state (R = running, S = stopped, L = electrode detached), optionally prefixed by a b<hex> token whose meaning is still OTA-dependent
    private static readonly Regex StatusRegex = new(
        @"(?:b(?<b>[0-9A-Fa-f]+))?i(?<prog>\d)v(?<int>\d{1,2})t(?<mm>\d{1,3}):(?<ss>\d{2})(?<state>[A-Za-z])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The battery token can arrive inside telemetry or on its own.
    /// </summary>
    private static readonly Regex BatteryRegex = new(
        @"bat-ad-(?<bat>\d+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex VersionRegex = new(
        // FTTss?hvv.vvsvv.vv — tolerate the reserved single-byte token between ss and s.
        @"h(?<hw>[0-9]+\.[0-9]+)s(?<sw>[0-9]+\.[0-9]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Parse a telemetry frame into a <see cref="JumperStatus"/>. Returns null
    /// for frames that don't look like telemetry at all, so the caller can keep
    /// its existing snapshot rather than overwriting it with junk.
    /// </summary>
    public static JumperStatus? TryParseTelemetry(string? frame)
    {
        if (string.IsNullOrWhiteSpace(frame))
            return null;

        // Status and battery are matched independently. Either one is enough to produce a
        // snapshot.
        var status = TryParseStatus(frame);
        var batMatch = BatteryRegex.Match(frame);
        if (status is null && !batMatch.Success)
            return null;

        // A digit run too large for int gives -1 rather than throwing. A battery-only frame
        // reports ProgramId -1, Intensity 0 and State Stopped.
        var bat = batMatch.Success && int.TryParse(batMatch.Groups["bat"].Value, out var b) ? b : -1;
        return new JumperStatus
        {
            Connected = true,
            ProgramId = status?.ProgramId ?? -1,
            Intensity = status?.Intensity ?? 0,
            RemainingSeconds = status?.RemainingSeconds ?? 0,
            State = status?.State ?? JumperState.Stopped,
            UnknownBValue = status?.UnknownBValue ?? string.Empty,
            BatteryRaw = bat,
            RawFrame = frame.Trim()
        };
    }

    /// <summary>
    /// Parse a version frame; returns null for non-version text.
    /// </summary>
    public static (string Hardware, string Software)? TryParseVersion(string? frame)
    {
        if (string.IsNullOrWhiteSpace(frame))
            return null;

        // Avoid telemetry's bat-ad-… tail matching hw. (telemetry is handled separately).
        if (TryParseStatus(frame) is not null || frame.Contains("bat-ad-", StringComparison.Ordinal))
            return null;

        // Only the first hw/sw pair in the frame is returned.
        var m = VersionRegex.Match(frame);
        if (!m.Success)
            return null;

        return (m.Groups["hw"].Value, m.Groups["sw"].Value);
    }

    /// <summary>
    /// Extracts just the battery gauge digits from any response fragment that
    /// contains one, including telemetry. Convenient as a standalone probe
    /// when the caller only needs the fuel gauge.
    /// </summary>
    public static int TryParseBattery(string? frame)
    {
        if (string.IsNullOrWhiteSpace(frame))
            return -1;

        var m = BatteryRegex.Match(frame);
        if (!m.Success)
            return -1;

        // Overflowing digits give -1, the same as no token.
        return int.TryParse(m.Groups["bat"].Value, out var v) ? v : -1;
    }

    /// <summary>
    /// Locates the first <c>i…v…t…state</c> telemetry token inside a rolling text buffer.
    /// </summary>
    public static bool TryLocateStatus(string? text, out int index, out int length)
    {
        index = 0;
        length = 0;
        if (string.IsNullOrEmpty(text))
            return false;

        // When the optional b token is present it is part of the match, so index points at the
        // 'b'. Index and length stay 0 when nothing is found.
        var match = StatusRegex.Match(text);
        if (!match.Success)
            return false;

        index = match.Index;
        length = match.Length;
        return true;
    }

    /// <summary>
    /// Parses a single status frame (re-uses the caller trimming if desired).
    /// </summary>
    public static JumperStatus? TryParseStatus(string? frame)
    {
        if (string.IsNullOrWhiteSpace(frame))
            return null;

        var match = StatusRegex.Match(frame);
        if (!match.Success)
            return null;

        // The mm group allows up to three digits and ss is not range-checked, so 125:30 gives 7530
        // seconds and 01:75 gives 135.
        var mm = int.Parse(match.Groups["mm"].Value);
        var ss = int.Parse(match.Groups["ss"].Value);
        // Digits 5–9 are kept as reported. ProgramName then shows "—".
        var progDigit = int.Parse(match.Groups["prog"].Value);
        var intensity = Math.Clamp(int.Parse(match.Groups["int"].Value), MinIntensity, MaxIntensity);

        // Any other letter maps to Unknown rather than rejecting the frame.
        var state = match.Groups["state"].Value[0] switch
        {
            'R' or 'r' => JumperState.Running,
            'S' or 's' => JumperState.Stopped,
            'L' or 'l' => JumperState.ElectrodeDetached,
            _ => JumperState.Unknown
        };

        // The hex token is kept as raw text and not converted.
        var b = match.Groups["b"].Success ? match.Groups["b"].Value : string.Empty;
        return new JumperStatus
        {
            Connected = true,
            ProgramId = progDigit,
            Intensity = intensity,
            RemainingSeconds = mm * 60 + ss,
            State = state,
            UnknownBValue = b,
            RawFrame = frame.Trim()
        };
    }
}
