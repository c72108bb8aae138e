/*
 * Copies a loaded SettingsModel into the view model's bindable properties and collections, one
 * named section at a time. ApplySettings raises _isApplyingSettings, runs each section through
 * ApplySection so that an exception in one section is logged under its name and the later sections
 * still run, then lowers the flag and calls ApplyPiShockUsbSetting last. Most sections are plain
 * property copies. A few rebuild collections from fresh objects, fill blank values from defaults
 * or the gift catalog, and then call helpers on what was just assigned. Sections run in the
 * written order, so a value assigned in two sections, like the three like settings, ends with the
 * later section's copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FenroDex.Models;
using FenroDex.Services;
using WpfApplication = System.Windows.Application;
using WpfKeyboard = System.Windows.Input.Keyboard;

namespace FenroDex.ViewModels;

// An ApplySettings for an older settings layout (broadcast, camera and overlay-position settings, a
// different gift-mapping and OBS-mapping model). Nothing calls it and it names about 250 settings and
// members that no type in the program has, so this file stays out of the build (see README).
public sealed partial class MainViewModel
{
    // One settings section; a failing section is logged and the others still apply.
    private void ApplySection(string section, Action apply)
    {
        // Swallowing the exception is what lets ApplySettings go on to the next section.
        // Properties assigned before the throw keep their new values, since nothing rolls them
        // back. Only the section name and the exception message are logged, not the stack trace.
        try { apply(); }
        catch (Exception ex) { DebugLog($"[Settings] Failed to apply '{section}': {ex.Message}"); }
    }

    /// <summary>
    /// Every section dereferences settings, so a null argument would not throw to the caller: each
    /// section would fail in turn and be logged separately, and the flag reset and USB call at the
    /// end would still run.
    /// </summary>
    private void ApplySettings(SettingsModel settings)
    {
        // Set before any section runs and cleared only after the last one, so the flag is true
        // throughout all the assignments below. Because ApplySection catches section failures, the
        // reset further down is reached even when sections fail.
        _isApplyingSettings = true;
        // An exception here stops the rest of this block but not the sections after it, so a
        // failing overlay assignment leaves the later keypress and chat position fields at their
        // previous values.
        ApplySection("general", () =>
        {
            Username = settings.Username;
            AlwaysOnTop = settings.AlwaysOnTop;
            BackdropStyle = settings.BackdropStyle;
            UiFont = settings.UiFont;
            LikeClickThroughDelaySeconds = settings.LikeClickThroughDelaySeconds;
            LikesOverlayShowName = settings.LikesOverlayShowName;
            LikesOverlayFontSize = settings.LikesOverlayFontSize;
            LikesOverlayBackgroundOpacity = settings.LikesOverlayBackgroundOpacity;
            LikesOverlayTextColor = settings.LikesOverlayTextColor;
            LikesOverlayX = settings.LikesOverlayX;
            LikesOverlayY = settings.LikesOverlayY;
            ResultOverlayX = settings.ResultOverlayX;
            ResultOverlayY = settings.ResultOverlayY;
            ResultOverlayFontPixels = settings.ResultOverlayFontPixels;
            ResultOverlayReturnAfterSeconds = settings.ResultOverlayReturnAfterSeconds;
            ResultOverlayTextColor = settings.ResultOverlayTextColor;
            ResultOverlayBackdropStyle = settings.ResultOverlayBackdropStyle;
            KeypressOverlayEnabled = settings.KeypressOverlayEnabled;
            KeypressOverlayX = settings.KeypressOverlayX;
            KeypressOverlayY = settings.KeypressOverlayY;
            KeypressOverlayFontPixels = settings.KeypressOverlayFontPixels;
            KeypressOverlayTextColor = settings.KeypressOverlayTextColor;
            // A null saved position is stored as an empty string, so this field never receives
            // null from this path.
            chatOverlayPosition = settings.ChatOverlayPosition ?? string.Empty;
            lastTikFinityGiftGraceSeconds = settings.LastTikFinityGiftGraceSeconds;
        });

        ApplySection("limits", () =>
        {
            MaxIntensity = settings.MaxIntensity;
            MaxDurationSeconds = settings.MaxDurationSeconds;
            CooldownSeconds = settings.CooldownSeconds;
            SessionDurationSeconds = settings.SessionDurationSeconds;
            ShockPerUserLimit = settings.ShockPerUserLimit;
            ShockPerUserWindowMinutes = settings.ShockPerUserWindowMinutes;
            ShockOperationCooldownSeconds = settings.ShockOperationCooldownSeconds;
            GiftMinDiamonds = settings.GiftMinDiamonds;
            // These three helpers run after the raw limit values are assigned. The snapshot call
            // comes last, so it captures the values after the normalize and reconcile steps have
            // had their chance to change them. The reconcile step also receives the settings
            // object itself.
            NormalizeNonFirstPlaceShockWindowDefaults();
            ReconcileShockPerUserWindowAfterNormalRangeLoad(settings);
            PersistLimitDefaultsSnapshotFromCurrentLimitProperties();
        });

        // Besides the overlay message caps, this section also carries the camera enable flag,
        // address and port.
        ApplySection("overlay", () =>
        {
            MaxLikeOverlayMessages = settings.MaxLikeOverlayMessages;
            MaxResultOverlayMessages = settings.MaxResultOverlayMessages;
            CameraEnabled = settings.CameraEnabled;
            CameraIpAddress = settings.CameraIpAddress;
            CameraPort = settings.CameraPort;
        });

        ApplySection("pishock-misc", () =>
        {
            MinIntensity = settings.MinIntensity;
            MinDurationSeconds = settings.MinDurationSeconds;
            UseUsbDirect = settings.UseUsbDirect;
            UseWebSocketClaim = settings.UseWebSocketClaim;
            DryRun = settings.DryRun;
            AllowRandomize = settings.AllowRandomize;
            AllowClaims = settings.AllowClaims;
            AutoSimulation = settings.AutoSimulation;
            AutoConnectTikFinity = settings.AutoConnectTikFinity;
            AutoSimulationIntervalSeconds = settings.AutoSimulationIntervalSeconds;
            AutoActionCount = settings.AutoActionCount;
            ClaimWindowSeconds = settings.ClaimWindowSeconds;
            NotificationsEnabled = settings.NotificationsEnabled;
            // These three like values are assigned again in the likes section below. If this
            // section throws before reaching them, the likes section still applies them. Otherwise
            // both sections write the same values.
            LikeThresholdStep = settings.LikeThresholdStep;
            LikeToggleIntensity = settings.LikeToggleIntensity;
            LikeToggleDurationSeconds = settings.LikeToggleDurationSeconds;
        });

        ApplySection("shockers", () =>
        {
            PublicSharecode = settings.PublicSharecode;
            OpenShockSharecode = settings.OpenShockSharecode;
            OpenShockRegion = settings.OpenShockRegion;
            LastPiShockPowerPercent = settings.LastPiShockPowerPercent;
            // The two shocker slots mirror each other field for field, so a new per-shocker
            // setting needs adding to both blocks here.
            Shocker1Name = settings.Shocker1Name;
            Shocker1Code = settings.Shocker1Code;
            Shocker1UseVip = settings.Shocker1UseVip;
            Shocker1EnableShock = settings.Shocker1EnableShock;
            Shocker1EnableVibrate = settings.Shocker1EnableVibrate;
            Shocker1EnableBeep = settings.Shocker1EnableBeep;
            Shocker1EnableLight = settings.Shocker1EnableLight;
            Shocker1EnableSound = settings.Shocker1EnableSound;
            Shocker1Plus20PercentToTop50 = settings.Shocker1Plus20PercentToTop50;
            Shocker1OnlyWhenClaimed = settings.Shocker1OnlyWhenClaimed;
            Shocker2Name = settings.Shocker2Name;
            Shocker2Code = settings.Shocker2Code;
            Shocker2UseVip = settings.Shocker2UseVip;
            Shocker2EnableShock = settings.Shocker2EnableShock;
            Shocker2EnableVibrate = settings.Shocker2EnableVibrate;
            Shocker2EnableBeep = settings.Shocker2EnableBeep;
            Shocker2EnableLight = settings.Shocker2EnableLight;
            Shocker2EnableSound = settings.Shocker2EnableSound;
            Shocker2Plus20PercentToTop50 = settings.Shocker2Plus20PercentToTop50;
            Shocker2OnlyWhenClaimed = settings.Shocker2OnlyWhenClaimed;
        });

        ApplySection("obs", () =>
        {
            ObsHost = settings.ObsHost;
            ObsPort = settings.ObsPort;
            ObsPassword = settings.ObsPassword;
            ObsTargetInput = settings.ObsTargetInput;
            // The stored string is parsed into a list first, and the string property is then
            // rebuilt from that list with "|" separators, so both forms stay in step. For
            // instance, a parsed list holding A and B yields "A|B". Change notification for the
            // list is raised by hand once both are set.
            ObsShockerSourceInputs = ParseObsShockerInputList(settings.ObsShockerSourceInput);
            ObsShockerSourceInput = string.Join("|", ObsShockerSourceInputs);
            OnPropertyChanged(nameof(ObsShockerSourceInputs));
            ObsEnableShock = settings.ObsEnableShock;
            ObsEnableVibrate = settings.ObsEnableVibrate;
            ObsEnableBeep = settings.ObsEnableBeep;
            ObsEnableLight = settings.ObsEnableLight;
            ObsEnableSound = settings.ObsEnableSound;
            ObsEnableCountdownBeeps = settings.ObsEnableCountdownBeeps;
            ObsEnableClaimResultBeeps = settings.ObsEnableClaimResultBeeps;
            AutoConnectObs = settings.AutoConnectObs;
            ObsRandomizeOnLiveStart = settings.ObsRandomizeOnLiveStart;
        });

        ApplySection("likes", () =>
        {
            LikeThresholdStep = settings.LikeThresholdStep;
            LikeToggleIntensity = settings.LikeToggleIntensity;
            LikeToggleDurationSeconds = settings.LikeToggleDurationSeconds;
        });

        ApplySection("gift-mappings", () =>
        {
            // With a null settings.GiftMappings, Select throws ArgumentNullException, which
            // ApplySection logs, and the current GiftMappings stays untouched. ToList forces the
            // whole projection to run here, before Clear, so a failure while building any rule
            // also leaves the existing list in place.
            var mappings = settings.GiftMappings.Select(mapping =>
            {
                // The first catalog entry with the same GiftId supplies the fallbacks. cat is null
                // when the catalog has no such gift, and every fallback below then yields null or
                // 0.
                var cat = GiftCatalogItems.FirstOrDefault(gi => gi.GiftId == mapping.GiftId);
                var name = GiftDisplayNameResolver.NormalizeName(mapping.GiftName);
                // The saved image URL wins unless it is null, empty or whitespace. For example, a
                // saved "  " with a catalog URL present takes the catalog URL, and with no catalog
                // match the result is null. The image hash below follows the same rule.
                var filledImageUrl = string.IsNullOrWhiteSpace(mapping.GiftImageUrl)
                    ? cat?.ImageUrl
                    : mapping.GiftImageUrl;
                // DiamondCost is never read from the saved mapping. It comes from the catalog, or
                // 0 when the gift is not in it, so a rule's cost is only as current as the catalog
                // at the moment this section runs.
                return new GiftMappingRule
                {
                    GiftId = mapping.GiftId,
                    GiftName = name,
                    GiftImageUrl = filledImageUrl,
                    GiftImageHash = string.IsNullOrWhiteSpace(mapping.GiftImageHash)
                        ? cat?.ImageHash
                        : mapping.GiftImageHash,
                    ActionType = mapping.ActionType,
                    Intensity = mapping.Intensity,
                    DurationSeconds = mapping.DurationSeconds,
                    UseMaxValues = mapping.UseMaxValues,
                    Label = mapping.Label,
                    DiamondCost = cat?.DiamondCost ?? 0,
                    IsEnabled = mapping.IsEnabled,
                    UseVip = mapping.UseVip,
                    WheelSectorColorArgb = mapping.WheelSectorColorArgb,
                    EnableShock = mapping.EnableShock,
                    EnableVibrate = mapping.EnableVibrate,
                    EnableBeep = mapping.EnableBeep,
                    EnableLight = mapping.EnableLight,
                    EnableSound = mapping.EnableSound,
                    CommandName = mapping.CommandName
                };
            }).ToList();
            // The existing collection is cleared and refilled rather than replaced, so anything
            // holding this instance keeps the same object. The other collection sections below
            // assign new instances instead.
            GiftMappings.Clear();
            foreach (var mapping in mappings)
            {
                GiftMappings.Add(mapping);
            }
            // Raised once after the refill. RebuildCatalogDedupe and ApplyGiftSort run only after
            // the list is complete, so they see every loaded rule.
            OnPropertyChanged(nameof(GiftMappings));
            RebuildCatalogDedupe();
            ApplyGiftSort();
        });

        ApplySection("obs-scene-mappings", () =>
        {
            // A null settings.ObsSceneMappings makes Select throw, and the section is logged with
            // the old collection left in place. Each mapping is copied into a new ObsSceneMapping
            // carrying only the scene name and shocker source input, so the view model does not
            // share these objects with the settings model.
            ObsSceneMappings = new ObservableCollection<ObsSceneMapping>(settings.ObsSceneMappings
                .Select(mapping => new ObsSceneMapping
                {
                    SceneName = mapping.SceneName,
                    ShockerSourceInput = mapping.ShockerSourceInput
                }));
            OnPropertyChanged(nameof(ObsSceneMappings));
        });

        ApplySection("obs-ignored", () =>
        {
            // The names are copied into a new collection. A null list makes the constructor throw
            // ArgumentNullException, which ApplySection logs.
            ObsIgnoredSceneNames = new ObservableCollection<string>(settings.ObsIgnoredSceneNames);
            OnPropertyChanged(nameof(ObsIgnoredSceneNames));
        });

        ApplySection("chat-commands", () =>
        {
            // Same copy pattern as the scene mappings: seven fields per command go into fresh
            // ChatCommand objects, and a null list leaves the old collection in place with a
            // logged failure.
            ChatCommands = new ObservableCollection<ChatCommand>(settings.ChatCommands.Select(command => new ChatCommand
            {
                Command = command.Command,
                Cost = command.Cost,
                Label = command.Label,
                ActionType = command.ActionType,
                Intensity = command.Intensity,
                DurationSeconds = command.DurationSeconds,
                UseMaxValues = command.UseMaxValues
            }));
            OnPropertyChanged(nameof(ChatCommands));
        });

        ApplySection("vip", () =>
        {
            // Affects falls back first to Globalvip and then to "none" when both are null. The
            // other three fall back to type "None", percentage 0 and duration 60 seconds.
            VipRewardAffects = settings.VipRewardAffects ?? settings.Globalvip ?? "none";
            VipRewardType = settings.VipRewardType ?? "None";
            VipRewardPercentage = settings.VipRewardPercentage ?? 0;
            VipRewardDurationSeconds = settings.VipRewardDurationSeconds ?? 60;
        });

        ApplySection("rage-mode", () =>
        {
            RageModeEnabled = settings.RageModeEnabled;
            RageModeDurationMinutes = settings.RageModeDurationMinutes;
            RageModeMinIntervalSeconds = settings.RageModeMinIntervalSeconds;
            RageModeMaxIntervalSeconds = settings.RageModeMaxIntervalSeconds;
            RageModeMinIntensity = settings.RageModeMinIntensity;
            RageModeMaxIntensity = settings.RageModeMaxIntensity;
            RageModeMinDuration = settings.RageModeMinDuration;
            RageModeMaxDuration = settings.RageModeMaxDuration;
            RageModeDurationOverrideEnabled = settings.RageModeDurationOverrideEnabled;
            RageModeMinLikeThreshold = settings.RageModeMinLikeThreshold;
            RageModeMaxLikeThreshold = settings.RageModeMaxLikeThreshold;
            RageModeLikeIntensity = settings.RageModeLikeIntensity;
            RageModeRandomizeLikeSettingsPerShock = settings.RageModeRandomizeLikeSettingsPerShock;
            RageModeLikeMinDuration = settings.RageModeLikeMinDuration;
            RageModeLikeMaxDuration = settings.RageModeLikeMaxDuration;
            RageModeLikeDurationOverrideEnabled = settings.RageModeLikeDurationOverrideEnabled;
            RageModeGiftAboveDiamondCostOnly = settings.RageModeGiftAboveDiamondCostOnly;
            RageModeMinDiamondCost = settings.RageModeMinDiamondCost;
            // Unlike its neighbours, the viewer selection mode passes through
            // NormalizeViewerSelectionMode instead of being copied raw.
            RageModeViewerSelectionMode = NormalizeViewerSelectionMode(settings.RageModeViewerSelectionMode);
            RageModeToastShowScore = settings.RageModeToastShowScore;
            RageModeShowDetailedScorePanel = settings.RageModeShowDetailedScorePanel;
            RageModeToastCompactSingleLine = settings.RageModeToastCompactSingleLine;
            RageModeToastDisplaySeconds = settings.RageModeToastDisplaySeconds;
            RageModeMaxToastHistory = settings.RageModeMaxToastHistory;
            RageModeHighlightParticipant = settings.RageModeHighlightParticipant;
        });

        ApplySection("rage-mode-vip", () =>
        {
            // Uses the same fallbacks as the vip section's type, percentage and duration: "None",
            // 0 and 60 seconds. There is no affects value in this section.
            RageModeVipRewardType = settings.RageModeVipRewardType ?? "None";
            RageModeVipRewardPercentage = settings.RageModeVipRewardPercentage ?? 0;
            RageModeVipRewardDurationSeconds = settings.RageModeVipRewardDurationSeconds ?? 60;
        });

        ApplySection("session-recap", () =>
        {
            SessionRecapEnabled = settings.SessionRecapEnabled;
            SessionRecapShowOnWindowClose = settings.SessionRecapShowOnWindowClose;
            SessionRecapRewardLedgerZeroBasedTransactionId = settings.SessionRecapRewardLedgerZeroBasedTransactionId;
            SessionRecapGiveUpLedgerZeroBasedTransactionId = settings.SessionRecapGiveUpLedgerZeroBasedTransactionId;
        });

        ApplySection("roulette", () =>
        {
            RouletteEnabled = settings.RouletteEnabled;
            RouletteChatCommand = settings.RouletteChatCommand;
            // A null landing mode becomes "TowardCenter".
            RouletteLandingMode = settings.RouletteLandingMode ?? "TowardCenter";
            RouletteAutoSpin = settings.RouletteAutoSpin;
            RouletteAutoSpinCooldownSeconds = settings.RouletteAutoSpinCooldownSeconds;
            RouletteShowResultLabelOnWheel = settings.RouletteShowResultLabelOnWheel;
            RouletteShowNameplateText = settings.RouletteShowNameplateText;
            // A null ladder list becomes an empty collection, so unlike gift mappings or chat
            // commands, this section does not fail on a missing list.
            // LoadSelectedRouletteLadderForEdit runs after the assignment, so it works against the
            // new ladders.
            RouletteLadders = new ObservableCollection<RouletteLadder>(settings.RouletteLadders ?? new());
            LoadSelectedRouletteLadderForEdit();
        });

        ApplySection("wheel", () =>
        {
            WheelEnabled = settings.WheelEnabled;
            WheelChatCommand = settings.WheelChatCommand;
            WheelAutoLapCooldownSeconds = settings.WheelAutoLapCooldownSeconds;
            WheelOverlayX = settings.WheelOverlayX;
            WheelOverlayY = settings.WheelOverlayY;
            WheelOverlaySize = settings.WheelOverlaySize;
            WheelOverlayHideWhenIdle = settings.WheelOverlayHideWhenIdle;
            WheelSafeZoneFractionFromTop = settings.WheelSafeZoneFractionFromTop;
        });

        ApplySection("word-hunt", () =>
        {
            WordHuntEnabled = settings.WordHuntEnabled;
            WordHuntChatCommand = settings.WordHuntChatCommand;
            WordHuntVoteCommand = settings.WordHuntVoteCommand;
            WordHuntMaxVotesPerRound = settings.WordHuntMaxVotesPerRound;
            WordHuntSolveWindowSeconds = settings.WordHuntSolveWindowSeconds;
            WordHuntHangmanMaxWrong = settings.WordHuntHangmanMaxWrong;
            WordHuntAutoRevealMinVotes = settings.WordHuntAutoRevealMinVotes;
            WordHuntAutoRevealFraction = settings.WordHuntAutoRevealFraction;
            WordHuntOverlayX = settings.WordHuntOverlayX;
            WordHuntOverlayY = settings.WordHuntOverlayY;
            WordHuntWordBankText = settings.WordHuntWordBankText;
        });

        ApplySection("hangman", () =>
        {
            HangmanEnabled = settings.HangmanEnabled;
            HangmanChatCommand = settings.HangmanChatCommand;
            HangmanGuessCommand = settings.HangmanGuessCommand;
            HangmanMaxGuessesPerRound = settings.HangmanMaxGuessesPerRound;
            HangmanSolveWindowSeconds = settings.HangmanSolveWindowSeconds;
            HangmanMaxWrong = settings.HangmanMaxWrong;
            HangmanWordBankText = settings.HangmanWordBankText;
            HangmanOverlayX = settings.HangmanOverlayX;
            HangmanOverlayY = settings.HangmanOverlayY;
            HangmanOverlayBackdropStyle = settings.HangmanOverlayBackdropStyle;
            HangmanWinShockEnabled = settings.HangmanWinShockEnabled;
            HangmanShockIntensity = settings.HangmanShockIntensity;
            HangmanShockDurationSeconds = settings.HangmanShockDurationSeconds;
            HangmanWinShockTargetShockerId = settings.HangmanWinShockTargetShockerId;
        });

        ApplySection("emojihunt", () =>
        {
            EmojiHuntEnabled = settings.EmojiHuntEnabled;
            EmojiHuntChatCommand = settings.EmojiHuntChatCommand;
            EmojiHuntGuessCommand = settings.EmojiHuntGuessCommand;
            EmojiHuntMaxGuessesPerRound = settings.EmojiHuntMaxGuessesPerRound;
            EmojiHuntSolveWindowSeconds = settings.EmojiHuntSolveWindowSeconds;
            EmojiHuntAlwaysRevealWordCount = settings.EmojiHuntAlwaysRevealWordCount;
            EmojiHuntOverlayX = settings.EmojiHuntOverlayX;
            EmojiHuntOverlayY = settings.EmojiHuntOverlayY;
            EmojiHuntOverlayBackdropStyle = settings.EmojiHuntOverlayBackdropStyle;
            EmojiHuntWinShockEnabled = settings.EmojiHuntWinShockEnabled;
            EmojiHuntShockIntensity = settings.EmojiHuntShockIntensity;
            EmojiHuntShockDurationSeconds = settings.EmojiHuntShockDurationSeconds;
            EmojiHuntWinShockTargetShockerId = settings.EmojiHuntWinShockTargetShockerId;
            EmojiHuntBankText = settings.EmojiHuntBankText;
        });

        ApplySection("tens", () =>
        {
            // The tens section is applied before plinko, so the plinko section's helpers run with
            // these values already assigned.
            TensEnabled = settings.TensEnabled;
            TensChatCommand = settings.TensChatCommand;
            TensVoteCommand = settings.TensVoteCommand;
            TensSignupWindowSeconds = settings.TensSignupWindowSeconds;
            TensTimeToCorrectlyVoteSeconds = settings.TensTimeToCorrectlyVoteSeconds;
            TensCanRevoteWhenResultKnown = settings.TensCanRevoteWhenResultKnown;
            TensCooldownMinutes = settings.TensCooldownMinutes;
            TensPerUserCooldownMinutes = settings.TensPerUserCooldownMinutes;
            TensApplyToWheel = settings.TensApplyToWheel;
            TensApplyToRoulette = settings.TensApplyToRoulette;
            TensApplyToPlinko = settings.TensApplyToPlinko;
            TensApplyVipDuration = settings.TensApplyVipDuration;
            TensOverlayX = settings.TensOverlayX;
            TensOverlayY = settings.TensOverlayY;
            TensOverlayBackdropStyle = settings.TensOverlayBackdropStyle;
            TensMinTens = settings.TensMinTens;
            TensMaxTens = settings.TensMaxTens;
        });

        ApplySection("plinko", () =>
        {
            PlinkoEnabled = settings.PlinkoEnabled;
            PlinkoChatCommand = settings.PlinkoChatCommand;
            PlinkoResultOverlayX = settings.PlinkoResultOverlayX;
            PlinkoResultOverlayY = settings.PlinkoResultOverlayY;
            PlinkoResultOverlayBackdropStyle = settings.PlinkoResultOverlayBackdropStyle;
            PlinkoBoardStartOverlayX = settings.PlinkoBoardStartOverlayX;
            PlinkoBoardStartOverlayY = settings.PlinkoBoardStartOverlayY;
            PlinkoBoardStartOverlayBackdropStyle = settings.PlinkoBoardStartOverlayBackdropStyle;
            PlinkoAutoLapCooldownSeconds = settings.PlinkoAutoLapCooldownSeconds;
            PlinkoOverlayScreenIndex = settings.PlinkoOverlayScreenIndex;
            PlinkoHideWhenIdle = settings.PlinkoHideWhenIdle;
            PlinkoSafeZoneFractionFromTop = settings.PlinkoSafeZoneFractionFromTop;
            PlinkoOverlayFontPixels = settings.PlinkoOverlayFontPixels;
            PlinkoOverlayMessageColor = settings.PlinkoOverlayMessageColor;
            // Both helpers run after every plinko value is set, so they see the freshly loaded
            // command and overlay layout rather than the previous ones.
            EnsurePlinkoChatCommandForTens();
            EnsurePlinkoOverlayLayoutNotOffScreen();
        });

        ApplySection("fishing", () =>
        {
            FishingEnabled = settings.FishingEnabled;
            FishingChatCommand = settings.FishingChatCommand;
            FishingCastCooldownSeconds = settings.FishingCastCooldownSeconds;
            FishingFishPoolText = settings.FishingFishPoolText;
            FishingOverlayX = settings.FishingOverlayX;
            FishingOverlayY = settings.FishingOverlayY;
            FishingOverlayBackdropStyle = settings.FishingOverlayBackdropStyle;
            FishingOverlayFontPixels = settings.FishingOverlayFontPixels;
        });

        ApplySection("shockbox", () =>
        {
            ShockBoxEnabled = settings.ShockBoxEnabled;
            ShockBoxChatCommand = settings.ShockBoxChatCommand;
            ShockBoxOpenCooldownSeconds = settings.ShockBoxOpenCooldownSeconds;
            ShockBoxPoolText = settings.ShockBoxPoolText;
            ShockBoxOverlayX = settings.ShockBoxOverlayX;
            ShockBoxOverlayY = settings.ShockBoxOverlayY;
            ShockBoxOverlayBackdropStyle = settings.ShockBoxOverlayBackdropStyle;
            ShockBoxOverlayFontPixels = settings.ShockBoxOverlayFontPixels;
        });

        ApplySection("jumpscares", () =>
        {
            JumpscaresEnabled = settings.JumpscaresEnabled;
            JumpscaresFolderPath = settings.JumpscaresFolderPath;
            JumpscaresVolumePercent = settings.JumpscaresVolumePercent;
            JumpscaresMaxDurationSeconds = settings.JumpscaresMaxDurationSeconds;
            JumpscaresFadeDurationSeconds = settings.JumpscaresFadeDurationSeconds;
            JumpscaresMaxConcurrent = settings.JumpscaresMaxConcurrent;
            JumpscaresPlayOnWin = settings.JumpscaresPlayOnWin;
            JumpscaresStreamerOverriddenJscare = settings.JumpscaresStreamerOverriddenJscare;
        });

        ApplySection("tikfinity", () =>
        {
            BroadcastModeEnabled = settings.BroadcastModeEnabled;
            BroadcastSelfClickIntervalSeconds = settings.BroadcastSelfClickIntervalSeconds;
            BroadcastChatPollIntervalSeconds = settings.BroadcastChatPollIntervalSeconds;
            BroadcastSimulatedLikeAmount = settings.BroadcastSimulatedLikeAmount;
            BroadcastChatGiftPointsDefault = settings.BroadcastChatGiftPointsDefault;
            BroadcastLikePointsPerLike = settings.BroadcastLikePointsPerLike;
            // The threshold list is turned into editable text joined with ", ". For example, 100,
            // 500 and 1000 give "100, 500, 1000", and a null list gives an empty string.
            BroadcastMilestoneThresholdsText = string.Join(", ", settings.BroadcastMilestoneThresholds ?? new List<int>());
            BroadcastChatGiftKeyword = settings.BroadcastChatGiftKeyword;
            BroadcastSimulatedGiftDiamondsDefault = settings.BroadcastSimulatedGiftDiamondsDefault;
            BroadcastSimulatedGiftCountDefault = settings.BroadcastSimulatedGiftCountDefault;
            BroadcastClickMinX = settings.BroadcastClickMinX;
            BroadcastClickMaxX = settings.BroadcastClickMaxX;
            BroadcastClickMinY = settings.BroadcastClickMinY;
            BroadcastClickMaxY = settings.BroadcastClickMaxY;
        });

        // Lowered before ApplyPiShockUsbSetting, so that call runs with the flag false.
        _isApplyingSettings = false;
        // Runs once, after every section including pishock-misc, where UseUsbDirect is assigned.
        // If that section failed before reaching UseUsbDirect, the previous value is still in
        // place here.
        ApplyPiShockUsbSetting();
    }
}
