/*
 * Checks ShockPassCommandParser, which turns a chat line with the given prefix into a typed
 * command. It reports NotACommand for other text and returns Invalid with a player-facing error
 * for a malformed command. WithBounds then clamps spin commands to configured limits, and
 * ShockPassGrant.Allows checks each action kind.
 */
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.Tests;

public class ShockPassCommandParserTests
{
    [Fact]
    public void ShockWithIntensityAndDurationIsParsed()
    {
        // Leading spaces are skipped. A bare percent/seconds pair is a shock, and the trailing
        // word names the device.
        var outcome = ShockPassCommandParser.TryParse("  #50/7.5 collar", '#', out var command, out var error);

        Assert.Equal(ShockPassParseOutcome.Ok, outcome);
        Assert.Null(error);
        Assert.Equal(ShockPassActionKind.Shock, command!.Action);
        Assert.Equal("Shock", command.ActionType);
        Assert.Equal(50, command.Intensity);
        Assert.Equal(7.5, command.DurationSeconds);
        Assert.Equal("collar", command.OwnerDevice);
    }

    [Fact]
    public void VibrateBeepAndTensForms()
    {
        Assert.Equal(ShockPassParseOutcome.Ok, ShockPassCommandParser.TryParse("!v/40/3", '!', out var vib, out _));
        // With no device word, the command targets "All".
        Assert.Equal((ShockPassActionKind.Vibrate, 40, 3.0, "All"), (vib!.Action, vib.Intensity!.Value, vib.DurationSeconds!.Value, vib.OwnerDevice));

        Assert.Equal(ShockPassParseOutcome.Ok, ShockPassCommandParser.TryParse("#BEEP", '#', out var beep, out _));
        Assert.Equal(ShockPassActionKind.Beep, beep!.Action);
        // A beep carries no duration.
        Assert.Null(beep.DurationSeconds);

        Assert.Equal(ShockPassParseOutcome.Ok, ShockPassCommandParser.TryParse("#tens/10/15", '#', out var tens, out _));
        Assert.Equal((ShockPassActionKind.Tens, 10, 15.0), (tens!.Action, tens.Intensity!.Value, tens.DurationSeconds!.Value));
    }

    [Fact]
    public void MessagesWithoutTheCommandAreNotCommands()
    {
        // Without the prefix, even a well-formed pair is plain chat.
        Assert.Equal(ShockPassParseOutcome.NotACommand, ShockPassCommandParser.TryParse("50/7", '#', out var command, out _));
        Assert.Null(command);
        // The prefix is shared with the games: "#3" picks a Shock Box case, "#cast" fishes.
        Assert.Equal(ShockPassParseOutcome.NotACommand, ShockPassCommandParser.TryParse("#3", '#', out _, out _));
        Assert.Equal(ShockPassParseOutcome.NotACommand, ShockPassCommandParser.TryParse("#cast", '#', out _, out _));
    }

    [Fact]
    public void MalformedCommandsAreInvalidWithTheirError()
    {
        // An out-of-range command yields Invalid, no command, and the error text to show the
        // player.
        Assert.Equal(ShockPassParseOutcome.Invalid, ShockPassCommandParser.TryParse("#150/7", '#', out var command, out var error));
        Assert.Null(command);
        Assert.Equal("the percent must be 1-100", error);

        // Vibrate needs both percent and seconds, and a missing part gets a usage hint.
        ShockPassCommandParser.TryParse("#v/40", '#', out _, out error);
        Assert.Equal("use #v/40/3 (percent/seconds)", error);
        ShockPassCommandParser.TryParse("#50/0", '#', out _, out error);
        Assert.Equal("the length must be a number of seconds", error);
        // TENS uses levels 1-15 instead of percent, and lengths above 15 s are refused.
        ShockPassCommandParser.TryParse("#tens/16/5", '#', out _, out error);
        Assert.Equal("the TENS level must be 1-15", error);
        ShockPassCommandParser.TryParse("#tens/10/20", '#', out _, out error);
        Assert.Equal("TENS runs 15s at most", error);
    }

    [Fact]
    public void SpinBoundsAreApplied()
    {
        ShockPassCommandParser.TryParse("#spin/9/500", '#', out var spin, out _);
        // Wheel 9 is lowered to the maximum of 3, and 500 spins are lowered to 100.
        var bounded = ShockPassCommandParser.WithBounds(spin!, minimumSpins: 11, maximumSpins: 100, maximumWheel: 3);
        Assert.Equal((ShockPassActionKind.Spin, 3, 100), (bounded.Action, bounded.WheelId, bounded.Spins!.Value));

        ShockPassCommandParser.TryParse("#spin/0/2", '#', out spin, out _);
        // Wheel 0 is raised to 1, and 2 spins are raised to the minimum of 11.
        bounded = ShockPassCommandParser.WithBounds(spin!, 11, 100, 3);
        Assert.Equal((1, 11), (bounded.WheelId, bounded.Spins!.Value));

        ShockPassCommandParser.TryParse("#spin", '#', out spin, out _);
        // A bare spin gets wheel 1 but keeps no spin count, so the minimum is not applied.
        bounded = ShockPassCommandParser.WithBounds(spin!, 11, 100, 3);
        Assert.Equal((1, (int?)null), (bounded.WheelId, bounded.Spins));
    }

    [Fact]
    public void PassAllowsOnlyItsTickedActions()
    {
        // Only TENS is turned off; the other kinds stay allowed.
        var grant = new ShockPassGrant { AllowTens = false };
        Assert.True(grant.Allows(ShockPassActionKind.Shock));
        Assert.False(grant.Allows(ShockPassActionKind.Tens));
    }
}
