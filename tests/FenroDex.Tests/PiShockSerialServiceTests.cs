/*
 * Drives PiShockSerialService through a FakeHub in place of a serial port. FakeHub records every
 * line written and answers the info command with a TERMINALINFO line, from which the service takes
 * the hub id, shocker ids and paused shockers. The tests cover automatic port choice and the JSON
 * operate commands written per shocker. They also check that a port whose open throws is reported
 * as busy, and how end and beep commands are built.
 */
using System.Collections.Concurrent;
using FenroDex.Services;

namespace FenroDex.Tests;

public class PiShockSerialServiceTests
{
    /// <summary>A hub on a serial port: records the lines written and answers "info" with TERMINALINFO.</summary>
    private sealed class FakeHub : IPiShockSerialLink
    {
        public readonly ConcurrentQueue<string> Written = new();
        private readonly BlockingCollection<string> _replies = new();
        public Exception? OpenFails;
        public string PortName => "COM7";
        public bool IsOpen { get; private set; }
        public void Open() { if (OpenFails != null) throw OpenFails; IsOpen = true; }
        /// <summary>
        /// ReadLine waits up to 100 ms for a queued reply and otherwise throws TimeoutException, as
        /// a timed-out serial port read does.
        /// </summary>
        public string ReadLine() =>
            _replies.TryTake(out var line, 100) ? line : throw new TimeoutException();
        public void WriteLine(string line)
        {
            Written.Enqueue(line);
            if (line == PiShockSerialService.InfoCommand)
                _replies.Add("TERMINALINFO: {\"clientId\":4321,\"version\":\"1.2.3.4\",\"connected\":true,"
                    + "\"networks\":[{\"ssid\":\"home\",\"password\":\"hunter2\"}],"
                    + "\"shockers\":[{\"id\":12,\"paused\":false},{\"id\":70000,\"paused\":true}]}\r\n");
        }
        public void Dispose() => IsOpen = false;
    }

    /// <summary>
    /// Every port name is given the same FakeHub, and the detector offers COM3 without a
    /// description and COM7 with one.
    /// </summary>
    private static PiShockSerialService ServiceOn(FakeHub hub) => new()
    {
        LinkFactory = _ => hub,
        PortDetector = () => new[] { new SerialPortCandidate("COM3", null), new SerialPortCandidate("COM7", "CP210x") },
    };

    [Fact]
    public async Task OperateReachesThePortAfterTheHubIntroducesItself()
    {
        var hub = new FakeHub();
        using var service = ServiceOn(hub);
        var shown = new ConcurrentQueue<string>();
        service.OnLine += shown.Enqueue;

        service.Start(PiShockSerialService.AutoPort);
        // The hub's reply marks the link connected a moment before its status line is written.
        await LoopbackServer.Until(() => service.IsConnected && service.StatusText.Contains("hub 4321"));

        Assert.Equal("COM7", service.PortName);
        Assert.Equal(4321, service.HubId);
        Assert.Equal(new[] { 12, 70000 }, service.ShockerIds);
        Assert.Equal(new[] { 70000 }, service.PausedShockerIds);
        Assert.Contains("hub 4321", service.StatusText);
        // The network password in the hub's reply must not appear in any line passed to OnLine.
        Assert.DoesNotContain(shown, l => l.Contains("hunter2"));

        // Intensity 150 and duration 50 are expected to go out as 100 and 100, with s as the shock
        // op. Shocker 70000 is expected to go out as id 4464, which is 70000 minus 65536.
        Assert.True(await service.SendOperationsAsync(new[] { 12, 70000 }, "s", 150, 50));
        Assert.Equal(new[]
        {
            "{\"cmd\":\"operate\",\"value\":{\"id\":12,\"op\":\"shock\",\"duration\":100,\"intensity\":100}}",
            "{\"cmd\":\"operate\",\"value\":{\"id\":4464,\"op\":\"shock\",\"duration\":100,\"intensity\":100}}",
        }, hub.Written.Where(l => l != PiShockSerialService.InfoCommand));

        service.Stop();
        Assert.Equal(PiShockUsbState.Off, service.State);
        Assert.False(hub.IsOpen);
        // After Stop the service no longer sends, so the operation returns false.
        Assert.False(await service.SendOperationAsync(12, "beep", 0, 500));
    }

    [Fact]
    public async Task APortHeldByAnotherProgramIsReportedBusy()
    {
        var hub = new FakeHub { OpenFails = new UnauthorizedAccessException() };
        using var service = ServiceOn(hub);
        service.Start("COM7");
        await LoopbackServer.Until(() => service.State == PiShockUsbState.PortBusy);
        Assert.Contains("in use", service.StatusText);
        Assert.False(await service.SendOperationAsync(12, "vibrate", 10, 500));
    }

    [Fact]
    public void EndCarriesNoIntensityAndBeepNone()
    {
        Assert.Equal("{\"cmd\":\"operate\",\"value\":{\"id\":5,\"op\":\"end\",\"duration\":0}}",
            PiShockSerialService.BuildOperateCommand(5, "stop", 50, 1000));
        Assert.Equal("{\"cmd\":\"operate\",\"value\":{\"id\":5,\"op\":\"beep\",\"duration\":1000}}",
            PiShockSerialService.BuildOperateCommand(5, "beep", 50, 1000));
    }
}
