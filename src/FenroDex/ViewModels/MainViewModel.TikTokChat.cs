/*
 * Wires the main view model's TENS housekeeping and its TikTok chat announcements to the services
 * behind them. TENS activity is written to the exposure ledger, log lines and activity text are
 * marshalled onto the UI thread, and settings are copied between SettingsModel and bound
 * properties in ApplyTensSettings and CollectTensSettings. On the TikTok side, rate and burst
 * settings are clamped and pushed into a TikTokChatPoster that is created lazily. Login, logout
 * and profile reset go through the shared TikTokSessionService and login window. Events reach
 * AnnounceToTikTok, which renders a rule template and then either folds the event into a burst
 * summary or queues it on the poster. InitializeTikTok must run before the login or busy state
 * changes, because those setters call RaiseCanExecuteChanged on commands that are null until it
 * builds them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>The keep-awake ping that re-sends the running programme's own mode-select frame (the default).</summary>
    private const string TensKeepAwakeModeSelect = "Mode select";

    /// <summary>What started the preset that is running now, for the activity line.</summary>
    private string _tensActiveTrigger = string.Empty;

    /// <summary>
    /// A null preset means nothing is running now. In that case the ledger entry and the crossfire
    /// note are skipped, but the trigger is still stored and the activity line is refreshed. The
    /// ledger gets the effective pass, not the requested one. For example, a target of 40 with a
    /// programme cap of 25 is recorded as 25, and a 30 s duration with a 20 s activation limit is
    /// recorded as 20.
    /// </summary>
    private void OnTensActiveChanged(TensPreset? preset, string trigger)
    {
        // Exposure ledger — every TENS pass is recorded with its intensity
        // and duration, alongside everything else the ledger counts.
        if (preset is not null)
            _exposureLedger.Record("tens", ExposureKind.Tens, Math.Min(preset.TargetIntensity, TensCapFor(preset.Program)),
                Math.Min(preset.DurationSeconds, TensMaxActivationSeconds), Environment.TickCount64);
        // Stored before the refresh because the queued UI update reads _tensActiveTrigger when it
        // runs. It does not read a copy taken now.
        _tensActiveTrigger = trigger;
        // Only queues a dispatcher job, so this handler returns without waiting for the UI.
        RefreshTensActivityText();
        if (preset is not null)
            NoteTensForCrossfire(preset, trigger);
    }

    /// <summary>
    /// Builds the activity line on the UI thread from the engine's state at dispatch time. Possible
    /// results are "Idle", "Idle · 3 queued", or "Running 'Name' (trigger) · 2 queued". The queued
    /// suffix appears only when the depth is above zero. A missing engine counts as idle with depth
    /// 0.
    /// </summary>
    private void RefreshTensActivityText()
    {
        _dispatcher.BeginInvoke(() =>
        {
            var active = _tensEngine?.Active;
            var depth = _tensEngine?.QueueDepth ?? 0;
            var depthSuffix = depth > 0 ? $" · {depth} queued" : string.Empty;
            TensActivityText = active is null
                ? (depth > 0 ? $"Idle{depthSuffix}" : "Idle")
                : $"Running '{active.Name}' ({_tensActiveTrigger}){depthSuffix}";
        });
    }

    /// <summary>
    /// The flag changes at once on the calling thread, while the command re-query is queued for the
    /// UI thread, where RaiseCanExecuteChanged belongs.
    /// </summary>
    private void SetTensBusy(bool busy)
    {
        _tensBusy = busy;
        _dispatcher.BeginInvoke(RefreshTensCommandStates);
    }

    /// <summary>
    /// Raises every live-status binding in one UI-thread batch, so callers on device or engine
    /// threads never touch bindings directly. It finishes by refreshing the command states.
    /// </summary>
    private void RefreshTensRuntimeBindings()
    {
        _dispatcher.BeginInvoke(() =>
        {
            OnPropertyChanged(nameof(TensIsConnected));
            OnPropertyChanged(nameof(TensIsSimulator));
            OnPropertyChanged(nameof(TensCanArm));
            OnPropertyChanged(nameof(TensCanReArm));
            OnPropertyChanged(nameof(TensDeviceLabel));
            OnPropertyChanged(nameof(TensProgramText));
            OnPropertyChanged(nameof(TensIntensityText));
            OnPropertyChanged(nameof(TensRemainingText));
            OnPropertyChanged(nameof(TensActivationRemainingText));
            OnPropertyChanged(nameof(TensStateText));
            OnPropertyChanged(nameof(TensElectrodeText));
            OnPropertyChanged(nameof(TensElectrodeDetached));
            OnPropertyChanged(nameof(TensHasLiveStatus));
            OnPropertyChanged(nameof(TensArmHeldThroughDrop));
            OnPropertyChanged(nameof(TensArmedLabel));
            OnPropertyChanged(nameof(TensUnknownBValue));
            OnPropertyChanged(nameof(TensBatteryText));
            OnPropertyChanged(nameof(TensVersionText));
            RefreshTensCommandStates();
        });
    }

    /// <summary>
    /// Each command is null-checked, so this can run before the commands are built without failing.
    /// Both callers in this file run it inside a dispatcher job.
    /// </summary>
    private void RefreshTensCommandStates()
    {
        TensScanCommand?.RaiseCanExecuteChanged();
        TensUseSelectedDeviceCommand?.RaiseCanExecuteChanged();
        TensConnectCommand?.RaiseCanExecuteChanged();
        TensDisconnectCommand?.RaiseCanExecuteChanged();
        TensReArmCommand?.RaiseCanExecuteChanged();
        TensStopCommand?.RaiseCanExecuteChanged();
        TensIntensityUpCommand?.RaiseCanExecuteChanged();
        TensIntensityDownCommand?.RaiseCanExecuteChanged();
        TensPairCommand?.RaiseCanExecuteChanged();
        TensProbeCommand?.RaiseCanExecuteChanged();
        TensSweepCommand?.RaiseCanExecuteChanged();
        TensSendRawCommand?.RaiseCanExecuteChanged();
        TensSimDetachCommand?.RaiseCanExecuteChanged();
        TensSimReattachCommand?.RaiseCanExecuteChanged();
        TensSimDropLinkCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Each message goes to the debug log unconditionally and also into the on-screen list, newest
    /// first.
    /// </summary>
    private void TensLog(string message)
    {
        _debugLog.LogAlways(message);
        // The same line the trace gets, stamped, so the TENS tab reads like
        // a trace of its own.
        var line = $"{DateTime.Now:HH:mm:ss}  {message}";
        _dispatcher.BeginInvoke(() =>
        {
            TensLogItems.Insert(0, line);
            // Caps the on-screen list at 200 lines. The 201st insert pushes the oldest line off
            // the bottom, so the file log, not this list, holds the full history.
            while (TensLogItems.Count > 200)
            {
                TensLogItems.RemoveAt(TensLogItems.Count - 1);
            }
        });
    }

    /// <summary>Opens the logs folder in Explorer.</summary>
    private void OpenTensLogFolder()
    {
        try
        {
            // The folder is created first so the shell open still works on a run that has not
            // written a log file yet.
            var folder = DebugLogService.GetLogFolder();
            Directory.CreateDirectory(folder);
            // UseShellExecute lets Windows open the folder path in its file manager rather than
            // trying to run it as a program.
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            StatusMessage = "Log folder opened — today's file is "
                            + Path.GetFileName(_debugLog.GetLogFilePath()) + ".";
        }
        catch (Exception ex)
        {
            // Any failure, from the folder path, the directory creation or the shell, ends up in
            // the status bar instead of propagating.
            StatusMessage = "Couldn't open the log folder: " + ex.Message;
        }
    }

    /// <summary>Puts the whole TENS log on the clipboard, oldest first.</summary>
    private void CopyTensLog()
    {
        try
        {
            // Invoke is synchronous, so the snapshot is taken on the UI thread that owns the
            // collection. Reversing the newest-first list gives the oldest-first order the
            // clipboard text uses.
            var lines = _dispatcher.Invoke(() => TensLogItems.Reverse().ToList());
            if (lines.Count == 0)
            {
                StatusMessage = "The TENS log is empty.";
                return;
            }
            // Lines are joined with the platform newline. A clipboard that is busy or locked
            // throws here and lands in the catch below.
            Clipboard.SetText(string.Join(Environment.NewLine, lines));
            StatusMessage = $"Copied {lines.Count} TENS log line(s) to the clipboard.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Couldn't copy the log: " + ex.Message;
        }
    }

    /// <summary>
    /// Loads every TENS field from a settings object. Backing fields are set directly with their
    /// notifications, while the limits go through their public setters.
    /// </summary>
    private void ApplyTensSettings(SettingsModel settings)
    {
        _tensEnabled = settings.TensEnabled;
        OnPropertyChanged(nameof(TensEnabled));
        // The environment variable forces the simulator on only when it is exactly "1". It can
        // switch the simulator on, but it can never switch off a saved setting.
        _tensUseSimulator = settings.TensUseSimulator || string.Equals(
            Environment.GetEnvironmentVariable("FENRODEX_TENS_SIMULATOR"), "1", StringComparison.Ordinal);
        OnPropertyChanged(nameof(TensUseSimulator));
        OnPropertyChanged(nameof(TensModeLabel));
        OnPropertyChanged(nameof(TensModeLabel));
        _tensDeviceAddress = settings.TensDeviceAddress ?? string.Empty;
        OnPropertyChanged(nameof(TensDeviceAddress));
        OnPropertyChanged(nameof(TensDeviceAddressDisplay));
        OnPropertyChanged(nameof(TensDeviceAddressIsValid));
        // A blank or whitespace filter falls back to the built-in device name, so scanning always
        // has a filter.
        _tensDeviceNameFilter = string.IsNullOrWhiteSpace(settings.TensDeviceNameFilter)
            ? "JPD THERAPY" : settings.TensDeviceNameFilter;
        OnPropertyChanged(nameof(TensDeviceNameFilter));
        _tensAutoConnect = settings.TensAutoConnect;
        OnPropertyChanged(nameof(TensAutoConnect));
        TensMaxCombination = settings.TensMaxCombination;
        TensMaxTapping = settings.TensMaxTapping;
        TensMaxAcupuncture = settings.TensMaxAcupuncture;
        TensMaxScraping = settings.TensMaxScraping;
        TensMaxMassage = settings.TensMaxMassage;
        // Zero or negative activation seconds become 20. Positive values pass through unchanged.
        // The global cooldown below has no such fallback, so a saved 0 stays 0.
        TensMaxActivationSeconds = settings.TensMaxActivationSeconds <= 0 ? 20 : settings.TensMaxActivationSeconds;
        TensGlobalCooldownSeconds = settings.TensGlobalCooldownSeconds;
        // A keep-awake interval of zero or less falls back to 60 seconds, and a blank mode falls
        // back to the mode-select ping.
        TensKeepAwakeSeconds = settings.TensKeepAwakeSeconds <= 0 ? 60 : settings.TensKeepAwakeSeconds;
        TensKeepAwakeMode = string.IsNullOrWhiteSpace(settings.TensKeepAwakeMode)
            ? TensKeepAwakeModeSelect : settings.TensKeepAwakeMode;
        TensLogEveryFrame = settings.TensLogEveryFrame;
        TensKeepAwakeEnabled = settings.TensKeepAwakeEnabled;
        // TensPresets is an ObservableCollection — Clear() + Add keeps any
        // already-bound ItemsSource.
        TensPresets.Clear();
        // A missing list is treated like an empty one. Each preset is normalised before it is
        // added, so the bound collection holds only entries that survived Normalize.
        foreach (var preset in settings.TensPresets ?? new List<TensPreset>())
        {
            try
            {
                preset.Normalize();
                TensPresets.Add(preset);
            }
            catch (Exception ex)
            {
                // One malformed entry doesn't take the rest down with it.
                DebugLog("[Settings] Skipped a TENS preset: " + ex.Message);
            }
        }
        // Runs after the saved presets are in the collection, so it works against the loaded list
        // rather than an empty one.
        SeedDefaultTensPresets(false);
        TensMappings.Clear();
        // Mappings follow the same rule as presets: a missing list counts as empty, and an entry
        // whose Normalize throws is logged and left out.
        foreach (var mapping in settings.TensMappings ?? new List<TensMappingRule>())
        {
            try
            {
                mapping.Normalize();
                TensMappings.Add(mapping);
            }
            catch (Exception ex)
            {
                DebugLog("[Settings] Skipped a TENS mapping: " + ex.Message);
            }
        }
        // Null when no presets were loaded or seeded.
        SelectedTensPreset = TensPresets.FirstOrDefault();
        // The migration and the name refresh run only after both presets and mappings are loaded,
        // because they relate one collection to the other.
        MigrateTensMappingPresets();
        RefreshTensMappingPresetNames();
        ApplyMegaUltraRageSettings(settings);
        // Never arm from a fresh launch — arming is always done by hand.
        _tensArmed = false;
        OnPropertyChanged(nameof(TensArmed));
        OnPropertyChanged(nameof(TensArmedLabel));
    }

    /// <summary>
    /// Copies the bound TENS values back into _settings, mirroring ApplyTensSettings. It does not
    /// save anything; it only fills the model.
    /// </summary>
    private void CollectTensSettings()
    {
        _settings.TensEnabled = TensEnabled;
        _settings.TensUseSimulator = TensUseSimulator;
        _settings.TensDeviceAddress = TensDeviceAddress;
        _settings.TensDeviceNameFilter = TensDeviceNameFilter;
        _settings.TensAutoConnect = TensAutoConnect;
        _settings.TensMaxCombination = TensMaxCombination;
        _settings.TensMaxTapping = TensMaxTapping;
        _settings.TensMaxAcupuncture = TensMaxAcupuncture;
        _settings.TensMaxScraping = TensMaxScraping;
        _settings.TensMaxMassage = TensMaxMassage;
        _settings.TensMaxActivationSeconds = TensMaxActivationSeconds;
        _settings.TensGlobalCooldownSeconds = TensGlobalCooldownSeconds;
        _settings.TensKeepAwakeEnabled = TensKeepAwakeEnabled;
        _settings.TensKeepAwakeSeconds = TensKeepAwakeSeconds;
        _settings.TensKeepAwakeMode = TensKeepAwakeMode;
        _settings.TensLogEveryFrame = TensLogEveryFrame;
        CollectMegaUltraRageSettings();
        // Presets and mappings are stored as clones, so the saved model does not hold the same
        // instances the UI keeps editing.
        _settings.TensPresets = TensPresets.Select(p => p.Clone()).ToList();
        _settings.TensMappings = TensMappings.Select(m => m.Clone()).ToList();
    }

    /// <summary>
    /// Loads the Mega Ultra Rage rules. Settings saved before there was a list
    /// (no list at all) carry their one rule over from the single-gift fields.
    /// </summary>
    private void ApplyMegaUltraRageSettings(SettingsModel settings)
    {
        // Only a null list counts as an old-format file. An empty list means the user has zero
        // rules and triggers no migration.
        var rules = settings.MegaUltraRages;
        if (rules is null)
        {
            rules = new List<MegaUltraRageRule>();
            // The legacy fields become a rule only if a gift id above zero or a non-blank gift
            // name was saved. For example, id 0 with a blank name produces no rule at all.
            if (settings.MegaUltraRageGiftId > 0 || !string.IsNullOrWhiteSpace(settings.MegaUltraRageGiftName))
            {
                rules.Add(new MegaUltraRageRule
                {
                    GiftId = settings.MegaUltraRageGiftId,
                    GiftName = settings.MegaUltraRageGiftName,
                    IsEnabled = settings.MegaUltraRageEnabled,
                    RageProfile = settings.MegaUltraRageProfile,
                    CooldownSeconds = settings.MegaUltraRageCooldownSeconds,
                    TensProgramId = settings.MegaUltraRageTensProgramId,
                    TensIntensity = settings.MegaUltraRageTensIntensity,
                    TensDurationSeconds = settings.MegaUltraRageTensDurationSeconds,
                });
            }
        }
        MegaUltraRages.Clear();
        // Legacy and current rules go through the same normalise-or-skip loop, so a bad rule is
        // logged and dropped rather than failing the whole settings load.
        foreach (var rule in rules)
        {
            try
            {
                rule.Normalize();
                MegaUltraRages.Add(rule);
            }
            catch (Exception ex)
            {
                DebugLog("[Settings] Skipped a Mega Ultra Rage rule: " + ex.Message);
            }
        }
    }

    private void CollectMegaUltraRageSettings()
    {
        // Stored as clones, the same way as the TENS presets and mappings.
        _settings.MegaUltraRages = MegaUltraRages.Select(r => r.Clone()).ToList();
    }

    /// <summary>
    /// Keep-connected at launch whenever TENS and Auto-connect are on —
    /// goes straight through <see cref="ConnectTensAsync"/>.
    /// </summary>
    private async Task AutoConnectTensAsync()
    {
        // All three must hold: TENS switched on, auto-connect on, and CanTens. If any is false,
        // launch does nothing.
        if (!TensEnabled || !TensAutoConnect || !CanTens)
        {
            return;
        }

        DebugLog("[TENS] Keep-connected is on — connecting, and chasing the unit until it answers.");
        // ConfigureAwait(false) is harmless here because no UI work follows the await.
        await ConnectTensAsync().ConfigureAwait(false);
    }

    /// <summary>Window-close path: stop output first if we're actually
    /// connected, then drop the link.</summary>
    private async Task ShutdownTensAsync()
    {
        try
        {
            // The stop command is sent only over a live link, which is why it runs before anything
            // is torn down.
            if (_tens.IsConnected)
            {
                await _tens.EmergencyStopAsync().ConfigureAwait(false);
            }

            // The UI timer is stopped on the dispatcher because it belongs to the UI thread. This
            // call does not wait for that to happen.
            _dispatcher.BeginInvoke(() =>
            {
                _tensUiTick?.Stop();
                _tensUiTick = null;
            });
            if (_tensEngine is not null)
            {
                _tensEngine.CancelAll();
                // Queued passes are cancelled first. The engine's disposal is then given at most
                // one second, so a stuck engine cannot hold up window close. WhenAny does not
                // cancel the dispose; it only stops waiting for it.
                await Task.WhenAny(_tensEngine.DisposeAsync().AsTask(), Task.Delay(1000))
                    .ConfigureAwait(false);
            }
            // The device link is disposed last, after output has been stopped and the engine wound
            // down.
            await _tens.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any shutdown failure is logged and swallowed, so the close path carries on.
            DebugLog("[TENS] Shutdown: " + ex.Message);
        }
    }

    // =================================================================
    // TikTok chat announcements.
    // =================================================================

    // --- Settings -------------------------------------------------------

    /// <summary>The barrage lines used when a template is left empty.</summary>
    private const string DefaultBurstOpenTemplate = "🔥 {user} and chat are going wild — {count} {detail} and counting!";
    /// <summary>
    /// The close line uses the same {user}, {count} and {detail} placeholders as the open line.
    /// </summary>
    private const string DefaultBurstCloseTemplate = "That was {count} {detail} in one go, led by {user}.";

    private bool _tikTokChatEnabled;
    /// <summary>
    /// These defaults are one post per 15 s, at most 4 a minute, a 30 s repeat window and an 8 s
    /// burst quiet period. ApplyTikTok settings code elsewhere can replace them.
    /// </summary>
    private int _tikTokPostMinIntervalSeconds = 15;
    private int _tikTokPostMaxPerMinute = 4;
    private int _tikTokDuplicateWindowSeconds = 30;
    private bool _tikTokSummariseBursts = true;
    private string _tikTokBurstOpenTemplate = DefaultBurstOpenTemplate;
    private string _tikTokBurstCloseTemplate = DefaultBurstCloseTemplate;
    private int _tikTokBurstQuietSeconds = 8;
    private string _tikTokDeliveryWarning = string.Empty;
    private string _tikTokTestMessage = "FenroDex is connected ✅";
    private bool _isTikTokLoggedIn;
    private string _tikTokLoginStatus = string.Empty;
    private string _tikTokAccountLabel = "—";
    private bool _tikTokBusy;
    private string _tikTokLoggedInAs = string.Empty;

    /// <summary>The WebView2 profile the login window and the poster share.</summary>
    private readonly TikTokSessionService _tikTokSession = new();
    /// <summary>
    /// Created on first use by GetTikTokPoster. It is disposed and set back to null by a profile
    /// reset, so the next use builds a fresh one.
    /// </summary>
    private TikTokChatPoster? _tikTokPoster;

    /// <summary>One rule per announceable kind: on/off and its message template.</summary>
    public ObservableCollection<TikTokAnnounceRule> TikTokAnnounceRules { get; } = new();

    /// <summary>Do viewer actions get announced in chat at all.</summary>
    public bool TikTokChatEnabled
    {
        get => _tikTokChatEnabled;
        set
        {
            // Logs only the switch to off. Switching on, or assigning the same value again, writes
            // nothing.
            if (SetField(ref _tikTokChatEnabled, value) && !value)
            {
                LogTikTok("chat announcements switched OFF");
            }
        }
    }

    /// <summary>Minimum gap between posts, in seconds (0 to 3600).</summary>
    public int TikTokPostMinIntervalSeconds
    {
        get => _tikTokPostMinIntervalSeconds;
        set
        {
            // Clamped to 0–3600 before storing. A live poster picks up the new gap at once; a
            // poster created later copies it in GetTikTokPoster.
            if (SetField(ref _tikTokPostMinIntervalSeconds, Math.Clamp(value, 0, 3600)))
            {
                if (_tikTokPoster is not null)
                {
                    _tikTokPoster.MinIntervalSeconds = _tikTokPostMinIntervalSeconds;
                }
                // The rate label depends on this value, so it is raised too.
                OnPropertyChanged(nameof(TikTokEffectiveRateLabel));
            }
        }
    }

    /// <summary>Per-minute ceiling.</summary>
    public int TikTokPostMaxPerMinute
    {
        get => _tikTokPostMaxPerMinute;
        set
        {
            // Clamped to 0–200, where 0 means no per-minute cap. It is pushed into a live poster
            // the same way as the gap.
            if (SetField(ref _tikTokPostMaxPerMinute, Math.Clamp(value, 0, 200)))
            {
                if (_tikTokPoster is not null)
                {
                    _tikTokPoster.MaxPerMinute = _tikTokPostMaxPerMinute;
                }
                OnPropertyChanged(nameof(TikTokEffectiveRateLabel));
            }
        }
    }

    /// <summary>Seconds an identical message is held back for.</summary>
    public int TikTokDuplicateWindowSeconds
    {
        get => _tikTokDuplicateWindowSeconds;
        set
        {
            // Clamped to 0–3600. The rate label is not raised because it does not use this value.
            if (SetField(ref _tikTokDuplicateWindowSeconds, Math.Clamp(value, 0, 3600))
                && _tikTokPoster is not null)
            {
                _tikTokPoster.DuplicateWindowSeconds = _tikTokDuplicateWindowSeconds;
            }
        }
    }

    /// <summary>Fold a busy stretch into one counted line and drop the
    /// per-event lines.</summary>
    public bool TikTokSummariseBursts
    {
        get => _tikTokSummariseBursts;
        set
        {
            // Switching summaries off calls ResetTikTokBurst, so no half-counted barrage survives
            // into per-event posting.
            if (SetField(ref _tikTokSummariseBursts, value) && !value)
            {
                ResetTikTokBurst();
            }
        }
    }

    /// <summary>What a barrage reads as once it opens.</summary>
    public string TikTokBurstOpenTemplate
    {
        get => _tikTokBurstOpenTemplate;
        set
        {
            // A blank template falls back to the default, so the stored template is never empty.
            var text = string.IsNullOrWhiteSpace(value) ? DefaultBurstOpenTemplate : value;
            SetField(ref _tikTokBurstOpenTemplate, text);
        }
    }

    /// <summary>The "and then it stopped" line for the same stretch.</summary>
    public string TikTokBurstCloseTemplate
    {
        get => _tikTokBurstCloseTemplate;
        set
        {
            // Same fallback as the open template, using the close default.
            var text = string.IsNullOrWhiteSpace(value) ? DefaultBurstCloseTemplate : value;
            SetField(ref _tikTokBurstCloseTemplate, text);
        }
    }

    /// <summary>Seconds of silence that ends a barrage (2 to 120).</summary>
    public int TikTokBurstQuietSeconds
    {
        get => _tikTokBurstQuietSeconds;
        // Clamped to 2–120 seconds.
        set => SetField(ref _tikTokBurstQuietSeconds, Math.Clamp(value, 2, 120));
    }

    // --- Delivery state, shown on the TikTok tab.

    public string TikTokDeliveryWarning
    {
        get => _tikTokDeliveryWarning;
        private set
        {
            // A null value is stored as empty, and HasTikTokDeliveryWarning is raised only when
            // the text actually changes.
            if (SetField(ref _tikTokDeliveryWarning, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(HasTikTokDeliveryWarning));
            }
        }
    }

    public bool HasTikTokDeliveryWarning => !string.IsNullOrEmpty(TikTokDeliveryWarning);

    /// <summary>Editable test-post text.</summary>
    public string TikTokTestMessage
    {
        get => _tikTokTestMessage;
        set => SetField(ref _tikTokTestMessage, value ?? string.Empty);
    }

    // --- Login state (not persisted — the session itself lives in WebView2)

    public bool IsTikTokLoggedIn
    {
        get => _isTikTokLoggedIn;
        private set
        {
            // The three commands whose CanExecute reads the login state are re-queried here. This
            // setter therefore needs InitializeTikTok to have run.
            if (SetField(ref _isTikTokLoggedIn, value))
            {
                OnPropertyChanged(nameof(IsTikTokLoggedOut));
                TikTokLoginCommand.RaiseCanExecuteChanged();
                TikTokLogoutCommand.RaiseCanExecuteChanged();
                TikTokTestPostCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsTikTokLoggedOut => !IsTikTokLoggedIn;

    public string TikTokLoginStatus
    {
        get => _tikTokLoginStatus;
        private set => SetField(ref _tikTokLoginStatus, value);
    }

    public string TikTokAccountLabel
    {
        get => _tikTokAccountLabel;
        private set => SetField(ref _tikTokAccountLabel, value);
    }

    public bool TikTokBusy
    {
        get => _tikTokBusy;
        private set
        {
            // Busy blocks login, logout and test post together, so the three are re-queried each
            // time the flag flips.
            if (SetField(ref _tikTokBusy, value))
            {
                TikTokLoginCommand.RaiseCanExecuteChanged();
                TikTokLogoutCommand.RaiseCanExecuteChanged();
                TikTokTestPostCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>What the two limits mean once they're both in play — the
    /// stricter one sets the cadence, and the panel says so.</summary>
    public string TikTokEffectiveRateLabel
    {
        get
        {
            // The result combines the gap and the cap. For example, a 15 s gap with 4 a minute
            // gives 15 s each way, which reads as "both settings say the same thing" and "at the
            // guideline maximum".
            var gap = TikTokPostMinIntervalSeconds;
            var perMinute = TikTokPostMaxPerMinute;
            // Both limits at zero or below means there is nothing to compute, so the warning is
            // returned early. Past this point at least one limit is positive, so the divisor below
            // is above zero.
            if (gap <= 0 && perMinute <= 0)
            {
                return "No limit at all — every event would try to post. TikTok will clamp the account.";
            }

            // Whichever of the two is the binding constraint sets the cadence.
            var gapSeconds = gap > 0 ? gap : 0;
            // Turns the cap into seconds per message. For example, 2 a minute becomes 30 s, and 0
            // contributes nothing.
            var perMinuteSeconds = perMinute > 0 ? 60.0 / perMinute : 0;
            // The larger interval wins. For example, a 10 s gap with a cap of 3 a minute (20 s)
            // gives 20 s, which is noted as the cap being stricter.
            var binding = Math.Max(gapSeconds, perMinuteSeconds);
            var perMinuteBack = 60.0 / binding;
            var note = gap <= 0 ? "the per-minute cap is the limit"
                : perMinute <= 0 ? "the gap is the limit"
                : Math.Abs(gapSeconds - perMinuteSeconds) < 0.01 ? "both settings say the same thing"
                : perMinuteSeconds > gapSeconds ? "the per-minute cap is the stricter one"
                : "the gap is the stricter one";
            // The thresholds are 30 s or more for well inside, 15 s up to 30 s for at the maximum,
            // and anything faster is flagged as over. For example, a 10 s gap with no cap gives 6
            // a minute and the over warning.
            var safety = binding >= 30
                ? "well inside the guidance"
                : binding >= 15 ? "at the guideline maximum"
                : "OVER the guideline maximum — expect TikTok to clamp the account";
            return $"Effectively one message every {binding:0.#}s ({perMinuteBack:0.#} a minute) — {note}; {safety}.";
        }
    }

    /// <summary>Where messages go — always the username's own LIVE.
    /// Exposed so the UI can say so out loud.</summary>
    public string TikTokTargetLabel =>
        string.IsNullOrWhiteSpace(Username) ? "(set a username on the Dashboard first)"
        : "@" + Username.TrimStart('@') + "'s LIVE";

    // --- Commands ------------------------------------------------------

    public RelayCommand ShowTikTokCommand { get; private set; } = null!;

    /// <summary>Opens the embedded login window.</summary>
    public RelayCommand TikTokLoginCommand { get; private set; } = null!;
    public RelayCommand TikTokLogoutCommand { get; private set; } = null!;
    public RelayCommand TikTokRefreshStatusCommand { get; private set; } = null!;
    public RelayCommand TikTokTestPostCommand { get; private set; } = null!;

    /// <summary>Throws the TikTok browser profile away.</summary>
    public RelayCommand TikTokResetProfileCommand { get; private set; } = null!;

    public RelayCommand ClearTikTokLogCommand { get; private set; } = null!;
    public RelayCommand TikTokEnableAllCommand { get; private set; } = null!;
    public RelayCommand TikTokDisableAllCommand { get; private set; } = null!;
    public RelayCommand TikTokResetTemplatesCommand { get; private set; } = null!;
    public RelayCommand<TikTokAnnounceRule> TestTikTokRuleCommand { get; private set; } = null!;

    // --- Navigation gating (Elite-only) -------------------------------

    public bool IsTikTokPage => CurrentPage == AppPage.TikTok;

    /// <summary>
    /// Exact, case-sensitive tier match: only "elite" or "owner" unlock chat announcements.
    /// </summary>
    public bool CanTikTokChat => _discordTier is "elite" or "owner";

    /// <summary>
    /// Builds every TikTok command and the default rule list. It must run before anything sets
    /// IsTikTokLoggedIn or TikTokBusy.
    /// </summary>
    private void InitializeTikTok()
    {
        ShowTikTokCommand = new RelayCommand(() =>
        {
            // Navigation is gated by tier. The status is refreshed only if the page actually
            // became current, so a locked tier triggers no session check.
            NavigateGated(AppPage.TikTok, CanTikTokChat, "TikTok");
            if (IsTikTokPage)
            {
                _ = RefreshTikTokStatusAsync();
            }
        });

        // Login is offered only when logged out and not busy. Logout and test post both need a
        // logged-in, idle state.
        TikTokLoginCommand = new RelayCommand(() => _ = TikTokLoginAsync(),
            () => !TikTokBusy && IsTikTokLoggedOut);
        TikTokLogoutCommand = new RelayCommand(() => _ = TikTokLogoutAsync(),
            () => !TikTokBusy && IsTikTokLoggedIn);
        TikTokRefreshStatusCommand = new RelayCommand(() => _ = RefreshTikTokStatusAsync());
        TikTokTestPostCommand = new RelayCommand(() => _ = TikTokTestPostAsync(),
            () => !TikTokBusy && IsTikTokLoggedIn);
        TikTokResetProfileCommand = new RelayCommand(() => _ = TikTokResetProfileAsync());
        ClearTikTokLogCommand = new RelayCommand(() => TikTokLog.Clear());
        TikTokEnableAllCommand = new RelayCommand(() => SetAllTikTokRules(true));
        TikTokDisableAllCommand = new RelayCommand(() => SetAllTikTokRules(false));
        TikTokResetTemplatesCommand = new RelayCommand(ResetTikTokTemplates);
        // The async actions are started fire-and-forget. Their own finally blocks clear the busy
        // flag.
        TestTikTokRuleCommand = new RelayCommand<TikTokAnnounceRule>(rule => _ = TestTikTokRuleAsync(rule));

        // The handler is attached before each rule is added, so edits to any rule schedule a
        // settings save.
        foreach (var rule in TikTokAnnouncement.CreateDefaults())
        {
            rule.PropertyChanged += OnTikTokRuleChanged;
            TikTokAnnounceRules.Add(rule);
        }
    }

    private void OnTikTokRuleChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Debounced rather than saved on every PropertyChanged — each save
        // is a full settings file rewrite.
        SaveSettingsDebounced();
    }

    /// <summary>
    /// Every rule is set explicitly, even ones already in the target state. Any saves the rule
    /// change handler schedules are debounced, so a batch does not rewrite the file once per rule.
    /// </summary>
    private void SetAllTikTokRules(bool enabled)
    {
        foreach (var rule in TikTokAnnounceRules)
        {
            rule.IsEnabled = enabled;
        }
        StatusMessage = enabled
            ? "All TikTok announcements switched on."
            : "All TikTok announcements switched off.";
    }

    private void ResetTikTokTemplates()
    {
        foreach (var rule in TikTokAnnounceRules)
        {
            // Each rule gets its kind's default, so rules that were never edited stay the same.
            rule.Template = TikTokAnnouncement.DefaultTemplateFor(rule.Kind);
        }
        StatusMessage = "TikTok message templates reset to the defaults.";
    }

    /// <summary>
    /// The poster is built once. The current limits and room id are copied in on every call, so
    /// each send uses values that are current at that moment, even if the room changed since the
    /// last post.
    /// </summary>
    private TikTokChatPoster GetTikTokPoster()
    {
        _tikTokPoster ??= new TikTokChatPoster(_tikTokSession, DebugLog);
        _tikTokPoster.MinIntervalSeconds = TikTokPostMinIntervalSeconds;
        _tikTokPoster.MaxPerMinute = TikTokPostMaxPerMinute;
        _tikTokPoster.DuplicateWindowSeconds = TikTokDuplicateWindowSeconds;
        // The room the app is connected to, for the poster's target-room check.
        _tikTokPoster.ExpectedRoomId = _connectedRoomId;
        return _tikTokPoster;
    }

    // --- Actions --------------------------------------------------------

    private async Task TikTokLoginAsync()
    {
        // Checked before the busy flag is set, so a missing runtime leaves the commands untouched
        // and shows only the error.
        if (!TikTokSessionService.IsRuntimeAvailable)
        {
            ShowError("The WebView2 runtime isn't installed, so the TikTok login window can't open. "
                      + "Install the Microsoft Edge WebView2 Runtime and try again.");
            return;
        }

        TikTokBusy = true;
        try
        {
            // clearFirst false keeps the existing session. ShowDialog blocks here until the window
            // closes.
            var window = new Views.TikTokLoginWindow(_tikTokSession, clearFirst: false)
            {
                Owner = Application.Current?.MainWindow
            };
            window.ShowDialog();

            // A window error takes precedence over the LoggedIn flag. Only an error-free window is
            // checked for a session.
            if (!string.IsNullOrWhiteSpace(window.Error))
            {
                LogTikTok("login window failed: " + window.Error);
                ShowError("The TikTok login window couldn't start: " + window.Error);
            }
            else if (window.LoggedIn)
            {
                // An undetected username leaves any previously stored name in place, rather than
                // blanking it.
                if (!string.IsNullOrWhiteSpace(window.DetectedUsername))
                {
                    TikTokLoggedInAs = window.DetectedUsername;
                }
                LogTikTok("logged in" + (string.IsNullOrWhiteSpace(window.DetectedUsername)
                    ? "" : " as @" + window.DetectedUsername));
                StatusMessage = "🎵 Logged in to TikTok.";
            }
            else
            {
                LogTikTok("login window closed without a session");
                StatusMessage = "TikTok login was cancelled or didn't complete.";
            }
        }
        finally
        {
            TikTokBusy = false;
            // The status refresh and save run whatever the outcome, after busy is cleared so the
            // commands re-evaluate against the fresh login state.
            await RefreshTikTokStatusAsync();
            SaveSettingsDebounced();
        }
    }

    /// <summary>
    /// The username detected by the login window.
    /// </summary>
    public string TikTokLoggedInAs
    {
        get => _tikTokLoggedInAs;
        set => SetField(ref _tikTokLoggedInAs, value ?? string.Empty);
    }

    private async Task TikTokLogoutAsync()
    {
        TikTokBusy = true;
        try
        {
            try
            {
                // The poster's window is closed before the session is cleared underneath it.
                _tikTokPoster?.CloseWindow();
                try
                {
                    // clearFirst true opens the logout flow, which ends the session on TikTok's
                    // side before the local cookies are removed.
                    var logout = new Views.TikTokLoginWindow(_tikTokSession, clearFirst: true)
                    {
                        Owner = Application.Current?.MainWindow
                    };
                    logout.ShowDialog();
                }
                catch (Exception windowEx)
                {
                    // The local clear below still runs if the logout page
                    // can't be reached.
                    LogTikTok("couldn't reach TikTok's logout page (" + windowEx.Message + ") — clearing locally anyway");
                }

                // If this throws, the outer catch shows an error and the stored username is not
                // cleared.
                await _tikTokSession.ClearSessionAsync();
                TikTokLoggedInAs = string.Empty;
                LogTikTok("logged out (ended on TikTok, cookies cleared locally)");
                StatusMessage = "Logged out of TikTok.";
            }
            catch (Exception ex)
            {
                LogTikTok("logout failed: " + ex.Message);
                ShowError("Couldn't clear the TikTok session: " + ex.Message);
            }
        }
        finally
        {
            TikTokBusy = false;
            await RefreshTikTokStatusAsync();
            SaveSettingsDebounced();
        }
    }

    /// <summary>
    /// Throws the whole browser profile away so the next login builds a
    /// brand-new device identity and cookie store.
    /// </summary>
    private async Task TikTokResetProfileAsync()
    {
        TikTokBusy = true;
        try
        {
            // The poster is disposed and set to null, and then the session is disposed, before the
            // folder is deleted. This lets the next GetTikTokPoster build a fresh poster on the
            // new profile.
            _tikTokPoster?.Dispose();
            _tikTokPoster = null;
            _tikTokSession.Dispose();

            // Deletion is given up to 10 seconds and reports whether the folder was actually
            // removed.
            var removed = await _tikTokSession.DeleteProfileFolderAsync(
                TimeSpan.FromSeconds(10), DebugLog);
            // The profile is gone (or going) — never let a stale username
            // survive it.
            TikTokLoggedInAs = string.Empty;
            if (removed)
            {
                LogTikTok("browser profile deleted — the next login builds a brand-new device identity");
                StatusMessage = "TikTok browser profile reset — you'll need to log in again.";
            }
            else
            {
                // When a browser process still holds the folder, deletion is deferred to the next
                // launch, and the user is told to restart.
                TikTokSessionService.MarkProfileForDeletionAtStartup();
                LogTikTok("the profile is still locked by a browser process — marked for deletion at next launch");
                StatusMessage = "Couldn't remove the TikTok profile while the app is running. It will be "
                                + "deleted automatically next time you start FenroDex — close the "
                                + "app now, reopen it, and log in again.";
            }
        }
        finally
        {
            TikTokBusy = false;
            await RefreshTikTokStatusAsync();
        }
    }

    /// <summary>Refreshes the login badge from the session state, then
    /// the target label.</summary>
    private async Task RefreshTikTokStatusAsync()
    {
        try
        {
            // The session state drives the badge. The account label is "@name" when a username is
            // known, "Signed in" when logged in without one, and "—" otherwise.
            var state = await _tikTokSession.GetStateAsync();
            IsTikTokLoggedIn = state.IsLoggedIn;
            TikTokLoginStatus = state.Detail;
            TikTokAccountLabel = state.IsLoggedIn
                ? string.IsNullOrWhiteSpace(TikTokLoggedInAs) ? "Signed in" : "@" + TikTokLoggedInAs
                : "—";
        }
        catch (Exception ex)
        {
            // A failed check is shown as logged out, with the reason in the status text.
            IsTikTokLoggedIn = false;
            TikTokLoginStatus = "Couldn't check: " + ex.Message;
            TikTokAccountLabel = "—";
        }

        // Raised on both paths, because the target label depends on Username rather than the
        // session.
        OnPropertyChanged(nameof(TikTokTargetLabel));
    }

    private async Task TikTokTestPostAsync()
    {
        // The tier and username checks run before busy is set, so a rejected test leaves the
        // commands untouched.
        if (!CanTikTokChat)
        {
            ShowError("🔒 TikTok chat announcements are an Elite feature.");
            return;
        }
        if (string.IsNullOrWhiteSpace(Username))
        {
            ShowError("Set the TikTok username on the Dashboard first — that's the LIVE the message goes into.");
            return;
        }
        TikTokBusy = true;
        try
        {
            LogTikTok("test post → " + TikTokTestMessage);
            // The test goes to Username's LIVE through the poster's test path, with the limits
            // copied in by GetTikTokPoster.
            var result = await GetTikTokPoster().SendTestAsync(Username, TikTokTestMessage);
            LogTikTok(result.Success ? "test post: sent ✅" : "test post FAILED: " + result.Detail);
            // Only a sent message is watched for in chat.
            if (result.Success) WatchForTikTokEcho(TikTokTestMessage);
            StatusMessage = result.Success
                ? "🎵 Test message sent to your LIVE chat."
                : "Test message failed — " + result.Detail;
        }
        finally
        {
            // Busy is cleared even if the send throws. The status text is updated only when the
            // send returns a result.
            TikTokBusy = false;
        }
    }

    // --- Automatic announcements ----------------------------------------

    /// <summary>
    /// The one place every announceable event lands. Rendering and the
    /// on/off checkbox happen here; the actual send queue behind it.
    /// </summary>
    private void AnnounceToTikTok(TikTokAnnounceKind kind, string? user = null,
        string? gift = null, string? action = null, int intensity = 0, double duration = 0,
        string? detail = null)
    {
        // All three gates must pass: the feature switched on, an elite or owner tier, and a
        // logged-in session.
        if (!TikTokChatEnabled || !CanTikTokChat || !IsTikTokLoggedIn)
        {
            return;
        }

        // The first rule matching the kind is used. A kind with no rule, or a disabled rule, posts
        // nothing.
        var rule = TikTokAnnounceRules.FirstOrDefault(r => r.Kind == kind);
        if (rule is null || !rule.IsEnabled)
        {
            return;
        }

        // Keys are matched case-insensitively. Empty inputs become null: a blank user, intensity 0
        // and duration 0 all pass null. A leading @ is stripped from the user, and a duration of
        // 2.5 renders as "2.5" while 3.0 renders as "3".
        var text = TikTokAnnouncement.Render(rule.Template, new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["user"] = string.IsNullOrWhiteSpace(user) ? null : user!.TrimStart('@'),
            ["gift"] = gift,
            ["action"] = action,
            ["intensity"] = intensity > 0 ? intensity.ToString() : null,
            ["duration"] = duration > 0 ? duration.ToString("0.#") : null,
            ["detail"] = detail
        });

        // A template that renders to nothing is dropped before any burst counting.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Username is read now, on the calling thread, so the post targets the LIVE set when the
        // event arrived.
        var target = Username;
        var burstUser = string.IsNullOrWhiteSpace(user) ? null : user!.TrimStart('@');

        // The rest runs on the UI thread, so the burst counters and pending text are only ever
        // touched from one thread.
        _dispatcher.BeginInvoke(async () =>
        {
            // Count the event before anything else: a busy stretch that
            // turns into a barrage should open the summary rather than
            // fire yet another line.
            NoteTikTokBurstActivity(kind, burstUser, action, intensity, duration);

            // With summaries on, this path never posts directly; the burst timer decides what is
            // sent.
            if (TikTokSummariseBursts)
            {
                // Holds the barrage open — every event is live activity.
                if (_tikTokBurstEvents == 1)
                {
                    // The text is kept only when the count is 1 after NoteTikTokBurstActivity.
                    // Later events in the same stretch add to the counts but not to this text.
                    _tikTokPendingSingle = text;
                }

                EnsureTikTokBurstTimer();
                return;
            }

            // TikTokSummariseBursts was off to reach this point. On success, the text is logged
            // and watched for. A throttled result is folded into the barrage only if summaries
            // were switched on while the send was pending. Any other failure is logged with its
            // reason.
            var result = await GetTikTokPoster().EnqueueAsync(target ?? string.Empty, text);
            if (result.Success)
            {
                LogTikTok("posted: " + text);
                WatchForTikTokEcho(text);
            }
            else if (result.Throttled && TikTokSummariseBursts)
            {
                // A rate-limited event with bursts on is folded into the
                // barrage and rolls the wind-down window like an accepted one.
                _tikTokBurstHeld++;
                // Restarts or keeps the burst timer, so the held event extends the quiet window
                // like an accepted one.
                EnsureTikTokBurstTimer();
                LogTikTok("held (" + result.Detail + ") - folded into the barrage: " + text);
            }
            else
            {
                // Reached for any refusal that is not folded into a barrage, whatever reason the
                // poster gives.
                LogTikTok("skipped (" + result.Detail + "): " + text);
            }
        });
    }
}
