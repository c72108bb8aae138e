/*
 * Gathers TikTok announcement events into barrages and runs the timed-event backlogs.
 * NoteTikTokBurstActivity tallies each event into the shared burst fields. A two-second dispatcher
 * tick later posts the lone event's line, or an opener and then a closer, through the TikTok
 * poster, and resets the fields after each outcome. Every successful post is watched for its echo
 * in LIVE chat, and three unseen in a row raise a delivery warning. Open Season catch-up spins use
 * a pending counter plus a lock-guarded ledger so reducer gifts can strike spins before they play;
 * other timed shocks run through a single-pump queue that decrements each job's window count once,
 * whether the job plays, fails, is dropped or is struck.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FenroDex.Models;
using FenroDex.Services;
using FenroDex.ViewModels;

namespace FenroDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        // =====================================================================
        // TikTok shouts — burst handling
        // =====================================================================

        // The barrage being gathered: how many events, since when, who sent them, their one kind
        // (null once kinds mix) and the strongest hit, for the open and close lines.
        private int _tikTokBurstEvents;
        private int _tikTokBurstHeld;
        /// <summary>
        /// Set once the opener has been posted, skipped for an empty template, or skipped because
        /// the barrage was already due to finish; after that only the closer is left.
        /// </summary>
        private bool _tikTokBurstOpened;
        /// <summary>
        /// Set only on the first event after a reset and used for the detect window and the length
        /// cap; the last-event stamp drives the quiet check.
        /// </summary>
        private DateTime _tikTokBurstStartedUtc;
        private DateTime _tikTokBurstLastUtc;
        /// <summary>
        /// Per-user event counts, matched case-insensitively; the user with the highest count
        /// becomes {user} in the open and close lines.
        /// </summary>
        private readonly Dictionary<string, int> _tikTokBurstUsers = new(StringComparer.OrdinalIgnoreCase);
        private TikTokAnnounceKind? _tikTokBurstKind;
        /// <summary>
        /// The peak action, intensity and duration always come from the same event: the highest
        /// intensity wins, and a tie goes to the longer duration.
        /// </summary>
        private string _tikTokBurstPeakAction = string.Empty;
        private int _tikTokBurstPeakIntensity;
        private double _tikTokBurstPeakDuration;
        // A lone event's rendered line, posted as it is when no barrage follows.
        private string _tikTokPendingSingle;
        /// <summary>
        /// Created on first use by EnsureTikTokBurstTimer and stopped and dropped only in
        /// ShutdownTikTok.
        /// </summary>
        private DispatcherTimer _tikTokBurstTimer;
        /// <summary>
        /// The tick handler starts the async work without awaiting it, so a post that takes longer
        /// than the interval would otherwise let a second tick run over the same burst state.
        /// </summary>
        private bool _tikTokBurstTickInFlight;

        // Posted lines waiting to show up in the LIVE chat, and how many in a row never did.
        private readonly List<(string text, DateTime sent)> _tikTokAwaitingEcho = new();
        /// <summary>
        /// Created when the first line is watched and torn down by CheckTikTokEchoes once nothing
        /// is awaiting an echo.
        /// </summary>
        private DispatcherTimer _tikTokEchoTimer;
        /// <summary>
        /// Only a confirmed echo resets this, so it counts consecutive misses; the warning is
        /// raised when it reaches exactly 3.
        /// </summary>
        private int _tikTokEchoMisses;
        private DispatcherTimer _tikTokStatusTimer;

        /// <summary>
        /// Records one event into the current barrage and does nothing when summarising is off. For
        /// example, Roulette 40/2s, Roulette 40/3s and then WheelSpin 30/10s leave the count at 3
        /// and the kind null, so {detail} becomes "hits". The peak stays at the second event,
        /// because it ties on intensity and has the longer duration, and the third event's
        /// intensity is lower.
        /// </summary>
        private void NoteTikTokBurstActivity(TikTokAnnounceKind kind, string user, string action, int intensity, double duration)
        {
            if (!TikTokSummariseBursts) return;

            // A count of zero means the previous barrage was reset, so this event starts a new
            // one.
            if (_tikTokBurstEvents == 0) _tikTokBurstStartedUtc = DateTime.UtcNow;
            _tikTokBurstEvents++;
            _tikTokBurstLastUtc = DateTime.UtcNow;

            if (!string.IsNullOrWhiteSpace(user))
            {
                // TryGetValue leaves n at 0 for a new user, so the first event stores 1.
                _tikTokBurstUsers.TryGetValue(user, out int n);
                _tikTokBurstUsers[user] = n + 1;
            }

            // Keep the kind only while every event agrees; the close line covers several kinds otherwise.
            if (_tikTokBurstEvents == 1) _tikTokBurstKind = kind;
            else if (_tikTokBurstKind != kind) _tikTokBurstKind = null;

            if (intensity > _tikTokBurstPeakIntensity || (intensity == _tikTokBurstPeakIntensity && duration > _tikTokBurstPeakDuration))
            {
                _tikTokBurstPeakIntensity = intensity;
                _tikTokBurstPeakDuration = duration;
                // A null action is stored as empty; BurstValues turns an empty action back into a
                // null value.
                _tikTokBurstPeakAction = action ?? string.Empty;
            }
        }

        /// <summary>
        /// Returns the burst to the "no events" state, including the pending lone line. The two
        /// timestamps are left alone because the next event overwrites both.
        /// </summary>
        private void ResetTikTokBurst()
        {
            _tikTokBurstEvents = 0;
            _tikTokBurstHeld = 0;
            _tikTokBurstOpened = false;
            _tikTokBurstUsers.Clear();
            _tikTokBurstKind = null;
            _tikTokBurstPeakAction = string.Empty;
            _tikTokBurstPeakIntensity = 0;
            _tikTokBurstPeakDuration = 0;
            _tikTokPendingSingle = null;
        }

        /// <summary>
        /// Idempotent: only the first call creates and starts the two-second timer, and later calls
        /// return at once.
        /// </summary>
        private void EnsureTikTokBurstTimer()
        {
            if (_tikTokBurstTimer != null) return;
            _tikTokBurstTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _tikTokBurstTimer.Tick += (_, _) => _ = TickTikTokBurstAsync();
            _tikTokBurstTimer.Start();
        }

        private async Task TickTikTokBurstAsync()
        {
            // A tick that arrives while the previous one is still awaiting a post is dropped. The
            // finally below clears the flag even when the core throws.
            if (_tikTokBurstTickInFlight) return;
            _tikTokBurstTickInFlight = true;
            try
            {
                await TickTikTokBurstCoreAsync();
            }
            finally
            {
                _tikTokBurstTickInFlight = false;
            }
        }

        /// <summary>
        /// Each tick takes exactly one path: drop, wait, post the lone line, post the opener, keep
        /// buffering, or post the closer. A throttled post leaves the state as it is, so the same
        /// step is tried again on the next tick.
        /// </summary>
        private async Task TickTikTokBurstCoreAsync()
        {
            // With no events there is nothing to post, and the reset also drops any stale lone
            // line.
            if (_tikTokBurstEvents == 0)
            {
                ResetTikTokBurst();
                return;
            }

            // When chat is off or the account is logged out, the whole barrage is discarded
            // without posting anything.
            if (!TikTokChatEnabled || !CanTikTokChat || !IsTikTokLoggedIn)
            {
                ResetTikTokBurst();
                return;
            }

            var quiet = DateTime.UtcNow - _tikTokBurstLastUtc;
            // CompareExchange with 0 and 0 is an atomic read of the PiShock queue count. Shocks
            // still queued keep the barrage from being treated as quiet.
            bool pending = Interlocked.CompareExchange(ref _piShockQueuePending, 0, 0) > 0;
            // Hitting the length cap forces a finish even while shocks are still pending.
            bool ranLong = DateTime.UtcNow - _tikTokBurstStartedUtc >= BurstMaxLength;
            bool quietEnough = quiet.TotalSeconds >= TikTokBurstQuietSeconds && !pending;
            bool finishNow = quietEnough || ranLong;

            // A single event with no opener posted yet is handled as a possible lone line, not as
            // a barrage.
            if (!_tikTokBurstOpened && _tikTokBurstEvents < 2)
            {
                // Waits out the detect window so that a second event arriving in time turns this
                // into a barrage instead of a lone post.
                if (DateTime.UtcNow - _tikTokBurstStartedUtc < BurstDetectWindow)
                {
                    return;
                }

                string single = _tikTokPendingSingle;
                // If no line was rendered for the lone event, there is nothing to post and the
                // burst is cleared.
                if (string.IsNullOrWhiteSpace(single))
                {
                    ResetTikTokBurst();
                    return;
                }

                var singleResult = await GetTikTokPoster().EnqueueAsync(Username ?? string.Empty, single);
                // The count and start time stay as they are, so the next tick passes the window
                // check at once and retries. If another event arrives first, the count reaches 2
                // and the barrage path takes over.
                if (!singleResult.Success && singleResult.Throttled)
                {
                    return; // Retry the same lone event next tick.
                }

                if (singleResult.Success)
                {
                    LogTikTok("posted: " + single);
                    WatchForTikTokEcho(single);
                }
                else
                {
                    // Any failure other than throttling is logged and the lone line is dropped.
                    LogTikTok("skipped (" + singleResult.Detail + "): " + single);
                }

                ResetTikTokBurst();
                return;
            }

            // If the barrage is already due to finish at its first barrage tick, the opener is
            // skipped and only the closer is posted. For example, two events followed by a long
            // quiet gap produce only the closer.
            if (!_tikTokBurstOpened && finishNow)
            {
                _tikTokBurstOpened = true;
            }

            if (!_tikTokBurstOpened)
            {
                string open = TikTokAnnouncement.Render(TikTokBurstOpenTemplate, BurstValues());
                // An empty opener template posts nothing but still counts as opened, so the closer
                // goes out later.
                if (string.IsNullOrWhiteSpace(open))
                {
                    _tikTokBurstOpened = true;
                    return;
                }

                // Throttling leaves the opened flag false, so the opener is retried next tick
                // unless by then the barrage is due to finish.
                var openResult = await GetTikTokPoster().EnqueueAsync(Username ?? string.Empty, open);
                if (openResult.Success)
                {
                    _tikTokBurstOpened = true;
                    LogTikTok("barrage started: " + open);
                }
                else if (!openResult.Throttled)
                {
                    LogTikTok("barrage opener failed (" + openResult.Detail + ")");
                    // A real opener failure discards the barrage, so no closer follows.
                    ResetTikTokBurst();
                }
                return;
            }

            if (!finishNow)
            {
                return; // Still inside the quiet window — keep buffering.
            }

            // The closer uses the values gathered over the whole barrage. An empty rendering ends
            // the barrage silently.
            string close = TikTokAnnouncement.Render(TikTokBurstCloseTemplate, BurstValues());
            if (string.IsNullOrWhiteSpace(close))
            {
                ResetTikTokBurst();
                return;
            }

            var closeResult = await GetTikTokPoster().EnqueueAsync(Username ?? string.Empty, close);
            if (!closeResult.Success && closeResult.Throttled)
            {
                return; // Try again next tick.
            }

            // ranLong adds the cap note to the log line only; the posted closer text is not
            // changed.
            string why = closeResult.Success
                ? $"barrage finished ({_tikTokBurstEvents} events{(ranLong ? ", capped at 2 min" : "")}): {close}"
                : "barrage closer failed (" + closeResult.Detail + ")";
            LogTikTok(why);
            // Reached after both a posted closer and a non-throttled failure, so a failed closer
            // is never retried.
            ResetTikTokBurst();
        }

        /// <summary>
        /// Builds the template values for the open and close lines. When no user names were
        /// recorded, {user} is "chat". {detail} is the shared kind's label in lower case, or "hits"
        /// once kinds have mixed. Values that were never set are null rather than empty or zero. A
        /// peak duration of 2.75 is formatted as "2.8", and 3.0 as "3".
        /// </summary>
        private Dictionary<string, string> BurstValues()
        {
            string loudest = _tikTokBurstUsers.Count == 0 ? "chat" : _tikTokBurstUsers.OrderByDescending(kv => kv.Value).First().Key;
            string detail = _tikTokBurstKind.HasValue ? TikTokAnnouncement.LabelFor(_tikTokBurstKind.Value).ToLowerInvariant() : "hits";

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["user"] = loudest,
                ["count"] = _tikTokBurstEvents.ToString(),
                ["detail"] = detail,
                ["action"] = string.IsNullOrWhiteSpace(_tikTokBurstPeakAction) ? null : _tikTokBurstPeakAction,
                ["intensity"] = _tikTokBurstPeakIntensity > 0 ? _tikTokBurstPeakIntensity.ToString() : null,
                ["duration"] = _tikTokBurstPeakDuration > 0 ? _tikTokBurstPeakDuration.ToString("0.#") : null,
            };
        }

        // =====================================================================
        // TikTok shouts — commands
        // =====================================================================

        private async Task TestTikTokRuleAsync(TikTokAnnounceRule rule)
        {
            // Renders one rule's template with sample values and sends it as a test. A username is
            // required because it names the LIVE the test goes into.
            if (rule == null) return;
            if (string.IsNullOrWhiteSpace(Username))
            {
                ShowError("Set the TikTok username on the Dashboard first — that is the LIVE the message goes into.");
                return;
            }

            string text = TikTokAnnouncement.Render(rule.Template, SampleValuesFor(rule.Kind));
            // A template that renders empty is reported in the status line and the log, and
            // nothing is sent.
            if (string.IsNullOrWhiteSpace(text))
            {
                StatusMessage = rule.Label + " renders to nothing — check its message.";
                LogTikTok($"test [{rule.Label}]: the template renders empty");
                return;
            }

            // TikTokBusy is held for the duration of the send, and the finally clears it even if
            // the send throws.
            TikTokBusy = true;
            try
            {
                var result = await GetTikTokPoster().SendTestAsync(Username, text);
                LogTikTok(result.Success ? $"test [{rule.Label}] sent: {text}" : $"test [{rule.Label}] FAILED: {result.Detail}");
                // Only a successful test is watched for its echo, so a failed send never counts as
                // a miss.
                if (result.Success) WatchForTikTokEcho(text);
                StatusMessage = result.Success ? $"🎵 Sent the {rule.Label} example to your LIVE chat." : $"{rule.Label} test failed — {result.Detail}";
            }
            finally
            {
                TikTokBusy = false;
            }
        }

        private Dictionary<string, string> SampleValuesFor(TikTokAnnounceKind kind)
        {
            // The username with any leading '@' removed stands in as the sample user; "@fen"
            // becomes "fen", and no username gives "someone".
            string who = string.IsNullOrWhiteSpace(Username) ? "someone" : Username.TrimStart('@');
            // Each kind gets a fixed sample detail, and kinds not listed get "example". Plinko's
            // detail is a whole sentence that already contains the user.
            string detail = kind switch
            {
                TikTokAnnounceKind.WheelSpin => "Shock 50%",
                TikTokAnnounceKind.Roulette => "BANG",
                TikTokAnnounceKind.RageMode => "RAGE MODE",
                TikTokAnnounceKind.Jumpscare => "Creeper",
                TikTokAnnounceKind.WordHunt => "banana",
                TikTokAnnounceKind.Hangman => "banana",
                TikTokAnnounceKind.EmojiHunt => "Rainbow Fish",
                TikTokAnnounceKind.Fanbase => "Level 50",
                TikTokAnnounceKind.LikesMilestone => "5,000",
                TikTokAnnounceKind.TikFinityAction => "Confetti",
                TikTokAnnounceKind.Plinko => $"🎉 {who} hit the PLINKO JACKPOT: Rage Mode 1!",
                _ => "example",
            };

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["user"] = who,
                ["gift"] = "Rose",
                ["action"] = "Shock",
                ["intensity"] = "50",
                ["duration"] = "3",
                ["detail"] = detail,
            };
        }

        /// <summary>
        /// Queues a posted line with its send time so a later chat message can confirm it. The
        /// one-second check timer is started only if it is not already running.
        /// </summary>
        private void WatchForTikTokEcho(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            _tikTokAwaitingEcho.Add((text, DateTime.UtcNow));
            if (_tikTokEchoTimer != null) return;

            _tikTokEchoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _tikTokEchoTimer.Tick += (_, _) => CheckTikTokEchoes();
            _tikTokEchoTimer.Start();
        }

        private void NoteTikTokChatEcho(string username, string message)
        {
            // Matches the trimmed chat message exactly and case-sensitively against the awaited
            // lines, scanning from newest to oldest. Only the first match is removed, so one chat
            // line confirms one post.
            if (_tikTokAwaitingEcho.Count == 0 || string.IsNullOrWhiteSpace(message)) return;
            for (int i = _tikTokAwaitingEcho.Count - 1; i >= 0; i--)
            {
                if (string.Equals(_tikTokAwaitingEcho[i].text, message.Trim(), StringComparison.Ordinal))
                {
                    _tikTokAwaitingEcho.RemoveAt(i);
                    // Any confirmed echo ends the run of misses and clears the delivery warning.
                    _tikTokEchoMisses = 0;
                    TikTokDeliveryWarning = string.Empty;
                    LogTikTok("confirmed in chat: " + message.Trim());
                    return;
                }
            }
        }

        /// <summary>
        /// Runs every second while lines are awaited, and stops and drops its own timer once none
        /// are left.
        /// </summary>
        private void CheckTikTokEchoes()
        {
            if (_tikTokAwaitingEcho.Count == 0)
            {
                _tikTokEchoTimer?.Stop();
                _tikTokEchoTimer = null;
                return;
            }

            var now = DateTime.UtcNow;
            // The list is walked backwards so RemoveAt does not skip the entry after a removed
            // one. Entries still inside EchoWindow are left to wait.
            for (int i = _tikTokAwaitingEcho.Count - 1; i >= 0; i--)
            {
                if (now - _tikTokAwaitingEcho[i].sent < EchoWindow)
                {
                    continue;
                }

                var (text, _) = _tikTokAwaitingEcho[i];
                _tikTokAwaitingEcho.RemoveAt(i);
                // Each expired entry counts as one miss. Misses keep adding up across checks until
                // an echo is confirmed.
                _tikTokEchoMisses++;
                LogTikTok($"NOT seen in chat ({_tikTokEchoMisses}/3) - TikTok " +
                          $"accepted it and didn't show it: {text}");

                // Only the third miss in a row logs and sets the warning; further misses leave the
                // warning in place until an echo clears it.
                if (_tikTokEchoMisses == 3)
                {
                    LogTikTok("3 in a row accepted but not shown — TikTok is " +
                              "dropping this account's app-posted comments. A page rebuild cannot fix that, so none is attempted.");
                    TikTokDeliveryWarning =
                        "TikTok is accepting your announcements and not showing them — 3 " +
                        "in a row went out fine and never appeared in chat. Your own typed comments are unaffected. " +
                        "Try Log out and Log in; if that doesn't help, reset the TikTok browser profile below and log in again.";
                }
            }
        }

        /// <summary>
        /// Every line goes to the debug log. The on-screen log is changed only on the dispatcher
        /// thread, and calls from other threads are queued there with BeginInvoke, which does not
        /// wait.
        /// </summary>
        private void LogTikTok(string line)
        {
            DebugLog("[TikTok] " + line);
            if (_dispatcher.CheckAccess())
            {
                AppendTikTokLogLine(line);
                return;
            }

            _dispatcher.BeginInvoke(new Action(() => AppendTikTokLogLine(line)));
        }

        // On the UI thread: the line goes on top of the TikTok page's log, which stays bounded.
        private void AppendTikTokLogLine(string line)
        {
            // Newest lines go to the top, and the oldest are removed from the end so the list
            // stays at 200 lines or fewer.
            TikTokLog.Insert(0, $"{DateTime.Now:HH:mm:ss}  {line}");
            while (TikTokLog.Count > 200) TikTokLog.RemoveAt(TikTokLog.Count - 1);
        }

        /// <summary>
        /// Copies saved TikTok settings into the view model, and first rewrites two recognised old
        /// rate-limit pairs in the settings object itself.
        /// </summary>
        private void ApplyTikTokSettings(SettingsModel settings)
        {
            TikTokChatEnabled = settings.TikTokChatEnabled;
            // Only the exact pairs 5s with 10 per minute, or 10s with 6 per minute, are migrated,
            // and only while the migrated flag is still false.
            if (((settings.TikTokPostMinIntervalSeconds == 5 && settings.TikTokPostMaxPerMinute == 10)
                 || (settings.TikTokPostMinIntervalSeconds == 10 && settings.TikTokPostMaxPerMinute == 6))
                && !settings.TikTokRateLimitsMigrated)
            {
                settings.TikTokPostMinIntervalSeconds = 15;
                settings.TikTokPostMaxPerMinute = 4;
                // A duplicate window of 60 seconds becomes 30 only as part of this migration; any
                // other value is kept.
                if (settings.TikTokDuplicateWindowSeconds == 60)
                {
                    settings.TikTokDuplicateWindowSeconds = 30;
                }

                DebugLog("[TikTok] Migrated untouched chat rate limits to 15s / 4 per minute (the guideline maximum of one message per 15 seconds).");
            }
            // The flag is set whether or not a migration happened, so later loads never rewrite
            // limits the user has chosen.
            settings.TikTokRateLimitsMigrated = true;
            TikTokPostMinIntervalSeconds = settings.TikTokPostMinIntervalSeconds;
            TikTokPostMaxPerMinute = settings.TikTokPostMaxPerMinute;
            TikTokDuplicateWindowSeconds = settings.TikTokDuplicateWindowSeconds;
            TikTokSummariseBursts = settings.TikTokSummariseBursts;
            TikTokBurstOpenTemplate = settings.TikTokBurstOpenTemplate;
            TikTokBurstCloseTemplate = settings.TikTokBurstCloseTemplate;
            TikTokBurstQuietSeconds = settings.TikTokBurstQuietSeconds;
            TikTokLoggedInAs = settings.TikTokLoggedInAs;
            // A blank saved test message falls back to the built-in text.
            TikTokTestMessage = string.IsNullOrWhiteSpace(settings.TikTokTestMessage) ? "FenroDex is connected ✅" : settings.TikTokTestMessage;

            // A null rule list is treated as empty. Saved rules are matched to the existing live
            // rules by Kind, and saved kinds with no live rule are ignored.
            foreach (var saved in settings.TikTokAnnounceRules ?? new List<TikTokAnnounceRule>())
            {
                var live = TikTokAnnounceRules.FirstOrDefault(r => r.Kind == saved.Kind);
                if (live == null) continue;
                live.IsEnabled = saved.IsEnabled;
                // A blank saved template falls back to the default template for that kind.
                live.Template = string.IsNullOrWhiteSpace(saved.Template) ? TikTokAnnouncement.DefaultTemplateFor(live.Kind) : saved.Template;
            }
        }

        /// <summary>
        /// The reverse of ApplyTikTokSettings: copies the current TikTok values into _settings.
        /// </summary>
        private void CollectTikTokSettings()
        {
            _settings.TikTokChatEnabled = TikTokChatEnabled;
            _settings.TikTokPostMinIntervalSeconds = TikTokPostMinIntervalSeconds;
            _settings.TikTokPostMaxPerMinute = TikTokPostMaxPerMinute;
            _settings.TikTokDuplicateWindowSeconds = TikTokDuplicateWindowSeconds;
            _settings.TikTokSummariseBursts = TikTokSummariseBursts;
            _settings.TikTokBurstOpenTemplate = TikTokBurstOpenTemplate;
            _settings.TikTokBurstCloseTemplate = TikTokBurstCloseTemplate;
            _settings.TikTokBurstQuietSeconds = TikTokBurstQuietSeconds;
            _settings.TikTokLoggedInAs = TikTokLoggedInAs;
            _settings.TikTokTestMessage = TikTokTestMessage;
            // Rules are copied into new objects, so later edits to the live rules do not change
            // the saved list until this runs again.
            _settings.TikTokAnnounceRules = TikTokAnnounceRules
                .Select(r => new TikTokAnnounceRule { Kind = r.Kind, IsEnabled = r.IsEnabled, Template = r.Template })
                .ToList();
        }

        /// <summary>
        /// When chat is enabled, the first status refresh runs 8 seconds after start. The delay
        /// runs on the thread pool and the refresh is handed back to the dispatcher unless shutdown
        /// has begun. After that, the five-minute timer refreshes only while chat is enabled.
        /// </summary>
        private void StartTikTokStatusWatch()
        {
            if (TikTokChatEnabled)
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(8)).ConfigureAwait(false);
                    if (!_isShuttingDown) _dispatcher.BeginInvoke(() => RefreshTikTokStatusAsync());
                });
            }

            _tikTokStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            _tikTokStatusTimer.Tick += (_, _) =>
            {
                if (TikTokChatEnabled) _ = RefreshTikTokStatusAsync();
            };
            _tikTokStatusTimer.Start();
        }

        /// <summary>
        /// The timers are stopped before the poster and session are disposed, so no new tick starts
        /// after they are gone. Clearing the echoes and resetting the burst drops any work that was
        /// pending.
        /// </summary>
        private void ShutdownTikTok()
        {
            _tikTokStatusTimer?.Stop();
            _tikTokStatusTimer = null;
            _tikTokBurstTimer?.Stop();
            _tikTokBurstTimer = null;
            _tikTokEchoTimer?.Stop();
            _tikTokEchoTimer = null;
            _tikTokAwaitingEcho.Clear();
            ResetTikTokBurst();

            _tikTokPoster?.Dispose();
            _tikTokPoster = null;
            _tikTokSession.Dispose();
        }

        // =====================================================================
        // Timed events — Open Season + Fuzzy Buzzy
        // =====================================================================

        // Open Season's catch-up spins: pending until each has played or been struck; the gate guards
        // the spins still waiting on the wheel, those struck by reducer gifts, and the struck ones the
        // wheel has not yet reported.
        private int _openSeasonSpinsPending;
        private readonly object _openSeasonLedgerGate = new();
        /// <summary>
        /// Spins handed to the wheel that OpenSeasonSpinMayStart has not yet picked up.
        /// </summary>
        private int _openSeasonSpinsWaiting;
        /// <summary>
        /// Strikes taken off the pending count that no waiting spin has honoured yet; each one
        /// makes a later start refuse.
        /// </summary>
        private int _openSeasonSpinsStruck;
        /// <summary>
        /// Starts refused because of a strike; OnOpenSeasonSpinDone swallows this many finish
        /// callbacks because the strike already decremented the pending count.
        /// </summary>
        private int _openSeasonSkipsUnreported;

        // The timed shocks still to play, one at a time; 1 while the pump runs, else 0.
        private readonly ConcurrentQueue<PendingTimedShock> _timedShockBacklog = new();
        private int _timedShockPumpRunning;

        private string _openSeasonStatus = string.Empty;
        private string _fuzzyBuzzyStatus = string.Empty;
        private int _openSeasonAddCount = 1;
        private int _fuzzyBuzzyAddCount = 1;
        private int _triggerHappyAddCount = 1;

        /// <summary>
        /// Regenerates the overlay page in the overlay folder. A write failure is logged and not
        /// thrown, so the timed event carries on without it.
        /// </summary>
        private void WriteTimedEventHtml()
        {
            try
            {
                string overlayFolder = GetOverlayFolder();
                Directory.CreateDirectory(overlayFolder);
                File.WriteAllText(Path.Combine(overlayFolder, "timed-events.html"), BuildTimedEventHtml());
            }
            catch (Exception ex)
            {
                DebugLog("[TimedEvent] overlay html write failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Timed-event overlay page: polls timed-events-state.json and shows one panel per open window,
        /// with its name, the time left and what is still owed.
        /// </summary>
        private const string TimedEventHtmlTemplate = """
            <!doctype html><html><head><meta charset="utf-8"><style>
              html,body{margin:0;background:transparent;font-family:Segoe UI,Arial,sans-serif;color:#fff}
              .w{margin:16px;padding:14px 22px;border-radius:16px;background:rgba(10,14,30,.85);border:3px solid #a78bfa;width:360px}
              .t{font-size:26px;font-weight:800}
              .c{font-size:40px;font-weight:800;margin:4px 0}
              .m{font-size:18px;opacity:.85}
            </style></head><body data-tpl="__TPL__"><div id="list"></div>
            <script>
              var list = document.getElementById('list');
              function line(cls, text){ var d = document.createElement('div'); d.className = cls; d.textContent = text; return d; }
              function clock(ms){ var s = Math.max(0, Math.ceil(ms / 1000)); return Math.floor(s / 60) + ':' + ('0' + (s % 60)).slice(-2); }
              async function poll(){
                try{
                  var s = await (await fetch('__STATE_URL__?t=' + Date.now(), {cache:'no-store'})).json();
                  var age = Date.now() - (s.updatedMs || Date.now());
                  list.textContent = '';
                  (s.windows || []).forEach(function(w){
                    var box = document.createElement('div');
                    box.className = 'w';
                    if (w.colour) box.style.borderColor = w.colour;
                    if (w.glow) box.style.boxShadow = '0 0 24px ' + (w.colour || '#a78bfa');
                    box.appendChild(line('t', w.sceneTitle || w.label || ''));
                    box.appendChild(line('m', w.countdownLabel || 'Ends in'));
                    box.appendChild(line('c', clock((w.endsInMs || 0) - age)));
                    var owed = w.shocksLeft > 0 ? ' · ' + w.shocksLeft + ' still to play' : '';
                    box.appendChild(line('m', (w.gifts || 0) + ' gift(s)' + owed + (w.guaranteed ? ' · ' + w.guaranteed : '')));
                    list.appendChild(box);
                  });
                }catch(e){}
                setTimeout(poll, __POLL_MS__);
              }
              poll();
            </script></body></html>
            """;

        /// <summary>
        /// Fills in the template's state URL on the local overlay port, its poll interval and its
        /// data-tpl value. The page subtracts the state's age from endsInMs, so the countdown stays
        /// right between state writes: 90000 ms written and read 3000 ms later shows 87000 ms, or
        /// "1:27".
        /// </summary>
        private string BuildTimedEventHtml()
        {
            return TimedEventHtmlTemplate
                .Replace("__STATE_URL__", $"http://127.0.0.1:{OverlayServerPort}/timed-events-state.json")
                .Replace("__POLL_MS__", TimedEventPollMs.ToString())
                .Replace("__TPL__", "5");
        }

        public bool IsOpenSeasonRunning => _openSeasonWindow.IsOpen;

        public bool IsFuzzyBuzzyRunning => _fuzzyBuzzyWindow.IsOpen;

        public int OpenSeasonSpinsPending => Volatile.Read(ref _openSeasonSpinsPending);

        /// <summary>
        /// Open Season stays in effect after its window closes until every catch-up spin has played
        /// or been struck.
        /// </summary>
        public bool IsOpenSeasonInEffect => _openSeasonWindow.IsOpen || OpenSeasonSpinsPending > 0;

        /// <summary>
        /// Called once per spin before it is triggered, so the pending count never runs behind
        /// spins that are already in flight.
        /// </summary>
        private void NoteOpenSeasonSpinQueued()
        {
            Interlocked.Increment(ref _openSeasonSpinsPending);
            StartTimedEventTicker();
        }

        /// <summary>
        /// Takes one spin off the pending count and clamps it at zero. When the count reaches zero
        /// or below, it logs, releases the slice hold and refreshes the commands. The status and
        /// overlay state are refreshed on every call.
        /// </summary>
        private void NoteOpenSeasonSpinFinished()
        {
            int left = Interlocked.Decrement(ref _openSeasonSpinsPending);
            if (left < 0)
            {
                // Never let the ledger drift: a stray reset must not make the count negative.
                Interlocked.Exchange(ref _openSeasonSpinsPending, 0);
            }

            if (left <= 0)
            {
                DebugLog($"[{OpenSeason.DisplayName}] backlog cleared — the wheel is caught up" +
                         (IsOpenSeasonRunning ? " (window still open)." : " and the game is over."));
                ResetTimedEventSliceHold();
                RefreshTimedEventCommands();
            }

            UpdateTimedEventStatus();
            WriteTimedEventState();
        }

        /// <summary>
        /// Puts catch-up spins on the wheel. Returns the number that actually fired so
        /// the caller can reconcile the ledger if the slot vanished mid-loop.
        /// </summary>
        private int QueueOpenSeasonSpins(TimedEventConfig cfg, string who, int n)
        {
            // The pending count has to cover an unfinished backlog even once the window
            // that produced it has closed; the counter only ends the game when it is zero.
            for (int i = 0; i < n; i++)
            {
                // Pending is raised for the whole batch before triggering, so a spin that finishes
                // at once cannot push the count to zero while the rest of the batch is still owed.
                NoteOpenSeasonSpinQueued();
            }

            lock (_openSeasonLedgerGate)
            {
                // Waiting is raised before the trigger, because OpenSeasonSpinMayStart decrements
                // it as each spin is picked up.
                _openSeasonSpinsWaiting += n;
            }

            int fired = TriggerWheelById(cfg.WheelSlot, who, n,
                dryRun: false,
                onSpinFinished: OnOpenSeasonSpinDone,
                mayStart: OpenSeasonSpinMayStart,
                true, false, false, false);

            // Reconcile at once rather than leaving the un-queued ones on the backlog
            // until somebody happens to strike. A plain catch-up spin is owed nothing,
            // so nobody is announced as reducing it.
            int unfired = n - fired;
            // Example: n=5, and a reducer struck 3 while the batch was queueing, so struck=3 and
            // pending=2. If fired=2, waiting becomes 2 and earlyDone=max(0,3-2)=1, leaving
            // struck=2. The loop then finishes 2 spins and brings pending to 0. The 2 spins that
            // did fire are refused at start, and their callbacks are swallowed.
            if (unfired > 0)
            {
                int earlyDone;
                lock (_openSeasonLedgerGate)
                {
                    _openSeasonSpinsWaiting -= unfired;

                    // Reducer gifts may have struck part of the batch while it was still
                    // queueing (StrikeOpenSeasonSpins under-counts the reserved total).
                    // Take that pre-strike off what we just reconciled, or the backlog sticks.
                    earlyDone = Math.Max(0, _openSeasonSpinsStruck - _openSeasonSpinsWaiting);
                    _openSeasonSpinsStruck -= earlyDone;
                }

                for (int i = earlyDone; i < unfired; i++)
                {
                    NoteOpenSeasonSpinFinished();
                }
            }

            return fired;
        }

        /// <summary>
        /// The gate a queued spin passes when it is picked off the ready list. It reports
        /// whether a reducer gift struck this spin while it was waiting.
        /// </summary>
        private bool OpenSeasonSpinMayStart()
        {
            // Every pick uses up one waiting spin. If there is an unhonoured strike, the spin is
            // refused and recorded as a skip whose finish must not be counted again.
            lock (_openSeasonLedgerGate)
            {
                _openSeasonSpinsWaiting--;
                if (_openSeasonSpinsStruck <= 0)
                {
                    return true;
                }

                _openSeasonSpinsStruck--;
                _openSeasonSkipsUnreported++;
                return false;
            }
        }

        /// <summary>
        /// A spin the table let through has finished. One that was struck while it was in
        /// flight joins the skips already reported, because the strike already ran this.
        /// Matching by origin is the only way to tell the two apart; reconciling after the
        /// fact double-counts and the backlog never reaches zero.
        /// </summary>
        private void OnOpenSeasonSpinDone()
        {
            lock (_openSeasonLedgerGate)
            {
                // A skip is consumed in place of counting a finish, since the strike already
                // decremented the pending count for it.
                if (_openSeasonSkipsUnreported > 0)
                {
                    _openSeasonSkipsUnreported--;
                    return;
                }
            }

            NoteOpenSeasonSpinFinished();
        }

        /// <summary>
        /// Strikes waiting catch-up spins off the backlog. A spin already on the wheel won't
        /// play anyway — the wheel rejects a start while it's busy.
        ///
        /// The wheel reports one spin finishing at a time, so a strike it cannot back
        /// immediately has to be remembered here and honoured as each spin comes round.
        /// </summary>
        private int StrikeOpenSeasonSpins(int n)
        {
            // Strikes only spins that are waiting and not already struck. For example, waiting=4,
            // struck=1 and n=5 gives 3. Returns the number actually struck.
            int waiting;
            lock (_openSeasonLedgerGate)
            {
                waiting = Math.Min(n, _openSeasonSpinsWaiting - _openSeasonSpinsStruck);
                if (waiting <= 0)
                {
                    return 0;
                }

                _openSeasonSpinsStruck += waiting;
            }

            // The pending count drops right away by the number struck, and each struck spin is
            // then refused when it comes round, so it is never counted twice.
            int left = Interlocked.Add(ref _openSeasonSpinsPending, -waiting);
            if (left < 0)
            {
                Interlocked.Exchange(ref _openSeasonSpinsPending, 0);
            }

            if (left <= 0)
            {
                DebugLog($"[{OpenSeason.DisplayName}] backlog cleared by a reducer gift" +
                         (IsOpenSeasonRunning ? " (window still open)." : " and the game is over."));
                ResetTimedEventSliceHold();
                RefreshTimedEventCommands();
            }

            return waiting;
        }

        public int FuzzyBuzzyShocksPending => Volatile.Read(ref _fuzzyBuzzyWindow.ShocksPending);

        public bool IsFuzzyBuzzyInEffect => _fuzzyBuzzyWindow.IsOpen || FuzzyBuzzyShocksPending > 0;

        /// <summary>
        /// Records the backlog and hands the shock to the same serialised executor
        /// everything else uses.
        /// </summary>
        private void QueueTimedShock(TimedEventConfig cfg, WindowState w, string username, string action,
                                     int intensity, double duration, string target)
        {
            // The window count is raised before the job is queued, so the status never shows fewer
            // than are queued. Every job's count is later decremented once, by the pump, the clear
            // or the strike.
            Interlocked.Increment(ref w.ShocksPending);
            _timedShockBacklog.Enqueue(new PendingTimedShock(w, cfg.DisplayName, username, action, intensity, duration, target));
            EnsureTimedShockPump();
        }

        /// <summary>
        /// Plays the backlog one shock at a time until it is empty. Safe to call when one
        /// is already running — that returns immediately, so a new gift simply joins the
        /// line behind the shocks the stream already hasn't shown anyone yet.
        /// </summary>
        private void EnsureTimedShockPump()
        {
            // Only the caller that moves the flag from 0 to 1 starts a pump. Other callers return,
            // and their job is already in the queue for the running pump.
            if (Interlocked.CompareExchange(ref _timedShockPumpRunning, 1, 0) != 0)
            {
                return;
            }

            _ = Task.Run(RunTimedShockPumpAsync);
        }

        private async Task RunTimedShockPumpAsync()
        {
            try
            {
                while (true)
                {
                    if (!_timedShockBacklog.TryDequeue(out var job))
                    {
                        // Clear the flag, then look once more: a shock that queued up while
                        // the loop was exiting must not wait for the next gift to run.
                        Volatile.Write(ref _timedShockPumpRunning, 0);
                        // Re-claims the flag only if nobody else did, so at most one pump keeps
                        // running.
                        if (!_timedShockBacklog.IsEmpty && Interlocked.CompareExchange(ref _timedShockPumpRunning, 1, 0) == 0)
                        {
                            continue;
                        }

                        return;
                    }

                    // During shutdown the remaining jobs are drained without playing, and each
                    // one's window count is decremented.
                    if (_isShuttingDown)
                    {
                        Interlocked.Decrement(ref job.Window.ShocksPending);
                        continue;
                    }

                    try
                    {
                        // Wait out a Rage Mode run rather than pressing on into it.
                        while (_rageActive && !DisablePiShockTriggers && !_isShuttingDown)
                        {
                            await Task.Delay(250).ConfigureAwait(false);
                        }

                        if (DisablePiShockTriggers)
                        {
                            DebugLog($"[{job.DisplayName}] PiShock triggers are disabled — dropping this shock and the rest of the backlog.");
                            ClearTimedShockBacklog("PiShock triggers are disabled");
                            // continue still runs the finally below, so this job's count is
                            // decremented there; ClearTimedShockBacklog handles the rest.
                            continue;
                        }

                        if (IsDailyLimitReached())
                        {
                            DebugLog($"[{job.DisplayName}] Daily trigger limit reached ({DailyMaxTriggers}) - dropping the rest of the backlog.");
                            ClearTimedShockBacklog("daily trigger limit reached");
                            continue;
                        }

                        // The duration is capped at the allowed maximum before it is recorded and
                        // sent, so the stats match what is played.
                        var duration = Math.Min(MaxDurationAllowedSeconds, job.Duration);
                        RecordTrigger("⏱ " + job.DisplayName);
                        RecordRecentShock(job.Username, "⏱ " + job.DisplayName, job.Action, job.Intensity, duration, logToFeed: true);
                        RecordActionStat(job.Action, job.Intensity, duration);
                        // The next job is dequeued only after this await completes, so shocks go
                        // out one at a time.
                        await EnqueuePiShockActionAsync(job.Action, job.Intensity, duration, job.Target).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        DebugLog($"[{job.DisplayName}] shock failed: {ex.Message}");
                    }
                    finally
                    {
                        // Runs for played, failed and dropped jobs alike, and clamps the count at
                        // zero.
                        if (Interlocked.Decrement(ref job.Window.ShocksPending) < 0)
                        {
                            Interlocked.Exchange(ref job.Window.ShocksPending, 0);
                        }

                        UpdateTimedEventStatus();
                        WriteTimedEventState();
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only for exceptions outside the per-job catch. Clearing the flag lets
                // the next EnsureTimedShockPump start a fresh pump.
                Volatile.Write(ref _timedShockPumpRunning, 0);
                DebugLog($"[TimedEvent] shock backlog pump stopped: {ex.Message}");
            }
        }

        /// <summary>
        /// Drops every queued shock, whichever window queued it, and decrements each job's own
        /// window count. The status and state are rewritten even when nothing was dropped.
        /// </summary>
        private void ClearTimedShockBacklog(string why)
        {
            int dropped = 0;
            while (_timedShockBacklog.TryDequeue(out var job))
            {
                dropped++;
                if (Interlocked.Decrement(ref job.Window.ShocksPending) < 0)
                {
                    Interlocked.Exchange(ref job.Window.ShocksPending, 0);
                }
            }

            if (dropped > 0)
            {
                DebugLog($"[TimedEvent] Cleared {dropped} queued shock(s) — {why}.");
            }

            UpdateTimedEventStatus();
            WriteTimedEventState();
        }

        /// <summary>
        /// Removes up to n of the oldest queued shocks from the shared backlog, whichever window
        /// queued them, and returns how many were removed, which may be fewer than n.
        /// </summary>
        private int StrikeTimedShocks(int n)
        {
            int removed = 0;
            while (removed < n && _timedShockBacklog.TryDequeue(out var job))
            {
                removed++;
                if (Interlocked.Decrement(ref job.Window.ShocksPending) < 0)
                {
                    // A worker already holding this job can still decrement past zero;
                    // snap back rather than show a negative count.
                    Interlocked.Exchange(ref job.Window.ShocksPending, 0);
                }
            }

            return removed;
        }

        /// <summary>
        /// Which catch-up backlog a reducer gift drains, and by how much.
        /// Settled here once so no caller has to know how each event queues its backlog.
        /// </summary>
        private int StrikeFromBacklog(TimedEventConfig cfg, int n)
        {
            // The event is chosen by object identity, so a config must be the exact OpenSeason or
            // TriggerHappy instance to reach its own strike logic; any other config strikes the
            // shock backlog.
            if (ReferenceEquals(cfg, OpenSeason))
            {
                return StrikeOpenSeasonSpins(n);
            }

            if (ReferenceEquals(cfg, TriggerHappy))
            {
                return StrikeTriggerHappySpins(n);
            }

            return StrikeTimedShocks(n);
        }

        public string OpenSeasonStatus
        {
            get => _openSeasonStatus;
            private set => SetField(ref _openSeasonStatus, value);
        }

        public string FuzzyBuzzyStatus
        {
            get => _fuzzyBuzzyStatus;
            private set => SetField(ref _fuzzyBuzzyStatus, value);
        }

        // --- Commands -------------------------------------------------------

        public RelayCommand StartOpenSeasonCommand { get; private set; } = null!;
        public RelayCommand StopOpenSeasonCommand { get; private set; } = null!;
        public RelayCommand TestOpenSeasonCommand { get; private set; } = null!;
        public RelayCommand StartFuzzyBuzzyCommand { get; private set; } = null!;
        public RelayCommand StopFuzzyBuzzyCommand { get; private set; } = null!;
        public RelayCommand TestFuzzyBuzzyCommand { get; private set; } = null!;

        public RelayCommand AddOpenSeasonCommand { get; private set; } = null!;
        public RelayCommand AddFuzzyBuzzyCommand { get; private set; } = null!;
        public RelayCommand AddTriggerHappyCommand { get; private set; } = null!;

        public int OpenSeasonAddCount
        {
            get => _openSeasonAddCount;
            set => SetField(ref _openSeasonAddCount, value);
        }

        public int FuzzyBuzzyAddCount
        {
            get => _fuzzyBuzzyAddCount;
            set => SetField(ref _fuzzyBuzzyAddCount, value);
        }

        public int TriggerHappyAddCount
        {
            get => _triggerHappyAddCount;
            set => SetField(ref _triggerHappyAddCount, value);
        }

        // --- Sound attachment -----------------------------------------------

        public RelayCommand<TimedEventConfig> BrowseTimedEventSoundCommand { get; private set; } = null!;
        public RelayCommand<TimedEventConfig> ClearTimedEventSoundCommand { get; private set; } = null!;
        public RelayCommand<TimedEventConfig> TestTimedEventSoundCommand { get; private set; } = null!;
    }
}
