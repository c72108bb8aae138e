using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.Tens;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // --- SOUND ALERTS ---------------------------------------------------
    // A gift/follow/like/share may carry one sound file. It is played
    // locally through a WPF MediaPlayer; a missing file that came from
    // MyInstants is downloaded again.

    /// <summary>Alert sounds playing now, each with its live volume and the task that ends with it.</summary>
    private readonly List<(MediaPlayer Player, Func<int> Volume, TaskCompletionSource Done)> _alertPlayers = new();
    /// <summary>
    /// Created on the first alert and reused afterwards. It stops itself once nothing is playing.
    /// </summary>
    private DispatcherTimer? _alertVolumeTimer;

    /// <summary>Stops one alert player and forgets it.</summary>
    private void StopAlertPlayer((MediaPlayer Player, Func<int> Volume, TaskCompletionSource Done) entry)
    {
        // Removed from the list before Stop/Close, so a player that throws while closing is still
        // forgotten.
        _alertPlayers.Remove(entry);
        try { entry.Player.Stop(); entry.Player.Close(); } catch { }
    }

    /// <summary>Forgets every alert whose sound has finished.</summary>
    private void PruneAlertPlayers()
    {
        // ToList takes a snapshot, because StopAlertPlayer removes entries from the list being
        // walked.
        foreach (var entry in _alertPlayers.Where(e => e.Done.Task.IsCompleted).ToList())
            StopAlertPlayer(entry);
    }

    /// <summary>
    /// The sound file to play for this rule, or null. A file that was
    /// downloaded from MyInstants is fetched again if it has gone missing.
    /// </summary>
    private async Task<string> EnsureSoundFileAsync(SoundAlertRule rule)
    {
        // An existing file is always used as it is. Only a missing file leads to a download
        // attempt.
        if (File.Exists(rule.SoundPath)) return rule.SoundPath;

        if (MyInstantsClient.IsMyInstantsMedia(rule.SourceUrl))
        {
            try
            {
                var downloaded = await _myInstants.DownloadAsync(rule.SourceUrl, SoundsFolder).ConfigureAwait(false);
                // SoundPath is updated on the UI thread without waiting for it. The downloaded
                // path is returned straight away, so this play does not depend on the update.
                _dispatcher.BeginInvoke(new Func<string>(() => rule.SoundPath = downloaded));
                DebugLog($"[Sounds] '{rule.SoundName}' was missing on this PC — downloaded it again.");
                return downloaded;
            }
            catch (Exception ex)
            {
                DebugLog($"[Sounds] '{rule.SoundName}' is missing and couldn't be downloaded again: {ex.Message}");
                // Null tells the caller to skip this alert. A failed download is logged here
                // rather than rethrown.
                return null;
            }
        }

        DebugLog($"[Sounds] '{rule.SoundName}' is missing ({rule.SoundPath}) — upload it again on the Sounds page.");
        return null;
    }

    /// <summary>
    /// Plays one alert and returns a task that completes when playback ends.
    /// <paramref name="volume"/> is re-read continuously while it plays (see
    /// StartAlertVolumeTimer).
    /// </summary>
    private Task PlayAlertAsync(string path, Func<int> volume, string label)
    {
        // RunContinuationsAsynchronously keeps whatever awaits this task from running inline
        // inside the MediaEnded handler or inside StopAllSoundAlerts' loop.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        MediaPlayer player;
        try
        {
            // The 0–100 volume is clamped, then scaled to MediaPlayer's 0.0–1.0: 75 becomes 0.75,
            // and 150 becomes 1.0.
            player = new MediaPlayer { Volume = Math.Clamp(volume(), 0, 100) / 100.0 };
        }
        catch (Exception ex)
        {
            DebugLog($"[Sounds] could not play {label}: {ex.Message}");
            // Every failure path still completes the task, so anything waiting on it moves on
            // instead of hanging.
            done.TrySetResult();
            return done.Task;
        }

        // Registered in _alertPlayers BEFORE playback starts so the volume
        // timer and "Stop all sounds" can see it even if MediaOpened is slow.
        var entry = (player, volume, done);
        player.MediaOpened += (_, _) => { };
        // The captured tuple equals the registered entry element by element, so StopAlertPlayer
        // removes exactly this player.
        player.MediaEnded += (_, _) => { StopAlertPlayer(entry); done.TrySetResult(); };
        player.MediaFailed += (_, ev) =>
        {
            DebugLog($"[Sounds] '{label}' failed to play: {ev.ErrorException?.Message}");
            StopAlertPlayer(entry);
            done.TrySetResult();
        };
        _alertPlayers.Add(entry);

        try
        {
            // GetFullPath resolves a relative path against the current directory, because the Uri
            // must be absolute.
            player.Open(new Uri(Path.GetFullPath(path), UriKind.Absolute));
            player.Play();
        }
        catch (Exception ex)
        {
            DebugLog($"[Sounds] could not play {label}: {ex.Message}");
            // Takes back the registration made above, so a player that never started does not
            // linger in the list.
            StopAlertPlayer(entry);
            done.TrySetResult();
            return done.Task;
        }

        // A file with no readable duration (some MP3s) will never fire
        // MediaEnded - give it a hard ceiling so per-event mode never stalls.
        var cap = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromMinutes(2)
        };
        cap.Tick += (_, _) =>
        {
            cap.Stop();
            DebugLog($"[Sounds] '{label}' never reported the end of the file - cutting it off");
            StopAlertPlayer(entry);
            done.TrySetResult();
        };
        cap.Start();
        // Runs however the sound ends (natural end, failure, the cap, or stop-all). It hops back
        // to the dispatcher because the cap timer and the list belong to the UI thread.
        _ = done.Task.ContinueWith(_ => _dispatcher.BeginInvoke(new Action(() =>
        {
            cap.Stop();
            PruneAlertPlayers();
        })), TaskScheduler.Default);

        // Start (or keep alive) the timer that re-reads every playing alert's
        // volume about 5x/sec, so dragging a slider mid-sound actually takes
        // effect immediately instead of only applying to the NEXT sound.
        StartAlertVolumeTimer();

        return done.Task;
    }

    /// <summary>
    /// Re-reads the live volume for every alert that is currently playing
    /// and applies it, so moving a slider takes effect on a sound that is
    /// already mid-play, not just the next one. Ticks only while alerts or
    /// the preview are actually playing.
    /// </summary>
    private void StartAlertVolumeTimer()
    {
        // An existing timer is restarted rather than rebuilt, so its Tick handler is never
        // attached twice.
        if (_alertVolumeTimer != null) { _alertVolumeTimer.Start(); return; }
        _alertVolumeTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _alertVolumeTimer.Tick += (_, _) =>
        {
            // Snapshot, because a MediaEnded or MediaFailed handler may remove entries while this
            // tick is running.
            foreach (var entry in _alertPlayers.ToList())
            {
                var (player, volume, _) = entry;
                double target;
                try { target = Math.Clamp(volume(), 0, 100) / 100.0; }
                catch { continue; } // never let a bad volume func kill the timer
                // Compare with a small threshold so float rounding against the
                // slider's own value can't keep resetting the player every
                // single tick for no reason.
                if (Math.Abs(player.Volume - target) > 0.001)
                    player.Volume = target;
            }
            // Keep the preview player in step with the master volume too.
            var preview = _previewPlayer;
            // The preview follows the master volume, not a per-rule volume.
            if (preview != null && Math.Abs(preview.Volume - SoundAlertsMasterVolume / 100.0) > 0.001)
                preview.Volume = SoundAlertsMasterVolume / 100.0;

            // No alerts left playing and no preview going - nothing to track,
            // so stop ticking until one starts again.
            if (_alertPlayers.Count == 0 && _previewPlayer == null)
                _alertVolumeTimer.Stop();
        };
        _alertVolumeTimer.Start();
    }

    /// <summary>
    /// Stops the gift-sound preview AND every alert sound that is playing
    /// right now. Bumping the generation counter tells any running alert
    /// loop that it has been cancelled.
    /// </summary>
    private void StopAllSoundAlerts()
    {
        StopPreview("StopAllSoundAlerts");

        // Each done task is completed here, so loops awaiting a sound end now rather than at the
        // 2-minute cap.
        foreach (var entry in _alertPlayers.ToList())
        {
            var (p, _, done) = entry;
            try { p.Stop(); p.Close(); } catch { }
            done.TrySetResult();
        }
        // Cleared after the loop because the loop walks a snapshot.
        _alertPlayers.Clear();

        Interlocked.Increment(ref _soundAlertGeneration);
        StatusMessage = "🔊 Sounds stopped.";
    }

    private void ApplySoundSettings(SettingsModel settings)
    {
        // The selection is cleared first, so nothing keeps pointing at a rule that is about to be
        // removed.
        SelectedSoundAlert = null;
        SoundAlerts.Clear();
        // A missing list is treated as empty, and null entries are dropped.
        foreach (var r in settings.SoundAlerts ?? new List<SoundAlertRule>())
            if (r != null) SoundAlerts.Add(r);

        // Backing fields are written directly to bypass the property setters. Change notifications
        // are raised once, afterwards.
        _soundAlertsEnabled = settings.SoundAlertsEnabled;
        _soundAlertsSimultaneous = settings.SoundAlertsSimultaneous;
        // Clamped so hand-edited settings load within range: a queue of 0–500 and a volume of
        // 0–100.
        _soundAlertsMaxQueue = Math.Clamp(settings.SoundAlertsMaxQueue, 0, 500);
        _soundAlertsMasterVolume = Math.Clamp(settings.SoundAlertsMasterVolume, 0, 100);
        _selectedSoundRegion = DefaultSoundRegion(settings.SoundBrowseRegion);

        OnPropertyChanged(nameof(SelectedSoundRegion));
        OnPropertyChanged(nameof(SoundAlertsEnabled));
        OnPropertyChanged(nameof(SoundAlertsSimultaneous));
        OnPropertyChanged(nameof(SoundAlertsMaxQueue));
        OnPropertyChanged(nameof(SoundAlertsMasterVolume));
    }

    private void CollectSoundSettings()
    {
        _settings.SoundAlerts = SoundAlerts.ToList();
        _settings.SoundAlertsEnabled = _soundAlertsEnabled;
        _settings.SoundAlertsSimultaneous = _soundAlertsSimultaneous;
        _settings.SoundAlertsMaxQueue = _soundAlertsMaxQueue;
        _settings.SoundAlertsMasterVolume = _soundAlertsMasterVolume;
        // Saved as null when no region is selected.
        _settings.SoundBrowseRegion = _selectedSoundRegion?.Code;
    }

    // --- TENS ENGINE ----------------------------------------------------

    /// <summary>True while the saved settings are being put into the properties — no save is started then.</summary>
    private bool _isApplyingSettings;

    private readonly JumperController _tens = new();
    /// <summary>
    /// Guards InitializeTens so its event handlers, collection hooks and timer are only set up
    /// once.
    /// </summary>
    private bool _tensInitialised;
    private bool _tensBusy;
    private DispatcherTimer? _tensUiTick;
    private bool _tensEnabled;
    private bool _tensUseSimulator;
    private string _tensDeviceAddress = string.Empty;
    private string _tensDeviceNameFilter = string.Empty;
    private bool _tensAutoConnect;
    private int _tensMaxCombination;
    private int _tensMaxTapping;
    private int _tensMaxAcupuncture;
    private int _tensMaxScraping;
    private int _tensMaxMassage;
    /// <summary>
    /// The default of 20 lies inside the setter's 1–120 range.
    /// </summary>
    private double _tensMaxActivationSeconds = 20;
    private int _tensGlobalCooldownSeconds;
    private bool _tensKeepAwakeEnabled;
    /// <summary>
    /// The default of 60 lies inside the setter's 5–600 range.
    /// </summary>
    private int _tensKeepAwakeSeconds = 60;
    private string _tensKeepAwakeMode = TensKeepAwakeModeSelect;
    private bool _tensLogEveryFrame;
    private bool _tensSweepConfirmed;
    private string _tensRawCommand = string.Empty;
    private bool _tensStoppedByEmergency;
    private DateTime _tensLastElectrodeVerdictAt;
    private string _tensActivityText = "Idle";
    private TensDeviceInfo? _selectedTensDevice;

    /// <summary>The keep-awake pings that ask the unit for its version or its status instead.</summary>
    private const string TensKeepAwakeVersion = "Version query";
    private const string TensKeepAwakeStatus = "Status query";

    /// <summary>The TENS page's log, newest first.</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> TensLogItems { get; } = new();

    /// <summary>Saves the settings when the list changes or any item in it is edited.</summary>
    private void WireMappingAutoSave<T>(System.Collections.ObjectModel.ObservableCollection<T> items) where T : INotifyPropertyChanged
    {
        void OnItemChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!_isApplyingSettings) SaveSettingsDebounced();
        }

        // Items already in the list are hooked here. Later arrivals are hooked in
        // CollectionChanged.
        foreach (var item in items) item.PropertyChanged += OnItemChanged;
        items.CollectionChanged += (_, e) =>
        {
            if (e.OldItems != null)
                foreach (T item in e.OldItems) item.PropertyChanged -= OnItemChanged;
            if (e.NewItems != null)
                foreach (T item in e.NewItems)
                {
                    // Unhooking first leaves exactly one handler on an item that is added again or
                    // moved, since a move reports the item in both OldItems and NewItems.
                    item.PropertyChanged -= OnItemChanged;
                    item.PropertyChanged += OnItemChanged;
                }
            // Any add, remove, move or replace saves, unless settings are being applied.
            if (!_isApplyingSettings) SaveSettingsDebounced();
        };
    }

    public RelayCommand TensScanCommand { get; private set; } = null!;
    public RelayCommand TensUseSelectedDeviceCommand { get; private set; } = null!;
    public RelayCommand TensConnectCommand { get; private set; } = null!;
    public RelayCommand TensDisconnectCommand { get; private set; } = null!;
    public RelayCommand TensReArmCommand { get; private set; } = null!;
    public RelayCommand TensStopCommand { get; private set; } = null!;
    public RelayCommand TensIntensityUpCommand { get; private set; } = null!;
    public RelayCommand TensIntensityDownCommand { get; private set; } = null!;
    public RelayCommand TensEmergencyStopCommand { get; private set; } = null!;
    public RelayCommand<string?> TensStartProgramCommand { get; private set; } = null!;
    public RelayCommand TensAddPresetCommand { get; private set; } = null!;
    public RelayCommand TensRestoreDefaultPresetsCommand { get; private set; } = null!;
    public RelayCommand<TensPreset?> TensDeletePresetCommand { get; private set; } = null!;
    public RelayCommand<TensPreset?> TensTestPresetCommand { get; private set; } = null!;
    public RelayCommand TensAddMappingCommand { get; private set; } = null!;
    public RelayCommand TensDeleteSelectedMappingCommand { get; private set; } = null!;
    public RelayCommand<TensMappingRule?> TensDeleteMappingCommand { get; private set; } = null!;
    public RelayCommand<TensMappingRule?> TensTestMappingCommand { get; private set; } = null!;
    public RelayCommand TensSimDetachCommand { get; private set; } = null!;
    public RelayCommand TensSimReattachCommand { get; private set; } = null!;
    public RelayCommand TensSimDropLinkCommand { get; private set; } = null!;
    public RelayCommand TensClearLogCommand { get; private set; } = null!;
    public RelayCommand TensOpenLogFolderCommand { get; private set; } = null!;
    public RelayCommand TensPairCommand { get; private set; } = null!;
    public RelayCommand TensProbeCommand { get; private set; } = null!;
    public RelayCommand TensSweepCommand { get; private set; } = null!;
    public RelayCommand TensSendRawCommand { get; private set; } = null!;
    public RelayCommand TensCopyLogCommand { get; private set; } = null!;

    private void InitializeTens()
    {
        if (_tensInitialised) return;
        _tensInitialised = true;

        _tensEngine = new TensPresetEngine(_tens, BuildTensLimits, TensLog);
        _tensEngine.ActiveChanged += OnTensActiveChanged;
        _tens.Log += TensLog;
        _tens.StatusChanged += OnTensStatusChanged;
        _tens.ConnectionChanged += OnTensConnectionChanged;
        _tens.ElectrodeDetached += OnTensElectrodeDetached;

        WireMappingAutoSave(TensPresets);
        WireMappingAutoSave(TensMappings);

        TensPresets.CollectionChanged += OnTensPresetsChanged;
        TensMappings.CollectionChanged += OnTensMappingsChanged;

        // Fire-and-forget: each command discards its task, and the async methods report their own
        // results.
        TensScanCommand = new RelayCommand(() => { _ = ScanForTensDevicesAsync(); }, () => !_tensBusy);
        // Disabled until a device is highlighted in the scan list below.
        TensUseSelectedDeviceCommand = new RelayCommand(UseSelectedTensDevice, () => SelectedTensDevice != null);
        TensConnectCommand = new RelayCommand(() => { _ = ConnectTensAsync(); }, () => !_tensBusy && !TensIsConnected);
        TensDisconnectCommand = new RelayCommand(() => { _ = DisconnectTensAsync(); }, () => TensIsConnected);
        TensReArmCommand = new RelayCommand(ReArmTens, () => TensCanReArm);
        // STOP and the intensity buttons read the device's BLUETOOTH link
        // (_tens.IsConnected); they do not wait for the first status frame.
        TensStopCommand = new RelayCommand(() => { _ = ManualTensStopAsync(); }, () => TensIsConnected);
        TensIntensityUpCommand = new RelayCommand(() => { _ = ManualTensStepAsync(true); }, () => TensIsConnected);
        TensIntensityDownCommand = new RelayCommand(() => { _ = ManualTensStepAsync(false); }, () => TensIsConnected);
        // No CanExecute is given, so the emergency stop is never greyed out.
        TensEmergencyStopCommand = new RelayCommand(TensEmergencyStop);
        // Per-program test button on the manual-control slider list.
        TensStartProgramCommand = new RelayCommand<string?>(name => { _ = ManualTensStartAsync(name); });
        TensAddPresetCommand = new RelayCommand(AddTensPreset);
        TensRestoreDefaultPresetsCommand = new RelayCommand(() => SeedDefaultTensPresets(true));
        TensDeletePresetCommand = new RelayCommand<TensPreset?>(DeleteTensPreset);
        TensTestPresetCommand = new RelayCommand<TensPreset?>(TestTensPreset);
        TensAddMappingCommand = new RelayCommand(AddTensMapping);
        // The Delete button sits next to the mapping dropdown itself, so it
        // always refers to the mapping picked THERE - but only once a mapping
        // is actually picked; with no selection it stays greyed out.
        TensDeleteSelectedMappingCommand = new RelayCommand(
            () => DeleteTensMapping(SelectedTensMapping),
            () => SelectedTensMapping != null);
        TensDeleteMappingCommand = new RelayCommand<TensMappingRule?>(DeleteTensMapping);
        TensTestMappingCommand = new RelayCommand<TensMappingRule?>(TestTensMapping);
        TensSimDetachCommand = new RelayCommand(() => _tens.Simulator?.SimulateElectrodeDetach(), () => TensIsSimulator);
        TensSimReattachCommand = new RelayCommand(() => _tens.Simulator?.SimulateElectrodeReattach(), () => TensIsSimulator);
        TensSimDropLinkCommand = new RelayCommand(() => _tens.Simulator?.SimulateLinkDrop(), () => TensIsSimulator);
        TensClearLogCommand = new RelayCommand(() => _dispatcher.Invoke(() => TensLogItems.Clear()));
        InitializeMegaUltraRage();
        TensOpenLogFolderCommand = new RelayCommand(OpenTensLogFolder);
        TensPairCommand = new RelayCommand(() => { _ = PairTensAsync(); }, () => !_tensBusy);
        TensProbeCommand = new RelayCommand(() => { _ = ProbeTensAsync(); }, () => !_tensBusy);
        TensSweepCommand = new RelayCommand(() => { _ = SweepTensAsync(); }, () => !_tensBusy && TensIsConnected && _tensSweepConfirmed);
        TensSendRawCommand = new RelayCommand(() => { _ = SendTensRawAsync(); }, () => TensIsConnected);
        TensCopyLogCommand = new RelayCommand(CopyTensLog);

        // Ticks once a second at Background priority, whether or not a device is connected.
        _tensUiTick = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _tensUiTick.Tick += (_, _) =>
        {
            // EnforceTensArmGrace runs before the link check, so it still runs while disconnected.
            if (!_tensEnabled) return;
            EnforceTensArmGrace();
            // Running out the clock is not a state change, so refresh what
            // the clock shows without waiting for a device frame.
            if (!_tens.IsConnected && !_tens.IsReconnecting) return;
            RefreshTensRuntimeBindings();
        };
        _tensUiTick.Start();
    }

    public bool TensEnabled
    {
        get => _tensEnabled;
        set
        {
            // All the side effects below happen only on a real change.
            if (!SetField(ref _tensEnabled, value)) return;
            OnPropertyChanged(nameof(TensCanArm));
            OnPropertyChanged(nameof(TensCanReArm));
            if (!value)
            {
                // Turning the feature off stops the device and clears the
                // queue, even if it was busy mid-program.
                TensArmed = false;
                DebugLog("[TENS] Feature switched OFF — disarmed and stopped.");
            }
            RefreshTensCommandStates();
            if (!_isApplyingSettings) SaveSettingsDebounced();
            QueueBattleHello();
        }
    }

    public bool TensUseSimulator
    {
        get => _tensUseSimulator;
        set
        {
            if (!SetField(ref _tensUseSimulator, value)) return;
            OnPropertyChanged(nameof(TensModeLabel));
            // Only an open link is dropped. The new mode takes effect on the next connect.
            if (TensIsConnected)
            {
                DebugLog("[TENS] Device mode changed — disconnecting so the new transport is used.");
                _ = DisconnectTensAsync();
            }
            if (!_isApplyingSettings) SaveSettingsDebounced();
        }
    }

    public string TensDeviceAddress
    {
        // Whatever is typed here is normalised into the canonical 12-hex-digit
        // form. An unparsable value is stored as typed (trimmed).
        get => _tensDeviceAddress;
        set
        {
            var typed = value ?? string.Empty;
            var canonical = TensDeviceInfo.NormalizeAddress(typed);
            // The canonical form is stored only when it has all 12 digits. Anything else is kept
            // trimmed, and null becomes empty.
            var stored = canonical.Length == 12 ? canonical : typed.Trim();
            if (!SetField(ref _tensDeviceAddress, stored)) return;
            OnPropertyChanged(nameof(TensDeviceAddressDisplay));
            OnPropertyChanged(nameof(TensDeviceAddressIsValid));
            if (!_isApplyingSettings) SaveSettingsDebounced();
        }
    }

    /// <summary>The saved address in its formatted form, or a
    /// placeholder when nothing is saved yet.</summary>
    public string TensDeviceAddressDisplay
    {
        get
        {
            var canonical = TensDeviceInfo.NormalizeAddress(_tensDeviceAddress);
            return canonical.Length == 12
                ? TensDeviceInfo.FormatAddress(canonical)
                : "not set — Scan, pick your unit, then \"Use this device\"";
        }
    }

    public bool TensDeviceAddressIsValid => TensDeviceInfo.NormalizeAddress(_tensDeviceAddress).Length == 12;

    public string TensDeviceNameFilter
    {
        get => _tensDeviceNameFilter;
        set { if (!SetField(ref _tensDeviceNameFilter, value ?? string.Empty)) return; if (!_isApplyingSettings) SaveSettingsDebounced(); }
    }

    public bool TensAutoConnect
    {
        get => _tensAutoConnect;
        set { if (!SetField(ref _tensAutoConnect, value)) return; if (!_isApplyingSettings) SaveSettingsDebounced(); }
    }

    public int TensMaxCombination { get => _tensMaxCombination; set => SetTensCap(ref _tensMaxCombination, value); }
    public int TensMaxTapping { get => _tensMaxTapping; set => SetTensCap(ref _tensMaxTapping, value); }
    public int TensMaxAcupuncture { get => _tensMaxAcupuncture; set => SetTensCap(ref _tensMaxAcupuncture, value); }
    public int TensMaxScraping { get => _tensMaxScraping; set => SetTensCap(ref _tensMaxScraping, value); }
    public int TensMaxMassage { get => _tensMaxMassage; set => SetTensCap(ref _tensMaxMassage, value); }

    private void SetTensCap(ref int field, int value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Caps are 0–15, the same scale as the "/ 15" intensity readout: 20 is stored as 15, and
        // -3 as 0. An input that clamps to the current value raises no notification and causes no
        // save.
        var clamped = Math.Clamp(value, 0, 15);
        if (Equals(field, clamped)) return;
        field = clamped;
        OnPropertyChanged(propertyName);
        if (!_isApplyingSettings) SaveSettingsDebounced();
    }

    public double TensMaxActivationSeconds
    {
        get => _tensMaxActivationSeconds;
        set
        {
            // Clamped to 1–120 s: 0.5 becomes 1, and 300 becomes 120.
            if (!SetField(ref _tensMaxActivationSeconds, Math.Clamp(value, 1, 120))) return;
            if (!_isApplyingSettings) SaveSettingsDebounced();
        }
    }

    public int TensGlobalCooldownSeconds
    {
        get => _tensGlobalCooldownSeconds;
        set
        {
            // Negative values become 0. There is no upper bound.
            if (!SetField(ref _tensGlobalCooldownSeconds, Math.Max(0, value))) return;
            if (!_isApplyingSettings) SaveSettingsDebounced();
        }
    }

    public bool TensKeepAwakeEnabled
    {
        get => _tensKeepAwakeEnabled;
        set
        {
            if (!SetField(ref _tensKeepAwakeEnabled, value)) return;
            _tens.KeepAwakeEnabled = value;
            if (value) TensLog($"[TENS] Keep-awake ON — sending a mode-select ping every {_tensKeepAwakeSeconds}s while idle.");
            else TensLog("[TENS] Keep-awake OFF.");
            if (!_isApplyingSettings) SaveSettingsDebounced();
        }
    }

    public int TensKeepAwakeSeconds
    {
        get => _tensKeepAwakeSeconds;
        set
        {
            if (!SetField(ref _tensKeepAwakeSeconds, Math.Clamp(value, 5, 600))) return;
            // The clamped value is pushed to the controller, not the raw input.
            _tens.KeepAwakeSeconds = _tensKeepAwakeSeconds;
            if (!_isApplyingSettings) SaveSettingsDebounced();
        }
    }

    /// <summary>Confirmation that gates the Sweep test.</summary>
    public bool TensSweepConfirmed
    {
        get => _tensSweepConfirmed;
        set { if (SetField(ref _tensSweepConfirmed, value)) RefreshTensCommandStates(); }
    }

    /// <summary>Which zero-argument query to use as the keep-awake ping.</summary>
    public string TensKeepAwakeMode
    {
        get => _tensKeepAwakeMode;
        set
        {
            // Null is ignored and leaves the current mode unchanged.
            if (value == null) return;
            if (!SetField(ref _tensKeepAwakeMode, value)) return;
            // Only the two named query modes set a command. Every other value hands the controller
            // an empty string.
            _tens.KeepAwakeCommand = value == TensKeepAwakeVersion ? "esV00"
                : value == TensKeepAwakeStatus ? "esH00"
                : string.Empty;
            TensLog($"[TENS] Keep-awake ping set to: {value}");
            if (!_isApplyingSettings) SaveSettingsDebounced();
        }
    }

    /// <summary>Debug: log every frame the device sends, not only state
    /// changes. Persisted.</summary>
    public bool TensLogEveryFrame
    {
        get => _tensLogEveryFrame;
        set
        {
            if (!SetField(ref _tensLogEveryFrame, value)) return;
            _tens.LogEveryFrame = value;
            TensLog(value
                ? "[TENS] Verbose frame logging ON — every frame from the device will be logged."
                : "[TENS] Verbose frame logging OFF.");
            if (!_isApplyingSettings) SaveSettingsDebounced();
        }
    }

    /// <summary>Hardware/software version the device reported.</summary>
    public string TensVersionText =>
        string.IsNullOrEmpty(_tens.DeviceSoftwareVersion) ? "—"
            : $"hw {_tens.DeviceHardwareVersion} / fw {_tens.DeviceSoftwareVersion}";

    /// <summary>The command box on the TENS page. Not persisted.</summary>
    public string TensRawCommand
    {
        get => _tensRawCommand;
        // Not saved, and pushed nowhere until a send.
        set => SetField(ref _tensRawCommand, value ?? string.Empty);
    }

    public bool TensArmed
    {
        get => _tensArmed;
        set
        {
            // Arming is granted only while the feature is on and a device is connected. Otherwise
            // a request to arm stores false.
            var granted = value && TensEnabled && TensIsConnected;
            if (value && !granted) DebugLog("[TENS] Cannot arm — the feature is off or no device is connected.");
            // When the stored value is already false, nothing runs, so repeated disarms send no
            // extra stop.
            if (!SetField(ref _tensArmed, granted)) return;
            OnPropertyChanged(nameof(TensArmedLabel));
            if (granted)
            {
                DebugLog("[TENS] ARMED — gift-triggered presets can now drive the device.");
                StatusMessage = "⚡ TENS ARMED";
            }
            else
            {
                _tensEngine?.CancelAll();
                // CancellationToken.None keeps the stop from being cancelled. It is not awaited.
                _ = _tens.StopAsync(CancellationToken.None);
                DebugLog("[TENS] DISARMED — queue cleared and the device stopped.");
            }
            RefreshTensCommandStates();
        }
    }

    public string TensArmedLabel
    {
        get
        {
            // The emergency latch takes priority over the connection state in the disarmed label.
            if (!TensArmed) return TensStoppedByEmergency ? "STOPPED" : TensIsConnected ? "NOT READY" : "NOT CONNECTED";
            return TensIsConnected ? "ARMED" : "ARMED — LINK DOWN";
        }
    }

    /// <summary>Latched by the emergency stop: connection alone no longer
    /// arms. Cleared only by pressing Re-arm.</summary>
    public bool TensStoppedByEmergency
    {
        get => _tensStoppedByEmergency;
        private set
        {
            if (!SetField(ref _tensStoppedByEmergency, value)) return;
            OnPropertyChanged(nameof(TensArmedLabel));
            OnPropertyChanged(nameof(TensCanReArm));
            RefreshTensCommandStates();
        }
    }

    /// <summary>Re-arm is offered only when it would be allowed to do
    /// something: the latch is set, the feature is on, the link is up.</summary>
    public bool TensCanReArm => TensStoppedByEmergency && TensEnabled && TensIsConnected && CanTens;

    private void AutoArmTens(string why)
    {
        if (!CanTens || !TensEnabled || !TensIsConnected) return;
        // An emergency stop is operator intent — it must survive a link
        // drop, a cold start and a reconnect.
        if (TensStoppedByEmergency)
        {
            StatusMessage = "TENS connected, but an emergency stop is still latched — press Re-arm when you're ready.";
            TensLog($"[TENS] {why} — NOT armed: an emergency stop is latched.");
            return;
        }
        // Already armed: returns without a duplicate log line.
        if (_tensArmed) return;
        TensArmed = true;
        TensLog($"[TENS] {why} — ARMED (connected means armed).");
    }

    /// <summary>The Re-arm button — the one deliberate way back after an
    /// emergency stop.</summary>
    private void ReArmTens()
    {
        if (!TensCanReArm) return;
        // The latch is cleared first, because AutoArmTens refuses while it is set.
        TensStoppedByEmergency = false;
        AutoArmTens("Re-armed by hand");
        StatusMessage = "⚡ TENS re-armed.";
    }

    public string TensModeLabel => TensUseSimulator ? "SIMULATOR (no hardware)" : "Real device";
    public bool TensIsConnected => _tens.IsConnected;
    public bool TensIsSimulator => _tens.IsConnected && _tens.IsSimulated;
    public bool TensCanArm => TensEnabled && TensIsConnected;

    public string TensDeviceLabel
    {
        get
        {
            if (!_tens.IsConnected)
                return _tens.IsReconnecting ? "Link dropped — reconnecting… (it will come back DISARMED)" : "Not connected";
            return _tens.DeviceLabel + (TensHasLiveStatus ? string.Empty : "  — connected but not replying");
        }
    }

    public bool TensHasLiveStatus => _tens.HasLiveStatus;
    // The status readouts show a placeholder as soon as there is no live
    // status, instead of freezing on the last state we were told.
    public string TensProgramText => !TensHasLiveStatus ? "—" : _tens.Status.ProgramName;
    public string TensIntensityText => !TensHasLiveStatus ? "—" : $"{_tens.Status.Intensity} / 15";
    public string TensRemainingText => !TensHasLiveStatus ? "--:--" : _tens.Status.RemainingDisplay;

    public string TensActivationRemainingText
    {
        get
        {
            var remaining = _tensEngine?.ActiveRemaining;
            if (remaining == null) return "—";
            var t = remaining.Value;
            // Under a minute, tenths are shown, so 42.34 s reads "42.3s". From a minute up it
            // reads m:ss, so 95 s reads "1:35".
            return t.TotalSeconds < 60
                ? $"{t.TotalSeconds:0.0}s"
                : $"{(int)t.TotalMinutes}:{t.Seconds:00}";
        }
    }

    public string TensStateText
    {
        get
        {
            if (_tens.IsConnected)
                return TensHasLiveStatus ? _tens.Status.StateDisplay : "No reply from device";
            return _tens.IsReconnecting ? "Reconnecting…" : "Disconnected";
        }
    }

    public string TensElectrodeText
    {
        get
        {
            if (!_tens.IsConnected || !TensHasLiveStatus) return "—";
            // A live detached state is checked before the remembered verdict. A null verdict reads
            // as unknown.
            if (_tens.Status.State == JumperState.ElectrodeDetached) return "DETACHED";
            if (_tens.Status.State == JumperState.Running) return "Attached";
            return _tensLastElectrodeVerdict switch
            {
                false => $"Was DETACHED at {_tensLastElectrodeVerdictAt:HH:mm:ss} — reattach, then start",
                true => $"Was attached at {_tensLastElectrodeVerdictAt:HH:mm:ss}",
                _ => "Unknown until you start it"
            };
        }
    }

    public bool TensElectrodeDetached
        => TensHasLiveStatus && _tens.Status.State == JumperState.ElectrodeDetached;

    /// <summary>
    /// Shown whenever the link is up, even without live status.
    /// </summary>
    public string TensBatteryText => !_tens.IsConnected ? "—" : _tens.Status.BatteryDisplay;
    public string TensUnknownBValue => string.IsNullOrEmpty(_tens.Status.UnknownBValue) ? "—" : _tens.Status.UnknownBValue!;

    public string TensActivityText
    {
        get => _tensActivityText;
        private set => SetField(ref _tensActivityText, value);
    }

    public TensDeviceInfo? SelectedTensDevice
    {
        get => _selectedTensDevice;
        // Re-evaluates "Use this device", which stays disabled while nothing is selected.
        set { if (SetField(ref _selectedTensDevice, value)) RefreshTensCommandStates(); }
    }
}
