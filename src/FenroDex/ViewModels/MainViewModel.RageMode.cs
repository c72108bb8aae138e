using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.Fishing;
using FenroDex.Services.Plinko;
using FenroDex.Services.ShockBox;
using Drawing = System.Drawing;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // The local server that hands the overlay pages and their state files to OBS / TikTok Studio.
    private readonly Services.OverlayServer.OverlayServer _overlayServer = new(GetOverlayFolder(), GetGiftImageFolder());

    // Rage Mode barrages run one after another.
    private readonly JobQueue _rageQueue = new();

    // Lookup behind IsVip, rebuilt from VipUsernames.
    private HashSet<string> _vipSet = new(StringComparer.OrdinalIgnoreCase);

    private string _newVipUsername = string.Empty;
    private bool _isRageModeActive;
    private string _rageModeBannerText = string.Empty;
    private int _rageModeCooldownSeconds = 180;
    private int _rageQueueDepth = 3;
    private bool _rageModeDisableAfterUse;
    private bool _emojiHuntEnabled;

    /// <summary>The name typed into the VIP box.</summary>
    public string NewVipUsername
    {
        get => _newVipUsername;
        // Null is stored as an empty string.
        set => SetField(ref _newVipUsername, value ?? string.Empty);
    }

    /// <summary>True while a Rage Mode barrage runs (shows the RAGE banner).</summary>
    public bool IsRageModeActive
    {
        get => _isRageModeActive;
        set => SetField(ref _isRageModeActive, value);
    }

    public string RageModeBannerText
    {
        get => _rageModeBannerText;
        set => SetField(ref _rageModeBannerText, value ?? string.Empty);
    }

    public int RageModeCooldownSeconds
    {
        get => _rageModeCooldownSeconds;
        // Negative values are stored as 0.
        set => SetField(ref _rageModeCooldownSeconds, Math.Max(0, value));
    }

    /// <summary>How many Rage Mode barrages may wait in the queue.</summary>
    public int RageQueueDepth
    {
        get => _rageQueueDepth;
        // This is kept at 1 or more because it is the upper bound of Math.Clamp in
        // TriggerRageMode, which throws when max < min.
        set => SetField(ref _rageQueueDepth, Math.Max(1, value));
    }

    /// <summary>One-shot: Rage Mode switches itself off once it has fired.</summary>
    public bool RageModeDisableAfterUse
    {
        get => _rageModeDisableAfterUse;
        set => SetField(ref _rageModeDisableAfterUse, value);
    }

    public bool EmojiHuntEnabled
    {
        get => _emojiHuntEnabled;
        // The overlay server is only updated when the value actually changed.
        set { if (SetField(ref _emojiHuntEnabled, value)) UpdateOverlayServer(); }
    }

    /// <summary>Starts or stops the local overlay server and writes a page per enabled
    /// overlay.</summary>
    private void UpdateOverlayServer()
    {
        // Overlays also count as wanted while a game is still running after it was disabled, so
        // its page keeps being served until the game ends.
        var wantWheel = WheelSpinEnabled || _extraWheelSnapshot.Any(w => w.Config.Enabled);
        var wantTimed = OpenSeason.Enabled || FuzzyBuzzy.Enabled || TriggerHappy.Enabled;
        var wantPlinko = Plinko.Enabled || (_plinkoRunner is not null && !_plinkoRunner.IsIdle);
        var wantFishing = CanFishing && (Fishing.Enabled || (_fishing is not null && _fishing.IsRunning));
        var wantShockBox = CanShockBox && (ShockBox.Enabled || (_shockBox is not null && _shockBox.IsRunning));
        // Plain browser overlays (need Pro): recent-shocks, roulette popup, jumpscare,
        // Battle Twist, word / hangman / emoji-hunt.
        if (CanProFeatures && (EnableRecentShocksOverlay || RouletteEnabled
            || EnableJumpscareBannerOverlay || EnableJumpscareClipOverlay
            || (CanWheelSpin && wantWheel)
            || (CanWordGame && WordGameEnabled)
            || (CanHangman && HangmanEnabled)
            || (CanEmojiHunt && EmojiHuntEnabled)
            || AnyCarouselEnabled
            || (CanBattleTwists && BattleTwistsEnabled)
            || wantTimed || (CanPlinko && wantPlinko) || wantFishing || wantShockBox))
        {
            _overlayServer.Start(OverlayServerPort);
            OverlayServerStatus = _overlayServer.IsRunning
                ? $"Running on http://127.0.0.1:{OverlayServerPort}/"
                : "Failed: " + _overlayServer.LastError;

            if (EnableRecentShocksOverlay)
            {
                WriteRecentShocksHtml();
                WriteRecentShocksState();
            }

            if (RouletteEnabled) WriteRouletteHtml();

            if (wantWheel)
            {
                WriteWheelHtml();
                // Existing wheel state is kept, and only a missing state is seeded.
                SeedWheelStateIfMissing();
            }

            if (wantTimed)
            {
                WriteTimedEventHtml();
                WriteTimedEventState();
            }

            if (wantPlinko)
            {
                WritePlinkoHtml();
                WritePlinkoState();
            }

            if (wantFishing)
            {
                WriteFishingHtml();
                WriteFishingState();
            }

            if (wantShockBox)
            {
                WriteShockBoxHtml();
                WriteShockBoxState();
            }

            if (CanBattleTwists && BattleTwistsEnabled)
            {
                WriteBattleTwistHtml();
                WriteBattleTwistState();
            }

            if (AnyCarouselEnabled)
            {
                WriteCarouselHtml();
                RefreshCarousel();
            }

            if ((CanWordGame && WordGameEnabled)
                || (CanHangman && HangmanEnabled)
                || (CanEmojiHunt && EmojiHuntEnabled))
            {
                WriteWordGameHtml();
                ClearWordGameStateIfIdle(false);
            }

            if (EnableJumpscareBannerOverlay) WriteJumpscareBannerHtml();
            if (EnableJumpscareClipOverlay) WriteJumpscareFullscreenHtml();

            // BeginInvoke posts the error dialog without waiting for it to close.
            if (!_overlayServer.IsRunning && _overlayServer.LastError is not null)
                _dispatcher.BeginInvoke(() => ShowError("Overlay server: " + _overlayServer.LastError));
        }
        else
        {
            _overlayServer.Stop();
            OverlayServerStatus = "Stopped (enable an overlay to start)";
        }

        // This runs whether the server was started or stopped.
        RaiseOverlayUrlProperties();
    }

    /// <summary>Copies an overlay page URL to the clipboard so it can be pasted straight into an
    /// OBS / TikTok Studio browser source.</summary>
    private void CopyOverlayUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // Clipboard.SetText can throw, for example when another process holds the clipboard.
            Clipboard.SetText(url);
            StatusMessage = "Overlay URL copied — paste it as a browser source in TikTok Studio / OBS.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Couldn't copy: " + ex.Message;
        }
    }

    /// <summary>Parses the Browser origins box: origins separated by new lines, commas,
    /// semicolons or spaces. Blank entries are dropped, duplicates removed.</summary>
    private static IReadOnlyCollection<string> ParseAllowedOrigins(string? text) =>
        (text ?? string.Empty)
            .Split(['\n', '\r', ',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.TrimEnd('/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>Snapshot of TikFinity's action library for the plugin to render as <c>!</c>
    /// commands — every enabled action that has an id.</summary>
    private IReadOnlyList<TikFinityServerService.ActionInfo> GetTikFinityActionsSnapshot()
    {
        // The action list is read on the dispatcher, where it is edited.
        return _dispatcher.Invoke(() => TikFinityActions
            .Where(a => a.IsEnabled && !string.IsNullOrWhiteSpace(a.ActionId))
            .Select(a => new TikFinityServerService.ActionInfo(
                a.ActionId,
                string.IsNullOrWhiteSpace(a.ActionName) ? "Action" : a.ActionName))
            .ToList());
    }

    /// <summary>Runs a TikFinity-style action requested over the local server. The work
    /// itself runs on the UI dispatcher.</summary>
    private TikFinityServerService.ExecResult HandleTikFinityExec(
        string actionId, TikFinityServerService.ExecContext ctx)
    {
        // Invoke blocks the calling server thread until the checks and the trigger finish on the
        // dispatcher, so the result can be returned directly.
        return _dispatcher.Invoke(() =>
        {
            var rule = TikFinityActions.FirstOrDefault(
                a => string.Equals(a.ActionId, actionId, StringComparison.Ordinal));
            if (rule is null)
                return new TikFinityServerService.ExecResult(false, "Action no longer exists in FenroDex.");
            if (!rule.IsEnabled)
                return new TikFinityServerService.ExecResult(false, "Action is disabled in FenroDex.");
            // This is checked here as well so the log shows the killswitch as the reason, rather
            // than the generic "blocked" text.
            if (DisablePiShockTriggers)
            {
                AddTikFinityLog($"{TikFinityTriggerLabel(ctx, rule)} — blocked (triggers globally disabled)");
                return new TikFinityServerService.ExecResult(false, "PiShock triggers are disabled in FenroDex.");
            }

            var fired = TryTriggerTikFinityAction(rule, ctx);
            AddTikFinityLog($"{TikFinityTriggerLabel(ctx, rule)} — {(fired ? "triggered" : "blocked (cooldown / daily limit / queue full)")}");
            return fired
                ? new TikFinityServerService.ExecResult(true)
                : new TikFinityServerService.ExecResult(false, "Blocked by cooldown, daily limit or full queue.");
        });
    }

    /// <summary>Fires one TikFinity-style action through the normal trigger path — daily
    /// limit, cooldown and command queue. Dispatcher thread only.</summary>
    private bool TryTriggerTikFinityAction(TikFinityActionRule rule, TikFinityServerService.ExecContext ctx)
    {
        if (!CanProFeatures) return false;
        if (DisablePiShockTriggers) return false;

        if (IsDailyLimitReached())
        {
            StatusMessage = $"Daily trigger limit reached ({DailyMaxTriggers}).";
            return false;
        }

        var cooldownKey = "tikfinity:" + rule.ActionId;
        // A per-action override above 0 replaces the global cooldown. Each action id has its own
        // cooldown key.
        var cooldown = rule.CooldownOverrideSeconds > 0 ? rule.CooldownOverrideSeconds : CooldownSeconds;
        if (IsCooldownActive(cooldownKey, cooldown)) return false;

        var maxQueue = PiShockMaxQueueSize;
        // CompareExchange with 0/0 is an atomic read of the pending count, which other threads
        // change.
        if (maxQueue > 0 && Interlocked.CompareExchange(ref _piShockQueuePending, 0, 0) >= maxQueue)
        {
            StatusMessage = $"PiShock queue full ({maxQueue} pending).";
            return false;
        }

        // Rolled intensity/duration, so every trigger feels different.
        rule.Normalize();
        int rolledIntensity;
        if (rule.UseRandom1)
        {
            var lo = Math.Min(Random1MinIntensity, Random1MaxIntensity);
            var hi = Math.Max(Random1MinIntensity, Random1MaxIntensity);
            // Random.Next excludes its upper bound, hence hi + 1. Min and max are swapped here if
            // they were entered reversed.
            rolledIntensity = lo == hi ? lo : Random.Shared.Next(lo, hi + 1);
        }
        else if (rule.UseRandom2)
        {
            var lo = Math.Min(Random2MinIntensity, Random2MaxIntensity);
            var hi = Math.Max(Random2MinIntensity, Random2MaxIntensity);
            rolledIntensity = lo == hi ? lo : Random.Shared.Next(lo, hi + 1);
        }
        else if (rule.UseRandomRange)
        {
            // Next(1, 101) rolls 1 to 100 inclusive.
            rolledIntensity = Random.Shared.Next(1, 101);
        }
        else
        {
            rolledIntensity = rule.Intensity;
        }
        var intensity = Math.Min(MaxIntensityAllowed, rolledIntensity);
        // Random-intensity rules also roll a duration from 1.0 s up to just under 15.0 s, which is
        // then capped.
        var rolledDuration = rule.UsesRandomIntensity
            ? 1.0 + Random.Shared.NextDouble() * 14.0
            : rule.DurationSeconds;
        var duration = Math.Min(MaxDurationAllowedSeconds, rolledDuration);
        var action = rule.UseRandomAction
            ? (Random.Shared.Next(2) == 0 ? "Shock" : "Vibrate")
            : (rule.ActionType ?? "Shock");
        var target = rule.TargetDevice ?? "All";

        // Cooldown and daily usage are recorded only after every check has passed. A blocked
        // attempt therefore never starts a cooldown.
        RecordTrigger(cooldownKey);
        PlayNotificationSound();
        var name = string.IsNullOrWhiteSpace(ctx.Username) ? "TikFinity" : ctx.Username;
        // A zero intensity, for example under a zero cap, gets no recent-shocks entry, but the
        // stat and announcement are still recorded.
        if (intensity > 0) RecordRecentShock(name, rule.ActionName, action, intensity, duration, true, false);
        RecordActionStat(action, intensity, duration);
        AnnounceToTikTok(TikTokAnnounceKind.TikFinityAction, name, null, action, intensity, duration, rule.ActionName);

        // Serialize through the command queue.
        System.Threading.Interlocked.Increment(ref _piShockQueuePending);
        var queued = rule.UseOscillating
            ? _piShockQueue.Writer.TryWrite(() => ExecutePiShockOscillatingAsync(action, intensity, duration, target))
            : _piShockQueue.Writer.TryWrite(() => ExecutePiShockActionAsync(action, intensity, duration, target, false));
        if (!queued)
            System.Threading.Interlocked.Decrement(ref _piShockQueuePending);

        StatusMessage = $"TikFinity '{rule.ActionName}' → {action} {intensity}% / {duration:0.#}s";
        return true;
    }

    /// <summary>`@user (N coins) → ActionName`, for the TikFinity log tab.</summary>
    private static string TikFinityTriggerLabel(TikFinityServerService.ExecContext ctx, TikFinityActionRule rule)
    {
        var who = string.IsNullOrWhiteSpace(ctx.Username) ? "?" : ctx.Username;
        var gift = ctx.Coins > 0 ? $" ({ctx.Coins} coins)" : string.Empty;
        return $"@{who}{gift} → {rule.ActionName}";
    }

    /// <summary>TikFinity log tab — a rolling, newest-first list of received triggers.</summary>
    private void AddTikFinityLog(string line)
    {
        // The newest entry is at index 0, and the list is trimmed to 200 entries.
        TikFinityLog.Insert(0, $"{DateTime.Now:HH:mm:ss}  {line}");
        while (TikFinityLog.Count > 200)
            TikFinityLog.RemoveAt(TikFinityLog.Count - 1);
    }

    /// <summary>Adds a new TikFinity-style action (Shock, 1.5 s by default) with a fresh id.
    /// Dispatcher thread.</summary>
    private void AddTikFinityAction()
    {
        TikFinityActions.Add(new TikFinityActionRule
        {
            ActionId = TikFinityActionRule.NewActionId(),
            ActionName = $"Action {TikFinityActions.Count + 1}",
            ActionType = "Shock",
            Intensity = 20,
            DurationSeconds = 1.5,
        });
    }

    /// <summary>Removes an action row. Dispatcher thread.</summary>
    private void RemoveTikFinityAction(TikFinityActionRule? rule)
    {
        if (rule is not null) TikFinityActions.Remove(rule);
    }

    /// <summary>Puts the last origin the TikFinity plugin was seen from onto the allow-list
    /// in one click. Dispatcher thread.</summary>
    private void AllowDetectedOrigin()
    {
        var origin = _tikFinityServer.LastSeenOrigin;
        if (string.IsNullOrWhiteSpace(origin)) return;
        var current = ParseAllowedOrigins(TikFinityAllowedOriginsText).ToList();
        // Names already on the list are not added twice, and the stored origin has its trailing
        // '/' removed, as in ParseAllowedOrigins.
        if (current.Contains(origin, StringComparer.OrdinalIgnoreCase)) return;
        current.Add(origin.TrimEnd('/'));
        TikFinityAllowedOriginsText = string.Join(Environment.NewLine, current);
        AddTikFinityLog("Allow-listed origin: " + origin);
    }

    // ------------------------------------------------------------------
    // VIPs
    // ------------------------------------------------------------------

    /// <summary>VIP usernames are stored trimmed, lower-case and without a leading '@'.</summary>
    private static string NormalizeVip(string? username)
        => (username ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();

    private bool IsVip(string? username) =>
        !string.IsNullOrWhiteSpace(username) && _vipSet.Contains(NormalizeVip(username));

    /// <summary>Rebuilds the lookup behind IsVip after the VIP list changes. Dispatcher thread.</summary>
    private void RebuildVipSet() => _vipSet = new HashSet<string>(VipUsernames, StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds the name typed into the VIP box to the list. Dispatcher thread.</summary>
    private void AddVipUsername()
    {
        var name = NormalizeVip(NewVipUsername);
        NewVipUsername = string.Empty;
        // The box is cleared even when the name is rejected. Empty names and existing VIPs are
        // ignored.
        if (string.IsNullOrEmpty(name) || _vipSet.Contains(name)) return;
        // Keep the list alphabetical so it's easy to scan for a specific VIP.
        var i = 0;
        while (i < VipUsernames.Count && string.CompareOrdinal(VipUsernames[i], name) < 0) i++;
        VipUsernames.Insert(i, name);
        RebuildVipSet();
    }

    /// <summary>Removes a VIP by name. Dispatcher thread.</summary>
    private void RemoveVipUsername(string? username)
    {
        if (string.IsNullOrWhiteSpace(username)) return;
        // The name is normalised first, so "@Bob " removes the stored "bob".
        VipUsernames.Remove(NormalizeVip(username));
        RebuildVipSet();
    }

    /// <summary>Whether a gift is the app-wide Rage Mode gift.</summary>
    private bool IsRageGift(int giftId, string? giftName, string? giftHash = null)
    {
        return GiftMatchesConfig(RageModeGiftId, RageModeGiftName, giftId, giftName, giftHash);
    }

    /// <summary>Saves settings (debounced) when a Rage Mode profile config changes, unless
    /// settings are being applied.</summary>
    private void OnRageProfileConfigChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_isApplyingSettings) SaveSettingsDebounced();
    }

    /// <summary>Whether a gift matches the gift chosen in a Rage Mode profile config.</summary>
    private bool IsRageProfileGift(RageModeConfig cfg, int giftId, string? giftName, string? giftHash = null)
    {
        return GiftMatchesConfig(cfg.GiftId, cfg.GiftName, giftId, giftName, giftHash);
    }

    /// <summary>Catalog name for a gift id, or null.</summary>
    private string? ResolveCatalogName(int giftId)
    {
        if (giftId <= 0) return null;
        return _catalogNameById.TryGetValue(giftId, out var name) ? name : null;
    }

    private string? ResolveCatalogHash(int giftId)
    {
        if (giftId <= 0) return null;
        return _catalogHashById.TryGetValue(giftId, out var hash) ? hash : null;
    }

    /// <summary>Shared gift-identity matcher for global Rage Mode and profile Rage Mode.</summary>
    private bool GiftMatchesConfig(int configId, string? configName, int giftId, string? giftName, string? giftHash = null)
    {
        var name = configName?.Trim() ?? string.Empty;
        // A config with neither an id nor a name matches no gift.
        if (configId <= 0 && name.Length == 0) return false;

        // Hash is the durable identity for recurring gifts whose TikTok API id changes.
        var hash = giftHash?.Trim().ToLowerInvariant() ?? string.Empty;
        // The hash comparison needs a config id, because the config's hash is looked up in the
        // catalog by that id.
        if (hash.Length > 0 && configId > 0)
        {
            var configHash = ResolveCatalogHash(configId)?.Trim().ToLowerInvariant() ?? string.Empty;
            if (configHash.Length > 0 && configHash.Equals(hash, StringComparison.Ordinal))
                return true;
        }

        // Once an id is configured, the name is never consulted. A gift with the same name but a
        // different id does not match.
        if (configId > 0)
            return giftId > 0 && giftId == configId;

        // No id — match by name.
        if (name.Length > 0 && string.Equals(giftName?.Trim(), name, StringComparison.OrdinalIgnoreCase))
            return true;
        // A gift that arrives with an id but no usable name is matched through its catalog name.
        if (giftId > 0 && name.Length > 0)
        {
            var resolved = ResolveCatalogName(giftId);
            if (resolved is not null && string.Equals(resolved.Trim(), name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>Triggers Rage Mode, queuing up to <paramref name="count"/> barrages.</summary>
    private Task TriggerRageMode(string username, int count = 1, bool fromPartner = false)
    {
        if (!CanRageMode)
        {
            DebugLog($"[Rage] Ignored for {username} — Rage Mode needs Pro (or VIP).");
            return Task.CompletedTask;
        }

        if (DisablePiShockTriggers)
        {
            // Killswitch first — no cooldown or queue entry when PiShock triggers are disabled.
            _dispatcher.Invoke(() => StatusMessage = "RAGE MODE blocked — PiShock triggers are disabled.");
            return Task.CompletedTask;
        }

        // Partner-originated triggers skip TrySwapRage. When it accepts a trigger, no cooldown,
        // limit check or barrage happens here.
        if (!fromPartner && TrySwapRage(username, 1, count))
            return Task.CompletedTask;

        if (IsDailyLimitReached())
        {
            DebugLog($"[Rage] Daily trigger limit reached ({DailyMaxTriggers}) — skipping.");
            _dispatcher.Invoke(() => StatusMessage = $"Daily trigger limit reached ({DailyMaxTriggers}).");
            return Task.CompletedTask;
        }
        if (IsCooldownActive("__ragemode__", RageModeCooldownSeconds))
        {
            DebugLog($"[Rage] On cooldown ({RageModeCooldownSeconds}s) — skipping.");
            _dispatcher.Invoke(() => StatusMessage = $"RAGE MODE on cooldown ({RageModeCooldownSeconds}s).");
            return Task.CompletedTask;
        }
        // One cooldown entry covers the whole call, however many barrages it queues.
        RecordTrigger("__ragemode__");

        // RageModeDisableAfterUse forces a single barrage (it is a one-shot by design).
        var barrages = RageModeDisableAfterUse ? 1 : Math.Clamp(count, 1, RageQueueDepth);
        var queued = 0;
        var tasks = new List<Task>(barrages);
        for (var i = 0; i < barrages; i++)
        {
            if (_rageQueue.TryEnqueue(() => RunRageBarrageAsync(username), out var accepted, RageQueueDepth))
                queued++;
            tasks.Add(accepted);
        }

        var dropped = barrages - queued;
        if (dropped > 0)
            DebugLog($"[Rage] Queue full ({RageQueueDepth}) — dropped {dropped} of {barrages} barrage(s) for {username}.");
        // A single barrage gets its status from RunRageBarrageAsync when it starts, not here.
        if (queued > 1)
            _dispatcher.Invoke(() => StatusMessage = $"🔥 RAGE MODE — {queued} barrages queued ({username})…");

        return Task.WhenAll(tasks);
    }

    /// <summary>One full Rage Mode barrage on the shared queue — killswitch-aware, and shows
    /// the RAGE banner when it actually starts (not when it is merely queued).</summary>
    private async Task RunRageBarrageAsync(string username)
    {
        // This is checked again when the barrage actually starts, because it may have waited in
        // the queue after the killswitch was thrown.
        if (DisablePiShockTriggers) return;

        var peak = Math.Clamp(RageModePeakIntensity, 1, 100);
        var duration = Math.Clamp(RageModeDurationSeconds, 1.0, 60.0);
        var action = RageModeActionType ?? "Shock";
        var pattern = RageModePattern ?? "Sustained Max";
        var target = RageModeTargetDevice ?? "All";

        // The overlay flags are set before the dispatcher call, so overlay state writers see the
        // barrage as soon as it starts.
        _overlayRageActive = true;
        _overlayRageUser = username;
        _dispatcher.Invoke(() =>
        {
            RageModeBannerText = username + " UNLEASHED RAGE MODE";
            IsRageModeActive = true;
            StatusMessage = $"🔥 RAGE MODE — {pattern} {peak}% for {duration:0}s ({username})";
            // One-shot: switch it off the instant it actually fires, so a queued copy can't run.
            if (RageModeDisableAfterUse)
            {
                RageModeEnabled = false;
                StatusMessage = "🔥 RAGE MODE fired — auto-disabled (one-shot).";
                // Settings are collected on the dispatcher before the background save, so the save
                // sees RageModeEnabled already false.
                CollectSettings();
                _ = Task.Run(SaveSettingsInternalAsync);
            }
        });

        PlayNotificationSound();
        // Recorded, announced and counted at the capped intensity that is actually sent.
        RecordRecentShock(username, "🔥 RAGE MODE 🔥", action, Math.Min(peak, MaxIntensityAllowed), duration, true, true);
        AnnounceToTikTok(TikTokAnnounceKind.RageMode, username, null, action, Math.Min(peak, MaxIntensityAllowed), duration, "RAGE MODE");
        _stats.RecordRage(duration, Math.Min(peak, MaxIntensityAllowed));
        _sessionRage++;
        _sessionActions++;

        // Refresh the recent-shocks overlay so it shows the barrage at once.
        if (EnableRecentShocksOverlay) _ = Task.Run(WriteRecentShocksState);

        // ToArray snapshots the excluded ids, so later edits don't affect a barrage that is
        // already running.
        await ExecuteRageModeAsync(pattern, action, peak, duration, target,
            excludedShockerIds: _rageModeExcludedShockerIds.ToArray()).ConfigureAwait(false);
    }

    /// <summary>Runs one pattern-based shock barrage (used by Rage Mode and Plinko).
    /// <paramref name="maxPulses"/> 0 = no cap (runs the full duration); >0 caps the pulse
    /// count. <paramref name="forcedOnMs"/> overrides the ON-burst length; 0 keeps the default
    /// 350/900 ms. Returns the number of pulses sent.</summary>
    private async Task<int> ExecuteRageModeAsync(string pattern, string actionType, int peakIntensity, double durationSeconds, string targetDevice, bool sharp = false, bool lastPass = true, IReadOnlyCollection<int>? excludedShockerIds = null, CancellationToken ct = default, int maxPulses = 0, int forcedOnMs = 0, ExposureReservation? reservation = null, IReadOnlyList<PiShockDeviceEntry>? explicitTargets = null)
    {
        // This stays set across the passes of a split barrage, and only the lastPass call clears
        // it through EndRageState.
        _rageActive = true;
        var sent = 0;
        // Plinko calls in with either a reservation or the explicit device list it already
        // expanded — those calls skip the credential check and the warm-up primer.
        var fromPlinko = reservation is not null || explicitTargets is not null;
        try
        {
            // The first PiShock credentials are tried first, then the second. Calls from Plinko
            // skip this check.
            if (!fromPlinko && (!TryGetPiShockCredentials(out var username, out var apiKey)
                     && !TryGetPiShock2Credentials(out username, out apiKey)))
            {
                _dispatcher.Invoke(() => ShowError("PiShock credentials not configured."));
                return 0;
            }

            var targets = explicitTargets is not null
                ? explicitTargets.ToList()
                : GetTargetShockers(targetDevice);

            // Explicit target lists are used as given; otherwise the excluded shockers are
            // filtered out of the resolved targets.
            var unticked = explicitTargets is null
                ? targets.RemoveAll(t => excludedShockerIds?.Contains(t.ShockerId) == true)
                : 0;
            if (targets.Count == 0)
            {
                _dispatcher.Invoke(() => ShowError(unticked > 0
                    ? "RAGE MODE has no shockers ticked — tick at least one on its Rage Mode tab."
                    : "No PiShock shockers configured."));
                return 0;
            }

            // Any unrecognised action type is sent as a shock (op 0).
            var op = actionType.ToLowerInvariant() switch
            {
                "shock" => 0,
                "vibrate" => 1,
                "beep" => 2,
                _ => 0
            };

            int onMs = PiShockRealtimeConnected ? 350 : 900;
            int offMs = PiShockRealtimeConnected
                ? (sharp ? 120 : 220)
                : (sharp ? 250 : 400);

            // Keep each hub under 4 commands/s: the busiest hub sets the minimum cycle.
            var costMax = targets.GroupBy(t => t.HubId).Max(g => g.Count());
            // Each hub may take at most 4 commands per second, and every pulse sends one command
            // per shocker, so the hub with the most targets sets the shortest allowed cycle.
            // Example: 3 shockers on one hub gives ceil(3 × 1000 / 4) = 750 ms.
            var minCycleMs = (int)Math.Ceiling(costMax * 1000 / 4.0);

            if (forcedOnMs > 0)
            {
                // Honour the requested ON time — lengthen OFF, never cut the ON.
                onMs = forcedOnMs;
                // A forced ON time is kept exactly, and only the OFF gap grows to reach the
                // per-hub minimum cycle.
                if (PiShockRealtimeConnected && onMs + offMs < minCycleMs)
                    offMs = minCycleMs - onMs;
            }
            else if (PiShockRealtimeConnected && onMs + offMs < minCycleMs)
            {
                // Only the realtime timings are tightened. Example: 350 + 220 = 570 ms is under
                // the 750 ms minimum, so ON becomes 750 − 220 = 530 ms and OFF stays as it is.
                onMs = minCycleMs - offMs;
                DebugLog($"[Rage] {costMax} shockers on one hub — ON burst lengthened to {onMs}ms to keep the hub under 4 commands/s.");
            }
            // Duration-capped in MILLISECONDS (never whole seconds).
            var maxPulseMs = (int)Math.Round(MaxDurationAllowedSeconds * 1000.0);
            // The ON burst is held to the global duration cap in milliseconds. Example: a cap of
            // 0.3 s limits ON to 300 ms.
            if (onMs > maxPulseMs)
            {
                onMs = maxPulseMs;
                DebugLog($"[Rage] ON burst held to the {maxPulseMs}ms duration cap.");
            }

            var pulseMs = onMs + offMs;
            // Always at least 2 pulses, so the ramp divisor below is never zero. Example: 10 s at
            // 570 ms per pulse is 10000 / 570 ≈ 17.5, which rounds to 18 pulses. A nonzero
            // maxPulses can only lower this count.
            var pulseCount = Math.Max(2, (int)Math.Round(durationSeconds * 1000.0 / pulseMs));
            if (maxPulses > 0) pulseCount = Math.Min(pulseCount, maxPulses);

            // Every pulse is clamped to the global intensity cap at send time below.
            var capI = MaxIntensityAllowed;
            if (peakIntensity > capI)
                DebugLog($"[Rage] Peak {peakIntensity}% is above your global cap: every pulse is sent at most at {capI}%.");

            DebugLog($"[Rage] {pattern} {actionType}: {pulseCount} pulses over {durationSeconds:F0}s, peak {peakIntensity}% (sent at most {capI}%), on={onMs}ms off={offMs}ms");

            // Warm-up primer: a zero-intensity command before the first real pulse.
            if (!fromPlinko)
            {
                try
                {
                    await SendToShockersAsync(actionType, op, 0, 300, targets, null, "app", null, false).ConfigureAwait(false);
                    await Task.Delay(150).ConfigureAwait(false);
                }
                catch (Exception ex) { DebugLog("[Rage] Warm-up primer failed (continuing): " + ex.Message); }
            }

            for (var i = 0; i < pulseCount; i++)
            {
                // Checked before every pulse, so panic or shutdown stops further sends.
                if (DisablePiShockTriggers || _isShuttingDown)
                {
                    // Panic (or close) mid-barrage: stop at once — no more pulses reach the hardware.
                    DebugLog("[Rage] Panic/disabled/closing — aborting barrage.");
                    break;
                }
                if (ct.IsCancellationRequested)
                {
                    DebugLog($"[Rage] Cancelled after {sent} pulse(s).");
                    break;
                }

                // Calculate intensity for this pulse based on pattern
                var t = (double)i / Math.Max(1, pulseCount - 1);
                int pulseIntensity = pattern switch
                {
                    "Ramp to Crescendo" => (int)Math.Round(10 + (peakIntensity - 10) * t),
                    "Random Chaos" => Random.Shared.Next(Math.Min(10, peakIntensity), peakIntensity + 1),
                    _ => peakIntensity // Sustained Max
                };
                // This clamp applies to every pattern. A negative cap is treated as 0, so no pulse
                // can exceed MaxIntensityAllowed.
                pulseIntensity = Math.Clamp(pulseIntensity, 0, Math.Max(0, capI));

                await SendToShockersAsync(actionType, op, pulseIntensity, onMs, targets, reservation, "rage", null, fromPlinko).ConfigureAwait(false);
                sent++;

                // ON for this pulse — cancellable, so a cancel interrupts the pause at once.
                try { await Task.Delay(onMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                // Panic can disarm during a pulse without cancelling the barrage.
                if (DisablePiShockTriggers) break;

                // Now OFF between pulses. Skip after the last pulse (no point waiting).
                if (i < pulseCount - 1)
                {
                    try { await Task.Delay(offMs, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }
        catch (Exception ex)
        {
            DebugLog($"[Rage] Error: {ex.Message}");
        }
        finally
        {
            // Only the final pass of a split barrage tears down the shared RAGE state.
            if (lastPass) EndRageState();
        }
        return sent;
    }

    /// <summary>Clears the RAGE overlay flag and updates status on dispatcher.</summary>
    private void EndRageState()
    {
        // Both flags are cleared before the dispatcher call, and the recent-shocks state is
        // rewritten afterwards.
        _rageActive = false;
        _overlayRageActive = false;
        _dispatcher.Invoke(() =>
        {
            IsRageModeActive = false;
            StatusMessage = "🔥 RAGE MODE — over.";
        });
        if (EnableRecentShocksOverlay) _ = Task.Run(WriteRecentShocksState);
    }
}
