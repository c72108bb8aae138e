/*
 * A single mutable settings object. Every member is a public auto-property, and its initializer
 * gives the value a fresh instance starts with. There are no methods and no validation, so nothing
 * in this class enforces ranges, min/max pairs or which mode strings are allowed. Feature groups
 * sit side by side as flat, prefixed properties, alongside some nested config objects and rule
 * lists. Reference-typed members without an initializer start as null, so code reading them has to
 * handle null before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenroDex.Models;

public sealed class SettingsModel
{
    /// <summary>
    /// This has no initializer, so a fresh instance holds null here even though the type is
    /// declared as a non-nullable string.
    /// </summary>
    public string LastUsername { get; set; }
    /// <summary>
    /// This starts as an empty list rather than null. Nothing in this class caps its length or
    /// removes duplicate names.
    /// </summary>
    public List<string> RecentUsernames { get; set; } = new();
    public bool AutoReconnectEnabled { get; set; } = true;
    public string ReconnectBackoff { get; set; } = "Auto";
    //UI
    public bool StartMinimized { get; set; }
    public bool LaunchOnStartup { get; set; }
    /// <summary>
    /// The default "Dark" is capitalised, while CarouselTheme defaults to lowercase "dark", so the
    /// two are not equal under an ordinal comparison.
    /// </summary>
    public string Theme { get; set; } = "Dark";
    public string? DefaultTikTokUsername { get; set; }
    /// <summary>
    /// The address is kept as a plain string, and nothing here checks that it is a well-formed
    /// absolute URI.
    /// </summary>
    public string DiscordBaseUrl { get; set; } = "https://license.vendor.example";
    //persisted license
    public string? LicenseUsername { get; set; } = "";
    public string? LicenseAvatarUrl { get; set; } = "";
    public List<string> LicenseFlags { get; set; } = new();
    public string? LicenseLastPaidTier { get; set; } = "";
    /// <summary>
    /// Unlike the nullable license strings above, this one is non-nullable and starts as the word
    /// "none" rather than an empty string.
    /// </summary>
    public string LicenseEffectiveTier { get; set; } = "none";
    /// <summary>
    /// This and the next three start at 40, 1.5 seconds, 10 seconds and 50. They are stored values,
    /// not computed from the tier strings.
    /// </summary>
    public int MaxIntensityAllowed { get; set; } = 40;
    public double MaxDurationAllowedSeconds { get; set; } = 1.5;
    public int CooldownSeconds { get; set; } = 10;
    public int DailyMaxTriggers { get; set; } = 50;
    //first-run / privacy / diagnostics
    public bool HasCompletedFirstRun { get; set; }
    public bool EnableDebugLogging { get; set; }
    public bool EnableSoundNotifications { get; set; }
    /// <summary>
    /// Both timestamps are nullable and start as null. DateTime carries its own Kind, so the Utc
    /// suffix is a naming convention that this class does not enforce.
    /// </summary>
    public DateTime? LicenseGraceStartedUtc { get; set; }
    public DateTime? LicenseLastConfirmedUtc { get; set; }
    public bool DisablePiShockTriggers { get; set; }
    public bool DisableBoxGifts { get; set; }
    /// <summary>
    /// The defaults give Random1 a 0–50 pair (Random1MinIntensity has no initializer, so it is 0)
    /// and Random2 a 20–100 pair. Nothing here keeps a minimum at or below its maximum.
    /// </summary>
    public int Random1MaxIntensity { get; set; } = 50;
    public int Random1MinIntensity { get; set; }
    public int Random2MinIntensity { get; set; } = 20;
    public int Random2MaxIntensity { get; set; } = 100;
    public bool GameModeTwoForOne { get; set; }
    public bool EnableRecentShocksOverlay { get; set; }
    public bool UseGlobalGiftCatalog { get; set; }
    public int OverlayServerPort { get; set; } = 8911;
    /// <summary>
    /// The hotkey is stored as text like the default "Ctrl+Shift+P". It is not parsed here, so a
    /// malformed value is kept unchanged.
    /// </summary>
    public string PanicHotkey { get; set; } = "Ctrl+Shift+P";
    public bool StackGiftsAddDuration { get; set; } = true;
    public int PiShockMaxQueueSize { get; set; }
    public bool ObsEnabled { get; set; }
    public string ObsHost { get; set; } = "localhost";
    public int ObsPort { get; set; } = 4455;
    /// <summary>
    /// This is null until set, and the value is held as plain text in this object.
    /// </summary>
    public string? ObsPassword { get; set; }
    public bool ObsStackSourceActivations { get; set; }
    public List<ObsSceneMappingRule> ObsSceneMappings { get; set; } = new();
    /// <summary>Sources excluded from the dropdown's picker (cleanup).</summary>
    public List<string> ObsIgnoredSources { get; set; } = new();
    public bool TikFinityEnabled { get; set; }
    public int TikFinityPort { get; set; } = 8832;
    /// <summary>
    /// The collection initializer puts one origin into the new list. That makes this the one list
    /// in the class that starts non-empty.
    /// </summary>
    public List<string> TikFinityAllowedOrigins { get; set; } = new() { "https://tikfinity.zerody.one" };
    public List<TikFinityActionRule> TikFinityActions { get; set; } = new();
    public bool LikesShockEnabled { get; set; }
    /// <summary>
    /// This starts at 5000, and zero or negative values are accepted here unchanged.
    /// </summary>
    public int LikesPerShock { get; set; } = 5000;
    public int LikesShockIntensity { get; set; } = 20;
    public double LikesShockDurationSeconds { get; set; } = 1.5;
    public string? PiShockUsername { get; set; }
    public string? PiShockUsername2 { get; set; }
    /// <summary>
    /// This action type, and those for Rage Mode, Roulette, WordGame, Hangman and EmojiHunt, are
    /// free strings that all default to "Shock". No enum restricts them.
    /// </summary>
    public string LikesShockActionType { get; set; } = "Shock";
    public bool PiShockUsbEnabled { get; set; } = true;
    public string PiShockUsbPort { get; set; } = "Auto";
    public bool OpenShockEnabled { get; set; }
    public bool PiShock2Enabled { get; set; }
    public string OpenShockServer { get; set; } = "https://api.openshock.app";
    public string SelectedPiShockDevice { get; set; } = "Default Device";
    public string? PiShockShareCode { get; set; }
    public List<PiShockDeviceEntry> PiShockShareCodes { get; set; } = new();
    /// <summary>
    /// Every target-device string in this class, including the Test, Rage Mode, Roulette, Wheel and
    /// game ones, defaults to "All".
    /// </summary>
    public string LikesShockTargetDevice { get; set; } = "All";
    public string TestTargetDevice { get; set; } = "All";
    
    /// <summary>
    /// This is nullable with no initializer, so it is null until assigned.
    /// </summary>
    public string? TikTokSigningApiKey { get; set; }
    public List<GiftMappingRule> GiftMappings { get; set; } = new();
    public List<ChatCommand> ChatCommands { get; set; } = new();
    public List<string> VipUsernames { get; set; } = new();
    public bool RageModeEnabled { get; set; }
    /// <summary>
    /// A fresh instance has both an empty gift name and RageModeGiftId at 0, so no gift is set by
    /// default.
    /// </summary>
    public string RageModeGiftName { get; set; } = string.Empty;
    public int RageModePeakIntensity { get; set; } = 100;
    public double RageModeDurationSeconds { get; set; } = 45;
    public int RageModeCooldownSeconds { get; set; } = 180;
    public int RageQueueDepth { get; set; } = 3;
    public int RageModeGiftId { get; set; }
    public bool RageModeDisableAfterUse { get; set; }
    public string RageModeActionType { get; set; } = "Shock";
    public string RageModePattern { get; set; } = "Sustained Max";
    public string RageModeTargetDevice { get; set; } = "All";
    public List<int> RageModeExcludedShockerIds { get; set; } = new();
    //2nd/3rd Rage Mode reward slots — own gifts, separate cooldowns, independent of the 1st.
    public RageModeConfig RageMode2 { get; set; } = new();
    /// <summary>
    /// RageMode2 keeps RageModeConfig's own defaults. RageMode3 overrides only Pattern at
    /// construction, so the two slots differ in that one setting from the start.
    /// </summary>
    public RageModeConfig RageMode3 { get; set; } = new() { Pattern = "Random Chaos" };
    public bool EnableSessionRecap { get; set; } = true;
    public bool RouletteEnabled { get; set; }
    public string RouletteGiftName { get; set; } = string.Empty;
    public int RouletteGiftId { get; set; }
    
    /// <summary>
    /// The defaults are 6 chambers and 1 bullet. Nothing here keeps bullets between zero and the
    /// chamber count.
    /// </summary>
    public int RouletteChambers { get; set; } = 6;
    public int RouletteBullets { get; set; } = 1;
    public int RouletteShockIntensity { get; set; } = 60;
    public double RouletteShockDurationSeconds { get; set; } = 2.0;
    public string RouletteActionType { get; set; } = "Shock";
    public bool RouletteSafeBeep { get; set; } = true;
    public string RouletteTargetDevice { get; set; } = "All";
    /// <summary>
    /// This has no initializer, so it starts at 0, whereas RageQueueDepth starts at 3 and
    /// WheelQueueDepth at 8.
    /// </summary>
    public int RouletteQueueDepth { get; set; }
    public int RouletteCooldownSeconds { get; set; } = 5;
    /// <summary>
    /// Both sound paths start as empty strings, not null.
    /// </summary>
    public string RouletteHitSoundPath { get; set; } = string.Empty;
    public string RouletteMissSoundPath { get; set; } = string.Empty;
    public int RouletteSoundVolume { get; set; } = 80;
    public bool DoubleTroubleEnabled { get; set; }
    public int DoubleTroubleGiftId { get; set; }
    public string DoubleTroubleGiftName { get; set; } = string.Empty;
    /// <summary>
    /// This is a double, so fractional values such as 2.5 can be stored. It defaults to 5.
    /// </summary>
    public double DoubleTroubleMinutes { get; set; } = 5;
    public bool WheelSpinEnabled { get; set; }
    public int WheelGiftId { get; set; }
    public string WheelGiftName { get; set; } = string.Empty;
    /// <summary>How the spin picks what to run — MapTypes/specificids/categories/alltriggers/customsegments.</summary>
    public string WheelMode { get; set; } = "alltriggers";
    public int WheelQueueDepth { get; set; } = 8;
    public int WheelCooldownSeconds { get; set; }
    public double WheelShockDurationSeconds { get; set; } = 2.0;
    public string WheelTargetDevice { get; set; } = "All";
    /// <summary>
    /// Among the wheel include flags, ShockBox, Tens and MegaUltra start off, and the other six
    /// start on.
    /// </summary>
    public bool WheelIncludeShockBox { get; set; }
    public bool WheelIncludeRage { get; set; } = true;
    public bool WheelIncludeJumpscares { get; set; } = true;
    public bool WheelIncludeOpenSeason { get; set; } = true;
    public bool WheelIncludeFuzzyBuzzy { get; set; } = true;
    public bool WheelIncludeTriggerHappy { get; set; } = true;
    public bool WheelIncludeTens { get; set; }
    public bool WheelIncludeMegaUltra { get; set; }
    public bool WheelIncludeDoubleTrouble { get; set; } = true;
    public List<WheelSegment> WheelCustomSegments { get; set; } = new();
    /// <summary>
    /// Wheel2, WheelStyle, Wheel2Style and ExtraWheels have no initializer and start as null. The
    /// custom segment lists, by contrast, start empty.
    /// </summary>
    public WheelConfig Wheel2 { get; set; }
    public WheelStyleConfig WheelStyle { get; set; }
    public WheelStyleConfig Wheel2Style { get; set; }
    public List<WheelConfig> ExtraWheels { get; set; }
    public List<WheelSegment> Wheel2CustomSegments { get; set; } = new();
    public string WheelName { get; set; } = string.Empty;
    /// <summary>
    /// This starts as null, unlike most rule lists in this class.
    /// </summary>
    public List<SoundAlertRule> SoundAlerts { get; set; }
    public bool SoundAlertsEnabled { get; set; } = true;
    public int SoundAlertsMaxQueue { get; set; } = 10;
    public bool SoundAlertsSimultaneous { get; set; }
    public int SoundAlertsMasterVolume { get; set; } = 100;
    public string? SoundBrowseRegion { get; set; }
    /// <summary>
    /// OpenSeason, Plinko, Fishing, ShockBox, ExposureLimits, FuzzyBuzzy and TriggerHappy all start
    /// as null on a fresh instance.
    /// </summary>
    public TimedEventConfig OpenSeason { get; set; }
    public PlinkoConfig Plinko { get; set; }
    public FishingConfig Fishing { get; set; }
    /// <summary>
    /// When an instance is present, ShockBoxConfig.Normalize clamps its values and returns the same
    /// object, so the result can be assigned straight back.
    /// </summary>
    public ShockBoxConfig ShockBox { get; set; }
    public ExposureLimits ExposureLimits { get; set; }
    public TimedEventConfig FuzzyBuzzy { get; set; }
    public TimedEventConfig TriggerHappy { get; set; }
    public bool CarouselEnabled { get; set; }
    public string CarouselTitle { get; set; } = string.Empty;
    /// <summary>mappings | customcards | both</summary>
    public string CarouselSource { get; set; } = "mappings";
    public int CarouselSecondsPerCard { get; set; } = 6;
    public string CarouselTheme { get; set; } = "dark";
    public bool CarouselShowPiShock { get; set; } = true;
    public bool CarouselShowRage { get; set; } = true;
    public bool CarouselShowJumpscares { get; set; } = true;
    public bool CarouselShowRoulette { get; set; } = true;
    public bool CarouselShowWheel { get; set; } = true;
    public bool CarouselShowTens { get; set; } = true;
    public bool CarouselShowTimedEvents { get; set; } = true;
    public List<CarouselCard> CarouselCards { get; set; } = new();
    public string Carousel1Name { get; set; } = string.Empty;
    /// <summary>
    /// Carousel2, CarouselBoards and BattleTwists start as null, while CarouselCards starts empty.
    /// </summary>
    public CarouselBoardSettings Carousel2 { get; set; }
    public List<CarouselBoardSettings> CarouselBoards { get; set; }
    public BattleTwistSettings BattleTwists { get; set; }
    public bool WordGameEnabled { get; set; }
    public int WordGameSeedLetters { get; set; } = 1;
    public string WordGameCategories { get; set; } = string.Empty;
    public string WordGameActionType { get; set; } = "Shock";
    public string WordGameTargetDevice { get; set; } = "All";
    public double WordGameDurationSeconds { get; set; } = 3;
    public int WordGameHintGiftId { get; set; }
    public int WordGameCompleteGiftId { get; set; }
    public string WordGameHintGiftName { get; set; } = string.Empty;
    public string WordGameCompleteGiftName { get; set; } = string.Empty;
    /// <summary>
    /// This defaults to "escalating", the same string as EmojiHuntIntensityMode.
    /// </summary>
    public string WordGameIntensityMode { get; set; } = "escalating";
    public int WordGameFlatIntensity { get; set; } = 50;
    /// <summary>
    /// Start, step and max default to 2, 2 and 100. No check here orders them or rejects a zero
    /// step.
    /// </summary>
    public int WordGameStartIntensity { get; set; } = 2;
    public int WordGameStepIntensity { get; set; } = 2;
    public int WordGameMaxIntensity { get; set; } = 100;
    public int WordGameGiveUpPenalty { get; set; } = 10;
    public bool WordGameTieToDifficulty { get; set; }
    public bool WordGameProgressiveDifficulty { get; set; } = true;
    public string WordGameStartDifficulty { get; set; } = "easy";
    /// <summary>
    /// The four default round counts are 10, 15, 15 and 10, which total 50. Each is a separate int
    /// with no link enforced between them.
    /// </summary>
    public int WordGameEasyCount { get; set; } = 10;
    public int WordGameMediumCount { get; set; } = 15;
    public int WordGameHardCount { get; set; } = 15;
    public int WordGameVeryHardCount { get; set; } = 10;
    public bool WordGameEndAfterRun { get; set; } = true;
    public int WordGameGuessesPerHint { get; set; } = 6;
    public int WordGameSecondsPerHint { get; set; } = 60;
    public int WordGameMaxHints { get; set; } = 3;
    public int WordGameSkipVotes { get; set; } = 3;
    public int WordGameRoundCooldownSeconds { get; set; } = 5;
    /// <summary>Games run shock-free when off.</summary>
    public bool WordGameShocksEnabled { get; set; } = true;
    public bool WordGameShowGuesserNames { get; set; } = true;

    /// <summary>
    /// This has no initializer, so it starts at 0, as do HangmanMaxShocksPerHour and
    /// EmojiHuntMaxShocksPerHour.
    /// </summary>
    public int WordGameMaxShocksPerHour { get; set; }
    public bool HangmanEnabled { get; set; }
    public string HangmanCommand { get; set; } = "hangman";
    public string HangmanCategories { get; set; } = "";
    public string HangmanDifficulty { get; set; } = "mixed";
    public int HangmanMaxWrong { get; set; } = 6;
    public string HangmanActionType { get; set; } = "Shock";
    public string HangmanTargetDevice { get; set; } = "All";
    public double HangmanDurationSeconds { get; set; } = 1.5;
    /// <summary>
    /// This defaults to "escalate", not the "escalating" used by WordGameIntensityMode and
    /// EmojiHuntIntensityMode, so each property's strings have to be matched on their own terms.
    /// </summary>
    public string HangmanIntensityMode { get; set; } = "escalate";
    /// <summary>
    /// Hangman's flat default is 25, lower than the 50 the other two games use. HangmanMaxWrong and
    /// HangmanGiveUpPenalty both default to 6.
    /// </summary>
    public int HangmanFlatIntensity { get; set; } = 25;
    public int HangmanStartIntensity { get; set; } = 2;
    public int HangmanStepIntensity { get; set; } = 2;
    public int HangmanMaxIntensity { get; set; } = 100;
    public int HangmanGiveUpPenalty { get; set; } = 6;
    public bool HangmanTieToDifficulty { get; set; }
    public int HangmanRoundCooldownSeconds { get; set; } = 5;
    /// <summary>Games run shock-free when off.</summary>
    public bool HangmanShocksEnabled { get; set; } = true;
    public bool HangmanShowGuesserNames { get; set; } = true;

    public int HangmanMaxShocksPerHour { get; set; }
    public bool EmojiHuntEnabled { get; set; }
    public string EmojiHuntCategories { get; set; } = "";
    public bool EmojiHuntProgressiveDifficulty { get; set; } = true;
    public string EmojiHuntStartDifficulty { get; set; } = "easy";
    public int EmojiHuntEasyCount { get; set; } = 10;
    public int EmojiHuntMediumCount { get; set; } = 15;
    public int EmojiHuntHardCount { get; set; } = 15;
    /// <summary>
    /// This group's fourth tier is named Extreme rather than VeryHard. The defaults 10, 15, 15 and
    /// 10 again total 50.
    /// </summary>
    public int EmojiHuntExtremeCount { get; set; } = 10;
    public bool EmojiHuntEndAfterRun { get; set; } = true;
    /// <summary>
    /// EmojiHuntShapeEasy starts on and EmojiHuntShapeHard starts off.
    /// </summary>
    public bool EmojiHuntShapeEasy { get; set; } = true;
    public bool EmojiHuntShapeHard { get; set; }
    public bool EmojiHuntPartLockIn { get; set; } = true;
    public bool EmojiHuntUseTwemoji { get; set; } = true;
    public string EmojiHuntActionType { get; set; } = "Shock";
    public string EmojiHuntTargetDevice { get; set; } = "All";
    public double EmojiHuntDurationSeconds { get; set; } = 3.0;
    public string EmojiHuntIntensityMode { get; set; } = "escalating";
    public int EmojiHuntFlatIntensity { get; set; } = 50;
    public int EmojiHuntStartIntensity { get; set; } = 2;
    public int EmojiHuntStepIntensity { get; set; } = 2;
    public int EmojiHuntMaxIntensity { get; set; } = 100;
    public int EmojiHuntGiveUpPenalty { get; set; } = 10;
    public bool EmojiHuntTieToDifficulty { get; set; }
    public int EmojiHuntGuessesPerHint { get; set; } = 6;
    public int EmojiHuntSecondsPerHint { get; set; } = 60;
    public int EmojiHuntMaxHints { get; set; } = 3;
    public int EmojiHuntSkipVotes { get; set; } = 3;
    public string EmojiHuntHintGiftName { get; set; } = string.Empty;
    public string EmojiHuntCompleteGiftName { get; set; } = string.Empty;
    public int EmojiHuntHintGiftId { get; set; }
    public int EmojiHuntCompleteGiftId { get; set; }
    public int EmojiHuntRoundCooldownSeconds { get; set; } = 5;
    /// <summary>Games run shock-free when off.</summary>
    public bool EmojiHuntShocksEnabled { get; set; } = true;
    public bool EmojiHuntShowGuesserNames { get; set; } = true;

    public int EmojiHuntMaxShocksPerHour { get; set; }
    public bool JumpscareEnabled { get; set; }
    public bool EnableJumpscareBannerOverlay { get; set; }
    public bool EnableJumpscareClipOverlay { get; set; }
    public string JumpscareFolderPath { get; set; } = string.Empty;
    public int JumpscareMaxSeconds { get; set; } = 30;
    public List<JumpscareMappingRule> JumpscareMappings { get; set; } = new();
    public bool JumpscareLikesEnabled { get; set; }
    /// <summary>
    /// This starts at 20000, four times LikesPerShock's default of 5000.
    /// </summary>
    public int JumpscareLikesPerTrigger { get; set; } = 20000;
    public string JumpscareLikesClipFileName { get; set; } = string.Empty;
    public int JumpscareLikesVolume { get; set; } = 100;
    public bool TensEnabled { get; set; }
    public bool TensAutoConnect { get; set; }
    /// <summary>
    /// The simulator flag starts on even though TensEnabled starts off.
    /// </summary>
    public bool TensUseSimulator { get; set; } = true;
    public string TensDeviceAddress { get; set; } = string.Empty;
    public string TensDeviceNameFilter { get; set; } = "JPD THERAPY";
    /// <summary>
    /// The five per-program maxima default to 4, 4, 3, 2 and 5. They are independent ints.
    /// </summary>
    public int TensMaxCombination { get; set; } = 4;
    public int TensMaxTapping { get; set; } = 4;
    public int TensMaxAcupuncture { get; set; } = 3;
    public int TensMaxScraping { get; set; } = 2;
    public int TensMaxMassage { get; set; } = 5;
    public double TensMaxActivationSeconds { get; set; } = 20;
    public int TensGlobalCooldownSeconds { get; set; } = 15;
    public bool TensKeepAwakeEnabled { get; set; }
    public int TensKeepAwakeSeconds { get; set; } = 60;
    public string TensKeepAwakeMode { get; set; } = string.Empty;
    public bool TensLogEveryFrame { get; set; }
    public bool MegaUltraRageEnabled { get; set; }
    public int MegaUltraRageGiftId { get; set; }
    public string MegaUltraRageGiftName { get; set; } = string.Empty;
    public string MegaUltraRagePresetId { get; set; } = string.Empty;
    /// <summary>
    /// Program id 4, intensity 3 and 15 seconds are the defaults. The preset id starts empty and
    /// the cooldown at 120 seconds.
    /// </summary>
    public int MegaUltraRageTensProgramId { get; set; } = 4;
    public int MegaUltraRageTensIntensity { get; set; } = 3;
    public double MegaUltraRageTensDurationSeconds { get; set; } = 15;
    public int MegaUltraRageProfile { get; set; } = 1;
    public int MegaUltraRageCooldownSeconds { get; set; } = 120;
    /// <summary>
    /// This starts as null, while TensPresets and TensMappings start as empty lists.
    /// </summary>
    public List<MegaUltraRageRule> MegaUltraRages { get; set; }
    public List<TensPreset> TensPresets { get; set; } = new();
    public List<TensMappingRule> TensMappings { get; set; } = new();
    public bool ShockPassEnabled { get; set; }
    /// <summary>Chat prefix for shock-by-power commands.</summary>
    public string ShockPassPrefix { get; set; } = "#";
    public int ShockPassCooldownSeconds { get; set; } = 30;
    public double ShockPassBeepSeconds { get; set; } = 1.0;
    /// <summary>Only this Tens preset is grantable ("" = none — shock only).</summary>
    public string ShockPassTensPresetId { get; set; } = "";
    /// <summary>Power ceiling every grant clamps to.</summary>
    public int ShockPassMaxIntensity { get; set; } = 100;
    public double ShockPassMaxDurationSeconds { get; set; } = 15.0;
    /// <summary>Chat-announce denied-command reasons (off = log-only).</summary>
    public bool ShockPassAnnounceDenials { get; set; } = true;
    /// <summary>On = oversized asks clamp to the caps; off = "try &lt;cap&gt;".</summary>
    public bool ShockPassClampInsteadOfReject { get; set; } = true;

    /// <summary>
    /// Unlike the other feature toggles in this class, which mostly start off, this starts on.
    /// </summary>
    public bool DevCommandsEnabled { get; set; } = true;
    public string DevShockPassUserId { get; set; } = "";      //persistent TikTok userId
    public bool TtsEnabled { get; set; }
    public bool TtsModelChosen { get; set; }
    /// <summary>
    /// All the TTS audience filters here start off, while TtsReadEveryMessage and
    /// TtsReadHostMessages below start on.
    /// </summary>
    public int TtsMinMemberLevel { get; set; }
    public bool TtsSubscribersOnly { get; set; }
    public bool TtsModeratorsOnly { get; set; }
    public bool TtsAssignedUsersOnly { get; set; }
    public bool TtsRandomVoice { get; set; }
    public bool TtsFavouritesOnly { get; set; }
    public bool TtsReadEveryMessage { get; set; } = true;
    public bool TtsReadHostMessages { get; set; } = true;
    public string TtsPrefix { get; set; } = "!tts";
    public string TtsModelId { get; set; } = "eleven_flash_v2_5";
    /// <summary>Forced voice category ("" = auto).</summary>
    public string TtsVoiceCategory { get; set; } = "";
    /// <summary>
    /// Both burst templates start empty, and the quiet window defaults to 8 seconds.
    /// </summary>
    public bool TikTokSummariseBursts { get; set; } = true;
    public string TikTokBurstOpenTemplate { get; set; } = "";
    public string TikTokBurstCloseTemplate { get; set; } = "";
    public int TikTokBurstQuietSeconds { get; set; } = 8;
    public bool TtsAnnounceDenials { get; set; } = true;
    public bool TtsSkipLinks { get; set; } = true;
    /// <summary>
    /// The defaults are a 15-second minimum gap, 4 posts per minute and a 30-second duplicate
    /// window. They are kept as three separate values.
    /// </summary>
    public int TikTokPostMinIntervalSeconds { get; set; } = 15;
    public int TikTokPostMaxPerMinute { get; set; } = 4;
    public int TikTokDuplicateWindowSeconds { get; set; } = 30;
    public string TikTokLoggedInAs { get; set; } = "";
    public string TtsDefaultVoiceId { get; set; } = "";
    public string TtsDefaultVoiceName { get; set; } = "";
    public int TtsVolume { get; set; } = 100;
    /// <summary>
    /// This is a double defaulting to 1.1, so fractional speeds can be stored.
    /// </summary>
    public double TtsSpeed { get; set; } = 1.1;
    public string TikTokTestMessage { get; set; } = "";
    public int TtsMaxCharacters { get; set; } = 140;
    /// <summary>
    /// TtsCooldownSeconds starts at 60 and TtsGlobalCooldownSeconds at 1. The class holds them as
    /// two independent values.
    /// </summary>
    public int TtsCooldownSeconds { get; set; } = 60;
    public int TtsGlobalCooldownSeconds { get; set; } = 1;
    public List<TikTokAnnounceRule> TikTokAnnounceRules { get; set; } = new();
    public bool TtsReadUsername { get; set; }

    /// <summary>
    /// This starts false on a fresh instance, and nothing in this class sets it.
    /// </summary>
    public bool TikTokRateLimitsMigrated { get; set; }
    public bool TikTokChatEnabled { get; set; }
}
