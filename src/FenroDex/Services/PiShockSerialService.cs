/*
 * Finds a PiShock hub's serial port, keeps it open, reconnects when it disappears, and turns the
 * hub's text output into state, status and log messages. Start cancels any earlier run, bumps a
 * generation number and launches a supervisor loop that opens a port, starts a read thread, waits
 * for the hub to settle and asks it for info. The loop then checks every two seconds that the port
 * is still there and re-asks for info until a TERMINALINFO reply sets _hasInfo. Every received
 * line goes through HandleLine. Writes from operation sends and info requests share one lock, and
 * a link is dropped only through LinkLost or CloseLink, which also ends its read thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace FenroDex.Services;

/// <summary>
/// PiShock over USB-C. The hub shows up as a virtual serial port (CH340 on the "PiShock Next",
/// CH9102 on the "Lite", or a CP210x bridge) and speaks a small JSON command protocol at 115200 baud.
///   - {"cmd":"info"} is the how-are-you: the hub answers with a line prefixed "TERMINALINFO:" that
///     carries its id, firmware version, claimed/connected flags and the shockers.
///   - Shock, vibrate, beep and end go out as {"cmd":"operate","value":{...}}; "id" is kept to 0..65535.
///   - Secrets in TERMINALINFO (network passwords, tokens, keys) are stripped before a line is shown.
/// </summary>
public sealed class PiShockSerialService : IDisposable
{
    /// <summary>
    /// Port setting that means "use the first detected PiShock port"; blank settings passed to
    /// Start become this value.
    /// </summary>
    public const string AutoPort = "Auto";
    private const int BaudRate = 115200;
    private const string InfoPrefix = "TERMINALINFO:";
    /// <summary>
    /// NoteQueueSpace logs only readings at or below this, so 3, 2, 1 and 0 are logged and 4 is
    /// not.
    /// </summary>
    public const int QueueSpaceWarnAt = 3;
    public const string InfoCommand = "{\"cmd\":\"info\"}";

    /// <summary>
    /// Delay between opening the port and the first info request; the read thread is already
    /// running during it.
    /// </summary>
    private static readonly TimeSpan SettleAfterOpen = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// How long RequestInfoAsync waits for a reply before reporting that the hub has not answered.
    /// </summary>
    private static readonly TimeSpan InfoTimeout = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Minimum gap the supervisor leaves between repeated info requests while no info has arrived.
    /// </summary>
    private static readonly TimeSpan InfoRetryInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// A restart line resets this quiet period, so the supervisor does not ask for info while the
    /// hub is still printing boot output.
    /// </summary>
    private static readonly TimeSpan BootQuietTime = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PresenceCheckInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Wait after each failed open, indexed by consecutive failures, with the last entry repeating:
    /// 2 s, 2 s, 5 s, then 10 s from the fourth failure on.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    {
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
    };

    // A null PID matches every device of that vendor.
    private static readonly (string Vid, string Pid, string Chip)[] KnownChips =
    {
        ("1A86", "7523", "PiShock Next (CH340)"),
        ("1A86", "55D4", "PiShock Lite (CH9102)"),
        ("10C4", null, "CP210x"),
    };

    /// <summary>
    /// Matches USB device key names in the registry; group 1 is the vendor id and group 2 the
    /// product id.
    /// </summary>
    private static readonly Regex VidPidPattern = new Regex("VID_([0-9A-F]{4})&PID_([0-9A-F]{4})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Recognises the hub's echo of a command it took; groups are id, mode and intensity.
    /// </summary>
    private static readonly Regex ConsumingPattern = new Regex(
        @"Consuming shocker command: id (\d+), mode (\w+), intensity (\d+)%",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex QueueSpacePattern = new Regex(@"Transmitter queue space left:\s*(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Lines containing any of these (ignoring case) are logged as hub warnings.
    /// </summary>
    private static readonly string[] WarningLines =
    {
        "Shocker is Busy", "Share Code or Shocker Paused", "Bad Command Received", "Protocol Error",
        "Intensity above max", "Duration above max", "Queue full",
    };

    /// <summary>
    /// Key names removed by StripSecrets: exactly "networks" or "otk", or any name containing one
    /// of the other words, so "wifiPassword" matches through "pass".
    /// </summary>
    private static readonly Regex SecretName = new Regex("^(networks|otk)$|pass|psk|secret|token|apikey|api_key",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Guards swaps of _link and _cts, which happen from Start, Stop, the supervisor and the read
    /// thread.
    /// </summary>
    private readonly object _gate = new object();
    /// <summary>
    /// Allows one writer at a time, so lines from concurrent sends and info requests never
    /// interleave on the port.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
    private IPiShockSerialLink? _link;
    private CancellationTokenSource? _cts;
    private bool _disposed;
    /// <summary>
    /// Bumped by Start, Stop and Dispose; a supervisor loop or open attempt whose captured value no
    /// longer matches stops or discards its work.
    /// </summary>
    private int _generation;
    private string _portSetting = AutoPort;
    /// <summary>
    /// Completed with true by ApplyInfo and with false when the link is lost or closed;
    /// RequestInfoAsync awaits it.
    /// </summary>
    private TaskCompletionSource<bool>? _infoWaiter;
    private DateTime _lastBootLineUtc;
    /// <summary>
    /// Restart messages are throttled to one per 10 seconds, with separate timestamps for before
    /// and after info has arrived.
    /// </summary>
    private DateTime _lastBootLogUtc;
    private DateTime _lastCrashLogUtc;
    private DateTime _lastQueueLogUtc;
    private DateTime _lastInfoRequestUtc;
    /// <summary>
    /// Last low queue value that was logged; reset to int.MaxValue once space rises above
    /// QueueSpaceWarnAt, so the next low reading logs at once.
    /// </summary>
    private int _lastQueueLogged = int.MaxValue;
    /// <summary>
    /// Smallest queue space reported since the port was opened; int.MaxValue means none has been
    /// reported.
    /// </summary>
    private int _lowestQueueSpace = int.MaxValue;
    /// <summary>
    /// Written by the read thread and read by the supervisor and by callers, hence volatile.
    /// </summary>
    private volatile bool _hasInfo;
    private int _hubId;
    private string _firmwareVersion = string.Empty;
    private IReadOnlyList<int> _shockerIds = Array.Empty<int>();
    private IReadOnlyList<int> _pausedShockerIds = Array.Empty<int>();

    public PiShockUsbState State { get; private set; }

    public string StatusText { get; private set; } = "off";

    public string PortName { get; private set; } = string.Empty;

    /// <summary>
    /// Requires both the Connected state and a parsed info reply; SendOperationsAsync refuses to
    /// write otherwise.
    /// </summary>
    public bool IsConnected => State == PiShockUsbState.Connected && _hasInfo;

    public int HubId => _hubId;

    public string FirmwareVersion => _firmwareVersion;

    public IReadOnlyList<int> ShockerIds => _shockerIds;

    public IReadOnlyList<int> PausedShockerIds => _pausedShockerIds;

    public int? LowestQueueSpace => _lowestQueueSpace != int.MaxValue ? _lowestQueueSpace : null;

    /// <summary>
    /// Replaceable so another link implementation or port detector can be used instead of the real
    /// serial port and registry scan.
    /// </summary>
    public Func<string, IPiShockSerialLink> LinkFactory { get; set; } = name => new SerialPortLink(name);

    public Func<IReadOnlyList<SerialPortCandidate>> PortDetector { get; set; } = DetectPorts;

    /// <summary>
    /// These events may fire on the read thread or on a thread-pool thread, not only on the
    /// caller's thread.
    /// </summary>
    public event Action<string>? OnLog;
    public event Action<string>? OnLine;
    public event Action? OnStatusChanged;

    public void Start(string portSetting)
    {
        if (_disposed)
            return;

        // A null, empty or whitespace setting becomes AutoPort; any other setting is trimmed.
        string setting = string.IsNullOrWhiteSpace(portSetting) ? AutoPort : portSetting.Trim();
        int generation;
        CancellationTokenSource cts;
        // Cancelling the old token and bumping the generation together make any earlier supervisor
        // loop exit at its next check.
        lock (_gate)
        {
            _portSetting = setting;
            _cts?.Cancel();
            _cts?.Dispose();
            cts = _cts = new CancellationTokenSource();
            generation = ++_generation;
        }

        // Closing the current link also ends its read thread, which runs only while _link still
        // refers to it.
        CloseLink();
        SetState(PiShockUsbState.Searching, "searching…");
        Log("Looking for a PiShock hub on " + (setting == AutoPort ? "any USB port (Auto)" : setting));
        // The supervisor runs on the thread pool, so Start returns without waiting for a port to
        // open.
        Task.Run(() => SupervisorLoopAsync(generation, cts.Token));
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Bumping the generation stops the supervisor even if it checks before it sees the
            // cancellation.
            _generation++;
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        // Read before CloseLink clears _link, so the release message is logged only when a port
        // was actually open.
        bool hadLink = _link != null;
        CloseLink();
        SetState(PiShockUsbState.Off, "off");
        if (hadLink)
            Log("USB control turned off — port released");
    }

    /// <summary>
    /// When connected, just asks the hub for fresh info; otherwise restarts the search with the
    /// last port setting.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_disposed)
            return;

        if (_link != null && State == PiShockUsbState.Connected)
        {
            Log("Refreshing hub info");
            await RequestInfoAsync().ConfigureAwait(false);
            return;
        }

        Start(_portSetting);
    }

    public Task<bool> SendOperationAsync(int shockerId, string mode, int intensity, int durationMs) =>
        SendOperationsAsync(new[] { shockerId }, mode, intensity, durationMs);

    /// <summary>
    /// Builds every command line first, then writes them all under the send lock so another
    /// caller's lines cannot land between them; for ids [3, 7] two operate lines go out in that
    /// order. True means the lines were written, not that the hub carried them out.
    /// </summary>
    public async Task<bool> SendOperationsAsync(IReadOnlyList<int> shockerIds, string mode, int intensity, int durationMs)
    {
        if (!IsConnected || shockerIds.Count == 0)
            return false;

        // The link is captured once so a failed write reports that exact link, and LinkLost
        // ignores it if a newer link has replaced it.
        var link = _link;
        if (link == null)
            return false;

        var lines = shockerIds.Select(id => BuildOperateCommand(id, mode, intensity, durationMs)).ToList();

        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var line in lines)
                link.WriteLine(line);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException or TimeoutException)
        {
            Log($"Write failed ({ex.GetType().Name}: {ex.Message}) — treating the hub as unplugged");
            LinkLost(link);
            return false;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public static string BuildOperateCommand(int shockerId, string mode, int intensity, int durationMs)
    {
        // Unknown or null modes fall back to vibrate, and "stop" is sent as "end".
        string op = (mode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "shock" or "s" => "shock",
            "vibrate" or "v" => "vibrate",
            "beep" or "b" => "beep",
            "stop" or "end" => "end",
            _ => "vibrate",
        };

        // The id wraps into 0..65535 through the unsigned cast: -1 becomes 65535 and 70000 becomes
        // 4464. Duration is clamped to 100..15000 ms (50 becomes 100) except for end, which always
        // sends 0.
        var value = new JsonObject
        {
            ["id"] = (int)((uint)shockerId % 65536u),
            ["op"] = op,
            ["duration"] = op == "end" ? 0 : Math.Clamp(durationMs, 100, 15000),
        };
        // Only shock and vibrate carry an intensity, clamped to 0..100; beep and end omit the
        // field.
        if (op == "shock" || op == "vibrate")
            value["intensity"] = Math.Clamp(intensity, 0, 100);

        // Example result:
        // {"cmd":"operate","value":{"id":3,"op":"shock","duration":1000,"intensity":20}}.
        return new JsonObject
        {
            ["cmd"] = "operate",
            ["value"] = value,
        }.ToJsonString();
    }

    /// <summary>
    /// The prefix may sit anywhere in the line; only the text after it is parsed. A missing or
    /// mistyped field becomes 0, "" or false, and text that is not JSON returns false.
    /// </summary>
    public static bool TryParseTerminalInfo(string line, out PiShockHubInfo? info)
    {
        info = null;
        if (line == null)
            return false;

        int start = line.IndexOf(InfoPrefix, StringComparison.Ordinal);
        if (start < 0)
            return false;

        string json = line.Substring(start + InfoPrefix.Length).Trim();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;

            var shockers = new List<int>();
            var paused = new List<int>();
            if (root.TryGetProperty("shockers", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var shocker in list.EnumerateArray())
                {
                    // Shocker entries without an integer id are skipped, and a shocker counts as
                    // paused only when "paused" is literally true.
                    if (shocker.ValueKind == JsonValueKind.Object
                        && shocker.TryGetProperty("id", out var idElement) && idElement.TryGetInt32(out int id))
                    {
                        shockers.Add(id);
                        if (shocker.TryGetProperty("paused", out var pausedElement)
                            && pausedElement.ValueKind == JsonValueKind.True)
                            paused.Add(id);
                    }
                }
            }

            int hubId = root.TryGetProperty("clientId", out var clientId) && clientId.TryGetInt32(out int cid) ? cid : 0;
            string version = root.TryGetProperty("version", out var versionElement)
                             && versionElement.ValueKind == JsonValueKind.String
                ? versionElement.GetString() ?? ""
                : "";
            int hubType = root.TryGetProperty("type", out var typeElement) && typeElement.TryGetInt32(out int type) ? type : 0;
            bool connected = root.TryGetProperty("connected", out var connectedElement)
                             && connectedElement.ValueKind == JsonValueKind.True;
            bool claimed = root.TryGetProperty("claimed", out var claimedElement)
                           && claimedElement.ValueKind == JsonValueKind.True;

            info = new PiShockHubInfo(hubId, version, hubType, connected, claimed, shockers, paused);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps the line up to and including the prefix and re-serialises the JSON compactly without
    /// secret keys; non-TERMINALINFO lines come back unchanged.
    /// </summary>
    public static string RedactTerminalInfo(string line)
    {
        if (line == null)
            return string.Empty;

        int start = line.IndexOf(InfoPrefix, StringComparison.Ordinal);
        if (start < 0)
            return line;

        string prefix = line.Substring(0, start + InfoPrefix.Length);
        try
        {
            var node = JsonNode.Parse(line.Substring(start + InfoPrefix.Length).Trim());
            // The JSON literal null parses to a null node, which is withheld rather than printed.
            if (node == null)
                return prefix + " (withheld)";
            StripSecrets(node);
            return prefix + " " + node.ToJsonString();
        }
        catch (JsonException)
        {
            return prefix + " (unreadable — withheld)";
        }
    }

    /// <summary>
    /// A matching key removes its whole value, so a "networks" array disappears along with every
    /// field inside it. Values under other keys are searched recursively, including objects inside
    /// arrays.
    /// </summary>
    private static void StripSecrets(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            // The keys are copied to a list first because removing from the object while
            // enumerating it would throw.
            foreach (string key in obj.Select(kv => kv.Key).ToList())
            {
                if (SecretName.IsMatch(key))
                {
                    obj.Remove(key);
                }
                else
                {
                    var child = obj[key];
                    if (child != null)
                        StripSecrets(child);
                }
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var child in array)
            {
                if (child != null)
                    StripSecrets(child);
            }
        }
    }

    /// <summary>
    /// Lists the serial ports currently present and labels those whose USB device (found by vendor
    /// and product id under the Windows USB registry key) is a known hub chip. Registry entries for
    /// ports that are not present are ignored, and any failure leaves a partial or empty list.
    /// </summary>
    public static IReadOnlyList<SerialPortCandidate> DetectPorts()
    {
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (string name in SerialPort.GetPortNames())
                present.Add(name);
        }
        catch
        {
        }

        var hubs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            if (usb != null)
            {
                foreach (string deviceKeyName in usb.GetSubKeyNames())
                {
                    var match = VidPidPattern.Match(deviceKeyName);
                    if (!match.Success)
                        continue;

                    string? chip = ChipFor(match.Groups[1].Value, match.Groups[2].Value);
                    if (chip == null)
                        continue;

                    using var device = usb.OpenSubKey(deviceKeyName);
                    if (device == null)
                        continue;

                    foreach (string instance in device.GetSubKeyNames())
                    {
                        using var parameters = device.OpenSubKey(instance + @"\Device Parameters");
                        if (parameters?.GetValue("PortName") is string portName && present.Contains(portName))
                            hubs[portName] = chip;
                    }
                }
            }
        }
        catch
        {
        }

        // Candidates with IsPiShock set come first, then ports are ordered by number, so COM3
        // sorts before COM10.
        return present
            .Select(p => new SerialPortCandidate(p, hubs.TryGetValue(p, out var chip) ? chip : null))
            .OrderByDescending(c => c.IsPiShock)
            .ThenBy(c => PortNumber(c.PortName))
            .ToList();
    }

    /// <summary>
    /// Returns the chip name of the first KnownChips entry whose vendor matches and whose product
    /// id matches or is null.
    /// </summary>
    private static string? ChipFor(string vid, string pid)
    {
        foreach (var (knownVid, knownPid, chip) in KnownChips)
        {
            if (string.Equals(knownVid, vid, StringComparison.OrdinalIgnoreCase)
                && (knownPid == null || string.Equals(knownPid, pid, StringComparison.OrdinalIgnoreCase)))
                return chip;
        }
        return null;
    }

    /// <summary>
    /// Joins every digit in the name, so "COM10" gives 10; a name without digits, or with too many
    /// to fit an int, sorts last.
    /// </summary>
    private static int PortNumber(string name) =>
        int.TryParse(new string(name.Where(char.IsDigit).ToArray()), out int number) ? number : int.MaxValue;

    /// <summary>
    /// While no link is open it keeps trying to open one with backoff; while a link is open it
    /// polls presence and re-asks for info.
    /// </summary>
    private async Task SupervisorLoopAsync(int generation, CancellationToken ct)
    {
        int attempt = 0;
        while (!ct.IsCancellationRequested && generation == Volatile.Read(ref _generation))
        {
            if (_link == null)
            {
                var failure = await TryOpenAsync(generation, ct).ConfigureAwait(false);
                // A null result also means the attempt was superseded, in which case the loop
                // condition ends the loop.
                if (failure == null)
                {
                    attempt = 0;
                }
                else
                {
                    // Example: the first two failures wait 2 s, the third 5 s, and every later one
                    // 10 s until an open succeeds and resets attempt.
                    var delay = RetryDelays[Math.Min(attempt++, RetryDelays.Length - 1)];
                    try
                    {
                        await Task.Delay(delay, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
            else
            {
                try
                {
                    await Task.Delay(PresenceCheckInterval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                var link = _link;
                if (link == null)
                    continue;

                // A port that is closed or has left the detector's list is treated as unplugged,
                // which clears _link so the next pass reopens.
                if (!link.IsOpen || !PortStillPresent(link.PortName))
                {
                    Log(link.PortName + " is gone — hub unplugged?");
                    LinkLost(link);
                }
                else if (!_hasInfo
                         && DateTime.UtcNow - _lastInfoRequestUtc > InfoRetryInterval
                         && DateTime.UtcNow - _lastBootLineUtc > BootQuietTime)
                {
                    await RequestInfoAsync().ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>Returns the failure state, or null when the port was opened (or the attempt was superseded).</summary>
    private async Task<PiShockUsbState?> TryOpenAsync(int generation, CancellationToken ct)
    {
        // In Auto mode the first PiShock candidate in DetectPorts order is used; a named port must
        // appear in the detector's list before an open is tried.
        string? portName;
        if (string.Equals(_portSetting, AutoPort, StringComparison.OrdinalIgnoreCase))
        {
            portName = SafeDetect().FirstOrDefault(c => c.IsPiShock)?.PortName;
            if (portName == null)
            {
                SetState(PiShockUsbState.NotFound, "not found — no PiShock hub on USB");
                return PiShockUsbState.NotFound;
            }
        }
        else
        {
            portName = _portSetting;
            if (!SafeDetect().Any(c => string.Equals(c.PortName, portName, StringComparison.OrdinalIgnoreCase)))
            {
                SetState(PiShockUsbState.NotFound, "not found — " + portName + " isn't present");
                return PiShockUsbState.NotFound;
            }
        }

        SetState(PiShockUsbState.Connecting, "opening " + portName + "…");
        IPiShockSerialLink link;
        try
        {
            link = LinkFactory(portName);
            link.Open();
        }
        catch (UnauthorizedAccessException)
        {
            SetState(PiShockUsbState.PortBusy,
                "port busy — " + portName + " is in use. Close the PiShock web flasher or other serial tools.");
            return PiShockUsbState.PortBusy;
        }
        catch (Exception ex)
        {
            SetState(PiShockUsbState.Error, "couldn't open " + portName + ": " + ex.Message);
            return PiShockUsbState.Error;
        }

        // If Start, Stop or Dispose ran during the open, the new link is disposed without ever
        // being published.
        if (generation != Volatile.Read(ref _generation) || ct.IsCancellationRequested)
        {
            try
            {
                link.Dispose();
            }
            catch
            {
            }
            return null;
        }

        // The link is published before the read thread starts, so the thread's ReferenceEquals
        // check passes from its first loop.
        lock (_gate)
        {
            _link = link;
        }
        _lowestQueueSpace = int.MaxValue;
        _lastQueueLogged = int.MaxValue;
        PortName = portName;
        Log($"Opened {portName} at {BaudRate} baud — waiting {SettleAfterOpen.TotalMilliseconds:0} ms for the hub to settle");

        // A dedicated background thread is used because ReadLine blocks, and as a background
        // thread it does not keep the process alive.
        new Thread(() => ReadLoop(link))
        {
            IsBackground = true,
            Name = "PiShockUsbRead " + portName,
        }.Start();

        try
        {
            await Task.Delay(SettleAfterOpen, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }

        // State becomes Connected here, but IsConnected stays false until ApplyInfo sets _hasInfo.
        SetState(PiShockUsbState.Connected, portName + " open — asking the hub who it is…");
        await RequestInfoAsync().ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// A detector that throws counts as no ports, which makes the presence check treat the open
    /// link as gone.
    /// </summary>
    private IReadOnlyList<SerialPortCandidate> SafeDetect()
    {
        try
        {
            return PortDetector();
        }
        catch
        {
            return Array.Empty<SerialPortCandidate>();
        }
    }

    private bool PortStillPresent(string portName) =>
        SafeDetect().Any(c => string.Equals(c.PortName, portName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Sends the info command and waits up to InfoTimeout for ApplyInfo to complete the waiter; a
    /// timeout is reported, not thrown.
    /// </summary>
    private async Task RequestInfoAsync()
    {
        var link = _link;
        if (link == null)
            return;

        _lastInfoRequestUtc = DateTime.UtcNow;
        // The waiter is installed before writing so a reply that arrives immediately still
        // completes it.
        var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _infoWaiter = waiter;

        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            link.WriteLine(InfoCommand);
        }
        catch (Exception ex)
        {
            Log("Couldn't ask for hub info: " + ex.Message);
            LinkLost(link);
            return;
        }
        finally
        {
            _sendLock.Release();
        }

        var finished = await Task.WhenAny(waiter.Task, Task.Delay(InfoTimeout)).ConfigureAwait(false);
        // The timeout is reported only when the same link is still current and still has no info.
        if (finished != waiter.Task && ReferenceEquals(_link, link) && !_hasInfo)
        {
            SetState(PiShockUsbState.Connected,
                link.PortName + " open, but the hub hasn't answered yet — is this the PiShock's port?");
            Log($"No TERMINALINFO reply on {link.PortName} within {InfoTimeout.TotalSeconds:0}s — will ask again");
        }
    }

    /// <summary>
    /// Runs until the link is replaced or closed, or the service is disposed.
    /// </summary>
    private void ReadLoop(IPiShockSerialLink link)
    {
        while (ReferenceEquals(_link, link) && !_disposed)
        {
            string? raw;
            try
            {
                raw = link.ReadLine();
            }
            catch (TimeoutException)
            {
                continue;
            }
            catch (Exception ex)
            {
                // Only the current link logs the failure, so a link closed on purpose stops
                // quietly; LinkLost ignores links that are no longer current.
                if (ReferenceEquals(_link, link))
                    Log($"Read stopped on {link.PortName} ({ex.GetType().Name}: {ex.Message})");
                LinkLost(link);
                break;
            }

            if (raw == null)
                continue;

            string line = raw.TrimEnd('\r', '\n');
            if (line.Length == 0)
                continue;

            try
            {
                HandleLine(line);
            }
            catch (Exception ex)
            {
                Log("Couldn't handle a hub line: " + ex.Message);
            }
        }
    }

    private void HandleLine(string line)
    {
        // TERMINALINFO lines are redacted before OnLine sees them, so secret fields never reach
        // subscribers; all other lines are passed on as received.
        if (line.Contains(InfoPrefix, StringComparison.Ordinal))
        {
            OnLine?.Invoke(RedactTerminalInfo(line));
            if (TryParseTerminalInfo(line, out var info) && info != null)
            {
                ApplyInfo(info);
                return;
            }
            Log("Hub sent TERMINALINFO that couldn't be read (contents withheld)");
            return;
        }

        OnLine?.Invoke(line);

        // Queue space is read from any line, including one that also reports an accepted command.
        var queue = QueueSpacePattern.Match(line);
        if (queue.Success && int.TryParse(queue.Groups[1].Value, out int space))
            NoteQueueSpace(space);

        // Lines containing "rst:0x" or starting with "ets " are treated as a hub restart. The
        // message differs depending on whether info had already arrived and is logged at most once
        // per 10 seconds.
        if (line.Contains("rst:0x", StringComparison.Ordinal) || line.StartsWith("ets ", StringComparison.Ordinal))
        {
            _lastBootLineUtc = DateTime.UtcNow;
            var lastLogged = _hasInfo ? _lastCrashLogUtc : _lastBootLogUtc;
            if (DateTime.UtcNow - lastLogged > TimeSpan.FromSeconds(10))
            {
                if (_hasInfo)
                    _lastCrashLogUtc = DateTime.UtcNow;
                _lastBootLogUtc = DateTime.UtcNow;

                string message = !_hasInfo
                    ? "Hub is restarting (" + line.Trim() + ") — waiting for it to boot"
                    : $"WARNING: the hub RESTARTED while connected ({line.Trim()}) — commands sent in the next few seconds are lost. Lowest queue space seen before it: {(_lowestQueueSpace == int.MaxValue ? "n/a" : _lowestQueueSpace.ToString())}";
                Log(message);
            }
            return;
        }

        // keepAlive lines are dropped without a log.
        if (line.Contains("keepAlive", StringComparison.OrdinalIgnoreCase))
            return;

        var consuming = ConsumingPattern.Match(line);
        if (consuming.Success)
        {
            string mode = consuming.Groups[2].Value;
            // Stop, end and zero-intensity commands other than beep are not logged: "mode vibrate,
            // intensity 0%" is quiet, while "mode beep, intensity 0%" is logged.
            bool quiet = mode.Equals("stop", StringComparison.OrdinalIgnoreCase)
                         || mode.Equals("end", StringComparison.OrdinalIgnoreCase)
                         || (consuming.Groups[3].Value == "0" && !mode.Equals("beep", StringComparison.OrdinalIgnoreCase));
            if (!quiet)
            {
                string accepted = line.Substring(consuming.Index).Trim();
                // When a queue report follows on the same line, the logged text is cut before it
                // and ends in " …".
                if (queue.Success && queue.Index > consuming.Index)
                    accepted = line.Substring(consuming.Index, queue.Index - consuming.Index).Trim() + " …";
                Log("Hub accepted: " + accepted);
            }
            return;
        }

        // Only the first matching warning is logged; any other line reaches subscribers only
        // through OnLine.
        foreach (string warning in WarningLines)
        {
            if (line.Contains(warning, StringComparison.OrdinalIgnoreCase))
            {
                Log("Hub says: " + line.Trim());
                return;
            }
        }
    }

    /// <summary>
    /// Records the lowest queue space seen and logs low readings. A reading below the last logged
    /// value is logged at once, while an equal or higher one waits a second: after logging 3,
    /// another 3 within half a second is skipped but 2 is logged.
    /// </summary>
    private void NoteQueueSpace(int space)
    {
        if (space < _lowestQueueSpace)
            _lowestQueueSpace = space;

        if (space > QueueSpaceWarnAt)
        {
            _lastQueueLogged = int.MaxValue;
            return;
        }

        var now = DateTime.UtcNow;
        if (space >= _lastQueueLogged && now - _lastQueueLogUtc < TimeSpan.FromSeconds(1))
            return;

        _lastQueueLogUtc = now;
        _lastQueueLogged = space;
        Log($"Hub send queue LOW: {space} slot{(space == 1 ? "" : "s")} left{(space == 0 ? " — FULL, commands may be dropped" : "")} (lowest this session: {_lowestQueueSpace})");
    }

    /// <summary>
    /// Runs on the read thread. It sets state directly and always raises OnStatusChanged, then
    /// completes any pending info request with true.
    /// </summary>
    private void ApplyInfo(PiShockHubInfo info)
    {
        _hubId = info.HubId;
        _firmwareVersion = info.FirmwareVersion;
        _shockerIds = info.ShockerIds;
        _pausedShockerIds = info.PausedShockerIds;
        _hasInfo = true;

        string version = info.FirmwareVersion.Length > 0 ? info.FirmwareVersion : "unknown";
        string status = $"connected on {PortName} (hub {info.HubId}, fw {ShortVersion(version)}, {info.ShockerIds.Count} shocker{(info.ShockerIds.Count == 1 ? "" : "s")})";
        State = PiShockUsbState.Connected;
        StatusText = status;
        OnStatusChanged?.Invoke();

        Log($"Hub info: hub {info.HubId}, firmware {version}, type {info.HubType}, cloud {(info.CloudConnected ? "online" : "offline")}, "
            + $"shockers [{string.Join(", ", info.ShockerIds)}]"
            + (info.PausedShockerIds.Count > 0 ? ", paused [" + string.Join(", ", info.PausedShockerIds) + "]" : ""));
        _infoWaiter?.TrySetResult(true);
    }

    private static string ShortVersion(string version)
    {
        string[] parts = version.Split('.');
        if (parts.Length <= 3)
            return version;
        return string.Join('.', parts.Take(3)) + "…";
    }

    /// <summary>
    /// Only the current link is acted on, so when the reader, a writer and the supervisor all
    /// report the same loss, the link is cleared and disposed once.
    /// </summary>
    private void LinkLost(IPiShockSerialLink link)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_link, link))
                return;
            _link = null;
        }

        try
        {
            link.Dispose();
        }
        catch
        {
        }

        _hasInfo = false;
        _infoWaiter?.TrySetResult(false);
        // After Stop the state stays Off; otherwise NotFound tells the user a reconnect is under
        // way while the supervisor sees _link as null and reopens.
        if (State != PiShockUsbState.Off)
            SetState(PiShockUsbState.NotFound, "lost " + link.PortName + " — reconnecting…");
    }

    /// <summary>
    /// Drops the current link whatever it is, clears the info flag and fails any pending info wait,
    /// without changing State.
    /// </summary>
    private void CloseLink()
    {
        IPiShockSerialLink? link;
        lock (_gate)
        {
            link = _link;
            _link = null;
        }

        _hasInfo = false;
        _infoWaiter?.TrySetResult(false);
        if (link != null)
        {
            try
            {
                link.Dispose();
            }
            catch
            {
            }
        }
    }

    private void SetState(PiShockUsbState state, string text)
    {
        // Leaving the Connected state always clears the info flag, so IsConnected turns false with
        // it.
        if (state != PiShockUsbState.Connected)
            _hasInfo = false;

        bool changed = State != state || StatusText != text;
        State = state;
        StatusText = text;
        // Subscribers are notified only when the state or the text actually changes.
        if (changed)
            OnStatusChanged?.Invoke();
    }

    private void Log(string message) => OnLog?.Invoke("[PiShock-USB] " + message);

    public void Dispose()
    {
        if (_disposed)
            return;

        // Logged before anything is torn down.
        if (LowestQueueSpace is int lowest)
            Log($"Lowest hub send-queue space this session: {lowest}");

        // Makes later Start and RefreshAsync calls do nothing and lets the read thread exit at its
        // next check.
        _disposed = true;
        lock (_gate)
        {
            _generation++;
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        CloseLink();
        _sendLock.Dispose();
    }
}
