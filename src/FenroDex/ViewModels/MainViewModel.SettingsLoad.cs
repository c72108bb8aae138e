/*
 * Keeps the backing fields and setters for a block of device, OBS and Rage Mode settings, and
 * loads the saved settings into the whole view model. LoadSettings reads the settings model once
 * and assigns nearly every value through public properties, so their clamping and normalising
 * setters run just as they do for user edits. While loading, _isApplyingSettings is set, which
 * stops the USB and OpenShock setters from starting connections. Each area runs inside a local
 * Load helper that logs and swallows its exception, so a bad area keeps the earlier areas applied
 * and the later ones still attempted. List areas are cleared and refilled, and each item is
 * normalised and skipped on its own if that fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Win32;
using FenroDex.Models;
using FenroDex.Services;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel
{
    // Reads and writes settings.json.
    private LocalSettingsService SettingsService { get; }
    /// <summary>
    /// Default hotkey until LoadSettings assigns the saved one.
    /// </summary>
    private string _panicHotkey = "Ctrl+Shift+P";
    private bool _useGlobalGiftCatalog;
    private string _piShockUsername2 = string.Empty;
    private bool _piShock2Enabled;
    private bool _piShockUsbEnabled = true;
    /// <summary>
    /// Starts on the auto port value, which is also what a blank port setting turns into.
    /// </summary>
    private string _piShockUsbPort = PiShockSerialService.AutoPort;
    private bool _openShockEnabled;
    private string _openShockServer = "https://api.openshock.app";
    private bool _isObsEnabled;
    private string _obsHost = "localhost";
    private bool _obsStackSourceActivations;
    /// <summary>
    /// Ten-second default; the setter below never lets it go under zero.
    /// </summary>
    private int _cooldownSeconds = 10;
    private bool _rageModeEnabled;
    private int _rageModeGiftId;
    /// <summary>
    /// Default of 100 is the top of the 1–100 range the setter enforces.
    /// </summary>
    private int _rageModePeakIntensity = 100;
    private double _rageModeDurationSeconds = 45;
    private string _rageModeActionType = "Shock";
    private string _rageModePattern = "Sustained Max";
    private string _rageModeTargetDevice = "All";
    /// <summary>
    /// Replaced on load by a copy of the saved list, not by the saved list itself.
    /// </summary>
    private List<int> _rageModeExcludedShockerIds = new();
    private RageModeConfig _rageMode2Config = new();
    /// <summary>
    /// Rage Mode 3 starts on the "Random Chaos" pattern, which matches the fallback used in
    /// LoadSettings when no saved config exists.
    /// </summary>
    private RageModeConfig _rageMode3Config = new() { Pattern = "Random Chaos" };
    // The tier as older versions saved it in plain text; read once when the licence state is restored.
    private string _legacyPlaintextTier = "none";

    public string PanicHotkey
    {
        get => _panicHotkey;
        // Null is stored as an empty string, so readers never see null here.
        set => SetField(ref _panicHotkey, value ?? string.Empty);
    }

    private string _panicHotkeyStatus = string.Empty;
    public string PanicHotkeyStatus { get => _panicHotkeyStatus; private set => SetField(ref _panicHotkeyStatus, value); }

    /// <summary>
    /// Builds the status text from the registration outcome, with the key combo leading either
    /// message.
    /// </summary>
    public void ReportPanicHotkeyRegistration(bool ok, string combo) =>
        PanicHotkeyStatus = ok
            ? combo + " turns every trigger off and cancels Plinko, from anywhere."
            : combo + " could not be registered: another app may already use it.";

    public bool UseGlobalGiftCatalog
    {
        get => _useGlobalGiftCatalog;
        set => SetField(ref _useGlobalGiftCatalog, value);
    }

    public string PiShockUsername2
    {
        get => _piShockUsername2;
        // Only the result of NormalizePiShockUsername is stored, so the field can differ from what
        // was entered.
        set => SetField(ref _piShockUsername2, NormalizePiShockUsername(value));
    }

    /// <summary>The second PiShock account's on/off switch.</summary>
    public bool PiShock2Enabled
    {
        get => _piShock2Enabled;
        set => SetField(ref _piShock2Enabled, value);
    }

    public bool PiShockUsbEnabled
    {
        get => _piShockUsbEnabled;
        // The USB link is restarted only when SetField reports a change and no settings load is in
        // progress.
        set { if (SetField(ref _piShockUsbEnabled, value) && !_isApplyingSettings) ApplyPiShockUsbSetting(); }
    }

    public string PiShockUsbPort
    {
        get => _piShockUsbPort;
        // A blank or whitespace port becomes the auto port, and anything else is trimmed, so "
        // COM3 " is stored as "COM3"; a real change then reapplies the USB link.
        set { if (SetField(ref _piShockUsbPort, string.IsNullOrWhiteSpace(value) ? PiShockSerialService.AutoPort : value.Trim()) && !_isApplyingSettings) ApplyPiShockUsbSetting(); }
    }

    public bool OpenShockEnabled
    {
        get => _openShockEnabled;
        // Only switching on starts a fire-and-forget connect, and never during a load; switching
        // off does nothing in this setter.
        set { if (SetField(ref _openShockEnabled, value) && value && !_isApplyingSettings) _ = ConnectOpenShockAsync(); }
    }

    public string OpenShockServer
    {
        get => _openShockServer;
        // The value is passed through OpenShockService.NormalizeServer before it is stored.
        set => SetField(ref _openShockServer, OpenShockService.NormalizeServer(value));
    }

    /// <summary>The OBS integration's on/off switch; off skips the auto-connect at start-up.</summary>
    public bool IsObsEnabled
    {
        get => _isObsEnabled;
        set => SetField(ref _isObsEnabled, value);
    }

    public string ObsHost
    {
        get => _obsHost;
        // Null becomes empty and anything else is trimmed.
        set => SetField(ref _obsHost, value?.Trim() ?? string.Empty);
    }

    /// <summary>When on, a gift combo shows its OBS source once per gift.</summary>
    public bool ObsStackSourceActivations
    {
        get => _obsStackSourceActivations;
        set => SetField(ref _obsStackSourceActivations, value);
    }

    /// <summary>Seconds between two triggers of a mapping.</summary>
    public int CooldownSeconds
    {
        get => _cooldownSeconds;
        // Negative input clamps to zero, so -5 is stored as 0.
        set => SetField(ref _cooldownSeconds, Math.Max(0, value));
    }

    public bool RageModeEnabled
    {
        get => _rageModeEnabled;
        set => SetField(ref _rageModeEnabled, value);
    }

    public int RageModeGiftId
    {
        get => _rageModeGiftId;
        // Floored at zero, as with the cooldown.
        set => SetField(ref _rageModeGiftId, Math.Max(0, value));
    }

    public int RageModePeakIntensity
    {
        get => _rageModePeakIntensity;
        // Clamped to 1–100, so 0 is stored as 1 and 150 as 100.
        set => SetField(ref _rageModePeakIntensity, Math.Clamp(value, 1, 100));
    }

    public double RageModeDurationSeconds
    {
        get => _rageModeDurationSeconds;
        // Stored as given; unlike the peak intensity, no range is enforced here.
        set => SetField(ref _rageModeDurationSeconds, value);
    }

    public string RageModeActionType
    {
        get => _rageModeActionType;
        set => SetField(ref _rageModeActionType, value);
    }

    public string RageModePattern
    {
        get => _rageModePattern;
        set => SetField(ref _rageModePattern, value);
    }

    public string RageModeTargetDevice
    {
        get => _rageModeTargetDevice;
        // A changed target device rebuilds the list of shockers offered for Rage Mode.
        set { if (SetField(ref _rageModeTargetDevice, value)) RefreshRageShockerChoices(); }
    }

    // Starts or stops the PiShock USB link after its settings changed.
    private void ApplyPiShockUsbSetting()
    {
        // Uses the current port, so it picks up whichever of the two settings just changed.
        if (PiShockUsbEnabled) _piShockUsb.Start(PiShockUsbPort);
        else _piShockUsb.Stop();
    }

    /// <summary>
    /// Copies the TTS values through their setters. The category and model fall back to the first
    /// entry when the saved id has no match, which needs TtsCategories and TtsModels to be
    /// non-empty, or the indexer throws inside the caller's Load area.
    /// </summary>
    private void ApplyTtsSettings(SettingsModel settings)
    {
        TtsEnabled = settings.TtsEnabled;
        TtsMinMemberLevel = settings.TtsMinMemberLevel;
        TtsSubscribersOnly = settings.TtsSubscribersOnly;
        TtsModeratorsOnly = settings.TtsModeratorsOnly;
        TtsAssignedUsersOnly = settings.TtsAssignedUsersOnly;
        TtsRandomVoice = settings.TtsRandomVoice;
        TtsFavouritesOnly = settings.TtsFavouritesOnly;
        TtsReadEveryMessage = settings.TtsReadEveryMessage;
        TtsReadHostMessages = settings.TtsReadHostMessages;
        TtsPrefix = settings.TtsPrefix;
        TtsAnnounceDenials = settings.TtsAnnounceDenials;
        TtsSkipLinks = settings.TtsSkipLinks;
        TtsDefaultVoiceId = settings.TtsDefaultVoiceId;
        TtsDefaultVoiceName = settings.TtsDefaultVoiceName;
        TtsVolume = settings.TtsVolume;
        TtsSpeed = settings.TtsSpeed;
        TtsMaxCharacters = settings.TtsMaxCharacters;
        TtsCooldownSeconds = settings.TtsCooldownSeconds;
        TtsGlobalCooldownSeconds = settings.TtsGlobalCooldownSeconds;
        TtsReadUsername = settings.TtsReadUsername;
        TtsSelectedCategory = TtsCategories.FirstOrDefault(c => c.UseCases == settings.TtsVoiceCategory) ?? TtsCategories[0];
        // Assigned to the field, so no setter or change notification runs for it, and this happens
        // before the model selection below.
        _ttsModelChosen = settings.TtsModelChosen;
        SelectedTtsModel = TtsModels.FirstOrDefault(m => m.Id == settings.TtsModelId) ?? TtsModels[0];
    }

    /// <summary>
    /// Plain copy of every Emoji Hunt value through its setter; any range checks live in those
    /// setters.
    /// </summary>
    private void ApplyEmojiHuntSettings(SettingsModel settings)
    {
        EmojiHuntEnabled = settings.EmojiHuntEnabled;
        EmojiHuntCategories = settings.EmojiHuntCategories;
        EmojiHuntProgressiveDifficulty = settings.EmojiHuntProgressiveDifficulty;
        EmojiHuntStartDifficulty = settings.EmojiHuntStartDifficulty;
        EmojiHuntEasyCount = settings.EmojiHuntEasyCount;
        EmojiHuntMediumCount = settings.EmojiHuntMediumCount;
        EmojiHuntHardCount = settings.EmojiHuntHardCount;
        EmojiHuntExtremeCount = settings.EmojiHuntExtremeCount;
        EmojiHuntEndAfterRun = settings.EmojiHuntEndAfterRun;
        EmojiHuntShapeEasy = settings.EmojiHuntShapeEasy;
        EmojiHuntShapeHard = settings.EmojiHuntShapeHard;
        EmojiHuntPartLockIn = settings.EmojiHuntPartLockIn;
        EmojiHuntUseTwemoji = settings.EmojiHuntUseTwemoji;
        EmojiHuntActionType = settings.EmojiHuntActionType;
        EmojiHuntTargetDevice = settings.EmojiHuntTargetDevice;
        EmojiHuntDurationSeconds = settings.EmojiHuntDurationSeconds;
        EmojiHuntIntensityMode = settings.EmojiHuntIntensityMode;
        EmojiHuntFlatIntensity = settings.EmojiHuntFlatIntensity;
        EmojiHuntStartIntensity = settings.EmojiHuntStartIntensity;
        EmojiHuntStepIntensity = settings.EmojiHuntStepIntensity;
        EmojiHuntMaxIntensity = settings.EmojiHuntMaxIntensity;
        EmojiHuntGiveUpPenalty = settings.EmojiHuntGiveUpPenalty;
        EmojiHuntTieToDifficulty = settings.EmojiHuntTieToDifficulty;
        EmojiHuntGuessesPerHint = settings.EmojiHuntGuessesPerHint;
        EmojiHuntSecondsPerHint = settings.EmojiHuntSecondsPerHint;
        EmojiHuntMaxHints = settings.EmojiHuntMaxHints;
        EmojiHuntSkipVotes = settings.EmojiHuntSkipVotes;
        EmojiHuntHintGiftName = settings.EmojiHuntHintGiftName;
        EmojiHuntCompleteGiftName = settings.EmojiHuntCompleteGiftName;
        EmojiHuntHintGiftId = settings.EmojiHuntHintGiftId;
        EmojiHuntCompleteGiftId = settings.EmojiHuntCompleteGiftId;
        EmojiHuntRoundCooldownSeconds = settings.EmojiHuntRoundCooldownSeconds;
        EmojiHuntShocksEnabled = settings.EmojiHuntShocksEnabled;
        EmojiHuntShowGuesserNames = settings.EmojiHuntShowGuesserNames;
        EmojiHuntMaxShocksPerHour = settings.EmojiHuntMaxShocksPerHour;
    }

    /// <summary>
    /// Applies the saved settings in a fixed order of named areas. Inside each area the assignments
    /// run in sequence, so an exception skips only the rest of that area.
    /// </summary>
    void LoadSettings()
    {
        var settings = SettingsService.Load();
        // Keeps the loaded model for later use by the rest of the view model.
        _settings = settings;
        // Setters that save or restart something on change stay quiet while the file is applied.
        _isApplyingSettings = true;
        // Each block is independent and best-effort, so one corrupt or null section can't blank
        // the rest.
        Load("General", () =>
        {
        StartMinimized = settings.StartMinimized;
        LaunchOnStartup = settings.LaunchOnStartup;
        DefaultTikTokUsername = settings.DefaultTikTokUsername ?? string.Empty;
        // The last username joined (RecordUsername keeps it), else the default one.
        Username = string.IsNullOrWhiteSpace(settings.LastUsername) ? DefaultTikTokUsername : settings.LastUsername;
        RecentUsernames.Clear();
        // A missing list counts as empty, and the earlier Clear stops a reload from duplicating
        // entries.
        foreach (var recent in settings.RecentUsernames ?? new()) RecentUsernames.Add(recent);
        TikTokSigningApiKey = settings.TikTokSigningApiKey ?? string.Empty;
        AutoReconnectEnabled = settings.AutoReconnectEnabled;
        SelectedReconnectBackoff = settings.ReconnectBackoff;
        EnableDebugLogging = settings.EnableDebugLogging;
        EnableSoundNotifications = settings.EnableSoundNotifications;
        SelectedTheme = settings.Theme;
        // Missing Discord values become empty strings rather than null.
        DiscordBaseUrl = settings.DiscordBaseUrl ?? "";
        DiscordUsername = settings.LicenseUsername ?? "";
        DiscordAvatarUrl = settings.LicenseAvatarUrl ?? "";
        // Tier, flags and the grace clocks come only from the server and its encrypted cache, never from this file.
        });
        Load("Limits", () =>
        {
        MaxIntensityAllowed = settings.MaxIntensityAllowed;
        MaxDurationAllowedSeconds = settings.MaxDurationAllowedSeconds;
        CooldownSeconds = settings.CooldownSeconds;
        DailyMaxTriggers = settings.DailyMaxTriggers;
        DisablePiShockTriggers = settings.DisablePiShockTriggers;
        DisableBoxGifts = settings.DisableBoxGifts;
        Random1MinIntensity = settings.Random1MinIntensity;
        Random1MaxIntensity = settings.Random1MaxIntensity;
        Random2MinIntensity = settings.Random2MinIntensity;
        Random2MaxIntensity = settings.Random2MaxIntensity;
        GameModeTwoForOne = settings.GameModeTwoForOne;
        });
        Load("Overlays", () =>
        {
        // A stored port of zero or less falls back to 8911.
        OverlayServerPort = settings.OverlayServerPort <= 0 ? 8911 : settings.OverlayServerPort;
        EnableRecentShocksOverlay = settings.EnableRecentShocksOverlay;
        });
        Load("Devices", () =>
        {
        PanicHotkey = settings.PanicHotkey;
        UseGlobalGiftCatalog = settings.UseGlobalGiftCatalog;
        PiShockMaxQueueSize = settings.PiShockMaxQueueSize;
        PiShockUsername = settings.PiShockUsername ?? string.Empty;
        PiShockUsername2 = settings.PiShockUsername2 ?? string.Empty;
        // Both USB settings are assigned while _isApplyingSettings is true, so neither setter
        // starts or stops the link here.
        PiShockUsbEnabled = settings.PiShockUsbEnabled;
        PiShockUsbPort = settings.PiShockUsbPort;
        // Turning OpenShock on during a load does not connect, because the setter checks the
        // loading flag.
        OpenShockEnabled = settings.OpenShockEnabled;
        PiShock2Enabled = settings.PiShock2Enabled;
        OpenShockServer = settings.OpenShockServer;
        });
        Load("PiShock shockers", () =>
        {
        PiShockShockers.Clear();
        // Prefer the structured list; fall back to the older single string joined with underscores.
        if (settings.PiShockShareCodes.Count > 0)
        {
            foreach (var saved in settings.PiShockShareCodes) PiShockShockers.Add(saved);
        }
        else if (!string.IsNullOrWhiteSpace(settings.PiShockShareCode))
        {
            // Splits on underscores, dropping empty pieces and trimming each one, so "abc_
            // def__ghi" yields three entries labelled Shocker 1 to Shocker 3.
            var parts = settings.PiShockShareCode.Split(['_'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            for (var i = 0; i < parts.Length; i++) PiShockShockers.Add(new PiShockDeviceEntry { Label = $"Shocker {i + 1}", ShareCode = parts[i] });
        }
        // Runs after the shocker list is rebuilt, so the target options reflect the loaded
        // devices.
        RefreshShockerTargetOptions();
        });
        Load("OBS", () =>
        {
        IsObsEnabled = settings.ObsEnabled;
        ObsHost = settings.ObsHost;
        ObsPort = settings.ObsPort;
        // A missing password becomes an empty string.
        ObsPassword = settings.ObsPassword ?? string.Empty;
        ObsStackSourceActivations = settings.ObsStackSourceActivations;
        });
        Load("Likes Shock", () =>
        {
        LikesShockEnabled = settings.LikesShockEnabled;
        LikesPerShock = settings.LikesPerShock;
        LikesShockIntensity = settings.LikesShockIntensity;
        LikesShockDurationSeconds = settings.LikesShockDurationSeconds;
        LikesShockActionType = settings.LikesShockActionType;
        LikesShockTargetDevice = settings.LikesShockTargetDevice;
        TestTargetDevice = settings.TestTargetDevice;
        });
        Load("Gift Mapping", () =>
        {
        // Each mapping is normalised before it is added; one that throws is logged and left out,
        // and the rest still load.
        GiftMappings.Clear();
        foreach (var mapping in settings.GiftMappings)
        {
            try
            {
                mapping.Normalize();
                GiftMappings.Add(mapping);
            }
            catch (Exception ex) { DebugLog($"[Settings] Skipped a gift mapping: {ex.Message}"); }
        }
        });
        Load("OBS scene mapping", () =>
        {
        // Same per-item normalise-or-skip pattern as the gift mappings.
        ObsSceneMappings.Clear();
        foreach (var mapping in settings.ObsSceneMappings)
        {
            try
            {
                mapping.Normalize();
                ObsSceneMappings.Add(mapping);
            }
            catch (Exception ex) { DebugLog($"[Settings] Skipped an OBS scene mapping: {ex.Message}"); }
        }
        });
        Load("OBS ignore list", () =>
        {
        // Blank or whitespace names are not added to the ignore set.
        _obsIgnoredSourceNames.Clear();
        foreach (var name in settings.ObsIgnoredSources)
            if (!string.IsNullOrWhiteSpace(name)) _obsIgnoredSourceNames.Add(name);
        });
        Load("Chat Commands", () =>
        {
        // Same per-item normalise-or-skip pattern; a bad command drops only itself.
        ChatCommands.Clear();
        foreach (var command in settings.ChatCommands)
        {
            try
            {
                command.Normalize();
                ChatCommands.Add(command);
            }
            catch (Exception ex) { DebugLog($"[Settings] Skipped a chat command: {ex.Message}"); }
        }
        });
        Load("VIPs", () =>
        {
        VipUsernames.Clear();
        foreach (var username in settings.VipUsernames)
        {
            // Names are compared after NormalizeVip, so two spellings that normalise alike become
            // one entry, and empty results are dropped.
            var normalized = NormalizeVip(username);
            if (!string.IsNullOrEmpty(normalized) && !VipUsernames.Contains(normalized))
                VipUsernames.Add(normalized);
        }
        // Rebuilt once the list is final, so the set matches the loaded names.
        RebuildVipSet();
        });
        Load("Rage Mode", () =>
        {
        RageModeEnabled = settings.RageModeEnabled;
        RageModeGiftName = settings.RageModeGiftName;
        RageModeGiftId = settings.RageModeGiftId;
        RageModePeakIntensity = settings.RageModePeakIntensity;
        RageModeDurationSeconds = settings.RageModeDurationSeconds;
        RageModeCooldownSeconds = settings.RageModeCooldownSeconds;
        RageQueueDepth = settings.RageQueueDepth;
        RageModeActionType = settings.RageModeActionType;
        RageModePattern = settings.RageModePattern;
        RageModeTargetDevice = settings.RageModeTargetDevice;
        // ToList gives the view model its own list rather than sharing the settings one; a missing
        // list becomes empty.
        _rageModeExcludedShockerIds = settings.RageModeExcludedShockerIds?.ToList() ?? [];
        RageModeDisableAfterUse = settings.RageModeDisableAfterUse;
        });
        Load("Rage Modes 2/3", () =>
        {
        // Swap the autosave handler to the NEW objects so we don't mark the profile dirty and
        // persist while we're loading it.
        _rageMode2Config.PropertyChanged -= OnRageProfileConfigChanged;
        _rageMode3Config.PropertyChanged -= OnRageProfileConfigChanged;
        // A missing section becomes a new config; Rage Mode 3 again defaults to the "Random Chaos"
        // pattern.
        RageMode2Config = settings.RageMode2 ?? new RageModeConfig();
        RageMode3Config = settings.RageMode3 ?? new RageModeConfig { Pattern = "Random Chaos" };
        _rageMode2Config.PropertyChanged += OnRageProfileConfigChanged;
        _rageMode3Config.PropertyChanged += OnRageProfileConfigChanged;
        _rageMode2Config.ExcludedShockerIds ??= [];
        _rageMode3Config.ExcludedShockerIds ??= [];
        // Runs after both configs are replaced, so the shocker choices reflect the loaded
        // exclusions.
        RefreshRageShockerChoices();
        });
        Load("Session Recap", () =>
        {
        EnableSessionRecap = settings.EnableSessionRecap;
        });
        Load("Optional Games", () =>
        {
        RouletteEnabled = settings.RouletteEnabled;
        RouletteGiftName = settings.RouletteGiftName;
        RouletteGiftId = settings.RouletteGiftId;
        RouletteChambers = settings.RouletteChambers;
        RouletteBullets = settings.RouletteBullets;
        RouletteShockIntensity = settings.RouletteShockIntensity;
        RouletteShockDurationSeconds = settings.RouletteShockDurationSeconds;
        RouletteActionType = settings.RouletteActionType;
        RouletteSafeBeep = settings.RouletteSafeBeep;
        RouletteTargetDevice = settings.RouletteTargetDevice;
        RouletteCooldownSeconds = settings.RouletteCooldownSeconds;
        RouletteQueueDepth = settings.RouletteQueueDepth;
        ShockPassEnabled = settings.ShockPassEnabled;
        ShockPassPrefix = settings.ShockPassPrefix;
        ShockPassCooldownSeconds = settings.ShockPassCooldownSeconds;
        ShockPassBeepSeconds = settings.ShockPassBeepSeconds;
        // Written to the field with a manual notification, so the ShockPassTensPresetId setter is
        // bypassed while bindings still refresh.
        _shockPassTensPresetId = settings.ShockPassTensPresetId ?? string.Empty;
        OnPropertyChanged(nameof(ShockPassTensPresetId));
        ShockPassMaxIntensity = settings.ShockPassMaxIntensity;
        ShockPassMaxDurationSeconds = settings.ShockPassMaxDurationSeconds;
        ShockPassAnnounceDenials = settings.ShockPassAnnounceDenials;
        ShockPassClampInsteadOfReject = settings.ShockPassClampInsteadOfReject;
        DevCommandsEnabled = settings.DevCommandsEnabled;
        // A missing id becomes an empty string.
        _devShockPass.UserId = settings.DevShockPassUserId ?? string.Empty;
        // These two helpers run inside this area, so an exception from either also skips the
        // Roulette sound and Double Trouble lines below.
        ApplyTikTokSettings(settings);
        ApplyTtsSettings(settings);
        RouletteHitSoundPath = settings.RouletteHitSoundPath;
        RouletteMissSoundPath = settings.RouletteMissSoundPath;
        RouletteSoundVolume = settings.RouletteSoundVolume;
        DoubleTroubleEnabled = settings.DoubleTroubleEnabled;
        DoubleTroubleGiftName = settings.DoubleTroubleGiftName ?? string.Empty;
        DoubleTroubleGiftId = settings.DoubleTroubleGiftId;
        DoubleTroubleMinutes = settings.DoubleTroubleMinutes;
        });
        Load("Wheel of Misfortune", () =>
        {
        WheelSpinEnabled = settings.WheelSpinEnabled;
        WheelGiftName = settings.WheelGiftName;
        WheelGiftId = settings.WheelGiftId;
        WheelMode = settings.WheelMode;
        WheelCooldownSeconds = settings.WheelCooldownSeconds;
        WheelQueueDepth = settings.WheelQueueDepth;
        WheelShockDurationSeconds = settings.WheelShockDurationSeconds;
        WheelTargetDevice = settings.WheelTargetDevice;
        WheelIncludeRage = settings.WheelIncludeRage;
        WheelIncludeJumpscares = settings.WheelIncludeJumpscares;
        WheelIncludeOpenSeason = settings.WheelIncludeOpenSeason;
        WheelIncludeFuzzyBuzzy = settings.WheelIncludeFuzzyBuzzy;
        WheelIncludeTriggerHappy = settings.WheelIncludeTriggerHappy;
        WheelIncludeDoubleTrouble = settings.WheelIncludeDoubleTrouble;
        WheelIncludeShockBox = settings.WheelIncludeShockBox;
        WheelIncludeTens = settings.WheelIncludeTens;
        WheelCustomSegments.Clear();
        // A missing list is treated as empty before the collection is refilled.
        foreach (var seg in settings.WheelCustomSegments ?? []) WheelCustomSegments.Add(seg);
        WheelName = settings.WheelName ?? string.Empty;
        WheelIncludeMegaUltra = settings.WheelIncludeMegaUltra;
        // Copies into the existing WheelStyle object instead of replacing it.
        WheelStyle.CopyFrom(settings.WheelStyle);
        ApplyExtraWheelSettings(settings);
        ApplySoundSettings(settings);
        // The three timed events share one helper, each paired with its own saved section.
        ApplyTimedEventSettings(OpenSeason, settings.OpenSeason);
        ApplyTimedEventSettings(FuzzyBuzzy, settings.FuzzyBuzzy);
        ApplyTimedEventSettings(TriggerHappy, settings.TriggerHappy);
        ApplyCarouselSettings(settings);
        ApplyBattleTwistSettings(settings);
        });
        Load("Word Games", () =>
        {
        WordGameEnabled = settings.WordGameEnabled;
        WordGameSeedLetters = settings.WordGameSeedLetters;
        WordGameCategories = settings.WordGameCategories;
        WordGameActionType = settings.WordGameActionType;
        WordGameTargetDevice = settings.WordGameTargetDevice;
        WordGameDurationSeconds = settings.WordGameDurationSeconds;
        WordGameHintGiftName = settings.WordGameHintGiftName;
        WordGameHintGiftId = settings.WordGameHintGiftId;
        WordGameCompleteGiftName = settings.WordGameCompleteGiftName;
        WordGameCompleteGiftId = settings.WordGameCompleteGiftId;
        WordGameIntensityMode = settings.WordGameIntensityMode;
        WordGameFlatIntensity = settings.WordGameFlatIntensity;
        WordGameStartIntensity = settings.WordGameStartIntensity;
        WordGameStepIntensity = settings.WordGameStepIntensity;
        WordGameMaxIntensity = settings.WordGameMaxIntensity;
        WordGameTieToDifficulty = settings.WordGameTieToDifficulty;
        WordGameGiveUpPenalty = settings.WordGameGiveUpPenalty;
        WordGameProgressiveDifficulty = settings.WordGameProgressiveDifficulty;
        WordGameStartDifficulty = settings.WordGameStartDifficulty;
        WordGameEasyCount = settings.WordGameEasyCount;
        WordGameMediumCount = settings.WordGameMediumCount;
        WordGameHardCount = settings.WordGameHardCount;
        WordGameVeryHardCount = settings.WordGameVeryHardCount;
        WordGameEndAfterRun = settings.WordGameEndAfterRun;
        WordGameGuessesPerHint = settings.WordGameGuessesPerHint;
        WordGameSecondsPerHint = settings.WordGameSecondsPerHint;
        WordGameMaxHints = settings.WordGameMaxHints;
        WordGameSkipVotes = settings.WordGameSkipVotes;
        WordGameRoundCooldownSeconds = settings.WordGameRoundCooldownSeconds;
        WordGameMaxShocksPerHour = settings.WordGameMaxShocksPerHour;
        WordGameShocksEnabled = settings.WordGameShocksEnabled;
        WordGameShowGuesserNames = settings.WordGameShowGuesserNames;
        });
        // Each game loads in its own area, so one failing game leaves the others applied.
        Load("Hangman", () => ApplyHangmanSettings(settings));
        Load("Emoji Hunt", () => ApplyEmojiHuntSettings(settings));
        Load("Tens", () => ApplyTensSettings(settings));
        Load("Plinko", () => ApplyPlinkoSettings(settings));
        Load("Fishing", () => ApplyFishingSettings(settings));
        Load("Shock Box", () => ApplyShockBoxSettings(settings));
        Load("Jumpscare", () =>
        {
        // Field written directly, then both the folder path and the effective path are announced.
        _jumpscareFolderPath = settings.JumpscareFolderPath ?? string.Empty;
        OnPropertyChanged(nameof(JumpscareFolderPath));
        OnPropertyChanged(nameof(JumpscareFolderEffectivePath));
        // A stored limit of zero or less falls back to 15 seconds.
        JumpscareMaxSeconds = settings.JumpscareMaxSeconds <= 0 ? 15 : settings.JumpscareMaxSeconds;
        JumpscareMappings.Clear();
        foreach (var mapping in settings.JumpscareMappings)
        {
            try { mapping.Normalize(); JumpscareMappings.Add(mapping); }
            catch (Exception ex) { DebugLog($"[Settings] Skipped a jumpscare mapping: {ex.Message}"); }
        }
        // Selects the first mapping, or null when none loaded.
        SelectedJumpscareMapping = JumpscareMappings.FirstOrDefault();
        // Runs after the folder path and mappings are set.
        RefreshJumpscareClips();
        // Field written directly, so the JumpscareEnabled setter's logic is skipped and only the
        // notification is raised.
        _jumpscareEnabled = settings.JumpscareEnabled;
        OnPropertyChanged(nameof(JumpscareEnabled));
        EnableJumpscareBannerOverlay = settings.EnableJumpscareBannerOverlay;
        EnableJumpscareClipOverlay = settings.EnableJumpscareClipOverlay;
        _jumpscareLikesEnabled = settings.JumpscareLikesEnabled;
        OnPropertyChanged(nameof(JumpscareLikesEnabled));
        // Floored at 1, so a saved 0 becomes 1.
        _jumpscareLikesPerTrigger = Math.Max(1, settings.JumpscareLikesPerTrigger);
        OnPropertyChanged(nameof(JumpscareLikesPerTrigger));
        // A blank clip name becomes "__random__".
        _jumpscareLikesClipFileName = string.IsNullOrWhiteSpace(settings.JumpscareLikesClipFileName)
            ? "__random__"
            : settings.JumpscareLikesClipFileName;
        OnPropertyChanged(nameof(JumpscareLikesClipFileName));
        // Clamped to 0–100.
        _jumpscareLikesVolume = Math.Clamp(settings.JumpscareLikesVolume, 0, 100);
        OnPropertyChanged(nameof(JumpscareLikesVolume));
        });
        Load("TikFinity", () =>
        {
        TikFinityActions.Clear();
        foreach (var action in settings.TikFinityActions)
        {
            try
            {
                action.Normalize();
                TikFinityActions.Add(action);
            }
            catch (Exception ex) { DebugLog($"[Settings] Skipped a TikFinity action: {ex.Message}"); }
        }
        TikFinityPort = settings.TikFinityPort;
        // Origins are joined one per line, and an empty list shows the default TikFinity origin
        // instead.
        TikFinityAllowedOriginsText = settings.TikFinityAllowedOrigins.Count > 0
            ? string.Join(Environment.NewLine, settings.TikFinityAllowedOrigins)
            : "https://tikfinity.zerody.one";
        // Assigned after the port and the origin text, so both already hold loaded values when
        // this setter runs.
        TikFinityEnabled = settings.TikFinityEnabled;
        });
        // Reached after every area, because Load catches each area's exception.
        _isApplyingSettings = false;

        // Runs one area and logs any exception with its name instead of letting it reach the
        // caller.
        void Load(string area, Action load)
        {
            try { load(); }
            catch (Exception ex) { DebugLog($"[Settings] Failed to load '{area}': {ex.Message}"); }
        }
    }
}
