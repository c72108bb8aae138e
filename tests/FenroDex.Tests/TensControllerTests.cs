/*
 * Runs JumperController against its simulated unit. ConnectAsync connects, commands return whether
 * they were accepted, and Status and events report the unit's state. TensPresetEngine queues
 * presets on a controller and holds each one to the TensSafetyLimits returned by its lambda.
 * Simulator calls inject faults. The tests check both the controller's Status and the simulator's
 * own state, polling with Until where Status updates later.
 */
using FenroDex.Models;
using FenroDex.Services.Tens;

namespace FenroDex.Tests;

/// <summary>JumperController on the simulated unit. The simulated unit is one per process, so these run in turn.</summary>
public class TensControllerTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    private static async Task<JumperController> ConnectAsync()
    {
        var tens = new JumperController();
        // Connects with an empty address and the default name filter; the first test confirms that
        // the connection is simulated.
        Assert.True(await tens.ConnectAsync(true, "", JumperProtocol.DefaultDeviceNameFilter, Ct));
        return tens;
    }

    private static async Task Until(Func<bool> condition, int seconds = 8)
    {
        // Polls every 50 ms and fails once the deadline passes, 8 s by default.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Reads the simulated unit itself rather than the controller's Status.
    /// </summary>
    private static bool DeviceStopped(JumperController tens) => tens.Simulator!.DescribeState().EndsWith("Stopped");

    [Fact]
    public async Task StartStepAndEmergencyStop()
    {
        await using var tens = await ConnectAsync();
        Assert.True(tens.IsSimulated);

        Assert.True(await tens.StartProgramAsync(JumperProgram.Tapping, Ct));
        // A started program runs at intensity 1.
        Assert.Equal((1, JumperState.Running, 1), (tens.Status.ProgramId, tens.Status.State, tens.Status.Intensity));

        Assert.True(await tens.IncreaseAsync(Ct));
        Assert.True(await tens.IncreaseAsync(Ct));
        Assert.Equal(3, tens.Status.Intensity);
        Assert.True(await tens.DecreaseAsync(Ct));
        Assert.Equal(2, tens.Status.Intensity);

        await tens.EmergencyStopAsync();
        Assert.True(DeviceStopped(tens));
        // The unit is already stopped here, but Status is only polled until it also reports
        // Stopped.
        await Until(() => tens.Status.State == JumperState.Stopped);
    }

    [Fact]
    public async Task PresetIsHeldToTheSafetyLimits()
    {
        await using var tens = await ConnectAsync();
        var running = new List<JumperStatus>();
        // The list is shared between the status handler and the assertions, so both take its lock.
        tens.StatusChanged += s => { if (s.State == JumperState.Running) lock (running) running.Add(s); };
        // Ceilings are indexed by program id, so only program 4 has one (v4). Every activation is
        // limited to 1 s.
        var limits = new TensSafetyLimits { Armed = true, MaxIntensityByProgram = [0, 0, 0, 0, 4], MaxActivationSeconds = 1 };
        await using var engine = new TensPresetEngine(tens, () => limits, _ => { });
        var finished = new TaskCompletionSource();
        var runs = 0;
        // Counts the presets that became active. A null preset means the engine went idle, which
        // ends the wait.
        engine.ActiveChanged += (p, _) => { if (p is not null) runs++; else finished.TrySetResult(); };

        // Tapping has no ceiling, so it never starts; Massage is clamped to v4 and to 1 second.
        Assert.True(engine.TryEnqueue(new TensPreset { Name = "tap", ProgramId = 1, TargetIntensity = 9, DurationSeconds = 60 }, "test"));
        Assert.True(engine.TryEnqueue(new TensPreset { Name = "massage", ProgramId = 4, TargetIntensity = 9, DurationSeconds = 60 }, "test"));
        await finished.Task.WaitAsync(TimeSpan.FromSeconds(15));

        // Only the massage preset ran, it never went above v4, and the unit was stopped
        // afterwards.
        Assert.Equal(1, runs);
        lock (running)
        {
            Assert.All(running, s => Assert.Equal(4, s.ProgramId));
            Assert.Equal(4, running.Max(s => s.Intensity));
        }
        Assert.True(DeviceStopped(tens));
    }

    [Fact]
    public async Task ElectrodeDetachStopsAndBlocksIntensity()
    {
        await using var tens = await ConnectAsync();
        var detached = 0;
        tens.ElectrodeDetached += () => detached++;
        Assert.True(await tens.StartProgramAsync(JumperProgram.Combination, Ct));

        tens.Simulator!.SimulateElectrodeDetach();
        // The detach event has fired by the time the call returns, and intensity changes are
        // refused while the electrode is detached.
        Assert.Equal(1, detached);
        Assert.Equal(JumperState.ElectrodeDetached, tens.Status.State);
        Assert.False(await tens.SetIntensityAsync(5, Ct));

        tens.Simulator.SimulateElectrodeReattach();
        // Reattaching leaves the unit stopped instead of resuming the program.
        Assert.True(DeviceStopped(tens));
    }

    [Fact]
    public async Task LinkDropMidRunReconnectsAndStopsTheUnit()
    {
        await using var tens = await ConnectAsync();
        Assert.True(await tens.StartProgramAsync(JumperProgram.Scraping, Ct));

        tens.Simulator!.SimulateLinkDrop();
        Assert.False(tens.IsConnected);
        // A dropped link reports the shared Disconnected status. The controller then reconnects on
        // its own, and the unit is found stopped.
        Assert.Same(JumperStatus.Disconnected, tens.Status);

        await Until(() => tens.IsConnected && DeviceStopped(tens));
    }
}
