using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using FenroDex.Models;
using FenroDex.Services;
using System.Collections.Concurrent;
using FenroDex.Services.Plinko;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FenroDex.Services.Tens;
using FenroDex.Services.Fishing;

namespace FenroDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        // ==========================================================
        // Discord / license
        // ==========================================================

        private readonly SecureSecretsService _secureSecretsService;
        private DiscordLicenseService? _licenseService;

        /// <summary>The licence server client; it reads <see cref="DiscordBaseUrl"/> on every call.</summary>
        private DiscordLicenseService _license => _licenseService ??= new DiscordLicenseService(
            () => DiscordBaseUrl, _secureSecretsService.LoadSecretAsync, _secureSecretsService.SaveSecretAsync);

        private string _discordTier = "none";
        private string _discordAvatarUrl = string.Empty;
        private ImageSource? _discordAvatarImage;
        private bool _discordLinkBusy;
        private string _discordStatusText = string.Empty;
        private bool _isInGracePeriod;
        private int _graceDaysRemaining;
        private string _licenseLastVerifiedText = string.Empty;
        private string _licenseLastPaidTier = string.Empty;
        private DateTime? _licenseGraceStartedUtc;
        private DateTime? _licenseLastConfirmedUtc;
        private System.Timers.Timer? _licenseRevalidateTimer;
        private bool _piShock2Entitled;

        /// <summary>Friendly label for the tier the user holds (read-only badge in Settings).</summary>
        public string DiscordTierLabel => _discordTier switch
        {
            "owner"    => "Owner 👑",
            "elite"    => "Elite 💎",
            "licensed" => "Licensed (Pro) 🟢",
            "beta"     => "Beta Tester 🧪",
            "free"     => "Free",
            "unknown"  => "Unknown (couldn't reach server)",
            _          => "—"
        };

        /// <summary>The claimed features each role unlocks.</summary>
        public string DiscordFeaturesText => _discordTier switch
        {
            "owner"    => "Full access — every feature, no limits.",
            "elite"    => "Everything in Pro, plus the show features: Wheel Spin (up to 10 wheels), Open Season, Fuzzy Buzzy Special, Trigger Happy, Plinko, Jumpscares, Word Hunt, Hangman, Emoji Hunt, Shock Pass, Fanbase rewards, TikTok chat announcements, a second PiShock account, and Priority Support.",
            "licensed" => "Full toolkit: unlimited mappings, Likes Trigger, random intensities & Random Action, Rage Mode, Russian Roulette & Double Trouble, Sound Commands, Sounds, OBS overlays (Recent Shocks, Carousels) and TikFinity.",
            "beta"     => "Everything in Pro, plus early builds.",
            "free"     => "Core: TikTok connect, live chat/gift/like feed, gift → action mapping (up to 5), PiShock / USB / OpenShock, safety limits, gift search, and Lifetime Stats.",
            _          => "Link your Discord to see what your role unlocks."
        };

        // ==========================================================
        // FEATURE ENTITLEMENTS
        // ==========================================================
        //
        // The gates combine the Discord tier with the licence flags returned by the
        // server. The owner tier always keeps the flag-based features.

        private string[] _licenseFlags = Array.Empty<string>();

        /// <summary>
        /// Tier and flag strings are compared with exact, case-sensitive matches. The owner tier
        /// passes each flag gate without holding the flag.
        /// </summary>
        public bool HasBetaAccess => _licenseFlags.Contains("beta") || _discordTier == "owner";

        public bool IsBetaTester => _licenseFlags.Contains("beta");

        public bool HasVipAccess => _licenseFlags.Contains("vip") || _discordTier == "owner";

        public bool IsVipRole => _licenseFlags.Contains("vip");

        /// <summary>
        /// IsPaidTier excludes "beta", so a beta tier string alone grants nothing here; only the
        /// beta flag does.
        /// </summary>
        public bool CanProFeatures => IsPaidTier(_discordTier) || IsBetaTester;

        public bool CanRageMode => CanProFeatures || HasVipAccess;

        public bool CanRageMode2 => HasVipAccess;

        public bool CanRageMode3 => HasVipAccess;

        public bool CanSeeRageNav => CanRageMode;

        public bool CanDev => _discordTier == "owner";

        public bool HasTensAccess => _licenseFlags.Contains("tens") || _discordTier == "owner";

        public bool IsTensRole => _licenseFlags.Contains("tens");

        public bool CanTens => HasTensAccess;

        public bool CanCarousel => CanProFeatures;

        public bool CanOpenSeason => CanWheelSpin;

        public bool CanFuzzyBuzzy => CanWheelSpin;

        public bool CanJumpscares => _discordTier is "elite" or "owner";

        public bool CanWheelSpin => _discordTier is "elite" or "owner";

        public bool CanFanbase => _discordTier is "elite" or "owner";

        public bool CanWordGame => _discordTier is "elite" or "owner";

        /// <summary>
        /// A holder of only the vip or tens flag still counts as free here, because those flags do
        /// not feed CanProFeatures.
        /// </summary>
        public bool IsFreeTier => !CanProFeatures;

        /// <summary>
        /// Called whenever the entitlement list or the Discord tier changes: re-raise
        /// every gate, close the pages the current access no longer includes, and stop
        /// anything running that has lost its entitlement.
        /// </summary>
        private void NotifyEntitlements()
        {
            OnPropertyChanged(nameof(HasBetaAccess));
            OnPropertyChanged(nameof(IsBetaTester));
            OnPropertyChanged(nameof(HasVipAccess));
            OnPropertyChanged(nameof(IsVipRole));
            OnPropertyChanged(nameof(CanProFeatures));
            OnPropertyChanged(nameof(CanRageMode));
            OnPropertyChanged(nameof(CanRageMode2));
            OnPropertyChanged(nameof(CanRageMode3));
            OnPropertyChanged(nameof(CanDoubleTrouble));
            OnPropertyChanged(nameof(CanSeeRageNav));
            OnPropertyChanged(nameof(CanDev));
            OnPropertyChanged(nameof(HasTensAccess));
            OnPropertyChanged(nameof(IsTensRole));
            OnPropertyChanged(nameof(CanTens));
            OnPropertyChanged(nameof(CanCarousel));
            OnPropertyChanged(nameof(CanOpenSeason));
            OnPropertyChanged(nameof(CanFuzzyBuzzy));
            OnPropertyChanged(nameof(CanTriggerHappy));
            OnPropertyChanged(nameof(CanWheelSpin));
            OnPropertyChanged(nameof(CanPlinko));
            OnPropertyChanged(nameof(CanFishing));
            OnPropertyChanged(nameof(CanShockBox));
            OnPropertyChanged(nameof(CanSounds));
            OnPropertyChanged(nameof(PlinkoShowDashboardCard));
            OnPropertyChanged(nameof(CanJumpscares));
            OnPropertyChanged(nameof(CanFanbase));
            OnPropertyChanged(nameof(CanShockPass));
            OnPropertyChanged(nameof(CanTikTokChat));
            OnPropertyChanged(nameof(CanTts));
            OnBattleTwistEntitlementChanged();
            OnPropertyChanged(nameof(CanWordGame));
            OnPropertyChanged(nameof(CanHangman));
            OnPropertyChanged(nameof(CanEmojiHunt));
            OnPropertyChanged(nameof(IsFreeTier));
            // Timed event options are entitlement gated — refresh their commands.
            RefreshTimedEventCommands();

            // Nothing below is needed once the app is closing.
            if (_isShuttingDown)
            {
                // During shutdown the gates are still re-raised, but nothing is stopped, restarted
                // or navigated away from.
                return;
            }

            // A running session started under a higher tier must not keep going once
            // that tier is gone.
            try { StopFeaturesLostOnDowngrade(); } catch { }

            // Refresh anything that auto-starts on tier change.
            try { OnPiShock2EntitlementChanged(); } catch { }
            try { UpdateOverlayServer(); } catch { }
            // When Pro is held but the option is off, the server is neither started nor stopped.
            try { if (TikFinityEnabled && CanProFeatures) StartTikFinityServer(); else if (!CanProFeatures) StopTikFinityServer(); } catch { }
            try { WarmUpJumpscares(); } catch { }

            // TENS re-arm eligibility changes with the tier.
            OnPropertyChanged(nameof(TensCanReArm));
            RefreshMegaUltraRageWarnings();
            TensReArmCommand?.RaiseCanExecuteChanged();

            // Leave the current page if the access level no longer includes it.
            if (!IsPageEntitled(CurrentPage))
            {
                DebugLog($"[License] Left the {CurrentPage} page — the current access level no longer includes it.");
                CurrentPage = AppPage.Dashboard;
            }
        }

        /// <summary>True when the licence grants the access needed to use <paramref name="page"/>.</summary>
        private bool IsPageEntitled(AppPage page) => page switch
        {
            // --- PRO ---
            AppPage.ObsSceneTrigger   => CanProFeatures,   // OBS scene triggers
            AppPage.Commands          => CanProFeatures,   // command mappings
            AppPage.TikFinity         => CanProFeatures,   // TikFinity
            AppPage.RussianRoulette   => CanProFeatures,   // Russian Roulette / Double Trouble
            AppPage.RecentShocksOverlay => CanProFeatures, // Recent Shocks overlay

            // --- Their own gates ---
            AppPage.Carousel        => CanCarousel,        // Carousel
            AppPage.Jumpscares      => CanJumpscares,      // Jumpscares
            AppPage.WheelSpin       => CanWheelSpin,       // Wheel Spin
            AppPage.Plinko          => CanPlinko,          // Plinko
            AppPage.Sounds          => CanSounds,          // Sounds
            AppPage.Fanbase         => CanFanbase,         // Fanbase rewards
            AppPage.OpenSeason      => CanOpenSeason,      // Open Season (Wheel Spin)
            AppPage.FuzzyBuzzy      => CanFuzzyBuzzy,      // Fuzzy Buzzy Special (Wheel Spin)
            AppPage.TriggerHappy    => CanTriggerHappy,    // Trigger Happy
            AppPage.WordHunt        => CanWordGame,        // Word Hunt Arena
            AppPage.Hangman         => CanHangman,         // Hangman
            AppPage.EmojiHunt       => CanEmojiHunt,       // Emoji Hunt
            AppPage.ShockPass       => CanShockPass,       // Shock Pass
            AppPage.TikTok          => CanTikTokChat,      // TikTok chat / Top Fans
            AppPage.Tens            => CanTens,            // TENS
            AppPage.RageMode        => CanSeeRageNav,      // see CanSeeRageNav
            AppPage.RageMode2       => CanRageMode2,
            AppPage.RageMode3       => CanRageMode3,
            AppPage.Tts             => CanTts,             // Text to Speech
            AppPage.BattleTwists    => CanBattleTwists,    // Battle Twists
            AppPage.Dev             => CanDev,             // Developer tools
            AppPage.ShockBox        => CanShockBox,        // Shock Box
            AppPage.Fishing         => CanFishing,         // Live Bait

            _ => true                                      // every free page
        };

        /// <summary>
        /// Stops the running sessions that were funded by the tier that was just lost.
        /// Each of these keeps running with no entitlement check of its own once a
        /// session is live, so this is the one chance to switch it off.
        /// </summary>
        private void StopFeaturesLostOnDowngrade()
        {
            if (_wordGameRunning && !CanWordGame)
            {
                DebugLog("[License] Word Hunt stopped — the current tier no longer includes it.");
                StopWordGame();
                StatusMessage = "🔒 Word Hunt stopped — it's an Elite feature and your access changed.";
            }
            if (EmojiHuntRunning && !CanEmojiHunt)
            {
                DebugLog("[License] Emoji Hunt stopped — the current tier no longer includes it.");
                StopEmojiHunt();
                StatusMessage = "🔒 Emoji Hunt stopped — it's an Elite feature and your access changed.";
            }
            if (HangmanRunning && !CanHangman)
            {
                DebugLog("[License] Hangman stopped — the current tier no longer includes it.");
                StopHangman();
                StatusMessage = "🔒 Hangman stopped — it's an Elite feature and your access changed.";
            }
            // The burst state is reset on every call without the entitlement, whether or not
            // anything is active.
            if (!CanTikTokChat) { ResetTikTokBurst(); }
            if (!CanTens)
            {
                // Losing TENS access disarms and disconnects the device.
                if (TensArmed || TensIsConnected)
                {
                    DebugLog("[License] TENS disarmed and disconnected — the current tier no longer includes it.");
                    // Disarming happens synchronously. The disconnect is not awaited, so the
                    // device may still be connected for a moment after this returns.
                    TensArmed = false;
                    _ = DisconnectTensAsync();
                }
            }
            if (!CanOpenSeason && IsOpenSeasonRunning)
            {
                DebugLog("[License] Open Season closed — the current tier no longer includes it.");
                CloseTimedWindow(OpenSeason, "tier no longer includes it");
            }
            if (!CanFuzzyBuzzy && IsFuzzyBuzzyRunning)
            {
                DebugLog("[License] Fuzzy Buzzy Special closed — the current tier no longer includes it.");
                CloseTimedWindow(FuzzyBuzzy, "tier no longer includes it");
            }
            if (!CanPlinko)
            {
                // A local copy means the null check and the IsIdle read use the same runner
                // instance.
                var runner = _plinkoRunner;
                if (runner is not null && !runner.IsIdle)
                {
                    DebugLog("[License] Plinko cancelled — the current tier no longer includes it.");
                    CancelAllPlinko("Plinko is not on this plan any more");
                }
            }
            if (!CanFishing && _fishing is not null)
            {
                // Pending payouts keep Live Bait counted as active even when its phase is already
                // idle.
                if (_fishing.Phase != FishingPhase.Idle || !_fishingPayouts.IsEmpty)
                {
                    DebugLog("[License] Live Bait closed — the current tier no longer includes it.");
                    CancelAllFishing("Live Bait is not on this plan any more");
                }
            }
            if (!CanShockBox && _shockBox is not null)
            {
                // Queued lines count as active even when the box is not running.
                if (_shockBox.IsRunning || _shockBox.LineCount > 0)
                {
                    DebugLog("[License] Shock Box ended — the current tier no longer includes it.");
                    CancelShockBox("Shock Box is not on this plan any more", false);
                }
            }
            if (!CanTriggerHappy)
            {
                // Pending spins are cleared even when no window is open.
                if (IsTriggerHappyRunning || TriggerHappySpinsPending > 0)
                {
                    DebugLog("[License] Trigger Happy closed — the current tier no longer includes it.");
                    CloseTimedWindow(TriggerHappy, "tier no longer includes it");
                    ClearTriggerHappyBacklog("tier no longer includes it");
                }
            }
        }

        /// <summary>
        /// The second PiShock account comes with the tier: when it is gained or lost, the shocker
        /// pickers are refreshed (its shockers are hidden without it) and, if the account is
        /// switched on, its key is checked and its shockers are loaded.
        /// </summary>
        private void OnPiShock2EntitlementChanged()
        {
            bool entitled = CanPiShock2;
            // Only a change of entitlement acts. Because the field starts false, the first call
            // with the entitlement granted always refreshes.
            if (entitled == _piShock2Entitled) return;
            _piShock2Entitled = entitled;
            OnPropertyChanged(nameof(CanPiShock2));
            RefreshShockerTargetOptions();
            if (entitled && PiShock2Enabled) _ = ValidatePiShock2Async();
        }

        private void SetLicenseFlags(string[]? flags)
        {
            // A null flag list becomes empty, so every Contains check in the gates works on a real
            // array.
            _licenseFlags = flags ?? Array.Empty<string>();
            NotifyEntitlements();
        }

        /// <summary>Navigate to a gated page, or explain the lock instead of opening it.</summary>
        private void NavigateGated(AppPage page, bool allowed, string feature)
        {
            if (allowed)
            {
                CurrentPage = page;
                return;
            }
            // Name the right tier — a Pro page says "Pro", not the generic catch-all.
            var requires = RequirementFor(page);
            // RequirementFor falls back to "is a Pro feature" for any page it does not list.
            StatusMessage = $"🔒 {feature} {requires} — tap Upgrade to unlock it.";
            ShowError($"🔒 {feature} {requires}. Join the FenroDex Discord to unlock it — tap the Upgrade button in the menu.");
        }

        /// <summary>The human phrase for the role that unlocks a gated page.</summary>
        private static string RequirementFor(AppPage page) => page switch
        {
            AppPage.Jumpscares
            or AppPage.WheelSpin
            or AppPage.Fanbase
            or AppPage.WordHunt
            or AppPage.Hangman
            or AppPage.ShockPass
            or AppPage.TikTok
            or AppPage.OpenSeason
            or AppPage.FuzzyBuzzy
            or AppPage.TriggerHappy
            or AppPage.Plinko
            or AppPage.EmojiHunt      => "is an Elite feature",
            AppPage.Tens              => "needs the Tens role",
            AppPage.RageMode2
            or AppPage.RageMode3      => "needs the VIP role",
            AppPage.Dev
            or AppPage.Tts
            or AppPage.BattleTwists
            or AppPage.Fishing
            or AppPage.ShockBox       => "is Owner only",
            _                         => "is a Pro feature",
        };

        /// <summary>Opens the upgrade / join page in the default browser.</summary>
        private void OpenUpgrade()
        {
            try
            {
                // UseShellExecute is required for the OS to open a URL in the default browser on
                // .NET Core and later.
                Process.Start(new ProcessStartInfo("https://discord.gg/example-invite") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                StatusMessage = "Couldn't open the upgrade link: " + ex.Message;
            }
        }

        /// <summary>Discord avatar URL for the linked account, or "". Setting it loads the image.</summary>
        public string DiscordAvatarUrl
        {
            get => _discordAvatarUrl;
            private set
            {
                // SetField returning false means the URL is unchanged, so the same avatar is not
                // downloaded twice.
                if (!SetField(ref _discordAvatarUrl, value)) return;
                if (string.IsNullOrEmpty(value))
                {
                    DiscordAvatarImage = null;   // clear on sign-out rather than keep a stale face
                    return;
                }
                // Not awaited; LoadAvatarImageAsync catches and logs its own failures.
                _ = LoadAvatarImageAsync(value);
            }
        }

        /// <summary>The decoded avatar — bind this, or use <see cref="HasDiscordAvatar"/>.</summary>
        public ImageSource? DiscordAvatarImage
        {
            get => _discordAvatarImage;
            private set
            {
                if (SetField(ref _discordAvatarImage, value))
                {
                    OnPropertyChanged(nameof(HasDiscordAvatar));
                }
            }
        }

        /// <summary>True while an avatar image is loaded — the reliable trigger for showing it.</summary>
        public bool HasDiscordAvatar => _discordAvatarImage is not null;

        private async Task LoadAvatarImageAsync(string url)
        {
            try
            {
                var bytes = await AvatarHttp.GetByteArrayAsync(url).ConfigureAwait(false);
                // After ConfigureAwait(false) this continuation is on a pool thread, so the bitmap
                // is built and assigned on the dispatcher thread.
                _dispatcher.Invoke(() =>
                {
                    using var stream = new System.IO.MemoryStream(bytes);
                    var image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole stream during EndInit, which is why disposing the
                    // stream at the end of this lambda is allowed.
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    // Only the width is set, so WPF scales the height to keep the aspect ratio.
                    image.DecodePixelWidth = 128;            // decode small, not full size
                    image.EndInit();
                    image.Freeze();                          // usable from any thread
                    DiscordAvatarImage = image;
                });
            }
            catch (Exception ex)
            {
                // A failed load leaves DiscordAvatarImage unchanged, even though the new URL has
                // already been stored.
                DebugLog($"[License] Avatar load failed: {ex.Message}");
            }
        }

        /// <summary>True while a Discord link/unlink request is in flight.</summary>
        public bool DiscordLinkBusy
        {
            get => _discordLinkBusy;
            // Both commands re-query CanExecute so link and unlink stay disabled while a request
            // runs.
            private set { if (SetField(ref _discordLinkBusy, value)) { LinkDiscordCommand.RaiseCanExecuteChanged(); UnlinkDiscordCommand.RaiseCanExecuteChanged(); } }
        }

        /// <summary>Human-readable status for the Discord link card (tier, errors).</summary>
        public string DiscordStatusText
        {
            get => _discordStatusText;
            private set => SetField(ref _discordStatusText, value);
        }

        // -------- grace period --------

        /// <summary>Paid tiers can be cached/granted; free can't.</summary>
        private static bool IsPaidTier(string t) => t == "licensed" || t == "elite" || t == "owner";

        /// <summary>
        /// True when enough time has passed that an offline client must drop back to free
        /// rather than keep serving a cached paid tier. The clock starts at the last
        /// SUCCESSFUL validation (<see cref="_licenseLastConfirmedUtc"/>) — not at the last
        /// attempt — so a machine that has never reached the server counts as just as
        /// stale as one that reached it 15 days ago. Used both for a live 'unknown'
        /// response and for a cached paid tier carried in from a previous session.
        /// </summary>
        private static bool IsOfflineTooLong(DateTime now, DateTime? lastConfirmedUtc)
        {
            // A client that has never been confirmed is treated as already past the limit, so a
            // paid tier is never served on trust alone.
            if (lastConfirmedUtc == null) return true;
            // The boundary counts as expired: exactly 14.0 days returns true, while 13.9 days
            // still serves the cached tier.
            return (now - lastConfirmedUtc.Value).TotalDays >= 14;
        }

        private bool IsOfflineTooLong(DateTime now) => IsOfflineTooLong(now, _licenseLastConfirmedUtc);

        /// <summary>True while inside the 7-day grace window after Discord says no.</summary>
        public bool IsInGracePeriod
        {
            get => _isInGracePeriod;
            private set { if (SetField(ref _isInGracePeriod, value)) OnPropertyChanged(nameof(GraceWarningText)); }
        }

        /// <summary>Whole days left in the grace window (0 when not in grace).</summary>
        public int GraceDaysRemaining
        {
            get => _graceDaysRemaining;
            private set { if (SetField(ref _graceDaysRemaining, value)) OnPropertyChanged(nameof(GraceWarningText)); }
        }

        /// <summary>Banner text for the Settings tab — empty when not in grace.</summary>
        public string GraceWarningText
        {
            get
            {
                if (!IsInGracePeriod)
                    return "";
                string label = DiscordTierLabel;
                // The Max guard keeps a negative count out of the banner wording.
                int days = Math.Max(0, GraceDaysRemaining);
                if (days > 0)
                    return $"Your subscription has lapsed — you'll keep {label} features for {days} more {(days == 1 ? "day" : "days")}. Renew in Discord to restore it.";
                return $"Your subscription has lapsed — {label} access ends today. Renew in Discord to keep it.";
            }
        }

        /// <summary>When the account was last confirmed against Discord, for the Settings tab.</summary>
        public string LicenseLastVerifiedText
        {
            get => _licenseLastVerifiedText;
            private set => SetField(ref _licenseLastVerifiedText, value);
        }

        /// <summary>
        /// Interprets a response from the worker and updates the license state.
        ///
        /// <para><see cref="DiscordLicenseService.LicenseResult.Tier"/> reads
        /// <c>"unknown"</c> when Discord couldn't be reached — "unknown" is a
        /// RESULT, not an error.</para>
        /// </summary>
        private void ProcessValidationResult(DiscordLicenseService.LicenseResult r)
        {
            var now = DateTime.UtcNow;

            if (r.Tier == "unknown")
            {
                // Worker/Discord couldn't be reached — keep the current tier, within limits.

                // 14-day ceiling: a cached paid tier can't keep running offline
                // indefinitely. The clock starts at the last SUCCESSFUL validation.
                if (IsPaidTier(DiscordTier) && IsOfflineTooLong(now))
                {
                    // When no successful validation was ever recorded, the fallback of now minus
                    // 14 days makes the log read 14d. Otherwise it is the real age, for example 20
                    // for a confirmation 20 days ago.
                    var days = (int)(now - (_licenseLastConfirmedUtc ?? now.AddDays(-14))).TotalDays;
                    DebugLog($"[License] No successful validation for {days}d " +
                             $"(limit 14d) — dropping '{DiscordTier}' to free until the server answers.");
                    // Clearing the last paid tier also stops a later free answer from taking the
                    // grace branch, and it keeps RecomputeGraceCountdown from showing a banner.
                    _licenseLastPaidTier = "";        // an expired cached grant must not run the grace timer on restart
                    _licenseGraceStartedUtc = null;
                    DiscordTier = "free";
                    DiscordStatusText = "Couldn't reach the license server for 14 days — paid features are paused until it's reachable.";
                    // The countdown is recomputed only after the tier drops, so the grace banner
                    // is switched off for the new free tier.
                    RecomputeGraceCountdown(now);
                    PersistLicenseState();
                    return;
                }

                // The worker code is mapped to something a streamer can act on, and a VPN or
                // antivirus block — the usual cause of http_403 — is called out by name.
                string suffix = IsDiscordLinked ? " Keeping your current access." : "";

                // Arm order matters. The named http codes must come before the generic "http_"
                // pattern or they would never match, and a null Error falls through to the default
                // arm.
                string base_ = r.Error switch
                {
                    "stale"            => $"Checked in, but Discord couldn't be re-checked just now.{suffix}",
                    "timeout"          => $"The license server didn't answer in time.{suffix}",
                    "network"          => $"Couldn't reach the license server — check your connection.{suffix}",
                    "bad_json"         => $"The license server sent an unexpected reply.{suffix}",
                    "http_403" or "http_406" or "http_415"
                                       => $"The license check was blocked before it reached us. A VPN, antivirus web shield or network filter is the usual cause.{suffix}",
                    "http_429"         => $"The license server is busy and asked us to slow down — it'll try again shortly.{suffix}",
                    { } e when e.StartsWith("http_", StringComparison.Ordinal)
                                       => $"The license server returned an error ({e[5..]}).{suffix}",
                    "discord_unreachable" => $"Discord couldn't be reached to confirm your roles.{suffix}",
                    _                  => IsDiscordLinked
                                            ? "Couldn't reach the license server — keeping your current access."
                                            : "Couldn't reach the license server.",
                };
                // An unknown result leaves the tier, flags and last-confirmed clock as they were,
                // and nothing is persisted, so an outage cannot move any clock forward.
                DiscordStatusText = base_;
                RecomputeGraceCountdown(now);
                return;
            }

            // The worker revoked the token (roles lost / unlinked on the server).
            if (r.Error is "unknown_token" or "revoked")
            {
                // The token clear is not awaited. PersistLicenseState then saves the reset,
                // unlinked baseline over the cached paid state.
                _ = _license.ClearAsync();
                ResetLicenseState("Your link was removed on the server. Please link Discord again.");
                PersistLicenseState();
                return;
            }

            // ---- success: the server re-checked Discord ------------------------
            var serverTier = r.Tier ?? "none";

            IsDiscordLinked = true;
            if (!string.IsNullOrEmpty(r.Username)) DiscordUsername = r.Username;
            if (!string.IsNullOrEmpty(r.AvatarUrl)) DiscordAvatarUrl = r.AvatarUrl;
            SetLicenseFlags(r.Flags);
            // Any answer that reaches this point, free included, counts as a successful validation
            // and restarts the 14-day offline clock.
            _licenseLastConfirmedUtc = now;

            if (IsPaidTier(serverTier))
            {
                _licenseLastPaidTier = serverTier;
                _licenseGraceStartedUtc = null;   // renewed / restored — the grace timer resets
                DiscordTier = serverTier;
            }
            else if (IsPaidTier(_licenseLastPaidTier))
            {
                // Free/none right after a paid tier — possibly just a transient
                // Discord hiccup, so don't drop access yet.
                _licenseGraceStartedUtc ??= now;   // first miss starts the clock
                var graceEnd = _licenseGraceStartedUtc.Value.AddDays(7);
                if (now >= graceEnd)
                {
                    // serverTier can be "free" or "none" here; either one ends the served paid
                    // tier.
                    DiscordTier = serverTier;      // grace over — drop to free
                    _licenseLastPaidTier = "";
                    _licenseGraceStartedUtc = null;
                }
                else
                {
                    DiscordTier = _licenseLastPaidTier;  // keep the cached paid tier
                }
            }
            else
            {
                DiscordTier = serverTier;          // free stays free
            }

            // If no username was ever received this reads "Linked as @" with nothing after it.
            DiscordStatusText = "Linked as @" + DiscordUsername;
            RecomputeGraceCountdown(now);
            PersistLicenseState();
        }

        /// <summary>
        /// Recomputes the grace-period banner inputs from the current state. Grace is
        /// active only while a lapsed paid tier is still being served.
        /// </summary>
        private void RecomputeGraceCountdown(DateTime now)
        {
            // All three must hold. A fresh paid answer nulls the grace start, and a grace expiry
            // sets DiscordTier to free, so either one hides the banner.
            if (_licenseGraceStartedUtc != null && IsPaidTier(_licenseLastPaidTier) && IsPaidTier(DiscordTier))
            {
                var graceEnd = _licenseGraceStartedUtc.Value.AddDays(7);
                var hoursLeft = Math.Max(0, (graceEnd - now).TotalHours);
                // Hours are rounded up to whole days. 30 hours left shows 2 days, 0.5 hours shows
                // 1, and 0 hours shows 0, which gives the "ends today" text.
                GraceDaysRemaining = (int)Math.Ceiling(hoursLeft / 24.0);
                IsInGracePeriod = true;
            }
            else
            {
                IsInGracePeriod = false;
                GraceDaysRemaining = 0;
            }

            // The stored time is UTC and is shown in local time.
            LicenseLastVerifiedText = _licenseLastConfirmedUtc != null
                ? $"Last verified {_licenseLastConfirmedUtc.Value.ToLocalTime():dd MMM yyyy, HH:mm}"
                : "";
            OnPropertyChanged(nameof(GraceWarningText));
        }

        /// <summary>Clears in-memory license state back to a free, unlinked baseline.</summary>
        private void ResetLicenseState(string status)
        {
            // Only in-memory state is reset; callers decide whether to clear the token and whether
            // to persist.
            IsDiscordLinked = false;
            DiscordUsername = "";
            DiscordAvatarUrl = "";
            SetLicenseFlags(Array.Empty<string>());
            DiscordTier = "none";
            _licenseLastPaidTier = "";
            _licenseGraceStartedUtc = null;
            _licenseLastConfirmedUtc = null;
            IsInGracePeriod = false;
            GraceDaysRemaining = 0;
            LicenseLastVerifiedText = "";
            DiscordStatusText = status;
        }

        /// <summary>Fire-and-forget: persist settings + the encrypted license cache.</summary>
        private void PersistLicenseState()
        {
            // Neither write is awaited, and their completion order is not fixed.
            _ = SaveSettingsInternalAsync();
            _ = WriteLicenseCacheAsync();
        }

        /// <summary>
        /// Writes the license state encrypted via <see cref="SecureSecretsService"/>.
        /// The offline and grace clocks live here rather than in the plain settings,
        /// so editing those settings can't reset them.
        /// </summary>
        private async Task WriteLicenseCacheAsync()
        {
            try
            {
                // The snapshot is taken synchronously, before the first await, so it holds the
                // state as of this call.
                var snapshot = new LicenseCacheSnapshot
                {
                    EffectiveTier = DiscordTier,
                    LastPaidTier = _licenseLastPaidTier,
                    GraceStartedUtc = _licenseGraceStartedUtc,
                    LastConfirmedUtc = _licenseLastConfirmedUtc,
                    Flags = _licenseFlags,
                    Username = DiscordUsername,
                    AvatarUrl = DiscordAvatarUrl,
                };
                var json = JsonSerializer.Serialize(snapshot);
                await _secureSecretsService.SaveSecretAsync("license_state", json).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DebugLog($"[License] Failed to write encrypted cache: {ex.Message}");
            }
        }

        /// <summary>Reads the encrypted license cache, or null if absent / unreadable.</summary>
        private async Task<LicenseCacheSnapshot?> LoadLicenseCacheAsync()
        {
            try
            {
                var json = await _secureSecretsService.LoadSecretAsync("license_state").ConfigureAwait(false);
                // An empty or whitespace secret counts as no cache, so the caller falls back to
                // the legacy settings.
                if (string.IsNullOrWhiteSpace(json)) return null;
                // JSON of null deserialises to null, which is handled the same as a missing cache.
                return JsonSerializer.Deserialize<LicenseCacheSnapshot>(json);
            }
            catch (Exception ex)
            {
                DebugLog($"[License] Failed to read encrypted cache: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds a cache snapshot from the legacy plaintext store (the last-known
        /// tier from the settings) so grace carries across the upgrade. Returns null
        /// when there's nothing meaningful to carry over.
        /// </summary>
        private LicenseCacheSnapshot? LicenseCacheFromLegacySettings()
        {
            var tier = _legacyPlaintextTier;
            // An empty or "none" legacy tier produces no snapshot, so the caller starts at free.
            if (string.IsNullOrWhiteSpace(tier) || tier == "none")
                return null;
            return new LicenseCacheSnapshot
            {
                EffectiveTier = tier,
                LastPaidTier = _licenseLastPaidTier ?? "",
                GraceStartedUtc = _licenseGraceStartedUtc,
                LastConfirmedUtc = _licenseLastConfirmedUtc,
                Flags = _licenseFlags,
                Username = DiscordUsername,
                AvatarUrl = DiscordAvatarUrl,
            };
        }

        /// <summary>
        /// Starts the background revalidation timer. Elapsed fires on a
        /// thread-pool thread; <see cref="RevalidateLicenseAsync"/> marshals UI work to the
        /// dispatcher itself — nothing here touches bindings directly.
        /// </summary>
        private void StartLicenseRevalidateTimer()
        {
            try
            {
                // With AutoReset set, Elapsed repeats at the configured interval until the timer
                // is disposed.
                _licenseRevalidateTimer = new System.Timers.Timer(AppConfig.LicenseRevalidateInterval.TotalMilliseconds)
                {
                    AutoReset = true,
                };
                _licenseRevalidateTimer.Elapsed += (_, _) =>
                {
                    if (_isShuttingDown) return;
                    // Task.Run lets the handler return straight away; the validation itself runs
                    // on the thread pool.
                    _ = Task.Run(RevalidateLicenseAsync);
                };
                _licenseRevalidateTimer.Start();
            }
            catch (Exception ex)
            {
                DebugLog($"[License] Couldn't start the revalidation timer: {ex.Message}");
                // A timer that was partly built before the failure is disposed, and the field is
                // left null.
                _licenseRevalidateTimer?.Dispose();
                _licenseRevalidateTimer = null;
            }
        }

        /// <summary>
        /// One background re-check: nothing to do unless a token is stored, then the normal
        /// validate + grace/offline-expiry interpretation via <see cref="ProcessValidationResult"/>.
        /// </summary>
        private async Task RevalidateLicenseAsync()
        {
            try
            {
                var token = await _license.GetStoredTokenAsync().ConfigureAwait(false);
                // Without a stored token the current state is left exactly as it is.
                if (string.IsNullOrEmpty(token)) return;   // unlinked — nothing to re-check

                // The tier is captured before the network call, so a change made by
                // ProcessValidationResult can be logged.
                var before = DiscordTier;
                var result = await _license.ValidateAsync().ConfigureAwait(false);
                // A shutdown that began during the await skips the dispatcher call entirely.
                if (_isShuttingDown) return;

                // ProcessValidationResult sets bound properties, so it runs on the UI thread.
                // Invoke blocks this pool thread until that work completes.
                _dispatcher.Invoke(() =>
                {
                    ProcessValidationResult(result);
                    if (!string.Equals(before, DiscordTier, StringComparison.Ordinal))
                        DebugLog($"[License] Tier changed mid-session: '{before}' → '{DiscordTier}'.");
                });
            }
            catch (Exception ex)
            {
                DebugLog($"[License] Mid-session revalidation failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Cache-first resolution of the linked-Discord state: restore from the
        /// encrypted cache instantly + silently, then run one validate pass whose
        /// result flows through <see cref="ProcessValidationResult"/>.
        /// </summary>
        private async Task RefreshDiscordLinkAsync()
        {
            var token = await _license.GetStoredTokenAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                // No token means an unlinked baseline. Nothing is persisted here, so the stored
                // cache is left as it was.
                _dispatcher.Invoke(() => ResetLicenseState("Not linked"));
                return;
            }

            // 1) Cache-first: restore the state from the last successful validation so the
            //    tier is shown the moment the app loads, before any live re-check.
            var cache = await LoadLicenseCacheAsync().ConfigureAwait(false);
            bool migratedFromLegacySettings = false;
            if (cache == null)
            {
                cache = LicenseCacheFromLegacySettings();
                migratedFromLegacySettings = cache != null;
            }

            _dispatcher.Invoke(() =>
            {
                IsDiscordLinked = true;
                if (cache != null)
                {
                    // An empty cached tier is read as free, never as a paid tier.
                    var cachedTier = string.IsNullOrEmpty(cache.EffectiveTier) ? "free" : cache.EffectiveTier;
                    // This uses the cache's own confirmation time, because
                    // _licenseLastConfirmedUtc is assigned from the cache only further down in
                    // this block.
                    if (IsPaidTier(cachedTier) && IsOfflineTooLong(DateTime.UtcNow, cache.LastConfirmedUtc))
                    {
                        DebugLog($"[License] Cached '{cachedTier}' is older than 14d " +
                                 "with no confirmation — starting at free until the server answers.");
                        cachedTier = "free";
                    }
                    DiscordTier = cachedTier;
                    // A null cached username keeps whatever name is already held instead of
                    // blanking it.
                    DiscordUsername = cache.Username ?? DiscordUsername;
                    DiscordAvatarUrl = cache.AvatarUrl ?? "";
                    SetLicenseFlags(cache.Flags);
                    _licenseLastPaidTier = cache.LastPaidTier ?? "";
                    _licenseGraceStartedUtc = cache.GraceStartedUtc;
                    _licenseLastConfirmedUtc = cache.LastConfirmedUtc;
                }
                else
                {
                    DiscordTier = "free";
                }
                // Without a known username the card reads "Checking…" until the live result
                // arrives.
                DiscordStatusText = string.IsNullOrEmpty(DiscordUsername) ? "Checking…" : "Linked as @" + DiscordUsername;
                RecomputeGraceCountdown(DateTime.UtcNow);
            });

            // One-time migration: carry the last-known plaintext tier into the encrypted
            // cache on first launch after upgrading, so grace survives the move.
            if (migratedFromLegacySettings)
                await WriteLicenseCacheAsync().ConfigureAwait(false);

            // 2) Live re-check; the verdict flows through the shared interpreter.
            var result = await _license.ValidateAsync().ConfigureAwait(false);
            // The live answer can overwrite everything restored from the cache above, including
            // dropping a cached paid tier.
            _dispatcher.Invoke(() => ProcessValidationResult(result));
        }
    }
}
