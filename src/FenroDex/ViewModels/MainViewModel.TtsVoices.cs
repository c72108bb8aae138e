using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Media.Animation;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>Plays the roulette spins one at a time, in the order they were asked for.</summary>
        private readonly JobQueue _rouletteQueue = new();

        /// <summary>
        /// Roll the dice for a viewer's timed event. The window, its per-window cap and its cooldown
        /// are checked here, under one lock, so two gifts landing in the same moment cannot both pass.
        /// A test skips those checks.
        /// </summary>
        private bool FireTimedTrigger(TimedEventConfig cfg, WindowState w, string username,
                                      out string refusal, bool isTest = false, bool skipCooldown = false)
        {
            refusal = string.Empty;
            // Wheel events are allowed through even with PiShock triggers disabled. Every other
            // kind is refused.
            if (cfg.Kind != "wheel" && DisablePiShockTriggers) { refusal = "PiShock triggers are disabled"; return false; }

            // A test neither checks nor touches the window, so it never uses up a slot or starts a
            // cooldown.
            if (!isTest)
                lock (_windowGate)
                {
                    if (!w.IsOpen)
                    {
                        refusal = "the window is closed";
                        return false;
                    }
                    // A cap of 0 or less means no cap.
                    if (cfg.MaxTriggersPerWindow > 0 && w.Triggers >= cfg.MaxTriggersPerWindow)
                    {
                        refusal = $"hit the {cfg.MaxTriggersPerWindow}-per-window cap";
                        return false;
                    }
                    // MinValue means nothing has fired in this window yet, so the first gift
                    // always passes. A cooldown of 0 or less turns the check off. skipCooldown
                    // lifts only this check, never the open-window test or the cap.
                    if (!skipCooldown && cfg.TriggerCooldownSeconds > 0 && w.LastTriggerUtc != DateTime.MinValue &&
                        (DateTime.UtcNow - w.LastTriggerUtc).TotalSeconds < cfg.TriggerCooldownSeconds)
                    {
                        refusal = $"inside the {cfg.TriggerCooldownSeconds}s cooldown";
                        return false;
                    }
                    // The slot is stamped and counted inside the lock, before any shock or spin is
                    // dispatched. The next caller therefore sees it, and the slot stays spent even
                    // if the action itself later fails or is refused.
                    w.LastTriggerUtc = DateTime.UtcNow;
                    w.Triggers++;
                }

            if (cfg.Kind == "roulette")
            {
                string who = username + " (" + cfg.DisplayName + ")";
                if (isTest)
                {
                    // Book the spin before offering it to the queue. Whichever way it goes,
                    // NoteTriggerHappySpinFinished retires it exactly once, from the continuation
                    // or on the refusal path below.
                    Interlocked.Increment(ref _triggerHappySpinsPending);
                    StartTimedEventTicker();
                    if (_rouletteQueue.TryEnqueue(() => RunRouletteSpinAsync(who, false, false, null, true), out Task spin, 0))
                    {
                        // Retire the pending count once the spin is over, however it ended.
                        _ = spin.ContinueWith(_ => NoteTriggerHappySpinFinished(), TaskScheduler.Default);
                        return true;
                    }
                    // Wheel busy — back out the booking and refuse.
                    refusal = "the roulette queue refused it";
                    NoteTriggerHappySpinFinished();
                    return false;
                }
                // Real gifts go through the backlog.
                QueueTriggerHappySpin(who);
                return true;
            }
            if (cfg.Kind == "wheel")
            {
                string who = username + " (" + cfg.DisplayName + ")";
                QueueOpenSeasonSpins(cfg, who, 1);
                return true;
            }

            // Roll once, so the dispatched action, the recent-shock record, the stats and the
            // status line all carry the same intensity.
            int intensity = cfg.RollIntensity();
            double duration = cfg.TriggerDurationSeconds;
            string action = string.IsNullOrWhiteSpace(cfg.ActionType) ? "Shock" : cfg.ActionType;
            string target = string.IsNullOrWhiteSpace(cfg.TargetDevice) ? "All" : cfg.TargetDevice;

            if (isTest)
            {
                // Count the test shock as outstanding before it is queued. The continuation
                // retires it however the action ends.
                Interlocked.Increment(ref w.ShocksPending);
                StartTimedEventTicker();
                _ = EnqueuePiShockActionAsync(action, intensity, duration, target).ContinueWith(_ =>
                {
                    // Clamp at zero so the overlay never shows a negative count.
                    if (Interlocked.Decrement(ref w.ShocksPending) < 0) Interlocked.Exchange(ref w.ShocksPending, 0);
                    UpdateTimedEventStatus();
                    WriteTimedEventState();
                }, TaskScheduler.Default);
                // Recorded when queued, not when the device confirms it.
                RecordRecentShock(username, "⏱ " + cfg.DisplayName, action, intensity, duration, true, false);
                RecordActionStat(action, intensity, duration);
                // This may run off the UI thread, so the bound property is set through the
                // dispatcher.
                _dispatcher.BeginInvoke(() => StatusMessage = $"⏱ {cfg.DisplayName} — {username}: {action} {intensity}% / {duration:0.#}s");
                return true;
            }

            // Real gift: join the queue and let it play in order.
            QueueTimedShock(cfg, w, username, action, intensity, duration, target);
            return true;
        }

        /// <summary>
        /// What the overlay scene reads: a timestamp, and each open timed-event window.
        /// </summary>
        private void WriteTimedEventState()
        {
            // Fire-and-forget on the thread pool, so a slow disk never holds up a trigger.
            // Failures are only logged.
            _ = Task.Run(() =>
            {
                try
                {
                    string folder = GetOverlayFolder();
                    Directory.CreateDirectory(folder);
                    var windows = new List<object>();
                    AddOpenWindow(OpenSeason, _openSeasonWindow);
                    AddOpenWindow(FuzzyBuzzy, _fuzzyBuzzyWindow);
                    AddOpenWindow(TriggerHappy, _triggerHappyWindow);
                    void AddOpenWindow(TimedEventConfig cfg, WindowState w)
                    {
                        // Closed windows are left out, so with nothing open the overlay gets an
                        // empty list.
                        if (!w.IsOpen) return;
                        var item = TimedEventFeed.Describe(cfg);
                        windows.Add(new
                        {
                            kind = cfg.Kind,
                            label = cfg.DisplayName,
                            feed = item.Feed,
                            scene = item.Scene,
                            wheel = item.Wheel,
                            winWedge = item.WinWedge,
                            style = string.IsNullOrWhiteSpace(cfg.OverlayStyle) ? TimedEventConfig.DefaultOverlayStyle : cfg.OverlayStyle,
                            underLimit = item.UnderLimit,
                            endsInMs = w.EndsInMs,
                            colour = cfg.Colour,
                            glow = cfg.Glow,
                            gifts = w.Triggers,
                            shocksLeft = Interlocked.CompareExchange(ref w.ShocksPending, 0, 0),
                            mode = item.Mode,
                            countdownLabel = item.CountdownLabel,
                            sceneTitle = item.Title ?? string.Empty,
                            count = item.Count,
                            guaranteed = item.Guaranteed ?? string.Empty
                        });
                    }
                    var state = new
                    {
                        updatedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        windows
                    };
                    // The overlay reads this fixed file name, so renaming it breaks the scene.
                    WriteOverlayStateAtomic(Path.Combine(folder, "timed-events-state.json"), JsonSerializer.Serialize(state));
                }
                catch (Exception ex)
                {
                    DebugLog("[TimedEvent] overlay write failed: " + ex.Message);
                }
            });
        }

        public string TimedEventOverlayUrl => $"https://overlays.example/overlays/timed-events.html?port={OverlayServerPort}";
        public string TimedEventOverlayFilePath => Path.Combine(GetOverlayFolder(), "timed-events.html");

        private string _triggerHappyStatus = string.Empty;
        /// <summary>Who each banked spin is for, in the order the gifts came in.</summary>
        private readonly ConcurrentQueue<string> _triggerHappyBacklog = new();
        private int _triggerHappySpinsPending;
        /// <summary>1 while the backlog pump runs, else 0.</summary>
        private int _triggerHappyPumpRunning;

        public bool IsTriggerHappyRunning => _triggerHappyWindow.IsOpen;
        public bool CanTriggerHappy => CanWheelSpin;
        public bool IsTriggerHappyPage => CurrentPage == AppPage.TriggerHappy;
        public string TriggerHappyStatus { get => _triggerHappyStatus; private set => SetField(ref _triggerHappyStatus, value); }
        public string TriggerHappyRuleText => TriggerHappy.DescribeRule();

        public RelayCommand StartTriggerHappyCommand { get; private set; }
        public RelayCommand StopTriggerHappyCommand { get; private set; }
        public RelayCommand TestTriggerHappyCommand { get; private set; }

        // ---- Spin backlog: gifts queue up and play back-to-back ----
        /// <summary>Spins that have been queued and not yet finished.</summary>
        public int TriggerHappySpinsPending => Volatile.Read(ref _triggerHappySpinsPending);
        /// <summary>True while the operator should still expect spins — the window is open, or a backlog is still playing.</summary>
        public bool IsTriggerHappyInEffect => _triggerHappyWindow.IsOpen || TriggerHappySpinsPending > 0;
        /// <summary>
        /// Bank a spin and start the backlog pump.
        /// </summary>
        private void QueueTriggerHappySpin(string who)
        {
            // Book the count before the name is visible in the backlog. If this came after the
            // enqueue, a running pump could take the item and retire it first. The clamp would
            // then swallow the drop and leave a stale booking behind.
            Interlocked.Increment(ref _triggerHappySpinsPending);
            _triggerHappyBacklog.Enqueue(who);
            EnsureTriggerHappyPump();
        }

        /// <summary>Start the backlog pump if it is not already running. One pump, ever — the pending count and the queue cannot be halved by two consumers.</summary>
        private void EnsureTriggerHappyPump()
        {
            // Only the caller that flips the flag from 0 to 1 starts a pump. Every other caller
            // returns and relies on that pump to drain what it banked.
            if (Interlocked.CompareExchange(ref _triggerHappyPumpRunning, 1, 0) != 0) return;
            _ = Task.Run(RunTriggerHappyPumpAsync);
        }

        /// <summary>
        /// Play the backlog one spin at a time through the roulette queue, waiting for each spin to finish.
        /// A spin the queue refuses is logged and dropped. The pump exits when the backlog is empty.
        /// </summary>
        private async Task RunTriggerHappyPumpAsync()
        {
            try
            {
                while (true)
                {
                    if (!_triggerHappyBacklog.TryDequeue(out var who))
                    {
                        // If a racing EnsureTriggerHappyPump wins the flag after this release, the
                        // compare-exchange below fails. This pump then returns and the new one
                        // drains the queue.
                        Volatile.Write(ref _triggerHappyPumpRunning, 0);
                        // Re-check after releasing the pump, so a spin banked in between is not stranded.
                        if (!_triggerHappyBacklog.IsEmpty && Interlocked.CompareExchange(ref _triggerHappyPumpRunning, 1, 0) == 0) continue;
                        return;
                    }
                    // Every item dequeued above passes through the finally below exactly once,
                    // whether it was played, refused, skipped for shutdown, dropped for disabled
                    // triggers or failed. That keeps the pending count in step with the bookings
                    // made in QueueTriggerHappySpin.
                    try
                    {
                        // During shutdown, dequeued names are thrown away unplayed, but the
                        // finally still retires each one.
                        if (_isShuttingDown) continue;
                        if (DisablePiShockTriggers)
                        {
                            // The operator switched shocking off with gifts still backlogged — play nothing at all.
                            DebugLog($"[{TriggerHappy.DisplayName}] PiShock triggers are disabled — dropping this spin and the rest of the backlog.");
                            ClearTriggerHappyBacklog("PiShock triggers are disabled");
                            // ClearTriggerHappyBacklog retires the rest of the queue. The finally
                            // retires the one already dequeued here, so neither is counted twice.
                            continue;
                        }
                        if (_rouletteQueue.TryEnqueue(() => RunRouletteSpinAsync(who, false, true, null, true), out Task spin, 0))
                        {
                            // Awaiting each spin is what makes the backlog play back-to-back, not
                            // all at once.
                            await spin.ConfigureAwait(false);
                            continue;
                        }
                        DebugLog($"[{TriggerHappy.DisplayName}] Roulette queue refused a spin for {who}.");
                        continue;
                    }
                    catch (Exception ex)
                    {
                        DebugLog($"[{TriggerHappy.DisplayName}] spin failed: {ex.Message}");
                        continue;
                    }
                    finally { NoteTriggerHappySpinFinished(); }
                }
            }
            catch (Exception ex)
            {
                // Only exceptions outside the per-spin try land here. Clearing the flag lets the
                // next banked spin start a fresh pump, and anything still in the backlog waits for
                // it.
                Volatile.Write(ref _triggerHappyPumpRunning, 0);
                DebugLog($"[{TriggerHappy.DisplayName}] spin backlog pump stopped: {ex.Message}");
            }
        }

        /// <summary>One spin left the chain for good — it ran, or it died and was thrown away — so retire its booking.</summary>
        private void NoteTriggerHappySpinFinished()
        {
            // A result below zero snaps back to 0. Reaching zero or below runs the caught-up work,
            // and the status and overlay refresh after every spin either way.
            int left = Interlocked.Decrement(ref _triggerHappySpinsPending);
            if (left < 0) Interlocked.Exchange(ref _triggerHappySpinsPending, 0);
            if (left <= 0)
            {
                DebugLog($"[{TriggerHappy.DisplayName}] backlog cleared — the roulette is caught up"
                         + (IsTriggerHappyRunning ? " (window still open)." : " and the game is over."));
                ResetTimedEventSliceHold();
                RefreshTimedEventCommands();
            }
            UpdateTimedEventStatus();
            WriteTimedEventState();
        }

        /// <summary>
        /// Take up to n spins off the backlog without playing them. Returns how many it struck;
        /// 0 means there was nothing banked.
        /// </summary>
        private int StrikeTriggerHappySpins(int n)
        {
            int struck = 0;
            while (struck < n && _triggerHappyBacklog.TryDequeue(out _)) struck++;
            if (struck == 0) return 0;

            // Retire all struck bookings in one step. For example, 5 pending with 3 struck leaves
            // 2.
            int left = Interlocked.Add(ref _triggerHappySpinsPending, -struck);
            if (left < 0) Interlocked.Exchange(ref _triggerHappySpinsPending, 0);
            if (left <= 0)
            {
                DebugLog($"[{TriggerHappy.DisplayName}] backlog cleared by a reducer gift"
                         + (IsTriggerHappyRunning ? " (window still open)." : " and the game is over."));
                ResetTimedEventSliceHold();
                RefreshTimedEventCommands();
            }
            return struck;
        }

        /// <summary>
        /// Throw away the backlog without playing it — used when the operator switches PiShock triggers off
        /// while spins are still queued. The pending count is decremented per item, not zeroed: the pump's
        /// in-flight spin retires its own one through the same path.
        /// </summary>
        /// <param name="why">A short reason for the log line (e.g. "PiShock triggers are disabled").</param>
        private void ClearTriggerHappyBacklog(string why)
        {
            int dropped = 0;
            while (_triggerHappyBacklog.TryDequeue(out _))
            {
                dropped++;
                // Decrement once per item rather than zeroing, so a spin the pump is playing keeps
                // its booking.
                if (Interlocked.Decrement(ref _triggerHappySpinsPending) < 0) Interlocked.Exchange(ref _triggerHappySpinsPending, 0);
            }
            // The log line is written only when something was actually dropped. The status and
            // overlay are refreshed either way.
            if (dropped > 0) DebugLog($"[{TriggerHappy.DisplayName}] Cleared {dropped} queued spin(s) — {why}.");
            UpdateTimedEventStatus();
            WriteTimedEventState();
        }
        // ============= TTS — Text-to-Speech, via ElevenLabs =============

        private TtsService? _tts;
        private bool _ttsEnabled;
        private bool _ttsReadEveryMessage = true;
        private bool _ttsReadHostMessages = true;
        private string _ttsPrefix = "!tts";
        private string _ttsDefaultVoiceId = string.Empty;
        private string _ttsDefaultVoiceName = string.Empty;
        private TtsVoice? _selectedDefaultVoice;
        private int _ttsVolume = 100;
        private double _ttsSpeed = 1.1;
        private int _ttsMaxCharacters = 140;
        private int _ttsCooldownSeconds = 60;
        private int _ttsGlobalCooldownSeconds = 1;
        private int _ttsMinMemberLevel;
        private bool _ttsSubscribersOnly;
        private bool _ttsModeratorsOnly;
        private bool _ttsAssignedUsersOnly;
        private bool _ttsRandomVoice;
        private bool _ttsReadUsername;
        private bool _ttsAnnounceDenials = true;
        private bool _ttsSkipLinks = true;
        private string _elevenLabsApiKey = string.Empty;
        /// <summary>The ElevenLabs plan the key belongs to, as the key check reported it ("free", ...).</summary>
        private string _elevenLabsTier = string.Empty;
        private string _ttsKeyStatus = string.Empty;
        private string _newTtsUsername = string.Empty;
        private string _ttsLibrarySearch = string.Empty;
        private DispatcherTimer? _ttsSearchTimer;
        private TtsCategoryOption _ttsSelectedCategory = TtsCategories[0];
        private TtsModelOption? _selectedTtsModel;
        /// <summary>True once the operator has picked a voice model themselves.</summary>
        private bool _ttsModelChosen;
        private bool _ttsFavouritesOnly;
        private bool _ttsBrowseFavouritesOnly;
        private bool _ttsLibraryLoading;
        private string _ttsLibraryStatus = string.Empty;
        private string _ttsTestText = string.Empty;

        /// <summary>What the voice browser lists: the loaded voices that match the search box.</summary>
        public System.Collections.ObjectModel.ObservableCollection<TtsVoice> TtsLibraryResults { get; } = new();

        /// <summary>The voices a viewer with no voice of their own can be handed at random.</summary>
        private List<TtsVoice> RandomVoicePool() => TtsVoices
            .Where(v => v.IsUsable
                        && (!TtsFavouritesOnly || v.IsFavourite)
                        && (!IsElevenLabsFreePlan || v.IsFreePlanSafe))
            .ToList();

        /// <summary>Refills the voice browser from the loaded voices, by the search text and the favourites switch.</summary>
        private void ApplyTtsVoiceFilter()
        {
            // A blank search matches every voice. Otherwise it matches a case-insensitive
            // substring of the name, labels or description.
            string search = (TtsLibrarySearch ?? string.Empty).Trim();
            var matches = TtsVoices.Where(v =>
                (!TtsBrowseFavouritesOnly || v.IsFavourite)
                && (search.Length == 0
                    || v.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || v.Labels.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || v.Description.Contains(search, StringComparison.OrdinalIgnoreCase))).ToList();
            // The collection is get-only, so it is refilled in place and bindings keep the same
            // instance.
            TtsLibraryResults.Clear();
            foreach (var voice in matches) TtsLibraryResults.Add(voice);
            OnPropertyChanged(nameof(HasTtsLibraryResults));
        }

        public bool HasTtsRecentVoices => TtsRecentVoices.Count > 0;

        public bool TtsEnabled
        {
            get => _ttsEnabled;
            set
            {
                if (!SetField(ref _ttsEnabled, value)) return;
                // The flag is stored even with no service yet.
                if (_tts != null) _tts.Enabled = value;

                if (!value)
                {
                    // Off means off — nothing still queued, and nothing still being read.
                    _tts?.ClearQueue();
                    StopTtsPlayback();
                    LogTts("Switched off — queue cleared and playback stopped.");
                }
                else if (TtsRandomVoice)
                {
                    PrimeRandomVoices();
                }
            }
        }

        /// <summary>Accept messages with no command prefix at all — every message is a message, not just the ones that ask to be read.</summary>
        public bool TtsReadEveryMessage { get => _ttsReadEveryMessage; set { if (SetField(ref _ttsReadEveryMessage, value)) OnPropertyChanged(nameof(TtsSyntaxHint)); } }
        /// <summary>Read the operator's own chat lines.</summary>
        public bool TtsReadHostMessages { get => _ttsReadHostMessages; set { if (SetField(ref _ttsReadHostMessages, value)) OnPropertyChanged(nameof(TtsAccessSummary)); } }
        public string TtsPrefix { get => _ttsPrefix; set { if (SetField(ref _ttsPrefix, value)) OnPropertyChanged(nameof(TtsSyntaxHint)); } }
        public string TtsDefaultVoiceId { get => _ttsDefaultVoiceId; set => SetField(ref _ttsDefaultVoiceId, value); }
        public string TtsDefaultVoiceName { get => _ttsDefaultVoiceName; set => SetField(ref _ttsDefaultVoiceName, value); }

        public TtsVoice SelectedDefaultVoice
        {
            get => _selectedDefaultVoice;
            // Clearing the selection to null leaves the stored default voice id and name as they
            // were.
            set { if (!SetField(ref _selectedDefaultVoice, value) || value == null) return; TtsDefaultVoiceId = value.VoiceId; TtsDefaultVoiceName = value.Name; }
        }

        /// <summary>
        /// The value is clamped before comparing, so 150 while already at 100 changes nothing and
        /// raises no notification.
        /// </summary>
        public int TtsVolume { get => _ttsVolume; set { if (SetField(ref _ttsVolume, Math.Clamp(value, 0, 100))) { if (_tts != null) _tts.Volume = _ttsVolume; } } }
        /// <summary>
        /// Speed is held to 0.7–1.2; the default of 1.1 sits inside that range.
        /// </summary>
        public double TtsSpeed { get => _ttsSpeed; set { if (SetField(ref _ttsSpeed, Math.Clamp(value, 0.7, 1.2))) { if (_tts != null) _tts.Speed = _ttsSpeed; } } }
        /// <summary>
        /// The character limit is held to 1–500.
        /// </summary>
        public int TtsMaxCharacters { get => _ttsMaxCharacters; set => SetField(ref _ttsMaxCharacters, Math.Clamp(value, 1, 500)); }
        /// <summary>
        /// Negative cooldowns are stored as 0.
        /// </summary>
        public int TtsCooldownSeconds { get => _ttsCooldownSeconds; set { if (SetField(ref _ttsCooldownSeconds, Math.Max(0, value))) { if (_tts != null) _tts.PerUserCooldownSeconds = _ttsCooldownSeconds; } } }
        public int TtsGlobalCooldownSeconds { get => _ttsGlobalCooldownSeconds; set { if (SetField(ref _ttsGlobalCooldownSeconds, Math.Max(0, value))) { if (_tts != null) _tts.GlobalCooldownSeconds = _ttsGlobalCooldownSeconds; } } }
        public int TtsMinMemberLevel { get => _ttsMinMemberLevel; set { if (SetField(ref _ttsMinMemberLevel, Math.Max(0, value))) OnPropertyChanged(nameof(TtsAccessSummary)); } }
        public bool TtsSubscribersOnly { get => _ttsSubscribersOnly; set { if (SetField(ref _ttsSubscribersOnly, value)) OnPropertyChanged(nameof(TtsAccessSummary)); } }
        public bool TtsModeratorsOnly { get => _ttsModeratorsOnly; set { if (SetField(ref _ttsModeratorsOnly, value)) OnPropertyChanged(nameof(TtsAccessSummary)); } }
        public bool TtsAssignedUsersOnly { get => _ttsAssignedUsersOnly; set { if (SetField(ref _ttsAssignedUsersOnly, value)) OnPropertyChanged(nameof(TtsAccessSummary)); } }
        public bool TtsRandomVoice
        {
            get => _ttsRandomVoice;
            set
            {
                if (!SetField(ref _ttsRandomVoice, value)) return;
                if (value) PrimeRandomVoices();
                OnPropertyChanged(nameof(TtsRandomPoolSummary));
            }
        }

        /// <summary>
        /// Starts warming a shelf of random voices in the background, when the service is up and a key is set.
        /// </summary>
        private void PrimeRandomVoices()
        {
            // Does nothing without a running service or a key.
            if (_tts == null || !HasElevenLabsKey) return;
            _tts.PrimeWarmShelf();
            LogTts("Warming a shelf of random voices in the background — the default voice covers anything that speaks in the next half-minute.");
        }

        public bool TtsReadUsername { get => _ttsReadUsername; set => SetField(ref _ttsReadUsername, value); }
        public bool TtsAnnounceDenials { get => _ttsAnnounceDenials; set => SetField(ref _ttsAnnounceDenials, value); }
        public bool TtsSkipLinks { get => _ttsSkipLinks; set => SetField(ref _ttsSkipLinks, value); }

        public string ElevenLabsApiKey
        {
            get => _elevenLabsApiKey;
            set
            {
                // The key is trimmed and null becomes empty, so a whitespace-only key counts as no
                // key.
                if (!SetField(ref _elevenLabsApiKey, value?.Trim() ?? string.Empty)) return;
                if (_tts != null) _tts.ApiKey = _elevenLabsApiKey;
                OnPropertyChanged(nameof(HasElevenLabsKey));
                ValidateElevenLabsKeyCommand.RaiseCanExecuteChanged();
                RefreshTtsVoicesCommand.RaiseCanExecuteChanged();
                LoadTtsLibraryCommand.RaiseCanExecuteChanged();
                TestTtsCommand.RaiseCanExecuteChanged();
            }
        }

        public bool HasElevenLabsKey => !string.IsNullOrWhiteSpace(ElevenLabsApiKey);
        public string TtsKeyStatus { get => _ttsKeyStatus; set => SetField(ref _ttsKeyStatus, value); }

        /// <summary>
        /// An empty or unknown tier is not "free", so the free-plan voice filter stays off until a
        /// key check reports otherwise.
        /// </summary>
        public bool IsElevenLabsFreePlan => _elevenLabsTier.Equals("free", StringComparison.OrdinalIgnoreCase);

        public RelayCommand ShowTtsCommand { get; private set; }
        public RelayCommand ValidateElevenLabsKeyCommand { get; private set; }
        public RelayCommand RefreshTtsVoicesCommand { get; private set; }
        public RelayCommand TestTtsCommand { get; private set; }
        public RelayCommand AddTtsAssignmentCommand { get; private set; }
        public RelayCommand ClearTtsLogCommand { get; private set; }
        public RelayCommand ClearTtsQueueCommand { get; private set; }
        public RelayCommand ResetTtsCooldownsCommand { get; private set; }
        public RelayCommand<TtsUserVoice> RemoveTtsAssignmentCommand { get; private set; }
        public RelayCommand<TtsUserVoice> PreviewTtsVoiceCommand { get; private set; }
        public RelayCommand LoadTtsLibraryCommand { get; private set; }
        public RelayCommand<TtsVoice> PreviewLibraryVoiceCommand { get; private set; }
        public RelayCommand<TtsVoice> ToggleTtsFavouriteCommand { get; private set; }
        public RelayCommand ClearTtsRecentCommand { get; private set; }
        public RelayCommand<TtsVoice> ToggleTtsExcludedCommand { get; private set; }

        public bool IsTtsPage => CurrentPage == AppPage.Tts;

        /// <summary>Follows <see cref="CanDev"/>.</summary>
        public bool CanTts => CanDev;

        public bool HasTtsAssignments => TtsAssignments.Count > 0;
        public bool HasTtsVoices => TtsVoices.Count > 0;

        /// <summary>What a viewer types — in every chat message, or after the command prefix, depending on the mode.</summary>
        public string TtsSyntaxHint => TtsReadEveryMessage
            ? $"Every message gets read out — nobody has to type anything. Messages starting with ! # or / are skipped, so other commands don't get read aloud. \"{TtsPrefix} hello\" still works too."
            : $"{TtsPrefix} hello everyone   ·   only messages that start with this get read out loud";

        /// <summary>Who is able to use it, stated the same way the operator set it.</summary>
        public string TtsAccessSummary
        {
            get
            {
                var gates = new List<string>();
                if (TtsAssignedUsersOnly) gates.Add("only viewers on the list below");
                if (TtsModeratorsOnly) gates.Add("moderators only");
                if (TtsSubscribersOnly) gates.Add("subscribers only");
                if (TtsMinMemberLevel > 0) gates.Add($"member level {TtsMinMemberLevel}+");
                string host = TtsReadHostMessages
                    ? " Your own messages are always read."
                    : " Your own messages go through the same gates as everyone else's — which, since TikTok gives you no member level in your own room, usually means they are skipped.";
                return gates.Count == 0
                    ? "Anyone in chat can use it." + host
                    : "Allowed: " + string.Join(", and ", gates) + ". Moderators skip the level and subscriber checks; anyone marked \"always allow\" skips all of them; blocked viewers are never read out." + host;
            }
        }

        /// <summary>The username box on the Users section.</summary>
        public string NewTtsUsername { get => _newTtsUsername; set { if (SetField(ref _newTtsUsername, value)) AddTtsAssignmentCommand.RaiseCanExecuteChanged(); } }
        public string TtsLibrarySearch { get => _ttsLibrarySearch; set { if (SetField(ref _ttsLibrarySearch, value)) ScheduleTtsVoiceFilter(); } }

        /// <summary>
        /// Wait out a short run of keystrokes, then filter once.
        /// </summary>
        private void ScheduleTtsVoiceFilter()
        {
            // A DispatcherTimer must be used on its own thread, so calls from elsewhere are
            // re-posted there.
            if (!_dispatcher.CheckAccess()) { _dispatcher.BeginInvoke(ScheduleTtsVoiceFilter); return; }
            _ttsSearchTimer ??= CreateTtsSearchTimer();
            // Restarting on each keystroke pushes the filter back by another TtsSearchDebounce, so
            // it runs once the typing pauses.
            _ttsSearchTimer.Stop();
            _ttsSearchTimer.Start();
        }

        private DispatcherTimer CreateTtsSearchTimer()
        {
            var timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = TtsSearchDebounce };
            // The timer stops itself, so one pause filters once instead of repeating every
            // interval.
            timer.Tick += (_, _) => { timer.Stop(); ApplyTtsVoiceFilter(); };
            return timer;
        }
        public TtsCategoryOption TtsSelectedCategory
        {
            get => _ttsSelectedCategory;
            // Null falls back to the first category.
            set { if (SetField(ref _ttsSelectedCategory, value ?? TtsCategories[0])) OnPropertyChanged(nameof(TtsCategoryHint)); }
        }

        public string TtsCategoryHint => TtsSelectedCategory.Description;

        /// <summary>The voice model dropdown on the TTS page.</summary>
        public TtsModelOption SelectedTtsModel
        {
            get => _selectedTtsModel;
            set
            {
                // Null is ignored, so the dropdown cannot be cleared. The model is still passed to
                // the service while settings load; only the chosen flag, log and save are skipped.
                if (value == null || !SetField(ref _selectedTtsModel, value)) return;
                OnPropertyChanged(nameof(TtsModelHint));
                if (_tts != null) _tts.ModelId = value.Id;
                // Loading saved settings is not a choice the operator made.
                if (_isApplyingSettings) return;
                _ttsModelChosen = true;
                LogTts($"Voice model set to {value.Name}.");
                SaveSettingsDebounced();
            }
        }

        public string TtsModelHint => SelectedTtsModel?.Description ?? string.Empty;

        /// <summary>When on, random voices are picked from favourites only.</summary>
        public bool TtsFavouritesOnly
        {
            get => _ttsFavouritesOnly;
            set { if (SetField(ref _ttsFavouritesOnly, value)) { OnPropertyChanged(nameof(TtsRandomAll)); OnPropertyChanged(nameof(TtsRandomPoolSummary)); } }
        }

        /// <summary>The pair the radios bind to: "All voices" is simply the flag switched off.</summary>
        public bool TtsRandomAll { get => !TtsFavouritesOnly; set { if (value) TtsFavouritesOnly = false; } }

        /// <summary>How many voices a viewer with no voice of their own can currently be handed.</summary>
        public string TtsRandomPoolSummary
        {
            get
            {
                // "No voices loaded" is kept apart from a loaded list that the filters have
                // emptied.
                if (TtsVoices.Count == 0) return "No voices loaded yet.";
                int count = RandomVoicePool().Count;
                string what = TtsFavouritesOnly ? "favourites" : "voices";
                return count == 0 ? "Nothing is in the random pool right now — star some voices, or turn a filter off." : $"Random will pick from {count:N0} {what}.";
            }
        }

        /// <summary>When on, the voice browser shows favourites only.</summary>
        public bool TtsBrowseFavouritesOnly
        {
            get => _ttsBrowseFavouritesOnly;
            set { if (SetField(ref _ttsBrowseFavouritesOnly, value)) ApplyTtsVoiceFilter(); }
        }

        /// <summary>How many voices carry the star.</summary>
        public int TtsFavouriteCount => TtsVoices.Count(v => v.IsFavourite);

        /// <summary>Disables the button while a page is loading, so rapid clicks cannot overlap.</summary>
        public bool TtsLibraryLoading
        {
            get => _ttsLibraryLoading;
            private set { if (SetField(ref _ttsLibraryLoading, value)) LoadTtsLibraryCommand.RaiseCanExecuteChanged(); }
        }

        public bool HasTtsLibraryResults => TtsLibraryResults.Count > 0;
        public string TtsLibraryStatus { get => _ttsLibraryStatus; set => SetField(ref _ttsLibraryStatus, value); }

        /// <summary>Where this session's characters went, and how much of it was overhead.</summary>
        public string TtsSpendSummary
        {
            get
            {
                // Read the service once, so the null test and every counter come from the same
                // instance.
                var tts = _tts;
                if (tts == null) return "Nothing spent yet this session.";
                long spoken = tts.CharactersSpoken, warmed = tts.CharactersWarmed;
                long discarded = tts.CharactersDiscarded, preview = tts.CharactersPreview;
                long total = spoken + warmed + discarded + preview;
                if (total == 0) return "Nothing spent yet this session.";
                long overhead = total - spoken;
                // Overhead is everything except spoken characters. For example, 900 spoken with
                // 100 warmed gives a total of 1,000 and 10% overhead. With nothing spoken, the
                // whole spend is overhead.
                double pct = spoken > 0 ? overhead * 100.0 / total : 100.0;
                var bits = new List<string> { $"{spoken:N0} read out loud" };
                if (warmed > 0) bits.Add($"{warmed:N0} warming voices");
                if (discarded > 0) bits.Add($"{discarded:N0} synthesised and binned");
                if (preview > 0) bits.Add($"{preview:N0} on Test and previews");
                return $"{total:N0} characters this session — " + string.Join(", ", bits) + $". Overhead is {pct:0.#}% of the spend.";
            }
        }

        public string TtsTestText { get => _ttsTestText; set { if (SetField(ref _ttsTestText, value)) TestTtsCommand.RaiseCanExecuteChanged(); } }

    }
}
