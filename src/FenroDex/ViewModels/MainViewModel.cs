/*
 * Coordinates the running app. The constructor builds the commands, with most pages opening
 * directly and the rest through a licence gate, and creates the services and filtered list views.
 * It then runs each area's Initialize before loading the settings, and creates the text-to-speech
 * service from the loaded values. StartupBackgroundServicesAsync runs once: it loads the stored
 * secrets and TTS data, starts the serial background queues on one shared cancellation source,
 * starts the gift catalog timer, opens the connector link with retries and auto-connects the
 * configured services. The connector link is a WebSocket whose listen loop reassembles JSON
 * messages and dispatches them by type; status messages drive the connection state, notices and
 * backoff reconnects. ShutdownAsync raises the shutdown flag, stops timers and queues, then runs
 * each save and dispose step under a time cap.
 */
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Views;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Start guard used with Interlocked.Exchange: 0 means startup has not run, 1 means it has, so
    /// a second StartupBackgroundServicesAsync call returns at once.
    /// </summary>
    private int _backgroundServicesStarted;
    /// <summary>
    /// Read by the listen loop, the reconnect paths and auto-connect on background threads; once
    /// ShutdownAsync sets it, socket errors no longer raise error banners and no reconnect is
    /// started.
    /// </summary>
    private volatile bool _isShuttingDown;
    /// <summary>
    /// One source shared by every background queue loop; ShutdownAsync cancels it early and
    /// disposes it only after the connector socket has been closed.
    /// </summary>
    private CancellationTokenSource? _queueCts;
    /// <summary>
    /// Fires on a thread-pool thread at AppConfig.GiftCatalogRefreshInterval; each tick clears the
    /// last attempt key so the catalog is asked for again.
    /// </summary>
    private System.Timers.Timer? _giftCatalogRefreshTimer;
    /// <summary>
    /// Taken with a zero wait by the timer handler, so a tick that arrives while a refresh is still
    /// running is skipped instead of queued.
    /// </summary>
    private readonly SemaphoreSlim _giftCatalogRefreshLock = new(1, 1);
    /// <summary>
    /// Lower-cased username of the last catalog request; RequestGiftCatalogRefreshAsync skips a
    /// request whose key matches, and resets it to null when the send fails.
    /// </summary>
    private string? _giftCatalogLastAttemptKey;
    /// <summary>
    /// Current gift catalog sort column and direction, changed only by ToggleGiftSort and applied
    /// through ApplyGiftSort; the list starts sorted by diamond cost, ascending.
    /// </summary>
    private string _giftSortProperty = nameof(GiftCatalogItem.DiamondCost);
    private ListSortDirection _giftSortDirection = ListSortDirection.Ascending;

    // Work handed to the background queues; each queue runs its items one at a time.
    private readonly System.Threading.Channels.Channel<Func<Task>> _messageQueue = System.Threading.Channels.Channel.CreateBounded<Func<Task>>(500);
    /// <summary>
    /// Bounded channels: TryWrite returns false once a channel holds its capacity of unread items,
    /// so producers that use TryWrite drop work rather than wait.
    /// </summary>
    private readonly System.Threading.Channels.Channel<Func<Task>> _giftQueue = System.Threading.Channels.Channel.CreateBounded<Func<Task>>(500);
    /// <summary>
    /// The likes queue holds at most 100 pending items, fewer than the other queues.
    /// </summary>
    private readonly System.Threading.Channels.Channel<Func<Task>> _likesShockQueue = System.Threading.Channels.Channel.CreateBounded<Func<Task>>(100);
    private readonly System.Threading.Channels.Channel<Func<Task>> _chatFilterQueue = System.Threading.Channels.Channel.CreateBounded<Func<Task>>(500);

    /// <summary>
    /// One realtime link per PiShock account: the first for the main key, the second is the one
    /// ValidatePiShock2Async connects for the second account.
    /// </summary>
    private readonly PiShockWebSocketService _piShockWs = new();
    private readonly PiShockWebSocketService _piShockWs2 = new();
    /// <summary>
    /// Both PiShock links and the OpenShock service feed their log lines into the debug log through
    /// the handlers hooked in the constructor.
    /// </summary>
    private readonly PiShockSerialService _piShockUsb = new();
    private readonly OpenShockService _openShock = new();

    // OBS source bookkeeping shared by the OBS queue and the listen loop.
    private readonly object _obsActivationLock = new();
    /// <summary>
    /// Sources switched on by the wheel queue, guarded by _obsActivationLock; the manual-source
    /// checks exclude these names so the wheel's own sources never count as manual.
    /// </summary>
    private readonly HashSet<string> _obsActiveSources = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _manualSourceLock = new();
    /// <summary>
    /// Media sources seen playing, guarded by _manualSourceLock together with the ignored names; a
    /// playing source counts as manual when it is neither ignored nor wheel-active.
    /// </summary>
    private readonly HashSet<string> _obsPlayingMediaSources = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _obsIgnoredSourceNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared wait handle: a waiter creates it lazily under _manualSourceLock, and
    /// SignalManualSourceCleared completes it and sets the field back to null.
    /// </summary>
    private TaskCompletionSource<bool>? _manualSourceClearedTcs;
    private readonly object _obsPreemptLock = new();
    /// <summary>
    /// Cancellation for the OBS activation now running; the queue loop replaces it for each item,
    /// and TurnOffActiveSources cancels it to cut the current hold short.
    /// </summary>
    private CancellationTokenSource? _obsPreemptCts;

    /// <summary>App.cs registers the view model with these singletons; the constructor creates the
    /// services and engines, loads and applies the settings and starts each area.</summary>
    public MainViewModel(Dispatcher dispatcher, LocalSettingsService settingsService,
        SecureSecretsService secureSecretsService, AppEventBus eventBus, DebugLogService debugLog)
    {
        // The dispatcher is kept for every cross-thread UI update below, since connector, queue
        // and service callbacks arrive on background threads.
        _dispatcher = dispatcher;
        SettingsService = settingsService;
        _secureSecretsService = secureSecretsService;
        _eventBus = eventBus;
        _debugLog = debugLog;

        // Commands that no area's Initialize* assigns.
        // Connection and dashboard.
        ConnectCommand = new RelayCommand(() => _ = ConnectTikTokAsync(Username), () => CanConnect);
        DisconnectCommand = new RelayCommand(() => _ = DisconnectAsync(), () => CanDisconnect);
        FetchGiftsCommand = new RelayCommand(AutoFetchGiftCatalogOnConnect, () => CanFetchGifts);
        ConnectAllCommand = new RelayCommand(ConnectAll);
        DisconnectAllCommand = new RelayCommand(DisconnectAll, () => CanDisconnectAll);
        ResetLikesCommand = new RelayCommand(ResetLikes);
        ClearChatCommand = new RelayCommand(ClearChat);
        CopyLast50ChatCommand = new RelayCommand(CopyLast50Chat);
        CopyErrorCommand = new RelayCommand(() => CopyToClipboard(ErrorBannerText, "Error copied."), () => HasErrorBanner);
        DismissErrorCommand = new RelayCommand(() => { HasErrorBanner = false; ErrorBannerText = string.Empty; }, () => HasErrorBanner);
        DismissRecapCommand = new RelayCommand(() => IsRecapVisible = false);
        // CollectSettings copies the current UI values into the settings object before the write
        // starts; the write is not awaited, so the status message appears before saving finishes.
        SaveSettingsCommand = new RelayCommand(() =>
        {
            CollectSettings();
            _ = SaveSettingsInternalAsync();
            StatusMessage = "Settings saved.";
        });

        // Pages: the free ones open directly, the others through their licence gate.
        ShowDashboardCommand = new RelayCommand(() => CurrentPage = AppPage.Dashboard);
        ShowSettingsCommand = new RelayCommand(() => CurrentPage = AppPage.Settings);
        ShowPiShockCommand = new RelayCommand(() => CurrentPage = AppPage.PiShock);
        ShowGiftsCommand = new RelayCommand(() => CurrentPage = AppPage.Gifts);
        ShowHelpCommand = new RelayCommand(() => CurrentPage = AppPage.Help);
        ShowStatsCommand = new RelayCommand(() => CurrentPage = AppPage.Stats);
        ShowSubscriptionCommand = new RelayCommand(() => CurrentPage = AppPage.Subscription);
        // NavigateGated takes the page, the licence flag that gates it and the feature name shown
        // when that flag is off.
        ShowObsSceneTriggerCommand = new RelayCommand(() => NavigateGated(AppPage.ObsSceneTrigger, CanProFeatures, "OBS scene triggers"));
        ShowCommandsCommand = new RelayCommand(() => NavigateGated(AppPage.Commands, CanProFeatures, "Chat commands"));
        ShowTikFinityCommand = new RelayCommand(() => NavigateGated(AppPage.TikFinity, CanProFeatures, "TikFinity"));
        ShowRussianRouletteCommand = new RelayCommand(() => NavigateGated(AppPage.RussianRoulette, CanProFeatures, "Russian Roulette"));
        ShowRecentShocksOverlayCommand = new RelayCommand(() => NavigateGated(AppPage.RecentShocksOverlay, CanProFeatures, "Recent Shocks overlay"));
        ShowCarouselCommand = new RelayCommand(() => NavigateGated(AppPage.Carousel, CanCarousel, "Carousel"));
        ShowJumpscaresCommand = new RelayCommand(() => NavigateGated(AppPage.Jumpscares, CanJumpscares, "Jumpscares"));
        ShowWheelSpinCommand = new RelayCommand(() => NavigateGated(AppPage.WheelSpin, CanWheelSpin, "Wheel Spin"));
        ShowFanbaseCommand = new RelayCommand(() => NavigateGated(AppPage.Fanbase, CanFanbase, "Fanbase rewards"));
        ShowOpenSeasonCommand = new RelayCommand(() => NavigateGated(AppPage.OpenSeason, CanOpenSeason, "Open Season"));
        ShowFuzzyBuzzyCommand = new RelayCommand(() => NavigateGated(AppPage.FuzzyBuzzy, CanFuzzyBuzzy, "Fuzzy Buzzy"));
        ShowTriggerHappyCommand = new RelayCommand(() => NavigateGated(AppPage.TriggerHappy, CanTriggerHappy, "Trigger Happy"));
        ShowTensCommand = new RelayCommand(() => NavigateGated(AppPage.Tens, CanTens, "TENS"));
        // Rage Mode's page is gated by CanSeeRageNav, while the second and third profiles each
        // have their own flag.
        ShowRageModeCommand = new RelayCommand(() => NavigateGated(AppPage.RageMode, CanSeeRageNav, "Rage Mode"));
        ShowRageMode2Command = new RelayCommand(() => NavigateGated(AppPage.RageMode2, CanRageMode2, "Rage Mode 2"));
        ShowRageMode3Command = new RelayCommand(() => NavigateGated(AppPage.RageMode3, CanRageMode3, "Rage Mode 3"));
        ShowTtsCommand = new RelayCommand(() => NavigateGated(AppPage.Tts, CanTts, "Text to Speech"));
        ShowDevCommand = new RelayCommand(() => NavigateGated(AppPage.Dev, CanDev, "Developer tools"));
        // Word bank status and leaderboard are refreshed only when the game is allowed, and before
        // navigating, so the page opens with current data.
        ShowWordHuntCommand = new RelayCommand(() =>
        {
            if (CanWordGame)
            {
                RefreshWordBankStatus();
                RefreshWordHuntLeaderboard();
            }
            NavigateGated(AppPage.WordHunt, CanWordGame, "Word Hunt");
        });
        ShowStreamStatsCommand = new RelayCommand(() => StatsShowLifetime = false);
        ShowLifetimeStatsCommand = new RelayCommand(() => StatsShowLifetime = true);
        ResetLifetimeStatsCommand = new RelayCommand(ResetLifetimeStats);

        // Licence and Discord.
        UpgradeCommand = new RelayCommand(OpenUpgrade);
        LinkDiscordCommand = new RelayCommand(() => _ = LinkDiscordAsync(), () => !DiscordLinkBusy);
        UnlinkDiscordCommand = new RelayCommand(() => _ = UnlinkDiscordAsync(), () => IsDiscordLinked && !DiscordLinkBusy);

        // Russian Roulette and Wheel Spin.
        TestRouletteCommand = new RelayCommand(() => TriggerRoulette("You (test)"));
        // The dry-run test passes a count of 1 and dryRun: true to the same trigger the live test
        // uses.
        TestRouletteDryCommand = new RelayCommand(() => TriggerRoulette("You (test)", 1, dryRun: true));
        BrowseRouletteHitSoundCommand = new RelayCommand(() => { if (BrowseAudioFile() is { } path) RouletteHitSoundPath = path; });
        BrowseRouletteMissSoundCommand = new RelayCommand(() => { if (BrowseAudioFile() is { } path) RouletteMissSoundPath = path; });
        ClearRouletteHitSoundCommand = new RelayCommand(() => RouletteHitSoundPath = string.Empty);
        ClearRouletteMissSoundCommand = new RelayCommand(() => RouletteMissSoundPath = string.Empty);
        TestRouletteHitSoundCommand = new RelayCommand(() => PlaySoundFile(RouletteHitSoundPath, () => RouletteSoundVolume));
        TestRouletteMissSoundCommand = new RelayCommand(() => PlaySoundFile(RouletteMissSoundPath, () => RouletteSoundVolume));
        TestWheelCommand = new RelayCommand(() => TriggerWheel("You (test)"));
        TestWheelDryCommand = new RelayCommand(() => TriggerWheel("You (test)", 1, dryRun: true));
        // A null command parameter becomes an empty string before it reaches AddWheelSegment.
        AddWheelSegmentCommand = new RelayCommand<string?>(kind => AddWheelSegment(kind ?? string.Empty));
        RemoveWheelSegmentCommand = new RelayCommand<WheelSegment>(RemoveWheelSegment);

        // Word Hunt.
        StartWordGameCommand = new RelayCommand(StartWordGame);
        StopWordGameCommand = new RelayCommand(StopWordGame);
        SkipWordCommand = new RelayCommand(SkipWord);
        GiveUpWordCommand = new RelayCommand(() => GiveUpWord("streamer"));
        RevealHintCommand = new RelayCommand(() => TryRevealHint("streamer", force: true));
        ReloadWordBankCommand = new RelayCommand(ReloadWordBank);
        ShowWordHuntLifetimeCommand = new RelayCommand(() => WordHuntShowLifetime = true);
        ShowWordHuntStreamCommand = new RelayCommand(() => WordHuntShowLifetime = false);
        ResetWordHuntLeaderboardCommand = new RelayCommand(ResetWordHuntLeaderboard);

        // Jumpscares.
        RefreshJumpscaresCommand = new RelayCommand(RefreshJumpscareClips);
        OpenJumpscaresFolderCommand = new RelayCommand(OpenJumpscaresFolder);
        AddCustomJumpscareCommand = new RelayCommand(AddCustomJumpscare);
        AddJumpscareMappingCommand = new RelayCommand(AddJumpscareMapping);
        // The delete button is enabled when a rule is passed as the parameter, or when none is
        // passed but a mapping is selected.
        DeleteJumpscareMappingCommand = new RelayCommand<JumpscareMappingRule?>(DeleteJumpscareMapping,
            rule => (rule ?? SelectedJumpscareMapping) is not null);
        TestJumpscareCommand = new RelayCommand<JumpscareMappingRule?>(RunJumpscareTest);

        // Rage Mode and VIPs.
        AddVipUsernameCommand = new RelayCommand(AddVipUsername);
        RemoveVipUsernameCommand = new RelayCommand<string?>(RemoveVipUsername);
        TestRageModeCommand = new RelayCommand(() => _ = TriggerRageMode("You (test)"));
        TestRageMode2Command = new RelayCommand(() => _ = TriggerRageProfile(RageMode2Config, 2, "You (test)"));
        TestRageMode3Command = new RelayCommand(() => _ = TriggerRageProfile(RageMode3Config, 3, "You (test)"));

        // TikFinity and overlays.
        RefreshTikFinityCarouselCommand = new RelayCommand(() => _ = RefreshTikFinityCarouselAsync());
        AddTikFinityActionCommand = new RelayCommand(AddTikFinityAction);
        RemoveTikFinityActionCommand = new RelayCommand<TikFinityActionRule?>(RemoveTikFinityAction);
        AllowDetectedOriginCommand = new RelayCommand(AllowDetectedOrigin);
        CopyOverlayUrlCommand = new RelayCommand<string?>(url => CopyOverlayUrl(url ?? string.Empty));

        // PiShock.
        ValidatePiShockKeyCommand = new RelayCommand(ValidatePiShockKey);
        TogglePiShockRevealCommand = new RelayCommand(() => IsPiShockKeyVisible = !IsPiShockKeyVisible);
        CopyApiKeyCommand = new RelayCommand(CopyApiKey, () => !string.IsNullOrWhiteSpace(PiShockApiKey));
        TestVibrateCommand = new RelayCommand(() => RunPiShockTest("Vibrate"));
        TestShockCommand = new RelayCommand(() => RunPiShockTest("Shock"));
        TestBeepCommand = new RelayCommand(() => RunPiShockTest("Beep"));
        TestOscillateCommand = new RelayCommand(RunPiShockOscillateTest);
        AddShockerCommand = new RelayCommand(AddShocker);
        RemoveShockerCommand = new RelayCommand(RemoveShocker, () => SelectedShocker is not null);
        ToggleShockerDisabledCommand = new RelayCommand<PiShockDeviceEntry?>(ToggleShockerDisabled);
        ValidateShockerCommand = new RelayCommand(ValidateSingleShocker, () => SelectedShocker is not null);
        FetchShockersCommand = new RelayCommand(FetchShockers);

        // Gift mappings.
        AddMappingCommand = new RelayCommand(AddMapping);
        DeleteSelectedMappingCommand = new RelayCommand(DeleteSelectedMapping, () => SelectedMapping is not null);
        ImportMappingsCommand = new RelayCommand(ImportMappings);
        ExportMappingsCommand = new RelayCommand(ExportMappings, () => GiftMappings.Count > 0);
        // A null parameter is ignored rather than passed to RunMappingTest.
        TestMappingCommand = new RelayCommand<GiftMappingRule?>(mapping => { if (mapping is not null) RunMappingTest(mapping); });
        CreateMappingFromSelectedGiftCommand = new RelayCommand(CreateMappingFromSelectedGift, () => SelectedGiftCatalogItem is not null);

        // OBS.
        ConnectObsCommand = new RelayCommand(ConnectObs);
        DisconnectObsCommand = new RelayCommand(DisconnectObs);
        AddObsMappingCommand = new RelayCommand(AddObsMapping);
        DeleteObsMappingCommand = new RelayCommand(DeleteObsMapping, () => SelectedObsMapping is not null);
        RefreshObsSourcesCommand = new RelayCommand(RefreshObsSources, () => IsObsConnected);
        TurnOffActiveSourceCommand = new RelayCommand(TurnOffActiveSources, () => IsObsConnected);

        // Chat commands.
        AddChatCommandCommand = new RelayCommand(AddChatCommand);
        DeleteChatCommandCommand = new RelayCommand(DeleteChatCommand, () => SelectedChatCommand is not null);
        BrowseCommandAudioCommand = new RelayCommand(BrowseCommandAudio, () => SelectedChatCommand is not null);
        TestCommandAudioCommand = new RelayCommand(TestCommandAudio, () => SelectedChatCommand is not null);

        // Diagnostics.
        OpenLogsFolderCommand = new RelayCommand(OpenLogsFolder);
        CopySystemInfoCommand = new RelayCommand(CopySystemInfo);
        ExportLogsCommand = new RelayCommand(ExportLogs);

        // First-run setup: only its PiShock and OBS checks and its skip have something to act on.
        SetupValidatePiShockCommand = new RelayCommand(ValidatePiShockKey);
        SetupTestObsCommand = new RelayCommand(ConnectObs);
        // Back is disabled at step 0, so SetupStep never goes below zero through this command.
        SetupBackCommand = new RelayCommand(() => SetupStep--, () => SetupStep > 0);
        SetupNextCommand = new RelayCommand(SetupNext);
        SetupSkipCommand = new RelayCommand(FinishSetup);

        // Text to speech.
        ValidateElevenLabsKeyCommand = new RelayCommand(() => _ = ValidateElevenLabsKeyAsync(), () => HasElevenLabsKey);
        RefreshTtsVoicesCommand = new RelayCommand(() => _ = RefreshTtsVoicesAsync(), () => HasElevenLabsKey);
        LoadTtsLibraryCommand = new RelayCommand(() => _ = LoadTtsLibraryAsync(), () => HasElevenLabsKey && !TtsLibraryLoading);
        TestTtsCommand = new RelayCommand(() => _ = TestTtsAsync(), () => HasElevenLabsKey && !string.IsNullOrWhiteSpace(TtsTestText));
        AddTtsAssignmentCommand = new RelayCommand(AddTtsAssignment, () => !string.IsNullOrWhiteSpace(NewTtsUsername));
        RemoveTtsAssignmentCommand = new RelayCommand<TtsUserVoice>(RemoveTtsAssignment);
        PreviewTtsVoiceCommand = new RelayCommand<TtsUserVoice>(assignment => _ = PreviewTtsVoiceAsync(assignment));
        PreviewLibraryVoiceCommand = new RelayCommand<TtsVoice>(PreviewLibraryVoice);
        // Each toggle flips one flag on the voice and then calls OnTtsVoiceMarked so the change is
        // acted on.
        ToggleTtsFavouriteCommand = new RelayCommand<TtsVoice>(voice => { voice.IsFavourite = !voice.IsFavourite; OnTtsVoiceMarked(); });
        ToggleTtsExcludedCommand = new RelayCommand<TtsVoice>(voice => { voice.IsExcluded = !voice.IsExcluded; OnTtsVoiceMarked(); });
        ClearTtsRecentCommand = new RelayCommand(() => { TtsRecentVoices.Clear(); OnPropertyChanged(nameof(HasTtsRecentVoices)); });
        ClearTtsLogCommand = new RelayCommand(() => TtsLog.Clear());
        // The null-conditional covers clicks before _tts exists, because the TTS service is only
        // created near the end of this constructor.
        ClearTtsQueueCommand = new RelayCommand(() => { _tts?.ClearQueue(); LogTts("Queue cleared."); });
        ResetTtsCooldownsCommand = new RelayCommand(() => { _tts?.ResetCooldowns(); LogTts("Cooldowns reset."); });

        // ---------------------------------------------------------------

        // Services and engines, the settings, then each area's start.
        _stats.Load();
        // The TikFinity server is given a snapshot getter and an exec handler, so it reads the
        // action rules through this view model rather than holding its own copy.
        _tikFinityServer = new TikFinityServerService(GetTikFinityActionsSnapshot, HandleTikFinityExec);
        _elevenLabs = new ElevenLabsClient();

        // The lists the pages filter and sort.
        ChatItemsView = System.Windows.Data.CollectionViewSource.GetDefaultView(ChatItems);
        ChatItemsView.Filter = FilterChat;
        GiftCatalogView = System.Windows.Data.CollectionViewSource.GetDefaultView(GiftCatalogItems);
        GiftCatalogView.Filter = FilterGiftCatalog;
        ApplyGiftSort();
        ChatCommandsView = System.Windows.Data.CollectionViewSource.GetDefaultView(ChatCommands);
        ChatCommandsView.Filter = FilterCommands;
        GiftMappingsView = System.Windows.Data.CollectionViewSource.GetDefaultView(GiftMappings);
        GiftMappingsView.Filter = FilterMappings;

        // What the shocker links report goes to the debug log; a broker coming or going
        // changes how the pulses are paced.
        _piShockWs.OnLog += line => DebugLog("[PiShock-WS] " + line);
        _piShockWs2.OnLog += line => DebugLog("[PiShock-WS 2] " + line);
        // Raised through BeginInvoke so the binding update runs on the UI thread whatever thread
        // the service raises the event from; either link changing refreshes the same property.
        _piShockWs.OnConnectionChanged += _ => _dispatcher.BeginInvoke(() => OnPropertyChanged(nameof(PiShockRealtimeConnected)));
        _piShockWs2.OnConnectionChanged += _ => _dispatcher.BeginInvoke(() => OnPropertyChanged(nameof(PiShockRealtimeConnected)));
        _piShockUsb.OnLog += line => DebugLog("[PiShock USB] " + line);
        _openShock.OnLog += line => DebugLog("[OpenShock] " + line);
        _openShock.OnConnectionChanged += up => DebugLog("[OpenShock] Live link " + (up ? "up" : "down"));
        _openShock.OnHubStatus += (hub, online) => DebugLog($"[OpenShock] Hub {hub} is {(online ? "online" : "offline")}");
        // An OpenShock authentication failure is shown as an error banner, not only logged.
        _openShock.OnAuthFailed += why => _dispatcher.BeginInvoke(() => ShowError("OpenShock: " + why));

        // Each area's commands and hooks come first: loading the settings fills the lists they watch.
        InitializeJumpscares();
        InitializeTikTok();
        InitializeBattleTwists();
        InitializeExtraWheels();
        InitializeCarousel();
        InitializeWheelShow();
        InitializeSounds();
        InitializeTimedEvents();
        InitializeTens();   // Mega Ultra Rage's too
        InitializePlinko();
        InitializeFishing();
        InitializeShockBox();
        InitializeShockPass();
        InitializeFanbase();
        InitializeDoubleTrouble();
        InitEmojiHunt();
        InitHangman();

        // The flag is raised only while LoadSettings runs, so code that checks _isApplyingSettings
        // can tell loaded values from user edits; the USB setting is applied after it is lowered.
        _isApplyingSettings = true;
        LoadSettings();
        _isApplyingSettings = false;
        ApplyPiShockUsbSetting();

        // Created after LoadSettings so its starting values come from the saved settings.
        // RandomCandidateSource shuffles the random voice pool with random sort keys and takes
        // count ids; with 10 voices and count 3 it returns 3 distinct ids, and a pool smaller than
        // count returns all of them.
        _tts = new TtsService(_elevenLabs, LogTts, PlayTtsClipAsync)
        {
            Enabled = TtsEnabled,
            ApiKey = ElevenLabsApiKey,
            Volume = TtsVolume,
            Speed = TtsSpeed,
            PerUserCooldownSeconds = TtsCooldownSeconds,
            GlobalCooldownSeconds = TtsGlobalCooldownSeconds,
            RandomCandidateSource = count => RandomVoicePool()
                .OrderBy(_ => Random.Shared.Next())
                .Take(count)
                .Select(v => v.VoiceId)
                .ToList(),
        };
        // The model id is set only when a model is selected; otherwise TtsService keeps its own
        // default.
        if (SelectedTtsModel != null) _tts.ModelId = SelectedTtsModel.Id;
        _tts.Spoken += OnTtsSpoken;
        // Spend changes are marshalled onto the UI thread before the summary property is
        // refreshed.
        _tts.SpendChanged += () => _dispatcher.BeginInvoke(() => OnPropertyChanged(nameof(TtsSpendSummary)));

        // Not awaited, so construction finishes without waiting for the battle link.
        _ = SyncBattleLinkAsync();
    }

    // The saved TTS voices per viewer and the voice catalogue, read off the UI thread; from then
    // on every change to the viewers' voices is handed to the store, which writes it out.
    private async Task LoadTtsStoreAsync()
    {
        // Both store reads run on the thread pool; the results then return to the dispatcher
        // because the observable collections must be changed on the UI thread.
        var (assignments, voices) = await Task.Run(() => (_ttsStore.Load(), _ttsStore.LoadVoiceCache())).ConfigureAwait(false);
        await _dispatcher.InvokeAsync(() =>
        {
            // Saved assignments get their edit handler here, before the CollectionChanged hook
            // exists, so loading them does not write the store back out.
            foreach (var assignment in assignments)
            {
                TtsAssignments.Add(assignment);
                assignment.PropertyChanged += OnTtsAssignmentEdited;
            }
            foreach (var voice in voices) TtsVoices.Add(voice);
            ApplyTtsVoiceFilter();
            OnPropertyChanged(nameof(HasTtsAssignments));
            OnPropertyChanged(nameof(HasTtsVoices));

            // Subscribed only after the initial load; from here on every add, remove or edit saves
            // a full snapshot of the list.
            TtsAssignments.CollectionChanged += (_, e) =>
            {
                // A Reset notification has null NewItems and OldItems; the empty-sequence fallback
                // turns that into no work instead of an exception.
                foreach (var added in e.NewItems?.OfType<TtsUserVoice>() ?? Enumerable.Empty<TtsUserVoice>())
                    added.PropertyChanged += OnTtsAssignmentEdited;
                foreach (var removed in e.OldItems?.OfType<TtsUserVoice>() ?? Enumerable.Empty<TtsUserVoice>())
                    removed.PropertyChanged -= OnTtsAssignmentEdited;
                OnPropertyChanged(nameof(HasTtsAssignments));
                _ttsStore.SaveSnapshot(TtsAssignments);
            };
        });
    }

    /// <summary>
    /// Any property change on any assignment rewrites the whole list, not just the edited entry.
    /// </summary>
    private void OnTtsAssignmentEdited(object? sender, PropertyChangedEventArgs e) => _ttsStore.SaveSnapshot(TtsAssignments);

    // The PiShock keys and the OpenShock token, stored encrypted for this Windows user.
    private async Task LoadSavedShockerSecretsAsync()
    {
        // The four secrets are read one after another off the UI thread and applied together on
        // the dispatcher.
        var piShockKey = await _secureSecretsService.LoadSecretAsync(PiShockApiKeySecret).ConfigureAwait(false);
        var piShock2Key = await _secureSecretsService.LoadSecretAsync(PiShock2ApiKeySecret).ConfigureAwait(false);
        var openShockToken = await _secureSecretsService.LoadSecretAsync(OpenShockApiTokenSecret).ConfigureAwait(false);
        var elevenLabsKey = await _secureSecretsService.LoadSecretAsync(ElevenLabsApiKeySecret).ConfigureAwait(false);
        await _dispatcher.InvokeAsync(() =>
        {
            // A blank stored secret leaves the current property untouched, so a value already
            // present is not overwritten with an empty one.
            if (!string.IsNullOrWhiteSpace(piShockKey)) PiShockApiKey = piShockKey;
            if (!string.IsNullOrWhiteSpace(piShock2Key)) PiShockApiKey2 = piShock2Key;
            if (!string.IsNullOrWhiteSpace(openShockToken)) OpenShockApiToken = openShockToken;
            if (!string.IsNullOrWhiteSpace(elevenLabsKey)) ElevenLabsApiKey = elevenLabsKey;
        });
    }

    // The connector link.
    private ClientWebSocket? _socket;
    /// <summary>
    /// Cancels the receive and send calls on the current socket; it is replaced together with
    /// _socket on each connect.
    /// </summary>
    private CancellationTokenSource? _socketCts;
    /// <summary>
    /// Serialises every send on the connector socket, the handshake included, because a
    /// ClientWebSocket allows only one send in progress at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private string? _connectedRoomId;
    /// <summary>
    /// Time and value of the last status message, used by HandleStatus to treat repeats within 400
    /// ms as one burst.
    /// </summary>
    private DateTime _lastStatusUtc = DateTime.MinValue;
    private string _lastStatusValue = string.Empty;
    /// <summary>
    /// Counts consecutive failure statuses and sets the reconnect backoff; clean disconnects and
    /// not_live reset it to 0.
    /// </summary>
    private int _consecutiveTikTokConnectionErrors;
    /// <summary>
    /// Set by DisconnectAsync and cleared by ConnectTikTokAsync; while set, failure statuses do not
    /// schedule a reconnect.
    /// </summary>
    private volatile bool _tiktokIntentionalDisconnect;
    /// <summary>
    /// The message of the displacement now being shown, so the persistent notice is raised only
    /// once for as long as that displacement lasts.
    /// </summary>
    private string? _activeDisplacementMessage;
    private string _connectionStatus = "STANDING BY";
    private bool _statusIsFailure;
    private string _statusFailureMessage = string.Empty;
    private bool _displacementNoticeOpen;
    private bool _displacementDismissed;

    /// <summary>
    /// Status properties raise change notifications through SetField; their setters are private, so
    /// only this class changes them.
    /// </summary>
    public string ConnectionStatus
    {
        get => _connectionStatus;
        private set => SetField(ref _connectionStatus, value);
    }

    public string? ConnectedRoomId
    {
        get => _connectedRoomId;
        private set => SetField(ref _connectedRoomId, value);
    }

    public bool StatusIsFailure
    {
        get => _statusIsFailure;
        private set => SetField(ref _statusIsFailure, value);
    }

    public string StatusFailureMessage
    {
        get => _statusFailureMessage;
        private set => SetField(ref _statusFailureMessage, value);
    }

    /// <summary>
    /// These two are settable from outside so the view can close or dismiss the notice;
    /// HandleStatus clears both when displacement ends.
    /// </summary>
    public bool DisplacementNoticeOpen
    {
        get => _displacementNoticeOpen;
        set => SetField(ref _displacementNoticeOpen, value);
    }

    public bool DisplacementDismissed
    {
        get => _displacementDismissed;
        set => SetField(ref _displacementDismissed, value);
    }

    internal async Task StartupBackgroundServicesAsync()
    {
        // Atomic swap so only the first caller proceeds, even if two calls race.
        if (Interlocked.Exchange(ref _backgroundServicesStarted, 1) != 0)
            return;

        // Secrets are loaded before anything that reads them, including the PiShock and OpenShock
        // auto-connect checks further down.
        await LoadSavedShockerSecretsAsync();
        await LoadTtsStoreAsync();
        StartTikTokStatusWatch();
        DebugLog($"PiShock configured: user={!string.IsNullOrWhiteSpace(PiShockUsername)}, shockers={PiShockShockers.Count}, key={!string.IsNullOrWhiteSpace(PiShockApiKey)}");
        DebugLog($"PiShock triggers disabled: {DisablePiShockTriggers}");
        DebugLog($"Likes trigger: enabled={LikesShockEnabled}, threshold={LikesPerShock}, action={LikesShockActionType}");
        DebugLog($"Gift mappings loaded: {_settings.GiftMappings.Count}");
        DebugLog($"OBS mappings loaded: {_settings.ObsSceneMappings.Count}");
        // The cached catalog is loaded before EnsureDefaultMapping runs on the UI thread.
        await LoadGiftCatalogCacheAsync().ConfigureAwait(false);
        await _dispatcher.InvokeAsync(EnsureDefaultMapping);

        _ = Task.Run(RefreshDiscordLinkAsync);
        StartLicenseRevalidateTimer();

        // Every loop below shares this token, so cancelling it in ShutdownAsync stops them all
        // together.
        _queueCts = new CancellationTokenSource();
        _ = Task.Run(() => ProcessMessageQueueAsync(_queueCts.Token));
        _ = Task.Run(() => ProcessGiftQueueAsync(_queueCts.Token));
        _ = Task.Run(() => ProcessPiShockQueueAsync(_queueCts.Token));
        _ = Task.Run(() => ProcessObsQueueAsync(_queueCts.Token));
        _ = Task.Run(() => ProcessLikesShockQueueAsync(_queueCts.Token));
        _ = Task.Run(() => ProcessChatFilterQueueAsync(_queueCts.Token));
        _ = Task.Run(() => _wheelQueue.RunAsync(LogWheelQueueError, _queueCts.Token));
        _ = Task.Run(() => _rouletteQueue.RunAsync(LogRouletteQueueError, _queueCts.Token));
        _ = Task.Run(() => _rageQueue.RunAsync(LogRageQueueError, _queueCts.Token));
        _ = Task.Run(() => _jumpscareQueue.RunAsync(LogJumpscareQueueError, _queueCts.Token));
        StartExtraWheelQueues();
        StartSoundAlertQueue();

        try
        {
            _giftCatalogRefreshTimer = new System.Timers.Timer(AppConfig.GiftCatalogRefreshInterval.TotalMilliseconds);
            _giftCatalogRefreshTimer.Elapsed += async (_, _) =>
            {
                // WaitAsync(0) returns false immediately if the lock is held, so overlapping ticks
                // are dropped and logged.
                if (!await _giftCatalogRefreshLock.WaitAsync(0).ConfigureAwait(false))
                {
                    DebugLog("[GiftCatalog] Refresh already running, skipping overlapping request.");
                    return;
                }
                try
                {
                    // Clearing the key makes RequestGiftCatalogRefreshAsync ask again even when
                    // the username has not changed since the last request.
                    _giftCatalogLastAttemptKey = null;
                    await RequestGiftCatalogRefreshAsync().ConfigureAwait(false);
                }
                finally
                {
                    _giftCatalogRefreshLock.Release();
                }
            };
            _giftCatalogRefreshTimer.AutoReset = true;
            _giftCatalogRefreshTimer.Start();
        }
        catch (Exception tex)
        {
            DebugLog($"[Startup] Gift catalog timer creation failed: {tex.Message}");
            _giftCatalogRefreshTimer?.Dispose();
            _giftCatalogRefreshTimer = null;
        }

        // Not awaited; this retry series runs for up to twelve attempts in the background.
        _ = Task.Run(ConnectSidecarWithRetryAsync);

        // Load autosaved username
        var username = await _dispatcher.InvokeAsync(() => Username);
        // AutoConnectTikTokAsync waits for the connector itself, which is why it can be started
        // before the sidecar is up.
        if (!string.IsNullOrWhiteSpace(username))
        {
            // Not awaited: the rest of startup must not stand behind the connect.
            _ = Task.Run(AutoConnectTikTokAsync);
        }

        // Auto-connect PiShock when credentials are persisted
        var (piUser, piKey) = await _dispatcher.InvokeAsync(() => (PiShockUsername, PiShockApiKey));
        if (!string.IsNullOrWhiteSpace(piUser) && !string.IsNullOrWhiteSpace(piKey))
        {
            DebugLog("[AutoConnect] PiShock credentials found — validating and fetching shockers");
            // Not awaited, so the remaining auto-connects start without waiting for PiShock
            // validation.
            _ = ValidatePiShockKeyAsync();
        }

        // The second account auto-connects when its switch is on.
        if (await _dispatcher.InvokeAsync(() => PiShock2Enabled))
        {
            DebugLog("[AutoConnect] Second PiShock account found — validating and fetching its shockers");
            _ = ValidatePiShock2Async();
        }

        // Auto-connect OpenShock when the on/off switch was left on
        if (await _dispatcher.InvokeAsync(() => OpenShockEnabled))
        {
            DebugLog("[AutoConnect] OpenShock is on — checking the token and fetching its shockers");
            _ = ConnectOpenShockAsync();
        }

        // Auto-connect OBS when enabled
        var (obsEnabled, obsHost, obsPort) = await _dispatcher.InvokeAsync(() =>
            (IsObsEnabled, ObsHost, ObsPort));
        // Auto-connect needs the switch, a non-blank host and a positive port; when enabled but
        // not configured, nothing is logged and no connect is tried.
        if (obsEnabled && !string.IsNullOrWhiteSpace(obsHost) && obsPort > 0)
        {
            DebugLog($"[AutoConnect] OBS enabled and configured ({obsHost}:{obsPort}) — connecting");
            _ = ConnectObsAsync();
        }
        else if (!obsEnabled)
        {
            DebugLog("[AutoConnect] OBS integration disabled — skipping auto-connect");
        }

        // Auto-connect TENS
        await AutoConnectTensAsync();
    }

    /// <summary>
    /// Called when the shutdown watchdog gives up waiting. Writes where things stand
    /// to the debug log before the window closes.
    /// </summary>
    public void NoteShutdownTimedOut(TimeSpan budget)
    {
        DebugLog($"Shutdown did not finish within {budget.TotalSeconds:0}s — closing the window anyway. " +
                 "The last 'Shutdown:' line below shows which step was still running.");
    }

    public void NoteShutdownFailed(Exception ex)
    {
        DebugLog($"Shutdown failed: {ex.GetType().Name}: {ex.Message}");
    }

    public async Task ShutdownAsync()
    {
        // Set first so the listen loop's finally, which runs when the socket closes later, shows
        // no error and starts no reconnect.
        _isShuttingDown = true;

        // Free the mic before anything else.
        try { UnmuteMicTwist("the app is closing"); } catch { }

        DebugLog("Application shutting down...");

        // Leave nothing half-run behind.
        if (_wordGameRunning || _hmRunning || _ehRunning)
            ClearWordGameStateIfIdle(force: true);
        try { ShutdownPlinko(); } catch (Exception ex) { DebugLog($"[Plinko] shutdown: {ex.Message}"); }

        try { ShutdownFishing(); } catch (Exception ex) { DebugLog($"[Fishing] shutdown: {ex.Message}"); }
        try { ShutdownShockBox(); } catch (Exception ex) { DebugLog($"[ShockBox] shutdown: {ex.Message}"); }
        try { _battleTickTimer?.Stop(); _battleLink?.Dispose(); _battleLink = null; }
        catch { /* shutting down anyway */ }

        _giftCatalogRefreshTimer?.Stop();
        _giftCatalogRefreshTimer?.Dispose();
        _giftCatalogRefreshTimer = null;
        _licenseRevalidateTimer?.Stop();
        _licenseRevalidateTimer?.Dispose();
        _licenseRevalidateTimer = null;
        // Queues are cancelled before the steps so no further queued work runs while settings are
        // saved and links close; the source is disposed only after the socket has closed.
        _queueCts?.Cancel();

        // Each step runs under a time cap so one hanging step cannot hold up the rest.
        var stepBudget = TimeSpan.FromSeconds(5);

        await Step("shut down TENS", ShutdownTensAsync, TimeSpan.FromSeconds(8));
        // Settings are collected on the UI thread before saving, so the saved data matches what
        // the UI shows at close.
        await Step("collect settings", () => { _dispatcher.Invoke(CollectSettings); return Task.CompletedTask; });
        await Step("save settings", SaveSettingsInternalAsync);
        await Step("save PiShock key", () => { SavePiShockApiKey(); return Task.CompletedTask; });
        await Step("save PiShock key 2", () => { SavePiShock2ApiKey(); return Task.CompletedTask; });
        await Step("save OpenShock token", () => { SaveOpenShockApiToken(); return Task.CompletedTask; });
        await Step("save ElevenLabs key", () => _secureSecretsService.SaveSecretAsync(ElevenLabsApiKeySecret, ElevenLabsApiKey));
        await Step("save gift catalog", SaveGiftCatalogCacheAsync);
        await Step("disconnect TikTok", DisconnectAsync);
        await Step("disconnect PiShock broker", () => _piShockWs.DisconnectAsync());
        await StepSync("dispose PiShock broker", () => _piShockWs.Dispose());
        await Step("disconnect PiShock broker 2", () => _piShockWs2.DisconnectAsync());
        await StepSync("dispose PiShock broker 2", () => _piShockWs2.Dispose());
        await StepSync("close PiShock USB port", () => _piShockUsb.Dispose());
        await Step("disconnect OpenShock", () => _openShock.DisconnectAsync());
        await StepSync("dispose OpenShock", () => _openShock.Dispose());
        await StepSync("stop TikFinity server", () => _tikFinityServer.Dispose());
        await StepSync("stop overlay server", () => _overlayServer.Dispose());
        await StepSync("close jumpscare window", CloseJumpscareWindow);
        await StepSync("clear jumpscare cache", () => ClearJumpscareCache(deleteTemp: true));
        await Step("disconnect OBS", DisconnectObsAsync);
        await Step("close sidecar socket", ShutdownSocketAsync);
        _queueCts?.Dispose();
        _queueCts = null;
        await StepSync("close command audio", CloseCommandAudio);
        await StepSync("stop TikTok chat", () => _dispatcher.Invoke(ShutdownTikTok));
        await Step("close TikTok windows", CloseTikTokWindows);
        await StepSync("flush Fanbase ledger", () => _fanbase.Dispose());
        await StepSync("flush Shock Pass ledger", () => _shockPassStore.Dispose());
        await StepSync("stop TTS", ShutdownTts);
        await StepSync("flush lifetime stats", () => _stats.Dispose());

        DebugLog("Shutdown complete");
        // The debug log is disposed last so every step, and the final line, are written to it.
        _debugLog.Dispose();

        // Races the step against a delay. A step still running at the cap is logged and left
        // running: at 5 s a 7-second save logs "did not finish in time" and shutdown moves on.
        // Exceptions, whether thrown at once or from the awaited task, are logged and do not stop
        // later steps.
        async Task Step(string name, Func<Task> work, TimeSpan? budget = null)
        {
            DebugLog($"Shutdown: {name}");
            try
            {
                var task = work();
                if (await Task.WhenAny(task, Task.Delay(budget ?? stepBudget)) != task)
                {
                    DebugLog($"Shutdown: {name} did not finish in time, moving on");
                    return;
                }
                await task;
            }
            catch (Exception ex)
            {
                DebugLog($"Shutdown: {name} failed: {ex.Message}");
            }
        }

        // The action runs inside work() before the delay starts, so the cap applies only to the
        // returned task, which is already complete; a StepSync action always runs to its end.
        Task StepSync(string name, Action work, TimeSpan? budget = null) =>
            Step(name, () => { work(); return Task.CompletedTask; }, budget);
    }


    /// <summary>
    /// Blank names are ignored. Choosing the current column flips its direction; choosing another
    /// starts it ascending. Example: DiamondCost ascending, then DiamondCost gives descending, then
    /// Name gives Name ascending. Names are compared ordinally, so case matters.
    /// </summary>
    public void ToggleGiftSort(string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
            return;

        if (string.Equals(_giftSortProperty, propertyName, StringComparison.Ordinal))
        {
            _giftSortDirection = _giftSortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
        }
        else
        {
            _giftSortProperty = propertyName;
            _giftSortDirection = ListSortDirection.Ascending;
        }

        ApplyGiftSort();
    }

    // ---------------------- queues ---------------------------------------

    private async Task ProcessPiShockQueueAsync(CancellationToken ct)
    {
        try
        {
            // Pulses run strictly one at a time in the order they were queued, because each action
            // is awaited before the next is read.
            await foreach (var action in _piShockQueue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    await action().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    DebugLog($"[PiShock] Queued action failed: {ex.GetType().Name}: {ex.Message}");
                }
                finally
                {
                    // In finally so the pending count drops whether the action succeeded or threw.
                    Interlocked.Decrement(ref _piShockQueuePending); // keep the pending count honest
                }
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
    }

    // Hand one PiShock call to the serial queue. The returned task completes once
    // the pulse has run, or at once when the queue refused it.
    private Task EnqueuePiShockActionAsync(string action, int intensity, double durationSeconds, string target)
    {
        // Continuations run asynchronously so a caller awaiting the pulse does not resume inline
        // on the queue loop and hold up the next pulse.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Counted before writing, so the count already includes the item if the loop picks it up
        // and decrements at once.
        Interlocked.Increment(ref _piShockQueuePending);
        // A caller that waits for the shock must wait for the pulse itself.
        var accepted = _piShockQueue.Writer.TryWrite(async () =>
        {
            // The finally completes the caller's task even if the pulse throws; the exception
            // itself goes to the queue loop, which logs it, and does not reach the caller.
            try { await ExecutePiShockActionAsync(action, intensity, durationSeconds, target, false).ConfigureAwait(false); }
            finally { done.TrySetResult(); }
        });
        // TryWrite fails when the bounded channel is full or has been completed; the pulse is then
        // dropped, uncounted and logged, and the caller's task completes at once.
        if (!accepted)
        {
            // The pulse goes no further, so it is no longer pending.
            Interlocked.Decrement(ref _piShockQueuePending);
            done.TrySetResult();
            DebugLog($"[PiShock] Queue full (200) — DROPPED {action} {intensity}% for {durationSeconds:0.#}s.");
        }
        return done.Task;
    }

    // ---------------------- helpers --------------------------------------

    private bool HasActiveManualSources()
    {
        HashSet<string> wheelActive;
        // The wheel set is copied under its own lock first, so the two locks are never held
        // together.
        lock (_obsActivationLock) { wheelActive = _obsActiveSources.ToHashSet(StringComparer.OrdinalIgnoreCase); }
        lock (_manualSourceLock)
        {
            // True as soon as any playing source is neither ignored nor wheel-active.
            foreach (var source in _obsPlayingMediaSources)
                if (!_obsIgnoredSourceNames.Contains(source) && !wheelActive.Contains(source))
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Blocks until all manual media sources have completed.
    /// Used by the "serial" timing mode to hold wheel sources for manual ones.
    /// Event-driven -- coordinates with <see cref="SignalManualSourceCleared"/> via
    /// <see cref="_manualSourceClearedTcs"/> rather than polling.
    /// </summary>
    private async Task WaitForManualSourcesClearAsync(CancellationToken ct)
    {
        // Returns at once when no manual source is playing; otherwise it waits and re-checks after
        // each signal, because a signal does not prove that every source has stopped.
        while (HasActiveManualSources())
        {
            Task task;
            lock (_manualSourceLock)
            {
                // Re-checked under the same lock that SignalManualSourceCleared takes, so a clear
                // that happens between the outer check and taking the handle is not missed.
                if (!HasActiveManualSources()) break;
                // All waiters share one completion source; it is made only when none exists.
                _manualSourceClearedTcs ??= new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                task = _manualSourceClearedTcs.Task;
            }
            // Cancelling the token cancels the shared handle, which wakes every waiter; the catch
            // rethrows only when this caller's own token is cancelled, and other waiters loop and
            // re-check.
            using var reg = ct.Register(() => _manualSourceClearedTcs?.TrySetCanceled());
            try { await task.ConfigureAwait(false); }
            catch (OperationCanceledException) { ct.ThrowIfCancellationRequested(); }
        }
    }

    private void SignalManualSourceCleared()
    {
        lock (_manualSourceLock)
        {
            // The field is nulled before completing, so the next waiter gets a fresh handle
            // instead of an already-finished one.
            var tcs = _manualSourceClearedTcs;
            _manualSourceClearedTcs = null;
            tcs?.TrySetResult(true);
        }
    }

    private async Task DisableManualSourcesAsync()
    {
        HashSet<string> activeSnapshot;
        // Wheel-managed sources are copied first and excluded below, so this never switches off a
        // source the wheel queue controls.
        lock (_obsActivationLock) { activeSnapshot = _obsActiveSources.ToHashSet(StringComparer.OrdinalIgnoreCase); }
        List<string> manualSources;
        lock (_manualSourceLock)
        {
            // Don't disable sources that are currently managed by the wheel queue.
            manualSources = _obsPlayingMediaSources.Where(s => !_obsIgnoredSourceNames.Contains(s) && !activeSnapshot.Contains(s)).ToList();
        }

        var sceneName = _obsCurrentSceneName;
        var socket = _obsSocket;
        // Without an open OBS socket or a known scene, nothing is disabled, the playing set is
        // left as it is and no waiter is signalled.
        if (socket == null || socket.State != WebSocketState.Open || string.IsNullOrEmpty(sceneName))
            return;

        foreach (var source in manualSources)
        {
            int itemId;
            // Sources with no known scene item id are skipped here, but they are still removed
            // from the playing set below.
            lock (_obsSourceIdsLock)
                if (!_obsSourceItemIds.TryGetValue(source, out itemId)) continue;

            try
            {
                await SendObsRequestAsync("SetSceneItemEnabled", new { sceneName, sceneItemId = itemId, sceneItemEnabled = false }).ConfigureAwait(false);
                _dispatcher.BeginInvoke(() => StatusMessage = $"Stopped manual source: {source}");
            }
            catch { }
        }

        // Every snapshot source is dropped from the playing set and waiters are woken, whether or
        // not its OBS request succeeded.
        lock (_manualSourceLock)
            foreach (var source in manualSources) _obsPlayingMediaSources.Remove(source);
        SignalManualSourceCleared();
    }

    private async Task DisableAllActiveSourcesAsync()
    {
        List<string> wheelSources;
        lock (_obsActivationLock)
            wheelSources = _obsActiveSources.ToList();
        // Wheel sources are switched off first, then the manual ones; errors on individual sources
        // are ignored.
        foreach (var source in wheelSources)
        {
            try { await DeactivateObsSourceAsync(source).ConfigureAwait(false); }
            catch { }
        }
        await DisableManualSourcesAsync().ConfigureAwait(false);
    }

    // Take the active sources off the scene: cancel the pending preempt hold,
    // then deactivate the active sources.
    private void TurnOffActiveSources()
    {
        // Cancelled under the lock because the OBS queue loop swaps and disposes this source under
        // the same lock.
        lock (_obsPreemptLock) { _obsPreemptCts?.Cancel(); }
        _ = DisableAllActiveSourcesAsync();
    }

    // ---------------------- sidecar connection ---------------------------

    private async Task ConnectSidecarWithRetryAsync()
    {
        try
        {
            DebugLog("[Sidecar] Attempting to connect (up to 12 retries)...");
            // Each failure waits the Dashboard backoff, including after the last attempt; with
            // "Auto" that is 12 waits of 5 s, about a minute, before the offline error is shown.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                DebugLog($"[Sidecar] Connection attempt {attempt + 1}/12");
                if (await ConnectSidecarAsync().ConfigureAwait(false))
                {
                    DebugLog("[Sidecar] Connected successfully");
                    return;
                }
                await Task.Delay(GetReconnectDelayMilliseconds()).ConfigureAwait(false);
            }
            DebugLog("[Sidecar] All retry attempts exhausted — sidecar unreachable");
            _dispatcher.Invoke(() =>
            {
                StatusText = "Sidecar offline";
                StatusMessage = "Connector not reachable. Check sidecar log.";
                ConnectionSubStatus = "Disconnected";
                ShowError("Connector not reachable.");
            });
        }
        catch (Exception ex)
        {
            DebugLog($"[Sidecar] ConnectSidecarWithRetryAsync failed: {ex.Message}");
        }
    }

    private async Task<bool> ConnectSidecarAsync()
    {
        // An open socket counts as success without creating a new one.
        if (_socket is { State: WebSocketState.Open })
            return true;

        // Any previous socket is closed and its cancellation source cancelled before the fields
        // are replaced.
        await ShutdownSocketAsync().ConfigureAwait(false);
        _socket = new ClientWebSocket();
        _socketCts = new CancellationTokenSource();

        try
        {
            // An attach url, when given, is used instead of the local port.
            var wsUrl = App.SidecarAttachUrl ?? $"ws://127.0.0.1:{App.SidecarPort}";
            await _socket.ConnectAsync(new Uri(wsUrl), _socketCts.Token).ConfigureAwait(false);
            // With a token set, the sidecar expects this handshake first.
            if (!string.IsNullOrEmpty(App.SidecarToken))
            {
                var hello = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type = "hello", token = App.SidecarToken }));
                // The handshake goes through the send lock like every other message, and is sent
                // before the listen loop or any request can use the socket.
                await _sendLock.WaitAsync().ConfigureAwait(false);
                try { await _socket.SendAsync(new ArraySegment<byte>(hello), WebSocketMessageType.Text, true, _socketCts.Token).ConfigureAwait(false); }
                finally { _sendLock.Release(); }
            }
            _dispatcher.Invoke(() =>
            {
                IsSidecarConnected = true;
                if (!IsConnected) StatusText = "Ready";
                StatusMessage = "Connector online.";
                ConnectionSubStatus = IsConnected ? "Connected" : "Disconnected";
            });
            // The listen loop starts only after the UI shows the connector online; the signing key
            // is sent after that, before any join request the user makes.
            _ = Task.Run(ListenLoopAsync);
            // A saved signing-service key goes to the connector before any join.
            if (!string.IsNullOrWhiteSpace(TikTokSigningApiKey))
                _ = SendSigningKeyToSidecarAsync();
            return true;
        }
        catch
        {
            _socket?.Dispose();
            _socket = null;
            _socketCts?.Dispose();
            _socketCts = null;
            _dispatcher.Invoke(() =>
            {
                IsSidecarConnected = false;
                StatusText = "Sidecar offline";
                StatusMessage = "Waiting for connector...";
                ConnectionSubStatus = "Disconnected";
            });
            return false;
        }
    }

    private async Task ListenLoopAsync()
    {
        if (_socket is null) return;

        // The 4096-byte buffer is reused for every frame; messages larger than one frame are
        // rebuilt in the builder.
        var buffer = new byte[4096];

        try
        {
            while (_socket.State == WebSocketState.Open)
            {
                var builder = new StringBuilder();
                // One decoder per message keeps state across frames, so a multi-byte UTF-8
                // character split between two frames decodes correctly; it is flushed when
                // EndOfMessage is set.
                var decoder = Encoding.UTF8.GetDecoder();
                var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                WebSocketReceiveResult result;

                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _socketCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
                    // A close frame ends the loop without an error; the finally still marks the
                    // connector offline.
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;

                    var charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                    builder.Append(chars, 0, charCount);
                }
                while (!result.EndOfMessage);

                var message = builder.ToString();
                if (!string.IsNullOrWhiteSpace(message))
                    ProcessSidecarMessage(message);
            }
        }
        catch (Exception ex)
        {
            // Receive errors are shown only outside shutdown, when a closing socket is expected.
            if (!_isShuttingDown)
                _dispatcher.Invoke(() => ShowError($"Connector receive error: {ex.Message}"));
        }
        finally
        {
            if (!_isShuttingDown)
            {
                _dispatcher.Invoke(() =>
                {
                    IsSidecarConnected = false;
                    StatusText = "Sidecar offline";
                    StatusMessage = "Connector disconnected.";
                    if (!IsConnected) ConnectionSubStatus = "Disconnected";
                });

                // With auto-reconnect on, a fresh series of twelve attempts is started, so each
                // drop gets its own retry budget.
                if (AutoReconnectEnabled)
                {
                    // Show the reconnect while we are still trying.
                    _dispatcher.Invoke(() =>
                    {
                        StatusText = "Reconnecting...";
                        ConnectionSubStatus = "Reconnecting...";
                    });
                    _ = Task.Run(ConnectSidecarWithRetryAsync);
                }
            }
        }
    }

    private void ProcessSidecarMessage(string message)
    {
        try
        {
            // The document is disposed when this method returns, so handlers must not keep the
            // JsonElement they are given beyond the call.
            using var doc = JsonDocument.Parse(message);
            if (!doc.RootElement.TryGetProperty("type", out var typeElement))
            {
                DebugLog($"[WS] Received message with no 'type' property");
                return;
            }

            var type = typeElement.GetString();

            // log every event type we receive (except frequent viewer events)
            if (type != "viewer" && type != "like" && type != "battle_score")
                DebugLog($"[WS] Received event: {type}");

            // Types with no matching case are ignored after being logged.
            switch (type)
            {
                case "ready":
                    SetStatus("Ready", GetString(doc.RootElement, "message") ?? "Connector online.");
                    break;
                case "status":
                    HandleStatus(doc.RootElement);
                    break;
                case "chat":
                    HandleChat(doc.RootElement);
                    break;
                case "gift":
                    HandleGift(doc.RootElement);
                    break;
                case "viewer":
                    HandleViewer(doc.RootElement);
                    break;
                case "like":
                    HandleLike(doc.RootElement);
                    break;
                case "gift_catalog":
                    HandleGiftCatalog(doc.RootElement);
                    break;

                // ---- TikTok battles --------------------------------------------
                // Acted on only when battle twists are allowed and switched on.
                case "battle":
                case "battle_score":
                case "battle_task":
                    // The tracker is handed the current username on each event, so a change in
                    // settings takes effect on the next battle message.
                    if (!CanBattleTwists || !BattleTwistsEnabled) break;
                    _battleTracker.MyUsername = BattleMyUsername;
                    _battleTracker.Handle(type, doc.RootElement);
                    break;


                case "warning":
                    // informational — does NOT mean the connection is down
                    DebugLog("[TikTok] Connector warning (connection still up): " + GetString(doc.RootElement, "message"));
                    break;
            }
        }
        catch (Exception ex)
        {
            // Invalid JSON, and any exception a handler throws, reach this banner.
            _dispatcher.Invoke(() => ShowError($"Malformed payload: {ex.Message}"));
        }
    }

    /// <summary>
    /// Used only for burst detection; "displaced" and "reconnecting" are not failures here.
    /// </summary>
    private static bool IsFailureStatus(string status) =>
        status == "error" || status == "disconnected" || status == "not_live" || status == "auth_required";

    private void HandleStatus(JsonElement root)
    {
        var status = GetString(root, "status") ?? string.Empty;
        var message = GetString(root, "message") ?? string.Empty;
        DebugLog($"[TikTok] Status changed: {status} — {message}");

        // Remember the TikTok room id while connected.
        var roomId = GetString(root, "roomId");
        // The room id is kept only for a "connected" status with a non-blank id; every other
        // status clears it.
        _connectedRoomId = status == "connected" && !string.IsNullOrWhiteSpace(roomId)
            ? roomId.Trim()
            : null;
        if (_connectedRoomId is not null)
        {
            DebugLog("[TikTok] Connected room id: " + _connectedRoomId);
            NoteTtsConnected();
        }

        // Deduplicate rapid status bursts from the sidecar. Failure statuses (like 'error'/'disconnected')
        // can arrive in quick succession and would otherwise start multiple overlapping reconnect tasks.
        var now = DateTime.UtcNow;
        var msSinceLast = (now - _lastStatusUtc).TotalMilliseconds;
        // A status counts as a repeat within 400 ms if it matches the last one, or if both are
        // failures. Example: "error" at 0 ms then "disconnected" at 150 ms is a repeat and shows
        // no second banner; at 500 ms it would not be. The time is updated on every message, so a
        // chain of messages each under 400 ms apart stays a repeat.
        var isDuplicateBurst = msSinceLast < 400
            && (string.Equals(status, _lastStatusValue, StringComparison.OrdinalIgnoreCase)
                || (IsFailureStatus(status) && IsFailureStatus(_lastStatusValue)));
        _lastStatusValue = status;
        _lastStatusUtc = now;

        // On error or disconnect, auto-reconnect to the same username
        var shouldAutoReconnect = false;
        var reconnectDelay = 30000;
        _dispatcher.Invoke(() =>
        {
            // Unknown statuses show their message, or STANDING BY when the message is blank.
            ConnectionStatus = status switch
            {
                "connecting" => "CONNECTING",
                "connected" => "ON AIR",
                "auth_required" => "AUTH REQUIRED",
                "not_live" => "OFFLINE",
                "displaced" => "DISPLACED",
                "error" or "disconnected" => "FAILED",
                "reconnecting" => "RECONNECTING",
                _ => string.IsNullOrWhiteSpace(message) ? "STANDING BY" : message
            };
            // One notice for as long as the displacement lasts.
            if (status == "displaced")
            {
                _activeDisplacementMessage ??= message;
                if (_activeDisplacementMessage == message)
                    ShowDisconnectNotice("Stream connection lost", message, persistent: true);
            }
            else
            {
                DisplacementNoticeOpen = false;
                _activeDisplacementMessage = null;
                DisplacementDismissed = false;
                ResetAlertResponse();
            }
            if (status is "error" or "disconnected" or "not_live")
            {
                StatusIsFailure = true;
                StatusFailureMessage = message;
                if (!isDuplicateBurst)
                    ShowError(message);
            }
            else if (status == "connected" || status == "connecting")
            {
                StatusIsFailure = false;
                ResetAlertResponse();
            }
            else
            {
                StatusIsFailure = false;
            }

            // Sync started-state only from successful connect/disconnect statuses.
            if (status == "connected")
            {
                IsConnected = true;
                PlaySignInNotice();
                BeginSessionIfNeeded();
            }
            else if (status == "disconnected" || status == "not_live")
            {
                IsConnected = false;
                ConnectedRoomId = null;
                _consecutiveTikTokConnectionErrors = 0;  // a clean disconnect resets the backoff counter
            }
            else if (!isDuplicateBurst && status == "auth_required")
            {
                IsConnected = false;
                _consecutiveTikTokConnectionErrors = 0;
            }

            if (status is "disconnected" or "not_live" or "error" or "auth_required")
            {
                StatusText = "Ready";
                ConnectionSubStatus = "Disconnected";
            }

            // Only non-repeat failures count. Three "error"s in a row give 3; "not_live" and
            // "disconnected" reset to 0; "auth_required" was zeroed above and now becomes 1.
            if (!isDuplicateBurst && (status == "error" || status == "not_live" || status == "auth_required" || status == "disconnected"))
            {
                _consecutiveTikTokConnectionErrors++;
                if (status == "not_live" || status == "disconnected")
                    _consecutiveTikTokConnectionErrors = 0;
            }

            // Reconnect follows error, disconnected, displaced and reconnecting, but not not_live
            // or auth_required.
            if (status == "error" || status == "disconnected" || status == "displaced" || status == "reconnecting")
                shouldAutoReconnect = true;
        });

        // Exponential backoff with jitter; stop after too many consecutive failures.
        if (shouldAutoReconnect)
        {
            // The delay is 30 s × 2^failures, capped at 480 s, plus or minus 15%: 0 failures give
            // about 30 s, 2 give 120 s, 4 or more give 480 s ± 72 s. Beyond 12 failures
            // reconnecting stops.
            var failures = Math.Max(0, _consecutiveTikTokConnectionErrors);
            if (failures > 12)
            {
                shouldAutoReconnect = false;
                DebugLog($"[TikTok] Auto-reconnect HALTED after {failures} consecutive failures (anti-ban).");
                _dispatcher.Invoke(() =>
                {
                    StatusText = "Reconnect limit reached";
                    ConnectionSubStatus = "Disconnected";
                    StatusMessage = "Auto-reconnect stopped after repeated failures: " + message;
                });
            }
            else
            {
                reconnectDelay = (int)(30000d * Math.Pow(2, Math.Min(failures, 8)));
                reconnectDelay = Math.Min(reconnectDelay, 480000);
                var jitter = (int)(reconnectDelay * 0.15);
                reconnectDelay += Random.Shared.Next(-jitter, jitter + 1);
                if (failures >= 5)
                    DebugLog($"[TikTok] High consecutive error count ({failures}). Using extended backoff of {reconnectDelay / 1000}s to avoid rate limits.");
            }
        }

        // A reconnect needs the Dashboard switch on and no requested disconnect; the username is
        // read at this point, without a leading @.
        if (shouldAutoReconnect && AutoReconnectEnabled && !_tiktokIntentionalDisconnect)
        {
            var reconnectUser = Username?.Trim().TrimStart('@');
            if (!string.IsNullOrWhiteSpace(reconnectUser))
            {
                DebugLog($"[TikTok] Auto-reconnecting to @{reconnectUser} in {reconnectDelay / 1000}s (consecutive errors: {_consecutiveTikTokConnectionErrors})...");
                // The delay and the final checks run in the background, so this handler does not
                // block on the wait.
                _ = Task.Run(() => ReconnectTikTokSafelyAsync(reconnectUser, reconnectDelay));
            }
            else
            {
                DebugLog("[TikTok] NOT auto-reconnecting — the username box is empty.");
            }
        }
        else if (shouldAutoReconnect)
        {
            DebugLog(!AutoReconnectEnabled
                ? "[TikTok] NOT auto-reconnecting — the Auto-reconnect box on the Dashboard is unticked. Press Connect, or tick it."
                : "[TikTok] NOT auto-reconnecting — the last disconnect was asked for (Disconnect was pressed).");
        }

        // Finalize the session recap on any end state, unless we're
        // about to auto-reconnect (the session will resume in that case).
        if (!(shouldAutoReconnect && AutoReconnectEnabled && !_tiktokIntentionalDisconnect) &&
            _sessionStartUtc.HasValue &&
            status != "connected" &&
            status != "connecting" &&
            status != "reconnecting")
        {
            EndSessionAndShowRecap();
        }
    }

    // ---------------------- shutdown helpers ---------------------------

    private const string PiShockApiKeySecret = "pishock_api_key";
    private const string PiShock2ApiKeySecret = "pishock2_api_key";
    private const string OpenShockApiTokenSecret = "openshock_api_token";
    private const string ElevenLabsApiKeySecret = "elevenlabs_api_key";

    // Stores the PiShock API key encrypted for this Windows user (an empty key removes it).
    private void SavePiShockApiKey() =>
        _secureSecretsService.SaveSecretAsync(PiShockApiKeySecret, PiShockApiKey ?? string.Empty).GetAwaiter().GetResult();

    private void SavePiShock2ApiKey()
    {
        // The key as entered, whether or not the account is switched on: the loader reads it back either way.
        _secureSecretsService.SaveSecretAsync(PiShock2ApiKeySecret, PiShockApiKey2 ?? string.Empty).GetAwaiter().GetResult();
    }

    private void SaveOpenShockApiToken()
    {
        _secureSecretsService.SaveSecretAsync(OpenShockApiTokenSecret, OpenShockApiToken ?? string.Empty).GetAwaiter().GetResult();
    }

    // The shocker list goes into the settings that are saved next.
    private void CollectPiShockShockersForSettings()
    {
        // The shocker list is copied on the UI thread, so the settings get a snapshot rather than
        // the live collection.
        _settings.PiShockShareCodes = _dispatcher.Invoke(() => PiShockShockers.ToList());
    }

    private void CloseCommandAudio()
    {
        // The player is closed on the UI thread before the field is cleared.
        _dispatcher.Invoke(() =>
        {
            _commandAudioPlayer?.Close();
            _commandAudioPlayer = null;
        });
    }

    // Closes the TikTok chat window and lets go of the TikTok browser session.
    private async Task CloseTikTokWindows()
    {
        // The poster window is closed and disposed on the UI thread; the browser session is
        // disposed after that has finished.
        await _dispatcher.InvokeAsync(() =>
        {
            _tikTokPoster?.CloseWindow();
            _tikTokPoster?.Dispose();
            _tikTokPoster = null;
        });
        _tikTokSession.Dispose();
    }

    // Deletes the decrypted jumpscare clips; with deleteTemp, the jumpscare window's browser data too.
    private void ClearJumpscareCache(bool deleteTemp)
    {
        // deleteTemp adds the jumpscare browser-data folder; a failure on one folder is logged and
        // the other is still tried.
        var folders = deleteTemp
            ? new[] { GetJumpscareCacheFolder(), GetJumpscareWebViewFolder() }
            : new[] { GetJumpscareCacheFolder() };
        foreach (var folder in folders)
        {
            try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
            catch (Exception ex) { DebugLog($"[Jumpscare] Could not delete {folder}: {ex.Message}"); }
        }
    }

    // ---------------------- second PiShock account / OpenShock ------------

    // Checks the second account's key and loads its shockers.
    private async Task ValidatePiShock2Async()
    {
        if (!TryGetPiShock2Credentials(out var username, out var apiKey))
        {
            DebugLog("[PiShock 2] No username or API key — not validating.");
            return;
        }

        try
        {
            // A null shocker list means validation failed; the error text goes to the log and to
            // the status bar.
            var (shockers, source, error) = await FetchShockersForCredentialsAsync(apiKey, username).ConfigureAwait(false);
            if (shockers == null)
            {
                DebugLog("[PiShock 2] Validation failed: " + error);
                _dispatcher.Invoke(() => StatusMessage = "Second PiShock account: " + error);
                return;
            }

            // Shockers are stored under account index 1, kept apart from the first account's
            // entries.
            var count = SyncShockersFromApi(shockers, account: 1);
            DebugLog($"[PiShock 2] Validated ({source}) — {count} shocker(s) loaded.");
            _dispatcher.Invoke(() => StatusMessage = $"Second PiShock account connected ({source}) — {count} shocker(s).");

            // The realtime link for this account is opened only after its shockers are loaded.
            await ConnectPiShockWebSocketAsync(shockers, username, apiKey, _piShockWs2).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DebugLog("[PiShock 2] Validation error: " + ex.Message);
        }
    }

    // Checks the OpenShock token, adds the account's shockers to the list, then opens the live link.
    private async Task ConnectOpenShockAsync()
    {
        if (!TryGetOpenShockCredentials(out var server, out var token))
        {
            DebugLog("[OpenShock] No API token — not connecting.");
            return;
        }

        // A null hub list means the token check failed; the reason is logged and shown as an
        // error, and no live link is opened.
        var (hubs, error) = await OpenShockService.FetchShockersAsync(server, token).ConfigureAwait(false);
        if (hubs == null)
        {
            DebugLog("[OpenShock] " + error);
            _dispatcher.Invoke(() => ShowError("OpenShock: " + error));
            return;
        }

        _dispatcher.Invoke(() =>
        {
            foreach (var hub in hubs)
            foreach (var shocker in hub.Shockers)
            {
                // Shockers are matched by OpenShock id among the OpenShock entries; new ones are
                // added with their name, and existing ones keep their label. Entries no longer
                // reported are left in the list as they are.
                var entry = PiShockShockers.FirstOrDefault(e => e.IsOpenShock && e.OpenShockId == shocker.Id);
                if (entry == null)
                {
                    entry = new PiShockDeviceEntry { Account = PiShockDeviceEntry.OpenShockAccount, OpenShockId = shocker.Id, Label = shocker.Name };
                    PiShockShockers.Add(entry);
                }
                entry.OpenShockHubId = hub.Id;
                entry.IsValidated = true;
            }
            RefreshShockerTargetOptions();
        });
        DebugLog($"[OpenShock] Token OK — {hubs.Sum(h => h.Shockers.Count)} shocker(s) on {hubs.Count} hub(s).");

        // A failed live link is only logged; the shockers added above stay validated.
        try { await _openShock.ConnectAsync(server, token).ConfigureAwait(false); }
        catch (Exception ex) { DebugLog("[OpenShock] Live link failed: " + ex.Message); }
    }

    // ---------------------- requests to the connector ---------------------

    // One JSON text message over the connector socket; false when the socket is not open.
    private async Task<bool> SendSidecarAsync(object payload)
    {
        // The socket is copied to a local so a concurrent reconnect cannot swap it out during this
        // send.
        var socket = _socket;
        if (socket is not { State: WebSocketState.Open })
        {
            DebugLog("[Sidecar] Not connected — request not sent.");
            return false;
        }

        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _socketCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            DebugLog($"[Sidecar] Send failed: {ex.Message}");
            return false;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    // Asks the connector to join this user's LIVE; the answer comes back as a status message.
    private async Task ConnectTikTokAsync(string username)
    {
        // Whitespace and a leading @ are stripped, so " @Name " becomes "Name"; a blank result
        // does nothing.
        var user = username?.Trim().TrimStart('@') ?? string.Empty;
        if (string.IsNullOrWhiteSpace(user)) return;

        // Cleared before sending, so failures after a manual connect can auto-reconnect again.
        _tiktokIntentionalDisconnect = false;
        DebugLog($"[TikTok] Connecting to @{user}");
        if (await SendSidecarAsync(new { type = "connect", username = user }).ConfigureAwait(false))
        {
            // The username is recorded only when the request was actually sent.
            RecordUsername(user);
        }
        else
        {
            _dispatcher.Invoke(() =>
            {
                StatusText = "Sidecar offline";
                StatusMessage = "Connector not reachable — cannot connect to @" + user + ".";
            });
        }
    }

    // Start-up join of the saved username, once the connector is up.
    private async Task AutoConnectTikTokAsync()
    {
        var username = await _dispatcher.InvokeAsync(() => Username?.Trim().TrimStart('@'));
        if (string.IsNullOrWhiteSpace(username)) return;

        // The connector is started alongside; give it time to come up.
        for (int i = 0; i < 60 && !_isShuttingDown && _socket is not { State: WebSocketState.Open }; i++)
            await Task.Delay(500).ConfigureAwait(false);
        if (_isShuttingDown || _socket is not { State: WebSocketState.Open })
        {
            DebugLog("[AutoConnect] Connector not up — skipping TikTok auto-connect.");
            return;
        }

        DebugLog($"[AutoConnect] Auto-connecting to @{username}");
        _dispatcher.Invoke(() => SetAutoConnectingStatus(username));
        await ConnectTikTokAsync(username).ConfigureAwait(false);
    }

    private async Task ReconnectTikTokSafelyAsync(string username, int delayMilliseconds)
    {
        try
        {
            // A negative delay is treated as zero; the checks run after the wait, so they see the
            // state at reconnect time.
            await Task.Delay(Math.Max(0, delayMilliseconds)).ConfigureAwait(false);
            // Skip when the app closes, Disconnect was pressed, or the link came back meanwhile.
            if (_isShuttingDown || _tiktokIntentionalDisconnect || IsConnected) return;
            _dispatcher.Invoke(() =>
            {
                StatusText = "Reconnecting...";
                ConnectionSubStatus = "Reconnecting...";
            });
            await ConnectTikTokAsync(username).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DebugLog($"[TikTok] Reconnect failed: {ex.Message}");
        }
    }

    // Leaves the LIVE; no auto-reconnect follows a disconnect asked for.
    private async Task DisconnectAsync()
    {
        // Set before sending, so the "disconnected" status that comes back does not schedule a
        // reconnect.
        _tiktokIntentionalDisconnect = true;
        await SendSidecarAsync(new { type = "disconnect" }).ConfigureAwait(false);
    }

    // Asks the connector for the gift catalog of the current username's room (answered by gift_catalog).
    // The same username is asked once until the key is reset (the periodic refresh resets it).
    private async Task RequestGiftCatalogRefreshAsync()
    {
        var username = (await _dispatcher.InvokeAsync(() => Username))?.Trim().TrimStart('@');
        if (string.IsNullOrWhiteSpace(username)) return;
        // The key is lower-cased, so "@Alice" and "alice" count as the same request.
        var key = username.ToLowerInvariant();
        if (string.Equals(_giftCatalogLastAttemptKey, key, StringComparison.Ordinal)) return;
        _giftCatalogLastAttemptKey = key;

        DebugLog($"[GiftCatalog] Requesting the gift catalog for @{username}");
        // A failed send clears the key so the next call tries again instead of being skipped.
        if (!await SendSidecarAsync(new { type = "get_gift_catalog", username }).ConfigureAwait(false))
            _giftCatalogLastAttemptKey = null;
    }

    private async Task ShutdownSocketAsync()
    {
        var socket = _socket;
        var cts = _socketCts;
        // The fields are cleared first, so other code sees no socket while this one closes; the
        // close is not given a cancellation token.
        _socket = null;
        _socketCts = null;
        if (socket != null)
        {
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client closing", CancellationToken.None).ConfigureAwait(false);
            }
            catch { /* closing anyway */ }
            socket.Dispose();
        }
        // The cancellation source is cancelled only after the close attempt, then disposed.
        try { cts?.Cancel(); } catch { }
        cts?.Dispose();
    }

    // Retry delay from the Dashboard's backoff choice ("2s", "5s", ...); "Auto" waits 5 s.
    private int GetReconnectDelayMilliseconds()
    {
        // A trailing "s" is stripped before parsing: "10s" gives 10000 ms, while "Auto", "0s" or a
        // blank choice give 5000 ms.
        var text = (SelectedReconnectBackoff ?? string.Empty).Trim().TrimEnd('s', 'S');
        return int.TryParse(text, out var seconds) && seconds > 0 ? seconds * 1000 : 5000;
    }

    private void SetStatus(string statusText, string message)
    {
        _dispatcher.Invoke(() =>
        {
            // While TikTok is connected the status text is kept; only the message changes.
            StatusText = IsConnected ? StatusText : statusText;
            StatusMessage = message;
        });
    }

    private void ShowDisconnectNotice(string title, string message, bool persistent)
    {
        DebugLog($"[TikTok] {title}: {message}");
        StatusMessage = $"{title}: {message}";
        // The persistent notice opens unless the user has already dismissed this displacement; the
        // sound depends only on the notifications setting.
        if (persistent && !DisplacementDismissed)
            DisplacementNoticeOpen = true;
        if (EnableSoundNotifications)
            System.Media.SystemSounds.Exclamation.Play();
    }

    // Clears the answer given to the last connection alert, so the next one is shown again.
    private void ResetAlertResponse()
    {
        DisplacementDismissed = false;
        DisplacementNoticeOpen = false;
    }

    private void PlaySignInNotice()
    {
        StatusText = "Connected";
        ConnectionSubStatus = "Connected";
        StatusMessage = $"Connected to @{Username?.Trim().TrimStart('@')}.";
        if (EnableSoundNotifications)
            System.Media.SystemSounds.Asterisk.Play();
    }

    // ---------------------- background queues ---------------------------

    private Task ProcessMessageQueueAsync(CancellationToken ct) => RunQueueAsync(_messageQueue, "Message", ct);
    private Task ProcessGiftQueueAsync(CancellationToken ct) => RunQueueAsync(_giftQueue, "Gift", ct);
    private Task ProcessLikesShockQueueAsync(CancellationToken ct) => RunQueueAsync(_likesShockQueue, "Likes", ct);
    private Task ProcessChatFilterQueueAsync(CancellationToken ct) => RunQueueAsync(_chatFilterQueue, "ChatFilter", ct);

    /// <summary>
    /// Items run one at a time in order; an item's exception is logged and the loop continues, and
    /// only cancellation ends it.
    /// </summary>
    private async Task RunQueueAsync(System.Threading.Channels.Channel<Func<Task>> queue, string name, CancellationToken ct)
    {
        try
        {
            await foreach (var work in queue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try { await work().ConfigureAwait(false); }
                catch (Exception ex) { DebugLog($"[{name}] Queued work failed: {ex.GetType().Name}: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
    }

    // OBS activations run one after another. A rule that turns off the active sources clears
    // them first; a priority rule does not wait for manual media sources to finish.
    private async Task ProcessObsQueueAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var (work, isPriority, turnOffActive) in _obsQueue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    // A turn-off rule clears every active source first; otherwise a non-priority
                    // rule waits until manual media has finished, and a priority rule starts at
                    // once.
                    if (turnOffActive)
                        await DisableAllActiveSourcesAsync().ConfigureAwait(false);
                    else if (!isPriority)
                        await WaitForManualSourcesClearAsync(ct).ConfigureAwait(false);

                    CancellationTokenSource preempt;
                    lock (_obsPreemptLock)
                    {
                        // The previous activation's source is disposed under the lock when the
                        // next starts, so TurnOffActiveSources only cancels the current one.
                        _obsPreemptCts?.Dispose();
                        _obsPreemptCts = preempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    }
                    await work(preempt.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { DebugLog($"[OBS] Queued activation failed: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
    }
}
