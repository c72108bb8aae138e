using System.Globalization;
using FenroDex.Models;

namespace FenroDex.Services;

public enum ShockPassParseOutcome
{
    /// <summary>Not a Shock Pass command at all (no prefix, or another game's word): ignored.</summary>
    NotACommand,
    /// <summary>Shaped like a Shock Pass command but unreadable; the error says why.</summary>
    Invalid,
    Ok,
}

/// <summary>
/// Reads Shock Pass chat commands (shown with the '#' prefix):
/// <c>#50/7</c> or <c>#s/50/7</c> shock 50% for 7s · <c>#v/40/3</c> vibrate 40% for 3s ·
/// <c>#beep</c> (or <c>#beep/2</c>) · <c>#tens</c> the TENS preset · <c>#tens/10/15</c> TENS level 10 (1-15)
/// for 15s (15s max) · <c>#spin</c> the first wheel, <c>#spin/2</c> wheel 2, <c>#spin/2/20</c> 20 spins of it.
/// A word after the command names the device (<c>#50/7 collar</c>).
/// A bare number (<c>#3</c>) and other words (<c>#cast</c>, <c>#pick</c>) belong to the games sharing the prefix.
/// </summary>
public static class ShockPassCommandParser
{
    public const int TensMaxLevel = 15;
    public const double TensMaxSeconds = 15;

    public static ShockPassParseOutcome TryParse(string? message, char prefix, out ShockPassCommand? command, out string? parseError)
    {
        command = null;
        parseError = null;

        var text = (message ?? string.Empty).Trim();
        if (text.Length < 2 || text[0] != prefix) return ShockPassParseOutcome.NotACommand;

        var words = text[1..].TrimStart().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return ShockPassParseOutcome.NotACommand;
        var parts = words[0].Split('/');
        var head = parts[0].ToLowerInvariant();
        var args = parts[1..];
        var device = words.Length > 1 ? words[1].Trim() : ShockPassGrant.TargetDeviceAny;

        string? error;
        switch (head)
        {
            case "s" or "shock":
                error = ReadPercentSeconds(args, prefix + "50/7", out command, ShockPassActionKind.Shock);
                break;
            case "v" or "vibrate":
                error = ReadPercentSeconds(args, prefix + "v/40/3", out command, ShockPassActionKind.Vibrate);
                break;
            case "beep":
                error = ReadBeep(args, prefix, out command);
                break;
            case "tens":
                error = ReadTens(args, prefix, out command);
                break;
            case "spin":
                error = ReadSpin(args, prefix, out command);
                break;
            default:
                // "#50/7": a shock. A bare "#3" is not ours.
                if (args.Length == 0 || !IsNumber(head)) return ShockPassParseOutcome.NotACommand;
                error = ReadPercentSeconds(parts, prefix + "50/7", out command, ShockPassActionKind.Shock);
                break;
        }

        if (error != null)
        {
            command = null;
            parseError = error;
            return ShockPassParseOutcome.Invalid;
        }
        command = command! with { OwnerDevice = device };
        return ShockPassParseOutcome.Ok;
    }

    /// <summary>A spin inside the caller's bounds: the spin count (when given) in [min, max], the wheel in [1, max].</summary>
    public static ShockPassCommand WithBounds(ShockPassCommand command, int minimumSpins, int maximumSpins, int maximumWheel) =>
        command with
        {
            Spins = command.Spins is { } n ? Math.Clamp(n, minimumSpins, maximumSpins) : null,
            WheelId = Math.Clamp(command.WheelId, 1, Math.Max(1, maximumWheel)),
        };

    private static string? ReadPercentSeconds(string[] args, string example, out ShockPassCommand? command, ShockPassActionKind action)
    {
        command = null;
        if (args.Length != 2) return $"use {example} (percent/seconds)";
        if (!TryInt(args[0], out var percent) || percent is < 1 or > 100) return "the percent must be 1-100";
        if (!TrySeconds(args[1], out var seconds)) return "the length must be a number of seconds";
        command = new ShockPassCommand { Action = action, Intensity = percent, DurationSeconds = seconds };
        return null;
    }

    private static string? ReadBeep(string[] args, char prefix, out ShockPassCommand? command)
    {
        command = null;
        if (args.Length > 1) return $"use {prefix}beep or {prefix}beep/2 (seconds)";
        double? seconds = null;
        if (args.Length == 1)
        {
            if (!TrySeconds(args[0], out var s)) return "the length must be a number of seconds";
            seconds = s;
        }
        command = new ShockPassCommand { Action = ShockPassActionKind.Beep, DurationSeconds = seconds };
        return null;
    }

    private static string? ReadTens(string[] args, char prefix, out ShockPassCommand? command)
    {
        command = null;
        if (args.Length == 0)
        {
            command = new ShockPassCommand { Action = ShockPassActionKind.Tens };
            return null;
        }
        if (args.Length != 2) return $"use {prefix}tens or {prefix}tens/10/15 (level/seconds)";
        if (!TryInt(args[0], out var level) || level is < 1 or > TensMaxLevel) return $"the TENS level must be 1-{TensMaxLevel}";
        if (!TrySeconds(args[1], out var seconds)) return "the length must be a number of seconds";
        if (seconds > TensMaxSeconds) return $"TENS runs {TensMaxSeconds:0}s at most";
        command = new ShockPassCommand { Action = ShockPassActionKind.Tens, Intensity = level, DurationSeconds = seconds };
        return null;
    }

    private static string? ReadSpin(string[] args, char prefix, out ShockPassCommand? command)
    {
        command = null;
        if (args.Length > 2) return $"use {prefix}spin, {prefix}spin/2 (wheel) or {prefix}spin/2/20 (wheel/spins)";
        var wheel = 1;
        int? spins = null;
        if (args.Length >= 1 && !TryInt(args[0], out wheel)) return "the wheel must be a number";
        if (args.Length == 2)
        {
            if (!TryInt(args[1], out var n)) return "the spins must be a number";
            spins = n;
        }
        command = new ShockPassCommand { Action = ShockPassActionKind.Spin, WheelId = wheel, Spins = spins };
        return null;
    }

    private static bool IsNumber(string s) => s.Length > 0 && s.All(char.IsAsciiDigit);

    private static bool TryInt(string s, out int value) =>
        int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);

    private static bool TrySeconds(string s, out double value) =>
        double.TryParse(s, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value) && value > 0;
}
