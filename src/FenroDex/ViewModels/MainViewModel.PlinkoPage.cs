/*
 * Runs the Plinko page of the main view model. It exposes the Plinko config and its active preset
 * as bindable properties, and turns each edit into a normalised preset, recomputed odds, a dirty
 * flag for the overlay and a debounced save. Start, stop and cancel requests go to a single
 * PlinkoRunner. InitializePlinko must run before the runner-backed members do anything: it builds
 * the commands, creates the runner over a getter for Plinko, hooks the runner's events and starts
 * the background loop. Settings come in through ApplyPlinkoSettings and go out through
 * CollectPlinkoSettings. Gift-driven starts queue their UI updates onto the dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.Plinko;

namespace FenroDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        // ---- Plinko ----

        public PlinkoConfig Plinko { get; private set; } = new PlinkoConfig().Normalize().ApplyFixedSettings();
        /// <summary>
        /// Replaced wholesale by ApplyPlinkoSettings and handed back by reference in
        /// CollectPlinkoSettings.
        /// </summary>
        public ExposureLimits ExposureLimits { get; private set; } = new();

        // Plinko is one of the Elite show features (owner too).
        public bool CanPlinko => _discordTier is "elite" or "owner";

        /// <summary>
        /// Null until InitializePlinko runs. Every start, stop, toggle and gift-start path returns
        /// early while it is null.
        /// </summary>
        private PlinkoRunner? _plinkoRunner;
        /// <summary>
        /// Cancels the PlinkoLoopAsync task started in InitializePlinko. The token is captured
        /// once, before the task is queued.
        /// </summary>
        private CancellationTokenSource? _plinkoLoopCts;
        // Set from the runner's and the UI's threads, read by the loop that writes the overlay state.
        private volatile bool _plinkoDirty;
        /// <summary>
        /// Message from a start attempt that failed, kept for the loop together with its deadline
        /// below.
        /// </summary>
        private string _plinkoNotice = string.Empty;
        /// <summary>
        /// Environment.TickCount64 deadline in milliseconds. StartPlinkoGame sets it 8000 ms ahead,
        /// so a failed start keeps its notice for about eight seconds.
        /// </summary>
        private long _plinkoNoticeUntil;

        // The one gate in front of the devices, over the exposure ledger every feature records to.
        private DeviceSafetyGate? _safetyGate;
        /// <summary>
        /// Created lazily on first use over _exposureLedger. InitializePlinko reads it when
        /// building the runner, so the runner and any later caller share the one instance.
        /// </summary>
        private DeviceSafetyGate SafetyGate => _safetyGate ??= new DeviceSafetyGate(_exposureLedger);

        private GiftCatalogItem? _selectedPlinkoCatalogGift;
        private GiftCatalogItem? _selectedPlinkoStartGift;
        private string _plinkoStartHotkeyStatus = string.Empty;
        private string _plinkoHotkeyStatus = string.Empty;
        private string _plinkoGameTitle = string.Empty;
        private string _plinkoGameSub = string.Empty;
        private string _plinkoGameClock = string.Empty;
        private double _plinkoGameFraction;
        private bool _plinkoGameRunning;
        private string _plinkoDashboardText = string.Empty;
        private string _plinkoBoardOddsText = string.Empty;
        private string _plinkoSummaryText = string.Empty;
        private string _plinkoCapsText = string.Empty;
        private string _plinkoWarningText = string.Empty;
        private string _plinkoJackpotNote = string.Empty;
        private string _plinkoJackpotSession = string.Empty;
        private string _plinkoRoundTitle = string.Empty;
        private string _plinkoRoundSub = string.Empty;
        private double _plinkoRoundFraction;
        private string _plinkoLaneText = string.Empty;
        private string _plinkoStatusLine = string.Empty;
        private string _plinkoOverlayReadText = string.Empty;
        private string _plinkoJackpotPrizeNote = string.Empty;

        /// <summary>
        /// Editor rows rebuilt from the active preset's slots. With mirroring on, it holds only the
        /// left half plus the middle.
        /// </summary>
        public ObservableCollection<PlinkoSlotRow> PlinkoSlotRows { get; } = new();
        /// <summary>
        /// Display copy of Plinko.Triggers.Gifts. Add and remove update both lists, and
        /// RebuildPlinkoEditor refills this one from the config.
        /// </summary>
        public ObservableCollection<PlinkoGiftRef> PlinkoTriggerGifts { get; } = new();

        public RelayCommand ShowPlinkoCommand { get; private set; }
        public RelayCommand<string> TestPlinkoDropCommand { get; private set; }
        public RelayCommand<string> TestPlinkoGiftCommand { get; private set; }
        public RelayCommand PreviewPlinkoJackpotCommand { get; private set; }
        public RelayCommand CancelAllPlinkoCommand { get; private set; }
        public RelayCommand ResetPlinkoPresetCommand { get; private set; }
        public RelayCommand ResetPlinkoStatsCommand { get; private set; }
        public RelayCommand AddPlinkoGiftCommand { get; private set; }
        public RelayCommand ClearPlinkoStartGiftCommand { get; private set; }
        public RelayCommand<PlinkoGiftRef> RemovePlinkoGiftCommand { get; private set; }
        public RelayCommand<PlinkoSlotRow> BrowsePlinkoSlotSoundCommand { get; private set; }
        public RelayCommand<PlinkoSlotRow> ClearPlinkoSlotSoundCommand { get; private set; }
        public RelayCommand OpenPlinkoOverlayCommand { get; private set; }
        public RelayCommand StartPlinkoGameCommand { get; private set; }
        public RelayCommand StopPlinkoGameCommand { get; private set; }
        public RelayCommand TogglePlinkoGameCommand { get; private set; }
        public RelayCommand TestPlinkoDropRoundCommand { get; private set; }

        public GiftCatalogItem SelectedPlinkoCatalogGift
        {
            get => _selectedPlinkoCatalogGift;
            set => SetField(ref _selectedPlinkoCatalogGift, value);
        }

        public bool PlinkoEnabled
        {
            get => Plinko.Enabled;
            set
            {
                // Returning on an unchanged value keeps a repeated binding write from cancelling
                // runner work or triggering a save.
                if (Plinko.Enabled == value) return;
                Plinko.Enabled = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PlinkoShowDashboardCard));
                // Switching off cancels everything the runner holds, with this reason. Switching
                // on cancels nothing.
                if (!value) _plinkoRunner?.CancelAll("Plinko switched off");
                // Runs on both transitions, so the overlay server follows the new on/off state.
                UpdateOverlayServer();
                _plinkoDirty = true;
                SaveSettingsDebounced();
            }
        }

        public PlinkoPreset PlinkoActivePreset => Plinko.ActivePreset;

        // The rows behind the numeric up-down on the Plinko page. Changing it re-grows the board
        // (via PlinkoPreset.Normalize) and rebuilds the slot editor, which is then saved.
        public int PlinkoRows
        {
            get => PlinkoActivePreset.Rows;
            set
            {
                var preset = PlinkoActivePreset;
                int before = preset.Rows;
                // The new value goes straight into the preset, and the check reads Rows back
                // rather than comparing with value.
                preset.Rows = value;
                // Even when nothing changed it raises PropertyChanged, so the bound control
                // re-reads the stored row count.
                if (preset.Rows == before) { OnPropertyChanged(); return; }
                // Normalize after the change re-grows the slot list to match the new row count,
                // before the editor reads it.
                preset.Normalize();
                OnPropertyChanged();
                RebuildPlinkoEditor();
                OnPlinkoEdited();
            }
        }

        public bool PlinkoMirror
        {
            get => PlinkoActivePreset.MirrorSlots;
            set
            {
                var preset = PlinkoActivePreset;
                if (preset.MirrorSlots == value) return;
                // Only switching off copies slots. Switching on leaves the right half as it is and
                // simply hides it.
                if (!value)
                {
                    // Switching one-side-only off: the hidden half is filled from the middle, so the
                    // drop column stays contiguous and the losing stretch does not move.
                    for (int i = preset.Rows / 2 + 1; i <= preset.Rows; i++)
                        preset.Slots[i] = preset.Slots[preset.Rows - i].Clone();
                }
                // The flag is set after the copy, so the loop above reads the old left-half
                // values.
                preset.MirrorSlots = value;
                OnPropertyChanged();
                RebuildPlinkoEditor();
                OnPlinkoEdited();
            }
        }

        public bool PlinkoTriggerEvery
        {
            get => Plinko.Triggers.Mode == "every";
            // Radio-button style: a false write is ignored and only the button turning on sets the
            // mode. The three mode properties share one string.
            set { if (value) SetPlinkoTriggerMode("every"); }
        }

        public bool PlinkoTriggerAnyGift
        {
            get => Plinko.Triggers.Mode == "anygift";
            set { if (value) SetPlinkoTriggerMode("anygift"); }
        }

        public bool PlinkoTriggerChosenGifts
        {
            get => Plinko.Triggers.Mode == "gifts";
            set { if (value) SetPlinkoTriggerMode("gifts"); }
        }

        private void SetPlinkoTriggerMode(string mode)
        {
            // The three notifications below let every radio button re-read its state after one
            // mode string changes.
            if (Plinko.Triggers.Mode == mode) return;
            Plinko.Triggers.Mode = mode;
            OnPropertyChanged(nameof(PlinkoTriggerEvery));
            OnPropertyChanged(nameof(PlinkoTriggerAnyGift));
            OnPropertyChanged(nameof(PlinkoTriggerChosenGifts));
            OnPlinkoEdited();
        }

        // Every gift costs a drop — start gift or not — only while the ROUND is running or about to
        // start (its betting window survives the start gift's own drop, so the first bet needs this
        // too). In always-on mode every gift counts once, through the normal catalog path, and the
        // start gift would be deducted a drop twice.
        private bool PlinkoTakesEveryGift()
        {
            // The checks run cheapest first. Any of off, no tier or always-on mode means no
            // per-gift drop here.
            if (!Plinko.Enabled || !CanPlinko || !Plinko.Game.IsTimed) return false;
            if (Plinko.Triggers.Mode != "every") return false;
            // The property pattern is false when the runner is null, so this also covers a call
            // made before InitializePlinko.
            return _plinkoRunner is { AcceptingBets: true };
        }

        // Game timing ------------------------------------------------------------

        public bool PlinkoModeTimed
        {
            get => Plinko.Game.IsTimed;
            set
            {
                // Stored as the strings "timed" and "always". PlinkoModeAlways is only the inverse
                // of this setter.
                string mode = value ? "timed" : "always";
                if (Plinko.Game.Mode == mode) return;
                Plinko.Game.Mode = mode;
                OnPropertyChanged(nameof(PlinkoModeTimed));
                OnPropertyChanged(nameof(PlinkoModeAlways));
                OnPlinkoEdited();
                // Refreshes the live display right away, because the mode change alters what the
                // game panel shows.
                RefreshPlinkoLive();
            }
        }

        public bool PlinkoModeAlways
        {
            get => !PlinkoModeTimed;
            set => PlinkoModeTimed = !value;
        }

        // Jackpot odds -----------------------------------------------------------

        public bool PlinkoUseBoardOdds
        {
            // OneIn 0 means "use the board's natural odds". Any positive value is a custom one-in.
            get => PlinkoActivePreset.Jackpot.OneIn == 0;
            set
            {
                var j = PlinkoActivePreset.Jackpot;
                if ((j.OneIn == 0) == value) return;
                if (!value)
                {
                    // Switching to a custom one-in starts from whatever the board was already giving,
                    // so the odds do not jump when the switch flips. A rare board becomes one in
                    // 5000 at most.
                    double natural = PlinkoOdds.NaturalJackpotChance(PlinkoActivePreset);
                    // Example: a natural chance of 0.004 gives round(250) = 250. A chance of 0.1
                    // gives 10, clamped up to 25. A chance of 0.0001 gives 10000, clamped down to
                    // 5000. A chance of 0 falls back to 512.
                    j.OneIn = Math.Clamp(natural > 0 ? (int)Math.Round(1 / natural) : 512, 25, 5000);
                }
                else
                {
                    // Going back to board odds drops the custom number. Switching to custom again
                    // recomputes it from the board.
                    j.OneIn = 0;
                }
                OnPropertyChanged(nameof(PlinkoUseBoardOdds));
                OnPropertyChanged(nameof(PlinkoCustomOneIn));
                OnPropertyChanged(nameof(PlinkoUseCustomOdds));
                OnPlinkoEdited();
            }
        }

        public bool PlinkoUseCustomOdds
        {
            get => !PlinkoUseBoardOdds;
            set => PlinkoUseBoardOdds = !value;
        }

        public int PlinkoTeasePercent
        {
            // Stored as a fraction and shown as a whole percent, so 0.35 reads as 35.
            get => (int)Math.Round(PlinkoActivePreset.Jackpot.TeaseChance * 100);
            set
            {
                // Input is clamped to 0..100 and divided by 100.0, so 150 stores 1.0. The double
                // divisor keeps 35 from becoming 0 through integer division.
                PlinkoActivePreset.Jackpot.TeaseChance = Math.Clamp(value, 0, 100) / 100.0;
                OnPropertyChanged();
                OnPlinkoEdited();
            }
        }

        public int PlinkoCustomOneIn
        {
            // With board odds on, this shows the board's own one-in for display. A board with no
            // jackpot chance shows 0.
            get
            {
                var j = PlinkoActivePreset.Jackpot;
                if (j.OneIn > 0) return j.OneIn;
                double natural = PlinkoOdds.NaturalJackpotChance(PlinkoActivePreset);
                return natural > 0 ? (int)Math.Round(1 / natural) : 0;
            }
            set
            {
                // Writes are ignored while board odds are on, so the up-down cannot silently store
                // a custom value.
                if (PlinkoUseBoardOdds) return;
                // Example: entering 10 stores 25. No custom odds better than one in 25 are kept.
                PlinkoActivePreset.Jackpot.OneIn = Math.Max(25, value);
                OnPropertyChanged();
                OnPlinkoEdited();
            }
        }

        public bool PlinkoAnnounceInChat
        {
            // Reads the TikTok announce rule whose kind is Plinko. With no such rule it reads
            // false.
            get => TikTokAnnounceRules.FirstOrDefault(r => r.Kind == TikTokAnnounceKind.Plinko)?.IsEnabled ?? false;
            set
            {
                var rule = TikTokAnnounceRules.FirstOrDefault(r => r.Kind == TikTokAnnounceKind.Plinko);
                // With no Plinko rule the setter does nothing, and the checkbox reverts on its
                // next read.
                if (rule == null || rule.IsEnabled == value) return;
                rule.IsEnabled = value;
                OnPropertyChanged();
                SaveSettingsDebounced();
            }
        }

        public string PlinkoAnnounceNote
        {
            get
            {
                // Checked in order plan, login, chat switch, so the first blocking reason is the
                // one shown.
                if (!CanTikTokChat) return "Chat announcements are not on this plan.";
                if (!IsTikTokLoggedIn) return "Log in on the TikTok page first, then this posts game starts, last calls, jackpots and the winners.";
                if (!TikTokChatEnabled) return "TikTok chat announcements are switched off on the TikTok page.";
                return "Posts the game start, last call, every jackpot and the winners in your LIVE chat.";
            }
        }

        public string PlinkoStartHotkey
        {
            get => Plinko.StartHotkey;
            set
            {
                // The compare trims but the stored value is the raw one.
                if (Plinko.StartHotkey == (value?.Trim() ?? "")) return;
                Plinko.StartHotkey = value ?? "";
                OnPropertyChanged();
                SaveSettingsDebounced();
            }
        }

        public string PlinkoStartHotkeyStatus
        {
            get => _plinkoStartHotkeyStatus;
            private set => SetField(ref _plinkoStartHotkeyStatus, value);
        }

        public void ReportPlinkoStartHotkeyRegistration(bool ok, string combo, string clash = "")
        {
            // A clash wins over ok. The default empty clash means "no clash", so the ok branch
            // decides.
            if (clash.Length > 0)
            {
                PlinkoStartHotkeyStatus = combo + " is already the " + clash + " hotkey. Pick a different combo.";
                return;
            }

            PlinkoStartHotkeyStatus = ok
                ? combo + " starts a game, or stops the one running."
                : combo + " could not be registered: another app may already use it.";
            if (ok) DebugLog("[Plinko] Start/stop hotkey registered: " + combo);
        }

        // Start / stop ------------------------------------------------------------

        public void TogglePlinkoGame()
        {
            // Phase decides the direction: Betting and Dropping count as running and stop. Every
            // other phase, Settling included, tries a start.
            if (_plinkoRunner == null) return;
            var phase = _plinkoRunner.Phase;
            if (phase == PlinkoGamePhase.Betting || phase == PlinkoGamePhase.Dropping)
                StopPlinkoGame();
            else
                StartPlinkoGame();
        }

        private void StartPlinkoGame()
        {
            if (_plinkoRunner == null) return;
            // Goes through the PlinkoEnabled setter rather than the field, so the overlay update,
            // dashboard notification and save happen as for a manual switch.
            if (!Plinko.Enabled) PlinkoEnabled = true;
            UpdateOverlayServer();
            // The overlay server and page are written before StartGame, so the overlay can take
            // the state the new game pushes.
            WritePlinkoHtml();

            // An empty name marks a start from the button or hotkey rather than from a gift.
            var (started, msg) = _plinkoRunner.StartGame("");
            if (!started)
            {
                // Only a failed start leaves a timed notice. Success or failure, the message still
                // goes to the status line and the log.
                _plinkoNotice = msg;
                _plinkoNoticeUntil = Environment.TickCount64 + 8000;
            }
            _plinkoDirty = true;
            PlinkoStatusLine = msg;
            StatusMessage = "🟡 PLINKO — " + msg;
            DebugLog("[Plinko] " + msg);
            RefreshPlinkoLive();
        }

        // A gift configured to open the game, sent while it is not running. The game takes the
        // sender's name; a start gift sent DURING a game does not start anything.
        private bool TryStartPlinkoFromGift(string username, int giftId, string giftName, string giftHash)
        {
            var game = Plinko.Game;
            // Returns false, leaving the gift its normal handling, unless Plinko is on, allowed,
            // timed and has a start gift.
            if (_plinkoRunner == null || !Plinko.Enabled || !CanPlinko || !game.IsTimed || !game.HasStartGift)
                return false;

            var phase = _plinkoRunner.Phase;
            // During Betting or Dropping the start gift is not consumed here, and the caller
            // handles it as a normal gift.
            if (phase == PlinkoGamePhase.Betting || phase == PlinkoGamePhase.Dropping) return false;

            if (!GiftMatchesConfig(game.StartGiftId, game.StartGiftName, giftId, giftName, giftHash))
                return false;

            var (started, msg) = _plinkoRunner.StartGame(username);
            DebugLog(started
                ? $"[Plinko] {username} sent the start gift '{giftName}': {msg}"
                : $"[Plinko] {username} sent the start gift '{giftName}', but no game started: {msg} The gift keeps its normal handling.");
            // False here also hands the gift back to normal handling, as the log line says.
            if (!started) return false;

            // The UI-bound updates are queued to the dispatcher, while the runner call above has
            // already run on the caller's thread.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateOverlayServer();
                WritePlinkoHtml();
                _plinkoDirty = true;
                PlinkoStatusLine = username + " started a game with " + giftName + ". " + msg;
                StatusMessage = "🟡 PLINKO — " + PlinkoStatusLine;
                RefreshPlinkoLive();
            }));
            // True only after a game has started, which tells the caller the gift was used to open
            // it.
            return true;
        }

        public GiftCatalogItem SelectedPlinkoStartGift
        {
            get => _selectedPlinkoStartGift;
            set
            {
                // SetField returns false on an unchanged selection. A null selection is stored but
                // does not clear the configured start gift.
                if (!SetField(ref _selectedPlinkoStartGift, value) || value == null) return;
                Plinko.Game.StartGiftId = value.GiftId;
                Plinko.Game.StartGiftName = value.Name;
                OnPropertyChanged(nameof(PlinkoStartGiftText));
                OnPlinkoEdited();
            }
        }

        public string PlinkoStartGiftText => Plinko.Game.HasStartGift
            ? Plinko.Game.StartGiftName + " starts a game when none is running. It also counts as that player's first gift."
            : "None. Only the Start button and the hotkey start a game.";

        private void ClearPlinkoStartGift()
        {
            Plinko.Game.StartGiftId = 0;
            Plinko.Game.StartGiftName = string.Empty;
            // Writes the backing field directly and raises the change itself, so the selector
            // shows nothing.
            _selectedPlinkoStartGift = null;
            OnPropertyChanged(nameof(SelectedPlinkoStartGift));
            OnPropertyChanged(nameof(PlinkoStartGiftText));
            OnPlinkoEdited();
        }

        private void StopPlinkoGame()
        {
            if (_plinkoRunner == null) return;
            // The started flag from StopGame is ignored and only its message is shown, so stopping
            // never sets the timed notice.
            var (_, msg) = _plinkoRunner.StopGame();
            _plinkoDirty = true;
            PlinkoStatusLine = msg;
            StatusMessage = "🟡 PLINKO — " + msg;
            DebugLog("[Plinko] " + msg);
            RefreshPlinkoLive();
        }

        public string PlinkoGameTitle
        {
            get => _plinkoGameTitle;
            private set => SetField(ref _plinkoGameTitle, value);
        }

        public string PlinkoGameSub
        {
            get => _plinkoGameSub;
            private set => SetField(ref _plinkoGameSub, value);
        }

        public string PlinkoGameClock
        {
            get => _plinkoGameClock;
            private set => SetField(ref _plinkoGameClock, value);
        }

        public double PlinkoGameFraction
        {
            get => _plinkoGameFraction;
            private set => SetField(ref _plinkoGameFraction, value);
        }

        public bool PlinkoGameRunning
        {
            get => _plinkoGameRunning;
            // PlinkoGameIdle is computed from the same field, so it is raised whenever the running
            // flag actually changes.
            private set { if (SetField(ref _plinkoGameRunning, value)) OnPropertyChanged(nameof(PlinkoGameIdle)); }
        }

        public bool PlinkoGameIdle => !_plinkoGameRunning;

        public string PlinkoDashboardText
        {
            get => _plinkoDashboardText;
            private set => SetField(ref _plinkoDashboardText, value);
        }

        /// <summary>
        /// Depends on Enabled and the tier, so the PlinkoEnabled setter and RaisePlinkoSettings
        /// raise it by hand.
        /// </summary>
        public bool PlinkoShowDashboardCard => CanPlinko && Plinko.Enabled;

        public string PlinkoBoardOddsText
        {
            get => _plinkoBoardOddsText;
            private set => SetField(ref _plinkoBoardOddsText, value);
        }

        // ---- Plinko cancel hotkey ----

        public string PlinkoCancelHotkey
        {
            get => Plinko.CancelHotkey;
            set
            {
                if (Plinko.CancelHotkey == (value?.Trim() ?? "")) return;
                Plinko.CancelHotkey = value ?? "";
                OnPropertyChanged();
                SaveSettingsDebounced();
            }
        }

        public string PlinkoHotkeyStatus
        {
            get => _plinkoHotkeyStatus;
            private set => SetField(ref _plinkoHotkeyStatus, value);
        }

        public void ReportPlinkoHotkeyRegistration(bool ok, string combo, bool samePanic, bool announce = false)
        {
            // The panic combo is checked before ok, so a combo that is already the panic hotkey
            // never reports success.
            if (samePanic)
            {
                PlinkoHotkeyStatus = combo + " is the panic hotkey, which already cancels Plinko. Pick a different combo.";
                return;
            }

            if (ok)
            {
                PlinkoHotkeyStatus = combo + " cancels Plinko from anywhere (the panic hotkey does too).";
                DebugLog("[Plinko] Cancel hotkey registered: " + combo);
                // The status bar line only appears when the caller asks for it, while the page
                // status is always set.
                if (announce) StatusMessage = "Plinko cancel hotkey set to " + combo + ".";
            }
            else
            {
                PlinkoHotkeyStatus = combo + " could not be registered: another app may already use it. Use the Cancel all button or the panic hotkey.";
                // Failure both sets the page status and raises an error dialog, since without this
                // hotkey only the button and the panic hotkey can cancel.
                ShowError("Plinko cancel hotkey '" + combo + "' could not be registered — another app may already use it. " +
                    "Choose a different combo on the Plinko page, or use the Cancel all button / the panic hotkey.");
            }
        }

        public string PlinkoSummaryText
        {
            get => _plinkoSummaryText;
            private set => SetField(ref _plinkoSummaryText, value);
        }

        public string PlinkoCapsText
        {
            get => _plinkoCapsText;
            private set => SetField(ref _plinkoCapsText, value);
        }

        public string PlinkoWarningText
        {
            get => _plinkoWarningText;
            private set => SetField(ref _plinkoWarningText, value);
        }

        public string PlinkoJackpotNote
        {
            get => _plinkoJackpotNote;
            private set => SetField(ref _plinkoJackpotNote, value);
        }

        public string PlinkoJackpotSession
        {
            get => _plinkoJackpotSession;
            private set => SetField(ref _plinkoJackpotSession, value);
        }

        public string PlinkoRoundTitle
        {
            get => _plinkoRoundTitle;
            private set => SetField(ref _plinkoRoundTitle, value);
        }

        public string PlinkoRoundSub
        {
            get => _plinkoRoundSub;
            private set => SetField(ref _plinkoRoundSub, value);
        }

        public double PlinkoRoundFraction
        {
            get => _plinkoRoundFraction;
            private set => SetField(ref _plinkoRoundFraction, value);
        }

        public string PlinkoLaneText
        {
            get => _plinkoLaneText;
            private set => SetField(ref _plinkoLaneText, value);
        }

        public string PlinkoStatusLine
        {
            get => _plinkoStatusLine;
            private set => SetField(ref _plinkoStatusLine, value);
        }

        public string PlinkoOverlayReadText
        {
            get => _plinkoOverlayReadText;
            private set => SetField(ref _plinkoOverlayReadText, value);
        }

        public string PlinkoJackpotPrizeNote
        {
            get => _plinkoJackpotPrizeNote;
            private set => SetField(ref _plinkoJackpotPrizeNote, value);
        }

        /// <summary>
        /// The overlay address as published with the base URL, carrying the local server port as a
        /// query value.
        /// </summary>
        public string PlinkoOverlayUrl => $"{AppConfig.OverlayBaseUrl}/plinko.html?port={OverlayServerPort}";

        /// <summary>
        /// The loopback address of the same page, used by OpenPlinkoOverlayCommand.
        /// </summary>
        public string PlinkoOverlayLocalUrl => $"http://127.0.0.1:{OverlayServerPort}/plinko.html";

        private void InitializePlinko()
        {
            ShowPlinkoCommand = new RelayCommand(() => NavigateGated(AppPage.Plinko, CanPlinko, "Plinko"));
            TestPlinkoDropCommand = new RelayCommand<string>(slot => TestPlinkoDrop(slot));
            TestPlinkoGiftCommand = new RelayCommand<string>(kind => TestPlinkoGift(kind));
            PreviewPlinkoJackpotCommand = new RelayCommand(PreviewPlinkoJackpot);
            CancelAllPlinkoCommand = new RelayCommand(() => CancelAllPlinko("Cancelled by the streamer"));
            ResetPlinkoPresetCommand = new RelayCommand(ResetPlinkoPreset);
            // Null-conditional, so before the runner exists the button does nothing.
            ResetPlinkoStatsCommand = new RelayCommand(() => _plinkoRunner?.ResetSession());
            AddPlinkoGiftCommand = new RelayCommand(AddPlinkoGift);
            ClearPlinkoStartGiftCommand = new RelayCommand(ClearPlinkoStartGift);
            RemovePlinkoGiftCommand = new RelayCommand<PlinkoGiftRef>(g =>
            {
                // Removes from both the config list and the display list, which are separate
                // collections kept in step.
                Plinko.Triggers.Gifts.Remove(g);
                PlinkoTriggerGifts.Remove(g);
                OnPlinkoEdited();
            });
            BrowsePlinkoSlotSoundCommand = new RelayCommand<PlinkoSlotRow>(r =>
            {
                var picked = BrowseAudioFile();
                // A null pick, such as a cancelled dialog, keeps the current sound path.
                if (picked != null) r.SoundPath = picked;
            });
            ClearPlinkoSlotSoundCommand = new RelayCommand<PlinkoSlotRow>(r => r.SoundPath = string.Empty);
            StartPlinkoGameCommand = new RelayCommand(StartPlinkoGame);
            StopPlinkoGameCommand = new RelayCommand(StopPlinkoGame);
            TogglePlinkoGameCommand = new RelayCommand(TogglePlinkoGame);
            TestPlinkoDropRoundCommand = new RelayCommand(TestPlinkoDropRound);
            OpenPlinkoOverlayCommand = new RelayCommand(() =>
            {
                UpdateOverlayServer();
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser. Without it, .NET Core would try to run the URL as an executable.
                try { Process.Start(new ProcessStartInfo(PlinkoOverlayLocalUrl) { UseShellExecute = true }); }
                catch (Exception ex) { ShowError("Could not open the browser: " + ex.Message); }
            });

            // XOR of the low 32 bits of the tick count with a fresh GUID hash, so two runners
            // built in the same tick still seed differently. unchecked lets the cast drop the high
            // bits.
            uint seed = unchecked((uint)Environment.TickCount64 ^ (uint)Guid.NewGuid().GetHashCode());
            _plinkoRunner = new FenroDex.Services.Plinko.PlinkoRunner(
                new FenroDex.Services.Plinko.SystemPlinkoClock(),
                new PlinkoHost(this),
                SafetyGate,
                () => Plinko,
                seed);
            // Rebuild and save on the UI thread.
            _plinkoRunner.PresetSwitched += unused => _dispatcher.BeginInvoke(new Action(() =>
            {
                // The runner may switch presets off the UI thread, so the editor rebuild and save
                // are queued to the dispatcher, which owns the bound collections.
                RebuildPlinkoEditor();
                SaveSettingsDebounced();
            }));
            _plinkoRunner.GameEvent += OnPlinkoGameEvent;
            _plinkoRunner.JackpotRecorded += OnPlinkoJackpot;
            // History is loaded after the event handlers are attached.
            LoadPlinkoHistory();

            _plinkoLoopCts = new CancellationTokenSource();
            var ct = _plinkoLoopCts.Token;
            // The loop runs on the thread pool and its task is discarded, so the token is the only
            // way to stop it.
            _ = Task.Run(() => PlinkoLoopAsync(ct));

            // The first editor build happens after the runner exists, so the odds it recomputes
            // match the config the runner reads.
            RebuildPlinkoEditor();
        }

        private void ApplyPlinkoSettings(SettingsModel settings)
        {
            // A missing Plinko section falls back to a fresh config, put through the same
            // Normalize and ApplyFixedSettings as the default field value.
            Plinko = (settings.Plinko ?? new PlinkoConfig()).Normalize().ApplyFixedSettings();
            ExposureLimits = settings.ExposureLimits ?? new ExposureLimits();
            // The whole config object is replaced, so every bound property and the editor must be
            // refreshed, not just the changed values.
            RaisePlinkoSettings();
        }

        private void RaisePlinkoSettings()
        {
            OnPropertyChanged(nameof(Plinko));
            OnPropertyChanged(nameof(PlinkoEnabled));
            OnPropertyChanged(nameof(PlinkoCancelHotkey));
            OnPropertyChanged(nameof(PlinkoTriggerEvery));
            OnPropertyChanged(nameof(PlinkoTriggerAnyGift));
            OnPropertyChanged(nameof(PlinkoTriggerChosenGifts));
            OnPropertyChanged(nameof(PlinkoModeTimed));
            OnPropertyChanged(nameof(PlinkoModeAlways));
            OnPropertyChanged(nameof(PlinkoStartHotkey));
            OnPropertyChanged(nameof(PlinkoShowDashboardCard));
            OnPropertyChanged(nameof(PlinkoAnnounceInChat));
            RebuildPlinkoEditor();
        }

        private void CollectPlinkoSettings()
        {
            // Stores references, not copies, so later edits to Plinko reach _settings without
            // another collect.
            _settings.Plinko = Plinko;
            _settings.ExposureLimits = ExposureLimits;
        }

        // Anything the streamer edits in the Plinko panel: normalise, redraw the rows if the shape
        // changed, recompute the odds, flag the settings for a save and the overlay for a push.
        public void OnPlinkoEdited()
        {
            var preset = PlinkoActivePreset;
            int slotsBefore = preset.Slots.Count;
            preset.Normalize();
            // Rebuilds only when Normalize changed the slot count or the row list no longer fits
            // the shape (Rows/2+1 rows mirrored, Rows+1 otherwise). An ordinary slot edit keeps
            // the existing row objects.
            if (preset.Slots.Count != slotsBefore || PlinkoSlotRows.Count != (preset.MirrorSlots ? preset.Rows / 2 + 1 : preset.Rows + 1))
                RebuildPlinkoEditor();
            RecomputePlinkoOdds();
            _plinkoDirty = true;
            SaveSettingsDebounced();
        }

        private void RebuildPlinkoEditor()
        {
            var preset = PlinkoActivePreset;
            preset.Normalize();

            // Gives each TensMappings entry without an Id a new GUID, formatted "N" as 32 hex
            // digits without dashes.
            foreach (var mapping in TensMappings)
                if (string.IsNullOrEmpty(mapping.Id))
                    mapping.Id = Guid.NewGuid().ToString("N");

            PlinkoSlotRows.Clear();
            // Example: Rows 8 mirrored shows 0..4, labelled "0 · 8" to "3 · 5" and then "4", since
            // 4 pairs with itself. Rows 7 mirrored shows 0..3, ending "3 · 4". Unmirrored shows
            // every slot 0..Rows.
            int shown = preset.MirrorSlots ? preset.Rows / 2 : preset.Rows;
            for (int i = 0; i <= shown; i++)
            {
                var row = new PlinkoSlotRow(preset.Slots[i], i,
                    preset.MirrorSlots && i != preset.Rows - i ? $"{i} · {preset.Rows - i}" : $"{i}");
                // Each row's Edited runs the full OnPlinkoEdited path, so a slot change
                // normalises, recomputes odds and saves.
                row.Edited += OnPlinkoEdited;
                PlinkoSlotRows.Add(row);
            }

            PlinkoTriggerGifts.Clear();
            foreach (var g in Plinko.Triggers.Gifts) PlinkoTriggerGifts.Add(g);

            OnPropertyChanged(nameof(PlinkoStartGiftText));
            OnPropertyChanged(nameof(PlinkoActivePreset));
            OnPropertyChanged(nameof(PlinkoRows));
            OnPropertyChanged(nameof(PlinkoMirror));
            OnPropertyChanged(nameof(PlinkoUseBoardOdds));
            OnPropertyChanged(nameof(PlinkoUseCustomOdds));
            OnPropertyChanged(nameof(PlinkoCustomOneIn));
            OnPropertyChanged(nameof(PlinkoTeasePercent));
            // Odds are recomputed last, once the rows reflect the normalised preset.
            RecomputePlinkoOdds();
        }

        private void ResetPlinkoPreset()
        {
            // Counts as busy while the runner reports work outstanding, or while a game is
            // betting, dropping or settling. A null runner is not busy.
            bool busy = _plinkoRunner is { IsIdle: false } || _plinkoRunner?.Phase is PlinkoGamePhase.Betting or PlinkoGamePhase.Dropping or PlinkoGamePhase.Settling;
            if (busy)
            {
                StatusMessage = "🟡 Plinko: wait until the game and its payouts are over, then reset.";
                return;
            }

            // Anything other than OK leaves the settings untouched.
            if (MessageBox.Show(
                    "Put every Plinko setting back to the recommended defaults?\n\n" +
                    "The board, jackpot prize, game timings, which gifts play and the overlay look are reset. " +
                    "Plinko on/off, your hotkeys, your start gift and your chosen gifts are kept.",
                    "FenroDex — Plinko", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            var current = Plinko;
            var fresh = new PlinkoConfig().Normalize().ApplyFixedSettings();

            // What the streamer had chosen survives a Reset: on/off, hotkeys, the start gift
            // and the chosen play gifts are carried over.
            fresh.Enabled = current.Enabled;
            fresh.StartHotkey = current.StartHotkey;
            fresh.CancelHotkey = current.CancelHotkey;
            // The same list instance moves across, so PlinkoTriggerGifts still mirrors it after
            // the rebuild.
            fresh.Triggers.Gifts = current.Triggers.Gifts;
            fresh.Game.StartGiftId = current.Game.StartGiftId;
            fresh.Game.StartGiftName = current.Game.StartGiftName;
            // Extra is carried over too, although the dialog does not mention it.
            fresh.Extra = current.Extra;

            Plinko = fresh;
            // RaisePlinkoSettings refreshes every binding over the new object, then OnPlinkoEdited
            // recomputes the odds, marks the overlay dirty and saves.
            RaisePlinkoSettings();
            OnPlinkoEdited();
            StatusMessage = "🟡 Plinko is back to the recommended settings.";
            DebugLog("[Plinko] Settings reset to the recommended defaults.");
        }

        private void AddPlinkoGift()
        {
            var gift = SelectedPlinkoCatalogGift;
            if (gift == null) { StatusMessage = "🟡 Pick a gift from the catalog first."; return; }
            // Duplicates are refused only for positive ids. A catalog gift with id 0 or less can
            // be added more than once.
            if (Plinko.Triggers.Gifts.Any(g => g.GiftId == gift.GiftId && gift.GiftId > 0)) return;
            var entry = new PlinkoGiftRef { GiftId = gift.GiftId, GiftName = gift.Name };
            Plinko.Triggers.Gifts.Add(entry);
            PlinkoTriggerGifts.Add(entry);
            OnPlinkoEdited();
        }
    }
}
