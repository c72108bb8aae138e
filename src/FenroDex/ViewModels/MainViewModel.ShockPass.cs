using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.ViewModels
{
    /// <summary>
    /// The coded Shock Pass: viewers granted by hand fire the toys from chat
    /// with a prefixed command.
    ///
    /// The guarantees — intensity reject-by-default, duration clamp, cooldown,
    /// the daily cap, the queue limit and the "PiShock triggers are off"
    /// feature switch — all live here. Grants are capped at 100 people.
    /// </summary>
    public sealed partial class MainViewModel
    {
        // --------------------------------------------------------------
        // The surface's own state
        // --------------------------------------------------------------

        private bool _shockPassEnabled;
        /// <summary>
        /// Defaults for a fresh start; the setters below clamp anything assigned later.
        /// </summary>
        private string _shockPassPrefix = "#";
        private int _shockPassCooldownSeconds = 30;
        private double _shockPassBeepSeconds = 1.0;
        private int _shockPassMaxIntensity = 100;
        private double _shockPassMaxDurationSeconds = 15.0;
        private bool _shockPassAnnounceDenials = true;
        private bool _shockPassClampInsteadOfReject = true;
        private bool _devCommandsEnabled;
        private string _newShockPassUsername = string.Empty;
        private string _shockPassTensPresetId = string.Empty;

        /// <summary>The saved grant list (shock-pass.json).</summary>
        private readonly ShockPassService _shockPassStore = new();

        /// <summary>When each pass (by grant id) last fired, for the cooldown.</summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _shockPassLastUse = new();

        /// <summary>The developer's own pass: no username, so it only ever matches the saved user id.</summary>
        private readonly ShockPassGrant _devShockPass = new();

        /// <summary>The TikTok user id the dev pass answers to.</summary>
        private string DevShockPassUserId => _devShockPass.UserId;

        /// <summary>Why the last spin command was refused; null when the first wheel could take it.</summary>
        private string? _shockPassSpinDenial;

        /// <summary>The chat word for the TENS preset command, as the denials name it.</summary>
        private string ShockPassTensPresetLabel => ShockPassTensPreset()?.Name ?? "tens";

        /// <summary>
        /// Every add, remove or grant property change is saved to the store.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ShockPassGrant> ShockPassGrants { get; } = new();

        public bool ShockPassEnabled
        {
            get => _shockPassEnabled;
            set => SetField(ref _shockPassEnabled, value);
        }

        public string ShockPassPrefix
        {
            get => _shockPassPrefix;
            set
            {
                // One character exactly. A space or a second character would
                // either never match or fire the whole hint mid-sentence.
                var raw = (value ?? string.Empty).Trim();
                // Only the first character is kept, so "abc" becomes "a". Empty or blank input
                // becomes "#".
                var normalized = string.IsNullOrEmpty(raw) ? "#" : raw[..1];
                // The hint is only re-raised when the stored prefix actually changed.
                if (SetField(ref _shockPassPrefix, normalized))
                    OnPropertyChanged(nameof(ShockPassSyntaxHint));
            }
        }

        /// <summary>
        /// The prefix as a character, for the parser and the chat matchers.
        /// An empty or corrupted stored value falls back to '#' rather than
        /// returning something that could never be typed, so one bad setting
        /// can't lock the wearer out of their own toys.
        /// </summary>
        private char ShockPassPrefixChar =>
            string.IsNullOrEmpty(ShockPassPrefix) ? '#' : ShockPassPrefix[0];

        public string ShockPassSyntaxHint
        {
            get
            {
                var p = ShockPassPrefix;
                return $"{p}50/7 = shock 50% for 7s   ·   {p}75/2 = shock 75% for 2s   ·   {p}v/40/3 = vibrate 40% for 3s   ·   {p}beep = beep\n{p}tens = the TENS preset   ·   {p}tens/10/15 = TENS level 10 (1-15) for 15s (15s max)   ·   {p}spin = spin the first wheel";
            }
        }

        public int ShockPassCooldownSeconds
        {
            get => _shockPassCooldownSeconds;
            // Setting 0 turns the cooldown off, since no wait is shorter than zero seconds.
            set => SetField(ref _shockPassCooldownSeconds, Math.Clamp(value, 0, 3600));
        }

        public double ShockPassBeepSeconds
        {
            get => _shockPassBeepSeconds;
            // Beep length. It is also the length any command without its own duration falls back
            // to.
            set => SetField(ref _shockPassBeepSeconds, Math.Clamp(value, 0.1, 60));
        }

        public int ShockPassMaxIntensity
        {
            get => _shockPassMaxIntensity;
            // In this file it only seeds new grants; existing grants keep the ceiling they were
            // granted with.
            set => SetField(ref _shockPassMaxIntensity, Math.Clamp(value, 0, 100));
        }

        public double ShockPassMaxDurationSeconds
        {
            get => _shockPassMaxDurationSeconds;
            set => SetField(ref _shockPassMaxDurationSeconds, Math.Clamp(value, 0.1, 60));
        }

        public bool ShockPassAnnounceDenials
        {
            get => _shockPassAnnounceDenials;
            set => SetField(ref _shockPassAnnounceDenials, value);
        }

        public bool ShockPassClampInsteadOfReject
        {
            get => _shockPassClampInsteadOfReject;
            set => SetField(ref _shockPassClampInsteadOfReject, value);
        }

        public bool DevCommandsEnabled
        {
            get => _devCommandsEnabled;
            set
            {
                // An unchanged value returns here, so setting it again neither resets the cooldown
                // nor logs or saves.
                if (!SetField(ref _devCommandsEnabled, value)) return;
                // Re-arm on the next command instead of inheriting the cooldown
                // the previous session left on what the user just turned on.
                _shockPassLastUse.TryRemove(_devShockPass.Id, out _);
                DebugLog(value ? "[ShockPass] Dev commands on" : "[ShockPass] Dev commands off");
                SaveSettingsDebounced();
            }
        }

        public string NewShockPassUsername
        {
            get => _newShockPassUsername;
            // Keeps the grant button's enabled state in step with the text box.
            set { if (SetField(ref _newShockPassUsername, value)) GrantShockPassCommand.RaiseCanExecuteChanged(); }
        }

        // --------------------------------------------------------------
        // Commands
        // --------------------------------------------------------------

        public RelayCommand ShowShockPassCommand { get; private set; } = null!;
        public RelayCommand GrantShockPassCommand { get; private set; } = null!;
        public RelayCommand ClearShockPassLogCommand { get; private set; } = null!;
        public RelayCommand<ShockPassGrant> RevokeShockPassCommand { get; private set; } = null!;

        public bool IsShockPassPage => CurrentPage == AppPage.ShockPass;

        /// <summary>
        /// The tiers this rolls out at: Elite and Owner only. The list is
        /// granted by hand and "until you remove it".
        /// </summary>
        public bool CanShockPass
        {
            get
            {
                var tier = _discordTier;
                // Case-sensitive: only these exact lower-case tier strings pass.
                return tier == "elite" || tier == "owner";
            }
        }

        public bool HasShockPassGrants => ShockPassGrants.Count > 0;

        // --------------------------------------------------------------
        // Load / save / grants
        // --------------------------------------------------------------

        /// <summary>
        /// Sets up the commands and loads the saved grants, so the page never
        /// renders an unbound collection.
        /// </summary>
        private void InitializeShockPass()
        {
            ShowShockPassCommand = new RelayCommand(
                () => NavigateGated(AppPage.ShockPass, CanShockPass, "Shock Pass"));
            GrantShockPassCommand = new RelayCommand(GrantShockPass, () => !string.IsNullOrWhiteSpace(NewShockPassUsername));
            ClearShockPassLogCommand = new RelayCommand(() => ShockPassLog.Clear());
            RevokeShockPassCommand = new RelayCommand<ShockPassGrant>(RevokeShockPass);

            try
            {
                // Loaded grants are added before the CollectionChanged handler exists, so loading
                // doesn't save once per grant; their PropertyChanged is hooked by hand here
                // instead. A failed load leaves the list empty.
                foreach (var grant in _shockPassStore.Load())
                {
                    ShockPassGrants.Add(grant);
                    grant.PropertyChanged += OnShockPassGrantChanged;
                }
            }
            catch (Exception ex) { DebugLog("[ShockPass] Load failed: " + ex.Message); }

            // From here on, every add or remove re-hooks grant changes and saves the whole list.
            ShockPassGrants.CollectionChanged += (_, e) =>
            {
                foreach (var grant in e.NewItems?.OfType<ShockPassGrant>() ?? Enumerable.Empty<ShockPassGrant>())
                    grant.PropertyChanged += OnShockPassGrantChanged;
                foreach (var grant in e.OldItems?.OfType<ShockPassGrant>() ?? Enumerable.Empty<ShockPassGrant>())
                    grant.PropertyChanged -= OnShockPassGrantChanged;
                OnPropertyChanged(nameof(HasShockPassGrants));
                SaveShockPass();
            };
        }

        private void OnShockPassGrantChanged(object? sender, PropertyChangedEventArgs e) => SaveShockPass();

        private void SaveShockPass()
        {
            try { _shockPassStore.SaveSnapshot(ShockPassGrants); }
            catch (Exception ex) { DebugLog("[ShockPass] Save failed: " + ex.Message); }
        }

        private void GrantShockPass()
        {
            var name = ShockPassGrant.Normalize(NewShockPassUsername);
            if (string.IsNullOrWhiteSpace(name))
            {
                StatusMessage = "Type the @username you want to give access to.";
                return;
            }

            // An existing grant is re-enabled rather than duplicated, with its limits, counts and
            // cooldown left as they were. This runs before the 100 cap, so a full list can still
            // re-enable someone.
            var existing = ShockPassGrants.FirstOrDefault(g => g.Username == name);
            if (existing != null)
            {
                existing.IsEnabled = true;
                existing.NotifyStatusChanged();
                SaveShockPass();
                NewShockPassUsername = string.Empty;
                StatusMessage = $"🎟️ @{name} already has a Shock Pass — it's active.";
                LogShockPass($"@{name} already had a pass (re-enabled)");
                return;
            }

            if (ShockPassGrants.Count >= 100)
            {
                StatusMessage = "Shock Pass is capped at 100 people.";
                return;
            }

            var grant = new ShockPassGrant
            {
                Username = name,
                GrantedUtc = DateTime.UtcNow,
                // A fresh grant gets the current General tab limits.
                MaxIntensity = ShockPassMaxIntensity,
                MaxDurationSeconds = ShockPassMaxDurationSeconds,
                TargetDevice = "All",
            };
            // Newest first. The insert raises CollectionChanged, which hooks the grant and saves,
            // so no explicit save is needed.
            ShockPassGrants.Insert(0, grant);
            _shockPassLastUse.TryRemove(grant.Id, out _);
            NewShockPassUsername = string.Empty;
            StatusMessage = $"🎟️ @{name} has a Shock Pass — until you remove it.";
            LogShockPass($"granted to @{name}");
        }

        private void RevokeShockPass(ShockPassGrant? grant)
        {
            if (grant == null) return;
            // Removing raises CollectionChanged, which unhooks and saves. The cooldown entry goes
            // too, so no stamp is kept under the revoked id.
            ShockPassGrants.Remove(grant);
            _shockPassLastUse.TryRemove(grant.Id, out _);
            StatusMessage = $"🎟️ Shock Pass revoked for @{grant.Username}.";
            LogShockPass($"revoked for @{grant.Username}");
        }

        /// <summary>
        /// Starts each stream's use count at zero. The cooldown clock
        /// restarts too.
        /// </summary>
        private void ResetShockPassStreamUses()
        {
            foreach (var grant in ShockPassGrants)
                grant.UsesThisStream = 0;
            // With every stamp cleared, the first command of the new stream is never held back by
            // a cooldown from the last one.
            _shockPassLastUse.Clear();
            SaveShockPass();
        }

        // --------------------------------------------------------------
        // The command path
        // --------------------------------------------------------------

        /// <summary>
        /// Runs on the chat thread. Returns NOTHING to chat unless the
        /// tester has asked for denials — the whole point of the surface is
        /// that the audience never sees it happen.
        /// </summary>
        private void ProcessShockPassCommand(string username, string? userId, string nickname, string message)
        {
            var passesOn = ShockPassEnabled && CanShockPass;
            // Dev commands get past this point even when the pass surface is off or the tier
            // doesn't allow it.
            if (!passesOn && !DevCommandsEnabled) return;
            // A cheap first-character check, ignoring leading spaces, keeps ordinary chat away
            // from the parser.
            if (string.IsNullOrWhiteSpace(message) || message.TrimStart().FirstOrDefault() != ShockPassPrefixChar) return;

            var outcome = ShockPassCommandParser.TryParse(message, ShockPassPrefixChar, out var command, out var parseError);
            if (outcome == ShockPassParseOutcome.NotACommand) return;

            // Everything past this line touches ShockPassGrants, the log and the
            // page-visible state — all UI-thread-owned, per this class's own rule.
            _dispatcher.Invoke(() => HandleShockPassCommand(userId ?? string.Empty, username, passesOn, outcome,
                message, parseError ?? string.Empty, command!, nickname));
        }

        /// <summary>
        /// The earlier inline handling of a parsed Shock Pass command. Chat commands now go through
        /// HandleShockPassCommand, which also refuses a paused pass or an action the pass doesn't allow and
        /// sends TENS and spins to the TENS preset and the wheel.
        /// </summary>
        private void ProcessShockPassCommandInline(string username, string? userId, bool passesOn,
            ShockPassParseOutcome outcome, ShockPassCommand command, string? parseError)
        {
                // A malformed command only gets an answer when denials are announced; otherwise
                // nothing is said.
                if (outcome == ShockPassParseOutcome.Invalid)
                {
                    if (ShockPassAnnounceDenials)
                        SendShockPassNoticeAsync(username, parseError ?? "couldn't read that");
                    return;
                }

                var grant = ShockPassGrants.FirstOrDefault(g => g.Matches(username, userId));
                // The dev pass applies only when all of these hold: no grant matched, passes are
                // on, dev commands are on, and the user id is the saved one.
                bool isDev = grant == null && passesOn && DevCommandsEnabled && userId == DevShockPassUserId;

                // Not granted, i.e. ordinary chat: the page does nothing and
                // says nothing, so a stranger finds out exactly nothing by
                // typing the prefix at our wearer.
                if (grant == null && !isDev) return;

                string applied;
                int appliedIntensity;
                double appliedDuration;

                // A Shock Pass hit bypasses the "fully manual" switch on
                // purpose: manual-only exists to stop CHANNEL sources, and a
                // granted pass is the tester's own explicit grant.
                if (isDev)
                {
                    // The dev path skips the grant checks, the spin and TENS gates and the
                    // cooldown, and spends no use. FireShockPass still holds it to the global
                    // caps.
                    if (!FireShockPass(_devShockPass, username, command, out applied, out appliedIntensity, out appliedDuration))
                        return;
                    LogShockPass($"DEV @{username} fired {applied}");
                    PlayNotificationSound(force: true);
                    return;
                }

                // The grant floors are the HARD ceiling, and — exactly like
                // the hard limits — reject is the default: a command over the
                // line gets nobody's toys. Clamping to the grant is a choice
                // (per grant, or globally), never something a 40% commander
                // can opt into by typing "99".
                if (!ShockPassClampInsteadOfReject)
                {
                    // Checks run in order: device, intensity, length. The first one over the limit
                    // stops the command.
                    if (grant!.TargetDevice != ShockPassGrant.TargetDeviceAny
                        && !string.Equals(command.OwnerDevice, grant.TargetDevice, StringComparison.OrdinalIgnoreCase))
                    {
                        if (ShockPassAnnounceDenials)
                            SendShockPassNoticeAsync(username, $"that's aimed at {command.OwnerDevice} and your pass is for {grant.TargetDevice}");
                        return;
                    }
                    // A beep always fires at 0%, so its intensity is never held against the grant.
                    if (command.Action != ShockPassActionKind.Beep
                        && command.Intensity is { } i && i > grant.MaxIntensity)
                    {
                        if (ShockPassAnnounceDenials)
                            SendShockPassNoticeAsync(username, $"{i}% is over your {grant.MaxIntensity}% limit (try /{grant.MaxIntensity})");
                        return;
                    }
                    // Length is checked for every action, beeps included.
                    if (command.DurationSeconds is { } d && d > grant.MaxDurationSeconds)
                    {
                        if (ShockPassAnnounceDenials)
                            SendShockPassNoticeAsync(username, $"{d:0.#}s is over your {grant.MaxDurationSeconds:0.#}s length limit");
                        return;
                    }
                }

                // Checked BEFORE the cooldown is spent: a denied wheel spin
                // (off, loader missing, visit cap, Multi Wheel busy) is not
                // a use. Every other action below is allowed by the string
                // gate above, so this is the one gate a grant command can
                // trip on its own.
                if (command.Action == ShockPassActionKind.Spin)
                {
                    // The last spin result is stored either way, and cleared on success. Only
                    // wheel 1 is checked.
                    string? spinDeny = WheelIsOn(1)
                        ? (_shockPassSpinDenial = null)
                        : (_shockPassSpinDenial = "that wheel's not part of the game right now — fully switched off, or already reserved for a character room");
                    if (spinDeny != null)
                    {
                        // Stated, never spun and never charged — this is
                        // the confirmation that makes a doorstep denial OK.
                        StatusMessage = $"🎟️ @{grant.Username}'s {spinDeny}";
                        if (ShockPassAnnounceDenials)
                            SendShockPassNoticeAsync(username, spinDeny);
                        return;
                    }
                }

                // One set of spin bounds, whatever the data files happen to
                // hold: absurd input becomes a real, planned spin with a
                // defensible number. Wheels 2 and 3 — the two toys' own
                // wheels — are where tens/spin land, never the reward wheel.
                if (command.Action == ShockPassActionKind.Spin)
                    command = ShockPassCommandParser.WithBounds(command, minimumSpins: 11, maximumSpins: 100, maximumWheel: 3);

                // Checked HERE — before the cooldown is spent and before
                // anything enters the queue — so a grant command against an
                // unmapped wheel says so instead of paying a stale preset.
                if (command.Action == ShockPassActionKind.Tens && ShockPassTensPreset() == null)
                {
                    StatusMessage = $"🎟️ @{grant.Username}'s !{ShockPassTensPresetLabel} preset isn't mapped to any TENS level on this tab.";
                    if (ShockPassAnnounceDenials)
                        SendShockPassNoticeAsync(username, $"the {ShockPassTensPresetLabel} preset isn't set up");
                    return;
                }

                // The cooldown is per grant id, and no stamp means the command fires. Example:
                // with 30 s set and a last use 12 s ago, the reply is "cooldown — 18 more
                // seconds".
                if (_shockPassLastUse.TryGetValue(grant.Id, out var last))
                {
                    var waited = (DateTime.UtcNow - last).TotalSeconds;
                    if (waited < ShockPassCooldownSeconds)
                    {
                        if (ShockPassAnnounceDenials)
                            SendShockPassNoticeAsync(username, $"cooldown — {ShockPassCooldownSeconds - waited:0} more seconds");
                        return;
                    }
                }

                // A use is spent only when FireShockPass queued the action; a refusal there costs
                // nothing.
                if (!FireShockPass(grant!, username, command, out applied, out appliedIntensity, out appliedDuration))
                    return;

                SpendShockPassUse(grant);
                LogShockPass($"@{username} fired {applied}");
                PlayNotificationSound();
        }

        /// <summary>
        /// Builds and queues the action. Applies the parser's bounds a second
        /// time, deliberately: the parser is the documented boundary, this
        /// method is the one place a command becomes PiShock traffic, and a
        /// future caller mustn't be able to route around the ceiling.
        /// </summary>
        private bool FireShockPass(ShockPassGrant grant, string username, ShockPassCommand command,
            out string applied, out int appliedIntensity, out double appliedDuration)
        {
            var action = command.ActionType;
            // A granted pass never goes past its own ceiling, whichever way
            // over-limit commands are handled.
            bool isDevPass = ReferenceEquals(grant, _devShockPass);
            // The tighter of the global and grant ceilings wins. For example, a global 80% with a
            // grant of 50% caps at 50%. The dev pass is held to the global ceilings only.
            var intensityCap = isDevPass ? MaxIntensityAllowed : Math.Min(MaxIntensityAllowed, grant.MaxIntensity);
            var durationCap = isDevPass ? MaxDurationAllowedSeconds : Math.Min(MaxDurationAllowedSeconds, grant.MaxDurationSeconds);
            // Math.Clamp throws when its maximum is below its minimum, so a negative cap is
            // floored at 0 first. A missing intensity counts as 0.
            var intensity = command.Action == ShockPassActionKind.Beep
                ? 0
                : Math.Clamp(command.Intensity ?? 0, 0, Math.Max(0, intensityCap));
            // No duration means the beep length. Only an upper bound applies: 20 s against a 15 s
            // cap becomes 15 s.
            var duration = Math.Min(command.DurationSeconds ?? ShockPassBeepSeconds, durationCap);
            // The out values are set before any gate, so every return path leaves them assigned,
            // as the language requires.
            applied = command.Action == ShockPassActionKind.Beep
                ? $"{action} {duration:0.#}s"
                : $"{action} {intensity}% for {duration:0.#}s";

            appliedIntensity = intensity;
            appliedDuration = duration;

            // The master switch, the daily limit and the queue size are checked in that order.
            // Each refusal sets the status line and returns false.
            if (DisablePiShockTriggers) { StatusMessage = "PiShock triggers are switched off — Shock Pass command ignored."; return false; }
            if (IsDailyLimitReached()) { StatusMessage = $"Daily trigger limit reached ({DailyMaxTriggers})."; return false; }

            var queueMax = PiShockMaxQueueSize;
            // CompareExchange with equal values is an atomic read of the pending count. A maximum
            // of 0 or less means no limit.
            if (queueMax > 0 && Interlocked.CompareExchange(ref _piShockQueuePending, 0, 0) >= queueMax)
            {
                StatusMessage = $"PiShock queue full ({queueMax} pending).";
                return false;
            }

            // A blank target on the grant means every device.
            var target = string.IsNullOrWhiteSpace(grant.TargetDevice) ? "All" : grant.TargetDevice;

            // The trigger is recorded under the grant id, so each pass counts separately.
            RecordTrigger($"shockpass:{grant.Id}");
            PlayNotificationSound();
            RecordRecentShock(username,
                ReferenceEquals(grant, _devShockPass) ? "🎟️ Shock Pass (dev)" : "🎟️ Shock Pass", action, intensity, duration, true, false);
            RecordActionStat(action, intensity, duration);
            AnnounceToTikTok(TikTokAnnounceKind.ShockPass, username, null, action, intensity, duration, null);

            // The count rises before the write, so it can't trail an item already in the channel.
            // It goes back down if the write is refused.
            Interlocked.Increment(ref _piShockQueuePending);
            if (!_piShockQueue.Writer.TryWrite(
                () => ExecutePiShockActionAsync(action, intensity, duration, target, false)))
            {
                Interlocked.Decrement(ref _piShockQueuePending);
                StatusMessage = "PiShock queue is full — Shock Pass command dropped.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tells a pass holder in the LIVE chat why a command did nothing (only sent when
        /// denials are announced); the line also goes into the Shock Pass log.
        /// </summary>
        private async Task SendShockPassNoticeAsync(string username, string notice)
        {
            // Stripping a leading @ keeps the mention from reading "@@name".
            var text = $"@{username.TrimStart('@')} {notice}";
            // Logged before the chat checks, so the log keeps the notice even when nothing is
            // posted.
            LogShockPass("told " + text);
            if (!TikTokChatEnabled || !CanTikTokChat || !IsTikTokLoggedIn)
                return;
            var result = await GetTikTokPoster().EnqueueAsync(Username ?? string.Empty, text);
            LogTikTok(result.Success ? "posted: " + text : "skipped (" + result.Detail + "): " + text);
        }

        private void SpendShockPassUse(ShockPassGrant grant)
        {
            // The cooldown clock starts at the moment the use is spent.
            _shockPassLastUse[grant.Id] = DateTime.UtcNow;
            grant.UsesThisStream++;
            grant.LifetimeUses++;
            grant.LastUsedUtc = DateTime.UtcNow;
            grant.NotifyLedgerChanged();
            SaveShockPass();
        }

        public string ShockPassTensPresetId
        {
            // Reads back the RESOLVED id rather than the stored one, so the
            // picker shows the preset that actually applies.
            get => ShockPassTensPreset()?.Id ?? _shockPassTensPresetId;
            set
            {
                // ComboBox round-trips can hand back null; treat that as "no
                // change" rather than writing a null into a non-nullable
                // setting the next Preset lookup would crash on.
                if (value == null)
                    return;
                // An equal value returns without notifying or saving.
                if (_shockPassTensPresetId == value)
                    return;
                _shockPassTensPresetId = value;
                OnPropertyChanged(nameof(ShockPassTensPresetId));
                SaveSettingsDebounced();
            }
        }
    }
}
