/*
 * Holds the bindable settings for the roulette and for wheel 1, and runs wheel spins. Setters
 * clamp or default their input, and raise change notices for the values that depend on them;
 * enabling either feature refreshes the overlay server. TriggerWheel checks the PiShock switch and
 * the shared wheel cooldown, then offers spin jobs to _wheelQueue up to the queue depth. Each job,
 * RunWheelSpinAsync, picks a slice from a game-show plan or uniformly at random, and writes the
 * overlay state. It waits for the animation, then either reports a dry run or executes the slice,
 * and holds before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel
{
    // ===== Russian Roulette =====
    private bool _rouletteEnabled;
    private string _rouletteGiftName = string.Empty;
    /// <summary>
    /// 0 means no id-backed match; the name setter resets it whenever the typed name stops matching
    /// the selected catalog item.
    /// </summary>
    private int _rouletteGiftId;
    private GiftCatalogItem? _selectedRouletteGift;
    private int _rouletteChambers = 6;
    private int _rouletteBullets = 1;
    private int _rouletteShockIntensity = 60;
    private double _rouletteShockDurationSeconds = 2.0;
    private string _rouletteActionType = "Shock";
    private bool _rouletteSafeBeep = true;
    private string _rouletteTargetDevice = "All";
    /// <summary>
    /// Starts at 0, unlike the wheel's depth of 8.
    /// </summary>
    private int _rouletteQueueDepth;
    private int _rouletteCooldownSeconds = 5;
    private string _rouletteHitSoundPath = string.Empty;
    private string _rouletteMissSoundPath = string.Empty;
    private int _rouletteSoundVolume = 80;

    // ===== Wheel =====
    private bool _wheelSpinEnabled;
    private string _wheelGiftName = string.Empty;
    private int _wheelGiftId;
    private GiftCatalogItem? _selectedWheelGift;
    /// <summary>
    /// One of alltriggers, escalator or custom, matched by the three radio properties below.
    /// </summary>
    private string _wheelMode = "alltriggers";
    private int _wheelCooldownSeconds;
    /// <summary>
    /// TriggerWheel treats 0 as unlimited; the default caps a burst of spins at 8.
    /// </summary>
    private int _wheelQueueDepth = 8;
    private double _wheelShockDurationSeconds = 2.0;
    private string _wheelTargetDevice = "All";
    private bool _wheelIncludeRage = true;
    private bool _wheelIncludeJumpscares = true;
    private bool _wheelIncludeOpenSeason = true;
    private bool _wheelIncludeFuzzyBuzzy = true;
    private bool _wheelIncludeTriggerHappy = true;
    private bool _wheelIncludeDoubleTrouble = true;
    private bool _wheelIncludeShockBox;
    private bool _wheelIncludeTens;
    private bool _wheelIncludeMegaUltra;

    // Wheel 1's spins wait here and run one at a time.
    private readonly JobQueue _wheelQueue = new();

    // Id of the last state written to wheel-state.json (incremented in place).
    private long _wheelStateId;

    // Classic spin: the action fires when the overlay's wheel stops (its spin is 4.2 s).
    private const int WheelActionDelayMs = 4200;

    // Extra beat after a classic spin's action before the next queued spin.
    private const int WheelResultHoldMs = 1500;

    // Game-show spin: the result stays up a little longer before the next spin.
    private const int GameShowResultHoldMs = 2500;

    /// <summary>Wheel 1's look; the saved style is copied into it when the settings load.</summary>
    public WheelStyleConfig WheelStyle { get; } = new();

    public bool RouletteEnabled
    {
        get => _rouletteEnabled;
        // UpdateOverlayServer runs only when SetField reports a real change, so re-assigning the
        // same value does nothing.
        set { if (SetField(ref _rouletteEnabled, value)) UpdateOverlayServer(); }
    }
    public string RouletteGiftName
    {
        get => _rouletteGiftName;
        set
        {
            // Null becomes empty, so the trimmed comparison below never sees a null typed name.
            var normalized = value ?? string.Empty;
            if (SetField(ref _rouletteGiftName, normalized))
            {
                // Drop the id-backed match when the typed name no longer matches the selected item.
                if (_selectedRouletteGift == null ||
                    !string.Equals(_selectedRouletteGift.Name?.Trim(), normalized.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // Example: with "Rose" selected, typing "rose " keeps the id, because the
                    // comparison trims and ignores case; typing "Roses" sets the id to 0.
                    RouletteGiftId = 0;
                }
            }
        }
    }

    public int RouletteGiftId
    {
        get => _rouletteGiftId;
        set => SetField(ref _rouletteGiftId, value);
    }

    public GiftCatalogItem? SelectedRouletteGift
    {
        get => _selectedRouletteGift;
        set
        {
            // Clearing the selection to null leaves the typed name and the id unchanged.
            if (SetField(ref _selectedRouletteGift, value) && value != null)
            {
                RouletteGiftName = value.Name;
                // Assigned after the name, so a reset made by the name setter cannot undo the
                // catalog id.
                RouletteGiftId = value.GiftId;
            }
        }
    }

    public int RouletteChambers
    {
        get => _rouletteChambers;
        // Chambers stay within 2..100, so 1 becomes 2 and 500 becomes 100; the odds are refreshed
        // only on a real change.
        set { if (SetField(ref _rouletteChambers, Math.Clamp(value, 2, 100))) NotifyRouletteOdds(); }
    }
    public int RouletteBullets
    {
        get => _rouletteBullets;
        // Bullets have a floor of 1 but no ceiling tied to the chamber count; the odds text reads
        // them through RouletteBulletsNow.
        set { if (SetField(ref _rouletteBullets, Math.Max(1, value))) NotifyRouletteOdds(); }
    }

    public int RouletteShockIntensity
    {
        get => _rouletteShockIntensity;
        set => SetField(ref _rouletteShockIntensity, Math.Clamp(value, 1, 100));
    }
    public double RouletteShockDurationSeconds
    {
        get => _rouletteShockDurationSeconds;
        // Duration stays within 0.1..15 seconds.
        set => SetField(ref _rouletteShockDurationSeconds, Math.Clamp(value, 0.1, 15));
    }
    public string RouletteActionType
    {
        get => _rouletteActionType;
        // Null falls back to Shock.
        set => SetField(ref _rouletteActionType, value ?? "Shock");
    }

    public bool RouletteSafeBeep
    {
        get => _rouletteSafeBeep;
        set => SetField(ref _rouletteSafeBeep, value);
    }

    public string RouletteTargetDevice
    {
        get => _rouletteTargetDevice;
        set => SetField(ref _rouletteTargetDevice, value ?? "All");
    }

    public int RouletteCooldownSeconds
    {
        get => _rouletteCooldownSeconds;
        set => SetField(ref _rouletteCooldownSeconds, Math.Max(0, value));
    }
    public int RouletteQueueDepth
    {
        get => _rouletteQueueDepth;
        set => SetField(ref _rouletteQueueDepth, Math.Max(0, value));
    }

    // ---- Sound effects ----
    // The full file path is stored; the display name is just the file name. Empty path = none.
    public string RouletteHitSoundPath
    {
        get => _rouletteHitSoundPath;
        set { if (SetField(ref _rouletteHitSoundPath, value ?? string.Empty)) OnPropertyChanged(nameof(RouletteHitSoundName)); }
    }
    /// <summary>
    /// A blank or whitespace path shows "(none)"; otherwise only the file name is shown, never the
    /// directory.
    /// </summary>
    public string RouletteHitSoundName => string.IsNullOrWhiteSpace(_rouletteHitSoundPath) ? "(none)" : Path.GetFileName(_rouletteHitSoundPath);

    public string RouletteMissSoundPath
    {
        get => _rouletteMissSoundPath;
        set { if (SetField(ref _rouletteMissSoundPath, value ?? string.Empty)) OnPropertyChanged(nameof(RouletteMissSoundName)); }
    }
    public string RouletteMissSoundName => string.IsNullOrWhiteSpace(_rouletteMissSoundPath) ? "(none)" : Path.GetFileName(_rouletteMissSoundPath);

    public int RouletteSoundVolume
    {
        get => _rouletteSoundVolume;
        // Volume stays within 0..100.
        set => SetField(ref _rouletteSoundVolume, Math.Clamp(value, 0, 100));
    }

    public string RouletteOddsText
    {
        get
        {
            var chambers = Math.Clamp(RouletteChambers, 2, 100);
            var bullets = RouletteBulletsNow(chambers);
            // Example: if RouletteBulletsNow returns 1 for 6 chambers, 100.0*1/6 = 16.67, and the
            // 0.# format gives "1 in 6 — a 16.7% chance".
            return $"{bullets} in {chambers} — a {(100.0 * bullets / chambers):0.#}% chance" + (IsDoubleTroubleOn ? " (Double Trouble)" : "");
        }
    }
    /// <summary>Refresh the readout and, if the carousel is live, push new odds into the overlay.</summary>
    private void NotifyRouletteOdds()
    {
        OnPropertyChanged(nameof(RouletteOddsText));  // computed odds
        if (AnyCarouselEnabled) RefreshCarousel();
    }

    public bool WheelSpinEnabled
    {
        get => _wheelSpinEnabled;
        set { if (SetField(ref _wheelSpinEnabled, value)) UpdateOverlayServer(); }
    }

    public string WheelGiftName
    {
        get => _wheelGiftName;
        set
        {
            var normalized = value ?? string.Empty;
            if (SetField(ref _wheelGiftName, normalized))
            {
                // Drop the id-backed match when the typed name no longer matches the selected item.
                if (_selectedWheelGift == null ||
                    !string.Equals(_selectedWheelGift.Name?.Trim(), normalized.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    WheelGiftId = 0;
                }
            }
        }
    }

    public int WheelGiftId
    {
        get => _wheelGiftId;
        set => SetField(ref _wheelGiftId, value);
    }

    public GiftCatalogItem? SelectedWheelGift
    {
        get => _selectedWheelGift;
        set
        {
            if (SetField(ref _selectedWheelGift, value) && value != null)
            {
                WheelGiftName = value.Name;
                WheelGiftId = value.GiftId;
            }
        }
    }

    public string WheelMode
    {
        get => _wheelMode;
        set
        {
            // Null or blank restores alltriggers; the three radio flags are re-raised together,
            // and an unknown string makes all three read false.
            if (SetField(ref _wheelMode, string.IsNullOrWhiteSpace(value) ? "alltriggers" : value))
            {
                OnPropertyChanged(nameof(WheelModeAllTriggers));
                OnPropertyChanged(nameof(WheelModeEscalator));
                OnPropertyChanged(nameof(WheelModeCustom));
            }
        }
    }
    public bool WheelModeAllTriggers
    {
        get => _wheelMode == "alltriggers";
        // Only a true assignment switches the mode, so the false a radio group sends to the
        // deselected button cannot clear it.
        set { if (value) WheelMode = "alltriggers"; }
    }
    public bool WheelModeEscalator
    {
        get => _wheelMode == "escalator";
        set { if (value) WheelMode = "escalator"; }
    }
    public bool WheelModeCustom
    {
        get => _wheelMode == "custom";
        set { if (value) WheelMode = "custom"; }
    }

    public int WheelCooldownSeconds
    {
        get => _wheelCooldownSeconds;
        set => SetField(ref _wheelCooldownSeconds, Math.Max(0, value));
    }
    public int WheelQueueDepth
    {
        get => _wheelQueueDepth;
        set => SetField(ref _wheelQueueDepth, Math.Max(0, value));
    }
    public double WheelShockDurationSeconds
    {
        get => _wheelShockDurationSeconds;
        set => SetField(ref _wheelShockDurationSeconds, Math.Clamp(value, 0.1, 15));
    }
    public string WheelTargetDevice
    {
        get => _wheelTargetDevice;
        set => SetField(ref _wheelTargetDevice, value ?? "All");
    }

    // Which manual triggers the wheel can roll (escalator check-in)
    public bool WheelIncludeRage { get => _wheelIncludeRage; set => SetField(ref _wheelIncludeRage, value); }
    public bool WheelIncludeJumpscares { get => _wheelIncludeJumpscares; set => SetField(ref _wheelIncludeJumpscares, value); }
    public bool WheelIncludeOpenSeason { get => _wheelIncludeOpenSeason; set => SetField(ref _wheelIncludeOpenSeason, value); }
    public bool WheelIncludeFuzzyBuzzy { get => _wheelIncludeFuzzyBuzzy; set => SetField(ref _wheelIncludeFuzzyBuzzy, value); }
    public bool WheelIncludeTriggerHappy { get => _wheelIncludeTriggerHappy; set => SetField(ref _wheelIncludeTriggerHappy, value); }
    public bool WheelIncludeDoubleTrouble { get => _wheelIncludeDoubleTrouble; set => SetField(ref _wheelIncludeDoubleTrouble, value); }
    public bool WheelIncludeShockBox { get => _wheelIncludeShockBox; set => SetField(ref _wheelIncludeShockBox, value); }
    public bool WheelIncludeTens { get => _wheelIncludeTens; set => SetField(ref _wheelIncludeTens, value); }
    public bool WheelIncludeMegaUltra { get => _wheelIncludeMegaUltra; set => SetField(ref _wheelIncludeMegaUltra, value); }

    /// <summary>A short system chime for a trigger, when sound notifications are on; <paramref name="force"/> plays it anyway.</summary>
    private void PlayNotificationSound() => PlayNotificationSound(false);

    private void PlayNotificationSound(bool force)
    {
        // force bypasses the setting; a failure to play is logged instead of thrown.
        if (!EnableSoundNotifications && !force) return;
        try { System.Media.SystemSounds.Asterisk.Play(); }
        catch (Exception ex) { DebugLog("[Sound] notification failed: " + ex.Message); }
    }

    /// <summary>
    /// A gift counts when it matches the configured wheel gift by id or name, or when it is a sale
    /// gift for wheel 1's style.
    /// </summary>
    private bool IsWheelGift(int giftId, string giftName, string? giftHash = null)
        => GiftMatchesConfig(WheelGiftId, WheelGiftName, giftId, giftName, giftHash)
           || IsWheelSaleGift(WheelStyle, giftId, giftName, giftHash);

    /// <summary>
    /// Queue wheel spins for a user. Returns how many spins were queued — 0 when it can't fire (triggers disabled,
    /// on cooldown, or the queue is full).
    /// </summary>
    private int TriggerWheel(string username, int count = 1, bool dryRun = false, Action? onSpinFinished = null, Func<bool>? mayStart = null,
        bool classicOverlay = false, bool forceJackpot = false, bool bypassCooldown = false, bool chainLimited = false)
    {
        // The switch blocks real spins only; dry-run tests still go through.
        if (DisablePiShockTriggers && !dryRun)
        {
            _dispatcher.Invoke(() => StatusMessage = "Wheel blocked — PiShock triggers are disabled.");
            return 0;
        }
        // Real manual gift triggers respect the wheel cooldown, so rapid gifts don't stack spins.
        // Dry-run test spins and callers passing bypassCooldown skip it.
        if (!dryRun && !bypassCooldown)
        {
            // The cooldown check and RecordTrigger share the "__wheel__" key, so an accepted
            // trigger starts the window for every caller that does not bypass it. The trigger is
            // recorded even if the full queue then drops every spin.
            if (IsCooldownActive("__wheel__", WheelCooldownSeconds))
            {
                DebugLog($"[Wheel] On cooldown ({WheelCooldownSeconds}s) — skipping.");
                return 0;
            }
            RecordTrigger("__wheel__");
        }
        var queueDepth = WheelQueueDepth; // 0 = unlimited
        // Example: depth 8 with count 20 makes 8 attempts; a count of 0 still makes 1 attempt,
        // whether the depth is 8 or 0.
        var toEnqueue = queueDepth > 0 ? Math.Clamp(count, 1, queueDepth) : Math.Max(1, count);
        var queued = 0;
        // mayStart is evaluated when the job starts, not when it is queued, so a spin queued
        // earlier can finish as an empty completed task.
        Func<Task> enqueue = mayStart == null
            ? () => RunWheelSpinAsync(username, dryRun, classicOverlay, forceJackpot, chainLimited)
            : () => mayStart() ? RunWheelSpinAsync(username, dryRun, classicOverlay, forceJackpot, chainLimited) : Task.CompletedTask;
        for (var i = 0; i < toEnqueue; i++)
        {
            if (onSpinFinished == null)
            {
                // The depth is passed with each attempt; refused attempts are not counted, and
                // they become the dropped total below.
                if (_wheelQueue.TryEnqueue(enqueue, queueDepth))
                    queued++;
            }
            else if (_wheelQueue.TryEnqueue(enqueue, out var spinTask, queueDepth))
            {
                queued++;
                // The callback runs on the thread pool after the spin task ends, whether it
                // completed, faulted or was skipped by mayStart.
                spinTask.ContinueWith(_ => onSpinFinished(), TaskScheduler.Default);
            }
        }

        // Example: 8 attempts with 5 accepted gives 3 dropped and a queue-full message; a single
        // accepted spin posts no status here.
        var dropped = toEnqueue - queued;
        if (dropped > 0)
        {
            DebugLog($"[Wheel] Queue full ({queueDepth}) — dropped {dropped} of {toEnqueue} spin(s) for {username}.");
            _dispatcher.Invoke(() => StatusMessage = $"🎡 WHEEL — queue full, dropped {dropped} spin(s) from {username}. Raise the queue depth (or set 0 = unlimited) on the Wheel Spin page.");
        }
        else if (queued > 1)
            _dispatcher.Invoke(() => StatusMessage = $"🎡 WHEEL — {queued} spins queued ({username})…");
        return queued;
    }

    /// <summary>
    /// One wheel spin: pick a slice, fire its action(s), show it on the overlay, hold briefly, done.
    /// </summary>
    private async Task RunWheelSpinAsync(string username, bool dryRun = false, bool classicOverlay = false, bool forceJackpot = false, bool chainLimited = false)
    {
        if (DisablePiShockTriggers && !dryRun) return; // also gated at main dispatch — this catches queued spins waiting from before the toggle flipped
        // An empty slice list ends the spin before any sound, state write or delay.
        var segments = ComputeWheelSegments();
        if (segments.Count == 0)
        {
            _dispatcher.Invoke(() => StatusMessage = "🎡 WHEEL — nothing to spin (add gift mappings or custom slices).");
            return;
        }

        var holdMs = WheelResultHoldMs; // Extra beat after the action before the next queued spin
        int delayMs;
        string partNote = "";  // e.g. "❤, 1 of 3" for Fuzzy Buzzy; empty otherwise
        WheelSegment seg;
        // The game-show path is taken unless the caller forces the classic overlay; its plan
        // supplies the result, the action delay and the part note, and it uses the longer hold.
        if (WheelStyle.IsGameShow && !classicOverlay)
        {
            var plan = PlanGameShowSpin(segments, WheelStyle, WheelGiftId, forceJackpot);
            seg = plan.Result;
            delayMs = plan.ActionDelayMs;
            holdMs = GameShowResultHoldMs;
            partNote = GameShowPartNote(plan);
            PlayNotificationSound();
            // Interlocked.Increment gives each state write a fresh, rising id, even when several
            // threads write at once.
            WriteGameShowState("wheel-state.json", WheelDisplayName, username, plan, WheelStyle, Interlocked.Increment(ref _wheelStateId));
        }
        else
        {
            // Uniform pick by index: with 8 slices each index has a 1 in 8 (12.5%) chance, and a
            // slice listed twice gets double odds.
            var winnerIndex = Random.Shared.Next(segments.Count);
            seg = segments[winnerIndex];
            delayMs = WheelActionDelayMs;
            PlayNotificationSound();
            WriteWheelState(username, segments, winnerIndex);
        }

        // A blank label falls back to the slice's summary; the game-show part note, empty for
        // classic spins, is appended.
        var label = (string.IsNullOrWhiteSpace(seg.Label) ? seg.DisplaySummary : seg.Label) + partNote;

        // The action waits for the overlay's animation, and any exception from the delay is
        // ignored so the spin still continues.
        try { await Task.Delay(delayMs).ConfigureAwait(false); } catch { }   // overlay starts (spin anim or game prequel)

        if (dryRun)
        {
            AddTriggerFeedItem(username, "🎡 WHEEL (test) — " + label, "no trigger", 0, 0, false);
            _dispatcher.Invoke(() => StatusMessage = "🎡 WHEEL (test) — landed on " + label + ". Nothing was fired.");
            // Dry runs still start a sale, Double Trouble or a chained test spin, so the streamer sees what viewers will get.
            if (seg.Kind == "sale")
                StartWheelSale(WheelStyle, WheelDisplayName, username, GameShowLabel(seg));
            if (seg.Kind == "doubletrouble")
                StartDoubleTrouble(username, "a test spin");
            // A spin-wheel slice queues one dry-run spin on its target wheel, with the classic
            // overlay and jackpot forcing both off.
            if (WheelSegment.IsSpinWheel(seg.Kind))
                TriggerWheelById(seg.SpinWheelTarget, username, 1, dryRun: true, classicOverlay: false, forceJackpot: false);
            // The hold still applies, so queued test spins are spaced like real ones.
            try { await Task.Delay(holdMs).ConfigureAwait(false); } catch { }
            return;
        }

        // Real slices run with wheel 1's display name and style; chainLimited is passed through
        // unchanged.
        await ExecuteWheelSegmentAsync(seg, label, username, WheelDisplayName, WheelStyle, chainLimited).ConfigureAwait(false);
        // The hold keeps this job running a little longer after the action, so the next queued
        // spin starts later.
        try { await Task.Delay(holdMs).ConfigureAwait(false); } catch { }
    }
}
