/*
 * Checks the Jumper frame text both ways: building start and mode-select commands, and parsing
 * status and telemetry replies into typed fields.
 */
using FenroDex.Models;

namespace FenroDex.Tests;

public class TensProtocolTests
{
    [Fact]
    public void FramesEncodeAndDecode()
    {
        Assert.Equal("esr5415000", JumperProtocol.StartCommand(JumperProgram.Massage));
        Assert.Equal("esi110", JumperProtocol.ModeSelectCommand(JumperProgram.Tapping));
        Assert.True(JumperProtocol.IsOutputFreeCommand("esi140"));
        Assert.False(JumperProtocol.IsOutputFreeCommand(JumperProtocol.StartCommand(JumperProgram.Scraping)));

        // The "t01:05" part comes back as 65 seconds, so the parser reads minutes and seconds.
        var s = JumperProtocol.TryParseStatus("es-cub40i3v07t01:05r")!;
        Assert.Equal((3, 7, 65, JumperState.Running, "40"), (s.ProgramId, s.Intensity, s.RemainingSeconds, s.State, s.UnknownBValue));
        Assert.Equal(JumperState.ElectrodeDetached, JumperProtocol.TryParseStatus("i0v00t00:00l")!.State);

        var t = JumperProtocol.TryParseTelemetry("es-cpb99bat-ad-788sr")!;
        Assert.Equal((JumperState.Stopped, 788), (t.State, t.BatteryRaw));
        // A reply that is not a status frame gives null instead of throwing.
        Assert.Null(JumperProtocol.TryParseStatus("es-V0104sim"));
    }
}
