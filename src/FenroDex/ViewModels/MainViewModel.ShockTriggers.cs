/*
 * Turns mapped gift events into PiShock device actions and keeps the bookkeeping around them:
 * per-gift cooldowns, a daily trigger cap that resets at local midnight, a cap on pending PiShock
 * work, and a recent-shocks feed and overlay. TryTriggerPiShock runs the gates, works out
 * intensity, duration and action for each activation, records the trigger and posts a closure to
 * the single-reader channel. When that closure runs, it logs the shock and calls
 * ExecutePiShockActionAsync or ExecutePiShockOscillatingAsync; the oscillating path sends timed
 * pulses that follow a wave. ExecutePiShockSingleHttpAsync posts one operation to one shocker over
 * HTTP, with retries. RecordRecentShock feeds the in-app gift list and a JSON state file in the
 * overlay folder, which the generated HTML page polls at a local URL on OverlayServerPort.
 * CollectSettings copies live values into _settings before SaveSettingsInternalAsync writes them,
 * and RecordUsername maintains the recent-username list.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using FenroDex.Models;
using FenroDex.Services;
using MessageBox = System.Windows.MessageBox;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // The settings as last loaded or collected; SaveSettingsInternalAsync writes them.
    private SettingsModel _settings = new();

    // Cooldowns and the daily trigger limit.
    private readonly ConcurrentDictionary<string, DateTime> _lastTriggerTimes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// IsDailyLimitReached and RecordTrigger both take this lock, so the midnight reset and the
    /// increment of the two fields below never interleave between threads.
    /// </summary>
    private readonly object _triggerLock = new();
    /// <summary>
    /// Triggers counted since _dailyTriggerResetDate. No timer clears it: the first check or record
    /// made on a new local date sets it back to 0.
    /// </summary>
    private int _dailyTriggerCount;
    /// <summary>
    /// Uses the local date (DateTime.Today), so the daily count rolls over at local midnight, while
    /// cooldown timestamps are kept in UTC.
    /// </summary>
    private DateTime _dailyTriggerResetDate = DateTime.Today;

    // The per-wheeler PiShock queue: device actions run one after another; _piShockQueuePending
    // counts the ones queued and not yet finished.
    private readonly Channel<Func<Task>> _piShockQueue = Channel.CreateUnbounded<Func<Task>>(
        new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// TryTriggerPiShock raises this before each channel write and lowers it again if the write
    /// fails. It is read atomically and compared with PiShockMaxQueueSize to decide whether further
    /// actions are dropped.
    /// </summary>
    private int _piShockQueuePending;

    // Rage state: _rageActive while a barrage runs; the overlay pair drives the RAGE banner.
    private volatile bool _rageActive;
    /// <summary>
    /// This and _overlayRageUser make up the "rage" block of recent-shocks.json. While it is true,
    /// the overlay page shows the banner in place of the shock cards.
    /// </summary>
    private volatile bool _overlayRageActive;
    private string? _overlayRageUser;

    // The recent-shocks overlay: the newest entries first.
    private readonly List<(long Seq, string Timestamp, string User, string Gift, string Action, int Intensity, double Duration, bool IsRage)> _recentShocks = new();
    /// <summary>
    /// Guards _recentShocks and _recentShockSeq. It is held only while the list is edited or
    /// copied, never during file I/O.
    /// </summary>
    private readonly object _recentShocksLock = new();
    /// <summary>
    /// A separate lock for the temp-file write and rename, so disk I/O never holds up threads
    /// waiting on the list lock.
    /// </summary>
    private readonly object _recentShocksWriteLock = new();
    /// <summary>
    /// Only pre-incremented under _recentShocksLock, so each entry gets a distinct, rising number
    /// that becomes the numeric part of its overlay id.
    /// </summary>
    private long _recentShockSeq;

    /// <summary>
    /// Starts at 50 until a value is assigned through DailyMaxTriggers; 0 switches the cap off in
    /// IsDailyLimitReached.
    /// </summary>
    private int _dailyMaxTriggers = 50;
    private bool _gameModeTwoForOne;
    private int _piShockMaxQueueSize;
    private bool _enableRecentShocksOverlay;

    /// <summary>Triggers allowed per day; 0 = no limit.</summary>
    public int DailyMaxTriggers
    {
        get => _dailyMaxTriggers;
        set => SetField(ref _dailyMaxTriggers, value);
    }

    /// <summary>Game Mode 2-for-1: every gift trigger fires twice.</summary>
    public bool GameModeTwoForOne
    {
        get => _gameModeTwoForOne;
        set => SetField(ref _gameModeTwoForOne, value);
    }

    /// <summary>How many PiShock actions may wait in the queue; 0 = no cap.</summary>
    public int PiShockMaxQueueSize
    {
        get => _piShockMaxQueueSize;
        set => SetField(ref _piShockMaxQueueSize, value);
    }

    public bool EnableRecentShocksOverlay
    {
        get => _enableRecentShocksOverlay;
        set
        {
            // UpdateOverlayServer runs only when SetField reports that the value changed, so
            // assigning the same value again does not refresh the overlay server.
            if (SetField(ref _enableRecentShocksOverlay, value))
            {
                UpdateOverlayServer();
            }
        }
    }

    /// <summary>Writes the current settings to disk.</summary>
    private Task SaveSettingsInternalAsync() => SettingsService.SaveAsync(_settings);

    /// <summary>
    /// The live values back into <see cref="_settings"/> before a save: the mirror of LoadSettings, area by
    /// area, through each area's own Collect*Settings where it has one. Call on the UI thread. The licence
    /// fields are not written here: the licence state is kept in its encrypted cache.
    /// </summary>
    private void CollectSettings()
    {
        // s is the same object as _settings, so every assignment below changes the instance that
        // SaveSettingsInternalAsync serializes; nothing here writes to disk.
        var s = _settings;

        s.StartMinimized = StartMinimized;
        s.LaunchOnStartup = LaunchOnStartup;
        s.DefaultTikTokUsername = DefaultTikTokUsername;
        s.AutoReconnectEnabled = AutoReconnectEnabled;
        s.ReconnectBackoff = SelectedReconnectBackoff;
        s.TikTokSigningApiKey = TikTokSigningApiKey;
        s.EnableDebugLogging = EnableDebugLogging;
        s.EnableSoundNotifications = EnableSoundNotifications;
        s.Theme = SelectedTheme;
        s.DiscordBaseUrl = DiscordBaseUrl;

        // Limits
        s.MaxIntensityAllowed = MaxIntensityAllowed;
        s.MaxDurationAllowedSeconds = MaxDurationAllowedSeconds;
        s.CooldownSeconds = CooldownSeconds;
        s.DailyMaxTriggers = DailyMaxTriggers;
        s.DisablePiShockTriggers = DisablePiShockTriggers;
        s.DisableBoxGifts = DisableBoxGifts;
        s.Random1MinIntensity = Random1MinIntensity;
        s.Random1MaxIntensity = Random1MaxIntensity;
        s.Random2MinIntensity = Random2MinIntensity;
        s.Random2MaxIntensity = Random2MaxIntensity;
        s.GameModeTwoForOne = GameModeTwoForOne;

        // Overlays and devices
        s.OverlayServerPort = OverlayServerPort;
        s.EnableRecentShocksOverlay = EnableRecentShocksOverlay;
        s.PanicHotkey = PanicHotkey;
        s.UseGlobalGiftCatalog = UseGlobalGiftCatalog;
        s.PiShockMaxQueueSize = PiShockMaxQueueSize;
        s.PiShockUsername = PiShockUsername;
        s.PiShockUsername2 = PiShockUsername2;
        s.PiShockUsbEnabled = PiShockUsbEnabled;
        s.PiShockUsbPort = PiShockUsbPort;
        s.OpenShockEnabled = OpenShockEnabled;
        s.PiShock2Enabled = PiShock2Enabled;
        s.OpenShockServer = OpenShockServer;
        // This helper receives no argument and does its own writing of the shocker list into the
        // settings.
        CollectPiShockShockersForSettings();

        // OBS
        s.ObsEnabled = IsObsEnabled;
        s.ObsHost = ObsHost;
        s.ObsPort = ObsPort;
        s.ObsPassword = ObsPassword;
        s.ObsStackSourceActivations = ObsStackSourceActivations;
        // Each ToList here takes a snapshot. Later edits to the live collection do not reach the
        // saved settings until CollectSettings runs again.
        s.ObsSceneMappings = ObsSceneMappings.ToList();
        s.ObsIgnoredSources = _obsIgnoredSourceNames.ToList();

        // Likes Shock, gift mappings, chat commands, VIPs
        s.LikesShockEnabled = LikesShockEnabled;
        s.LikesPerShock = LikesPerShock;
        s.LikesShockIntensity = LikesShockIntensity;
        s.LikesShockDurationSeconds = LikesShockDurationSeconds;
        s.LikesShockActionType = LikesShockActionType;
        s.LikesShockTargetDevice = LikesShockTargetDevice;
        s.TestTargetDevice = TestTargetDevice;
        s.GiftMappings = GiftMappings.ToList();
        s.ChatCommands = ChatCommands.ToList();
        s.VipUsernames = VipUsernames.ToList();

        // Rage Mode 1-3
        s.RageModeEnabled = RageModeEnabled;
        s.RageModeGiftName = RageModeGiftName;
        s.RageModeGiftId = RageModeGiftId;
        s.RageModePeakIntensity = RageModePeakIntensity;
        s.RageModeDurationSeconds = RageModeDurationSeconds;
        s.RageModeCooldownSeconds = RageModeCooldownSeconds;
        s.RageQueueDepth = RageQueueDepth;
        s.RageModeActionType = RageModeActionType;
        s.RageModePattern = RageModePattern;
        s.RageModeTargetDevice = RageModeTargetDevice;
        // The excluded shocker ids are copied from a private field rather than a bound property,
        // using the same snapshot approach.
        s.RageModeExcludedShockerIds = _rageModeExcludedShockerIds.ToList();
        s.RageModeDisableAfterUse = RageModeDisableAfterUse;
        s.RageMode2 = RageMode2Config;
        s.RageMode3 = RageMode3Config;
        s.EnableSessionRecap = EnableSessionRecap;

        // Optional games: roulette, Shock Pass, TikTok, TTS, Double Trouble
        s.RouletteEnabled = RouletteEnabled;
        s.RouletteGiftName = RouletteGiftName;
        s.RouletteGiftId = RouletteGiftId;
        s.RouletteChambers = RouletteChambers;
        s.RouletteBullets = RouletteBullets;
        s.RouletteShockIntensity = RouletteShockIntensity;
        s.RouletteShockDurationSeconds = RouletteShockDurationSeconds;
        s.RouletteActionType = RouletteActionType;
        s.RouletteSafeBeep = RouletteSafeBeep;
        s.RouletteTargetDevice = RouletteTargetDevice;
        s.RouletteCooldownSeconds = RouletteCooldownSeconds;
        s.RouletteQueueDepth = RouletteQueueDepth;
        s.ShockPassEnabled = ShockPassEnabled;
        s.ShockPassPrefix = ShockPassPrefix;
        s.ShockPassCooldownSeconds = ShockPassCooldownSeconds;
        s.ShockPassBeepSeconds = ShockPassBeepSeconds;
        // Reads the backing field directly, not a property.
        s.ShockPassTensPresetId = _shockPassTensPresetId;
        s.ShockPassMaxIntensity = ShockPassMaxIntensity;
        s.ShockPassMaxDurationSeconds = ShockPassMaxDurationSeconds;
        s.ShockPassAnnounceDenials = ShockPassAnnounceDenials;
        s.ShockPassClampInsteadOfReject = ShockPassClampInsteadOfReject;
        s.DevCommandsEnabled = DevCommandsEnabled;
        // Only the user id of _devShockPass is persisted.
        s.DevShockPassUserId = _devShockPass.UserId;
        CollectTikTokSettings();
        s.TtsEnabled = TtsEnabled;
        s.TtsMinMemberLevel = TtsMinMemberLevel;
        s.TtsSubscribersOnly = TtsSubscribersOnly;
        s.TtsModeratorsOnly = TtsModeratorsOnly;
        s.TtsAssignedUsersOnly = TtsAssignedUsersOnly;
        s.TtsRandomVoice = TtsRandomVoice;
        s.TtsFavouritesOnly = TtsFavouritesOnly;
        s.TtsReadEveryMessage = TtsReadEveryMessage;
        s.TtsReadHostMessages = TtsReadHostMessages;
        s.TtsPrefix = TtsPrefix;
        s.TtsAnnounceDenials = TtsAnnounceDenials;
        s.TtsSkipLinks = TtsSkipLinks;
        s.TtsDefaultVoiceId = TtsDefaultVoiceId;
        s.TtsDefaultVoiceName = TtsDefaultVoiceName;
        s.TtsVolume = TtsVolume;
        s.TtsSpeed = TtsSpeed;
        s.TtsMaxCharacters = TtsMaxCharacters;
        s.TtsCooldownSeconds = TtsCooldownSeconds;
        s.TtsGlobalCooldownSeconds = TtsGlobalCooldownSeconds;
        s.TtsReadUsername = TtsReadUsername;
        // Only the UseCases value of the selected category is stored, not the category object.
        s.TtsVoiceCategory = TtsSelectedCategory.UseCases;
        s.TtsModelChosen = _ttsModelChosen;
        // When no model is selected, the previously stored id is kept, so clearing the selection
        // does not erase the saved model.
        s.TtsModelId = SelectedTtsModel?.Id ?? s.TtsModelId;
        s.RouletteHitSoundPath = RouletteHitSoundPath;
        s.RouletteMissSoundPath = RouletteMissSoundPath;
        s.RouletteSoundVolume = RouletteSoundVolume;
        s.DoubleTroubleEnabled = DoubleTroubleEnabled;
        s.DoubleTroubleGiftName = DoubleTroubleGiftName;
        s.DoubleTroubleGiftId = DoubleTroubleGiftId;
        s.DoubleTroubleMinutes = DoubleTroubleMinutes;

        // Wheel of Misfortune, the extra wheels, sounds, timed events, carousel, battle twists
        s.WheelSpinEnabled = WheelSpinEnabled;
        s.WheelGiftName = WheelGiftName;
        s.WheelGiftId = WheelGiftId;
        s.WheelMode = WheelMode;
        s.WheelCooldownSeconds = WheelCooldownSeconds;
        s.WheelQueueDepth = WheelQueueDepth;
        s.WheelShockDurationSeconds = WheelShockDurationSeconds;
        s.WheelTargetDevice = WheelTargetDevice;
        s.WheelIncludeRage = WheelIncludeRage;
        s.WheelIncludeJumpscares = WheelIncludeJumpscares;
        s.WheelIncludeOpenSeason = WheelIncludeOpenSeason;
        s.WheelIncludeFuzzyBuzzy = WheelIncludeFuzzyBuzzy;
        s.WheelIncludeTriggerHappy = WheelIncludeTriggerHappy;
        s.WheelIncludeDoubleTrouble = WheelIncludeDoubleTrouble;
        s.WheelIncludeShockBox = WheelIncludeShockBox;
        s.WheelIncludeTens = WheelIncludeTens;
        s.WheelCustomSegments = WheelCustomSegments.ToList();
        s.WheelName = WheelName;
        s.WheelIncludeMegaUltra = WheelIncludeMegaUltra;
        s.WheelStyle = WheelStyle;
        // These helpers write their own areas of the settings without being passed s, while
        // CollectCarouselSettings and CollectBattleTwistSettings below are handed s explicitly.
        SaveExtraWheelSettings();
        CollectSoundSettings();
        s.OpenSeason = OpenSeason;
        s.FuzzyBuzzy = FuzzyBuzzy;
        s.TriggerHappy = TriggerHappy;
        CollectCarouselSettings(s);
        CollectBattleTwistSettings(s);

        // Word Hunt
        s.WordGameEnabled = WordGameEnabled;
        s.WordGameSeedLetters = WordGameSeedLetters;
        s.WordGameCategories = WordGameCategories;
        s.WordGameActionType = WordGameActionType;
        s.WordGameTargetDevice = WordGameTargetDevice;
        s.WordGameDurationSeconds = WordGameDurationSeconds;
        s.WordGameHintGiftName = WordGameHintGiftName;
        s.WordGameHintGiftId = WordGameHintGiftId;
        s.WordGameCompleteGiftName = WordGameCompleteGiftName;
        s.WordGameCompleteGiftId = WordGameCompleteGiftId;
        s.WordGameIntensityMode = WordGameIntensityMode;
        s.WordGameFlatIntensity = WordGameFlatIntensity;
        s.WordGameStartIntensity = WordGameStartIntensity;
        s.WordGameStepIntensity = WordGameStepIntensity;
        s.WordGameMaxIntensity = WordGameMaxIntensity;
        s.WordGameTieToDifficulty = WordGameTieToDifficulty;
        s.WordGameGiveUpPenalty = WordGameGiveUpPenalty;
        s.WordGameProgressiveDifficulty = WordGameProgressiveDifficulty;
        s.WordGameStartDifficulty = WordGameStartDifficulty;
        s.WordGameEasyCount = WordGameEasyCount;
        s.WordGameMediumCount = WordGameMediumCount;
        s.WordGameHardCount = WordGameHardCount;
        s.WordGameVeryHardCount = WordGameVeryHardCount;
        s.WordGameEndAfterRun = WordGameEndAfterRun;
        s.WordGameGuessesPerHint = WordGameGuessesPerHint;
        s.WordGameSecondsPerHint = WordGameSecondsPerHint;
        s.WordGameMaxHints = WordGameMaxHints;
        s.WordGameSkipVotes = WordGameSkipVotes;
        s.WordGameRoundCooldownSeconds = WordGameRoundCooldownSeconds;
        s.WordGameMaxShocksPerHour = WordGameMaxShocksPerHour;
        s.WordGameShocksEnabled = WordGameShocksEnabled;
        s.WordGameShowGuesserNames = WordGameShowGuesserNames;

        CollectHangmanSettings();

        // Emoji Hunt
        s.EmojiHuntEnabled = EmojiHuntEnabled;
        s.EmojiHuntCategories = EmojiHuntCategories;
        s.EmojiHuntProgressiveDifficulty = EmojiHuntProgressiveDifficulty;
        s.EmojiHuntStartDifficulty = EmojiHuntStartDifficulty;
        s.EmojiHuntEasyCount = EmojiHuntEasyCount;
        s.EmojiHuntMediumCount = EmojiHuntMediumCount;
        s.EmojiHuntHardCount = EmojiHuntHardCount;
        s.EmojiHuntExtremeCount = EmojiHuntExtremeCount;
        s.EmojiHuntEndAfterRun = EmojiHuntEndAfterRun;
        s.EmojiHuntShapeEasy = EmojiHuntShapeEasy;
        s.EmojiHuntShapeHard = EmojiHuntShapeHard;
        s.EmojiHuntPartLockIn = EmojiHuntPartLockIn;
        s.EmojiHuntUseTwemoji = EmojiHuntUseTwemoji;
        s.EmojiHuntActionType = EmojiHuntActionType;
        s.EmojiHuntTargetDevice = EmojiHuntTargetDevice;
        s.EmojiHuntDurationSeconds = EmojiHuntDurationSeconds;
        s.EmojiHuntIntensityMode = EmojiHuntIntensityMode;
        s.EmojiHuntFlatIntensity = EmojiHuntFlatIntensity;
        s.EmojiHuntStartIntensity = EmojiHuntStartIntensity;
        s.EmojiHuntStepIntensity = EmojiHuntStepIntensity;
        s.EmojiHuntMaxIntensity = EmojiHuntMaxIntensity;
        s.EmojiHuntGiveUpPenalty = EmojiHuntGiveUpPenalty;
        s.EmojiHuntTieToDifficulty = EmojiHuntTieToDifficulty;
        s.EmojiHuntGuessesPerHint = EmojiHuntGuessesPerHint;
        s.EmojiHuntSecondsPerHint = EmojiHuntSecondsPerHint;
        s.EmojiHuntMaxHints = EmojiHuntMaxHints;
        s.EmojiHuntSkipVotes = EmojiHuntSkipVotes;
        s.EmojiHuntHintGiftName = EmojiHuntHintGiftName;
        s.EmojiHuntCompleteGiftName = EmojiHuntCompleteGiftName;
        s.EmojiHuntHintGiftId = EmojiHuntHintGiftId;
        s.EmojiHuntCompleteGiftId = EmojiHuntCompleteGiftId;
        s.EmojiHuntRoundCooldownSeconds = EmojiHuntRoundCooldownSeconds;
        s.EmojiHuntShocksEnabled = EmojiHuntShocksEnabled;
        s.EmojiHuntShowGuesserNames = EmojiHuntShowGuesserNames;
        s.EmojiHuntMaxShocksPerHour = EmojiHuntMaxShocksPerHour;

        // TENS (with the Mega Ultra Rage rules), Plinko, fishing, Shock Box
        CollectTensSettings();
        CollectPlinkoSettings();
        CollectFishingSettings();
        CollectShockBoxSettings();

        // Jumpscares
        s.JumpscareFolderPath = _jumpscareFolderPath;
        s.JumpscareMaxSeconds = JumpscareMaxSeconds;
        s.JumpscareMappings = JumpscareMappings.ToList();
        s.JumpscareEnabled = _jumpscareEnabled;
        s.EnableJumpscareBannerOverlay = EnableJumpscareBannerOverlay;
        s.EnableJumpscareClipOverlay = EnableJumpscareClipOverlay;
        s.JumpscareLikesEnabled = _jumpscareLikesEnabled;
        s.JumpscareLikesPerTrigger = _jumpscareLikesPerTrigger;
        s.JumpscareLikesClipFileName = _jumpscareLikesClipFileName;
        s.JumpscareLikesVolume = _jumpscareLikesVolume;

        // TikFinity: one allowed origin per line
        s.TikFinityActions = TikFinityActions.ToList();
        s.TikFinityPort = TikFinityPort;
        // Splits on CR and LF, trims each entry and drops empty ones. For example, "a\r\n\r\n  b "
        // gives ["a", "b"], and a null text gives an empty list.
        s.TikFinityAllowedOrigins = (TikFinityAllowedOriginsText ?? string.Empty)
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        s.TikFinityEnabled = TikFinityEnabled;
    }

    /// <summary>
    /// Sends one operation to one shocker as a JSON POST, with the account's key and username in
    /// headers. It returns true on 204 or any other success status. It returns false after a
    /// non-retried error status, an exhausted timeout or request failure, or any other exception.
    /// With noRetry there is a single attempt; otherwise up to three, waiting 1000 ms and then 2000
    /// ms between them.
    /// </summary>
    private async Task<bool> ExecutePiShockSingleHttpAsync(
        string actionType, int op, int intensity, int durationMs, PiShockDeviceEntry shocker, bool noRetry = false)
    {
        // System.Text.Json keeps the property names as written, so the body is
        // {"Op":…,"Intensity":…,"Duration":…} with the duration in milliseconds.
        var payload = new
        {
            Op = op,
            Intensity = intensity,
            Duration = durationMs
        };

        const int maxRetries = 2;
        const int retryDelayMs = 1000;

        // retryCount counts extra attempts, so the loop runs retryCount + 1 times: once with
        // noRetry, three times otherwise.
        int retryCount = noRetry ? 0 : maxRetries;
        for (int attempt = 0; attempt <= retryCount; attempt++)
        {
            try
            {
                DebugLog($"[PiShock] via HTTP to Shocker #{shocker.ShockerId} ({shocker.Label}): " +
                    $"Op={op}, Intensity={intensity}, Duration={durationMs}ms" +
                    (attempt > 0 ? $" (retry {attempt}/{maxRetries})" : ""));

                var json = JsonSerializer.Serialize(payload);
                var url = $"https://api.pishock.com/Shockers/{shocker.ShockerId}";
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // Credentials are chosen per shocker.Account, so one batch can go out under
                // different accounts' keys.
                var (apiKey, username) = CredentialsFor(shocker.Account);
                request.Headers.Add("X-PiShock-Api-Key", apiKey);
                request.Headers.Add("X-PiShock-Username", username);

                HttpResponseMessage response = await s_httpClient.SendAsync(request).ConfigureAwait(false);
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                DebugLog($"[PiShock] HTTP Response for Shocker #{shocker.ShockerId}: {response.StatusCode} — {responseBody}");

                var statusCode = (int)response.StatusCode;
                // 204 is treated as success straight away, before any retry or error handling.
                if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                    return true;

                // Only 429 and 5xx are retried, and only while attempts remain. A 503 on the first
                // attempt waits 1000 ms and on the second waits 2000 ms. On the last attempt it
                // falls through and is reported as "Shocker or share paused".
                if (attempt < retryCount)
                {
                    if (statusCode == 429 || statusCode >= 500)
                    {
                        var delay = (attempt + 1) * retryDelayMs;
                        DebugLog($"[PiShock] Transient error for Shocker #{shocker.ShockerId} ({response.StatusCode}), retrying in {delay}ms...");
                        await Task.Delay(delay).ConfigureAwait(false);
                        continue;
                    }
                }

                // Any other error status is not retried: a 404 on the first attempt returns false
                // at once.
                if (!response.IsSuccessStatusCode)
                {
                    // Known status codes get a readable message; anything else shows the raw
                    // response body.
                    var errorMsg = statusCode switch
                    {
                        404 => "Shocker not found",
                        405 => "Operation not allowed",
                        406 => "Device firmware not V3",
                        410 => "Share locked",
                        412 => "Intensity out of bounds",
                        416 => "Duration exceeds limits",
                        503 => "Shocker or share paused",
                        _ => responseBody
                    };
                    // Invoke blocks this background thread until the UI thread has shown the
                    // error, so the failure is visible before false is returned.
                    _dispatcher.Invoke(() => ShowError($"PiShock error for {shocker.Label}: {errorMsg}"));
                    return false;
                }

                // Success codes other than 204, such as 200, also count as delivered.
                return true;
            }
            catch (TaskCanceledException)
            {
                // An HttpClient timeout surfaces as TaskCanceledException. It is retried with the
                // same growing delay, and the last attempt logs and gives up.
                if (attempt < retryCount)
                    await Task.Delay((attempt + 1) * retryDelayMs).ConfigureAwait(false);
                else
                {
                    DebugLog($"[PiShock] HTTP timed out for Shocker #{shocker.ShockerId} after retries");
                    return false;
                }
            }
            catch (HttpRequestException ex)
            {
                if (attempt < retryCount)
                    await Task.Delay((attempt + 1) * retryDelayMs).ConfigureAwait(false);
                else
                {
                    DebugLog($"[PiShock] HTTP failed for Shocker #{shocker.ShockerId} after retries");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any other exception, such as a JSON or header error, ends the call at once
                // without retrying.
                DebugLog($"[PiShock] HTTP failed for Shocker #{shocker.ShockerId}: {ex.Message}");
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// The gates run in order (rage barrage, missing or disabled rule, global disable, daily cap,
    /// cooldown), and each one returns before anything is recorded. A skipped gift therefore
    /// neither starts a cooldown nor counts toward the day. Passing gifts become one or more queued
    /// actions, and the resolved* arguments let a caller fix the first activation's values.
    /// </summary>
    private void TryTriggerPiShock(
        GiftMappingRule mapping, int count, string giftName, string username,
        int resolvedIntensity = 0, double resolvedDuration = 0, string? resolvedAction = null)
    {
        // Skip if rage mode is active
        if (_rageActive)
        {
            DebugLog($"[PiShock] Skipping trigger for '{giftName}': RAGE MODE in progress");
            return;
        }

        if (mapping is null || !mapping.IsEnabled)
        {
            DebugLog($"[PiShock] Skipping trigger for '{giftName}': {(mapping is null ? "no mapping" : "mapping disabled")}");
            return;
        }

        // Check global disable
        if (DisablePiShockTriggers)
        {
            DebugLog($"[PiShock] Skipping trigger for '{giftName}': PiShock triggers globally disabled");
            return;
        }

        // Check daily limit
        if (IsDailyLimitReached())
        {
            DebugLog($"[PiShock] Skipping trigger for '{giftName}': daily limit reached ({_dailyTriggerCount}/{DailyMaxTriggers})");
            // StatusMessage is set through the dispatcher because this method can run off the UI
            // thread.
            _dispatcher.Invoke(() => StatusMessage = $"Daily trigger limit reached ({DailyMaxTriggers}).");
            return;
        }

        // The rule's own cooldown, else the app-wide one.
        if (IsCooldownActive(giftName, mapping.CooldownOverrideSeconds > 0 ? mapping.CooldownOverrideSeconds : CooldownSeconds))
        {
            DebugLog($"[PiShock] Skipping trigger for '{giftName}': cooldown active");
            return;
        }

        mapping.Normalize();

        // A count of 0 or less still produces one activation.
        var activations = Math.Max(1, count);

        // Game Mode 2-for-1: double every trigger.
        var actionRepetitions = GameModeTwoForOne ? activations * 2 : activations;

        DebugLog($"[PiShock] Triggering '{giftName}': action={mapping.ActionType}, activations={actionRepetitions}, 2for1={GameModeTwoForOne}");

        for (int activation = 0; activation < actionRepetitions; activation++)
        {
            // The first activation already passed the check above; later ones re-check because
            // each RecordTrigger raises the count. Example with a cap of 50 and 48 used: a gift of
            // 3 under 2-for-1 (6 actions) runs two, then drops the remaining four.
            if (activation > 0 && IsDailyLimitReached())
            {
                DebugLog($"[PiShock] Daily limit reached ({_dailyTriggerCount}/{DailyMaxTriggers}), dropping {actionRepetitions - activation} action(s)");
                _dispatcher.Invoke(() => StatusMessage = $"Daily trigger limit reached ({DailyMaxTriggers}).");
                return;
            }

            // Per-wheeler PiShock queue: cap how many API calls can pile up
            // so a burst can't leave the wheeler shocking long after the gifts stop.
            var queueLimit = PiShockMaxQueueSize;
            // CompareExchange with equal values is an atomic read of the counter. With a limit of
            // 3 and 3 pending, this and every later activation of the event are dropped.
            if (queueLimit > 0 && Interlocked.CompareExchange(ref _piShockQueuePending, 0, 0) >= queueLimit)
            {
                DebugLog($"[PiShock] Queue full ({queueLimit} pending), dropping {actionRepetitions - activation} action(s)");
                _dispatcher.Invoke(() => StatusMessage = $"PiShock queue full ({queueLimit} pending). {actionRepetitions - activation} action(s) dropped.");
                return;
            }

            int intensity;
            double durationSeconds;

            // Caller-resolved values apply only to the first activation and are used as given.
            // Every later activation rolls or reads its values from the rule again.
            if (activation == 0 && resolvedIntensity > 0)
            {
                intensity = resolvedIntensity;
                durationSeconds = resolvedDuration;
            }
            else
            {
                // Any random mode also randomizes the duration below, not just the intensity.
                bool useRange = mapping.UseRandom1 || mapping.UseRandom2 || mapping.UseRandomRange;
                int baseIntensity;
                double baseDuration;

                if (mapping.UseRandom1)
                {
                    // Min/Max let reversed bounds still work, and the +1 makes Next's exclusive
                    // upper bound inclusive: bounds 40 and 20 give 20 to 40.
                    var minI = Math.Min(Random1MinIntensity, Random1MaxIntensity);
                    var maxI = Math.Max(Random1MinIntensity, Random1MaxIntensity);
                    baseIntensity = minI == maxI ? minI : Random.Shared.Next(minI, maxI + 1);
                }
                else if (mapping.UseRandom2)
                {
                    var minI = Math.Min(Random2MinIntensity, Random2MaxIntensity);
                    var maxI = Math.Max(Random2MinIntensity, Random2MaxIntensity);
                    baseIntensity = minI == maxI ? minI : Random.Shared.Next(minI, maxI + 1);
                }
                else
                {
                    // The plain random range picks 1 to 100 inclusive; otherwise the rule's fixed
                    // intensity is used.
                    baseIntensity = mapping.UseRandomRange ? Random.Shared.Next(1, 101) : mapping.Intensity;
                }

                // Only an upper cap is applied here. A rolled 85 with MaxIntensityAllowed 60
                // becomes 60.
                intensity = Math.Min(MaxIntensityAllowed, baseIntensity);

                // A random duration falls in [1, 15) seconds: NextDouble 0.5 gives 8.0 s, which
                // the next line caps to MaxDurationAllowedSeconds.
                baseDuration = useRange ? 1.0 + Random.Shared.NextDouble() * 14.0 : mapping.DurationSeconds;

                durationSeconds = Math.Min(MaxDurationAllowedSeconds, baseDuration);
            }

            // A caller-resolved action wins. Otherwise the Random1 and Random2 modes always shock,
            // and other rules use their ActionType, falling back to "Shock" when it is null.
            var actionType = resolvedAction ?? (!mapping.UseRandom1 && !mapping.UseRandom2
                ? (mapping.ActionType ?? "Shock")
                : "Shock");

            var useOscillating = mapping.UseOscillating;

            DebugLog($"[PiShock] Enqueuing {actionType} at {intensity}% for {durationSeconds:F1}s (random={mapping.UseRandomRange}, oscillate={useOscillating})");

            // The trigger is recorded when the action is queued, not when it runs. The cooldown
            // and daily count therefore advance even while the action waits behind others.
            RecordTrigger(giftName);
            if (activation == 0)
            {
                // The notification sound plays once per gift event, not once per repetition.
                PlayNotificationSound();
            }

            // Capture locals for closure
            var target = mapping.TargetDevice ?? "All";
            var fActionType = actionType;
            var fIntensity = intensity;
            var fDuration = durationSeconds;
            var fOscillate = useOscillating;

            // Count ALL PiShock item types (per-wheeler PiShock queue cap)
            Interlocked.Increment(ref _piShockQueuePending);
            if (!_piShockQueue.Writer.TryWrite(async () =>
            {
                // Feed, stats and TikTok announcement happen when the queued item runs, so they
                // follow execution order rather than arrival order.
                RecordRecentShock(username, giftName, fActionType, fIntensity, fDuration);
                RecordActionStat(fActionType, fIntensity, fDuration);
                AnnounceToTikTok(Models.TikTokAnnounceKind.GiftShock, username, giftName,
                    fActionType, fIntensity, fDuration);
                if (fOscillate)
                {
                    await ExecutePiShockOscillatingAsync(fActionType, fIntensity, fDuration, target)
                        .ConfigureAwait(false);
                }
                else
                {
                    await ExecutePiShockActionAsync(fActionType, fIntensity, fDuration, target)
                        .ConfigureAwait(false);
                }
            }))
            {
                // TryWrite on an unbounded channel fails only once the writer is completed. In
                // that case nothing was queued, so the increment is undone.
                Interlocked.Decrement(ref _piShockQueuePending);
            }
        }
    }

    /// <summary>
    /// Plays one effect as a series of short pulses whose intensity follows a wave between a floor
    /// and peakIntensity, spread over totalDurationSeconds. It then waits out the whole duration,
    /// so the caller's queue stays busy until the device has finished.
    /// </summary>
    private async Task ExecutePiShockOscillatingAsync(string actionType, int peakIntensity, double totalDurationSeconds, string targetDevice = "All")
    {
        // Under Swap Seats the whole effect goes to the partner as one action, with its duration
        // capped, and no wave is played.
        if (SwapSeatsActive && !DisablePiShockTriggers)
        {
            await SwapPiShockToPartnerAsync(actionType, peakIntensity,
                Math.Min(totalDurationSeconds, MaxDurationAllowedSeconds)).ConfigureAwait(false);
            return;
        }

        // Adaptive pulse spacing: WebSocket throughput is far higher than HTTP,
        // and a tighter cadence reads as a continuous stroke instead of a stutter.
        var pulseIntervalSeconds = PiShockRealtimeConnected ? 0.5 : 1.5;
        // The floor is 10% of the peak, but never below 5: a peak of 60 gives 6, and a peak of 30
        // gives 5.
        var minIntensity = Math.Max(5, (int)(peakIntensity * 0.1));
        // Example, 10 s over HTTP: round(10 / 1.5) = 7 pulses of about 1.43 s each. Over the
        // realtime connection it is 20 pulses of 0.5 s. There are never fewer than 2 pulses.
        var pulseCount = Math.Max(2, (int)Math.Round(totalDurationSeconds / pulseIntervalSeconds));
        var pulseSeconds = totalDurationSeconds / pulseCount;

        // Each pulse length is kept between 16 ms and 15 s before it is sent.
        var pulseDurationMs = (int)Math.Clamp(pulseSeconds * 1000, 16, 15000);

        // Falls back to the second account's credentials, and stops with an error only when
        // neither account is configured.
        if (!TryGetPiShockCredentials(out var apiKey, out var username)
            && !TryGetPiShock2Credentials(out username, out apiKey))
        {
            _dispatcher.Invoke(() => ShowError("PiShock credentials not configured."));
            return;
        }

        // All pulses go to this same target list, resolved once at the start.
        var targets = GetTargetShockers(targetDevice);
        if (targets.Count == 0)
        {
            _dispatcher.Invoke(() => ShowError("No PiShock shockers configured."));
            return;
        }

        // The action maps to a numeric operation; any unknown action name falls back to 1, the
        // same as "vibrate".
        var op = actionType.ToLowerInvariant() switch
        {
            "shock" => 0,
            "vibrate" => 1,
            "beep" => 2,
            _ => 1
        };

        DebugLog($"[PiShock] Oscillating {actionType}: {pulseCount} pulses over {totalDurationSeconds:F1}s, intensity {minIntensity}-{peakIntensity}%, pulse={pulseDurationMs}ms, target={targetDevice}");

        // Start time of the whole effect, used below to wait out the total duration.
        var oscillationStart = Stopwatch.GetTimestamp();
        for (int i = 0; i < pulseCount; i++)
        {
            // Re-checked before every pulse, so disabling triggers mid-effect stops the remaining
            // pulses. The final wait below still runs.
            if (DisablePiShockTriggers)
            {
                break;
            }

            var pulseStart = Stopwatch.GetTimestamp();

            // Phase runs from 0 at the first pulse to 1 at the last.
            var phase = (double)i / Math.Max(1, pulseCount - 1);
            double wave;
            if (totalDurationSeconds > 3.0)
            {
                // Fast strokes: a full up/down cycle every ~2 s regardless of counter
                // size, so long counters don't spend the whole duration below max.
                var slowCyclesPerSecond = Math.Max(1.0, totalDurationSeconds / 2.0);
                // Subtracting π/2 starts each cycle at the floor. For 10 s the wave makes max(1,
                // 5) = 5 cycles, first reaching the peak at phase 0.1.
                wave = (Math.Sin(phase * Math.PI * 2.0 * slowCyclesPerSecond - Math.PI / 2.0) + 1.0) / 2.0;
            }
            else
            {
                // Classic single swell for very short oscillating effects.
                wave = Math.Sin(phase * Math.PI);
            }

            // Linear mix between floor and peak: floor 6, peak 60 and wave 0.5 give round(33) =
            // 33.
            var currentIntensity = (int)Math.Round(minIntensity + (peakIntensity - minIntensity) * wave);

            // Ensure min/max stay within allowed limits
            var maxAllowed = Math.Max(5, Math.Min(peakIntensity, MaxIntensityAllowed));
            currentIntensity = Math.Clamp(currentIntensity, 5, maxAllowed);

            DebugLog($"[PiShock] Oscillate pulse {i + 1}/{pulseCount}: intensity={currentIntensity}%");

            await SendToShockersAsync(
                actionType,
                op,
                currentIntensity,
                pulseDurationMs,
                targets).ConfigureAwait(false);

            // No wait follows the last pulse. Otherwise the time spent sending is subtracted: a
            // 500 ms pulse whose send took 120 ms waits 380 ms more, and a send slower than the
            // pulse waits nothing.
            if (i < pulseCount - 1)
            {
                var sendElapsed = Stopwatch.GetElapsedTime(pulseStart).TotalMilliseconds;
                var remainingWait = (int)(pulseDurationMs - sendElapsed);
                if (remainingWait > 0)
                {
                    await Task.Delay(remainingWait).ConfigureAwait(false);
                }
            }
        }

        // Wait out the rest of the total duration, plus a short margin.
        var ended = Stopwatch.GetElapsedTime(oscillationStart).TotalMilliseconds;
        // Example: 10 s total with 9.7 s already elapsed waits 10,000 + 400 − 9,700 = 700 ms more.
        var wait = (int)(totalDurationSeconds * 1000 + 400 - ended);
        if (wait > 0)
        {
            await Task.Delay(wait).ConfigureAwait(false);
        }

        _dispatcher.Invoke(() => StatusMessage = $"PiShock oscillate {actionType}: {peakIntensity}% peak for {totalDurationSeconds:F1}s — done");
    }

    /// <summary>
    /// Keys compare case-insensitively, so "Rose" and "rose" share a cooldown, and the times are
    /// UTC. A cooldown of 0 or less disables the check. With 30 s set and a trigger 12 s ago, it is
    /// still active.
    /// </summary>
    private bool IsCooldownActive(string giftName, int cooldownSeconds)
    {
        if (cooldownSeconds <= 0) return false;

        if (_lastTriggerTimes.TryGetValue(giftName, out var lastTrigger))
        {
            return (DateTime.UtcNow - lastTrigger).TotalSeconds < cooldownSeconds;
        }

        return false;
    }

    private bool IsDailyLimitReached()
    {
        lock (_triggerLock)
        {
            var today = DateTime.Today;
            // Whichever of this method or RecordTrigger runs first on a new local date zeroes the
            // count.
            if (today != _dailyTriggerResetDate)
            {
                _dailyTriggerCount = 0;
                _dailyTriggerResetDate = today;
            }

            // A cap of 0 or less means no limit. With a cap of 50, a count of 50 is reached and 49
            // is not.
            return DailyMaxTriggers > 0 && _dailyTriggerCount >= DailyMaxTriggers;
        }
    }

    private void RecordTrigger(string giftName)
    {
        // The timestamp is stored outside the lock because the concurrent dictionary handles its
        // own synchronization.
        _lastTriggerTimes[giftName] = DateTime.UtcNow;

        lock (_triggerLock)
        {
            var today = DateTime.Today;
            if (today != _dailyTriggerResetDate)
            {
                _dailyTriggerCount = 0;
                _dailyTriggerResetDate = today;
            }

            _dailyTriggerCount++;
        }

        // BeginInvoke queues the UI-side session counter without waiting. The lambda is typed
        // Func<int> because the post-increment expression returns a value.
        _dispatcher.BeginInvoke(new Func<int>(() => SessionTriggerCount++));
    }

    /// <summary>
    /// Adds a synthetic trigger row to the gift feed. It is marked IsTrigger, with zero count and
    /// diamonds, and gets a red accent for rage or cyan otherwise.
    /// </summary>
    private void AddTriggerFeedItem(string source, string label, string actionType, int intensity = 0, double duration = 0, bool isRage = false)
    {
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        // Example: "Shock 40% · 2.5s". When both intensity and duration are 0, only the action
        // name is shown.
        var actionText = intensity > 0 || duration > 0 ? $"{actionType} {intensity}% · {duration:0.0}s" : actionType;
        var item = new GiftItem
        {
            Timestamp = timestamp,
            Username = source,
            GiftName = label,
            Count = 0,
            DiamondValue = 0,
            MappedActionLabel = actionText,
            AccentColor = isRage ? "#FF2D2D" : "#22D3EE",
            IsRage = isRage,
            IsTrigger = true
        };
        // Runs on the UI thread without blocking the caller. The newest row goes on top, the list
        // is trimmed to 100, and the two dependent properties are refreshed.
        _dispatcher.BeginInvoke(() =>
        {
            GiftItems.Insert(0, item);
            TrimCollectionFromEnd(GiftItems, 100);
            OnPropertyChanged(nameof(GiftCount));
            OnPropertyChanged(nameof(IsGiftFeedEmptyStateVisible));
            LastEventTime = timestamp;
        });
    }

    private void RecordRecentShock(string username, string giftName, string actionType, int intensity, double duration, bool logToFeed = true, bool isRage = false)
    {
        // The feed row's rage flag comes from the gift name containing "RAGE". The overlay entry
        // below uses the isRage argument instead.
        if (logToFeed)
            AddTriggerFeedItem(username, giftName, actionType, intensity, duration, giftName.Contains("RAGE", StringComparison.OrdinalIgnoreCase));
        // With the overlay off, only the feed row is added: the list and the JSON file are left
        // unchanged.
        if (!EnableRecentShocksOverlay) return;

        // Only identity fields, no bracket markup: the overlay page escapes strings itself.
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        lock (_recentShocksLock)
        {
            // Newest first. The loop below keeps only the 3 latest, so a fourth entry pushes out
            // the oldest.
            _recentShocks.Insert(0, (++_recentShockSeq, timestamp, username, giftName, actionType, intensity, duration, isRage));
            while (_recentShocks.Count > 3)
            {
                _recentShocks.RemoveAt(_recentShocks.Count - 1);
            }
        }

        // Off-thread so the gift-processing path never blocks on disk I/O.
        _ = Task.Run(WriteRecentShocksState);
    }

    private void WriteRecentShocksState()
    {
        try
        {
            List<(long Seq, string Timestamp, string User, string Gift, string Action, int Intensity, double Duration, bool IsRage)> shocks;
            lock (_recentShocksLock)
            {
                // Copies the list under the lock so the JSON is built from a stable snapshot
                // without blocking new entries.
                shocks = _recentShocks.ToList();
            }

            // JSON shape read by the overlay page: rage {active, user} and entries carrying an id
            // made of RecentShocksSession, a hyphen and the sequence number.
            var state = new
            {
                rage = new { active = _overlayRageActive, user = _overlayRageUser ?? "" },
                entries = shocks.Select(s => new
                {
                    id = $"{RecentShocksSession}-{s.Seq.ToString(CultureInfo.InvariantCulture)}",
                    time = s.Timestamp,
                    user = s.User,
                    gift = s.Gift,
                    action = s.Action,
                    intensity = s.Intensity,
                    duration = s.Duration,
                    isRage = s.IsRage
                }).ToArray()
            };

            var folder = GetOverlayFolder();
            Directory.CreateDirectory(folder);
            var json = JsonSerializer.Serialize(state);
            var target = Path.Combine(folder, "recent-shocks.json");
            // Serialize the writes: several fire-and-forget jobs run at once under
            // gift bursts and they would otherwise race on the same temp file.
            lock (_recentShocksWriteLock)
            {
                // The JSON is written to a uniquely named temp file and then moved over the
                // target, so a poller never reads a half-written file.
                var tempPath = Path.Combine(folder, "recent-shocks.json" + "." + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, target, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; the overlay keeps showing the last file it read.
            DebugLog("[RecentShocks] Failed to write overlay state: " + ex.Message);
        }
    }

    private void WriteRecentShocksHtml()
    {
        try
        {
            // The page polls the state URL every 700 ms with a cache-busting query and skips
            // rendering when the JSON is unchanged. An active rage block replaces the list with a
            // banner. Otherwise cards are keyed by id (or by their text when there is no id), and
            // only new cards slide in. Cards that stay glide to their new place, and cards that
            // drop off fade out. All user text passes through esc before it reaches innerHTML.
            var htmlContent = """
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8">
  <style>
    * { margin: 0; padding: 0; box-sizing: border-box; }
    html, body { width: 1080px; background: transparent; overflow: hidden; }
    body {
      font-family: 'Segoe UI', 'Inter', Arial, sans-serif;
      color: #e2e8f0;
      padding: 24px;
      -webkit-font-smoothing: antialiased;
    }
    .container { position: relative; display: flex; flex-direction: column; gap: 12px; }

    /* ── Recent shock card ── */
    .entry {
      display: flex;
      align-items: center;
      gap: 18px;
      background: linear-gradient(100deg, rgba(13,20,38,0.92), rgba(8,12,24,0.82));
      border-left: 8px solid #64748b;
      border-radius: 16px;
      padding: 15px 22px;
      box-shadow: 0 6px 20px rgba(0,0,0,0.5);
      backdrop-filter: blur(10px);
      transition: transform 0.38s cubic-bezier(0.2,0.8,0.2,1);
    }
    .entry.shock   { border-left-color: #f43f5e; }
    .entry.vibrate { border-left-color: #a78bfa; }
    .entry.beep    { border-left-color: #22d3ee; }

    .icon { font-size: 40px; min-width: 50px; text-align: center; filter: drop-shadow(0 0 8px rgba(255,255,255,0.25)); }
    .entry.shock   .icon { filter: drop-shadow(0 0 12px rgba(244,63,94,0.85)); }
    .entry.vibrate .icon { filter: drop-shadow(0 0 12px rgba(167,139,250,0.85)); }
    .entry.beep    .icon { filter: drop-shadow(0 0 12px rgba(34,211,238,0.85)); }

    .body { flex: 1; min-width: 0; }
    .who { display: flex; align-items: baseline; justify-content: space-between; gap: 16px; }
    .user { font-weight: 800; font-size: 26px; color: #00e5ff; text-shadow: 0 2px 8px rgba(0,0,0,0.85); white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }
    .time { font-size: 26px; color: #64748b; font-variant-numeric: tabular-nums; flex-shrink: 0; }
    .detail { font-size: 26px; color: #cbd5e1; margin-top: 4px; text-shadow: 0 2px 6px rgba(0,0,0,0.8); }
    .gift { color: #fbbf24; font-weight: 700; }
    .action { font-weight: 800; letter-spacing: 0.5px; }
    .entry.shock   .action { color: #fb7185; }
    .entry.vibrate .action { color: #c4b5fd; }
    .entry.beep    .action { color: #67e8f9; }
    .dur { color: #94a3b8; font-size: 26px; margin-left: 12px; }

    .empty { color: #64748b; font-style: italic; padding: 28px; font-size: 28px; text-align: center; }

    /* ── RAGE MODE banner ── */
    .rage {
      text-align: center; font-weight: 900; font-size: 64px; line-height: 1.05; color: #ffe34a;
      background: linear-gradient(180deg, rgba(200,15,0,0.78), rgba(120,5,0,0.72));
      border: 4px solid #ff3b3b; border-radius: 24px;
      padding: 28px 24px; margin-bottom: 18px;
      text-shadow: 0 0 26px #ff2d00, 0 4px 10px rgba(0,0,0,0.6);
      animation: ragePulse 2.4s ease-in-out infinite alternate;
    }
    .rageuser { font-size: 30px; font-weight: 800; color: #ffffff; margin-top: 12px; letter-spacing: 1px; text-shadow: 0 0 12px #000; }
    @keyframes ragePulse {
      from { box-shadow: 0 0 22px rgba(255,59,59,0.55); }
      to   { box-shadow: 0 0 40px rgba(255,59,59,0.8); }
    }
    /* Only a NEW card slides in; the others glide down (see the script), the last one fades out. */
    .entry.enter { animation: enterDown 0.38s cubic-bezier(0.2,0.8,0.2,1); }
    .entry.leave { animation: fadeAway 0.4s ease forwards; pointer-events: none; }
    @keyframes enterDown {
      from { opacity: 0; transform: translateY(-22px); }
      to   { opacity: 1; transform: translateY(0); }
    }
    @keyframes fadeAway {
      from { opacity: 1; }
      to   { opacity: 0; }
    }
  </style>
</head>
<body>
  <div id="container" class="container"><div class="empty">No recent shocks</div></div>
  <script>

    var STATE = '__STATE_URL__';
    var last = '';
    /* Each card stays in the page once it is shown. An update slides ONLY the new card in at the top,
       glides the others down into place and fades out the one falling off the bottom. The page used to
       rebuild the whole list on every update, which replayed every card's entrance at once: during
       Fuzzy Buzzy that was the whole stack blinking several times a second. */
    var nodes = {};
    var mode = '';
    var reduce = !!(window.matchMedia && window.matchMedia('(prefers-reduced-motion: reduce)').matches);
    function esc(s){ var d = document.createElement('div'); d.textContent = (s == null ? '' : String(s)); return d.innerHTML; }
    function icon(a){ a = (a || '').toLowerCase(); return a === 'shock' ? '⚡' : a === 'vibrate' ? '📳' : a === 'beep' ? '🔔' : '•'; }
    /* Apps before 3.6.26 send no id: fall back to the line's own text, numbered when two match. */
    function keysFor(entries){
      var seen = {}, out = [];
      for (var i = 0; i < entries.length; i++){
        var e = entries[i];
        var k = e.id != null ? 'i' + e.id : 't' + [e.time, e.user, e.gift, e.action, e.intensity, e.duration].join('|');
        seen[k] = (seen[k] || 0) + 1;
        out.push(seen[k] > 1 ? k + '#' + seen[k] : k);
      }
      return out;
    }
    function card(e){
      var a = (e.action || '').toLowerCase();
      var d = document.createElement('div');
      d.className = 'entry ' + a;
      d.innerHTML = '<div class=icon>' + icon(a) + '</div><div class=body>'
        + '<div class=who><span class=user>' + esc(e.user) + '</span><span class=time>' + esc(e.time) + '</span></div>'
        + '<div class=detail>sent <span class=gift>' + esc(e.gift) + '</span> &rarr; <span class=action>' + esc(e.action) + (e.isRage ? '' : ' ' + e.intensity + '%') + '</span><span class=dur>' + Number(e.duration).toFixed(1) + 's</span></div>'
        + '</div>';
      return d;
    }
    function setStatic(c, m, html){
      if (mode === m) return;
      c.innerHTML = html; nodes = {}; mode = m;
    }
    function render(s){
      var key = JSON.stringify(s);
      if (key === last) return;
      last = key;
      var c = document.getElementById('container');
      if (s && s.rage && s.rage.active){
        setStatic(c, 'rage:' + (s.rage.user || ''), '<div class=rage>🔥 RAGE MODE 🔥<div class=rageuser>' + esc(s.rage.user) + ' UNLEASHED RAGE MODE</div></div>');
        return;
      }
      var entries = (s && s.entries) || [];
      if (!entries.length){ setStatic(c, 'empty', '<div class=empty>No recent shocks</div>'); return; }

      /* First load, or back from the rage banner / empty note: show the list as it is, no animation. */
      var fresh = mode !== 'list';
      if (fresh){ c.innerHTML = ''; nodes = {}; mode = 'list'; }
      var animate = !fresh && !reduce;
      var keys = keysFor(entries), keep = {}, i, k, el;
      for (i = 0; i < keys.length; i++) keep[keys[i]] = true;

      /* Where every card is on screen right now, mid-glide included. */
      var before = {};
      for (k in nodes) before[k] = nodes[k].getBoundingClientRect().top;

      /* Cards that dropped off: lift them out of the flow where they stand, and fade them away. */
      var box = c.getBoundingClientRect();
      for (k in nodes){
        if (keep[k]) continue;
        el = nodes[k]; delete nodes[k];
        if (!animate){ if (el.parentNode) el.parentNode.removeChild(el); continue; }
        var r = el.getBoundingClientRect();
        el.style.transition = 'none'; el.style.transform = 'none';
        el.style.position = 'absolute';
        el.style.left = (r.left - box.left) + 'px'; el.style.top = (r.top - box.top) + 'px'; el.style.width = r.width + 'px';
        el.className += ' leave';
        (function(x){ setTimeout(function(){ if (x.parentNode) x.parentNode.removeChild(x); }, 450); })(el);
      }

      /* Put the cards in order. Older cards keep their order, so only new ones are inserted: a card that
         is moved in the page restarts its animation, which is exactly the blink this avoids. */
      var prev = null;
      for (i = 0; i < keys.length; i++){
        k = keys[i]; el = nodes[k];
        if (!el){
          el = card(entries[i]); nodes[k] = el;
          if (animate) el.className += ' enter';
        }
        var want = prev ? prev.nextSibling : c.firstChild;
        while (want && want.className && String(want.className).indexOf('leave') >= 0) want = want.nextSibling;
        if (want !== el) c.insertBefore(el, want);
        prev = el;
      }

      if (!animate) return;
      /* Glide: start each kept card where it was, then let it ease into its new place. */
      var moved = [];
      for (k in before){
        el = nodes[k]; if (!el) continue;
        /* A card still sliding in hands over to the glide (an animation would override the glide). */
        el.className = el.className.replace(' enter', '');
        el.style.transition = 'none'; el.style.transform = 'none';
        var dy = before[k] - el.getBoundingClientRect().top;
        if (Math.abs(dy) < 0.5) continue;
        el.style.transform = 'translateY(' + dy + 'px)';
        moved.push(el);
      }
      void c.offsetHeight;
      for (i = 0; i < moved.length; i++){ moved[i].style.transition = ''; moved[i].style.transform = ''; }
      for (k in before){
        el = nodes[k]; if (!el) continue;
        el.style.transition = '';
        if (moved.indexOf(el) < 0) el.style.transform = '';
      }
    }
    function poll(){
      fetch(STATE + '?cb=' + Date.now(), { cache: 'no-store' })
        .then(function(r){ return r.json(); })
        .then(render)
        .catch(function(){ /* server down - keep last render, retry next tick */ });
    }
    poll();
    setInterval(poll, 700);

  </script>
</body>
</html>
""";

            // The placeholder becomes a loopback URL on the current OverlayServerPort, so the page
            // has to be written again if the port changes.
            htmlContent = htmlContent.Replace("__STATE_URL__", $"http://127.0.0.1:{OverlayServerPort}/recent-shocks.json");

            var folder = GetOverlayFolder();
            Directory.CreateDirectory(folder);
            var filePath = Path.Combine(folder, "recent-shocks.html");
            // Overwrites the page on every call; write errors only reach the debug log.
            File.WriteAllText(filePath, htmlContent);
        }
        catch (Exception ex)
        {
            DebugLog("[RecentShocks] Failed to write overlay file: " + ex.Message);
        }
    }

    private void RecordUsername(string username)
    {
        // Surrounding whitespace and leading '@' characters are removed: "  @Alice " becomes
        // "Alice". A name that is blank afterwards is ignored.
        var normalized = username.Trim().TrimStart('@');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        _settings.LastUsername = normalized;
        // Case-insensitive dedupe, then the name moves to the front, and only the 10 newest are
        // kept. Entering "alice" after "Alice" leaves a single "alice" at the top.
        _settings.RecentUsernames.RemoveAll(x => x.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        _settings.RecentUsernames.Insert(0, normalized);
        _settings.RecentUsernames = _settings.RecentUsernames
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList();

        // Persist in background so callers (e.g. delete flows) never
        // block the UI thread on disk I/O.
        _ = SaveSettingsInternalAsync();

        // Invoke waits until the UI thread has rebuilt the bound list from the settings copy and
        // set Username, even though the save before it is not awaited.
        _dispatcher.Invoke(() =>
        {
            RecentUsernames.Clear();
            foreach (var item in _settings.RecentUsernames)
            {
                RecentUsernames.Add(item);
            }

            Username = normalized;
        });
    }
}
