/*
 * Jumpscare clips, Double Trouble for the roulette game and the Emoji Hunt leaderboard, all as
 * parts of the main view model that share its dispatcher, settings save and status line. A gift
 * runs through TryTriggerJumpscare, which finds a mapping, checks the cooldown and clip, and then
 * queues one job per gift. Each job picks its clip, writes the browser-overlay state and plays the
 * clip on the WebView2 pack. The next job waits until OnJumpscareFinished, or the failure path,
 * completes the task that PlayJumpscareQueuedAsync handed out. Double Trouble is a UTC end time
 * checked by a one-second UI timer, and the Emoji Hunt keeps per-stream and lifetime solve counts,
 * saving only the lifetime counts to disk.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using FenroDex.Models;
using FenroDex.Services;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace FenroDex.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for JumpscareLikesVolume; starts at full volume (100).
        /// </summary>
        private int _jumpscareLikesVolume = 100;

        /// <summary>Every jumpscare clip (your folder, then the bundled pack) and where each one plays from.</summary>
        private JumpscareService _jumpscareService = null!;

        /// <summary>Plays jumpscares one at a time, a gift's and a test's alike.</summary>
        private readonly JobQueue _jumpscareQueue = new();

        /// <summary>The WebView2 host the clips play in; dropped when it fails and built again on the next use.</summary>
        private JumpscarePack? _jumpscarePack;

        /// <summary>Finishes when the clip on screen has played out.</summary>
        private TaskCompletionSource? _jumpscarePlayTcs;

        /// <summary>
        /// Raised once per overlay state write; the browser overlays react only when the id they
        /// read differs from the last one they saw.
        /// </summary>
        private long _jumpscareStateId;

        /// <summary>The encrypted clip pack shipped with the app.</summary>
        private EncryptedPackJumpscareSource _jumpscareBundled = null!;

        /// <summary>Lists the clips of your folder and the bundled pack, builds the jumpscare pack, and pre-decrypts the bundled clips.</summary>
        private void InitializeJumpscares()
        {
            // Built first because both the service's source list and the pack need this same
            // instance.
            _jumpscareBundled = new EncryptedPackJumpscareSource(GetBundledJumpscaresFolder, GetJumpscareCacheFolder());
            // The loose folder comes before the bundled pack, so the streamer's own clips are
            // listed ahead of the shipped ones.
            _jumpscareService = new JumpscareService(new IJumpscareSource[] { new LooseFolderJumpscareSource(GetJumpscaresFolder), _jumpscareBundled });
            // The pack is created before the clips are applied, so later code can use it through
            // _jumpscarePack.
            EnsureJumpscarePack();
            ApplyJumpscareClips(_jumpscareService.Refresh());
            PreDecryptJumpscarePack(_jumpscareBundled);
        }

        /// <summary>The jumpscare pack on the jumpscare window; built again after a failure dropped it.</summary>
        private JumpscarePack EnsureJumpscarePack() =>
            _jumpscarePack ??= new JumpscarePack(JumpscareHost, _jumpscareBundled, _jumpscareService, () => JumpscareMaxSeconds);

        /// <summary>Loudness of the likes-milestone jumpscare, 0 to 100.</summary>
        public int JumpscareLikesVolume
        {
            // The setter clamps, so 150 is stored as 100 and -5 as 0; settings are saved only when
            // the stored value really changes.
            get => _jumpscareLikesVolume;
            set { if (SetField(ref _jumpscareLikesVolume, Math.Clamp(value, 0, 100))) SaveSettingsDebounced(); }
        }

        /// <summary>The single jumpscare triggered by a likes milestone. A specific clip wins; "__random__" or an empty value picks a random clip from the folder.</summary>
        private JumpscareMappingRule ResolveLikesJumpscare()
        {
            // An empty or whitespace name and the "__random__" marker (in any letter case) both
            // give a random-clip rule; any other text is taken as a clip file name.
            var clip = JumpscareLikesClipFileName;
            if (string.IsNullOrWhiteSpace(clip) || string.Equals(clip, "__random__", StringComparison.OrdinalIgnoreCase))
            {
                // Cooldown 0 and IsEnabled true: each milestone plays, and no other rule's
                // cooldown applies to it.
                return new JumpscareMappingRule
                {
                    GiftName = "Likes milestone",
                    UseRandomClip = true,
                    Volume = JumpscareLikesVolume,
                    CooldownSeconds = 0,
                    IsEnabled = true
                };
            }

            return new JumpscareMappingRule
            {
                GiftName = "Likes milestone",
                ClipFileName = clip,
                UseRandomClip = false,
                Volume = JumpscareLikesVolume,
                CooldownSeconds = 0,
                IsEnabled = true
            };
        }

        /// <summary>The normal banner overlay, pointed at the overlay server's port.</summary>
        public string JumpscareBannerOverlayUrl => $"https://overlay-site.example/overlays/jumpscare-banner.html?port={OverlayServerPort}";
        /// <summary>
        /// Local file copy of the banner overlay, written by WriteJumpscareBannerHtml and by the
        /// state write.
        /// </summary>
        public string JumpscareBannerOverlayFilePath => Path.Combine(GetOverlayFolder(), "jumpscare-banner.html");

        /// <summary>The full-screen clip overlay, pointed at the overlay server's port.</summary>
        public string JumpscareClipOverlayUrl => $"https://overlay-site.example/overlays/jumpscare-fullscreen.html?port={OverlayServerPort}";

        /// <summary>The folder jumpscare clips are read from — custom folder if set, otherwise AppData\FenroDex\jumpscares.</summary>
        internal string GetJumpscaresFolder()
        {
            // Whitespace around a custom path is trimmed; a path that is only whitespace falls
            // back to the default folder.
            var custom = _jumpscareFolderPath?.Trim();
            return string.IsNullOrEmpty(custom) ? Path.Combine(GetAppDataFolder(), "jumpscares") : custom;
        }

        /// <summary>Clips bundled with the app, under Assets\jumpscares.</summary>
        private static string GetBundledJumpscaresFolder() => Path.Combine(AppContext.BaseDirectory, "Assets", "jumpscares");

        /// <summary>Temp cache folder for jumpscare clips.</summary>
        private static string GetJumpscareCacheFolder() => Path.Combine(Path.GetTempPath(), "FenroDex", "jscache");

        /// <summary>Temp folder used by the jumpscare WebView2 host.</summary>
        private static string GetJumpscareWebViewFolder() => Path.Combine(Path.GetTempPath(), "FenroDex", "jswebview");

        /// <summary>Rescans the jumpscare clips and applies the result on the UI thread.</summary>
        private void RefreshJumpscareClips()
        {
            // Refresh rescans both sources; ApplyJumpscareClips pushes the result into the bound
            // clip list.
            ApplyJumpscareClips(_jumpscareService.Refresh());
        }

        /// <summary>Warms up the jumpscare pack in the background so the first trigger starts quickly.</summary>
        private void WarmUpJumpscares()
        {
            // Warming is skipped when jumpscares are off, not allowed for the tier, or the app is
            // closing.
            if (_isShuttingDown || !JumpscareEnabled || !CanJumpscares) return;
            // A local copy is taken, so a failure that resets the field mid-warm-up does not
            // change which pack this run warms.
            var pack = _jumpscarePack;
            // No pack yet means nothing to warm.
            if (pack == null) return;

            // Runs on the thread pool and blocks there on WarmUpAsync, so the UI thread never
            // waits for the WebView2 host.
            _ = Task.Run(() =>
            {
                pack.WarmUpAsync().GetAwaiter().GetResult();
                // The log line is posted only if warming worked and the dispatcher is not shutting
                // down.
                if (pack.IsWarmed && _dispatcher is { HasShutdownStarted: false, HasShutdownFinished: false })
                    _ = _dispatcher.BeginInvoke(() =>
                        DebugLog("[Jumpscare] WebView2 jumpscare host pre-warmed — first trigger renders instantly."));
            });
        }

        /// <summary>
        /// Creates the clip folder if missing, then opens it in the shell; failures go to the
        /// status line.
        /// </summary>
        private void OpenJumpscaresFolder()
        {
            try
            {
                var folder = GetJumpscaresFolder();
                Directory.CreateDirectory(folder);
                // UseShellExecute lets the shell open a folder path in the file explorer.
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                StatusMessage = "Couldn't open folder: " + ex.Message;
            }
        }

        private void AddCustomJumpscare()
        {
            // Video files plus GIF are offered, and "All files" lets any file through.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose a jumpscare clip",
                Filter = "Video clips|*.mp4;*.webm;*.mov;*.mkv;*.avi;*.wmv;*.gif|All files|*.*",
                CheckFileExists = true
            };
            // ShowDialog returns a nullable bool, so cancel and close (false or null) both leave
            // here.
            if (dialog.ShowDialog() != true) return;

            try
            {
                var folder = GetJumpscaresFolder();
                Directory.CreateDirectory(folder);
                var fileName = Path.GetFileName(dialog.FileName);
                var destination = Path.Combine(folder, fileName);
                // A rename happens only when a different file already holds that name in the
                // folder; full paths are compared ignoring case, as on Windows.
                if (File.Exists(destination) && !string.Equals(Path.GetFullPath(destination), Path.GetFullPath(dialog.FileName), StringComparison.OrdinalIgnoreCase))
                {
                    var baseName = Path.GetFileNameWithoutExtension(fileName);
                    var ext = Path.GetExtension(fileName);
                    var n = 2;
                    // Counting starts at 2: with "clip.mp4" taken this tries "clip (2).mp4", then
                    // "clip (3).mp4", until a free name turns up.
                    do { destination = Path.Combine(folder, $"{baseName} ({n++}){ext}"); }
                    while (File.Exists(destination));
                }

                // Copy without overwrite, so an existing clip is never replaced.
                File.Copy(dialog.FileName, destination);
                // A rescan makes the new clip selectable at once.
                RefreshJumpscareClips();
                StatusMessage = "Added custom jumpscare: " + Path.GetFileName(destination);
            }
            catch (Exception ex)
            {
                StatusMessage = "Couldn't add clip: " + ex.Message;
            }
        }

        private void AddJumpscareMapping()
        {
            // With no clips listed yet, a new rule starts on random, since no single file can be
            // chosen.
            var rule = new JumpscareMappingRule
            {
                Label = "New jumpscare",
                UseRandomClip = JumpscareClips.Count == 0
            };

            JumpscareMappings.Add(rule);
            // Selecting the new rule opens it for editing.
            SelectedJumpscareMapping = rule;
            SaveSettingsDebounced();
        }

        private void DeleteJumpscareMapping(JumpscareMappingRule? rule)
        {
            // The command parameter wins; without one, the selected mapping is deleted.
            var target = rule ?? SelectedJumpscareMapping;
            if (target is null) return;

            JumpscareMappings.Remove(target);
            // Selection moves to the first remaining rule, or to null when the list is empty.
            SelectedJumpscareMapping = JumpscareMappings.FirstOrDefault();
            SaveSettingsDebounced();
        }

        private void RunJumpscareTest(JumpscareMappingRule? rule)
        {
            // A test needs a rule and the tier permission, but not the enable toggle (the job
            // below passes requireEnabled: false).
            if (rule is null) return;

            if (!CanJumpscares) return;

            // This pick only checks that a clip exists so the status line can explain why nothing
            // plays; the queued job picks again when it runs.
            var clip = PickClipFor(rule);
            if (clip is null)
            {
                StatusMessage = rule.UseRandomClip
                    ? "No clips in the folder to pick from. Drop an .mp4 in and Refresh."
                    : "That mapping's clip isn't in the folder. Pick a clip or drop the file in.";
                return;
            }

            // Uses the same queue as real gifts, so a test waits its turn behind any clip already
            // playing.
            EnqueueJumpscare(rule, "You (test)", "💀 Jumpscare (test)", requireEnabled: false);
            StatusMessage = "Jumpscare test queued.";
        }

        /// <summary>Picks the clip a mapping should play: the chosen clip by file name, or a random playable clip if the mapping is set to random.</summary>
        private JumpscareClip? PickClipFor(JumpscareMappingRule rule)
        {
            // Either the flag or the literal "__random__" file name means random.
            if (rule.UseRandomClip || rule.ClipFileName == "__random__")
                return _jumpscareService.PickRandom(Random.Shared);

            // Returns null when no listed clip has this file name, which callers treat as "nothing
            // to play".
            return _jumpscareService.FindByFileName(rule.ClipFileName);
        }

        /// <summary>Resolves the mapping for this gift: by image hash, then gift id, then gift name, then the catalog name of the gift id.</summary>
        private JumpscareMappingRule? FindJumpscareMapping(int giftId, string giftName, string? giftHash = null)
        {
            // The mappings are copied on the dispatcher thread, since callers may run on other
            // threads; matching below works on that copy.
            var rules = _dispatcher.CheckAccess()
                ? JumpscareMappings.ToList()
                : _dispatcher.Invoke(() => JumpscareMappings.ToList());

            // The hash is trimmed and lower-cased; a null hash becomes empty and skips the hash
            // step.
            var gHash = giftHash?.Trim().ToLowerInvariant() ?? string.Empty;
            if (gHash.Length > 0)
            {
                // A rule matches by hash only through the catalog hash of its own gift id, so
                // rules without an id (GiftId 0) can't match here.
                var rule = rules.FirstOrDefault(x =>
                    x.IsEnabled &&
                    x.GiftId > 0 &&
                    string.Equals(ResolveCatalogHash(x.GiftId)?.Trim(), gHash, StringComparison.OrdinalIgnoreCase));
                if (rule is not null) return rule;
            }

            if (giftId > 0)
            {
                // An exact id match wins next.
                var rule = rules.FirstOrDefault(x => x.IsEnabled && x.GiftId == giftId);
                if (rule is not null) return rule;
            }

            // Name match, ignoring case, only for rules with no id or with this same id; a rule
            // bound to another gift id never matches by name.
            var nameMatch = rules.FirstOrDefault(x => x.IsEnabled &&
                                                      (x.GiftId == 0 || x.GiftId == giftId) &&
                                                      x.GiftName.Equals(giftName, StringComparison.OrdinalIgnoreCase));
            if (nameMatch is not null)
            {
                // Binds a name-only rule to the id it just met: a rule "Rose" with id 0 hit by
                // gift 5655 "rose" becomes id 5655, so later events match it at the id step. These
                // rules are the objects in JumpscareMappings, so the change is kept there.
                if (giftId > 0 && nameMatch.GiftId == 0) nameMatch.GiftId = giftId;
                return nameMatch;
            }

            if (giftId > 0)
            {
                // Last resort: the event's name may differ from the rule's, but the catalog name
                // for this id may equal it.
                var catalogName = ResolveCatalogName(giftId);
                if (catalogName is not null)
                {
                    var catalogMatch = rules.FirstOrDefault(x => x.IsEnabled &&
                                                                 x.GiftId == 0 &&
                                                                 x.GiftName.Equals(catalogName, StringComparison.OrdinalIgnoreCase));
                    if (catalogMatch is not null)
                    {
                        // Binds the rule to this id in the same way as the name match.
                        catalogMatch.GiftId = giftId;
                        return catalogMatch;
                    }
                }
            }

            // Null means no enabled rule matched by any of the four steps.
            return null;
        }

        /// <summary>The gift hook. Looks up the mapping and cooldown, checks a clip is playable, then queues playback.</summary>
        private void TryTriggerJumpscare(int giftId, string giftName, string username, int count = 1, string? imageHash = null)
        {
            // An explicit toggle, so you can kill jumpscares without losing your mappings.
            if (!JumpscareEnabled)
            {
                // The enable toggle is checked before anything else, so turning it off stops
                // playback without changing any mapping.
                DebugLog($"[Jumpscare] '{giftName}' ignored — jumpscares are OFF (flip the 'Enable jumpscares' toggle).");
                return;
            }

            if (!CanJumpscares)
            {
                // The tier gate is checked after the toggle.
                DebugLog($"[Jumpscare] '{giftName}' ignored — jumpscares are Elite-only and the current tier is '{_discordTier}'.");
                return;
            }

            var rule = FindJumpscareMapping(giftId, giftName, imageHash);
            if (rule is null)
            {
                // The log gives the count of all rules, enabled or not, to help find naming slips.
                DebugLog($"[Jumpscare] No jumpscare mapping matched '{giftName}' (id={giftId}). {JumpscareMappings.Count} mapping(s) exist — check the gift name/selection on the Jumpscares page.");
                return;
            }

            // Random rules get a cooldown key per rule (gift id plus name, e.g.
            // "__jumpscare__random:5Rose"); fixed-clip rules are keyed by file name, so rules
            // playing the same clip share one cooldown.
            var cooldownKey = "__jumpscare__" + (rule.UseRandomClip ? "random:" + rule.GiftId + rule.GiftName : rule.ClipFileName);
            // A gift that falls in the cooldown is dropped, not delayed.
            if (IsCooldownActive(cooldownKey, rule.CooldownSeconds))
            {
                DebugLog($"[Jumpscare] '{giftName}' on cooldown ({rule.CooldownSeconds}s) — skipping.");
                return;
            }

            // Checks a clip can be found before the cooldown is recorded, so a rule with nothing
            // to play does not start a cooldown.
            var first = PickClipFor(rule);
            if (first is null)
            {
                DebugLog($"[Jumpscare] No playable clip for '{giftName}' (random={rule.UseRandomClip}, file='{rule.ClipFileName}').");
                return;
            }

            // The cooldown covers the whole combo: it is recorded once, before the loop.
            RecordTrigger(cooldownKey);

            // One jumpscare per gift in the combo; they queue up behind each other.
            var n = Math.Clamp(count, 1, 20);
            DebugLog($"[Jumpscare] '{username}' triggered '{giftName}' — queuing {n} clip(s).");
            // One job per gift in the combo: count 0 or less queues 1, and 50 queues 20.
            for (var i = 0; i < n; i++)
                EnqueueJumpscare(rule, username, "💀 Jumpscare");
        }

        /// <summary>Queues a jumpscare — the event hook AND the Test button use this same queue entry, so a manual test never races a real gift's clip state.</summary>
        private Task EnqueueJumpscare(JumpscareMappingRule rule, string username, string feedLabel, bool requireEnabled = true)
        {
            // The job body runs only when the queue reaches it; everything here reflects the state
            // at play time, not at trigger time.
            _jumpscareQueue.TryEnqueue(async () =>
            {
                // Gift jobs recheck the toggle, so turning it off also drops jobs already waiting;
                // test jobs pass requireEnabled false and skip this check.
                if (requireEnabled && !JumpscareEnabled) return;
                // The clip is picked again here, so each job in a random combo can play a
                // different clip.
                var clip = PickClipFor(rule);
                if (clip is null) return;

                // For bundled clips this may mean a decrypted cached copy; an empty result skips
                // this job without playing anything.
                var playablePath = _jumpscareService.ResolvePlayablePath(clip);
                if (string.IsNullOrEmpty(playablePath))
                {
                    DebugLog($"[Jumpscare] Couldn't resolve a playable path for '{clip.FileName}'.");
                    return;
                }

                AddTriggerFeedItem(username, feedLabel, clip.DisplayName, 0, 0, false);
                AnnounceToTikTok(TikTokAnnounceKind.Jumpscare, username, detail: clip.DisplayName);

                // Overlay state goes out before playback, so the browser overlays start close to
                // the in-app clip.
                WriteJumpscareBannerState(username, clip.DisplayName, playablePath, rule.Volume);
                // Awaiting this holds the queue until the clip ends or the pack fails.
                await PlayJumpscareQueuedAsync(playablePath, rule.Volume).ConfigureAwait(false);
            }, out var queued);
            // Returns the task that TryEnqueue gave through its out parameter.
            return queued;
        }

        /// <summary>Plays the clip on the jumpscare pack and completes when the pack reports the clip finished.</summary>
        private Task PlayJumpscareQueuedAsync(string path, int volume)
        {
            // Continuations run asynchronously, so completing the task from the UI thread does not
            // run the next queued job inline on that thread.
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            // Runs on the UI thread, where the pack's WebView2 host lives.
            void Start()
            {
                // Rebuilds the pack if a failure dropped it.
                EnsureJumpscarePack();
                // Stored so OnJumpscareFinished can complete the task this method returns.
                _jumpscarePlayTcs = tcs;
                // PlayAsync's bool reports whether playback started; false goes down the same
                // reset path as a failure in the middle of a clip.
                _ = _jumpscarePack?.PlayAsync(path, volume).ContinueWith(task =>
                {
                    // Skipped during shutdown, because the failure handler posts work to the
                    // dispatcher.
                    if (!task.Result && !_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
                        OnJumpscareWebViewFailed(null);
                }, TaskScheduler.Default);
            }

            if (_dispatcher.CheckAccess())
                Start();
            else
                _ = _dispatcher.BeginInvoke(Start);

            // The task completes only through OnJumpscareFinished, which the failure path also
            // calls.
            return tcs.Task;
        }

        /// <summary>The pack reported this jumpscare finished (or the safety timeout fired) — free the play queue for the next one.</summary>
        private void OnJumpscareFinished()
        {
            // The field is taken and cleared before completing, so a second finish report for the
            // same clip finds null and does nothing.
            var finished = _jumpscarePlayTcs;
            _jumpscarePlayTcs = null;
            _ = finished?.TrySetResult();
        }

        /// <summary>The jumpscare pack failed mid-show. Clears the overlay state, drops the pack so the next jumpscare rebuilds it, and releases the play queue.</summary>
        private void OnJumpscareWebViewFailed(string? reason)
        {
            // Posted, not invoked, so it can be called from any thread without waiting for the UI.
            _dispatcher.BeginInvoke(() =>
            {
                // All nulls clear the browser overlays: no user hides the banner, and no media
                // path stops the full-screen video.
                WriteJumpscareBannerState(user: null, clipName: null, mediaPath: null, volume: 0);

                // The pack is disposed without closing its host; the next EnsureJumpscarePack
                // builds a fresh pack on the same host.
                _jumpscarePack?.Dispose(closeHost: false);
                _jumpscarePack = null;

                // Newlines in the reason are flattened so the log entry stays on one line.
                DebugLog("[Jumpscare] WebView2 render failed" +
                         (string.IsNullOrEmpty(reason) ? " (render timeout / unresponsive)" : " (" + reason.Replace('\n', ' ').Trim() + ")") +
                         " — jumpscare pack reset; clip file removed from the widget; it'll rebuild on the next use.");

                // Completes the play task, so the queue can move on to the next jumpscare.
                OnJumpscareFinished();
            });
        }

        /// <summary>Force-closes the jumpscare display. Safe to call any time.</summary>
        private void CloseJumpscareWindow()
        {
            // Runs ClearJumpscareDisplay on the UI thread, either directly or by posting it there.
            if (_dispatcher.CheckAccess())
                ClearJumpscareDisplay();
            else
                _dispatcher.BeginInvoke(ClearJumpscareDisplay);
        }

        /// <summary>Writes jumpscare-banner.html to the overlay folder.</summary>
        private void WriteJumpscareBannerHtml()
        {
            // Write errors are logged, not thrown, so a locked or read-only overlay folder doesn't
            // stop the caller.
            try
            {
                var folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                // The page is rebuilt each time, so the port it polls follows the current overlay
                // server port.
                File.WriteAllText(Path.Combine(folder, "jumpscare-banner.html"), BuildJumpscareBannerHtml());
            }
            catch (Exception ex)
            {
                DebugLog("[Jumpscare] banner html write failed: " + ex.Message);
            }
        }

        /// <summary>Writes the jumpscare state for the in-browser overlays (banner and full-screen clip). `mediaPath` is the playable local clip, served by the overlay server at /jumpscare-media. Skipped when both browser overlays are off.</summary>
        private void WriteJumpscareBannerState(string? user, string? clipName, string? mediaPath, int volume)
        {
            // Both flags are read once on the calling thread; the background write below uses
            // these copies.
            var wantBanner = EnableJumpscareBannerOverlay;
            var wantClip = EnableJumpscareClipOverlay;
            // With both browser overlays off, nothing is written, including the clearing call from
            // the failure path.
            if (!wantBanner && !wantClip) return;
            // Set before the write, so the media endpoint already serves the new clip when an
            // overlay sees the new state.
            if (wantClip) _overlayServer.JumpscareMediaPath = mediaPath;
            var port = OverlayServerPort;
            var volPct = Math.Clamp(volume, 0, 100);
            // Safety stop for the full-screen player: JumpscareMaxSeconds 0 gives 1000 ms and 300
            // gives 120000 ms.
            var maxMs = Math.Clamp(JumpscareMaxSeconds, 1, 120) * 1000;
            // Off the dispatcher, like the spell-gift state write: this is synchronous disk I/O and can fire per gift in a combo.
            _ = Task.Run(() =>
            {
                // Errors are caught inside the task and logged, so none escape the fire-and-forget
                // task.
                try
                {
                    var folder = GetOverlayFolder();
                    Directory.CreateDirectory(folder);
                    // Each enabled overlay page is rewritten with every state write, so its port
                    // matches the current server.
                    if (wantBanner)
                        File.WriteAllText(Path.Combine(folder, "jumpscare-banner.html"), BuildJumpscareBannerHtml());
                    if (wantClip)
                        File.WriteAllText(Path.Combine(folder, "jumpscare-fullscreen.html"), BuildJumpscareFullscreenHtml());

                    // Interlocked gives each write its own id, even when combo jobs write from
                    // several threads.
                    var id = Interlocked.Increment(ref _jumpscareStateId);
                    // Both pages poll this state: they act only when the id changes, and on the
                    // first poll after loading only if ts is under 3 seconds old, so reopening an
                    // overlay doesn't replay an old jumpscare. The banner shows for 6 seconds; the
                    // video plays until it ends, fails or hits maxMs.
                    var state = new
                    {
                        id,
                        tpl = 2,
                        user,
                        clip = clipName,
                        // Cache-busted: each new jumpscare gets a fresh URL, or the browser would replay its cached first response for the old filename.
                        src = wantClip ? $"http://127.0.0.1:{port}/jumpscare-media?v={id}" : null,
                        volume = volPct,
                        maxMs,
                        time = DateTime.Now.ToString("HH:mm:ss"),
                        ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    // Written last, after the pages, so a page that is already open finds the new
                    // state only once its files are in place.
                    File.WriteAllText(Path.Combine(folder, "jumpscare-state.json"), JsonSerializer.Serialize(state));
                }
                catch (Exception ex)
                {
                    DebugLog("[Jumpscare] overlay state write failed: " + ex.Message);
                }
            });
        }

        /// <summary>The banner overlay: who triggered which jumpscare, shown for a few seconds.</summary>
        private const string JumpscareBannerHtmlTemplate = """
            <!doctype html><html><head><meta charset="utf-8"><style>
              html,body{margin:0;background:transparent;font-family:Segoe UI,Arial,sans-serif;color:#fff}
              #b{display:none;margin:20px;padding:14px 22px;border-radius:14px;background:rgba(76,5,25,.9);font-size:28px;font-weight:700}
            </style></head><body data-tpl="__TPL__"><div id="b"></div>
            <script>
              var last = -1, b = document.getElementById('b'), hide;
              async function poll(){
                try{
                  var s = await (await fetch('__STATE_URL__?t=' + Date.now(), {cache:'no-store'})).json();
                  if (s.id !== last){
                    var first = last === -1; last = s.id;
                    if ((!first || Date.now() - (s.ts || 0) < 3000) && s.user){
                      b.textContent = '💀 ' + s.user + ' — ' + (s.clip || 'Jumpscare');
                      b.style.display = 'block';
                      clearTimeout(hide);
                      hide = setTimeout(function(){ b.style.display = 'none'; }, 6000);
                    } else if (!s.user) b.style.display = 'none';
                  }
                }catch(e){}
                setTimeout(poll, 300);
              }
              poll();
            </script></body></html>
            """;

        /// <summary>The full-screen clip overlay: plays the clip the overlay server serves, then hides.</summary>
        private const string JumpscareFullscreenHtmlTemplate = """
            <!doctype html><html><head><meta charset="utf-8"><style>
              html,body{margin:0;width:100%;height:100%;background:transparent;overflow:hidden}
              #v{position:fixed;inset:0;width:100%;height:100%;object-fit:cover;display:none}
            </style></head><body><video id="v" playsinline></video>
            <script>
              var last = -1, v = document.getElementById('v'), stop;
              function end(){ clearTimeout(stop); v.pause(); v.removeAttribute('src'); v.load(); v.style.display = 'none'; }
              v.addEventListener('ended', end); v.addEventListener('error', end);
              async function poll(){
                try{
                  var s = await (await fetch('__STATE_URL__?t=' + Date.now(), {cache:'no-store'})).json();
                  if (s.id !== last){
                    var first = last === -1; last = s.id;
                    if ((!first || Date.now() - (s.ts || 0) < 3000) && s.src){
                      v.src = s.src; v.volume = Math.max(0, Math.min(1, (s.volume || 0) / 100));
                      v.style.display = 'block'; v.play().catch(end);
                      clearTimeout(stop); stop = setTimeout(end, s.maxMs || 30000);
                    } else if (!s.src) end();
                  }
                }catch(e){}
                setTimeout(poll, 250);
              }
              poll();
            </script></body></html>
            """;

        /// <summary>Fills the banner template's state-url and template placeholders.</summary>
        private string BuildJumpscareBannerHtml() =>
            JumpscareBannerHtmlTemplate
                .Replace("__STATE_URL__", $"http://127.0.0.1:{OverlayServerPort}/jumpscare-state.json")
                .Replace("__TPL__", "2");

        /// <summary>Writes the full-screen clip overlay to the overlay folder.</summary>
        private void WriteJumpscareFullscreenHtml()
        {
            // Same pattern as WriteJumpscareBannerHtml: creates the folder, writes the page and
            // logs any error instead of throwing.
            try
            {
                var folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "jumpscare-fullscreen.html"), BuildJumpscareFullscreenHtml());
            }
            catch (Exception ex)
            {
                DebugLog("[Jumpscare] clip overlay html write failed: " + ex.Message);
            }
        }

        /// <summary>Fills the full-screen clip template's state-url placeholder.</summary>
        private string BuildJumpscareFullscreenHtml() =>
            JumpscareFullscreenHtmlTemplate.Replace("__STATE_URL__", $"http://127.0.0.1:{OverlayServerPort}/jumpscare-state.json");

        /// <summary>
        /// Also raises notices for derived properties such as CanDoubleTrouble, which have no
        /// backing field of their own.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Double Trouble settings: the switch, the trigger gift (name, catalog id and picker item)
        /// and the window length.
        /// </summary>
        private bool _doubleTroubleEnabled;
        private string _doubleTroubleGiftName = string.Empty;
        private int _doubleTroubleGiftId;
        private GiftCatalogItem? _selectedDoubleTroubleGift;
        private double _doubleTroubleMinutes = 5;
        /// <summary>
        /// Status text shown on the roulette page; UpdateDoubleTrouble rewrites it on each timer
        /// tick.
        /// </summary>
        private string _doubleTroubleStatus = "Not running.";
        /// <summary>When Double Trouble ends; DateTime.MaxValue = until ended by hand, null = off.</summary>
        private DateTime? _doubleTroubleEndsUtc;
        /// <summary>
        /// Created on the first start and then reused; it ticks once a second on the UI thread.
        /// </summary>
        private DispatcherTimer? _doubleTroubleTick;

        public bool DoubleTroubleEnabled
        {
            get => _doubleTroubleEnabled;
            set
            {
                // SetField returns false when nothing changed, so the rest runs only on a real
                // change.
                if (!SetField(ref _doubleTroubleEnabled, value)) return;
                // CanDoubleTrouble is derived from this flag, so its binding is told as well.
                OnPropertyChanged(nameof(CanDoubleTrouble));

                // Turning the switch off while a window is set (running, or expired but not yet
                // ticked) ends it at once as an early end.
                if (!value && _doubleTroubleEndsUtc is not null)
                    EndDoubleTrouble(early: true);
            }
        }

        /// <summary>Needs Double Trouble switched on and Pro features.</summary>
        public bool CanDoubleTrouble => DoubleTroubleEnabled && CanProFeatures;

        public string DoubleTroubleGiftName
        {
            get => _doubleTroubleGiftName;
            set
            {
                // Null is stored as an empty string.
                var clean = value ?? string.Empty;
                if (!SetField(ref _doubleTroubleGiftName, clean)) return;
                // A typed name that no longer matches the picked catalog gift (trimmed, ignoring
                // case) drops the id to 0, so matching falls back to the name alone.
                if (_selectedDoubleTroubleGift is null
                    || !string.Equals(_selectedDoubleTroubleGift.Name?.Trim(), clean.Trim(), StringComparison.OrdinalIgnoreCase))
                    DoubleTroubleGiftId = 0;
            }
        }

        public int DoubleTroubleGiftId
        {
            get => _doubleTroubleGiftId;
            set => SetField(ref _doubleTroubleGiftId, value);
        }

        public GiftCatalogItem? SelectedDoubleTroubleGift
        {
            get => _selectedDoubleTroubleGift;
            set
            {
                // Clearing the picker (null) keeps the current name and id.
                if (!SetField(ref _selectedDoubleTroubleGift, value) || value is null) return;
                // SetField has already stored the new item, so the name setter sees a match and
                // leaves the id alone; the id is then set on the next line.
                DoubleTroubleGiftName = value.Name;
                DoubleTroubleGiftId = value.GiftId;
            }
        }

        // 0 = until ended or the app closes
        public double DoubleTroubleMinutes
        {
            get => _doubleTroubleMinutes;
            // Zero or less means no time limit; other values are held to 0.5–600 minutes, so 0.2
            // becomes 0.5 and 1000 becomes 600.
            set => SetField(ref _doubleTroubleMinutes, value <= 0 ? 0 : Math.Clamp(value, 0.5, 600));
        }

        /// <summary>
        /// True for an open-ended window (MaxValue) and for a timed one that has not passed yet; an
        /// expired window reads false even before the tick clears it.
        /// </summary>
        public bool IsDoubleTroubleOn => _doubleTroubleEndsUtc is { } end && end > DateTime.UtcNow;

        /// <summary>Time left on Double Trouble; zero when it is off or runs until ended by hand.</summary>
        private TimeSpan DoubleTroubleRemaining =>
            _doubleTroubleEndsUtc is { } end && end != DateTime.MaxValue && end > DateTime.UtcNow ? end - DateTime.UtcNow : TimeSpan.Zero;

        public string DoubleTroubleStatus
        {
            get => _doubleTroubleStatus;
            private set => SetField(ref _doubleTroubleStatus, value);
        }

        public RelayCommand StartDoubleTroubleCommand { get; private set; } = null!;

        public RelayCommand EndDoubleTroubleCommand { get; private set; } = null!;

        private void InitializeDoubleTrouble()
        {
            // The button starts a full window, as a trigger by "You (test)".
            StartDoubleTroubleCommand = new RelayCommand(() => StartDoubleTrouble("You (test)", "the Start button"));
            EndDoubleTroubleCommand = new RelayCommand(() => EndDoubleTrouble(early: true));
        }

        /// <summary>
        /// GiftMatchesConfig compares the configured id and name with the event's id, name and
        /// hash.
        /// </summary>
        private bool IsDoubleTroubleGift(int giftId, string giftName, string? giftHash = null)
            => GiftMatchesConfig(DoubleTroubleGiftId, DoubleTroubleGiftName, giftId, giftName, giftHash);

        /// <summary>Loaded bullets right now: the Bullets count, doubled if Double Trouble is on, capped at chambers-1 so a round is never forced.</summary>
        private int RouletteBulletsNow(int chambers)
            => Math.Clamp(RouletteBullets * (IsDoubleTroubleOn ? 2 : 1), 1, chambers - 1);

        /// <summary>The loaded chambers for this round: the Bullets count spread evenly across the cylinder, topped up to the live loaded count at random remaining chambers. Returns sorted.</summary>
        private int[] RouletteLoadedChambers(int chambers)
        {
            // Example with 6 chambers and Bullets 2: on gives 4 loaded, off gives 2.
            var loaded = RouletteBulletsNow(chambers);
            // The spread never exceeds the loaded count.
            var spread = Math.Clamp(RouletteBullets, 1, loaded);
            var set = new SortedSet<int>();
            // Evenly spaced slots by integer division: 6 chambers, spread 2 gives slots 0 and 3;
            // spread 5 gives 0, 1, 2, 3, 4.
            for (var i = 0; i < spread; i++)
                set.Add(i * chambers / spread);
            // Double Trouble fills the rest from random free chambers: with 0 and 3 taken, 2 more
            // come from {1, 2, 4, 5}.
            while (set.Count < loaded)
            {
                // The free list is rebuilt each pass, so a chamber is never picked twice.
                var vacant = Enumerable.Range(0, chambers).Where(i => !set.Contains(i)).ToList();
                set.Add(vacant[Random.Shared.Next(vacant.Count)]);
            }
            // SortedSet yields the indexes in ascending order.
            return set.ToArray();
        }

        /// <summary>
        /// Example: 2.5 minutes reads "for 2.5 min" and 10 reads "for 10 min"; 0 reads as
        /// open-ended.
        /// </summary>
        private string DoubleTroubleLength => DoubleTroubleMinutes <= 0
            ? "until it's ended or the app closes"
            : $"for {DoubleTroubleMinutes:0.#} min";

        /// <summary>Starts (or restarts, always from a full DoubleTroubleMinutes window) Double Trouble. Safe from any thread — the timer is touched on the UI thread it lives on.</summary>
        private bool StartDoubleTrouble(string username, string from)
        {
            // Set inside the synchronous Invoke, so its value is final when read below.
            var started = false;
            // Invoke blocks until the UI thread has run the body, so the timer and the bound
            // properties are only changed on that thread.
            _dispatcher.Invoke(() =>
            {
                // The flag can flip off between the caller's check and this Invoke, so refuse here too.
                if (!CanDoubleTrouble)
                {
                    StatusMessage = "🎲 Double Trouble is switched off — turn it on on the Russian Roulette page.";
                    return;
                }

                // Read before the end time is reset, so a restart is reported as such.
                var wasOn = IsDoubleTroubleOn;
                // A restart always counts a full window from now; it does not add to the time
                // left.
                _doubleTroubleEndsUtc = DoubleTroubleMinutes <= 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMinutes(DoubleTroubleMinutes);
                OnPropertyChanged(nameof(IsDoubleTroubleOn));
                // The odds text depends on IsDoubleTroubleOn, so it is refreshed right after the
                // end time changes.
                NotifyRouletteOdds();
                // Writes the status at once instead of waiting up to a second for the first tick.
                UpdateDoubleTrouble();

                if (_doubleTroubleTick is null)
                {
                    // One handler is attached only when the timer is created, so restarts don't
                    // stack extra handlers.
                    _doubleTroubleTick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    _doubleTroubleTick.Tick += (_, _) => UpdateDoubleTrouble();
                }
                _doubleTroubleTick.Start();

                StatusMessage = wasOn
                    ? $"🎲🎲 DOUBLE TROUBLE — {username} started it again: {DoubleTroubleLength} from now."
                    : $"🎲🎲 DOUBLE TROUBLE — {username} doubled the loaded chambers {DoubleTroubleLength} ({RouletteOddsText}).";
                DebugLog($"[Roulette] Double Trouble {(wasOn ? "restarted" : "started")} by {username} via {from}, {DoubleTroubleLength}.");
                started = true;
            });
            // The feed entry is added outside the Invoke, and only when the start went through.
            if (started)
                AddTriggerFeedItem(username, "🎲🎲 DOUBLE TROUBLE", DoubleTroubleLength, 0, 0, false);
            return started;
        }

        /// <summary>
        /// An early end is one by hand, by the button or by the switch; a normal end comes from the
        /// tick at expiry.
        /// </summary>
        private void EndDoubleTrouble(bool early)
        {
            // Already off: returns before any status or log, so a repeat call does nothing.
            if (_doubleTroubleEndsUtc is null) return;
            _doubleTroubleEndsUtc = null;
            // Stops the timer; the same instance is started again on the next start.
            _doubleTroubleTick?.Stop();
            DoubleTroubleStatus = "Not running.";
            OnPropertyChanged(nameof(IsDoubleTroubleOn));
            // Odds go back to the normal Bullets count.
            NotifyRouletteOdds();
            StatusMessage = early
                ? "🎲 Double Trouble ended."
                : "🎲 Double Trouble is over — back to the normal loaded chambers.";
            DebugLog($"[Roulette] Double Trouble {(early ? "ended by hand" : "over")}.");
        }

        private void UpdateDoubleTrouble()
        {
            // Does nothing when off, for instance on a late tick after an end.
            if (_doubleTroubleEndsUtc is not { } end) return;

            // An open-ended window has no countdown and never expires here.
            if (end == DateTime.MaxValue)
            {
                DoubleTroubleStatus = $"🎲🎲 ON — {RouletteOddsText}, until you end it or close the app.";
                return;
            }

            var left = end - DateTime.UtcNow;
            // The tick that sees the time passed ends the window, so it ends within about a second
            // of the deadline.
            if (left <= TimeSpan.Zero)
            {
                EndDoubleTrouble(early: false);
                return;
            }

            // Minutes are the truncated total and are not wrapped at an hour: 4 min 5 s reads
            // "4:05", and 65 minutes reads "65:00".
            DoubleTroubleStatus = $"🎲🎲 ON — {RouletteOddsText} · {(int)left.TotalMinutes}:{left.Seconds:00} left";
        }

        /// <summary>
        /// Created on first use by the EmojiBank property.
        /// </summary>
        private EmojiBankService? _emojiBankSvc;
        private string _emojiBankStatus = string.Empty;
        private string _emojiHuntStatus = "Idle — press Start.";
        private string _emojiHuntAwardName = string.Empty;
        private bool _emojiHuntShowLifetime;
        /// <summary>
        /// Set once the lifetime scores have been read from disk, so the file is read at most once.
        /// </summary>
        private bool _ehLeaderboardLoaded;
        /// <summary>
        /// Both tables ignore letter case, so "Alice" and "alice" count as one viewer.
        /// </summary>
        private readonly Dictionary<string, int> _ehStreamScores = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _ehLifetimeScores = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Emoji Hunt: the emoji puzzle bank, kept in the app data folder.</summary>
        private EmojiBankService EmojiBank => _emojiBankSvc ??= new EmojiBankService(GetAppDataFolder());

        /// <summary>
        /// Commands for the Emoji Hunt page; InitEmojiHunt assigns them all.
        /// </summary>
        public RelayCommand ShowEmojiHuntCommand { get; private set; } = null!;

        public RelayCommand StartEmojiHuntCommand { get; private set; } = null!;

        public RelayCommand StopEmojiHuntCommand { get; private set; } = null!;

        public RelayCommand SkipEmojiHuntCommand { get; private set; } = null!;

        public RelayCommand GiveUpEmojiHuntCommand { get; private set; } = null!;

        public RelayCommand EmojiHuntHintCommand { get; private set; } = null!;

        public RelayCommand ReloadEmojiBankCommand { get; private set; } = null!;

        public RelayCommand ResetEmojiHistoryCommand { get; private set; } = null!;

        public RelayCommand ShowEmojiHuntLifetimeCommand { get; private set; } = null!;

        public RelayCommand ShowEmojiHuntStreamCommand { get; private set; } = null!;

        public RelayCommand ResetEmojiHuntLeaderboardCommand { get; private set; } = null!;

        public RelayCommand<EmojiHuntGuess> AwardEmojiGuessCommand { get; private set; } = null!;

        public RelayCommand AwardEmojiHuntNameCommand { get; private set; } = null!;

        /// <summary>
        /// Must run before the page binds, or the bound commands are still null.
        /// </summary>
        private void InitEmojiHunt()
        {
            ShowEmojiHuntCommand = new RelayCommand(() =>
            {
                // Bank and leaderboard data are loaded only when the tier allows the feature;
                // navigation itself is gated the same way.
                if (CanEmojiHunt)
                {
                    RefreshEmojiBankStatus();
                    RefreshEmojiHuntLeaderboard();
                }
                // NavigateGated gets the permission flag and the feature name, so it can act on a
                // locked page.
                NavigateGated(AppPage.EmojiHunt, CanEmojiHunt, "Emoji Hunt");
            });
            StartEmojiHuntCommand = new RelayCommand(StartEmojiHunt);
            StopEmojiHuntCommand = new RelayCommand(StopEmojiHunt);
            SkipEmojiHuntCommand = new RelayCommand(SkipEmojiPuzzle);
            // A give-up or hint from the button is credited to "streamer"; the hint passes force:
            // true.
            GiveUpEmojiHuntCommand = new RelayCommand(() => GiveUpEmojiPuzzle("streamer"));
            EmojiHuntHintCommand = new RelayCommand(() => TryEmojiHint("streamer", force: true));
            ReloadEmojiBankCommand = new RelayCommand(() =>
            {
                // Reloads the puzzle bank and then refreshes the counts shown on the page.
                EmojiBank.Reload();
                RefreshEmojiBankStatus();
                StatusMessage = "🧩 Emoji bank reloaded — " + EmojiBankStatus + ".";
            });
            ResetEmojiHistoryCommand = new RelayCommand(() =>
            {
                // Clears the play history, so the unplayed count shown goes back to the full bank.
                EmojiBank.ResetHistory();
                RefreshEmojiBankStatus();
                StatusMessage = "🧩 Emoji Hunt — play history cleared. Every puzzle is fresh again.";
            });
            ShowEmojiHuntLifetimeCommand = new RelayCommand(() => EmojiHuntShowLifetime = true);
            ShowEmojiHuntStreamCommand = new RelayCommand(() => EmojiHuntShowLifetime = false);
            ResetEmojiHuntLeaderboardCommand = new RelayCommand(ResetEmojiHuntLeaderboard);
            // A null guess row is ignored.
            AwardEmojiGuessCommand = new RelayCommand<EmojiHuntGuess>(g => { if (g is not null) AwardEmojiHunt(g.User); });
            AwardEmojiHuntNameCommand = new RelayCommand(() =>
            {
                // Leading "@" and surrounding spaces are removed, so " @alice " awards "alice".
                var name = (EmojiHuntAwardName ?? string.Empty).Trim().TrimStart('@');
                if (name.Length == 0) { StatusMessage = "🧩 Type the viewer's name to award them the solve."; return; }
                AwardEmojiHunt(name);
                // The box is cleared only after a successful award; an empty name leaves it as it
                // was.
                EmojiHuntAwardName = string.Empty;
            });
        }

        /// <summary>
        /// The tier must be exactly "elite" or "owner"; the match is case-sensitive.
        /// </summary>
        public bool CanEmojiHunt => _discordTier is "elite" or "owner";

        public bool IsEmojiHuntPage => CurrentPage == AppPage.EmojiHunt;

        public bool EmojiHuntRunning => _ehRunning;

        public string EmojiHuntStatus
        {
            get => _emojiHuntStatus;
            private set => SetField(ref _emojiHuntStatus, value);
        }

        public string EmojiBankStatus
        {
            get => _emojiBankStatus;
            private set => SetField(ref _emojiBankStatus, value);
        }

        /// <summary>The viewer the streamer types in to award the solve to.</summary>
        public string EmojiHuntAwardName
        {
            get => _emojiHuntAwardName;
            set => SetField(ref _emojiHuntAwardName, value ?? string.Empty);
        }

        /// <summary>
        /// Example: "120 puzzles · 8 categories · 45 not played yet".
        /// </summary>
        private void RefreshEmojiBankStatus() =>
            EmojiBankStatus = $"{EmojiBank.Count} puzzles · {EmojiBank.Categories.Count} categories · {EmojiBank.UnplayedCount} not played yet";

        // ── Leaderboard ──────────────────────────────────────────────────────────
        public ObservableCollection<WordHuntScore> EmojiHuntLeaderboard { get; } = new();

        /// <summary>
        /// The page's binding is refreshed only when RefreshEmojiHuntLeaderboard raises the change
        /// notice.
        /// </summary>
        public bool EmojiHuntLeaderboardEmpty => EmojiHuntLeaderboard.Count == 0;

        public bool EmojiHuntShowLifetime
        {
            get => _emojiHuntShowLifetime;
            set
            {
                // On a real change, the scope text and the Stream flag follow, and the board is
                // rebuilt from the other table.
                if (SetField(ref _emojiHuntShowLifetime, value))
                {
                    OnPropertyChanged(nameof(EmojiHuntShowStream));
                    OnPropertyChanged(nameof(EmojiHuntLeaderboardScope));
                    RefreshEmojiHuntLeaderboard();
                }
            }
        }

        public bool EmojiHuntShowStream => !_emojiHuntShowLifetime;

        public string EmojiHuntLeaderboardScope => _emojiHuntShowLifetime ? "Lifetime" : "This stream";

        private void EnsureEmojiHuntLeaderboardLoaded()
        {
            // The flag is set before reading, so a failed read is not tried again and the lifetime
            // table keeps whatever it had in memory.
            if (_ehLeaderboardLoaded) return;
            _ehLeaderboardLoaded = true;
            try
            {
                var path = Path.Combine(GetAppDataFolder(), "emojihunt-leaderboard.json");
                if (File.Exists(path))
                {
                    // A missing file leaves the lifetime table empty.
                    var dict = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path));
                    if (dict != null)
                        foreach (var kv in dict) _ehLifetimeScores[kv.Key] = kv.Value;
                }
            }
            catch (Exception ex) { DebugLog("[EmojiHunt] leaderboard load failed: " + ex.Message); }
        }

        /// <summary>A viewer solved a puzzle: count it for this run, this stream and lifetime, and persist.</summary>
        private void RecordEmojiHuntSolve(string? username)
        {
            // Blank names are not counted.
            if (string.IsNullOrWhiteSpace(username)) return;
            // The lifetime table must be loaded before adding to it, or the save below would drop
            // the counts on disk.
            EnsureEmojiHuntLeaderboardLoaded();
            // GetValueOrDefault gives 0 for a new viewer, so the first solve stores 1 in each
            // table.
            _ehSolveCounts[username] = _ehSolveCounts.GetValueOrDefault(username) + 1;
            _ehStreamScores[username] = _ehStreamScores.GetValueOrDefault(username) + 1;
            _ehLifetimeScores[username] = _ehLifetimeScores.GetValueOrDefault(username) + 1;
            // Saved on every solve, so a crash loses at most the solve being recorded.
            SaveEmojiHuntLeaderboard();
            // The board is rebuilt only when the page is showing; ShowEmojiHuntCommand rebuilds it
            // on the next visit.
            if (IsEmojiHuntPage) RefreshEmojiHuntLeaderboard();
        }

        private void RefreshEmojiHuntLeaderboard()
        {
            EnsureEmojiHuntLeaderboardLoaded();
            var source = _emojiHuntShowLifetime ? _ehLifetimeScores : _ehStreamScores;
            // Most solves first, ties sorted by name ignoring case, top 15, ranked 1 to 15 in that
            // order.
            var top = source.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                            .Take(15)
                            .Select((kv, i) => new WordHuntScore { Rank = i + 1, User = kv.Key, Solves = kv.Value })
                            .ToList();
            // Cleared and refilled in place, so the bound collection instance stays the same.
            EmojiHuntLeaderboard.Clear();
            foreach (var row in top) EmojiHuntLeaderboard.Add(row);
            OnPropertyChanged(nameof(EmojiHuntLeaderboardEmpty));
        }

        /// <summary>The lifetime board is saved (temp file, then moved over); the stream board lives in memory only.</summary>
        private void SaveEmojiHuntLeaderboard()
        {
            try
            {
                var dir = GetAppDataFolder();
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, "emojihunt-leaderboard.json");
                var tmp = file + ".tmp";
                // The JSON is written fully to the temp file before the real file is touched.
                File.WriteAllText(tmp, JsonSerializer.Serialize(_ehLifetimeScores));
                // Copy with overwrite replaces the saved board, then the temp file is removed.
                File.Copy(tmp, file, true);
                File.Delete(tmp);
            }
            catch (Exception ex) { DebugLog("[EmojiHunt] leaderboard save failed: " + ex.Message); }
        }

        private void ResetEmojiHuntLeaderboard()
        {
            // Only the scope on show is reset; a lifetime reset is saved at once, while a stream
            // reset lives in memory only.
            if (_emojiHuntShowLifetime) { _ehLifetimeScores.Clear(); SaveEmojiHuntLeaderboard(); StatusMessage = "🧩 EMOJI HUNT — lifetime leaderboard reset."; }
            else { _ehStreamScores.Clear(); StatusMessage = "🧩 EMOJI HUNT — this-stream leaderboard reset."; }
            // Rebuilds the board so the page shows the cleared table.
            RefreshEmojiHuntLeaderboard();
        }
    }
}
