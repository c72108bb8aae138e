using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.Tens;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private TensPresetEngine? _tensEngine;
    private bool _tensArmed;
    private DateTime _tensArmGraceUntilUtc;
    private CancellationTokenSource? _tensScanCts;
    /// <summary>The last electrode reading: false detached, true attached, null none yet.</summary>
    private bool? _tensLastElectrodeVerdict;
    private FenroDex.Models.TensMappingRule? _selectedTensMapping;
    private FenroDex.Models.GiftCatalogItem? _selectedAddTensGift;
    private FenroDex.Models.TensPreset? _selectedTensPreset;
    /// <summary>When each TENS mapping last fired, for its cooldown.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<TensMappingRule, DateTime> _tensLastFiredUtc = new();

    public System.Collections.ObjectModel.ObservableCollection<TensPreset> TensPresets { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<TensMappingRule> TensMappings { get; } = new();
    /// <summary>What the last Bluetooth scan found.</summary>
    public System.Collections.ObjectModel.ObservableCollection<TensDeviceInfo> TensDiscoveredDevices { get; } = new();

public FenroDex.Models.TensMappingRule? SelectedTensMapping { get => _selectedTensMapping; set { if (SetField(ref _selectedTensMapping, value)) TensDeleteSelectedMappingCommand?.RaiseCanExecuteChanged(); } }
public FenroDex.Models.GiftCatalogItem? SelectedAddTensGift { get => _selectedAddTensGift; set { if (SetField(ref _selectedAddTensGift, value)) TensAddMappingCommand?.RaiseCanExecuteChanged(); } }
public FenroDex.Models.TensPreset? SelectedTensPreset { get => _selectedTensPreset; set => SetField(ref _selectedTensPreset, value); }
private async Task ScanForTensDevicesAsync()
    {
        if (!CanTens)
            return;
        SetTensBusy(true);
        try
        {
            // Any scan still running is cancelled and its token source disposed before a new one
            // is made, so only one scan at a time can fill TensDiscoveredDevices.
            _tensScanCts?.Cancel();
            _tensScanCts?.Dispose();
            _tensScanCts = new CancellationTokenSource();

            // The discovered-devices list is cleared on the UI thread because the view binds to
            // it.
            _dispatcher.Invoke(TensDiscoveredDevices.Clear);
            StatusMessage = "Scanning for Bluetooth devices…";

            // ConfigureAwait(false) means the code after this await may run off the UI thread, so
            // the collection updates below go through the dispatcher.
            var found = await _tens.ScanAsync(TensUseSimulator, TimeSpan.FromSeconds(8), _tensScanCts.Token).ConfigureAwait(false);
            _dispatcher.Invoke(() =>
            {
                foreach (var d in found)
                    TensDiscoveredDevices.Add(d);
                // Preselects the first device found, or null when the scan found nothing.
                SelectedTensDevice = TensDiscoveredDevices.FirstOrDefault();
                StatusMessage = found.Count == 0
                    ? "No Bluetooth devices found — is the TENS unit switched on and not connected to the phone app?"
                    : $"Found {found.Count} device(s). Pick your unit and press \"Use this device\".";
            });
            TensLog($"[TENS] Scan finished — {found.Count} device(s).");
        }
        catch (Exception ex)
        {
            TensLog("[TENS] Scan failed: " + ex.Message);
        }
        finally
        {
            SetTensBusy(false);
        }
    }

    /// <summary>
    /// One-shot "what does this thing speak?" dump, written line by line to the
    /// TENS log. Nothing it finds changes a setting.
    /// </summary>
    private async Task ProbeTensAsync()
    {
        if (!CanTens)
            return;
        SetTensBusy(true);
        try
        {
            StatusMessage = "Probing the device…";
            // After 60 seconds the token cancels; the cancellation surfaces as an exception, and
            // the catch below logs it.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                var report = await _tens.ProbeAsync(TensUseSimulator, TensDeviceAddress, TensDeviceNameFilter, cts.Token).ConfigureAwait(false);
                // RemoveEmptyEntries drops empty lines and the Trim check drops whitespace-only
                // ones, so the log gets no blank probe entries.
                foreach (var line in report.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries))
                    if (line.Trim().Length > 0)
                        TensLog("[TENS/PROBE] " + line.TrimEnd());
                _dispatcher.Invoke(() => StatusMessage = "Device probe written to the TENS log — use Open log folder to send it on.");
            }
        }
        catch (Exception ex)
        {
            TensLog("[TENS] Probe failed: " + ex.Message);
        }
        finally
        {
            SetTensBusy(false);
        }
    }

    /// <summary>
    /// Identification sweep of the command space against the connected unit.
    /// Takes up to a few minutes; what the device does back is in the TENS log.
    /// </summary>
    private async Task SweepTensAsync()
    {
        if (!CanTens || !TensIsConnected)
            return;
        SetTensBusy(true);
        try
        {
            StatusMessage = "Sweeping the command space — watch the TENS log…";
            // The sweep may run for up to three minutes before its token cancels it.
            using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3)))
            {
                var outcome = await _tens.SweepCommandSpaceAsync(cts.Token).ConfigureAwait(false);
                _dispatcher.Invoke(() => StatusMessage = outcome);
            }
        }
        catch (Exception ex)
        {
            TensLog("[TENS] Sweep failed: " + ex.Message);
        }
        finally
        {
            SetTensBusy(false);
        }
    }

    private async Task PairTensAsync()
    {
        if (!CanTens)
            return;
        SetTensBusy(true);
        try
        {
            StatusMessage = "Pairing with the TENS unit…";
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
            {
                var outcome = await _tens.PairAsync(TensUseSimulator, TensDeviceAddress, TensDeviceNameFilter, cts.Token).ConfigureAwait(false);
                TensLog("[TENS] Pairing: " + outcome);
                _dispatcher.Invoke(() => StatusMessage = outcome);
            }
        }
        catch (Exception ex)
        {
            TensLog("[TENS] Pairing failed: " + ex.Message);
        }
        finally
        {
            SetTensBusy(false);
        }
    }

    /// <summary>
    /// Send one command by hand to the connected unit, then watch what the unit
    /// and the log do.
    /// </summary>
    private async Task SendTensRawAsync()
    {
        // A null or all-whitespace command is ignored without any message.
        var cmd = TensRawCommand?.Trim() ?? string.Empty;
        if (cmd.Length == 0)
            return;
        if (!TensIsConnected)
        {
            StatusMessage = "Connect the TENS first.";
            return;
        }

        var ok = await _tens.SendRawAsync(cmd).ConfigureAwait(false);
        _dispatcher.Invoke(() => StatusMessage = ok
            ? "Sent '" + cmd + "' — watch the TENS log for what came back."
            : "'" + cmd + "' did not go out.");
    }

    private void UseSelectedTensDevice()
    {
        var d = SelectedTensDevice;
        if (d is null)
            return;
        TensDeviceAddress = d.Address;
        // A device with a blank name keeps the name filter that was already set.
        if (!string.IsNullOrWhiteSpace(d.Name))
            TensDeviceNameFilter = d.Name;
        StatusMessage = "TENS device id set to " + TensDeviceInfo.FormatAddress(d.Address) + ".";
        TensLog($"[TENS] Device id saved: {TensDeviceInfo.FormatAddress(d.Address)} ({d.Name}).");
    }

    private async Task ConnectTensAsync()
    {
        if (!CanTens)
            return;
        if (!TensEnabled)
        {
            StatusMessage = "Switch \"Enable Jumper TENS\" on first.";
            return;
        }
        SetTensBusy(true);
        try
        {
            StatusMessage = TensUseSimulator ? "Connecting to the TENS simulator…" : "Connecting to the TENS unit…";
            // Unlike scan, probe and pair, this method has no catch. A timeout or connect error
            // propagates to the caller, but the finally below still clears the busy flag and
            // refreshes the bindings.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                var ok = await _tens.ConnectAsync(
                    TensUseSimulator, TensDeviceAddress, TensDeviceNameFilter, cts.Token, TensAutoConnect).ConfigureAwait(false);
                // The address is only adopted for a real unit, only when the saved one is invalid,
                // and only when ConnectedAddress is exactly 12 characters long.
                if (ok && !TensUseSimulator && !TensDeviceAddressIsValid && _tens.ConnectedAddress.Length == 12)
                {
                    // Connected without a valid saved address: remember the
                    // address we actually connected, so the next connect uses it
                    // and nothing has to be typed by hand.
                    _dispatcher.Invoke(() => TensDeviceAddress = _tens.ConnectedAddress);
                    TensLog("[TENS] Learned this unit's device id: " + TensDeviceInfo.FormatAddress(_tens.ConnectedAddress) + " — saved.");
                }

                if (ok)
                {
                    // AutoArmTens runs first, so the TensStoppedByEmergency read below sees its
                    // outcome.
                    _dispatcher.Invoke(() => AutoArmTens("Connected"));
                    StatusMessage = TensStoppedByEmergency
                        ? "TENS connected (" + _tens.DeviceLabel + ") — held off by an emergency stop. Press Re-arm."
                        : "⚡ TENS connected (" + _tens.DeviceLabel + ") and ARMED.";
                }
                else
                {
                    StatusMessage = TensAutoConnect
                        ? "TENS not reachable yet — still trying. Switch the unit on and it connects and arms itself."
                        : "TENS connect failed — see the TENS log on the TENS page. Tick \"Connect on startup\" if you want it to keep trying on its own.";
                }
            }
        }
        finally
        {
            SetTensBusy(false);
            RefreshTensRuntimeBindings();
        }
    }

    private async Task DisconnectTensAsync()
    {
        // A deliberate disconnect is the user walking away — disarm too, so the
        // unit can never fire while nobody is watching it.
        _dispatcher.Invoke(() =>
        {
            // Clearing the emergency latch here means a later connect starts from a normal, not
            // latched, state.
            TensArmed = false;
            TensStoppedByEmergency = false;
        });
        // Queued activations are cancelled before the link is closed, so nothing is left waiting
        // to play on the next connect.
        _tensEngine?.CancelAll();
        await _tens.DisconnectAsync().ConfigureAwait(false);
        RefreshTensRuntimeBindings();
    }

    /// <summary>
    /// Start one program on demand — from the TENS page's start row or the
    /// Remote's TENS button pad.
    /// </summary>
    private async Task ManualTensStartAsync(string programName)
    {
        if (!TensIsConnected || string.IsNullOrWhiteSpace(programName))
            return;
        // Ids 0 to 4 cover the five programmes. The name is trimmed and matched without regard to
        // case; an unknown name sends nothing and logs nothing.
        for (var i = 0; i <= 4; i++)
        {
            if (string.Equals(JumperProtocol.ProgramName(i), programName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                var program = (JumperProgram)i;
                TensLog($"[TENS] Manual start: {program}.");
                await _tens.StartProgramAsync(program, CancellationToken.None).ConfigureAwait(false);
                break;
            }
        }
    }

    private async Task ManualTensStopAsync()
    {
        // Zero the output first and then stop the programme — a latched
        // intensity set by an earlier command must not survive a stop.
        _tensEngine?.CancelAll();
        await _tens.SetIntensityAsync(0, CancellationToken.None).ConfigureAwait(false);
        await _tens.StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private async Task ManualTensStepAsync(bool up)
    {
        if (up)
            await _tens.IncreaseAsync(CancellationToken.None).ConfigureAwait(false);
        else
            await _tens.DecreaseAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// UI-facing emergency stop — the red E-STOP button on the main window and
    /// the TENS page. Latches the TENS off: it stays unarmed until someone
    /// deliberately re-arms it.
    /// </summary>
    public void TensEmergencyStop()
    {
        // The engine queue is cleared first, so no queued activation can start after the stop
        // command.
        _tensEngine?.CancelAll();
        _tens.EmergencyStopAsync();   // fire-and-forget
        _dispatcher.Invoke(() =>
        {
            // Property notifications go out only when the armed state actually changes. The latch
            // below is set either way, even if the TENS was already disarmed.
            if (_tensArmed)
            {
                _tensArmed = false;
                OnPropertyChanged(nameof(TensArmed));
                OnPropertyChanged(nameof(TensArmedLabel));
                RefreshTensCommandStates();
            }
            TensStoppedByEmergency = true;
            StatusMessage = "🛑 TENS EMERGENCY STOP — device stopped. It stays off until you press Re-arm.";
        });
        TensLog("[TENS] EMERGENCY STOP pressed — stopped and latched off until re-armed by hand.");
    }

    private void AddTensPreset()
    {
        var p = new TensPreset { Name = "New preset" };
        TensPresets.Add(p);
        SelectedTensPreset = p;
    }

    private void DeleteTensPreset(TensPreset? preset)
    {
        if (preset is null)
            return;
        TensPresets.Remove(preset);
        // After a delete, the selection falls to the first remaining preset, or null when none are
        // left.
        SelectedTensPreset = TensPresets.FirstOrDefault();
        RefreshTensMappingPresetNames();
    }

    /// <summary>
    /// Test button on a preset row. Queues that preset just as a gift would.
    /// </summary>
    private void TestTensPreset(TensPreset? preset)
    {
        if (preset is null)
            return;
        if (!TensIsConnected)
        {
            StatusMessage = "Connect the TENS first (the simulator counts).";
            return;
        }
        if (!TensArmed)
        {
            StatusMessage = "TENS is DISARMED — arm it before testing a preset.";
            return;
        }
        // A false result from TryEnqueue is reported as the engine shutting down.
        if (!_tensEngine.TryEnqueue(preset, "manual test"))
        {
            StatusMessage = "TENS is shutting down — test skipped.";
            return;
        }
        RefreshTensActivityText();
    }

    private void SeedDefaultTensPresets(bool reset)
    {
        // Without reset this only seeds an empty list. With reset it replaces every preset with
        // the five defaults.
        if (!reset && TensPresets.Count > 0)
            return;

        // Keep existing preset ids where we can, so mappings pointed at the
        // program-named presets survive the refresh.
        var existingIdByProgram = new Dictionary<int, string>();
        // When several presets share a ProgramId, the first one's id is the one kept. The rest are
        // dropped by the Clear below.
        foreach (var p in TensPresets)
            if (!existingIdByProgram.ContainsKey(p.ProgramId))
                existingIdByProgram[p.ProgramId] = p.Id;

        var defaults = new[]
        {
            new TensPreset { Name = "Combination", ProgramId = 0, TargetIntensity = 3, DurationSeconds = 15, CooldownSeconds = 30 },
            new TensPreset { Name = "Tapping", ProgramId = 1, TargetIntensity = 3, DurationSeconds = 15, CooldownSeconds = 20 },
            new TensPreset { Name = "Acupuncture", ProgramId = 2, TargetIntensity = 3, DurationSeconds = 15, CooldownSeconds = 25 },
            new TensPreset { Name = "Scraping", ProgramId = 3, TargetIntensity = 2, DurationSeconds = 12, CooldownSeconds = 45 },
            new TensPreset { Name = "Massage", ProgramId = 4, TargetIntensity = 3, DurationSeconds = 15, CooldownSeconds = 20 },
        };
        // Clear runs only after the old ids have been collected, since the defaults take those ids
        // over.
        TensPresets.Clear();
        foreach (var d in defaults)
        {
            if (existingIdByProgram.TryGetValue(d.ProgramId, out var id))
                d.Id = id;
            TensPresets.Add(d);
        }
        SelectedTensPreset = TensPresets.FirstOrDefault();
        RefreshTensMappingPresetNames();
    }

    private void AddTensMapping()
    {
        var rule = new TensMappingRule
        {
            Label = "New TENS mapping",
            ProgramId = 4,
            TargetIntensity = 3,
            DurationSeconds = 15,
        };
        if (SelectedAddTensGift is not null)
        {
            rule.GiftName = SelectedAddTensGift.Name;
            rule.GiftId = SelectedAddTensGift.GiftId;
        }
        // Inserting at 0 also makes the newest mapping the first one FindTensMapping checks, so
        // among duplicates the newest enabled one wins.
        TensMappings.Insert(0, rule);          // newest first, like the rest of the app
        RefreshTensMappingPresetNames();
        SelectedTensMapping = rule;
        // The gift picker is emptied after use, so the next Add starts without a gift unless one
        // is picked again.
        SelectedAddTensGift = null;
    }

    private void DeleteTensMapping(TensMappingRule? rule)
    {
        if (rule is null)
            return;
        // The selection is cleared before removal, so the delete command's state is refreshed
        // through the SelectedTensMapping setter.
        if (ReferenceEquals(SelectedTensMapping, rule))
            SelectedTensMapping = null;
        TensMappings.Remove(rule);
    }

    /// <summary>
    /// Test button on a mapping row — the same resolution a live gift goes
    /// through, so what you test is exactly what will play.
    /// </summary>
    private void TestTensMapping(TensMappingRule? rule)
    {
        if (rule is null)
            return;
        var preset = ResolveTensPreset(rule);
        if (preset is null)
            return;
        TestTensPreset(preset);
    }

    /// <summary>
    /// The preset a mapping fires — built from the mapping's own effect fields,
    /// needing nothing from TensPresets. Returns null only when there is no mapping.
    /// </summary>
    private TensPreset? ResolveTensPreset(TensMappingRule? rule)
    {
        if (rule is null)
            return null;
        // A new preset is built on every call. Its id comes from the gift, e.g. GiftId 5 and
        // GiftName "Rose" give "map:5:Rose".
        return new TensPreset
        {
            Id = "map:" + rule.GiftId + ":" + rule.GiftName,
            Name = string.IsNullOrWhiteSpace(rule.GiftName) ? "TENS mapping" : rule.GiftName,
            ProgramId = rule.ProgramId,
            TargetIntensity = rule.TargetIntensity,
            DurationSeconds = rule.DurationSeconds,
            CooldownSeconds = rule.CooldownSeconds,
            IsEnabled = rule.IsEnabled,
        };
    }

    /// <summary>
    /// A mapping that still points at a preset by id gets that preset's effect
    /// copied onto itself, and the preset reference is cleared.
    /// </summary>
    private void MigrateTensMappingPresets()
    {
        var moved = 0;
        foreach (var rule in TensMappings)
        {
            if (string.IsNullOrWhiteSpace(rule.PresetId))
                continue;
            var preset = TensPresets.FirstOrDefault(p => string.Equals(p.Id, rule.PresetId, StringComparison.Ordinal));
            if (preset is not null)
            {
                rule.ProgramId = preset.ProgramId;
                rule.TargetIntensity = preset.TargetIntensity;
                rule.DurationSeconds = preset.DurationSeconds;
                // The stricter cooldown wins, e.g. a mapping at 10s and a preset at 30s end up at
                // 30s.
                rule.CooldownSeconds = Math.Max(rule.CooldownSeconds, preset.CooldownSeconds);
                moved++;
            }
            // PresetId is cleared even when no preset with that id exists. That mapping keeps its
            // own effect fields unchanged and is not looked at again.
            rule.PresetId = string.Empty;
        }
        if (moved > 0)
            DebugLog($"[TENS] Moved {moved} mapping(s) off presets — their programme, intensity and " +
                     "duration now live on the mapping itself.");
    }

    private void OnTensPresetsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Handlers are removed from items leaving the collection, so a deleted preset no longer
        // triggers refreshes.
        if (e.OldItems is not null)
            foreach (INotifyPropertyChanged i in e.OldItems)
                i.PropertyChanged -= OnTensPresetEdited;
        if (e.NewItems is not null)
            foreach (INotifyPropertyChanged i in e.NewItems)
            {
                // Unsubscribing before subscribing keeps an item that is added again from ending
                // up with two handlers.
                i.PropertyChanged -= OnTensPresetEdited;
                i.PropertyChanged += OnTensPresetEdited;
            }
        RefreshTensMappingPresetNames();
    }

    private void OnTensMappingsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (INotifyPropertyChanged i in e.OldItems)
                i.PropertyChanged -= OnTensMappingEdited;
        if (e.NewItems is not null)
            foreach (INotifyPropertyChanged i in e.NewItems)
            {
                // Same detach-then-attach as for presets, so each mapping has at most one handler.
                i.PropertyChanged -= OnTensMappingEdited;
                i.PropertyChanged += OnTensMappingEdited;
            }
        RefreshTensMappingPresetNames();
    }

    /// <summary>A preset's name or id changed — recompute each mapping's preset-name cell.</summary>
    private void OnTensPresetEdited(object? sender, PropertyChangedEventArgs e)
    {
        var name = e.PropertyName;
        if (name == "Name" || name == "Id")
            RefreshTensMappingPresetNames();
    }

    /// <summary>
    /// Something on a mapping the cell depends on changed. Only the effect
    /// fields count, so setting PresetName itself never echoes back here.
    /// </summary>
    private void OnTensMappingEdited(object? sender, PropertyChangedEventArgs e)
    {
        var name = e.PropertyName;
        if (name is "ProgramId" or "TargetIntensity" or "DurationSeconds" or "CooldownSeconds")
            RefreshTensMappingPresetNames();
    }

    /// <summary>
    /// Re-entrancy guard. Writing PresetName raises PropertyChanged on each mapping, and without
    /// this flag a refresh could start another refresh from inside itself.
    /// </summary>
    private bool _refreshingTensMappingNames;

    private void RefreshTensMappingPresetNames()
    {
        if (_refreshingTensMappingNames)
            return;
        // Listeners of ShockPassTensPresetId are notified on every refresh, including the one that
        // returns early above.
        OnPropertyChanged(nameof(ShockPassTensPresetId));
        _refreshingTensMappingNames = true;
        try
        {
            foreach (var rule in TensMappings)
                rule.PresetName = rule.EffectSummary;
        }
        finally
        {
            _refreshingTensMappingNames = false;
        }
    }

    /// <summary>
    /// TENS equivalent of <see cref="TryTriggerDevice"/> — called for every
    /// incoming gift while the TENS page has it enabled.
    /// </summary>
    private void TryTriggerTens(int giftId, string giftName, string username, int count = 1, string? imageHash = null)
    {
        if (!TensEnabled)
            return;
        if (DisablePiShockTriggers)
        {
            DebugLog("[TENS] '" + giftName + "' ignored — device triggers are disabled.");
            return;
        }
        if (!CanTens)
        {
            // Recorded rather than silent, so a mapping that does nothing is not
            // mistaken for a broken one.
            DebugLog("[TENS] '" + giftName + "' ignored — the Jumper TENS is owner-only for now.");
            return;
        }

        // The lookup can write a learned GiftId onto a mapping, so it runs only after all the
        // gates above have passed.
        var rule = FindTensMapping(giftId, giftName, imageHash);
        if (rule is null)
            return;

        FireTensRule(rule, username, "gift '" + giftName + "'", count);
    }

    /// <summary>
    /// The one path that makes the TENS do something — shared by gift triggers and
    /// the lists-dialog FIRE test buttons, so a test fires exactly what a gift
    /// would and nothing weaker. Returns true when the mapping did something.
    /// </summary>
    private bool FireTensRule(TensMappingRule rule, string username, string what, int count = 1)
    {
        if (!TensEnabled || !CanTens)
        {
            DebugLog("[TENS] " + what + " ignored — the TENS is switched off.");
            return false;
        }
        if (DisablePiShockTriggers)
        {
            DebugLog("[TENS] " + what + " ignored — device triggers are disabled.");
            return false;
        }
        if (!TensArmed)
        {
            DebugLog($"[TENS] {what} matched '{rule.Label}' but the TENS is DISARMED — nothing sent.");
            return false;
        }
        if (!TensIsConnected)
        {
            DebugLog($"[TENS] {what} matched '{rule.Label}' but no device is connected.");
            return false;
        }
        if (TensElectrodeDetached)
        {
            // The engine re-checks this the instant it plays; here it stops the
            // queue filling with work that will all be thrown away.
            DebugLog("[TENS] " + what + " skipped — ELECTRODE DETACHED.");
            return false;
        }
        var preset = ResolveTensPreset(rule);
        if (preset is null)
        {
            DebugLog("[TENS] " + what + " matched a mapping with no preset selected — nothing to fire.");
            return false;
        }
        if (!preset.IsEnabled)
        {
            DebugLog($"[TENS] {what} → preset '{preset.Name}' is disabled.");
            return false;
        }
        // The mapping's own cooldown, else the TENS-wide one.
        var cooldown = rule.CooldownSeconds > 0 ? rule.CooldownSeconds : TensGlobalCooldownSeconds;
        // e.g. a 30s cooldown and a last firing 12s ago blocks the gift; at 31s it goes through.
        if (cooldown > 0 && _tensLastFiredUtc.TryGetValue(rule, out var last) && (DateTime.UtcNow - last).TotalSeconds < cooldown)
        {
            DebugLog($"[TENS] {what} matched '{rule.Label}' but its cooldown is active — nothing sent.");
            return false;
        }
        // The time is stamped before the swap or enqueue. A burst that is swapped or only partly
        // queued still starts the cooldown, and a count of n counts as a single firing.
        _tensLastFiredUtc[rule] = DateTime.UtcNow;

        // A count of zero or below is treated as one activation.
        var n = Math.Max(1, count);

        // Swap Seats covers the TENS the same way it covers other devices — when
        // it takes the activation, it fires on the partner's side instead of here.
        if (TrySwapTens(preset, what + " from " + username, n))
        {
            AddTriggerFeedItem(username, "🔄 ⚡ " + preset.Name + " → partner", "Swap Seats", 0, 0, false);
            DebugLog($"[TENS] '{username}' triggered '{preset.Name}' with {what} — Swap Seats sent it to the partner's TENS.");
            return true;
        }

        // Measured before anything is queued, e.g. two waiting plus one playing gives "queued
        // behind 3".
        var ahead = _tensEngine.QueueDepth + (_tensEngine.Active is { } ? 1 : 0);
        var queued = 0;
        for (var i = 0; i < n; i++)
        {
            var why = n > 1 ? $"{what} {i + 1}/{n} from {username}" : what + " from " + username;
            // Queuing stops at the first refusal. Only activations that were actually queued are
            // counted and reported.
            if (!_tensEngine.TryEnqueue(preset, why, TensGiftStillAllowed))
                break;
            queued++;
        }

        if (queued == 0)
        {
            DebugLog("[TENS] " + what + " dropped — the TENS engine is shutting down.");
            return false;
        }

        AddTriggerFeedItem(username, queued > 1 ? $"⚡ {preset.Name} x{queued}" : "⚡ " + preset.Name,
            $"{preset.ProgramDisplay} · v{Math.Min(preset.TargetIntensity, TensCapFor(preset.Program))} · {preset.DurationSeconds:0.#}s", 0, 0, false);
        DebugLog($"[TENS] '{username}' triggered '{preset.Name}' with {what}" +
                 (queued > 1 ? $" — {queued} activations queued, played one after another" : string.Empty) +
                 (ahead > 0 ? $" — queued behind {ahead} still to play." : " — starts now."));
        RefreshTensActivityText();
        return true;
    }

    /// <summary>
    /// Re-checked immediately before each queued gift activation plays, so a
    /// killswitch set after the burst was queued still wins. Null means the gift
    /// is still allowed.
    /// </summary>
    private string? TensGiftStillAllowed()
    {
        // Only the device-trigger killswitch is re-checked here; null lets the activation play.
        if (DisablePiShockTriggers)
            return "device triggers are disabled";
        return null;
    }

    /// <summary>
    /// Match a gift mapping, tolerating a missing or drifted gift ID. Tries the
    /// catalogue image hash first, then an exact ID match, then an exact name
    /// match (adopting the live ID on a mapping that has none), and finally the
    /// catalogue name for the live ID.
    /// </summary>
    private TensMappingRule? FindTensMapping(int giftId, string giftName, string? giftHash = null)
    {
        // The collection is owned by the UI thread.
        var snapshot = _dispatcher.CheckAccess()
            ? TensMappings.ToList()
            : _dispatcher.Invoke(() => TensMappings.ToList());

        // A mapping saved with an image, found by that image.
        var hash = giftHash?.Trim().ToLowerInvariant() ?? string.Empty;
        // A mapping can only be found by hash if it has a GiftId, because the catalogue hash is
        // looked up by that id.
        if (hash.Length > 0)
        {
            var byHash = snapshot.FirstOrDefault(x =>
                x.IsEnabled
                && x.GiftId > 0
                && string.Equals(ResolveCatalogHash(x.GiftId)?.Trim(), hash, StringComparison.OrdinalIgnoreCase));
            if (byHash is not null)
                return byHash;
        }

        // Each step returns the first enabled match in list order, so earlier steps always win
        // over later ones.
        if (giftId > 0)
        {
            var exact = snapshot.FirstOrDefault(x => x.IsEnabled && x.GiftId == giftId);
            if (exact is not null)
                return exact;
        }

        // A mapping with a different, non-zero GiftId is never matched by name. This step only
        // matches mappings with no id or the same id.
        var byName = snapshot.FirstOrDefault(x =>
            x.IsEnabled
            && (x.GiftId == 0 || x.GiftId == giftId)
            && x.GiftName.Equals(giftName, StringComparison.OrdinalIgnoreCase));
        if (byName is not null)
        {
            // The live id is written onto the mapping, so the next gift of this kind is found by
            // the exact-id step.
            if (giftId > 0 && byName.GiftId == 0)
                byName.GiftId = giftId;
            return byName;
        }

        if (giftId > 0)
        {
            var catalogName = ResolveCatalogName(giftId);
            if (catalogName is not null)
            {
                var stale = snapshot.FirstOrDefault(x =>
                    x.IsEnabled && x.GiftId == 0 && x.GiftName.Equals(catalogName, StringComparison.OrdinalIgnoreCase));
                if (stale is not null)
                {
                    // The mapping adopts the live id here too, so later lookups no longer depend
                    // on the catalogue name.
                    stale.GiftId = giftId;
                    return stale;
                }
            }
        }
        return null;
    }

    private int TensCapFor(JumperProgram program) => program switch
    {
        JumperProgram.Combination => TensMaxCombination,
        JumperProgram.Tapping     => TensMaxTapping,
        JumperProgram.Acupuncture => TensMaxAcupuncture,
        JumperProgram.Scraping    => TensMaxScraping,
        JumperProgram.Massage     => TensMaxMassage,
        _                         => 0,
    };

    /// <summary>
    /// The armed flag and limits come from the fields directly, without going through the property
    /// setters.
    /// </summary>
    private TensSafetyLimits BuildTensLimits() => new()
    {
        // Armed only while the TENS is both enabled and armed.
        Armed = _tensArmed && _tensEnabled,
        MaxIntensityByProgram =
        [
            TensMaxCombination,
            TensMaxTapping,
            TensMaxAcupuncture,
            TensMaxScraping,
            TensMaxMassage,
        ],
        MaxActivationSeconds = TensMaxActivationSeconds,
    };

    /// <summary>
    /// Runs on whatever thread the service reports on — record the electrode
    /// verdict and refresh.
    /// </summary>
    private void OnTensStatusChanged(JumperStatus status)
    {
        // The verdict is stamped here, the only place a status arrives.
        if (status.State == JumperState.ElectrodeDetached)
        {
            _tensLastElectrodeVerdict = false;
            _tensLastElectrodeVerdictAt = DateTime.Now;
        }
        else if (status.State == JumperState.Running && status.Intensity > 0)
        {
            // The unit reporting the programme running at a level counts as
            // the electrodes being attached.
            _tensLastElectrodeVerdict = true;
            _tensLastElectrodeVerdictAt = DateTime.Now;
        }
        // Other states, and Running at intensity 0, leave the last verdict as it was, while the
        // bindings are still refreshed.
        RefreshTensRuntimeBindings();
    }

    /// <summary>
    /// True while the TENS is still armed although the link is down.
    /// </summary>
    public bool TensArmHeldThroughDrop => _tensArmed && !TensIsConnected;

    private void OnTensConnectionChanged(bool connected)
    {
        // BeginInvoke queues the work on the UI thread and returns at once, so the service thread
        // that reports the change is never held up.
        _dispatcher.BeginInvoke(() =>
        {
            if (connected)
            {
                // The link is back inside the grace — stand the grace clock down.
                if (_tensArmGraceUntilUtc != default)
                {
                    // default means no grace period is running.
                    _tensArmGraceUntilUtc = default;
                    if (_tensArmed)
                        StatusMessage = "TENS link is back — still ARMED. The device was stopped on reconnect.";
                }
                AutoArmTens("Link restored");
            }
            else if (_tensArmed)
            {
                // Queued work is cancelled on every drop while armed, including one that stays
                // armed through the grace.
                _tensEngine?.CancelAll();

                // A drop with automatic reconnection pending is NOT a disarm:
                // stay armed for the grace while the reconnect runs.
                if (_tens.IsReconnecting)
                {
                    // EnforceTensArmGrace disarms once this deadline has passed with the link
                    // still down.
                    _tensArmGraceUntilUtc = DateTime.UtcNow + TensArmGrace;
                    StatusMessage = $"TENS link dropped — reconnecting. Staying ARMED for {TensArmGrace.TotalSeconds:0}s; " +
                                    "nothing can fire until it is back.";
                }
                else
                {
                    // The emergency latch is not set here, unlike an electrode detach, so
                    // AutoArmTens may arm again on reconnect.
                    _tensArmed = false;     // it cannot do anything while disconnected anyway
                    OnPropertyChanged(nameof(TensArmed));
                    OnPropertyChanged(nameof(TensArmedLabel));
                    StatusMessage = "TENS disconnected. It will arm itself again when it reconnects.";
                }
            }
            RefreshTensRuntimeBindings();
        });
    }

    /// <summary>
    /// The other half of <see cref="TensArmGrace"/>: if the link is still not
    /// back when the grace runs out, the loss was real and the TENS comes off.
    /// </summary>
    private void EnforceTensArmGrace()
    {
        // Returns when the TENS is not armed or no grace period is running.
        if (!_tensArmed || _tensArmGraceUntilUtc == default)
            return;
        // Waits while the link is back or the deadline has not yet passed; it acts only once the
        // grace has run out with no link.
        if (TensIsConnected || DateTime.UtcNow <= _tensArmGraceUntilUtc)
            return;

        _tensArmGraceUntilUtc = default;
        _tensArmed = false;
        _tensEngine?.CancelAll();
        OnPropertyChanged(nameof(TensArmed));
        OnPropertyChanged(nameof(TensArmedLabel));
        RefreshTensCommandStates();
        StatusMessage = $"TENS link has been down for over {TensArmGrace.TotalSeconds:0}s — DISARMED.";
        TensLog($"[TENS] Link still down after {TensArmGrace.TotalSeconds:0}s — DISARMED.");
    }

    /// <summary>
    /// The pads have peeled off. Stop, and require a deliberate re-arm — never
    /// resume just because contact returned.
    /// </summary>
    private void OnTensElectrodeDetached()
    {
        // The queue is cancelled at once on the calling thread. The UI changes below are queued
        // and may run later.
        _tensEngine?.CancelAll();
        _dispatcher.BeginInvoke(() =>
        {
            if (_tensArmed)
            {
                _tensArmed = false;   // don't quietly resume when contact comes back
                OnPropertyChanged(nameof(TensArmed));
                OnPropertyChanged(nameof(TensArmedLabel));
            }
            // Setting the latch blocks any automatic re-arm, so only a deliberate Re-arm brings
            // the TENS back.
            TensStoppedByEmergency = true;   // latch until a manual Re-arm too
            StatusMessage = "⚠ ELECTRODE DETACHED — TENS stopped. Reattach the pads, then press Re-arm.";
            RefreshTensRuntimeBindings();
        });
    }
}
