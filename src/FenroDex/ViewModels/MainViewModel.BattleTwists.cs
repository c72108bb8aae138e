/*
 * Connects the Battle Twists feature to the main view model. It builds one switchable option per
 * catalog twist, wires the page's commands, and posts battle-tracker events onto the dispatcher.
 * Saved settings are loaded with versioned default upgrades and written back from the switches,
 * and the relay link client is started or torn down to match entitlement and settings. Switch
 * changes reach the partner through a debounced hello. On a battle start against the linked
 * partner, the code sends gift proposals to the relay off the UI thread and activates the returned
 * roll back on the dispatcher. ApplyBattleTwistSettings only sets switches on options
 * InitializeBattleTwists has already added, and its _settingsApplied flag must be set before
 * SyncBattleLinkAsync will start a link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.Services.BattleTwists;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>The name the battle link's secret is kept under in the secure store.</summary>
    private const string BattleLinkSecretName = "battle_link_secret";

    /// <summary>
    /// Gate for SyncBattleLinkAsync: until settings have been applied, no link is started, so stale
    /// defaults are never announced to the relay.
    /// </summary>
    private bool _settingsApplied;
    /// <summary>
    /// Re-entry guard across the awaits in SyncBattleLinkAsync, so two overlapping calls cannot
    /// each build a client.
    /// </summary>
    private bool _battleLinkStarting;
    /// <summary>
    /// Mirrors the link's OnlineChanged event; teardown resets it to false.
    /// </summary>
    private bool _linkOnline;
    private string _battleSyncedUser = string.Empty;
    /// <summary>
    /// Created lazily by QueueBattleHello and reused for every later hello.
    /// </summary>
    private DispatcherTimer? _battleHelloDebounce;
    /// <summary>
    /// Fires BattleTick once a second on the UI thread.
    /// </summary>
    private DispatcherTimer? _battleTickTimer;

    /// <summary>Every twist with its on/off switch, for the Battle Twists page.</summary>
    public System.Collections.ObjectModel.ObservableCollection<BattleTwistOption> BattleTwistOptions { get; } = new();

    /// <summary>The wheels a wheel twist can spin: Wheel 1 and the extra wheels.</summary>
    public System.Collections.ObjectModel.ObservableCollection<BattleWheelChoice> BattleWheelChoices { get; } = new();

    /// <summary>The battle twists' own log, newest first.</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> BattleTwistLog { get; } = new();

    public bool BattlePassPartyToPartner
    {
        get => _bt.PassPartyToPartner;
        // The store, notify, save, sync order means the new value is already in _bt when the hello
        // inside SyncBattleLinkAsync reads settings; the sync task is not awaited, so the setter
        // returns at once.
        set { _bt.PassPartyToPartner = value; OnPropertyChanged(); SaveSettingsDebounced(); SyncBattleLinkAsync(); }
    }

    /// <summary>
    /// Needs _dispatcher, _battleTracker and the catalog to be ready, and must run before
    /// ApplyBattleTwistSettings so there are options for it to switch.
    /// </summary>
    private void InitializeBattleTwists()
    {
        foreach (var info in BattleTwistCatalog.All)
        {
            var option = new BattleTwistOption(info);
            option.PropertyChanged += (_, e) =>
            {
                // ApplyBattleTwistSettings sets IsEnabled on every option while
                // _isApplyingSettings is true; returning here keeps that bulk load from saving and
                // re-announcing once per option.
                if (e.PropertyName != nameof(BattleTwistOption.IsEnabled) || _isApplyingSettings) return;
                // The whole list is rebuilt in catalog order from the switches, rather than one id
                // being added or removed, so it can never drift from the UI.
                _bt.EnabledTwists = BattleTwistOptions.Where(o => o.IsEnabled).Select(o => o.Id).ToList();
                SaveSettingsDebounced();
                // A burst of toggles within a second collapses into one hello to the relay.
                QueueBattleHello();
            };
            BattleTwistOptions.Add(option);
        }

        // Wheels and feature pages can change elsewhere, so the choices and availability notes are
        // rebuilt each time this page is opened.
        ShowBattleTwistsCommand = new RelayCommand(() =>
        {
            NavigateGated(AppPage.BattleTwists, CanBattleTwists, "Battle Twists");
            RefreshBattleWheelChoices();
            RefreshTwistAvailability();
        });

        // The tasks are discarded; each of these methods logs its own failure text instead of
        // throwing to the command.
        BattleInviteCommand = new RelayCommand(() => _ = BattleInviteAsync());
        BattleAcceptCommand = new RelayCommand(() => _ = BattleAcceptAsync());
        BattleUnpairCommand = new RelayCommand(() => _ = BattleUnpairAsync());

        // Manual sends use the same SendIntensity and SendDurationSeconds settings for both shock
        // and vibrate.
        BattleSendShockCommand = new RelayCommand(() => SendToPartnerAsync("shock", _bt.SendIntensity, _bt.SendDurationSeconds, "Sent by hand"));
        BattleSendVibrateCommand = new RelayCommand(() => SendToPartnerAsync("vibrate", _bt.SendIntensity, _bt.SendDurationSeconds, "Sent by hand"));

        BattleSimulateTwistCommand = new RelayCommand<string>(SimulateBattleTwist);
        BattleSimulateLeadLostCommand = new RelayCommand(() =>
        {
            if (!_twistIsSim) { BattleLogLine("Start a simulated battle first."); return; }
            // The simulate commands set _simLeader to -1 when the lead is lost and 1 when it is
            // taken; the last real or simulated snapshot is fed to the same handlers a live battle
            // uses.
            _simLeader = -1;
            OnBattleLeadChanged(_lastBattleSnap, weLost: true);
            OnBattleFellBehind(_lastBattleSnap);
        });
        BattleSimulateLeadTakenCommand = new RelayCommand(() =>
        {
            if (!_twistIsSim) { BattleLogLine("Start a simulated battle first."); return; }
            _simLeader = 1;
            BattleLogLine("(sim) You take the lead.");
        });
        BattleSimulateSwapCommand = new RelayCommand(() =>
        {
            // Only valid while the active simulated twist is Swap Seats; _swapDone stops a second
            // swap within the same twist.
            if (!_twistIsSim || _twist?.Id != "swapseats") { BattleLogLine("Start a simulated Swap Seats first."); return; }
            if (_swapDone) { BattleLogLine("(sim) The seats have already swapped."); return; }
            SwapSeatsNow();
        });
        BattleSimulateBonusCommand = new RelayCommand(() =>
        {
            if (!_twistIsSim) { BattleLogLine("Start a simulated battle first."); return; }
            _simBonus = !_simBonus;                       // RAM only — a simulation TikTok never reported
            BattleLogLine(_simBonus ? "(sim) TikTok bonus round ON for your side." : "(sim) Bonus round over.");
            WriteBattleTwistState();
        });
        BattleSimulateEndCommand = new RelayCommand<string>(r => SimulateBattleEnd(r));

        BattleCopyOverlayUrlCommand = new RelayCommand(() => CopyOverlayUrl(BattleTwistOverlayUrl));

        // Every tracker event except Log is posted to the dispatcher, so the handlers run on the
        // UI thread and may touch bound collections and properties.
        _battleTracker.Log += line => BattleLogLine(line);
        _battleTracker.Started += snap => _dispatcher.BeginInvoke(new Action(() => OnBattleStarted(snap)));
        _battleTracker.ScoreChanged += snap => _dispatcher.BeginInvoke(new Action(() =>
        {
            // Later simulate commands and twist handlers read _lastBattleSnap, so it is stored
            // before the twist is retimed against the new score.
            _lastBattleSnap = snap;
            RetimeTwist(snap);
            UpdateBattleNowText();
        }));
        _battleTracker.LeadChanged += (snap, lost) => _dispatcher.BeginInvoke(new Action(() => OnBattleLeadChanged(snap, lost)));
        _battleTracker.FellBehind += snap => _dispatcher.BeginInvoke(new Action(() => OnBattleFellBehind(snap)));
        _battleTracker.BonusChanged += snap => _dispatcher.BeginInvoke(new Action(() =>
        {
            _lastBattleSnap = snap;
            UpdateBattleNowText();
            WriteBattleTwistState();
        }));
        _battleTracker.Ended += end => _dispatcher.BeginInvoke(new Action(() => OnBattleEnded(end)));

        // A crashed app must not leave its own mic muted.
        RecoverMicTwistMute();

        // Background priority on the app dispatcher means each tick runs on the UI thread after
        // pending input and rendering work.
        _battleTickTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        _battleTickTimer.Tick += (_, _) => BattleTick();
        _battleTickTimer.Start();
    }

    // --------------------------------------------------------- settings

    private void ApplyBattleTwistSettings(SettingsModel settings)
    {
        // Older or empty settings with no BattleTwists section start from fresh defaults.
        _bt = settings.BattleTwists ?? new BattleTwistSettings();
        // Each defaults upgrade changes a value only while it still equals the old default, so a
        // streamer's own choice survives. For example, an IncomingMaxIntensity of 50 becomes 100,
        // but 60 stays 60. The duration is a double, so it is compared within 0.001.
        if (_bt.DefaultsVersion < 2)
        {
            if (_bt.IncomingMaxIntensity == 50) _bt.IncomingMaxIntensity = 100;
            if (Math.Abs(_bt.IncomingMaxDurationSeconds - 3.0) < 0.001) _bt.IncomingMaxDurationSeconds = 15;
            // The wildcard range is raised as a pair, and only when the max was still the old
            // 1000.
            if (_bt.WildcardMaxCoins == 1000) { _bt.WildcardMinCoins = 1500; _bt.WildcardMaxCoins = 5000; }
            _bt.DefaultsVersion = 2;
        }
        // Version 3 raises the rage duration from 1 s to 4 s under the same still-at-default rule.
        if (_bt.DefaultsVersion < 3) { if (Math.Abs(_bt.CannotRageDurationSeconds - 1.0) < 0.001) _bt.CannotRageDurationSeconds = 4.0; _bt.DefaultsVersion = 3; }

        // A twist added in a later release must not silently arrive switched off (the enabled list is an
        // allow-list). Only NEW ids are defaulted on — an id the streamer turned off stays off.
        var allIds = BattleTwistCatalog.All.Select(t => t.Id).ToList();
        // When EnabledTwists is null, every option is switched on below, so there is nothing to
        // merge.
        if (_bt.EnabledTwists != null)
        {
            // Settings saved before KnownTwists existed count every current id except "quietgame"
            // as known, so quietgame alone arrives switched on. Example: catalog {a, b,
            // quietgame}, enabled {a}, known null gives known {a, b}; b stays off and quietgame is
            // added.
            var previouslyKnown = _bt.KnownTwists ?? allIds.Where(id => id != "quietgame").ToList();
            var known = new HashSet<string>(previouslyKnown);
            foreach (var id in allIds)
                if (!known.Contains(id) && !_bt.EnabledTwists.Contains(id)) _bt.EnabledTwists.Add(id);
        }
        // Recording today's catalog means only ids added after this run will be defaulted on next
        // time.
        _bt.KnownTwists = allIds;

        var enabled = _bt.EnabledTwists == null ? null : new HashSet<string>(_bt.EnabledTwists);
        // A null list means every option is switched on.
        foreach (var option in BattleTwistOptions) option.IsEnabled = enabled == null || enabled.Contains(option.Id);

        BattlePartnerInput = _bt.PartnerUsername;
        RefreshBattleWheelChoices();
        // From here on, SyncBattleLinkAsync is allowed to start the link.
        _settingsApplied = true;
        // _bt has been replaced wholesale, so every property read from it is raised for the
        // bindings.
        foreach (var p in new[] { nameof(BattleTwistConfig), nameof(BattleTwistsEnabled), nameof(BattleTwistChance), nameof(BattleAllowIncoming), nameof(BattlePassPartyToPartner), nameof(BattleSimulateForReal) }) OnPropertyChanged(p);
    }

    private void CollectBattleTwistSettings(SettingsModel settings)
    {
        // Normalised the same way as in BattleInviteAsync, except that case is kept here.
        _bt.PartnerUsername = BattlePartnerInput.Trim().TrimStart('@');
        // Re-read from the switches so the saved list always matches the UI.
        _bt.EnabledTwists = BattleTwistOptions.Where(o => o.IsEnabled).Select(o => o.Id).ToList();
        settings.BattleTwists = _bt;
    }

    private void OnBattleTwistEntitlementChanged()
    {
        OnPropertyChanged(nameof(CanBattleTwists));
        SyncBattleLinkAsync();
    }

    private async Task SyncBattleLinkAsync()
    {
        // The link runs only when the streamer is entitled, has the feature on, settings are
        // loaded, the app is not shutting down and their own username is known; if any of these
        // fails, an existing link is torn down.
        bool want = CanBattleTwists && _bt.Enabled && _settingsApplied && !_isShuttingDown && BattleMyUsername.Length > 0;
        if (!want)
        {
            if (_battleLink != null)
            {
                // Polling is stopped before disposal, and the management client is detached so it
                // no longer holds the dead client; the active twist is ended last.
                _battleLink.StopPolling();
                _battleLink.Dispose();
                _battleLink = null;
                ManagementClient.Attach(null);
                _linkOnline = false;
                RaiseBattleLinkProps();
                EndTwist("Battle Twists switched off.");
            }
            // Raised even when there was no link, so the status text reflects why it is off.
            RaiseBattleLinkProps();
            return;
        }
        // A running link only needs a fresh hello carrying the current settings.
        if (_battleLink != null) { await BattleHelloAsync(); return; }
        if (_battleLinkStarting) return;
        _battleLinkStarting = true;
        try
        {
            // The device id is 16 random bytes written as 32 lowercase hex characters; a missing
            // or wrong-length id is replaced and saved.
            if (string.IsNullOrWhiteSpace(_bt.DeviceId) || _bt.DeviceId.Length != 32)
            {
                _bt.DeviceId = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                SaveSettingsDebounced();
            }
            var secret = await _secureSecretsService.LoadSecretAsync(BattleLinkSecretName);
            // The secret is 32 random bytes, 64 hex characters, kept in the secure store rather
            // than in settings. A missing or malformed secret is regenerated.
            if (string.IsNullOrWhiteSpace(secret) || secret.Length != 64)
            {
                secret = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                await _secureSecretsService.SaveSecretAsync(BattleLinkSecretName, secret);
            }
            var link = new BattleLinkClient(_bt.DeviceId, secret);
            link.Log += line => BattleLogLine($"[link] {line}");
            // Link events arrive off the UI thread and are posted to the dispatcher, except Log,
            // which goes straight to BattleLogLine.
            link.StateChanged += st => _dispatcher.BeginInvoke(new Action(() => { _linkState = st; RaiseBattleLinkProps(); }));
            link.OnlineChanged += on => _dispatcher.BeginInvoke(new Action(() => { _linkOnline = on; RaiseBattleLinkProps(); }));
            link.Message += (type, data) => _dispatcher.BeginInvoke(new Action(() => OnBattleLinkMessage(type, data)));
            // This assignment must come before the hello, because BattleHelloAsync returns at once
            // while _battleLink is null.
            _battleLink = link;
            ManagementClient.Attach(link);
            await BattleHelloAsync();
            // Polling starts only after the first hello has announced this device.
            link.StartPolling();
        }
        catch (Exception ex)
        {
            BattleLogLine($"Couldn't start the link: {ex.Message}");
        }
        finally
        {
            // Cleared even when start-up threw, so a later call can try again.
            _battleLinkStarting = false;
        }
    }

    private void QueueBattleHello()
    {
        if (_battleLink == null) return;
        if (_battleHelloDebounce == null)
            _battleHelloDebounce = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            { Interval = TimeSpan.FromSeconds(1) };
        _battleHelloDebounce.Stop();
        // Removing the handler before adding it keeps exactly one handler attached, however often
        // the hello is queued.
        _battleHelloDebounce.Tick -= BattleHelloTick;
        _battleHelloDebounce.Tick += BattleHelloTick;
        // Restarting the timer on each call pushes the hello back to one second after the last
        // change.
        _battleHelloDebounce.Start();
    }

    private void BattleHelloTick(object? s, EventArgs e)
    {
        // Stopping first makes the timer one-shot per queued burst.
        _battleHelloDebounce?.Stop();
        _ = BattleHelloAsync();
    }

    private async Task BattleHelloAsync()
    {
        if (_battleLink == null) return;
        // Notes are refreshed first, because options with a note are left out of the advertised
        // list.
        RefreshTwistAvailability();
        var enabled = BattleTwistOptions.Where(o => o.IsEnabled && !o.HasNote).Select(o => o.Id).ToList();
        await _battleLink.HelloAsync(BattleMyUsername, _bt.ChancePercent, enabled, MyTensOn);
        _linkState = _battleLink.State;
        _linkOnline = _battleLink.Online;
        RaiseBattleLinkProps();
    }

    /// <summary>
    /// Partner names are sent lowercased and without a leading @ or surrounding spaces.
    /// </summary>
    private async Task BattleInviteAsync()
    {
        var partner = BattlePartnerInput.Trim().TrimStart('@').ToLowerInvariant();
        if (partner.Length == 0) { BattleLogLine("Type the other streamer's TikTok username first."); return; }
        // Tries to bring the link up on demand; it stays null when the feature is off or no
        // username is set.
        if (_battleLink == null) { await SyncBattleLinkAsync(); if (_battleLink == null) { BattleLogLine("Switch Battle Twists on, and set your TikTok username, first."); return; } }
        _bt.PartnerUsername = partner;
        SaveSettingsDebounced();
        await BattleHelloAsync();
        // A null result means the relay refused or failed, and LastError holds the reason.
        var result = await _battleLink.InviteAsync(partner);
        BattleLogLine(result == null ? $"Invite failed: {_battleLink.LastError}" : $"Invite sent to @{partner}.");
        _linkState = _battleLink.State;
        RaiseBattleLinkProps();
    }

    private async Task BattleAcceptAsync()
    {
        // Accepting uses the pair id from the last known link state and is only possible while a
        // pairing awaits confirmation.
        if (_battleLink == null || !BattleIsConfirming) return;
        var result = await _battleLink.AcceptAsync(_linkState.PairId);
        BattleLogLine(result == null ? $"Accept failed: {_battleLink.LastError}" : $"You accepted the link with @{_linkState.Partner}.");
        _linkState = _battleLink.State;
        RaiseBattleLinkProps();
    }

    private async Task BattleUnpairAsync()
    {
        if (_battleLink == null) return;
        await _battleLink.UnpairAsync();
        BattleLogLine("Link removed.");
        // Any running twist is ended once the pairing is gone.
        EndTwist("Link removed.");
        _linkState = _battleLink.State;
        RaiseBattleLinkProps();
    }

    private void RaiseBattleLinkProps()
    {
        // Every property derived from _linkState, _linkOnline or the username, raised together
        // after any link change.
        foreach (var p in new[] { nameof(BattleLinkOnline), nameof(BattleIsLinked), nameof(BattleIsConfirming),
                                  nameof(BattleShowAccept), nameof(BattleIsUnlinked), nameof(BattlePairCode),
                                  nameof(BattlePartnerName), nameof(BattleLinkStatus), nameof(BattleMyUsername) }) OnPropertyChanged(p);
    }

    // ------------------------------------------------------------- wheels

    public string BattleLoserSpinsWheel
    {
        get => _bt.LoserSpinsWheel;
        // An empty value, such as a selector can send while its choices are rebuilt, never
        // replaces the stored wheel; an unchanged value skips the save and hello.
        set { if (string.IsNullOrEmpty(value) || value == _bt.LoserSpinsWheel) return; _bt.LoserSpinsWheel = value; OnPropertyChanged(); SaveSettingsDebounced(); QueueBattleHello(); }
    }
    public string BattleNobodyWinsWheel
    {
        get => _bt.NobodyWinsWheel;
        set { if (string.IsNullOrEmpty(value) || value == _bt.NobodyWinsWheel) return; _bt.NobodyWinsWheel = value; OnPropertyChanged(); SaveSettingsDebounced(); QueueBattleHello(); }
    }

    private void RefreshBattleWheelChoices()
    {
        // Wheel 1 always uses id "1"; extra wheels use their config id as a string.
        var list = new List<BattleWheelChoice> { new("1", BattleWheelName("1")) };
        list.AddRange(ExtraWheels.Select(w => new BattleWheelChoice(w.Config.Id.ToString(), w.Name)));
        // The list is only rebuilt when it differs, so an unchanged list keeps its selection
        // untouched.
        if (!list.SequenceEqual(BattleWheelChoices))
        {
            BattleWheelChoices.Clear();
            foreach (var c in list) BattleWheelChoices.Add(c);
        }
        // Re-raised at Loaded priority, after the bindings have taken in the rebuilt list, so the
        // stored selection resolves against the new choices.
        _dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        { OnPropertyChanged(nameof(BattleLoserSpinsWheel)); OnPropertyChanged(nameof(BattleNobodyWinsWheel)); }));
    }

    private ExtraWheel? BattleExtraWheel(string id) =>
        ExtraWheels.FirstOrDefault(w => w.Config.Id.ToString() == id);

    private string BattleWheelName(string id)
    {
        // A null, empty or "1" id means Wheel 1; an unknown extra id also falls back to the name
        // "Wheel 1".
        if (id == null || id == "" || id == "1")
            return string.IsNullOrWhiteSpace(WheelName) ? "Wheel 1" : WheelDisplayName;
        return BattleExtraWheel(id)?.Name ?? "Wheel 1";
    }

    private bool BattleWheelReady(string id)
    {
        if (!CanWheelSpin) return false;
        // Spinning needs wheel access overall plus the chosen wheel switched on; an unknown extra
        // id counts as not ready.
        return id == null || id == "" || id == "1" ? WheelSpinEnabled : (BattleExtraWheel(id)?.Config.Enabled ?? false);
    }

    private void SpinBattleWheel(string id, string who)
    {
        var name = BattleWheelName(id);
        // Checks run in order: a dry simulation only logs, then "Disable triggers", then whether
        // the wheel is ready.
        if (TwistSimDry) { BattleLogLine($"(sim) {name} would spin now."); return; }
        if (DisablePiShockTriggers)
        {
            BattleLogLine($"{name} didn't spin — \"Disable triggers\" is on.");
            return;
        }
        if (!BattleWheelReady(id))
        {
            BattleLogLine($"{name} didn't spin — it's switched off (turn it on on its Wheel page).");
            return;
        }
        var ew = id == null || id == "" || id == "1" ? null : BattleExtraWheel(id);
        if (ew != null) TriggerExtraWheel(ew, who, 1, false);
        else TriggerWheel(who, 1, false);
    }

    // ------------------------------------------------------ availability

    private void RefreshTwistAvailability()
    {
        // An empty note means the twist is usable; any text marks it unavailable, which drops it
        // from the hello and from the proposals.
        const string needsAllow = "Needs \"Allow commands from my partner\" — it hits both streamers.";
        foreach (var o in BattleTwistOptions)
        {
            string note = o.Id switch
            {
                "wildcardrage" => !_bt.AllowIncoming ? needsAllow : (CanRageMode ? "" : "Needs Rage Mode access."),
                "crossfire" or "swapseats" or "sniper" or "winnersrevenge" or "randombargain" => _bt.AllowIncoming ? "" : needsAllow,
                "sharedrevolver" =>
                    !_bt.AllowIncoming ? needsAllow
                    : !RouletteEnabled || !CanProFeatures ? "Switch Russian Roulette on (its own page) first."
                    : "",
                "openseason" => OpenSeason.Enabled && EntitledFor(OpenSeason) ? "" : "Switch Open Season on (its own page) first.",
                "triggerhappy" => TriggerHappy.Enabled && EntitledFor(TriggerHappy) ? "" : "Switch Trigger Happy on (its own page) first.",
                "jumpscarelead" => CanJumpscares ? "" : "Needs Jumpscares.",
                "confused" => BattleWheelReady("1") && ConfusedOtherWheels().Length != 0 ? "" : "Needs Wheel 1 AND at least one other wheel switched on.",
                "gofishing" => CanFishing && Fishing.Enabled ? "" : "Switch Live Bait on (its own page) first.",
                "loserspins" => BattleWheelReady(_bt.LoserSpinsWheel) ? "" : $"Switch {BattleWheelName(_bt.LoserSpinsWheel)} on first (or pick another wheel below).",
                "nobodywins" => BattleWheelReady(_bt.NobodyWinsWheel) ? "" : $"Switch {BattleWheelName(_bt.NobodyWinsWheel)} on first (or pick another wheel below).",
                _ => "",
            };
            o.Note = note;
        }
    }

    // ------------------------------------------------------------ link

    private void OnBattleLinkMessage(string type, System.Text.Json.JsonElement data)
    {
        // Message types not listed below are ignored.
        switch (type)
        {
            case "pair_update":
                // "state" is read only when the payload is a JSON object; otherwise it is treated
                // as empty and nothing is logged.
                var state = data.ValueKind == System.Text.Json.JsonValueKind.Object && data.TryGetProperty("state", out var st) ? st.GetString() : "";
                if (state == "active") BattleLogLine("Link is live — both of you accepted.");
                if (state == "none")
                {
                    var why = data.TryGetProperty("why", out var w) ? w.GetString() : "";
                    BattleLogLine("Link ended" + (string.IsNullOrEmpty(why) ? "." : ": " + why + "."));
                    EndTwist("Link ended.");
                }
                // The hello after every pair update is not awaited.
                BattleHelloAsync();
                break;
            case "battle_twist":
                // The relay's roll is parsed and activated the same way as the roll
                // BattleStartAsync returns.
                ActivateTwist(BattleLinkClient.ParseRoll(data));
                break;
            case "battle_result":
                OnBattleResultAgreed(data);
                break;
            case "partner_cmd":
                OnPartnerCommand(data);
                break;
            case "revolver":
                OnRevolverMessage(data);
                break;
        }
    }

    // ------------------------------------------------- battle boundaries

    private void OnBattleStarted(BattleSnapshot snap)
    {
        _lastBattleSnap = snap;
        // Per-battle flags are reset before anything else, and a simulated twist gives way to a
        // real battle.
        _simBonus = false;
        _battleIsWithPartner = false;
        if (_twistIsSim) EndTwist("A real battle started.");
        RetimeTwist(snap);
        UpdateBattleNowText();

        if (_battleLink == null || !BattleIsLinked) return;           // unlinked battles are normal and cost nothing
        var opponent = snap.Opponent?.Username ?? "";
        if (!snap.OneVsOne || opponent.Length == 0)
        {
            BattleLogLine("Battle isn't a 1v1 with a known opponent — no twist.");
            return;
        }
        // Usernames are compared case-insensitively against the partner held in the link state.
        if (!string.Equals(opponent, _linkState.Partner, StringComparison.OrdinalIgnoreCase))
        {
            BattleLogLine($"Battling @{opponent}, not your linked partner @{_linkState.Partner} — no twist.");
            return;
        }

        _battleIsWithPartner = true;
        var proposals = BuildTwistProposals();
        proposals["timing"] = new Dictionary<string, object?>
        {
            ["endsInMs"] = (long)Math.Max(0, (BattleEndOf(snap) - DateTime.UtcNow).TotalMilliseconds),
            ["duration"] = Math.Max(60, snap.DurationSeconds),
        };
        // The relay call runs off the UI thread, and the roll is activated back on the dispatcher.
        Task.Run(async () =>
        {
            var roll = await _battleLink.BattleStartAsync(snap.BattleId, opponent, proposals);
            if (roll == null) { BattleLogLine("The relay didn't answer the battle start — no twist this time."); return; }
            await _dispatcher.InvokeAsync(() => ActivateTwist(roll));
        });
    }

    private Dictionary<string, object?> BuildTwistProposals()
    {
        var r = new Dictionary<string, object?>();
        void put(string id, double max, double min)
        {
            // Skips twists that are switched off or have a note. BagPacket can return null, and
            // the id is then still sent, with a null value.
            if (!_bt.IsEnabled(id) || !CanUseTwist(id)) return;
            r[id] = BagPacket(id, max, min);
        }
        // Lucky Gift and Random Bargain accept any gift from 1 coin up to their max.
        put("luckygift", _bt.LuckyGiftMaxCoins, 1);
        put("randombargain", _bt.BargainMaxCoins, 1);
        put("wildcardrage", _bt.WildcardMaxCoins, _bt.WildcardMinCoins);
        return r;
    }

    /// <summary>The twist needs nothing more here (no note on its option).</summary>
    private bool CanUseTwist(string id) =>
        BattleTwistOptions.FirstOrDefault(o => o.Id == id) is { HasNote: false };

    /// <summary>A gift twist's proposal: one random catalog gift costing <paramref name="min"/> to
    /// <paramref name="max"/> coins that isn't already a trigger here; null when none fits.</summary>
    private Dictionary<string, object?>? BagPacket(string id, double max, double min)
    {
        // Bounds are inclusive. With min 1500 and max 5000, a 1500-coin gift fits but a 5001-coin
        // gift does not; gifts without a positive id or already used as triggers are skipped.
        var bag = GiftCatalogItems
            .Where(g => g.GiftId > 0 && g.DiamondCost >= min && g.DiamondCost <= max && !IsGiftAlreadyATrigger(g))
            .ToList();
        if (bag.Count == 0) return null;
        // Each fitting gift is equally likely to be picked, using _twistRandom.
        var g = bag[_twistRandom.Next(bag.Count)];
        return new Dictionary<string, object?>
        {
            ["id"] = g.GiftId,
            ["name"] = g.Name,
            ["coins"] = g.DiamondCost,
            ["image"] = g.ImageUrl ?? string.Empty,
        };
    }

    private bool IsGiftAlreadyATrigger(GiftCatalogItem g)
    {
        // A lookup that throws counts as "not a trigger", so the gift stays in the bag.
        try { return FindMapping(g.GiftId, g.Name, g.ImageHash, g.ImageUrl) != null || IsRageGift(g.GiftId, g.Name, g.ImageHash) || IsRouletteGift(g.GiftId, g.Name, g.ImageHash) || IsWheelGift(g.GiftId, g.Name, g.ImageHash); }
        catch { return false; }
    }
}
