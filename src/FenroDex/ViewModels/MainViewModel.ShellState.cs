/*
 * Holds the shell state of the main window's view model: the backing fields and bindable
 * properties, the collections and option lists the views bind to, and the commands built for them.
 * Each setter writes through SetField and acts only when that call reports a change. It then
 * re-raises the computed properties that depend on the value (page flags, Can* gates, labels,
 * brushes) and refreshes the matching commands' CanExecute, so those computed members stay current
 * only if every dependency is raised here. Changing CurrentPage also runs page-entry work and
 * starts or stops the Stats refresh timer. The first-run steps, the connect-all and disconnect-all
 * fan-out across TikTok, OBS and PiShock, and the chat clipboard helpers sit at the end.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Unicode;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using FenroDex.Models;
using FenroDex.Services;
using WinRegistry = Microsoft.Win32.Registry;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Raised through OnPropertyChanged, including by hand for computed properties that have no
    /// setter of their own.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The initializer writes the field directly, so none of the CurrentPage setter's side effects
    /// run for the starting page; the Stats timer stays off until the Stats page is chosen.
    /// </summary>
    private AppPage _currentPage = AppPage.Dashboard;
    /// <summary>
    /// Created lazily on the first visit to the Stats page and then kept; leaving the page only
    /// stops it, so its Tick handler is attached once.
    /// </summary>
    private DispatcherTimer? _statsAutoRefresh;
    /// <summary>
    /// Readonly, so it is set only during construction; EnableDebugLogging toggles its IsEnabled
    /// flag.
    /// </summary>
    private readonly DebugLogService _debugLog;
    private string _username = string.Empty;
    /// <summary>
    /// This starting text matches none of the cases in TikTokStatusBrush, so the status brush
    /// starts red.
    /// </summary>
    private string _statusText = "Sidecar offline";
    private string _statusMessage = string.Empty;
    private string _connectionSubStatus = "Disconnected";
    private bool _isConnected;
    private bool _isBusy;
    private bool _isSidecarConnected;
    private bool _isLoading;
    private string _loadingMessage = string.Empty;
    private bool _hasErrorBanner;
    private string _errorBannerText = string.Empty;
    private int _viewerCount;
    private int _sessionGiftCount;
    private int _sessionTriggerCount;
    private int _sessionTotalDiamonds;
    private string _lastEventTime = string.Empty;
    private string _giftCatalogStatus = string.Empty;
    private string _giftCatalogLastUpdated = string.Empty;
    private string _chatSearchText = string.Empty;
    private bool _onlyMods;
    private string _giftSearchText = string.Empty;
    private string _commandSearchText = string.Empty;
    private string _mappingSearchText = string.Empty;
    private GiftCatalogItem? _selectedAddGift;
    private int _giftMinDiamonds;
    /// <summary>
    /// Must match an entry in GiftCategories; "All" is that list's first entry.
    /// </summary>
    private string _selectedGiftCategory = "All";
    private GiftCatalogItem? _selectedGiftCatalogItem;
    private GiftMappingRule? _selectedMapping;
    private ObsSceneMappingRule? _selectedObsMapping;
    private ChatCommand? _selectedChatCommand;
    private bool _startMinimized;
    private bool _launchOnStartup;
    private string _defaultTikTokUsername = string.Empty;
    private string _piShockApiKey = string.Empty;
    private bool _isPiShockKeyVisible;
    private bool _isPiShockApiValidated;
    private string _piShockUsername = string.Empty;
    private PiShockDeviceEntry? _selectedShocker;
    private string _testTargetDevice = "All";
    private string _likesShockTargetDevice = "All";
    /// <summary>
    /// Auto reconnect starts on until loaded settings say otherwise.
    /// </summary>
    private bool _autoReconnectEnabled = true;
    private string _selectedReconnectBackoff = "Auto";
    private string _tikTokSigningApiKey = string.Empty;
    private bool _enableDebugLogging;
    private bool _enableSoundNotifications;
    /// <summary>
    /// Matches the first entry of ThemeOptions.
    /// </summary>
    private string _selectedTheme = "Dark";
    private string _diagnosticsStatus = string.Empty;
    private string _piShockValidationMessage = string.Empty;
    private bool _isObsConnected;

    /// <summary>
    /// CopyLast50Chat takes the first 50 items as the newest, so the front of this list is treated
    /// as the most recent chat.
    /// </summary>
    public ObservableCollection<ChatItem> ChatItems { get; } = new();
    public ObservableCollection<GiftItem> GiftItems { get; } = new();
    /// <summary>
    /// GiftCatalogView is a filtered view over this list, re-run whenever the gift search text,
    /// minimum diamonds or category changes.
    /// </summary>
    public BulkObservableCollection<GiftCatalogItem> GiftCatalogItems { get; } = new();
    public ObservableCollection<string> RecentUsernames { get; } = new();
    public ObservableCollection<GiftMappingRule> GiftMappings { get; } = new();
    public ObservableCollection<JumpscareMappingRule> JumpscareMappings { get; } = new();
    public ObservableCollection<JumpscareClip> JumpscareClips { get; } = new();
    public ObservableCollection<ObsSceneMappingRule> ObsSceneMappings { get; } = new();
    public ObservableCollection<string> ObsAvailableSources { get; } = new();
    /// <summary>
    /// The category picker's choices, with "All" first as the default.
    /// </summary>
    public ObservableCollection<string> GiftCategories { get; } = new()
    {
        "All",
        "Low",
        "Medium",
        "High",
        "Special",
        "Trigger"
    };
    /// <summary>
    /// The reconnect delay choices offered in settings.
    /// </summary>
    public ObservableCollection<string> ReconnectBackoffOptions { get; } = new()
    {
        "2s",
        "5s",
        "15s",
        "30s"
    };
    public ObservableCollection<string> ThemeOptions { get; } = new()
    {
        "Dark",
        "Light",
        "System"
    };
    public ObservableCollection<PiShockDeviceEntry> PiShockShockers { get; } = new();
    /// <summary>
    /// Seeded with a single entry.
    /// </summary>
    public ObservableCollection<string> ShockerTargetOptions { get; } = new() { "All Shockers" };
    /// <summary>
    /// The nine action types offered when setting up a gift mapping.
    /// </summary>
    public ObservableCollection<string> ActionTypeOptions { get; } = new()
    {
        "shock",
        "vibrate",
        "beep",
        "oscillate",
        "mixed <PERSON>urpr<PERSON>",
        "nothing / <PERSON><PERSON>",
        "battle twists",
        "TikTok interaction",
        "sound effect"
    };
    /// <summary>
    /// Fanbase actions are limited to two of the general action types.
    /// </summary>
    public ObservableCollection<string> FanbaseActionTypeOptions { get; } = new()
    {
        "vibrate",
        "oscillate"
    };
    public ObservableCollection<ChatCommand> ChatCommands { get; } = new();
    public ObservableCollection<TikFinityActionRule> TikFinityActions { get; } = new();
    public ObservableCollection<string> TikFinityLog { get; } = new();
    public ObservableCollection<string> VipUsernames { get; } = new();
    /// <summary>
    /// The three rage pattern choices.
    /// </summary>
    public ObservableCollection<string> RagePatternOptions { get; } = new()
    {
        "Sustained Max",
        "Ramp to Crescendo",
        "Random Chaos"
    };
    // The actions the likes trigger and rage run on a device.
    public ObservableCollection<string> DeviceActionTypeOptions { get; } = new()
    {
        "Shock",
        "Vibrate",
        "Beep"
    };

    /// <summary>
    /// Get-only, so each view is assigned during construction; the search and filter setters below
    /// call Refresh on these to re-run their filters.
    /// </summary>
    public ICollectionView ChatItemsView { get; }
    public ICollectionView GiftCatalogView { get; }
    public ICollectionView ChatCommandsView { get; }
    public ICollectionView GiftMappingsView { get; }

    /// <summary>
    /// Every command is get-only and assigned during construction; setters below call
    /// RaiseCanExecuteChanged on them so bound buttons re-check whether they are enabled.
    /// </summary>
    public RelayCommand ConnectCommand { get; }
    public RelayCommand DisconnectCommand { get; }
    public RelayCommand FetchGiftsCommand { get; }
    public RelayCommand ConnectAllCommand { get; }
    public RelayCommand DisconnectAllCommand { get; }
    public RelayCommand ShowDashboardCommand { get; }
    public RelayCommand ShowSettingsCommand { get; }
    public RelayCommand ShowPiShockCommand { get; }
    public RelayCommand ShowGiftsCommand { get; }
    public RelayCommand ShowObsSceneTriggerCommand { get; }
    public RelayCommand ShowCommandsCommand { get; }
    public RelayCommand ShowHelpCommand { get; }
    public RelayCommand ShowTikFinityCommand { get; }
    public RelayCommand RefreshTikFinityCarouselCommand { get; }
    public RelayCommand ShowStatsCommand { get; }
    public RelayCommand ShowDevCommand { get; }
    public RelayCommand ShowJumpscaresCommand { get; }
    public RelayCommand ShowRageModeCommand { get; }
    public RelayCommand ShowRageMode2Command { get; }
    public RelayCommand ShowRageMode3Command { get; }
    public RelayCommand ShowRussianRouletteCommand { get; }
    public RelayCommand ShowWheelSpinCommand { get; }
    public RelayCommand ShowTensCommand { get; }
    public RelayCommand ShowCarouselCommand { get; }
    public RelayCommand ShowOpenSeasonCommand { get; }
    public RelayCommand ShowFuzzyBuzzyCommand { get; }
    public RelayCommand ShowTriggerHappyCommand { get; }
    public RelayCommand ShowFanbaseCommand { get; }
    public RelayCommand ShowRecentShocksOverlayCommand { get; }
    public RelayCommand ShowSubscriptionCommand { get; }
    public RelayCommand UpgradeCommand { get; }
    public RelayCommand DismissRecapCommand { get; }
    public RelayCommand LinkDiscordCommand { get; }
    public RelayCommand UnlinkDiscordCommand { get; }
    public RelayCommand ResetLifetimeStatsCommand { get; }
    public RelayCommand ShowStreamStatsCommand { get; }
    public RelayCommand ShowLifetimeStatsCommand { get; }
    public RelayCommand TestRouletteCommand { get; }
    public RelayCommand BrowseRouletteHitSoundCommand { get; }
    public RelayCommand BrowseRouletteMissSoundCommand { get; }
    public RelayCommand ClearRouletteHitSoundCommand { get; }
    public RelayCommand ClearRouletteMissSoundCommand { get; }
    public RelayCommand TestRouletteHitSoundCommand { get; }
    public RelayCommand TestRouletteMissSoundCommand { get; }
    public RelayCommand TestWheelCommand { get; }
    public RelayCommand TestRouletteDryCommand { get; }
    public RelayCommand TestWheelDryCommand { get; }
    public RelayCommand<string?> AddWheelSegmentCommand { get; }
    public RelayCommand<WheelSegment> RemoveWheelSegmentCommand { get; }
    public RelayCommand ShowWordHuntCommand { get; }
    public RelayCommand StartWordGameCommand { get; }
    public RelayCommand StopWordGameCommand { get; }
    public RelayCommand SkipWordCommand { get; }
    public RelayCommand GiveUpWordCommand { get; }
    public RelayCommand RevealHintCommand { get; }
    public RelayCommand ReloadWordBankCommand { get; }
    public RelayCommand ShowWordHuntLifetimeCommand { get; }
    public RelayCommand ShowWordHuntStreamCommand { get; }
    public RelayCommand ResetWordHuntLeaderboardCommand { get; }
    public RelayCommand RefreshJumpscaresCommand { get; }
    public RelayCommand OpenJumpscaresFolderCommand { get; }
    public RelayCommand AddCustomJumpscareCommand { get; }
    public RelayCommand AddJumpscareMappingCommand { get; }
    public RelayCommand<JumpscareMappingRule?> DeleteJumpscareMappingCommand { get; }
    public RelayCommand<JumpscareMappingRule?> TestJumpscareCommand { get; }
    public RelayCommand AddVipUsernameCommand { get; }
    public RelayCommand<string?> RemoveVipUsernameCommand { get; }
    public RelayCommand TestRageModeCommand { get; }
    public RelayCommand TestRageMode2Command { get; }
    public RelayCommand TestRageMode3Command { get; }
    public RelayCommand AddTikFinityActionCommand { get; }
    public RelayCommand<TikFinityActionRule?> RemoveTikFinityActionCommand { get; }
    public RelayCommand AllowDetectedOriginCommand { get; }
    public RelayCommand ClearChatCommand { get; }
    public RelayCommand CopyLast50ChatCommand { get; }
    public RelayCommand CopyErrorCommand { get; }
    public RelayCommand DismissErrorCommand { get; }
    public RelayCommand SaveSettingsCommand { get; }
    public RelayCommand ValidatePiShockKeyCommand { get; }
    public RelayCommand TogglePiShockRevealCommand { get; }
    public RelayCommand CopyApiKeyCommand { get; }
    public RelayCommand OpenLogsFolderCommand { get; }
    public RelayCommand CopySystemInfoCommand { get; }
    public RelayCommand ExportLogsCommand { get; }
    public RelayCommand TestVibrateCommand { get; }
    public RelayCommand TestShockCommand { get; }
    public RelayCommand TestBeepCommand { get; }
    public RelayCommand TestOscillateCommand { get; }
    public RelayCommand<string?> CopyOverlayUrlCommand { get; }
    public RelayCommand AddMappingCommand { get; }
    public RelayCommand DeleteSelectedMappingCommand { get; }
    public RelayCommand ImportMappingsCommand { get; }
    public RelayCommand ExportMappingsCommand { get; }
    public RelayCommand<GiftMappingRule?> TestMappingCommand { get; }
    public RelayCommand CreateMappingFromSelectedGiftCommand { get; }
    public RelayCommand ConnectObsCommand { get; }
    public RelayCommand DisconnectObsCommand { get; }
    public RelayCommand AddObsMappingCommand { get; }
    public RelayCommand DeleteObsMappingCommand { get; }
    public RelayCommand RefreshObsSourcesCommand { get; }
    public RelayCommand TurnOffActiveSourceCommand { get; }
    public RelayCommand AddShockerCommand { get; }
    public RelayCommand RemoveShockerCommand { get; }
    public RelayCommand<PiShockDeviceEntry?> ToggleShockerDisabledCommand { get; }
    public RelayCommand ValidateShockerCommand { get; }
    public RelayCommand FetchShockersCommand { get; }
    public RelayCommand ResetLikesCommand { get; }
    public RelayCommand CheckForUpdatesCommand { get; }
    public RelayCommand AddChatCommandCommand { get; }
    public RelayCommand DeleteChatCommandCommand { get; }
    public RelayCommand BrowseCommandAudioCommand { get; }
    public RelayCommand TestCommandAudioCommand { get; }
    public RelayCommand SetupBackCommand { get; }
    public RelayCommand SetupNextCommand { get; }
    public RelayCommand SetupSkipCommand { get; }
    public RelayCommand SetupValidatePiShockCommand { get; }
    public RelayCommand SetupTestObsCommand { get; }

    // First-run setup: the TikTok username, the PiShock key, then OBS; finished or skipped once.
    private int _setupStep;
    /// <summary>
    /// Steps are numbered 0 through SetupStepCount - 1, that is 0 to 2.
    /// </summary>
    private const int SetupStepCount = 3;

    /// <summary>
    /// Private set: only SetupNext and the other setup commands move it. A change re-raises the
    /// title and lets the Back command re-check its state.
    /// </summary>
    public int SetupStep
    {
        get => _setupStep;
        private set
        {
            if (SetField(ref _setupStep, value))
            {
                OnPropertyChanged(nameof(SetupStepTitle));
                SetupBackCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Steps 0 and 1 have their own titles; the default arm covers step 2 and any other value.
    /// </summary>
    public string SetupStepTitle => SetupStep switch
    {
        0 => "Step 1 of 3: your TikTok username",
        1 => "Step 2 of 3: your PiShock username, API key and shockers",
        _ => "Step 3 of 3: OBS WebSocket (optional)",
    };

    /// <summary>
    /// Read straight from settings, so it has no change event of its own; FinishSetup raises it by
    /// hand after flipping the flag.
    /// </summary>
    public bool IsSetupPending => !_settings.HasCompletedFirstRun;

    /// <summary>
    /// Advances one step until the last one, then finishes: with a count of 3, Next from step 0
    /// goes to 1, from 1 goes to 2, and from 2 calls FinishSetup while SetupStep stays at 2.
    /// </summary>
    private void SetupNext()
    {
        if (SetupStep < SetupStepCount - 1) SetupStep++;
        else FinishSetup();
    }

    /// <summary>
    /// The flag is set before the save is queued so that the pending write includes it. Raising
    /// IsSetupPending lets the setup view hide right away, even though the settings are written
    /// later by the debounced save.
    /// </summary>
    private void FinishSetup()
    {
        _settings.HasCompletedFirstRun = true;
        OnPropertyChanged(nameof(IsSetupPending));
        SaveSettingsDebounced();
    }

    /// <summary>
    /// The setter is private; the Show*Command handlers change pages. Because it acts only on a
    /// real change, choosing the page already shown re-runs none of the entry work below.
    /// </summary>
    public AppPage CurrentPage
    {
        get => _currentPage;
        private set
        {
            if (SetField(ref _currentPage, value))
            {
                OnPropertyChanged(nameof(IsDashboardPage));
                OnPropertyChanged(nameof(IsSettingsPage));
                OnPropertyChanged(nameof(IsPiShockPage));
                OnPropertyChanged(nameof(IsGiftsPage));
                OnPropertyChanged(nameof(IsObsSceneTriggerPage));
                OnPropertyChanged(nameof(IsCommandsPage));
                OnPropertyChanged(nameof(IsHelpPage));
                OnPropertyChanged(nameof(IsTikFinityPage));
                OnPropertyChanged(nameof(IsStatsPage));
                OnPropertyChanged(nameof(IsDevPage));
                OnPropertyChanged(nameof(IsRageModePage));
                OnPropertyChanged(nameof(IsRageMode2Page));
                OnPropertyChanged(nameof(IsRageMode3Page));
                OnPropertyChanged(nameof(IsRussianRoulettePage));
                OnPropertyChanged(nameof(IsWheelSpinPage));
                OnPropertyChanged(nameof(IsFanbasePage));
                OnPropertyChanged(nameof(IsShockPassPage));
                OnPropertyChanged(nameof(IsTikTokPage));
                OnPropertyChanged(nameof(IsWordHuntPage));
                OnPropertyChanged(nameof(IsHangmanPage));
                OnPropertyChanged(nameof(IsEmojiHuntPage));
                OnPropertyChanged(nameof(IsRecentShocksOverlayPage));
                OnPropertyChanged(nameof(IsSubscriptionPage));
                OnPropertyChanged(nameof(IsJumpscaresPage));
                OnPropertyChanged(nameof(IsTtsPage));
                OnPropertyChanged(nameof(IsTensPage));
                OnPropertyChanged(nameof(IsCarouselPage));
                OnPropertyChanged(nameof(IsOpenSeasonPage));
                OnPropertyChanged(nameof(IsFuzzyBuzzyPage));
                OnPropertyChanged(nameof(IsTriggerHappyPage));
                OnPropertyChanged(nameof(IsPlinkoPage));
                OnPropertyChanged(nameof(IsSoundsPage));
                OnPropertyChanged(nameof(IsBattleTwistsPage));
                OnPropertyChanged(nameof(IsFishingPage));
                // These pages rebuild their editors and live state every time they are entered, so
                // each visit shows current data.
                if (value == AppPage.Fishing) { RebuildFishingEditor(); RefreshFishingLive(); }
                OnPropertyChanged(nameof(IsShockBoxPage));
                if (value == AppPage.ShockBox) { RebuildShockBoxEditor(); RefreshShockBoxLive(); }
                if (value == AppPage.Plinko) { RecomputePlinkoOdds(); RefreshPlinkoLive(); }
                if (value == AppPage.Sounds) { OnSoundsPageOpened(); }

                // The Stats page auto-refreshes once a second while it's visible.
                UpdateStatsAutoRefresh();
            }
        }
    }

    /// <summary>
    /// Runs on every page change. Entering Stats creates the one-second timer if needed, paints
    /// once and starts it; leaving any page for another stops it, and calling Stop on a timer that
    /// is already stopped does nothing.
    /// </summary>
    private void UpdateStatsAutoRefresh()
    {
        if (IsStatsPage)
        {
            if (_statsAutoRefresh is null)
            {
                _statsAutoRefresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _statsAutoRefresh.Tick += (_, _) => RefreshStatsView();
            }
            RefreshStatsView();   // immediate paint, not a 1s wait
            _statsAutoRefresh.Start();
        }
        else
        {
            _statsAutoRefresh?.Stop();
        }
    }

    /// <summary>
    /// Flags the views bind to for page visibility. Each depends only on CurrentPage, so a new page
    /// needs its flag here and a matching raise in the CurrentPage setter.
    /// </summary>
    public bool IsDashboardPage => CurrentPage == AppPage.Dashboard;
    public bool IsSettingsPage => CurrentPage == AppPage.Settings;
    public bool IsPiShockPage => CurrentPage == AppPage.PiShock;
    public bool IsGiftsPage => CurrentPage == AppPage.Gifts;
    public bool IsObsSceneTriggerPage => CurrentPage == AppPage.ObsSceneTrigger;
    public bool IsCommandsPage => CurrentPage == AppPage.Commands;
    public bool IsHelpPage => CurrentPage == AppPage.Help;
    public bool IsTikFinityPage => CurrentPage == AppPage.TikFinity;
    public bool IsStatsPage => CurrentPage == AppPage.Stats;
    public bool IsDevPage => CurrentPage == AppPage.Dev;
    public bool IsRageModePage => CurrentPage == AppPage.RageMode;
    public bool IsRageMode2Page => CurrentPage == AppPage.RageMode2;
    public bool IsRageMode3Page => CurrentPage == AppPage.RageMode3;
    public bool IsRussianRoulettePage => CurrentPage == AppPage.RussianRoulette;
    public bool IsWheelSpinPage => CurrentPage == AppPage.WheelSpin;
    public bool IsFanbasePage => CurrentPage == AppPage.Fanbase;
    public bool IsWordHuntPage => CurrentPage == AppPage.WordHunt;
    public bool IsRecentShocksOverlayPage => CurrentPage == AppPage.RecentShocksOverlay;
    public bool IsSubscriptionPage => CurrentPage == AppPage.Subscription;
    public bool IsJumpscaresPage => CurrentPage == AppPage.Jumpscares;
    public bool IsTensPage => CurrentPage == AppPage.Tens;
    public bool IsCarouselPage => CurrentPage == AppPage.Carousel;
    public bool IsOpenSeasonPage => CurrentPage == AppPage.OpenSeason;
    public bool IsFuzzyBuzzyPage => CurrentPage == AppPage.FuzzyBuzzy;
    public bool IsPlinkoPage => CurrentPage == AppPage.Plinko;

    /// <summary>
    /// Public and not sanitized, unlike DefaultTikTokUsername. A change refreshes the command gates
    /// because CanConnect and CanFetchGifts both require a non-blank name.
    /// </summary>
    public string Username
    {
        get => _username;
        set
        {
            if (SetField(ref _username, value))
            {
                RefreshCommandStates();
            }
        }
    }

    /// <summary>
    /// TikTokStatusBrush is derived from this text, so it is re-raised on each change.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (SetField(ref _statusText, value))
            {
                OnPropertyChanged(nameof(TikTokStatusBrush));
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public string ConnectionSubStatus
    {
        get => _connectionSubStatus;
        private set => SetField(ref _connectionSubStatus, value);
    }

    /// <summary>
    /// CanConnect, CanDisconnect and CanDisconnectAll, the empty-state flags and the listener label
    /// all depend on this value.
    /// </summary>
    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            if (SetField(ref _isConnected, value))
            {
                RefreshCommandStates();
                OnPropertyChanged(nameof(IsDashboardEmptyStateVisible));
                OnPropertyChanged(nameof(IsGiftFeedEmptyStateVisible));
                OnPropertyChanged(nameof(ListenerStatusLabel));
            }
        }
    }

    /// <summary>
    /// While busy, CanConnect, CanDisconnect and CanFetchGifts are all false, which stops a second
    /// connect or fetch from starting during one in progress.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetField(ref _isBusy, value))
            {
                RefreshCommandStates();
                OnPropertyChanged(nameof(IsDashboardEmptyStateVisible));
            }
        }
    }

    /// <summary>
    /// Every TikTok command gate except CanDisconnectAll requires the connector to be up; its label
    /// and ready brush follow it too.
    /// </summary>
    public bool IsSidecarConnected
    {
        get => _isSidecarConnected;
        private set
        {
            if (SetField(ref _isSidecarConnected, value))
            {
                RefreshCommandStates();
                OnPropertyChanged(nameof(ReadyIndicatorBrush));
                OnPropertyChanged(nameof(SidecarStatusLabel));
            }
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetField(ref _isLoading, value);
    }

    public string LoadingMessage
    {
        get => _loadingMessage;
        private set => SetField(ref _loadingMessage, value);
    }

    /// <summary>
    /// The copy and dismiss error commands re-check their state when the banner appears or goes
    /// away.
    /// </summary>
    public bool HasErrorBanner
    {
        get => _hasErrorBanner;
        private set
        {
            if (SetField(ref _hasErrorBanner, value))
            {
                CopyErrorCommand.RaiseCanExecuteChanged();
                DismissErrorCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ErrorBannerText
    {
        get => _errorBannerText;
        private set => SetField(ref _errorBannerText, value);
    }

    public int ViewerCount
    {
        get => _viewerCount;
        private set => SetField(ref _viewerCount, value);
    }

    /// <summary>
    /// Computed with no change event of its own; code that changes ChatItems raises it, as
    /// ClearChat does.
    /// </summary>
    public int ChatCount => ChatItems.Count;
    /// <summary>
    /// Counts only the items that are not triggers, scanning the whole list on every read.
    /// </summary>
    public int GiftCount => GiftItems.Count(g => !g.IsTrigger);

    public int SessionGiftCount
    {
        get => _sessionGiftCount;
        private set => SetField(ref _sessionGiftCount, value);
    }

    public int SessionTriggerCount
    {
        get => _sessionTriggerCount;
        private set => SetField(ref _sessionTriggerCount, value);
    }

    public int SessionTotalDiamonds
    {
        get => _sessionTotalDiamonds;
        private set => SetField(ref _sessionTotalDiamonds, value);
    }

    public string LastEventTime
    {
        get => _lastEventTime;
        private set => SetField(ref _lastEventTime, value);
    }

    public bool IsDashboardEmptyStateVisible => !IsConnected;

    /// <summary>
    /// Also depends on GiftItems.Count, which the IsConnected setter does not track.
    /// </summary>
    public bool IsGiftFeedEmptyStateVisible => !IsConnected && GiftItems.Count == 0;

    /// <summary>
    /// Example: with the connector up, not connected and not busy, Username "   " still gives
    /// false, because the name is whitespace.
    /// </summary>
    public bool CanConnect => IsSidecarConnected && !IsConnected && !IsBusy && !string.IsNullOrWhiteSpace(Username);

    public bool CanDisconnect => IsSidecarConnected && IsConnected && !IsBusy;

    public bool CanFetchGifts => IsSidecarConnected && !IsBusy && !string.IsNullOrWhiteSpace(Username);

    /// <summary>
    /// True while any one of the TikTok, OBS or validated PiShock links is up.
    /// </summary>
    public bool CanDisconnectAll => IsConnected || IsObsConnected || IsPiShockApiValidated;

    public string GiftCatalogStatus
    {
        get => _giftCatalogStatus;
        private set => SetField(ref _giftCatalogStatus, value);
    }

    public string GiftCatalogLastUpdated
    {
        get => _giftCatalogLastUpdated;
        private set => SetField(ref _giftCatalogLastUpdated, value);
    }

    /// <summary>
    /// Each of these search and filter setters refreshes only its own view, re-running that view's
    /// filter against the new text.
    /// </summary>
    public string ChatSearchText
    {
        get => _chatSearchText;
        set
        {
            if (SetField(ref _chatSearchText, value))
            {
                ChatItemsView.Refresh();
            }
        }
    }

    public bool OnlyMods
    {
        get => _onlyMods;
        set
        {
            if (SetField(ref _onlyMods, value))
            {
                ChatItemsView.Refresh();
            }
        }
    }

    public string GiftSearchText
    {
        get => _giftSearchText;
        set
        {
            if (SetField(ref _giftSearchText, value))
            {
                GiftCatalogView.Refresh();
            }
        }
    }

    public string CommandSearchText
    {
        get => _commandSearchText;
        set
        {
            if (SetField(ref _commandSearchText, value))
            {
                ChatCommandsView.Refresh();
            }
        }
    }

    public string MappingSearchText
    {
        get => _mappingSearchText;
        set
        {
            if (SetField(ref _mappingSearchText, value))
            {
                GiftMappingsView.Refresh();
            }
        }
    }

    public GiftCatalogItem? SelectedAddGift
    {
        get => _selectedAddGift;
        set => SetField(ref _selectedAddGift, value);
    }

    /// <summary>
    /// Changing the minimum diamonds re-filters the gift catalog view in the same way.
    /// </summary>
    public int GiftMinDiamonds
    {
        get => _giftMinDiamonds;
        set
        {
            if (SetField(ref _giftMinDiamonds, value))
            {
                GiftCatalogView.Refresh();
            }
        }
    }

    public string SelectedGiftCategory
    {
        get => _selectedGiftCategory;
        set
        {
            if (SetField(ref _selectedGiftCategory, value))
            {
                GiftCatalogView.Refresh();
            }
        }
    }

    /// <summary>
    /// The command that builds a mapping from the chosen catalog gift re-checks whether it can run
    /// when the selection changes.
    /// </summary>
    public GiftCatalogItem? SelectedGiftCatalogItem
    {
        get => _selectedGiftCatalogItem;
        set
        {
            if (SetField(ref _selectedGiftCatalogItem, value))
            {
                CreateMappingFromSelectedGiftCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Delete depends on a mapping being selected.
    /// </summary>
    public GiftMappingRule? SelectedMapping
    {
        get => _selectedMapping;
        set
        {
            if (SetField(ref _selectedMapping, value))
            {
                DeleteSelectedMappingCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public ObsSceneMappingRule? SelectedObsMapping
    {
        get => _selectedObsMapping;
        set
        {
            if (SetField(ref _selectedObsMapping, value))
            {
                DeleteObsMappingCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Delete, browse-audio and test-audio all need a selected command, so all three re-check on a
    /// change.
    /// </summary>
    public ChatCommand? SelectedChatCommand
    {
        get => _selectedChatCommand;
        set
        {
            if (SetField(ref _selectedChatCommand, value))
            {
                DeleteChatCommandCommand.RaiseCanExecuteChanged();
                BrowseCommandAudioCommand.RaiseCanExecuteChanged();
                TestCommandAudioCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Only stored here; nothing runs when it changes.
    /// </summary>
    public bool StartMinimized
    {
        get => _startMinimized;
        set => SetField(ref _startMinimized, value);
    }

    /// <summary>
    /// Takes effect right away through ApplyLaunchOnStartup on each real change.
    /// </summary>
    public bool LaunchOnStartup
    {
        get => _launchOnStartup;
        set
        {
            if (SetField(ref _launchOnStartup, value))
            {
                ApplyLaunchOnStartup(value);
            }
        }
    }

    /// <summary>
    /// SetField compares the sanitized value, so an input that sanitizes to the current name raises
    /// no change.
    /// </summary>
    public string DefaultTikTokUsername
    {
        get => _defaultTikTokUsername;
        set => SetField(ref _defaultTikTokUsername, SanitizeUsername(value));
    }

    /// <summary>
    /// The key is trimmed before comparing, so padding alone is not a change. A real change clears
    /// validation and marks shockers pending, because a new key must be validated again.
    /// </summary>
    public string PiShockApiKey
    {
        get => _piShockApiKey;
        set
        {
            if (SetField(ref _piShockApiKey, NormalizePiShockApiKey(value)))
            {
                IsPiShockApiValidated = false;
                MarkShockersAsPendingValidation();
                OnPropertyChanged(nameof(MaskedPiShockApiKey));
                OnPropertyChanged(nameof(PiShockStatusLabel));
                OnPropertyChanged(nameof(PiShockStatusBrush));
                CopyApiKeyCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Shows one bullet per key character, capped at 24: a 10-character key gives 10 bullets, a
    /// 36-character key gives 24, and a blank key gives an empty string.
    /// </summary>
    public string MaskedPiShockApiKey =>
        string.IsNullOrWhiteSpace(PiShockApiKey) ? string.Empty : new string('•', Math.Min(24, PiShockApiKey.Length));

    public bool IsPiShockKeyVisible
    {
        get => _isPiShockKeyVisible;
        set => SetField(ref _isPiShockKeyVisible, value);
    }

    /// <summary>
    /// The Disconnect All command re-checks here because CanDisconnectAll counts a validated
    /// PiShock link.
    /// </summary>
    public bool IsPiShockApiValidated
    {
        get => _isPiShockApiValidated;
        private set
        {
            if (SetField(ref _isPiShockApiValidated, value))
            {
                OnPropertyChanged(nameof(PiShockStatusLabel));
                OnPropertyChanged(nameof(PiShockStatusBrush));
                DisconnectAllCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Trimmed like the key; a change clears validation and marks shockers pending again.
    /// </summary>
    public string PiShockUsername
    {
        get => _piShockUsername;
        set
        {
            if (SetField(ref _piShockUsername, NormalizePiShockUsername(value)))
            {
                IsPiShockApiValidated = false;
                MarkShockersAsPendingValidation();
            }
        }
    }

    /// <summary>
    /// Remove and validate shocker both need a selected device.
    /// </summary>
    public PiShockDeviceEntry? SelectedShocker
    {
        get => _selectedShocker;
        set
        {
            if (SetField(ref _selectedShocker, value))
            {
                RemoveShockerCommand.RaiseCanExecuteChanged();
                ValidateShockerCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string TestTargetDevice
    {
        get => _testTargetDevice;
        set => SetField(ref _testTargetDevice, value);
    }

    public string LikesShockTargetDevice
    {
        get => _likesShockTargetDevice;
        set => SetField(ref _likesShockTargetDevice, value);
    }

    public bool AutoReconnectEnabled
    {
        get => _autoReconnectEnabled;
        set => SetField(ref _autoReconnectEnabled, value);
    }

    public string SelectedReconnectBackoff
    {
        get => _selectedReconnectBackoff;
        set => SetField(ref _selectedReconnectBackoff, value);
    }

    /// <summary>
    /// Each change is sent to the connector without waiting, so the setter returns before the send
    /// finishes.
    /// </summary>
    public string TikTokSigningApiKey
    {
        get => _tikTokSigningApiKey;
        set
        {
            if (SetField(ref _tikTokSigningApiKey, value))
            {
                _ = SendSigningKeyToSidecarAsync();
            }
        }
    }

    /// <summary>
    /// The log line is written after enabling, so it is recorded; turning logging off writes
    /// nothing.
    /// </summary>
    public bool EnableDebugLogging
    {
        get => _enableDebugLogging;
        set
        {
            if (SetField(ref _enableDebugLogging, value))
            {
                _debugLog.IsEnabled = value;
                if (value) DebugLog("Debug logging enabled");
            }
        }
    }

    public bool EnableSoundNotifications
    {
        get => _enableSoundNotifications;
        set => SetField(ref _enableSoundNotifications, value);
    }

    /// <summary>
    /// Applied at once on each real change.
    /// </summary>
    public string SelectedTheme
    {
        get => _selectedTheme;
        set
        {
            if (SetField(ref _selectedTheme, value))
            {
                ApplyTheme(value);
            }
        }
    }

    public string DiagnosticsStatus
    {
        get => _diagnosticsStatus;
        private set => SetField(ref _diagnosticsStatus, value);
    }

    public string PiShockValidationMessage
    {
        get => _piShockValidationMessage;
        private set => SetField(ref _piShockValidationMessage, value);
    }

    /// <summary>
    /// Raises CanDisconnectAll itself, since OBS is one of that gate's three inputs.
    /// </summary>
    public bool IsObsConnected
    {
        get => _isObsConnected;
        private set
        {
            if (SetField(ref _isObsConnected, value))
            {
                DisconnectAllCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CanDisconnectAll));
            }
        }
    }

    public string ListenerStatusLabel => IsConnected ? "Listening" : "Not listening";

    public string SidecarStatusLabel => IsSidecarConnected ? "Connector online" : "Connector offline";

    public System.Windows.Media.Brush ReadyIndicatorBrush =>
        IsSidecarConnected ? System.Windows.Media.Brushes.LimeGreen : System.Windows.Media.Brushes.IndianRed;

    /// <summary>
    /// Matches the exact status text: "Connected" or "Ready" give green, "Connecting..." or
    /// "Reconnecting..." give orange, and anything else gives red.
    /// </summary>
    public System.Windows.Media.Brush TikTokStatusBrush => StatusText switch
    {
        "Connected" or "Ready" => System.Windows.Media.Brushes.LimeGreen,
        "Connecting..." or "Reconnecting..." => System.Windows.Media.Brushes.Orange,
        _ => System.Windows.Media.Brushes.IndianRed
    };

    /// <summary>
    /// A blank key is checked first, so "No API key" shows whatever the validated flag says.
    /// </summary>
    public string PiShockStatusLabel =>
        string.IsNullOrWhiteSpace(PiShockApiKey) ? "No API key"
        : IsPiShockApiValidated ? "Validated" : "Not validated";

    /// <summary>
    /// The validated flag is checked first here: green when validated, gray when there is no key,
    /// orange for a key that is not validated yet.
    /// </summary>
    public System.Windows.Media.Brush PiShockStatusBrush =>
        IsPiShockApiValidated ? System.Windows.Media.Brushes.LimeGreen
        : string.IsNullOrWhiteSpace(PiShockApiKey) ? System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.Orange;

    /// <summary>
    /// A null value becomes an empty string and surrounding whitespace is trimmed, so " abc "
    /// becomes "abc".
    /// </summary>
    private static string NormalizePiShockApiKey(string? value) => value?.Trim() ?? string.Empty;

    private static string NormalizePiShockUsername(string? value) => value?.Trim() ?? string.Empty;

    /// <summary>
    /// Re-raises the four gate properties and then their commands, so bound buttons read current
    /// values.
    /// </summary>
    private void RefreshCommandStates()
    {
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanDisconnect));
        OnPropertyChanged(nameof(CanFetchGifts));
        OnPropertyChanged(nameof(CanDisconnectAll));
        // Null-conditional, so if a command has not been assigned yet this call does nothing
        // instead of throwing.
        ConnectCommand?.RaiseCanExecuteChanged();
        DisconnectCommand?.RaiseCanExecuteChanged();
        FetchGiftsCommand?.RaiseCanExecuteChanged();
        DisconnectAllCommand?.RaiseCanExecuteChanged();
    }

    // The signing-service key goes to the connector for its next joins; an empty key clears it.
    private Task SendSigningKeyToSidecarAsync() =>
        SendSidecarAsync(new { type = "set_signing_key", apiKey = TikTokSigningApiKey ?? string.Empty });

    // Connects whatever is set up and not yet connected: TikTok, OBS and PiShock.
    private void ConnectAll()
    {
        // Starts the TikTok connect without waiting, and only when CanConnect allows it.
        if (CanConnect) _ = ConnectTikTokAsync(Username);
        // OBS connects only when it is enabled and not already up.
        if (IsObsEnabled && !IsObsConnected) ConnectObs();
        // PiShock is validated only when it is not validated yet and credentials are present; the
        // credential values themselves are discarded.
        if (!IsPiShockApiValidated && TryGetPiShockCredentials(out _, out _)) ValidatePiShockKey();
    }

    // Leaves the LIVE, closes the OBS link and the PiShock broker link.
    private void DisconnectAll()
    {
        // Each link is closed only if it is up, so calling this with nothing connected does
        // nothing.
        if (IsConnected) _ = DisconnectAsync();
        if (IsObsConnected) DisconnectObs();
        if (IsPiShockApiValidated)
        {
            // The broker disconnect is not awaited; the validated flag is cleared right away so
            // the status and gates update without waiting for the socket to close.
            _ = _piShockWs.DisconnectAsync();
            IsPiShockApiValidated = false;
        }
    }

    private void ClearChat()
    {
        // ChatCount has no change event of its own, so it is raised by hand right after the clear.
        ChatItems.Clear();
        OnPropertyChanged(nameof(ChatCount));
    }

    // The newest 50 chat lines, oldest first, as "[time] user: message".
    private void CopyLast50Chat()
    {
        // The first 50 items are the newest; Reverse puts them oldest first. With fewer than 50
        // lines all of them are used, and with none the joined text is empty.
        var lines = ChatItems.Take(50).Reverse().Select(c => $"[{c.Timestamp}] {c.Username}: {c.Message}");
        CopyToClipboard(string.Join(Environment.NewLine, lines), "Last 50 chat lines copied.");
    }

    /// <summary>
    /// Empty text returns at once without setting a status message. A clipboard failure is caught
    /// and shown in StatusMessage instead of being thrown to the caller.
    /// </summary>
    private void CopyToClipboard(string text, string doneMessage)
    {
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            Clipboard.SetText(text);
            StatusMessage = doneMessage;
        }
        catch (Exception ex)
        {
            StatusMessage = "Couldn't copy: " + ex.Message;
        }
    }
}
