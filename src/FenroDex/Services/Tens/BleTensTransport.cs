/*
 * Connects to a TENS unit over Windows Bluetooth LE and exchanges ASCII text with it through a
 * UART-style GATT service. Scanning collects advertisements into one row per address. Pairing and
 * probing each open a short-lived device object that is disposed before they return. ConnectAsync
 * fills the shared fields _device, _service, _session, _rx and _tx, subscribes to TX notifications
 * and sets _connected. DisconnectAsync clears those fields in reverse order and runs both at the
 * start of ConnectAsync and after each failure once the device is open. SendAsync serialises
 * writes on RX, and notifications and link loss surface as events.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using FenroDex.Models;

namespace FenroDex.Services.Tens;

/// <summary>
/// <see cref="ITensTransport"/> over the unit's own Bluetooth LE link.
///
/// The unit is found by name (default "<c>JPD THERAPY</c>") or by advertising the Nordic
/// UART Service: commands go out as ASCII GATT writes on the RX characteristic and the
/// display readout comes back as a notification on TX.
/// </summary>
public sealed class BleTensTransport : ITensTransport, IAsyncDisposable
{
    /// <summary>
    /// One permit, so only one GATT write is in flight at a time. SendAsync waits on it, and
    /// DisposeAsync disposes it only after disconnecting.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>
    /// The device, service and session are opened by ConnectAsync and released and set back to null
    /// by DisconnectAsync. RX carries commands out and TX carries notifications in.
    /// </summary>
    private BluetoothLEDevice?         _device;
    private GattDeviceService?         _service;
    private GattSession?               _session;
    private GattCharacteristic?        _rx;
    private GattCharacteristic?        _tx;
    /// <summary>
    /// Volatile because it is written by connect and disconnect and also by the connection-status
    /// callback, and it is read by SendAsync and IsConnected.
    /// </summary>
    private volatile bool              _connected;
    private bool                       _disposed;
    /// <summary>
    /// This is only a starting value; ConnectAsync replaces it based on what the RX characteristic
    /// supports.
    /// </summary>
    private GattWriteOption          _writeOption = GattWriteOption.WriteWithoutResponse;

    /// <summary>
    /// Both conditions are needed. After a link loss _connected is false while _rx stays set until
    /// DisconnectAsync runs.
    /// </summary>
    public bool   IsConnected { get => _connected && _rx is not null; }
    /// <summary>Not a mock — this is the real radio link.</summary>
    public bool   IsSimulated => false;
    /// <summary>Friendly name + address once connected; empty until then.</summary>
    public string DeviceLabel { get; private set; } = string.Empty;

    /// <summary>
    /// Encoding.ASCII turns any byte above 0x7F into '?', so non-ASCII content is not preserved.
    /// </summary>
    public event Action<string>? DataReceived;        // one notification, decoded as ASCII
    public event Action<bool>?   ConnectionChanged;
    public event Action<string>? Log;

    private void L(string message) => Log?.Invoke(message);

    // ------------------------------------------------------------------ scan

    public async Task<IReadOnlyList<TensDeviceInfo>> ScanAsync(TimeSpan duration, CancellationToken ct)
    {
        // Keyed by the Bluetooth address so repeated advertisements collapse into one row.
        var found = new Dictionary<ulong, TensDeviceInfo>();

        // Active scanning also requests scan responses, which is where a device may carry its
        // local name or service list. Results arrive through OnReceived for the whole delay, and
        // the map is returned sorted once scanning ends.
        var watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active,
        };

        // Runs on the watcher's callback threads, which is why every access to found takes a lock
        // on it.
        void OnReceived(BluetoothLEAdvertisementWatcher _, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            var name    = args.Advertisement?.LocalName ?? string.Empty;
            // Counts as false when the packet has no advertisement or no service list.
            var hasNus  = args.Advertisement?.ServiceUuids?.Contains(JumperProtocol.NusServiceUuid) ?? false;

            lock (found)
            {
                // Example: a first packet with a name and the UART service creates the row. A
                // later packet with neither only updates the signal strength and keeps the earlier
                // name and service flag.
                if (found.TryGetValue(args.BluetoothAddress, out var existing)
                    && string.IsNullOrWhiteSpace(name)
                    && !hasNus)
                {
                    // A later packet with nothing better — just refresh the RSSI.
                    found[args.BluetoothAddress] = new TensDeviceInfo
                    {
                        Address       = existing.Address,
                        Name          = existing.Name,
                        SignalStrength = args.RawSignalStrengthInDBm,
                        AdvertisesNus = existing.AdvertisesNus,
                    };
                    return;
                }

                // Otherwise the row is rebuilt. A blank name falls back to the earlier one, and
                // the service flag stays true once seen. Example: packet one has the service but
                // no name and packet two has a name but no service, so the row ends up with both.
                found[args.BluetoothAddress] = new TensDeviceInfo
                {
                    Address       = FormatAddress(args.BluetoothAddress),
                    Name          = string.IsNullOrWhiteSpace(name) ? existing?.Name ?? string.Empty : name,
                    SignalStrength = args.RawSignalStrengthInDBm,
                    AdvertisesNus = hasNus || existing?.AdvertisesNus == true,
                };
            }
        }

        // The handler is attached before Start so that no early packet is missed.
        watcher.Received += OnReceived;
        try
        {
            watcher.Start();
            L($"[TENS/BLE] Scanning for {duration.TotalSeconds:0} s…");
            // Cancelling the token ends the wait early with an exception that is caught below, so
            // the rows collected so far are still returned.
            await Task.Delay(duration, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Partial results are still useful.
        }
        finally
        {
            // The handler is detached before stopping. Any failure from Stop is swallowed so that
            // it cannot hide the results.
            watcher.Received -= OnReceived;
            try { watcher.Stop(); } catch { }
        }

        // Locked because a callback that had already started can still be writing to the map.
        lock (found)
        {
            // Rows advertising the UART service come first, then named rows, then the strongest
            // signal; for example, -50 dBm sorts ahead of -70 dBm.
            return found.Values
                .OrderByDescending(d => d.AdvertisesNus)   // the service is the best signal
                .ThenByDescending(d => !string.IsNullOrWhiteSpace(d.Name))
                .ThenByDescending(d => d.SignalStrength)
                .ToList();
        }
    }

    /// <summary>
    /// Bonds with the unit through Windows, accepting a confirm-only pairing request
    /// automatically. Returns a readable result line.
    /// </summary>
    public async Task<string> PairAsync(string address, string nameFilter, CancellationToken ct)
    {
        // Only a normalised address of exactly 12 characters is accepted, which is 48 bits parsed
        // as hex below. Every outcome, including cancellation and exceptions, comes back as a
        // readable string rather than a throw.
        var hex = TensDeviceInfo.NormalizeAddress(address);
        if (hex.Length != 12) return "Set the device id first (Scan → pick your unit → Use this device), then pair.";
        if (!ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return $"'{address}' is not a usable Bluetooth address.";

        // Held only for this call; the finally block disposes it whatever the outcome.
        BluetoothLEDevice? device = null;
        try
        {
            device = await BluetoothLEDevice.FromBluetoothAddressAsync(value).AsTask(ct).ConfigureAwait(false);
            var pairing = device?.DeviceInformation?.Pairing;
            // A null device from FromBluetoothAddressAsync also ends up here through the
            // null-conditional chain.
            if (pairing is null) return "Could not open the device to pair it — is it switched on and in range?";
            if (pairing.IsPaired) return "Already paired.";       // already bonded — nothing more to do
            if (!pairing.CanPair) return "Windows says this device cannot be paired.";

            // Custom pairing routes the request to OnPairingRequested instead of the system
            // pairing dialog.
            var custom = pairing.Custom;
            // Subscribed just before PairAsync and removed in the finally block, so the static
            // handler does not stay attached after a failure.
            custom.PairingRequested += OnPairingRequested;

            DevicePairingResult outcome;
            try
            {
                // Offers only confirm-only pairing with no protection level, which is the one kind
                // the handler accepts.
                outcome = await custom.PairAsync(
                    DevicePairingKinds.ConfirmOnly, DevicePairingProtectionLevel.None).AsTask(ct).ConfigureAwait(false);
            }
            finally
            {
                custom.PairingRequested -= OnPairingRequested;
            }

            L($"[TENS/BLE] Pairing result: {outcome.Status}.");
            // Both Paired and AlreadyPaired count as success.
            return outcome.Status is DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired
                ? $"Paired ({outcome.Status}). Reconnect and see whether the link holds longer."
                : $"Pairing failed: {outcome.Status}.";
        }
        catch (Exception ex)
        {
            L($"[TENS/BLE] Pairing threw: {ex.Message}");
            return $"Pairing failed: {ex.Message}";
        }
        finally
        {
            try { device?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Any other pairing kind is left unanswered, so that request is not accepted here.
    /// </summary>
    private static void OnPairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
    {
        // "Just Works" pairing needs no user input at all.
        if (args.PairingKind == DevicePairingKinds.ConfirmOnly) args.Accept();
    }

    /// <summary>
    /// Enumerates everything the unit's GATT server exposes, with each characteristic's
    /// properties and a live read of anything readable. This is for examining a unit
    /// that will not talk Nordic UART.
    /// </summary>
    public async Task<string> ProbeAsync(string address, string nameFilter, CancellationToken ct)
    {
        // Uses the same address checks as PairAsync. The report is built up in text so that a
        // failure part-way through still returns everything gathered so far.
        var hex = TensDeviceInfo.NormalizeAddress(address);
        if (hex.Length != 12) return "Set the device id first (Scan → pick your unit → Use this device).";
        if (!ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return "'" + address + "' is not a usable Bluetooth address.";

        BluetoothLEDevice? device = null;
        var text = new StringBuilder();
        try
        {
            device = await BluetoothLEDevice.FromBluetoothAddressAsync(value).AsTask(ct).ConfigureAwait(false);
            if (device is null) return "Could not open the device — is it on, in range, and not held by the phone app?";

            text.AppendLine($"Device: {device.Name} [{TensDeviceInfo.FormatAddress(hex)}]");
            text.AppendLine($"Paired: {device.DeviceInformation?.Pairing?.IsPaired}   Status: {device.ConnectionStatus}");

            // Up to four uncached attempts with 600 ms between them, so at most 1.8 s of waiting.
            // The loop stops at the first success that has at least one service.
            GattDeviceServicesResult? result = null;
            for (var attempt = 1; attempt <= 4; attempt++)
            {
                result = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached).AsTask(ct).ConfigureAwait(false);
                if (result.Status == GattCommunicationStatus.Success && result.Services.Count > 0) break;
                if (attempt < 4) { await Task.Delay(600, ct).ConfigureAwait(false); }
            }

            // A success with zero services still passes this check and reports "Services: 0".
            if (result is null || result.Status != GattCommunicationStatus.Success)
                return text + Environment.NewLine + $"Could not enumerate services ({result?.Status}).";

            text.AppendLine($"Services: {result.Services.Count}");

            foreach (var service in result.Services)
            {
                // A cancellation thrown here is caught by the outer handler, which returns the
                // partial report.
                ct.ThrowIfCancellationRequested();
                text.AppendLine();
                text.AppendLine($"  SERVICE {service.Uuid}  {DescribeUuid(service.Uuid)}");

                // A failure for one service is written into the report and the loop moves on to
                // the next service.
                GattCharacteristicsResult? chars;
                try
                {
                    chars = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask(ct).ConfigureAwait(false);
                    if (chars.Status != GattCommunicationStatus.Success)
                    {
                        text.AppendLine($"    (characteristics unavailable: {chars.Status})");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    text.AppendLine($"    (characteristics unavailable: {ex.Message})");
                    continue;
                }

                foreach (var ch in chars.Characteristics)
                {
                    var props = ch.CharacteristicProperties;
                    text.AppendLine($"    CHAR {ch.Uuid}  {DescribeUuid(ch.Uuid)}  [{props}]");

                    // Only readable characteristics are read; the rest are listed with their
                    // properties alone.
                    if (!props.HasFlag(GattCharacteristicProperties.Read)) continue;

                    try
                    {
                        var read = await ch.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask(ct).ConfigureAwait(false);
                        if (read.Status != GattCommunicationStatus.Success)
                        {
                            text.AppendLine($"         read -> {read.Status}");
                            continue;
                        }

                        // Copies the buffer into an array so it can be shown both as hex and as
                        // printable text.
                        var bytes = new byte[(int)read.Value.Length];
                        DataReader.FromBuffer(read.Value).ReadBytes(bytes);
                        text.AppendLine($"         value = {Convert.ToHexString(bytes)}   \"{Printable(bytes)}\"");
                    }
                    catch (Exception ex)
                    {
                        text.AppendLine($"         read threw: {ex.Message}");
                    }
                }

                // Disposed once its characteristics have been listed.
                try { service.Dispose(); } catch { }
            }

            return text.ToString();
        }
        catch (Exception ex)
        {
            // Returns whatever was gathered, followed by the failure reason.
            return text + Environment.NewLine + $"Probe failed: {ex.Message}";
        }
        finally
        {
            try { device?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// A UUID that ends in the Bluetooth base suffix is a 16-bit assigned number held in characters
    /// 4 to 7. Example: 0000180f-0000-1000-8000-00805f9b34fb gives "180f", which is the battery
    /// service. Other UUIDs are compared against the three UART UUIDs, and anything left over is
    /// vendor-specific.
    /// </summary>
    private static string DescribeUuid(Guid uuid)
    {
        var s = uuid.ToString().ToLowerInvariant();
        if (!s.EndsWith("-0000-1000-8000-00805f9b34fb", StringComparison.Ordinal))
            return uuid == JumperProtocol.NusServiceUuid ? "(Nordic UART Service)"
                 : uuid == JumperProtocol.NusRxCharacteristicUuid ? "(NUS RX - commands out)"
                 : uuid == JumperProtocol.NusTxCharacteristicUuid ? "(NUS TX - status in)"
                 : "(vendor-specific)";

        return s.Substring(4, 4) switch
        {
            "1800" => "(Generic Access)",
            "1801" => "(Generic Attribute)",
            "180a" => "(Device Information)",
            "180f" => "(BATTERY SERVICE)",
            "2a00" => "(Device Name)",
            "2a19" => "(BATTERY LEVEL %)",
            "2a24" => "(Model Number)",
            "2a25" => "(Serial Number)",
            "2a26" => "(Firmware Revision)",
            "2a27" => "(Hardware Revision)",
            "2a28" => "(Software Revision)",
            "2a29" => "(Manufacturer Name)",
            _      => "(standard)",
        };
    }

    /// <summary>
    /// Keeps bytes 0x20 through 0x7E and replaces all others with '.', so the bytes 48 69 00 become
    /// "Hi.".
    /// </summary>
    private static string Printable(byte[] bytes)
    {
        var sb = new StringBuilder(bytes.Length);
        foreach (var b in bytes) sb.Append(b is >= 0x20 and <= 0x7e ? (char)b : '.');
        return sb.ToString();
    }

    // ---------------------------------------------------------------- connect

    public async Task<bool> ConnectAsync(string address, string nameFilter, CancellationToken ct)
    {
        // Any previous link is torn down first so the fields start out null. The disposed check
        // comes after, so a call racing DisposeAsync still bails out.
        await DisconnectAsync().ConfigureAwait(false);
        if (_disposed) return false;

        // Checked before scanning or opening anything; there is nothing to release on this
        // failure.
        if (!await HasLowEnergyAdapterAsync().ConfigureAwait(false))
        {
            L("[TENS/BLE] No Bluetooth LE adapter available — is Bluetooth switched on?");
            return false;
        }

        // ---- Which device? --------------------------------------------------
        var hex = TensDeviceInfo.NormalizeAddress(address);
        // With no address set, the method scans for 8 s and picks a unit from the results.
        if (hex.Length == 0)
        {
            // No address configured: go and find the unit by name / by its service.
            var filter = string.IsNullOrWhiteSpace(nameFilter) ? "JPD THERAPY" : nameFilter.Trim();
            L($"[TENS/BLE] No device id set — searching for a device named like '{filter}'.");

            var found = await ScanAsync(TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
            // The first name match, case-insensitive, in the scan's sort order, so matches that
            // advertise the service and have a stronger signal win. If no name matches, it falls
            // back to the first device advertising the service.
            var pick = found.FirstOrDefault(d => d.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    ?? found.FirstOrDefault(d => d.AdvertisesNus);

            if (pick is null)
            {
                L($"[TENS/BLE] Nothing matching '{filter}' (and nothing advertising the Nordic UART Service) was found.");
                return false;
            }

            // The scan row's address comes from the local FormatAddress, so it normalises back to
            // 12 hex digits.
            hex = TensDeviceInfo.NormalizeAddress(pick.Address);
            L($"[TENS/BLE] Found '{pick.Name}' at {TensDeviceInfo.FormatAddress(hex)}.");
        }

        // Fails on non-hex characters or a value too large for 64 bits.
        if (!ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
        {
            L($"[TENS/BLE] '{address}' is not a usable Bluetooth address (expected 12 hex digits, e.g. A4C1387E2B19).");
            return false;
        }

        // ---- Open and resolve the service ----------------------------------
        try
        {
            // Stored straight in the field so that DisconnectAsync can release it after any later
            // failure.
            _device = await BluetoothLEDevice.FromBluetoothAddressAsync(value).AsTask(ct).ConfigureAwait(false);
            if (_device is null)
            {
                L($"[TENS/BLE] Could not open {TensDeviceInfo.FormatAddress(hex)} — it may be out of range or connected to the phone app.");
                return false;
            }

            DeviceLabel = string.IsNullOrWhiteSpace(_device.Name)
                ? TensDeviceInfo.FormatAddress(hex)
                : $"{_device.Name} ({TensDeviceInfo.FormatAddress(hex)})";

            // Log the bond state; it helps diagnose links that drop.
            try
            {
                var pairing = _device.DeviceInformation?.Pairing;
                L($"[TENS/BLE] {DeviceLabel}: paired={pairing?.IsPaired}, canPair={pairing?.CanPair}, " +
                  $"status={_device.ConnectionStatus}.");
            }
            catch { }

            // Up to four uncached lookups of the UART service, 600 ms apart. A cancellation at any
            // point lands in the OperationCanceledException handler.
            GattDeviceServicesResult? servicesResult = null;
            for (var attempt = 1; attempt <= 4; attempt++)
            {
                ct.ThrowIfCancellationRequested();

                servicesResult = await _device
                    .GetGattServicesForUuidAsync(JumperProtocol.NusServiceUuid, BluetoothCacheMode.Uncached)
                    .AsTask(ct).ConfigureAwait(false);

                if (servicesResult.Status == GattCommunicationStatus.Success
                    && servicesResult.Services.Count > 0)
                    break;

                if (attempt < 4)
                {
                    L($"[TENS/BLE] GATT probe {attempt}/4 came back {servicesResult.Status} — retrying.");
                    await Task.Delay(600, ct).ConfigureAwait(false);
                }
            }

            if (servicesResult is null
                || servicesResult.Status != GattCommunicationStatus.Success
                || servicesResult.Services.Count == 0)
            {
                // The message depends on the status. Unreachable points to another central still
                // holding the link; any other status means the service was not found.
                L(servicesResult?.Status != GattCommunicationStatus.Unreachable
                    ? $"[TENS/BLE] {DeviceLabel} did not return the Nordic UART Service ({servicesResult?.Status})."
                    : $"[TENS/BLE] Could not reach {DeviceLabel} after 4 attempts — it is advertising but not accepting " +
                      $"a connection. Usually the phone app still holds it: close the Jumper app (or turn the phone's " +
                      $"Bluetooth off), then try again.");
                await DisconnectAsync().ConfigureAwait(false);
                return false;
            }

            // If more than one service matches, the first one is used.
            _service = servicesResult.Services[0];

            // Hold the service — and with it the link — open until DisconnectAsync.
            try
            {
                // MaintainConnection keeps the link up while this session is held. If it cannot be
                // set, the reason is logged and connecting carries on.
                _session = _service.Session;
                if (_session is not null)
                {
                    _session.MaintainConnection = true;
                    L($"[TENS/BLE] Holding the link open (MaintainConnection, MTU {_session.MaxPduSize}).");
                }
            }
            catch (Exception ex) { L($"[TENS/BLE] Could not pin the connection open: {ex.Message}"); }

            var rxResult = await _service
                .GetCharacteristicsForUuidAsync(JumperProtocol.NusRxCharacteristicUuid, BluetoothCacheMode.Uncached)
                .AsTask(ct).ConfigureAwait(false);
            var txResult = await _service
                .GetCharacteristicsForUuidAsync(JumperProtocol.NusTxCharacteristicUuid, BluetoothCacheMode.Uncached)
                .AsTask(ct).ConfigureAwait(false);

            // Both characteristics must resolve with at least one match, or nothing is usable.
            if (rxResult.Status != GattCommunicationStatus.Success || rxResult.Characteristics.Count == 0 ||
                txResult.Status != GattCommunicationStatus.Success || txResult.Characteristics.Count == 0)
            {
                L($"[TENS/BLE] Nordic UART characteristics missing (rx={rxResult.Status}, tx={txResult.Status}).");
                await DisconnectAsync().ConfigureAwait(false);
                return false;
            }

            L("[TENS/BLE] RX/TX characteristics resolved — subscribing to notifications.");
            _rx = rxResult.Characteristics[0];
            _tx = txResult.Characteristics[0];

            // Write-without-response is preferred when RX supports it; otherwise the write waits
            // for the unit to acknowledge it.
            _writeOption = _rx.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse)
                ? GattWriteOption.WriteWithoutResponse
                : GattWriteOption.WriteWithResponse;

            // The handler is attached before notifications are enabled so the first one is not
            // lost. Because _tx is already set, DisconnectAsync detaches it if the subscription
            // fails.
            _tx.ValueChanged += OnTxValueChanged;
            var subscribe = await _tx.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask(ct).ConfigureAwait(false);

            if (subscribe != GattCommunicationStatus.Success)
            {
                L($"[TENS/BLE] Could not subscribe to status notifications ({subscribe}).");
                await DisconnectAsync().ConfigureAwait(false);
                return false;
            }

            // The status handler and the flag are set only after everything else has succeeded,
            // and ConnectionChanged(true) is raised last.
            _device.ConnectionStatusChanged += OnConnectionStatusChanged;
            _connected = true;

            L($"[TENS/BLE] Connected to {DeviceLabel} (write mode: {_writeOption}).");
            ConnectionChanged?.Invoke(true);
            return true;
        }
        catch (OperationCanceledException)
        {
            L("[TENS/BLE] Connect attempt cancelled part-way through (timeout, disconnect, or a new connect).");
            await DisconnectAsync().ConfigureAwait(false);
            return false;
        }
        catch (Exception ex)
        {
            L($"[TENS/BLE] Connect failed: {ex.Message}");
            await DisconnectAsync().ConfigureAwait(false);
            return false;
        }
    }

    // -------------------------------------------------------------- disconnect

    public async Task DisconnectAsync()
    {
        // The flag is cleared first so that SendAsync refuses new writes and the status callback
        // cannot raise a second event.
        var wasConnected = _connected;
        _connected = false;

        if (_tx is not null)
        {
            // Detached before the unsubscribe write. Errors from that write are swallowed because
            // the link may already be gone.
            _tx.ValueChanged -= OnTxValueChanged;
            try
            {
                await _tx.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.None).AsTask().ConfigureAwait(false);
            }
            catch { }
            _tx = null;
        }

        _rx = null;

        // The connection pin is released before the session is disposed. After that, the service
        // and the device are released in reverse order of opening.
        if (_session is not null)
        {
            try { _session.MaintainConnection = false; } catch { }
            try { _session.Dispose(); } catch { }
            _session = null;
        }

        if (_service is not null)
        {
            try { _service.Dispose(); } catch { }
            _service = null;
        }

        if (_device is not null)
        {
            _device.ConnectionStatusChanged -= OnConnectionStatusChanged;
            try { _device.Dispose(); } catch { }
            _device = null;
        }
        DeviceLabel = string.Empty;

        // Raised only when the link was up. After a link loss the flag is already false, so a
        // later DisconnectAsync does not raise the event a second time.
        if (wasConnected)
        {
            L("[TENS/BLE] Disconnected.");
            ConnectionChanged?.Invoke(false);
        }
    }

    // ------------------------------------------------------------------- send

    public async Task<bool> SendAsync(string command, CancellationToken ct)
    {
        // _rx is copied to a local so that a concurrent DisconnectAsync setting the field to null
        // cannot affect this call. Empty commands are rejected.
        var characteristic = _rx;
        if (characteristic is null || !_connected || string.IsNullOrEmpty(command))
            return false;

        // A cancellation while waiting here throws to the caller, because it happens before the
        // try block. The lock is not held at that point, so there is nothing to release.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var writer = new DataWriter();
            // Any non-ASCII character in the command is sent as '?'.
            writer.WriteBytes(Encoding.ASCII.GetBytes(command));

            var write = await characteristic.WriteValueWithResultAsync(
                writer.DetachBuffer(), _writeOption).AsTask(ct).ConfigureAwait(false);

            if (write.Status != GattCommunicationStatus.Success)
            {
                L($"[TENS/BLE] Write of '{command}' failed ({write.Status}).");
                return false;
            }

            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            L($"[TENS/BLE] Write of '{command}' threw: {ex.Message}");
            return false;
        }
        finally { _sendLock.Release(); }
    }

    // ---------------------------------------------------------------- receive

    private void OnTxValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        // Each notification is raised as its own string with no joining across notifications.
        // Empty payloads are skipped, and read errors are only logged.
        try
        {
            var reader = DataReader.FromBuffer(args.CharacteristicValue);
            var bytes  = new byte[(int)args.CharacteristicValue.Length];
            reader.ReadBytes(bytes);

            var text = Encoding.ASCII.GetString(bytes);
            if (text.Length > 0)
                DataReceived?.Invoke(text);
        }
        catch (Exception ex)
        {
            L($"[TENS/BLE] Could not read a notification: {ex.Message}");
        }
    }

    /// <summary>
    /// Only a change away from Connected matters, and only while connected. This clears the flag
    /// and raises the event, but the GATT objects stay open until DisconnectAsync is called.
    /// </summary>
    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected) return;
        if (!_connected) return;

        _connected = false;
        L($"[TENS/BLE] Link lost.");
        ConnectionChanged?.Invoke(false);
    }

    // --------------------------------------------------------------- helpers

    private static async Task<bool> HasLowEnergyAdapterAsync()
    {
        try
        {
            // Returns false when there is no default adapter, when it lacks LE support, or when
            // the lookup throws.
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            return adapter is not null && adapter.IsLowEnergySupported;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Zero-pads to 12 uppercase hex digits, so 0x1A2B3C becomes "0000001A2B3C". Scan rows take
    /// their address from this method.
    /// </summary>
    private static string FormatAddress(ulong address)
        => address.ToString("X12", CultureInfo.InvariantCulture);

    // ----------------------------------------------------------- dispose

    public async ValueTask DisposeAsync()
    {
        // The method is safe to call twice. The flag is set before disconnecting so that a
        // ConnectAsync racing with it returns false.
        if (_disposed) return;
        _disposed = true;
        await DisconnectAsync().ConfigureAwait(false);
        // Disposed after the disconnect. A later SendAsync finds _rx null and returns before
        // touching the lock.
        _sendLock.Dispose();
    }
}
