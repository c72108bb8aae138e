using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using FenroDex.Models;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using WpfMessageBox = System.Windows.MessageBox;
using WpfCursors = System.Windows.Input.Cursors;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;


namespace FenroDex.ViewModels;

/// <summary>
/// Timed trigger events. A gift opens a window, and while it is open every add gift fires the
/// timer's action. Open Season spins a wheel, Trigger Happy spins Russian Roulette and Fuzzy Buzzy
/// hits the device. A repeat gift can extend the window. A reducer gift can open fight-back time
/// once the window has run out.
/// </summary>
public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>The three timers. Their kind is fixed here; the saved block fills in the rest.</summary>
    public TimedEventConfig OpenSeason { get; } = new() { Kind = TimedEventConfig.KindWheelUnlock, DisplayName = "Open Season" };

    public TimedEventConfig FuzzyBuzzy { get; } = new() { Kind = TimedEventConfig.KindShockBurst, DisplayName = "Fuzzy Buzzy Special" };

    public TimedEventConfig TriggerHappy { get; } = new() { Kind = TimedEventConfig.KindRouletteUnlock, DisplayName = "Trigger Happy" };

    /// <summary>Each timer's window; read and changed under <see cref="_windowGate"/>.</summary>
    private readonly WindowState _openSeasonWindow = new();
    private readonly WindowState _fuzzyBuzzyWindow = new();
    private readonly WindowState _triggerHappyWindow = new();
    /// <summary>
    /// One lock guards all three windows, so a change to one timer briefly holds up the other two.
    /// </summary>
    private readonly object _windowGate = new();

    /// <summary>The most triggers one "add" request queues.</summary>
    private const int MaxTimedAddCount = 1000;

    public RelayCommand<TimedEventConfig> SimulateReducerGiftCommand { get; private set; }

    public RelayCommand<TimedEventConfig> SimulateAddGiftCommand { get; private set; }

    /// <summary>Wire the timer commands and attach the PropertyChanged handlers once.</summary>
    private void InitializeTimedEvents()
    {
        // Sound file editors — one Browse per timer, Clear back to none, Test Sound previews the
        // currently-assigned file at that timer's volume.
        BrowseTimedEventSoundCommand = new RelayCommand<TimedEventConfig>(cfg =>
        {
            // The command parameter comes from the binding and can be null.
            if (cfg == null) return;
            var path = BrowseAudioFile();
            if (path != null) cfg.SoundPath = path;
        });
        ClearTimedEventSoundCommand = new RelayCommand<TimedEventConfig>(cfg =>
        {
            // Cleared to an empty string, which OpenTimedWindow treats as "no sound file" because
            // it checks for blank.
            if (cfg != null) cfg.SoundPath = string.Empty;
        });
        TestTimedEventSoundCommand = new RelayCommand<TimedEventConfig>(cfg =>
        {
            if (cfg != null) PlaySoundFile(cfg.SoundPath, () => cfg.SoundVolume);
        });

        // ---------------------------------------------------------------------
        // Timer buttons, wired as commands.

        StartOpenSeasonCommand = new RelayCommand(
            () => OpenTimedWindow(OpenSeason, "You (manual)"),
            () => CanOpenSeason && OpenSeason.Enabled && !RealWindowOpen(_openSeasonWindow));
        // Stop follows the running flag, which also covers fight-back time, while Start only
        // checks for a real window. During fight-back both buttons are enabled at once.
        StopOpenSeasonCommand = new RelayCommand(
            () => CloseTimedWindow(OpenSeason, "stopped by hand"),
            () => IsOpenSeasonRunning);
        StartFuzzyBuzzyCommand = new RelayCommand(
            () => OpenTimedWindow(FuzzyBuzzy, "You (manual)"),
            () => CanFuzzyBuzzy && FuzzyBuzzy.Enabled && !RealWindowOpen(_fuzzyBuzzyWindow));
        StopFuzzyBuzzyCommand = new RelayCommand(
            () => CloseTimedWindow(FuzzyBuzzy, "stopped by hand"),
            () => IsFuzzyBuzzyRunning);
        StartTriggerHappyCommand = new RelayCommand(
            () => OpenTimedWindow(TriggerHappy, "You (manual)"),
            () => CanTriggerHappy && TriggerHappy.Enabled && !RealWindowOpen(_triggerHappyWindow));
        StopTriggerHappyCommand = new RelayCommand(
            () => CloseTimedWindow(TriggerHappy, "stopped by hand"),
            () => IsTriggerHappyRunning);
        // Test ignores the window: it fires one trigger whether or not the timer is running.
        TestOpenSeasonCommand = new RelayCommand(() => TestTimedTrigger(OpenSeason),
            () => CanOpenSeason && OpenSeason.Enabled);
        TestFuzzyBuzzyCommand = new RelayCommand(() => TestTimedTrigger(FuzzyBuzzy),
            () => CanFuzzyBuzzy && FuzzyBuzzy.Enabled);
        TestTriggerHappyCommand = new RelayCommand(() => TestTimedTrigger(TriggerHappy),
            () => CanTriggerHappy && TriggerHappy.Enabled);
        // The add count is read when the button is pressed, not when the command is built.
        AddOpenSeasonCommand = new RelayCommand(() => AddTimedTriggers(OpenSeason, OpenSeasonAddCount),
            () => CanOpenSeason && OpenSeason.Enabled);
        AddFuzzyBuzzyCommand = new RelayCommand(() => AddTimedTriggers(FuzzyBuzzy, FuzzyBuzzyAddCount),
            () => CanFuzzyBuzzy && FuzzyBuzzy.Enabled);
        AddTriggerHappyCommand = new RelayCommand(() => AddTimedTriggers(TriggerHappy, TriggerHappyAddCount),
            () => CanTriggerHappy && TriggerHappy.Enabled);
        // Gift simulators: push the configured reducer or add gift through the same path a real
        // gift takes.
        SimulateReducerGiftCommand = new RelayCommand<TimedEventConfig>(cfg => SimulateTimedGift(cfg, reducer: true));
        // These commands have no CanExecute; SimulateTimedGift does its own checks and reports why
        // it did nothing.
        SimulateAddGiftCommand = new RelayCommand<TimedEventConfig>(cfg => SimulateTimedGift(cfg, reducer: false));

        // Every property change reaches SaveSettingsDebounced, including each one made by
        // ApplyTimedEventSettings. Only a change to Enabled touches the overlay server.
        OpenSeason.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TimedEventConfig.Enabled)) UpdateOverlayServer();
            OnPropertyChanged(nameof(OpenSeasonRuleText));
            RefreshTimedEventCommands();
            SaveSettingsDebounced();
        };
        FuzzyBuzzy.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TimedEventConfig.Enabled)) UpdateOverlayServer();
            OnPropertyChanged(nameof(FuzzyBuzzyRuleText));
            RefreshTimedEventCommands();
            SaveSettingsDebounced();
        };
        TriggerHappy.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TimedEventConfig.Enabled)) UpdateOverlayServer();
            OnPropertyChanged(nameof(TriggerHappyRuleText));
            RefreshTimedEventCommands();
            SaveSettingsDebounced();
        };
    }

    /// <summary>Copies a saved timer block onto the live one, gift names and all.</summary>
    private static void ApplyTimedEventSettings(TimedEventConfig live, TimedEventConfig saved)
    {
        // With no saved block the live timer keeps its defaults.
        if (saved == null) return;
        // Kind is never copied. It stays as set on the property initialisers, so a saved block
        // can't turn one timer into another kind.
        live.Enabled = saved.Enabled;
        live.DisplayName = saved.DisplayName;
        live.OpenGiftName = saved.OpenGiftName;
        live.OpenGiftId = saved.OpenGiftId;
        live.WindowMinutes = saved.WindowMinutes;
        live.ExtendOnRepeat = saved.ExtendOnRepeat;
        live.AnnounceToChat = saved.AnnounceToChat;
        live.TriggerGiftName = saved.TriggerGiftName;
        live.TriggerGiftId = saved.TriggerGiftId;
        live.TriggerCooldownSeconds = saved.TriggerCooldownSeconds;
        live.MaxTriggersPerWindow = saved.MaxTriggersPerWindow;
        live.ReducerGiftName = saved.ReducerGiftName;
        live.ReducerGiftId = saved.ReducerGiftId;
        live.ReducerAmount = saved.ReducerAmount;
        // Only overrides when the saved block carries a value — otherwise the timer keeps its
        // current setting.
        if (saved.ReducerFightBackSeconds >= 0) live.ReducerFightBackSeconds = saved.ReducerFightBackSeconds;
        live.WheelSlot = saved.WheelSlot;
        live.ActionType = saved.ActionType;
        live.RandomIntensity = saved.RandomIntensity;
        live.MinIntensity = saved.MinIntensity;
        live.MaxIntensity = saved.MaxIntensity;
        live.FixedIntensity = saved.FixedIntensity;
        live.TriggerDurationSeconds = saved.TriggerDurationSeconds;
        live.TargetDevice = saved.TargetDevice;
        live.SoundPath = saved.SoundPath;
        live.SoundVolume = saved.SoundVolume;
        live.OverlayStyle = saved.OverlayStyle;
        live.Colour = saved.Colour;
        live.Glow = saved.Glow;
    }

    public string OpenSeasonRuleText => OpenSeason.DescribeRule();

    public string FuzzyBuzzyRuleText => FuzzyBuzzy.DescribeRule();

    /// <summary>One test trigger, fired by hand through the same path a trigger inside the window
    /// takes.</summary>
    private void TestTimedTrigger(TimedEventConfig cfg)
    {
        // A disabled or unentitled timer returns without any status line.
        if (!cfg.Enabled || !EntitledFor(cfg)) return;
        var w = WindowFor(cfg);
        DebugLog($"[{cfg.DisplayName}] TEST trigger fired by hand ({cfg.DescribeRule()})");
        // The status line below is posted whether or not the trigger was taken; a refusal only
        // shows in the debug log.
        if (!FireTimedTrigger(cfg, w, "You (test)", out var reason, true, false))
            DebugLog($"[{cfg.DisplayName}] TEST trigger ignored — {reason}.");
        // These literals must equal the TimedEventConfig kind values for the right line to show.
        // Any other kind gets the device line.
        _dispatcher.BeginInvoke(() =>
            StatusMessage = cfg.Kind switch
            {
                "wheel" => $"⏱ {cfg.DisplayName} test — spun wheel {cfg.WheelSlot}.",
                "roulette" => $"⏱ {cfg.DisplayName} test — spun Russian Roulette.",
                _ => $"⏱ {cfg.DisplayName} test — fired one hit on the device."
            });
        UpdateTimedEventStatus();
        WriteTimedEventState();
    }

    /// <summary>Add a chosen number of triggers to a timer by hand.
    ///
    /// Wheel spins are handed to the wheel, which reports how many it accepted; roulette spins and
    /// device hits go onto their own queues. Requests are capped at MaxTimedAddCount so a typo
    /// cannot stall the app while it queues them.</summary>
    private void AddTimedTriggers(TimedEventConfig cfg, int count)
    {
        if (!cfg.Enabled || !EntitledFor(cfg)) return;

        // A shock timer's unit reads "hit" in messages, and every other kind reads "spin".
        var unit = PendingUnitFor(cfg) == "shock" ? "hit" : "spin";
        // Zero and negative counts both land here.
        if (count < 1)
        {
            _dispatcher.BeginInvoke(() =>
                StatusMessage = $"⏱ {cfg.DisplayName} — type how many {unit}s to add first.");
            return;
        }
        // For example, 5000 typed becomes 1000 queued.
        var requested = Math.Min(count, MaxTimedAddCount);

        // Anything but a wheel spin goes to the PiShock device, so nothing of that kind is queued
        // while PiShock triggers are disabled.
        if (cfg.Kind != "wheel" && DisablePiShockTriggers)
        {
            _dispatcher.BeginInvoke(() =>
                StatusMessage = $"⏱ {cfg.DisplayName} — not added, PiShock triggers are disabled.");
            return;
        }

        // The wheel and roulette queues get this name; the device queue below gets plain "You
        // (added)".
        var who = $"You (added) ({cfg.DisplayName})";
        int added;

        if (cfg.Kind == "wheel")
        {
            // The wheel tells how many spins it took; the rest count as refused.
            added = QueueOpenSeasonSpins(cfg, who, requested);
        }
        else if (cfg.Kind == "roulette")
        {
            // Every roulette spin requested counts as added.
            for (var i = 0; i < requested; i++) QueueTriggerHappySpin(who);
            added = requested;
        }
        else
        {
            var w = WindowFor(cfg);
            // A blank action type falls back to Shock, and a blank target to All.
            var type = string.IsNullOrWhiteSpace(cfg.ActionType) ? "Shock" : cfg.ActionType;
            var target = string.IsNullOrWhiteSpace(cfg.TargetDevice) ? "All" : cfg.TargetDevice;
            // Each queued hit rolls its own intensity.
            for (var i = 0; i < requested; i++)
                QueueTimedShock(cfg, w, "You (added)", type, cfg.RollIntensity(), cfg.TriggerDurationSeconds, target);
            added = requested;
        }
        // Pending counts keep the ticker alive (StopTickerIfIdle checks them), so it starts even
        // with no window open.
        StartTimedEventTicker();

        // For example, 1500 asked for on a wheel that took 600 logs "600 spin(s) added by hand
        // (400 refused by the wheel) (asked for 1500, capped at 1000)."
        DebugLog($"[{cfg.DisplayName}] {added} {unit}(s) added by hand" +
                 (added < requested ? $" ({requested - added} refused by the wheel)" : "") +
                 (count > requested ? $" (asked for {count}, capped at {MaxTimedAddCount})" : "") + ".");
        var left = PendingFor(cfg);
        // Only the wheel can report zero here. The other branches count `requested`, which is at
        // least 1.
        _dispatcher.BeginInvoke(() => StatusMessage = added == 0
            ? $"⏱ {cfg.DisplayName} — none added, the wheel refused them (cooldown, queue depth or kill switch)."
            : $"⏱ {cfg.DisplayName} — added {added} {unit}(s) · {left} to go");

        UpdateTimedEventStatus();
        WriteTimedEventState();
    }

    // -------------------------------------------------------------------------
    // Gift simulators

    /// <summary>Fakes one of the configured reducer or add gift for timer <paramref name="cfg"/>,
    /// pushed through TryHandleTimedEventGift — the same path a real gift takes.</summary>
    private void SimulateTimedGift(TimedEventConfig cfg, bool reducer)
    {
        // Unlike the other entry points, this also guards against a null timer, since the command
        // parameter may be null.
        if (cfg == null || !cfg.Enabled || !EntitledFor(cfg)) return;
        var id = reducer ? cfg.ReducerGiftId : cfg.TriggerGiftId;
        var name = reducer ? cfg.ReducerGiftName : cfg.TriggerGiftName;
        var kind = reducer ? "reducer gift" : "add gift";
        // An id of 0 or less together with a blank name means no gift is picked.
        if (id <= 0 && string.IsNullOrWhiteSpace(name))
        {
            // Set directly rather than through the dispatcher, because this runs from a command on
            // the UI thread.
            StatusMessage = $"⏱ {cfg.DisplayName} — pick the {kind} first.";
            return;
        }
        // The gift name is preferred; with none, the gift shows as "Gift #id".
        var who = string.IsNullOrWhiteSpace(name) ? $"Gift #{id}" : name;
        // The fake gift goes through every timer's handlers, so another timer set to the same gift
        // reacts to it too.
        DebugLog($"[{cfg.DisplayName}] SIMULATED {kind}: one {who} from You (simulated).");
        // A handled gift publishes its own status line.
        if (TryHandleTimedEventGift(id, who, "You (simulated)", 1, null))
            return;
        StatusMessage = reducer
            ? $"⏱ {cfg.DisplayName} — simulated {who} did nothing: the game isn't running or playing out, so there's nothing to take off."
            : $"⏱ {cfg.DisplayName} — simulated {who} did nothing: the window is closed (a reducer opens fight-back time).";
    }

    /// <summary>Re-raise each timer command's CanExecuteChanged and the running flags, on the UI
    /// thread.</summary>
    private void RefreshTimedEventCommands()
    {
        void Refresh()
        {
            StartOpenSeasonCommand?.RaiseCanExecuteChanged();
            StopOpenSeasonCommand?.RaiseCanExecuteChanged();
            TestOpenSeasonCommand?.RaiseCanExecuteChanged();
            StartFuzzyBuzzyCommand?.RaiseCanExecuteChanged();
            StopFuzzyBuzzyCommand?.RaiseCanExecuteChanged();
            TestFuzzyBuzzyCommand?.RaiseCanExecuteChanged();
            StartTriggerHappyCommand?.RaiseCanExecuteChanged();
            StopTriggerHappyCommand?.RaiseCanExecuteChanged();
            TestTriggerHappyCommand?.RaiseCanExecuteChanged();
            AddOpenSeasonCommand?.RaiseCanExecuteChanged();
            AddFuzzyBuzzyCommand?.RaiseCanExecuteChanged();
            AddTriggerHappyCommand?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(IsOpenSeasonRunning));
            OnPropertyChanged(nameof(IsFuzzyBuzzyRunning));
            OnPropertyChanged(nameof(IsTriggerHappyRunning));
        }
        // Run inline when already on the UI thread; otherwise queue it there.
        if (_dispatcher.CheckAccess()) Refresh();
        else _dispatcher.BeginInvoke(Refresh);
    }

    /// <summary>A live window, i.e. not fight-back time. Fight-back time shows as running but a
    /// start button must not mistake it for an open window.</summary>
    private static bool RealWindowOpen(WindowState w) => w.IsOpen && !w.FightBack;

    /// <summary>
    /// Matched by reference, not by Kind. Any other config object falls through to Fuzzy Buzzy, and
    /// the same holds for EntitledFor and PendingFor below.
    /// </summary>
    private WindowState WindowFor(TimedEventConfig cfg) =>
        ReferenceEquals(cfg, OpenSeason) ? _openSeasonWindow
            : ReferenceEquals(cfg, TriggerHappy) ? _triggerHappyWindow
            : _fuzzyBuzzyWindow;

    private bool EntitledFor(TimedEventConfig cfg) =>
        ReferenceEquals(cfg, OpenSeason) ? CanOpenSeason
            : ReferenceEquals(cfg, TriggerHappy) ? CanTriggerHappy
            : CanFuzzyBuzzy;

    private int PendingFor(TimedEventConfig cfg) =>
        ReferenceEquals(cfg, OpenSeason) ? OpenSeasonSpinsPending
            : ReferenceEquals(cfg, TriggerHappy) ? TriggerHappySpinsPending
            : FuzzyBuzzyShocksPending;

    /// <summary>A shock timer counts shocks; every other kind counts spins.</summary>
    private static string PendingUnitFor(TimedEventConfig cfg) =>
        cfg.Kind == "shock" ? "shock" : "spin";

    /// <summary>The timed slices currently wired in, for messages that list them.</summary>
    private string TimedSliceNames =>
        CanShockBox ? ShockBox.Enabled ? $"{OpenSeason.DisplayName}, {FuzzyBuzzy.DisplayName}, {TriggerHappy.DisplayName} and Shock Box"
                                       : $"{OpenSeason.DisplayName}, {FuzzyBuzzy.DisplayName} and {TriggerHappy.DisplayName}"
                  : $"{OpenSeason.DisplayName}, {FuzzyBuzzy.DisplayName} and {TriggerHappy.DisplayName}";

    /// <summary>Re-time an open window to end with the battle, but never less than 30 seconds from
    /// now. Fight-back time and closed windows are left alone.</summary>
    private void SetTimedWindowEnd(TimedEventConfig cfg, DateTime endsUtc)
    {
        // Example: a battle ending 10 s from now gives a window ending 30 s from now. Unlike
        // OpenTimedWindow, this can pull the end in as well as push it out.
        var w = WindowFor(cfg);
        lock (_windowGate)
        {
            if (!w.IsOpen || w.FightBack) return;
            var floor = DateTime.UtcNow.AddSeconds(30);
            w.EndsUtc = endsUtc < floor ? floor : endsUtc;
        }
        DebugLog($"[{cfg.DisplayName}] Re-timed to the battle's end — {FormatRemaining(w.EndsUtc - DateTime.UtcNow)} left.");
        UpdateTimedEventStatus();
        WriteTimedEventState();
    }

    /// <summary>Open a window, or — if one is already running and its gift extends — push it out.
    /// <paramref name="length"/> overrides the configured minutes; null =
    /// <see cref="TimedEventConfig.WindowMinutes"/>.</summary>
    public void OpenTimedWindow(TimedEventConfig cfg, string username, TimeSpan? length = null)
    {
        // Rounded up to whole minutes for the messages only; the window itself uses the exact
        // length. Example: 90 s shows as 2 minutes, and 10 s as 1 minute.
        var minutes = length is { } len ? Math.Max(1, (int)Math.Ceiling(len.TotalMinutes)) : cfg.WindowMinutes;
        if (!cfg.Enabled || !EntitledFor(cfg)) return;

        var w = WindowFor(cfg);
        bool extending;
        DateTime end;
        lock (_windowGate)
        {
            // Fight-back time does not count as extending, so a gift then opens a fresh window.
            extending = w.IsOpen && !w.FightBack;
            if (extending && !cfg.ExtendOnRepeat)
            {
                DebugLog($"[{cfg.DisplayName}] Already running and 'extend' is off — {username}'s gift did not extend it.");
                return;
            }
            // An extension goes onto whatever is left; a new window starts from now.
            var from = extending ? w.EndsUtc : DateTime.UtcNow;
            // An explicit length is used unrounded.
            var span = length ?? TimeSpan.FromMinutes(cfg.WindowMinutes);
            // A closed window's EndsUtc is default, so `next` always wins for it. Example:
            // extending a window with 3 min left by 5 min gives 8 min left.
            var next = from + span;
            // A shorter gift never pulls the end in.
            w.EndsUtc = next > w.EndsUtc ? next : w.EndsUtc;
            // Fight-back time also lands here, so counts made during it start over.
            if (!extending)
            {
                w.Triggers = 0;
                w.Removed = 0;
                // A freshly opened window fires immediately — don't make the first batch of
                // triggers wait out a cooldown left over from the previous window.
                w.LastTriggerUtc = DateTime.MinValue;
            }
            // Whatever this gift just did, the window is no longer fight-back time.
            w.FightBack = false;
            // An extension also takes over OpenedBy.
            w.OpenedBy = username;
            end = w.EndsUtc;
        }
        StartTimedEventTicker();

        var remaining = end - DateTime.UtcNow;
        var what = cfg.Kind switch
        {
            "wheel" => $"{cfg.TriggerGiftName} spins wheel {cfg.WheelSlot}",
            "roulette" => $"{cfg.TriggerGiftName} spins Russian Roulette",
            _ => $"{cfg.TriggerGiftName} fires the device",
        };

        // An extension plays no sound and posts nothing to the trigger feed or chat.
        if (extending)
        {
            DebugLog($"[{cfg.DisplayName}] Extended by {username} — {FormatRemaining(remaining)} left.");
            _dispatcher.BeginInvoke(() =>
                StatusMessage = $"⏱ {cfg.DisplayName} extended by {username} — {FormatRemaining(remaining)} left.");
            RefreshTimedEventCommands();
            UpdateTimedEventStatus();
            WriteTimedEventState();
            return;
        }

        DebugLog($"[{cfg.DisplayName}] OPENED by {username} for {minutes} minute(s): {what}.");
        _dispatcher.BeginInvoke(() =>
            StatusMessage = $"⏱ {cfg.DisplayName} is OPEN for {minutes} min — {what}!");
        // The plain beep plays whether or not this timer also has a sound file assigned.
        PlayNotificationSound();
        // Then the timer's own sound, at its own volume.
        if (!string.IsNullOrWhiteSpace(cfg.SoundPath))
        {
            // A missing file is only logged; the plain beep has already played.
            if (File.Exists(cfg.SoundPath))
                PlaySoundFile(cfg.SoundPath, () => cfg.SoundVolume);
            else
                DebugLog($"[{cfg.DisplayName}] Sound file not found, nothing played: {cfg.SoundPath}");
        }
        AddTriggerFeedItem(username, $"⏱ {cfg.DisplayName} — OPEN", "no trigger", 0, 0, false);
        if (cfg.AnnounceToChat)
            AnnounceToTikTok(TikTokAnnounceKind.TimedEvent, username, null, null, 0, 0,
                $"⏱ {cfg.DisplayName} is OPEN for {minutes} minutes — {what}!");
        RefreshTimedEventCommands();
        UpdateTimedEventStatus();
        WriteTimedEventState();
    }

    /// <summary>Close a window: clear its deadline so the ticker stops driving it. The end of
    /// fight-back time is only reported; a real window's close also goes into the trigger feed
    /// and, when announcing is on, to chat.</summary>
    public void CloseTimedWindow(TimedEventConfig cfg, string why)
    {
        var w = WindowFor(cfg);
        int triggers;
        bool wasFight;
        lock (_windowGate)
        {
            // A default deadline marks the window closed. This makes repeat calls harmless, which
            // the ticker relies on when it checks every tick.
            if (w.EndsUtc == default) return; // already closed
            // Read under the lock so the count matches the window being closed.
            triggers = w.Triggers;
            wasFight = w.FightBack;
            w.EndsUtc = default;
            w.FightBack = false;
        }

        // The end of fight-back time posts nothing to the trigger feed or chat.
        if (wasFight)
        {
            DebugLog($"[{cfg.DisplayName}] Fight-back time over ({why}).");
            _dispatcher.BeginInvoke(() => StatusMessage = $"⚔ {cfg.DisplayName} — fight-back time is over.");
            RefreshTimedEventCommands();
            UpdateTimedEventStatus();
            WriteTimedEventState();
            StopTickerIfIdle();
            return;
        }

        DebugLog($"[{cfg.DisplayName}] CLOSED ({why}) after {triggers} trigger(s).");
        _dispatcher.BeginInvoke(() => StatusMessage = $"⏱ {cfg.DisplayName} is over — {triggers} trigger(s).");
        AddTriggerFeedItem(cfg.DisplayName, $"⏱ {cfg.DisplayName} — CLOSED", "no trigger", 0, 0, false);
        if (cfg.AnnounceToChat)
            AnnounceToTikTok(TikTokAnnounceKind.TimedEvent, cfg.DisplayName, null, null, 0, 0,
                $"⏱ {cfg.DisplayName} is over — {triggers} went in. Thanks all!");
        RefreshTimedEventCommands();
        UpdateTimedEventStatus();
        WriteTimedEventState();
        StopTickerIfIdle();
    }

    /// <summary>
    /// The ticker core is only ever started and stopped on the UI thread.
    /// </summary>
    private void StartTimedEventTicker()
    {
        if (_dispatcher.CheckAccess()) StartTimedEventTickerCore();
        else _dispatcher.BeginInvoke(StartTimedEventTickerCore);
    }

    /// <summary>
    /// Order matters. A deadline that still exists but no longer reads as open is closed as "time's
    /// up" only for enabled timers; a disabled timer's window is closed below as "switched off".
    /// </summary>
    private void OnTimedEventTick()
    {
        if (OpenSeason.Enabled && _openSeasonWindow.EndsUtc != default && !_openSeasonWindow.IsOpen)
            CloseTimedWindow(OpenSeason, "time's up");
        if (FuzzyBuzzy.Enabled && _fuzzyBuzzyWindow.EndsUtc != default && !_fuzzyBuzzyWindow.IsOpen)
            CloseTimedWindow(FuzzyBuzzy, "time's up");
        if (TriggerHappy.Enabled && _triggerHappyWindow.EndsUtc != default && !_triggerHappyWindow.IsOpen)
            CloseTimedWindow(TriggerHappy, "time's up");

        // Timers switched off: close their windows and drop their backlogs.
        if (!OpenSeason.Enabled && _openSeasonWindow.EndsUtc != default)
            CloseTimedWindow(OpenSeason, "switched off");
        if (!FuzzyBuzzy.Enabled && _fuzzyBuzzyWindow.EndsUtc != default)
            CloseTimedWindow(FuzzyBuzzy, "switched off");
        // Only the Fuzzy Buzzy and Trigger Happy backlogs are dropped here. Open Season's pending
        // spins are left as they are.
        if (!FuzzyBuzzy.Enabled && FuzzyBuzzyShocksPending > 0)
            ClearTimedShockBacklog("Fuzzy Buzzy Special was switched off");
        if (!TriggerHappy.Enabled && _triggerHappyWindow.EndsUtc != default)
            CloseTimedWindow(TriggerHappy, "switched off");
        if (!TriggerHappy.Enabled && TriggerHappySpinsPending > 0)
            ClearTriggerHappyBacklog("Trigger Happy was switched off");

        UpdateTimedEventStatus();
        WriteTimedEventState();
        StopTickerIfIdle();
    }

    /// <summary>Stop the ticker once every window is closed and nothing is pending.</summary>
    private void StopTickerIfIdle()
    {
        // Any deadline still set, fight-back time included, keeps the ticker running.
        if (_openSeasonWindow.EndsUtc != default || _fuzzyBuzzyWindow.EndsUtc != default ||
            _triggerHappyWindow.EndsUtc != default) return;
        if (OpenSeasonSpinsPending > 0 || FuzzyBuzzyShocksPending > 0 || TriggerHappySpinsPending > 0) return;
        if (_dispatcher.CheckAccess()) StopTimedEventTickerCore();
        else _dispatcher.BeginInvoke(StopTimedEventTickerCore);
    }

    /// <summary>Refresh the countdowns on the UI thread.</summary>
    private void UpdateTimedEventStatus()
    {
        // The text is built on the calling thread; only the assignments go to the UI thread.
        var os = DescribeTimedWindow(OpenSeason, _openSeasonWindow);
        var fb = DescribeTimedWindow(FuzzyBuzzy, _fuzzyBuzzyWindow);
        var th = DescribeTimedWindow(TriggerHappy, _triggerHappyWindow);
        if (_dispatcher.CheckAccess())
        {
            OpenSeasonStatus = os;
            FuzzyBuzzyStatus = fb;
            TriggerHappyStatus = th;
            return;
        }
        _dispatcher.BeginInvoke(() =>
        {
            OpenSeasonStatus = os;
            FuzzyBuzzyStatus = fb;
            TriggerHappyStatus = th;
        });
    }

    /// <summary>
    /// Examples: 75 s gives "1:15", 3725 s gives "1:02:05", and a negative span gives "0:00".
    /// </summary>
    private static string FormatRemaining(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // minutes:seconds under an hour, hours:minutes:seconds from an hour up.
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
                                 : $"{t.Minutes}:{t.Seconds:00}";
    }

    private bool TryHandleTimedEventGift(int giftId, string giftName, string username, int count, string? imageHash)
    {
        // Every handler runs, never a `||` chain: each may do its own work whether or not another
        // one took the gift.
        static bool Run(bool[] hits) { var any = false; foreach (var h in hits) any |= h; return any; }

        // Reducers come first. If any of them takes the gift, no trigger or open handler sees it.
        if (Run(new[]
        {
            TryReduceTimedEvent(OpenSeason, giftId, giftName, imageHash, count, username),
            TryReduceTimedEvent(FuzzyBuzzy, giftId, giftName, imageHash, count, username),
            TryReduceTimedEvent(TriggerHappy, giftId, giftName, imageHash, count, username),
        }))
            return true;

        // Array elements are evaluated in order, so every timer's trigger handler runs before any
        // open handler in this call opens or extends a window.
        return Run(new[]
        {
            TryFireTimedTriggerGift(OpenSeason, giftId, giftName, imageHash, count, username),
            TryFireTimedTriggerGift(FuzzyBuzzy, giftId, giftName, imageHash, count, username),
            TryFireTimedTriggerGift(TriggerHappy, giftId, giftName, imageHash, count, username),
            TryOpenTimedWindowForGift(OpenSeason, giftId, giftName, imageHash, username),
            TryOpenTimedWindowForGift(FuzzyBuzzy, giftId, giftName, imageHash, username),
            TryOpenTimedWindowForGift(TriggerHappy, giftId, giftName, imageHash, username),
        });
    }

    /// <summary>After a reducer gift, give chat at least ReducerFightBackSeconds more to fight
    /// back. With no live window this opens fight-back time, during which the add gift adds
    /// triggers again.</summary>
    private void GiveFightBackTime(TimedEventConfig cfg, WindowState w, string username)
    {
        var secs = cfg.ReducerFightBackSeconds;
        // A fight-back length of zero or less turns fight-back off.
        if (secs <= 0) return;
        var floor = DateTime.UtcNow + TimeSpan.FromSeconds(secs);
        bool newlyFighting;
        lock (_windowGate)
        {
            var wasOpen = w.IsOpen;
            // A window already ending at or after the floor is left alone, with no message.
            if (w.EndsUtc >= floor) return;
            // Lengthening fight-back time that is already running counts as new too, so each
            // reducer during it announces again.
            newlyFighting = !wasOpen || w.FightBack;
            // Triggers and Removed are not reset, so fight-back keeps the counts of the window
            // before it.
            if (!wasOpen)
            {
                // No live window: this opens fight-back time, and its first trigger waits out no
                // cooldown.
                w.FightBack = true;
                w.LastTriggerUtc = DateTime.MinValue;
            }
            // A live window is only pushed out to the floor. Example: 20 s left with 60 s of
            // fight-back gives 60 s from now.
            w.EndsUtc = floor;
        }
        StartTimedEventTicker();
        var unit = PendingUnitFor(cfg) == "shock" ? "hits" : "spins";
        var gift = string.IsNullOrWhiteSpace(cfg.TriggerGiftName) ? "the add gift" : cfg.TriggerGiftName;
        DebugLog(newlyFighting
            ? $"[{cfg.DisplayName}] FIGHT BACK after {username}'s reducer — {gift} adds {unit} again for {secs}s."
            : $"[{cfg.DisplayName}] {username}'s reducer — the window now runs at least {secs}s more so chat can fight back.");
        if (newlyFighting)
        {
            _dispatcher.BeginInvoke(() =>
                StatusMessage = $"⚔ {cfg.DisplayName} — FIGHT BACK! {gift} adds {unit} again for {secs}s.");
            AddTriggerFeedItem(cfg.DisplayName, $"⚔ {cfg.DisplayName} — fight back {secs}s", "no trigger", 0, 0, false);
        }
        RefreshTimedEventCommands();
    }
}
