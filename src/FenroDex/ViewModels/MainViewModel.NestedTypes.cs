/*
 * Runs the once-a-second timed-event ticker, builds overlay status entries for timed-event
 * windows, and declares the nested data types the view model uses. It also adapts the view model
 * to the Plinko engine through IPlinkoHost. The ticker is created on first start, bound to the
 * view model's dispatcher, and only restarted after that, so each tick calls OnTimedEventTick.
 * QueueTimedEventStatus appends one anonymous object per open or draining window to
 * GameState.windows. PlinkoHost reads view-model settings and plan flags for the engine and
 * forwards its round, landing and jackpot events back into view-model methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.Plinko;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // Ticks once a second while a timed-event window is open or its backlog drains.
    private DispatcherTimer? _timedEventTicker;

    /// <summary>
    /// Creates the timer on the first call only; later calls restart the same instance, so the Tick
    /// handler is attached once and never stacked.
    /// </summary>
    private void StartTimedEventTickerCore()
    {
        if (_timedEventTicker is not null)
        {
            _timedEventTicker.Start();
            return;
        }

        // Bound to _dispatcher, so Tick runs on that dispatcher's thread and OnTimedEventTick can
        // touch UI-bound state directly.
        _timedEventTicker = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timedEventTicker.Tick += (_, _) => OnTimedEventTick();
        _timedEventTicker.Start();
    }

    /// <summary>
    /// Stops without discarding the timer, so the next start reuses it through the early-return
    /// path.
    /// </summary>
    private void StopTimedEventTickerCore()
    {
        _timedEventTicker?.Stop();
    }

    /// <summary>
    /// Adds nothing for a closed window with an empty backlog. A closed window with pending items
    /// is "draining": for example, a window that ended with 3 pending produces state "draining",
    /// secondsLeft 0 and countdown "3".
    /// </summary>
    private void QueueTimedEventStatus(TimedEventConfig cfg, WindowState w, ref GameState gs)
    {
        var pendingUnit = PendingUnitFor(cfg);
        var backlog = PendingFor(cfg);
        var draining = !w.IsOpen && backlog > 0;
        if (!w.IsOpen && !draining) return;

        // Goes negative once the window has ended; secondsLeft clamps it at 0 and draining entries
        // ignore it.
        var left = w.EndsUtc - DateTime.UtcNow;
        // Fight-back only counts while the window is still open, so a draining window never shows
        // the fight-back line.
        var fightBack = w.IsOpen && w.FightBack;
        // A blank trigger gift name falls back to the generic wording.
        var giftHint = string.IsNullOrWhiteSpace(cfg.TriggerGiftName) ? "the gift" : cfg.TriggerGiftName;
        // Draining takes priority over fight-back, which takes priority over the rule text. A
        // "shock" unit is worded as "hits", and any other unit as "spins".
        var subline = draining ? "Playing out the " + pendingUnit + "s you sent"
            : fightBack ? "\u2694\uFE0F FIGHT BACK! Send " + giftHint + " to add " + (pendingUnit == "shock" ? "hits" : "spins") + " back"
            : cfg.DescribeRule();

        // The overlay reads these property names, so renaming a member changes what it receives.
        // Colour is fixed per kind: wheel and roulette have their own colours, and every other
        // kind shares one.
        gs.windows.Add(new
        {
            name = cfg.DisplayName,
            kind = cfg.Kind,
            gift = cfg.TriggerGiftName,
            subline,
            state = draining ? "draining" : fightBack ? "fightback" : "open",
            pending = backlog,
            pendingUnit,
            secondsLeft = draining ? 0 : (int)Math.Max(0, left.TotalSeconds),
            countdown = draining ? backlog.ToString() : FormatRemaining(left),
            triggers = w.Triggers,
            removed = w.Removed,
            openedBy = w.OpenedBy,
            color = cfg.Kind switch { "wheel" => "#22d3ee", "roulette" => "#f97316", _ => "#f472b6" }
        });
    }

    /// <summary>
    /// Any exception from Stop is swallowed so FinishTtsClip still runs and clip state is cleared.
    /// </summary>
    private void StopTtsPlayerOnUi()
    {
        try { _ttsPlayer?.Stop(); } catch { }
        FinishTtsClip();
    }

    /// <summary>
    /// LastUse starts at DateTime.MinValue, which reads as never used.
    /// </summary>
    private sealed class BattlePass
    {
        public required string UserId { get; init; }
        public required string Name { get; init; }
        public required DateTime ExpiresUtc { get; init; }
        public required bool ToPartner { get; init; }
        public DateTime LastUse { get; set; } = DateTime.MinValue;
    }
    /// <summary>
    /// ToString returns Name so bound lists and combo boxes display the name rather than the record
    /// text.
    /// </summary>
    public sealed record BattleWheelChoice(string Id, string Name)
    {
        public override string ToString() => Name;
    }

    private sealed class GiftCatalogCacheEntry
    {
        public int GiftId { get; set; }
        public int DiamondCost { get; set; }
        public string? Name { get; set; }
        public string? GiftName { get; set; }
        public string? Category { get; set; }
        public string? ImageUrl { get; set; }
        public string? ImageHash { get; set; }
    }

    /// <summary>
    /// Per-shocker capabilities, limits and pause state, with hub and shocker ids identifying the
    /// device.
    /// </summary>
    private sealed class PiShockApiShocker
    {
        public int HubId { get; set; }
        public int ShockerId { get; set; }
        public string? Name { get; set; }
        public bool IsV3 { get; set; }
        public bool CanBeep { get; set; }
        public bool CanVibrate { get; set; }
        public bool CanShock { get; set; }
        public bool CanPause { get; set; }
        public int MaxDuration { get; set; }
        public int MaxIntensity { get; set; }
        public bool Paused { get; set; }
    }

    /// <summary>
    /// A device groups its shockers under one client id; the list starts empty rather than null.
    /// </summary>
    private sealed class LegacyPiShockDevice
    {
        public int ClientId { get; set; }
        public string? Name { get; set; }
        public List<LegacyPiShockShocker> Shockers { get; set; } = new();
    }

    private sealed class LegacyPiShockShocker
    {
        public int ShockerId { get; set; }
        public string? Name { get; set; }
        public bool IsPaused { get; set; }
    }

    /// <summary>
    /// Volume is a delegate, so the current volume is read whenever it is needed rather than fixed
    /// when playback starts.
    /// </summary>
    private sealed class PlayingSound
    {
        public required MediaPlayer Player { get; init; }
        public required Func<int> Volume { get; init; }
        public DateTime StartedUtc { get; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Defaults to tier "none", an empty last paid tier and no flags when nothing has been cached.
    /// </summary>
    private sealed class LicenseCacheSnapshot
    {
        public DateTime? GraceStartedUtc { get; set; }
        public DateTime? LastConfirmedUtc { get; set; }
        public string? Username { get; set; }
        public string? AvatarUrl { get; set; }
        public string EffectiveTier { get; set; } = "none";
        public string LastPaidTier { get; set; } = "";
        public string[] Flags { get; set; } = Array.Empty<string>();
    }

    private sealed class FishingPayout
    {
        public FenroDex.Services.Fishing.FishCatch Catch { get; init; }
        public long QueuedAt { get; init; }
        public int Gen { get; init; }
        public bool Dry { get; init; }
    }
    private sealed record GoFishingBest(string Key, string Name, double Kg, string Viewer, FenroDex.Services.Fishing.GoFishingPrize? Prize = null);

    /// <summary>
    /// Thin adapter: every property is computed on each read from live view-model state, so the
    /// engine always sees current settings.
    /// </summary>
    private sealed class PlinkoHost : IPlinkoHost
    {
        private readonly MainViewModel _vm;
        public PlinkoHost(MainViewModel vm) => _vm = vm;

        /// <summary>
        /// Plinko treats itself as paused while triggers are disabled or the app is shutting down.
        /// </summary>
        public bool IsPaused => _vm.DisablePiShockTriggers || _vm._isShuttingDown;
        public bool IsAllowed => _vm.Plinko.Enabled && _vm.CanPlinko;
        /// <summary>
        /// Rage counts as external only when it is active and was not started by Plinko's own rage
        /// run.
        /// </summary>
        public bool ExternalRageActive => _vm._rageActive && !_vm._plinkoRageRunning;
        public bool TimedGameInEffect => _vm.IsOpenSeasonInEffect || _vm.IsFuzzyBuzzyInEffect || _vm.IsTriggerHappyInEffect;

        /// <summary>
        /// Built fresh on each read from the current maximum intensity and duration allowed.
        /// </summary>
        public PlinkoCaps Caps => new(_vm.MaxIntensityAllowed, _vm.MaxDurationAllowedSeconds);
        public ExposureLimits ExposureLimits => _vm.ExposureLimits;
        /// <summary>
        /// Returns no per-device limits for any target.
        /// </summary>
        public DeviceLimits DeviceLimitsFor(string target) => DeviceLimits.None;
        public bool IsDailyLimitReached() => _vm.IsDailyLimitReached();

        /// <summary>
        /// Timing depends on the realtime connection and profile. Realtime gives 350 ms on with a
        /// 120 ms gap for profile 3 or 220 ms otherwise; without realtime it is 900 ms on with 250
        /// ms or 400 ms. For example, profile 2 offline gives OnMs 900 and OffMs 400.
        /// </summary>
        public PlinkoRageSpec RageSpec(int profile)
        {
            var realtime = _vm.PiShockRealtimeConnected;
            var rage3 = profile == 3;
            var intervalMs = realtime ? 350 : 900;
            var gapMs = realtime ? (rage3 ? 120 : 220) : (rage3 ? 250 : 400);
            // Profiles 2 and 3 use their own configs; any other number falls through to the Rage
            // Mode 1 settings and is reported as profile 1. Peak is clamped to 1–100 and duration
            // to 1–600 seconds, with null action, pattern or target replaced by defaults.
            if (profile == 2 || profile == 3)
            {
                var cfg = profile == 2 ? _vm.RageMode2Config : _vm.RageMode3Config;
                var on = cfg.Enabled && (profile == 2 ? _vm.CanRageMode2 : _vm.CanRageMode3);
                return new PlinkoRageSpec
                {
                    Profile = profile,
                    Available = on,
                    Unavailable = on ? "" : $"Rage Mode {profile} is switched off or not on this plan",
                    Peak = Math.Clamp(cfg.PeakIntensity, 1, 100),
                    DurationSeconds = Math.Clamp(cfg.DurationSeconds, 1.0, 600.0),
                    OnMs = intervalMs,
                    OffMs = gapMs,
                    Action = cfg.ActionType ?? "Shock",
                    Pattern = cfg.Pattern ?? "Sustained Max",
                    Target = cfg.TargetDevice ?? "All"
                };
            }

            // Available only when Rage Mode 1 is both switched on and allowed by the plan.
            var self = _vm.RageModeEnabled && _vm.CanRageMode;
            return new PlinkoRageSpec
            {
                Profile = 1,
                Available = self,
                Unavailable = self ? "" : "Rage Mode 1 is switched off or not on this plan",
                Peak = Math.Clamp(_vm.RageModePeakIntensity, 1, 100),
                DurationSeconds = Math.Clamp(_vm.RageModeDurationSeconds, 1.0, 600.0),
                OnMs = intervalMs,
                OffMs = gapMs,
                Action = _vm.RageModeActionType ?? "Shock",
                Pattern = _vm.RageModePattern ?? "Sustained Max",
                Target = _vm.RageModeTargetDevice ?? "All"
            };
        }

        /// <summary>
        /// Returns null when the outcome can run, otherwise a reason to show. TENS needs to be
        /// enabled, allowed and given a mapping id; unlisted kinds are always allowed.
        /// </summary>
        public string? Unavailable(PlinkoOutcome o) => o.Kind switch
        {
            PlinkoOutcomeKind.Rage => RageSpec(o.RageProfile) is { Available: false } s ? s.Unavailable : null,
            PlinkoOutcomeKind.Jumpscare => _vm.CanJumpscares ? null : "Jumpscares are not on this plan",
            PlinkoOutcomeKind.OpenSeason => _vm.OpenSeason.Enabled && _vm.CanOpenSeason ? null : "Open Season is switched off",
            PlinkoOutcomeKind.FuzzyBuzzy => _vm.FuzzyBuzzy.Enabled && _vm.CanFuzzyBuzzy ? null : "Fuzzy Buzzy is switched off",
            PlinkoOutcomeKind.TriggerHappy => _vm.TriggerHappy.Enabled && _vm.CanTriggerHappy ? null : "Trigger Happy is switched off",
            PlinkoOutcomeKind.DoubleTrouble => _vm.CanDoubleTrouble ? null : "Double Trouble is switched off",
            PlinkoOutcomeKind.SpinWheel1 => _vm.WheelSpinEnabled && _vm.CanWheelSpin ? null : "Wheel Spin is switched off",
            PlinkoOutcomeKind.SpinWheel2 => _vm.WheelIsOn(2) ? null : "Wheel 2 is switched off or deleted",
            PlinkoOutcomeKind.Tens => _vm.TensEnabled && _vm.CanTens ? string.IsNullOrEmpty(o.TensMappingId) ? "No TENS mapping picked" : null : "The TENS is switched off",
            _ => null
        };

        public void OnRoundStarted(PlinkoRound round)
        {
            // Bonus rounds are not recorded as a trigger, but the stats still count every round.
            if (!round.IsBonus)
            {
                _vm.RecordTrigger("__plinko__");
            }
            _vm._stats.RecordPlinkoRound();
            // A positive drop number gives the multi-player wording, e.g. 1 player and 3 balls
            // yields "1 player, 3 balls"; otherwise the single-drop wording, marked when it is a
            // bonus round.
            var label = round.DropNumber > 0
                ? $"🟡 PLINKO drop {round.DropNumber} — {round.Players.Count} player{(round.Players.Count == 1 ? "" : "s")}, {round.BallCount} ball{(round.BallCount == 1 ? "" : "s")}"
                : $"🟡 PLINKO — {round.BallCount} ball{(round.BallCount == 1 ? "" : "s")}{(round.IsBonus ? " (bonus round)" : "")}";
            _vm.AddTriggerFeedItem(round.Viewer, label, round.Gift, 0, 0.0, false);
            _vm.PlayNotificationSound();
        }

        public void Dispatch(PlinkoEffect effect) => _vm.DispatchPlinkoEffect(effect);

        public void OnLanded(PlinkoRound round, PlinkoBall ball, PlinkoEffect effect)
        {
            _vm.OnPlinkoLanded(round, ball, effect);
        }

        public void OnRoundFinished(PlinkoRound round)
        {
            // Dry rounds leave the saved history untouched.
            if (round.IsDry) return;
            _vm.SavePlinkoHistory();
        }

        public void OnRoundSettled(PlinkoRound round)
        {
            _vm.OnPlinkoRoundSettled(round);
        }

        public void OnJackpotReleased(PlinkoRound round, PlinkoEffect effect) => _vm.OnPlinkoJackpotReleased(round, effect);

        public void OnJackpotPaid(PlinkoRound round, PlinkoEffect effect) => _vm.OnPlinkoJackpotPaid(round, effect);

        /// <summary>
        /// Only raises a flag; whatever reads _plinkoDirty decides when to refresh.
        /// </summary>
        public void OnChanged() => _vm._plinkoDirty = true;

        /// <summary>
        /// USB and OpenShock stops are always sent; TENS stop only when connected, and its task is
        /// not awaited.
        /// </summary>
        public void StopTransports()
        {
            _vm.PiShockUsbEndAll();
            _vm.OpenShockStopAll();
            if (_vm.TensIsConnected) _vm.ManualTensStopAsync();
            _vm.DebugLog("[Plinko] Cancel all: stop sent to USB / OpenShock / TENS where connected.");
        }

        public void Log(string message) => _vm.DebugLog(message);
    }

    /// <summary>The timed-event overlay state being built: one entry per open or draining window.</summary>
    private struct GameState
    {
        /// <summary>
        /// Collects anonymous objects, so consumers only see their shape at serialization time.
        /// </summary>
        public List<object> windows;
    }

    /// <summary>
    /// Mutable per-window counters. IsOpen and EndsInMs are computed against the clock on each
    /// read, so a window closes by itself once EndsUtc passes.
    /// </summary>
    private sealed class WindowState
    {
        public DateTime EndsUtc;
        public int Triggers;
        public int ShocksPending;
        public int Removed;
        public bool FightBack;
        public bool IsOpen => EndsUtc > DateTime.UtcNow;
        /// <summary>Milliseconds until the window closes; 0 once it has.</summary>
        public long EndsInMs => Math.Max(0L, (long)(EndsUtc - DateTime.UtcNow).TotalMilliseconds);
        public string OpenedBy = string.Empty;
        /// <summary>
        /// MinValue means no trigger has been recorded yet.
        /// </summary>
        public DateTime LastTriggerUtc = DateTime.MinValue;
    }
    private readonly partial record struct PendingTimedShock(WindowState Window, string DisplayName, string Username, string Action, int Intensity, double Duration, string Target);
}
