using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using FenroDex.Models;

namespace FenroDex.Services.Tens;

/// <summary>
/// A software stand-in for the TENS unit, so the application can be exercised without
/// hardware. It sits on the other end of the same contract as the real link: lines of ASCII in,
/// lines of ASCII out.
///
/// Wire behaviour replicated:
///   • Every understood command is answered with one status frame after a short latency.
///   • Unknown commands are ignored and answered with nothing.
///   • Electrode detach stops the unit; reattaching does not resume it.
///   • The unit runs a started programme down by itself and stops when it reaches zero.
///
/// Thread-safety: the one-second timer and every caller go through <see cref="VirtualDevice"/>,
/// which serialises all state behind one lock.
/// </summary>
public sealed class SimulatedTensTransport : ITensTransport, IAsyncDisposable
{
    /// <summary>
    /// ScanAsync reports this as the only device found, whatever the scan duration.
    /// </summary>
    public const string SimulatedAddress = "0000DEADBEEF";
    public const string SimulatedName = "JPD THERAPY (simulator)";

    public string DeviceLabel { get; private set; } = string.Empty;

    private static readonly TimeSpan ReplyLatency = TimeSpan.FromMilliseconds(40);

    /// <summary>
    /// How long the unit runs a programme before it times out to Stopped.
    /// </summary>
    private const int TreatmentSeconds = 900;

    public bool IsConnected => _connected;
    public bool IsSimulated => true;

    /// <summary>
    /// Volatile because the timer thread reads it through OnDevicePoweredOff while callers set it.
    /// </summary>
    private volatile bool _connected;
    private bool _disposed;

    public event Action<string>? DataReceived;
    public event Action<bool>? ConnectionChanged;
    public event Action<string>? Log;

    // --------------------------------------------------------------- DEVICE

    /// <summary>
    /// The virtual unit's own state. It survives a simulated disconnect on purpose: a real TENS keeps
    /// running when the app drops its link, and reconnecting should show what it actually did.
    ///
    /// This object is shared across every SimulatedTensTransport the process creates, because the
    /// device is the physical unit and the transport is only the app's view of it.
    /// </summary>
    private static readonly VirtualDevice Device = new();

    /// <summary>True after the electrodes have been detached. While set, a start neither runs
    /// nor delivers anything.</summary>
    public bool ElectrodesDetached => Device.ElectrodesDetached;

    /// <summary>
    /// How long the simulated unit waits with nothing running before switching itself off,
    /// with no program left loaded. Zero disables the behaviour. Static because it describes
    /// the device rather than this link.
    /// </summary>
    public static TimeSpan IdlePowerOffAfter { get => Device.IdlePowerOffAfter; set => Device.IdlePowerOffAfter = value; }

    /// <summary>
    /// What the unit is actually doing, for the UI to show: the loaded program, the intensity,
    /// the time left and the state.
    /// </summary>
    public string DescribeState() => Device.Describe();

    // --------------------------------------------------------------- TRANSPORT

    public Task<IReadOnlyList<TensDeviceInfo>> ScanAsync(TimeSpan duration, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<TensDeviceInfo>>(new[] { new TensDeviceInfo {
            Address = SimulatedAddress, Name = SimulatedName, SignalStrength = -42, AdvertisesNus = true } });

    public Task<bool> ConnectAsync(string? address, string? nameFilter, CancellationToken ct)
    {
        DeviceLabel = SimulatedName;
        _connected = true;

        // Hooked here and only here: Device is process-wide, so hooking it once from the
        // constructor would keep firing into a dead transport after the last reconnect.
        Device.PoweredOff -= OnDevicePoweredOff;
        // Removing first stops a repeated ConnectAsync on the same transport from subscribing
        // twice.
        Device.PoweredOff += OnDevicePoweredOff;

        Log?.Invoke("[TENS/SIM] Connected to the simulated device — no hardware is involved. " +
                   "It was: " + Device.Describe());
        ConnectionChanged?.Invoke(true);
        return Task.FromResult(true);
    }

    private void OnDevicePoweredOff()
    {
        // This runs on the device's timer thread with the device lock released, and may arrive
        // after this transport has already disconnected.
        if (!_connected) return;
        Log?.Invoke("[TENS/SIM] The simulated unit powered itself off after sitting idle — the link goes with it.");
        // DisconnectAsync finishes synchronously, so its work is done by the time this call
        // returns.
        DisconnectAsync();
    }
    public Task DisconnectAsync()
    {
        var was = _connected;
        _connected = false;
        Device.PoweredOff -= OnDevicePoweredOff;
        DeviceLabel = string.Empty;
        // Only a change from connected to disconnected logs and raises ConnectionChanged, so
        // repeated disconnects stay silent.
        if (was)
        {
            Log?.Invoke("[TENS/SIM] Disconnected. The simulated device carries on regardless: " + Device.Describe());
            ConnectionChanged?.Invoke(false);
        }
        return Task.CompletedTask;
    }

    public async Task<bool> SendAsync(string command, CancellationToken ct)
    {
        // Empty or whitespace commands fail at once, without waiting for the reply latency.
        if (!_connected || string.IsNullOrWhiteSpace(command)) return false;
        var cmd = command.Trim();
        try { await Task.Delay(ReplyLatency, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return false; }
        // The link can drop during the 40 ms wait. Checking again means a command never reaches
        // the device after the disconnect.
        if (!_connected) return false;

        // The identification poll. The unit answers without moving its state.
        if (string.Equals(cmd, "esV00", StringComparison.OrdinalIgnoreCase))
        {
            // This reply skips Device.Apply, so the poll neither changes state nor resets the idle
            // power-off clock.
            DataReceived?.Invoke("es-V0104sim");
            return true;
        }

        // An unknown command gets no frame, only a log line and false.
        if (!Device.Apply(cmd, out var ackLetter))
        {
            Log?.Invoke($"[TENS/SIM] Ignored unknown command '{cmd}'.");
            return false;
        }
        // The frame is built after Apply, so it shows the state the command just produced.
        DataReceived?.Invoke(Device.BuildFrame(ackLetter));
        return true;
    }

    public Task<string?> ProbeAsync(string? address, string? nameFilter, CancellationToken ct)
        => Task.FromResult<string?>("The simulator only implements the Nordic UART Service — probing it would tell you nothing about your actual unit. Switch the simulator off and probe the real device.");

    public Task<string?> PairAsync(string? address, string? nameFilter, CancellationToken ct)
        => Task.FromResult<string?>("The simulator has nothing to pair with — switch the simulator off to pair real hardware.");

    // --------------------------------------------------------------- SIMULATION KNOBS

    /// <summary>
    /// Simulate the electrode leads coming off. The unit stops and reports 'l' until the
    /// leads are reattached.
    /// </summary>
    public void SimulateElectrodeDetach()
    {
        // Detach returns false when the leads are already off, so a repeated call sends no
        // duplicate frames.
        if (!_connected || !Device.Detach()) return;
        Log?.Invoke("[TENS/SIM] ELECTRODE DETACHED (simulated).");
        // The first frame still carries the intensity at the moment of detach, with phase 'l'. The
        // second shows v00.
        DataReceived?.Invoke(Device.BuildFrame('H'));
        // A second frame follows once the output has dropped to zero.
        Device.ZeroOutput();
        DataReceived?.Invoke(Device.BuildFrame('H'));
    }

    /// <summary>
    /// Simulate reattaching the electrode leads. The unit clears its state but does NOT resume.
    /// </summary>
    public void SimulateElectrodeReattach()
    {
        // Reattach leaves the unit Stopped, so this frame is the battery form.
        if (!_connected || !Device.Reattach()) return;
        Log?.Invoke("[TENS/SIM] Electrodes reattached — device is stopped and will not auto-resume.");
        DataReceived?.Invoke(Device.BuildFrame('H'));
    }

    /// <summary>Force a link drop so reconnect logic can be exercised.</summary>
    public void SimulateLinkDrop()
    {
        if (!_connected) return;
        Log?.Invoke("[TENS/SIM] Simulated link drop — the device keeps doing whatever it was doing.");
        DisconnectAsync();
    }

    public ValueTask DisposeAsync()
    {
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        _connected = false;
        return ValueTask.CompletedTask;
    }

    // -------------------------------------------------------------------
    // The device model.
    //
    // The only copy of the unit's internal state, so everything that can read or change it —
    // SendAsync, the countdown, the detach/reattach knobs and idle power-off — goes through here.
    // -------------------------------------------------------------------

    private sealed class VirtualDevice
    {
        /// <summary>
        /// A frame shows -1 as program 0.
        /// </summary>
        private int _programId = -1;   // -1 = no program loaded
        private int _intensity;
        private int _remainingSeconds;
        private JumperState _state = JumperState.Stopped;
        private bool _electrodesDetached;

        private readonly object _gate = new();     // serialises state between the callers
        private readonly Timer _tick;

        /// <summary>
        /// How long the unit may sit with NOTHING RUNNING and no command from the app before it
        /// switches itself off, clearing its loaded program.
        ///
        /// ZERO DISABLES IT AND IS THE SAFE DEFAULT — a unit that quietly turns itself off should
        /// be something a test opts into, not something it inherits.
        /// </summary>
        public TimeSpan IdlePowerOffAfter { get; set; } = TimeSpan.Zero;

        /// <summary>When the app last sent a command other than the battery query.</summary>
        private DateTime _lastActivityUtc = DateTime.UtcNow;

        /// <summary>Raised when the idle timer clears the loaded program. The transport uses it to
        /// drop the link; nothing here knows the transport exists.</summary>
        public event Action? PoweredOff;

        private int _batteryAdc = 788;

        /// <summary>
        /// The device is static, so this timer ticks from the class's first use onward, connected
        /// or not. A programme keeps counting down while the link is down.
        /// </summary>
        public VirtualDevice() => _tick = new Timer(OnSecond, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        public bool ElectrodesDetached { get { lock (_gate) return _electrodesDetached; } }
        public bool IsRunning { get { lock (_gate) return _state == JumperState.Running; } }

        /// <summary>Returns true if the command was understood. Sets ack to the reply letter.</summary>
        public bool Apply(string cmd, out char ack)
        {
            // Anything the app says resets the idle clock, except the battery query.
            if (!string.Equals(cmd, "esH00", StringComparison.OrdinalIgnoreCase))
                _lastActivityUtc = DateTime.UtcNow;

            lock (_gate)
            {
            if (string.Equals(cmd, "esH00", StringComparison.OrdinalIgnoreCase))
            {
                // The battery query changes nothing and does not count as activity.
                ack = 'H';
            }
            else if (string.Equals(cmd, "esu00", StringComparison.OrdinalIgnoreCase))
            {
                ack = 'u';
                // Up only works on a running, attached unit and stops at 15: at 15, another esu00
                // leaves it at 15.
                if (!_electrodesDetached && _state == JumperState.Running)
                    _intensity = Math.Min(15, _intensity + 1);
            }
            else if (string.Equals(cmd, "esd00", StringComparison.OrdinalIgnoreCase))
            {
                ack = 'd';
                // Down works in any state and stops at 0.
                _intensity = Math.Max(0, _intensity - 1);
            }
            else if (string.Equals(cmd, "esp00", StringComparison.OrdinalIgnoreCase))
            {
                ack = 'p';
                _intensity = 0;
                _remainingSeconds = 0;
                // Stop clears intensity and time even when detached, but the state stays
                // ElectrodeDetached; only Reattach leaves that state.
                if (!_electrodesDetached) _state = JumperState.Stopped;
            }
            else if (TryParseModeSelect(cmd, out var selectedProgram))
            {
                // Selecting a mode loads the program without delivering anything.
                ack = 'i';
                _programId = selectedProgram;
                _intensity = 0;
                // _remainingSeconds is kept, but a Stopped unit's frame does not report it.
                if (!_electrodesDetached) _state = JumperState.Stopped;
            }
            else if (TryParseStart(cmd, out var startProgram))
            {
                ack = 'r';
                _programId = startProgram;
                // While detached, a start loads the program and the 900 s clock but delivers
                // nothing. The state stays ElectrodeDetached, and the tick only counts down in
                // Running, so the clock sits untouched.
                _intensity = !_electrodesDetached ? 1 : 0;
                // Every start resets the clock to 900 s, shown as t15:00, even if a programme was
                // already running.
                _remainingSeconds = TreatmentSeconds;
                if (!_electrodesDetached) _state = JumperState.Running;
            }
            else { ack = '?'; return false; }
            return true;
            }
        }

        /// <summary>Electrode-lead detach at any time. Returns false if already detached.</summary>
        public bool Detach()
        {
            lock (_gate)
            {
                if (_electrodesDetached) return false;
                _electrodesDetached = true;
                // Detach works from any state, Stopped included, so afterwards the frames switch
                // from the battery form to the detailed form with phase 'l'.
                _state = JumperState.ElectrodeDetached;
                return true;
            }
        }

        /// <summary>
        /// The later update after a detach — the stimulation has stopped by then and the reported
        /// intensity is 00.
        /// </summary>
        public void ZeroOutput()
        {
            lock (_gate) _intensity = 0;
        }

        /// <summary>Reattach leads: device clears status variables but stays stopped. Returns false if it wasn't detached.</summary>
        public bool Reattach()
        {
            lock (_gate)
            {
                if (!_electrodesDetached) return false;
                _electrodesDetached = false;
                _state = JumperState.Stopped;
                // The loaded program survives a reattach; only intensity and time are cleared.
                _intensity = 0; _remainingSeconds = 0;
                return true;
            }
        }

        /// <summary>
        /// The status frame sent in reply to a command. A stopped unit reports its battery; any
        /// other state reports program, intensity, time left and a phase letter.
        /// </summary>
        public string BuildFrame(char ack)
        {
            lock (_gate)
            {
                // The stopped form carries no program, intensity or time.
                if (_state == JumperState.Stopped)
                {
                    return string.Format(CultureInfo.InvariantCulture,
                        "es-c{0}b99bat-ad-{1}sr", ack, _batteryAdc);
                }
                char phase = _state switch
                {
                    JumperState.Running => 'r',
                    JumperState.ElectrodeDetached => 'l',
                    _ => 's',
                };
                // Program 2 just started at intensity 1 with 900 s left gives
                // "es-crb40i2v01t15:00r".
                return string.Format(CultureInfo.InvariantCulture,
                    "es-c{0}b40i{1}v{2:00}t{3:00}:{4:00}{5}",
                    ack, _programId < 0 ? 0 : _programId, _intensity,
                    _remainingSeconds / 60, _remainingSeconds % 60, phase);
            }
        }

        /// <summary>Human one-line description of the current virtual state, for the log.</summary>
        public string Describe()
        {
            lock (_gate) return $"{JumperProtocol.ProgramName(_programId)} · v{_intensity:00} · {_remainingSeconds/60:00}:{_remainingSeconds%60:00} · {_state}";
        }

        /// <summary>Once a second: run the programme down, and power the unit off once it has
        /// sat idle for as long as asked.</summary>
        private void OnSecond(object? _)
        {
            bool powerOff = false;
            lock (_gate)
            {
            if (_state == JumperState.Running && _remainingSeconds > 0)
            {
                _remainingSeconds--;
                // Running down to zero stops the unit and drops intensity to 0. Further ticks
                // leave it alone.
                if (_remainingSeconds == 0) { _state = JumperState.Stopped; _intensity = 0; }
            }

            // Only a unit with NOTHING RUNNING can power off.
            if (IdlePowerOffAfter > TimeSpan.Zero
                && _state != JumperState.Running
                && DateTime.UtcNow - _lastActivityUtc > IdlePowerOffAfter)
            {
                _lastActivityUtc = DateTime.UtcNow;      // one power-off, not one a second after it
                _programId = -1;       // the loaded program is gone
                _intensity = 0; _remainingSeconds = 0;
                _state = JumperState.Stopped;
                powerOff = true;
            }
            }
            // Raised after the lock is released, so handlers, which call Device.Describe(), run
            // without this lock held.
            if (powerOff) PoweredOff?.Invoke();
        }

        /// <summary>Tries every program's mode-select spelling; whichever one matches is the
        /// unit's program now.</summary>
        private static bool TryParseModeSelect(string cmd, out int programId)
        {
            // Only programs 0 to 4 are recognised, and the first matching spelling wins. Apply
            // tries mode-select before start, so a spelling shared by both would load without
            // starting.
            for (int p = 0; p <= 4; p++)
                if (string.Equals(cmd, JumperProtocol.ModeSelectCommand((JumperProgram)p), StringComparison.OrdinalIgnoreCase))
                { programId = p; return true; }
            programId = -1; return false;
        }

        /// <summary>
        /// Covers the same program range, 0 to 4, as the mode-select check.
        /// </summary>
        private static bool TryParseStart(string cmd, out int programId)
        {
            for (int p = 0; p <= 4; p++)
                if (string.Equals(cmd, JumperProtocol.StartCommand((JumperProgram)p), StringComparison.OrdinalIgnoreCase))
                { programId = p; return true; }
            programId = -1; return false;
        }
    }
}
