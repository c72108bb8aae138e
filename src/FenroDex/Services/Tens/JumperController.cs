using System.Text;
using FenroDex.Models;

namespace FenroDex.Services.Tens;

/// <summary>
/// JUMPER TENS controller.
///
/// Talks to the unit over Bluetooth LE (or a simulator), parses its ASCII status frames and
/// only changes intensity one confirmed step at a time. It never starts anything on connect:
/// a unit found running after a (re)connect that nothing in this session started is stopped.
///
/// Hardware: "ESxxxxxx", write `esV00` to read firmware. Intensity is only confirmed by a change
/// in `esH00` telemetry.
/// </summary>
public sealed class JumperController : IAsyncDisposable
{
    private const int MaxIntensitySteps = 40; // comfortably above 15; guards a stuck unit
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan StepConfirmTimeout = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan PartialFrameFlushAfter = TimeSpan.FromMilliseconds(400);
    // Backoff schedule for the auto-reconnect after an UNEXPECTED drop. Retrying at a fixed fast
    // cadence tends to fail repeatedly while the device is still settling; backing off gives it
    // time before the next attempt.
    private static readonly TimeSpan[] ReconnectDelays = new[]
    {
        TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(15),
    };
    private static readonly TimeSpan StatusStaleAfter = TimeSpan.FromSeconds(4);

    private readonly SemaphoreSlim _opLock = new(1, 1);
    private readonly object _rxGate = new();
    private readonly StringBuilder _rxBuffer = new();
    private readonly object _waitGate = new();
    private readonly List<(Func<JumperStatus, bool> Match, TaskCompletionSource<JumperStatus?> Tcs)> _waiters = new();
    private CancellationTokenSource _abortCts = new();
    private DateTime _rxBufferStampUtc = DateTime.UtcNow;
    private string _address = string.Empty;
    private string _nameFilter = string.Empty;
    /// <summary>Last seen value of the unconfirmed 'b' field. We log when the VALUE moves, not on every frame.</summary>
    private string _lastBValue = string.Empty;
    /// <summary>Last observed battery reading. <c>-1</c> = never seen. We log when it
    /// MOVES, not on every frame.</summary>
    private int _lastBattery = -1;

    /// <summary>Seconds between keep-awake pings.</summary>
    public int KeepAwakeSeconds { get; set; } = 60;

    private JumperStatus _status = JumperStatus.Disconnected;

    /// <summary>
    /// Address we actually connected to, captured at connect time.
    /// </summary>
    public string ConnectedAddress { get; private set; } = string.Empty;


    /// <summary>
    /// Device identity from the v00 version frame.
    /// </summary>
    public string DeviceHardwareVersion { get; private set; } = string.Empty;

    /// <summary>
    /// Device firmware version from the v00 version frame (e.g. v1.0.2).
    /// </summary>
    public string DeviceSoftwareVersion { get; private set; } = string.Empty;

    /// <summary>
    /// Command to send on every keep-awake tick. Leave empty to ping with the pinned program's own
    /// mode-select frame (see <see cref="JumperProtocol.IsOutputFreeCommand"/>).
    /// </summary>
    public string KeepAwakeCommand { get; set; } = string.Empty;

    public bool KeepAwakeEnabled { get; set; }

    /// <summary>
    /// Log every inbound frame. Default OFF: every frame is noise unless someone is actively
    /// watching timing.
    /// </summary>
    public bool LogEveryFrame { get; set; }

    public JumperStatus Status => Volatile.Read(ref _status);
    public bool IsConnected => _transport?.IsConnected == true;
    public bool IsSimulated => _transport?.IsSimulated == true;
    public string DeviceLabel => _transport?.DeviceLabel ?? string.Empty;

    /// <summary>Simulated transport (null when talking to real hardware).</summary>
    public SimulatedTensTransport? Simulator => _transport as SimulatedTensTransport;

    /// <summary>
    /// True while a background auto-reconnect loop is in progress. Distinct from
    /// <see cref="IsConnected"/> so the UI can show "reconnecting…".
    /// </summary>
    public bool IsReconnecting { get; private set; }

    /// <summary>Time since the last valid device frame.</summary>
    public TimeSpan SinceLastFrame
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastFrameTicksUtc);
            // A value of 0 means no frame yet. MaxValue keeps HasLiveStatus false until the first
            // frame.
            return ticks == 0 ? TimeSpan.MaxValue : DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// True only when we are connected AND the device is actually talking to US.
    /// Connected-but-silent is the most dangerous combination. Anything that needs to KNOW the
    /// device's state must test this, and fall back to asking/acting when it is false.
    /// </summary>
    public bool HasLiveStatus => IsConnected && SinceLastFrame < StatusStaleAfter;

    /// <summary>Any frame parsed into a status update.</summary>
    public event Action<JumperStatus>? StatusChanged;
    /// <summary>Connection state changed (handle lost / reestablished).</summary>
    public event Action<bool>? ConnectionChanged;

    /// <summary>Human-readable diagnostics.</summary>
    public event Action<string>? Log;

    /// <summary>An electrode detached; the device has been told to stop.</summary>
    public event Action? ElectrodeDetached;

    /// <summary>Forward a diagnostic line to <see cref="Log"/>.</summary>
    private void L(string message) => Log?.Invoke(message);

    public async Task<IReadOnlyList<TensDeviceInfo>> ScanAsync(bool useSimulator, TimeSpan duration, CancellationToken ct)
    {
        // Scan through the live transport when there is one; otherwise create a throwaway.
        if (_transport != null && _transport.IsSimulated == useSimulator)
            return await _transport.ScanAsync(duration, ct).ConfigureAwait(false);

        ITensTransport scanner = useSimulator ? new SimulatedTensTransport() : new BleTensTransport();
        scanner.Log += L;
        try
        {
            return await scanner.ScanAsync(duration, ct).ConfigureAwait(false);
        }
        finally
        {
            scanner.Log -= L;
            await scanner.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async Task<bool> ConnectAsync(bool useSimulator, string? address, string? nameFilter, CancellationToken ct, bool keepTryingIfUnreachable = false)
    {
        // A manual (re)connect supersedes any background loop — otherwise we would end up
        // with two sessions racing.
        StopReconnecting();

        await TeardownTransportAsync().ConfigureAwait(false);

        if (_disposed) return false;

        _useSimulator = useSimulator;
        _address = address!;
        _nameFilter = nameFilter!;

        var connected = await ConnectCoreAsync(ct).ConfigureAwait(false);
        // From here on, losing the device should recover on its own. Set it BEFORE
        // considering the background loop so an unreachable startup also retries.
        _reconnectEnabled = connected || keepTryingIfUnreachable;

        if (!connected && _reconnectEnabled && !_disposed)
        {
            // Inform the operator that the link is down and will be reestablished on its own,
            // rather than failing silently and leaving them to retry by hand.
            L("[TENS] Not reachable yet — will keep trying in the background. Switch the unit on and it connects and arms itself.");
            _ = Task.Run(ReconnectLoopAsync);
        }

        return connected;
    }

    /// <summary>Open and bind a transport to the current target without touching reconnect policy.</summary>
    private async Task<bool> ConnectCoreAsync(CancellationToken ct)
    {
        await TeardownTransportAsync().ConfigureAwait(false);
        if (_disposed) return false;

        ITensTransport transport = _useSimulator ? new SimulatedTensTransport() : new BleTensTransport();
        transport.Log += L;
        transport.DataReceived += OnData;
        transport.ConnectionChanged += OnTransportConnectionChanged;
        _transport = transport;
        _detachLatched = false;

        if (!await transport.ConnectAsync(_address, _nameFilter, ct).ConfigureAwait(false))
        {
            await TeardownTransportAsync().ConfigureAwait(false);
            return false;
        }

        ConnectedAddress = _useSimulator ? "0000DEADBEEF" : TensDeviceInfo.NormalizeAddress(_address);
        SetStatus(new JumperStatus { Connected = true, State = JumperState.Unknown });
        // Per-connection flags: the keep-awake program is pinned afresh, and the post-connect
        // sweep treats anything running as not started by this session.
        _connectedAtUtc = DateTime.UtcNow; _keepAwakeProgramPinned = false; _startedSinceConnect = false;

        // Learn the firmware/hardware version once per connection, then ask for the current state.
        await transport.SendAsync("esV00", ct).ConfigureAwait(false);
        // The reply to this status request is what the post-connect sweep waits for, a state other
        // than Unknown.
        await transport.SendAsync("esH00", ct).ConfigureAwait(false);

        // Polling starts only after the initial requests, so the first heartbeat follows them.
        _heartbeat = new Timer(OnHeartbeat, null, HeartbeatInterval, HeartbeatInterval);
        L("[TENS] Connected. Reading device state — stimulation stays off until something arms and triggers it.");
        // Runs unawaited, so it may still be waiting up to 3 s after this method has returned
        // true.
        _ = Task.Run(PostConnectSafetySweepAsync);
        return true;
    }

    /// <summary>
    /// Set when a program is started and cleared once a stop is confirmed. After a connect, an
    /// owed stop — or a device reporting RUNNING that nothing in this session started — gets
    /// stopped by the post-connect sweep.
    /// </summary>
    private volatile bool _stopOwed;
    private volatile bool _startedSinceConnect;

    private async Task PostConnectSafetySweepAsync()
    {
        // If no known state arrives within 3 s, this is null and the last stored Status is used
        // instead.
        var seen = await WaitForStatusAsync(
            s => s.State != JumperState.Unknown, TimeSpan.FromSeconds(3), CancellationToken.None).ConfigureAwait(false);

        // The link may have dropped while we waited: this sweep is async and nothing
        // cancels it on disconnect.
        if (!IsConnected) return;

        // Only act if nothing has started a program this session.
        if (_startedSinceConnect) return;
        var reportedRunning = (seen ?? Status).State == JumperState.Running;

        if (!_stopOwed && !reportedRunning)
        {
            return; // clean connect: nothing running, nothing owed
        }

        L(_stopOwed
            ? "[TENS] Reconnected with a stop still owed from before the drop — stopping the device now. "
              + "(The 15-minute treatment timer is the DEVICE's; preset durations are enforced by this app, "
              + "so a lost link leaves it running until we can reach it again.)"
            : "[TENS] Device reported RUNNING immediately after connecting, with nothing scheduled — stopping it.");
        // The stop goes out twice, 150 ms apart, outside the operation gate, so it is not queued
        // behind a running operation.
        await SendDirectAsync("esp00").ConfigureAwait(false);
        await Task.Delay(150).ConfigureAwait(false);
        await SendDirectAsync("esp00").ConfigureAwait(false);
        _stopOwed = false;
    }

    public async Task DisconnectAsync()
    {
        StopReconnecting();
        _heartbeat?.Dispose();
        _heartbeat = null;
        Abort("disconnecting");
        await TeardownTransportAsync().ConfigureAwait(false);
    }

    private async Task TeardownTransportAsync()
    {
        _heartbeat?.Dispose();
        _heartbeat = null;
        var transport = _transport;
        // Clear the field before disconnecting. The old transport's drop notification then finds
        // no current transport, and concurrent direct sends see null instead of a closing link.
        _transport = null;
        ConnectedAddress = string.Empty;
        if (transport != null)
        {
            transport.Log -= L;
            transport.DataReceived -= OnData;
            transport.ConnectionChanged -= OnTransportConnectionChanged;
            try { await transport.DisconnectAsync().ConfigureAwait(false); } catch { /* already gone */ }
            await transport.DisposeAsync().ConfigureAwait(false);
        }

        // Drop any partial frame, so old-link bytes are never joined to the next link's data.
        lock (_rxGate) { _rxBuffer.Clear(); }
        FailWaiters("device disconnected");
        SetStatus(JumperStatus.Disconnected);
        // Raised on every teardown, including the one at the start of each connect.
        ConnectionChanged?.Invoke(false);
    }

    private void OnTransportConnectionChanged(bool connected)
    {
        if (connected)
        {
            ConnectionChanged?.Invoke(true);
            return;
        }

        // Only react to a drop of the CURRENT transport. A superseded teardown must not
        // start yet another reconnect storm.
        if (_transport == null) return;

        // On a dropout: cancel any pending operation. The post-connect sweep after the
        // reconnect then brings the device to a stop if one is owed.
        Abort("the Bluetooth link dropped");
        // The heartbeat stops on a drop; ConnectCoreAsync creates a new one on reconnect.
        _heartbeat?.Dispose();
        _heartbeat = null;
        FailWaiters("device disconnected");
        SetStatus(JumperStatus.Disconnected);
        // How long the failed link actually held — tells a quick drop apart from a link that
        // sat for a long while before it was lost.
        var heldFor = _connectedAtUtc == default ? TimeSpan.Zero : DateTime.UtcNow - _connectedAtUtc;
        L($"[TENS] Link held for {heldFor.TotalSeconds:0.0}s before it dropped.");
        L(_stopOwed
            ? "[TENS] Link lost MID-ACTIVATION. The device holds its own 15-minute treatment timer and only stops when we tell it to, so it is very likely still running. Reconnecting now to stop it."
            : "[TENS] Link lost. Stimulation will NOT resume by itself on reconnect.");
        ConnectionChanged?.Invoke(false);

        // Auto-reconnect in the background so a transient dropout does not leave the
        // operator switching things off and on or hitting Scan by hand.
        if (_reconnectEnabled && !_disposed)
            _ = Task.Run(ReconnectLoopAsync);
    }

    /// <summary>
    /// Background retry loop: re-establish the link without operator intervention. Exactly one
    /// loop runs at a time (guarded by Interlocked). Each successful reconnect goes through
    /// ConnectCoreAsync, whose post-connect sweep stops the device if a stop is owed or it
    /// reports running unbidden.
    /// </summary>
    private async Task ReconnectLoopAsync()
    {
        // Only the first caller runs the loop; later callers return at once until the finally
        // below resets the flag.
        if (Interlocked.Exchange(ref _reconnecting, 1) == 1) return; // already in progress

        // A fresh source per run, so a new connect can supersede this loop.
        var cts = new CancellationTokenSource();
        _reconnectCts = cts;
        IsReconnecting = true;
        ConnectionChanged?.Invoke(false); // surface the "reconnecting…" state promptly

        try
        {
            var attempt = 0;
            while (!_disposed && _reconnectEnabled && !cts.IsCancellationRequested)
            {
                // The attempt index is clamped to the last entry. Attempts 1 to 7 wait 0.3, 1, 2,
                // 3, 5, 8 and 15 s, and every later attempt waits 15 s.
                var delay = ReconnectDelays[Math.Min(attempt, ReconnectDelays.Length - 1)];
                L($"[TENS] Reconnecting in {delay.TotalSeconds:0}s (attempt {attempt + 1})…");

                try { await Task.Delay(delay, cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }

                if (_disposed || !_reconnectEnabled || cts.IsCancellationRequested) return;

                // ConnectCoreAsync tears down any leftover transport first, so a failed attempt
                // leaves nothing bound.
                if (await ConnectCoreAsync(cts.Token).ConfigureAwait(false))
                {
                    L("[TENS] Reconnected. The device was stopped; the app re-arms unless something is latched.");
                    return;
                }
                attempt++;
                // Keep going: the device may simply not be available right now (box switched off).
            }
        }
        catch (Exception ex)
        {
            L($"[TENS] Reconnect gave up: {ex.Message}");
        }
        finally
        {
            IsReconnecting = false;
            _reconnectCts = null;
            cts.Dispose();
            Interlocked.Exchange(ref _reconnecting, 0);
            // Report the real link state once the loop ends, replacing the false raised at its
            // start.
            ConnectionChanged?.Invoke(IsConnected);
        }
    }

    /// <summary>Cancel any in-progress background reconnect loop.</summary>
    private void StopReconnecting()
    {
        // Clearing this stops the loop at its next check even if the cancel below misses. A later
        // ConnectAsync sets it again.
        _reconnectEnabled = false;
        try { _reconnectCts?.Cancel(); } catch { /* already gone */ }
        IsReconnecting = false;
    }

    private volatile bool _reconnectEnabled;
    private int _reconnecting;
    private CancellationTokenSource? _reconnectCts;

    // ---- inbound parsing --------------------------------------------------

    private void OnData(string chunk)
    {
        // Frames come back as ASCII status lines ending in "\n"; BLE notification boundaries are
        // not frame boundaries, so we buffer and split.
        var frames = new List<string>();
        lock (_rxGate)
        {
            _rxBuffer.Append(chunk);
            _rxBufferStampUtc = DateTime.UtcNow;
            // Keep only the newest 2048 characters so an unterminated stream cannot grow the
            // buffer without bound. For example, 2100 buffered characters lose their oldest 52,
            // which may cut the front off a frame.
            if (_rxBuffer.Length > 2048) _rxBuffer.Remove(0, _rxBuffer.Length - 2048);
            ExtractFrames(frames);
        }

        foreach (var frame in frames)
        {
            ProcessFrame(frame);
        }
    }

    /// <summary>
    /// Pull complete ASCII frames out of the buffer, tolerating every way the device delivers
    /// them: CR/LF terminated, "es-" labels CONCATENATED with no separator at all, bare status
    /// frames, and partial frames (left in the buffer for more data).
    /// </summary>
    private void ExtractFrames(List<string> frames)
    {
        // 1. CR/LF terminated.
        while (true)
        {
            var text = _rxBuffer.ToString();
            // CR and LF each end a frame, so a CRLF pair leaves an empty piece between them, which
            // the length check below drops.
            var sep = text.IndexOfAny(['\r', '\n']);
            if (sep < 0) break;
            var frame = text[..sep].Trim();
            _rxBuffer.Remove(0, sep + 1);
            if (frame.Length > 0) frames.Add(frame);
        }

        // 2. Embedded label boundary: an "es-" label directly followed by another "es-" label
        //    with no separator.
        while (true)
        {
            var text = _rxBuffer.ToString();
            var labelStart = text.IndexOf("es-", StringComparison.Ordinal);
            if (labelStart < 0) break;
            // The NEXT label must also be present, otherwise we might be mid-label — wait for more data.
            var nextLabel = text.IndexOf("es-", labelStart + 3, StringComparison.Ordinal);
            // The last label in the buffer is never split off here. It waits for a terminator, a
            // following label, step 3, or the heartbeat flush.
            if (nextLabel < 0) break;
            var frame = text[labelStart..nextLabel].Trim();
            if (frame.Length > 0) frames.Add(frame);
            // Cut only up to the next label, so that label starts the buffer for the next pass of
            // this loop.
            _rxBuffer.Remove(0, nextLabel);
        }

        // 3. Status frames.
        while (true)
        {
            var text = _rxBuffer.ToString();
            if (text.Length == 0 || !JumperProtocol.TryLocateStatus(text, out var start, out var length)) break;
            var end = start + length;
            // Everything from the start of the buffer to the end of the located status becomes one
            // frame, including any bytes before the status itself.
            frames.Add(text[..end].Trim());
            _rxBuffer.Remove(0, end);
        }
    }

    private void ProcessFrame(string frame)
    {
        // Publish liveness FIRST, before any parsing, so downstream claims can never outrun it.
        Interlocked.Exchange(ref _lastFrameTicksUtc, DateTime.UtcNow.Ticks);
        if (LogEveryFrame) L("[TENS] frame: " + frame);

        // Battery: extract the device's own 'bat-ad' / 'b' field BEFORE status parsing.
        var battery = JumperProtocol.TryParseBattery(frame);
        // A negative value means the frame carried no battery field.
        if (battery >= 0 && battery != _lastBattery)
        {
            if (_lastBattery >= 0) L($"[TENS] Battery reading moved {_lastBattery} → {battery} (raw ADC from the device's own 'bat-ad' field).");
            else L($"[TENS] Battery reading: {battery} (raw ADC — no known scale, watch the trend rather than the number).");
            _lastBattery = battery;
        }

        // Version (v00) ---------------------------------------------------
        var version = JumperProtocol.TryParseVersion(frame);
        if (version is not null)
        {
            DeviceHardwareVersion = version.Value.Hardware;
            DeviceSoftwareVersion = version.Value.Software;
            L($"[TENS] Device version: hardware {DeviceHardwareVersion}, firmware {DeviceSoftwareVersion}.");
            // Version frames never become a status and never complete waiters.
            return;
        }

        var status = JumperProtocol.TryParseStatus(frame);

        // Compact live-behaviour (telemetry) frame.
        if (status is null)
        {
            var live = JumperProtocol.TryParseTelemetry(frame);
            // Telemetry frames also complete waiters, so the step confirmations can be met by
            // them. They skip the battery carry-over and the detach handling below.
            if (live is not null) { SetStatus(live); CompleteWaiters(live); return; }
        }
        // -------------------------------------------------------

        if (status is null)
        {
            L("[TENS] Device said: " + frame);
            return;
        }

        // Flag the unconfirmed 'b' field when it changes, so a future session can prove
        // whether it is the battery before anyone leans on it.
        if (status.UnknownBValue.Length > 0 && status.UnknownBValue != _lastBValue)
        {
            if (_lastBValue.Length > 0) L($"[TENS] The unconfirmed 'b' field changed: b{_lastBValue} → b{status.UnknownBValue}. "
                + "If it only ever drifts downward over a session, it is very likely a battery/voltage reading — which would also explain the unit powering itself off.");
            _lastBValue = status.UnknownBValue;
        }

        // Reports without a battery field keep the last figure instead of blanking it.
        if (status.BatteryRaw < 0 && _lastBattery >= 0)
        {
            // Every field is copied by hand. A property added to JumperStatus must also be added
            // here, or it is lost from these frames.
            status = new JumperStatus
            {
                Connected = status.Connected, ProgramId = status.ProgramId, Intensity = status.Intensity,
                RemainingSeconds = status.RemainingSeconds, State = status.State,
                UnknownBValue = status.UnknownBValue, RawFrame = status.RawFrame, BatteryRaw = _lastBattery,
            };
        }

        SetStatus(status);
        CompleteWaiters(status);

        if (status.State == JumperState.ElectrodeDetached)
        {
            HandleElectrodeDetached();
        }
        else
        {
            // Any status other than detached re-arms the latch, so the next detach is reported
            // again.
            _detachLatched = false;
        }
    }

    private void HandleElectrodeDetached()
    {
        // One reaction per detach episode, however many detached frames follow.
        if (_detachLatched) return;
        _detachLatched = true;

        // Highest-priority reaction: stop everything, stop the device, say so loudly.
        // Output is latched off until the operator restarts a program deliberately.
        L("[TENS] ELECTRODE DETACHED — cancelling the active effect and stopping the device. It will not restart on its own.");
        Abort("an electrode detached");
        // Fire-and-forget: this runs on the device's inbound-frame path and must return to it.
        _ = SendDirectAsync("esp00");
        // Raised after the abort, so handlers see pending operations already cancelled.
        ElectrodeDetached?.Invoke();
    }

    // ---- heartbeat: keeps the radio link alive, and never issues a stop ---

    private void OnHeartbeat(object? _)
    {
        var transport = _transport;
        if (transport is null || !transport.IsConnected) return;

        // Flush a partial frame that has sat unterminated for too long before polling again.
        string? flush = null;
        lock (_rxGate)
        {
            // The stamp moves on every appended chunk, so a flush happens only after 400 ms with
            // no new data at all.
            if (_rxBuffer.Length > 0 && DateTime.UtcNow - _rxBufferStampUtc > PartialFrameFlushAfter)
            {
                flush = _rxBuffer.ToString().Trim();
                _rxBuffer.Clear();
            }
        }
        // A flushed remainder goes through the same parsing as any other frame, liveness stamp
        // included.
        if (!string.IsNullOrEmpty(flush)) ProcessFrame(flush);

        _ = SendDirectAsync("esH00");
        MaybeKeepAwake();
    }

    /// <summary>
    /// Keep-awake ping state. Off by default. Skipped while a program is running.
    /// </summary>
    private bool _keepAwakeProgramPinned;
    private JumperProgram _keepAwakeProgram;
    /// <summary>When the current link came up.</summary>
    private DateTime _connectedAtUtc = DateTime.MinValue;
    private DateTime _lastKeepAwakeUtc = DateTime.MinValue;

    private void MaybeKeepAwake()
    {
        if (!KeepAwakeEnabled || !IsConnected) return;
        if (Status.State == JumperState.Running) return;

        // The interval is clamped to 5 to 600 s, so 0 becomes 5 s and 3600 becomes 600 s. It is
        // checked on 1 s heartbeat ticks, so a ping can land up to a tick late.
        var interval = TimeSpan.FromSeconds(Math.Clamp(KeepAwakeSeconds, 5, 600));
        // MinValue means no ping has been sent yet, so the first heartbeat after enabling pings at
        // once.
        if (_lastKeepAwakeUtc != DateTime.MinValue && DateTime.UtcNow - _lastKeepAwakeUtc < interval) return;

        _lastKeepAwakeUtc = DateTime.UtcNow;
        // Pin the program ONCE per connection, so a stray or garbled reading cannot silently
        // retarget the keep-awake ping to whatever program that frame named.
        if (!_keepAwakeProgramPinned)
        {
            // A program id that fails validation pins default(JumperProgram).
            _keepAwakeProgram = JumperProtocol.IsValidProgram(Status.ProgramId)
                ? (JumperProgram)Status.ProgramId
                : default;
            _keepAwakeProgramPinned = true;
        }
        // Ping with the pinned program's own mode-select frame. A user-supplied KeepAwakeCommand is
        // honoured but held to the same rule: only commands known not to produce output.
        var command = string.IsNullOrWhiteSpace(KeepAwakeCommand)
            ? JumperProtocol.ModeSelectCommand(_keepAwakeProgram)
            : KeepAwakeCommand.Trim();
        // The check also covers the generated mode-select command, not only a user-supplied one.
        if (!JumperProtocol.IsOutputFreeCommand(command))
        {
            L("[TENS] Keep-awake ping SKIPPED: '" + command + "' is not a known output-free command.");
            return;
        }
        L("[TENS] Keep-awake ping: " + command);
        _ = SendDirectAsync(command);
    }

    /// <summary>
    /// Send any command while a device is connected. States the exact command first and says
    /// plainly when it is not a known output-free command.
    /// </summary>
    public async Task<bool> SendRawAsync(string command)
    {
        if (string.IsNullOrWhiteSpace(command) || !IsConnected) return false;
        var cmd = command.Trim();

        // Tell the truth about what is about to go over the air.
        var known = JumperProtocol.IsOutputFreeCommand(cmd);
        L("[TENS] RAW → " + cmd + (known ? "" : "   (NOT a known output-free command)"));
        return await SendDirectAsync(cmd).ConfigureAwait(false);
    }

    /// <summary>Ask any named fleet unit whether it is reachable — without claiming it as the selected tracker.</summary>
    public async Task<string> ProbeAsync(bool useSimulator, string address, string nameFilter, CancellationToken ct)
    {
        // Probe through the live transport when its kind matches; otherwise use a throwaway.
        if (_transport is { } live && live.IsSimulated == useSimulator)
            return await live.ProbeAsync(address, nameFilter, ct).ConfigureAwait(false);

        ITensTransport temp = useSimulator ? new SimulatedTensTransport() : new BleTensTransport();
        temp.Log += L;
        try { return await temp.ProbeAsync(address, nameFilter, ct).ConfigureAwait(false); }
        finally { temp.Log -= L; await temp.DisposeAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// Send every single-letter "es?00" command in turn and let the log show what answers. Pads
    /// should be off. Aborts as soon as the device reports running (and stops it) or an electrode
    /// fault; always ends with a stop.
    /// </summary>
    public async Task<string> SweepCommandSpaceAsync(CancellationToken ct)
    {
        if (!IsConnected) return "Connect first.";

        var probed = 0;
        L("[TENS] === COMMAND SWEEP starting. Unmapped commands, pads should be OFF. ===");
        try
        {
            for (var c = 'a'; c <= 'z'; c++)
            {
                foreach (var letter in new[] { c, char.ToUpperInvariant(c) })
                {
                    ct.ThrowIfCancellationRequested();
                    if (!IsConnected) return $"Link dropped after {probed} command(s).";
                    // The 'h' check is lowercase only; 'H' is still sent, since it is the status
                    // poll also used by the heartbeat.
                    if (letter is 'r' or 'R') continue;
                    if (letter == 'h')
                    {
                        L("[TENS] sweep: skipping 'esh00' — it reproducibly drops the link. Use the console to test it on purpose.");
                        continue;
                    }

                    // State comes from the last received status. Anything that starts running
                    // after the final command is still covered by the stop in the finally.
                    var state = Status.State;
                    if (state == JumperState.Running)
                    {
                        await SendDirectAsync("esp00").ConfigureAwait(false);
                        L("[TENS] === SWEEP ABORTED: the device started running. Stop sent. ===");
                        return $"Aborted after {probed} command(s) — the device began running.";
                    }
                    if (state == JumperState.ElectrodeDetached)
                    {
                        L("[TENS] === SWEEP ABORTED: electrode fault reported. ===");
                        return $"Aborted after {probed} command(s) — electrode fault.";
                    }

                    var command = $"es{letter}00";
                    L("[TENS] sweep → " + command);
                    await SendDirectAsync(command).ConfigureAwait(false);
                    probed++;
                    // The delay honours cancellation, which lands in the catch below.
                    await Task.Delay(400, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            return $"Sweep cancelled after {probed} command(s).";
        }
        finally
        {
            // This runs on every exit: completion, early return, link drop and cancellation.
            await SendDirectAsync("esp00").ConfigureAwait(false);
            L("[TENS] === COMMAND SWEEP finished; stop sent. ===");
        }

        return $"Swept {probed} commands — read the TENS log for anything that answered.";
    }

    /// <summary>Pair a unit, through the live transport when its kind matches, otherwise through a throwaway.</summary>
    public async Task<string> PairAsync(bool useSimulator, string address, string nameFilter, CancellationToken ct)
    {
        if (_transport is { } live && live.IsSimulated == useSimulator)
            return await live.PairAsync(address, nameFilter, ct).ConfigureAwait(false);

        ITensTransport temp = useSimulator ? new SimulatedTensTransport() : new BleTensTransport();
        temp.Log += L;
        try { return await temp.PairAsync(address, nameFilter, ct).ConfigureAwait(false); }
        finally { temp.Log -= L; await temp.DisposeAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// Start one preset program and confirm from the device's own status that exactly that program
    /// is running. Intensity is never raised here.
    /// </summary>
    public Task<bool> StartProgramAsync(JumperProgram program, CancellationToken ct)
    {
        return RunExclusiveAsync(async token =>
        {
            // Starting from a running device: stop first so we never stack deliveries.
            if (Status.State == JumperState.Running)
            {
                // If the stop cannot be sent, the start is not attempted.
                if (!await SendAsync("esp00", token).ConfigureAwait(false)) return false;
                // The result is ignored: the start proceeds after at most 1.2 s whether or not the
                // stop was confirmed.
                _ = await WaitForStatusAsync(
                    s => s.State != JumperState.Running || s.Intensity == 0, TimeSpan.FromMilliseconds(1200), token).ConfigureAwait(false);
            }

            // From here on a stop is owed until one is confirmed, and the post-connect sweep
            // must leave this session's program alone.
            _stopOwed = true;
            // Set before the start command, so a sweep racing this start leaves the device alone.
            _startedSinceConnect = true;

            if (!await SendAsync(JumperProtocol.StartCommand(program), token).ConfigureAwait(false)) return false;
            // Match the PROGRAM id, not state alone: a pure state match could confirm a reply
            // from a different program as this one running.
            bool AtProgram(JumperStatus s) =>
                s.ProgramId == (int)program && s.State == JumperState.Running;

            // Waits up to 2 s for a frame naming this program as running.
            var firstRead = await WaitForStatusAsync(AtProgram, TimeSpan.FromMilliseconds(2000), token).ConfigureAwait(false);
            if (firstRead is null)
            {
                L($"[TENS] Device did not confirm {program} started — not ramping intensity.");
                return false;
            }
            L($"[TENS] {program} running (starting at v{firstRead.Intensity:00}).");
            return true;
        }, ct);
    }

    /// <summary>Stop the current program only; preset and parameters are untouched.</summary>
    public Task<bool> StopAsync(CancellationToken ct)
    {
        return RunExclusiveAsync(async token =>
        {
            if (!await SendAsync("esp00", token).ConfigureAwait(false)) return false;
            if (await WaitForStatusAsync(s => s.State != JumperState.Running,
                    TimeSpan.FromMilliseconds(1200), token).ConfigureAwait(false) is not null) _stopOwed = false;
            return true;
        }, ct);
    }

    /// <summary>Step intensity up/down by one; the device beeps, and the reported intensity confirms.</summary>
    public Task<bool> IncreaseAsync(CancellationToken ct) => StepAsync(up: true, ct);
    public Task<bool> DecreaseAsync(CancellationToken ct) => StepAsync(up: false, ct);

    private Task<bool> StepAsync(bool up, CancellationToken ct) =>
        RunExclusiveAsync(async token =>
        {
            var before = Status.Intensity;
            if (!await SendAsync(up ? "esu00" : "esd00", token).ConfigureAwait(false)) return false;
            // Any change in intensity counts as confirmation, whatever its direction or size.
            return await WaitForStatusAsync(s => s.Intensity != before, StepConfirmTimeout, token).ConfigureAwait(false) is not null;
        }, ct);

    /// <summary>
    /// Walk intensity to an exact value. Ramps increment rather than jump:
    /// only confirmed telemetry counts, one step at a time, and the walk stops the moment the
    /// device stops responding or an electrode detaches.
    /// </summary>
    public Task<bool> SetIntensityAsync(int target, CancellationToken ct)
    {
        return RunExclusiveAsync(token => SetIntensityCoreAsync(target, token), ct);
    }

    /// <summary>
    /// The last lifeline, independent of the operation gate: sent raw and repeated on purpose,
    /// so it works even while another operation is stuck. "esp00" is the device's own stop
    /// command; it cannot start anything.
    /// </summary>
    public async Task EmergencyStopAsync()
    {
        Abort("EMERGENCY STOP");
        L("[TENS] EMERGENCY STOP — queue cleared, sending stop.");
        await SendDirectAsync("esp00").ConfigureAwait(false);
        await Task.Delay(120).ConfigureAwait(false);
        await SendDirectAsync("esp00").ConfigureAwait(false);
        // The owed stop is kept when the link is down, so the post-connect sweep stops the device
        // after reconnecting.
        if (IsConnected) _stopOwed = false;
    }

    /// <summary>
    /// Walk intensity one step at a time up to the target, confirming each step against
    /// device telemetry. Ramps must increment rather than jump.
    /// </summary>
    private async Task<bool> SetIntensityCoreAsync(int target, CancellationToken token)
    {
        // Targets outside 0 to 15 are clamped, so 20 walks to 15 and -3 walks to 0.
        target = Math.Clamp(target, 0, 15);
        var steps = 0;

        // A full walk from 0 to 15 needs 15 confirmed steps. The 40-step cap ends a walk whose
        // readings never settle on the target.
        while (steps < MaxIntensitySteps)
        {
            token.ThrowIfCancellationRequested();
            // Integrity gates BEFORE any send: connection, electrode state, and never raise
            // intensity unless a program is running.
            var current = Status;
            if (!IsConnected) { L("[TENS] Intensity change abandoned — device disconnected."); return false; }
            if (current.State == JumperState.ElectrodeDetached) { L("[TENS] Intensity change abandoned — electrode detached."); return false; }
            if (current.Intensity == target) return true;
            // Lowering is allowed while stopped; only raising requires a running program.
            if (current.Intensity < target && current.State != JumperState.Running)
            {
                L("[TENS] Intensity change abandoned — no program is running.");
                return false;
            }

            var before = current.Intensity;
            if (!await SendAsync(before < target ? "esu00" : "esd00", token).ConfigureAwait(false)) return false;

            // Progress is judged by change alone, so a reading that moves the wrong way still
            // counts as a step and is corrected on the next pass.
            var confirmed = await WaitForStatusAsync(s => s.Intensity != before, StepConfirmTimeout, token).ConfigureAwait(false);
            if (confirmed is null)
            {
                L($"[TENS] Device did not confirm a step from v{before:00} towards v{target:00} — stopping here rather than pushing blind.");
                return false;
            }
            // Stop walking if the confirming frame itself reports a detached electrode.
            if (confirmed.State == JumperState.ElectrodeDetached) return false;

            steps++;
        }

        L($"[TENS] Gave up walking intensity to v{target:00} after {MaxIntensitySteps} steps.");
        return false;
    }

    // ---- operation gating / cancellation ----------------------------------

    private async Task<bool> RunExclusiveAsync(Func<CancellationToken, Task<bool>> body, CancellationToken ct)
    {
        // These checks happen before waiting on the gate, so the link can still drop while the
        // operation is queued.
        if (_disposed || !IsConnected) return false;
        // This links to whichever abort source is current on entry. An Abort before this line does
        // not cancel this operation; one after it does.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _abortCts.Token);
        // The wait is outside the try, so cancellation here reaches the caller as an exception
        // rather than false. The gate is not held in that case, so nothing needs releasing.
        await _opLock.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            return await body(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            L("[TENS] Operation failed: " + ex.Message);
            return false;
        }
        finally
        {
            _opLock.Release();
        }
    }

    /// <summary>
    /// With no transport this returns false instead of throwing.
    /// </summary>
    private Task<bool> SendAsync(string command, CancellationToken ct) => _transport?.SendAsync(command, ct) ?? Task.FromResult(false);

    private async Task<bool> SendDirectAsync(string command)
    {
        var transport = _transport;
        if (transport is null) return false;
        // Each direct send is capped at 1.5 s, and any exception becomes false, so stop paths
        // never hang or throw.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
        try { return await transport.SendAsync(command, cts.Token).ConfigureAwait(false); }
        catch { return false; }
    }

    private void Abort(string reason)
    {
        // Swap in the fresh source before cancelling the old one. Operations linked to the old
        // token are cancelled, and anything started afterwards links to the new one.
        var previous = Interlocked.Exchange(ref _abortCts, new CancellationTokenSource());
        try { previous.Cancel(); } catch { /* already gone */ }
        FailWaiters(reason);
    }

    // ---- status bookkeeping -----------------------------------------------

    private void SetStatus(JumperStatus status)
    {
        // The volatile write pairs with the volatile read in Status, so other threads see the
        // whole new status object.
        Volatile.Write(ref _status, status);
        StatusChanged?.Invoke(status);
    }

    /// <summary>
    /// Wait for a device frame matching <paramref name="predicate"/>, or return null on timeout,
    /// cancellation or disconnect. The current status is checked first, since the condition may
    /// already hold.
    /// </summary>
    private async Task<JumperStatus?> WaitForStatusAsync(
        Func<JumperStatus, bool> predicate, TimeSpan timeout, CancellationToken ct)
    {
        // Evaluate current state first: the condition may already hold.
        if (predicate(Status)) return Status;

        // Continuations run asynchronously, so TrySetResult in CompleteWaiters never resumes an
        // operation inline on the inbound-frame path.
        var tcs = new TaskCompletionSource<JumperStatus?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A frame that arrives between the current-state check and this registration is not
        // offered to this waiter; only later frames are.
        lock (_waitGate) _waiters.Add((predicate, tcs));

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        // Timeout and caller cancellation both end as a cancelled task, which the catch below
        // turns into null.
        using var registration = timeoutCts.Token.Register(() => tcs.TrySetCanceled());

        try
        {
            return await tcs.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Runs on every exit. After a match, CompleteWaiters has already removed the entry, so
            // nothing is removed here.
            lock (_waitGate) _waiters.RemoveAll(w => ReferenceEquals(w.Tcs, tcs));
        }
    }

    private void CompleteWaiters(JumperStatus status)
    {
        List<TaskCompletionSource<JumperStatus?>>? completed = null;
        lock (_waitGate)
        {
            // Walk backwards so matched waiters can be removed in place.
            for (var i = _waiters.Count - 1; i >= 0; i--)
            {
                // Predicates run under the wait lock, and a single status can complete several
                // waiters at once.
                if (_waiters[i].Match(status))
                {
                    (completed ??= new()).Add(_waiters[i].Tcs);
                    _waiters.RemoveAt(i);
                }
            }
        }

        if (completed is null) return;
        foreach (var tcs in completed)
        {
            // Results are set outside the lock.
            tcs.TrySetResult(status);
        }
    }

    private void FailWaiters(string reason)
    {
        List<TaskCompletionSource<JumperStatus?>> failed;
        lock (_waitGate)
        {
            if (_waiters.Count == 0) return;
            failed = new(_waiters.Count);
            foreach (var w in _waiters) failed.Add(w.Tcs);
            _waiters.Clear();
        }

        // Waiters see cancellation, so WaitForStatusAsync returns null for them rather than
        // throwing.
        foreach (var tcs in failed) tcs.TrySetCanceled();
    }

    // ---- disposal ---------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        StopReconnecting();
        _heartbeat?.Dispose();
        _heartbeat = null;
        Abort("shutting down");
        await TeardownTransportAsync().ConfigureAwait(false);
        // Disposed only after teardown, since Abort and teardown still use the abort source and
        // the waiters.
        _abortCts.Dispose();
        _opLock.Dispose();
    }

    private ITensTransport? _transport;
    private Timer? _heartbeat;
    private bool _disposed;
    private bool _detachLatched;
    private bool _useSimulator;
    private long _lastFrameTicksUtc; // 0 = never received a valid device frame this session

}
