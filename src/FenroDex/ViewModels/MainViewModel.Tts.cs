using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using FenroDex.Models;
using FenroDex.Services;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text.Json;
using System.Collections.Concurrent;
using Microsoft.Web.WebView2.Core;
using System.Windows;
using System.Windows.Media;


namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // ---- TTS runtime state ----
    private ElevenLabsClient? _elevenLabs;
    private readonly TtsStore _ttsStore = new();
    /// <summary>
    /// Capped at 25 lines by LogTts and changed on the UI thread only.
    /// </summary>
    private readonly ObservableCollection<string> _ttsLog = new();
    /// <summary>When the TikTok connection last came up; MinValue until it has.</summary>
    private DateTime _ttsConnectedUtc = DateTime.MinValue;
    // Member level and roles seen per viewer this session.
    private readonly ConcurrentDictionary<string, int> _ttsSeenMemberLevel = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Flags only go from false to true within a session (see RememberFlag); NoteTtsConnected
    /// clears them.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _ttsSeenSubscriber = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, bool> _ttsSeenModerator = new(StringComparer.OrdinalIgnoreCase);
    // The clip player (UI thread only) and the timings of the clip it is playing.
    private MediaPlayer? _ttsPlayer;
    /// <summary>
    /// Set for each clip and cleared by FinishTtsClip, both on the UI thread.
    /// </summary>
    private TaskCompletionSource? _ttsPlaybackDone;
    /// <summary>
    /// MinValue means no clip timing is known, and MediaOpened then logs nothing.
    /// </summary>
    private DateTime _ttsQueuedUtc = DateTime.MinValue;
    private DateTime _ttsOpenStartUtc;
    private double _ttsUiWaitMs;
    /// <summary>
    /// Null until WheelChoices is first read; SyncWheelChoices does nothing before that.
    /// </summary>
    private ObservableCollection<WheelChoice>? _wheelChoices;

    /// <summary>The lines shown in the TTS page's log, oldest first.</summary>
    public ObservableCollection<string> TtsLog => _ttsLog;
    /// <summary>Viewers given a voice of their own.</summary>
    public ObservableCollection<TtsUserVoice> TtsAssignments { get; } = new();
    /// <summary>The voices the account can speak with.</summary>
    public ObservableCollection<TtsVoice> TtsVoices { get; } = new();

    /// <summary>Puts the voice a message is about to be read in at the front of the recent list.</summary>
    private void NoteRecentVoice(string voiceId)
    {
        if (string.IsNullOrWhiteSpace(voiceId)) return;
        // Marshalled because TtsVoices is a UI-bound collection.
        _dispatcher.BeginInvoke(() =>
        {
            TtsVoice? voice = TtsVoices.FirstOrDefault(v => MatchesVoiceId(v, voiceId));
            if (voice is not null) RememberRecentVoice(voice);
        });
    }

    private async Task PreviewTtsVoiceAsync(TtsUserVoice assignment)
    {
        if (_tts is null || assignment is null) return;
        // With no voice of its own, the preview uses the page's default voice.
        string voiceId = string.IsNullOrWhiteSpace(assignment.VoiceId) ? TtsDefaultVoiceId : assignment.VoiceId;
        if (string.IsNullOrWhiteSpace(voiceId)) { LogTts("No voice to preview — pick one first."); return; }

        // Use the voice's own sample clip when it has one.
        TtsVoice? known = TtsVoices.FirstOrDefault(v => v.VoiceId == voiceId);
        // A listed voice with an absolute sample URL plays that sample; anything else renders a
        // clip.
        if (known is not null && !string.IsNullOrWhiteSpace(known.PreviewUrl)
            && Uri.TryCreate(known.PreviewUrl, UriKind.Absolute, out Uri? sample))
        {
            PlayTtsPreview(sample);
            return;
        }

        // Otherwise render a short clip directly.
        ElevenLabsResult result = await _tts
            .SpeakNowAsync($"This is how {assignment.Username} will sound.", voiceId)
            .ConfigureAwait(true);
        if (!result.Ok) LogTts($"Preview failed: {result.Message}");
    }

    /// <summary>Assigns a voice to a typed @username.</summary>
    private void AddTtsAssignment()
    {
        string username = TtsUserVoice.NormalizeName(NewTtsUsername);
        if (string.IsNullOrWhiteSpace(username))
        {
            StatusMessage = "Type the @username you want to give a voice to.";
            return;
        }
        // The limit is 500 viewers.
        if (TtsAssignments.Count >= 500)
        {
            StatusMessage = $"That's the maximum of 500 people.";
            return;
        }
        // Compared with ==, which is ordinal and case-sensitive, on the normalised name. A
        // duplicate still clears the input box.
        if (TtsAssignments.FirstOrDefault(a => a.Username == username) is not null)
        {
            StatusMessage = $"@{username} is already on the list.";
            NewTtsUsername = string.Empty;
            return;
        }

        // Pre-fill it with the page's default voice.
        var assignment = new TtsUserVoice
        {
            Username = username,
            VoiceId = TtsDefaultVoiceId,
            VoiceName = TtsDefaultVoiceName,
        };
        // Newest first.
        TtsAssignments.Insert(0, assignment);
        NewTtsUsername = string.Empty;
        LogTts($"Added @{username}.");
    }

    private void RemoveTtsAssignment(TtsUserVoice? assignment)
    {
        if (assignment is null) return;
        TtsAssignments.Remove(assignment);
        LogTts($"Removed @{assignment.Username}.");
    }

    /// <summary>Checks the ElevenLabs key and notes the plan it belongs to.</summary>
    private async Task ValidateElevenLabsKeyAsync()
    {
        if (_elevenLabs is null) return;
        TtsKeyStatus = "Checking the key…";
        var (result, tier) = await _elevenLabs.ValidateKeyAsync(ElevenLabsApiKey).ConfigureAwait(true);
        // On failure the tier is cleared, so IsElevenLabsFreePlan doesn't go on reading a stale
        // plan.
        _elevenLabsTier = result.Ok ? tier : string.Empty;
        OnPropertyChanged(nameof(IsElevenLabsFreePlan));
        TtsKeyStatus = result.Message;
        LogTts("Key check: " + result.Message);
    }

    /// <summary>Reloads the account's own voices; Library voices, stars and exclusions stay.</summary>
    private async Task RefreshTtsVoicesAsync()
    {
        if (_elevenLabs is null) return;
        var (result, voices) = await _elevenLabs.GetVoicesAsync(ElevenLabsApiKey).ConfigureAwait(true);
        LogTts(result.Message);
        if (result.Ok) MergeTtsVoices(voices, replaceAccountVoices: true);
    }

    /// <summary>Adds a page of the shared Voice Library for the search text and category.</summary>
    private async Task LoadTtsLibraryAsync()
    {
        // TtsLibraryLoading stops a second search from starting while one is in flight.
        if (_elevenLabs is null || TtsLibraryLoading) return;
        TtsLibraryLoading = true;
        TtsLibraryStatus = "Searching the Voice Library…";
        try
        {
            var (result, voices, _) = await _elevenLabs
                .SearchLibraryAsync(ElevenLabsApiKey, TtsLibrarySearch, useCases: TtsSelectedCategory.UseCases)
                .ConfigureAwait(true);
            TtsLibraryStatus = result.Message;
            if (result.Ok) MergeTtsVoices(voices, replaceAccountVoices: false);
        }
        finally
        {
            // Reset in finally, so a failed search doesn't leave searching locked.
            TtsLibraryLoading = false;
        }
    }

    // Puts fetched voices into the list, carrying over the star and exclusion of a voice already there.
    private void MergeTtsVoices(List<TtsVoice> incoming, bool replaceAccountVoices)
    {
        // When a voice id arrives twice, the first entry wins.
        var fresh = incoming.GroupBy(v => v.VoiceId).ToDictionary(g => g.Key, g => g.First());
        // Fetched objects replace the old ones, so the star and exclusion are copied onto them
        // before the old ones go.
        foreach (var old in TtsVoices)
        {
            if (!fresh.TryGetValue(old.VoiceId, out var voice)) continue;
            voice.IsFavourite = old.IsFavourite;
            voice.IsExcluded = old.IsExcluded;
        }
        // An account refresh drops account voices missing from the new list but keeps Library
        // voices. A Library search keeps everything already listed.
        var kept = TtsVoices.Where(v => !fresh.ContainsKey(v.VoiceId) && (v.IsLibrary || !replaceAccountVoices)).ToList();
        TtsVoices.Clear();
        // Sorted by name, ignoring case.
        foreach (var voice in kept.Concat(fresh.Values).OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase))
            TtsVoices.Add(voice);
        OnPropertyChanged(nameof(HasTtsVoices));
        OnTtsVoiceMarked();
    }

    /// <summary>A star or exclusion changed, or the voice list did: refresh what shows it and keep it.</summary>
    private void OnTtsVoiceMarked()
    {
        ApplyTtsVoiceFilter();
        OnPropertyChanged(nameof(TtsFavouriteCount));
        OnPropertyChanged(nameof(TtsRandomPoolSummary));
        // The voice cache is written on every star, exclusion or list change.
        _ttsStore.SaveVoiceCache(TtsVoices);
    }

    /// <summary>Reads the test line aloud in the default voice.</summary>
    private async Task TestTtsAsync()
    {
        if (_tts is null) return;
        if (string.IsNullOrWhiteSpace(TtsDefaultVoiceId)) { LogTts("Pick a default voice first."); return; }
        ElevenLabsResult result = await _tts.SpeakNowAsync(TtsTestText, TtsDefaultVoiceId).ConfigureAwait(true);
        if (!result.Ok) LogTts($"Test failed: {result.Message}");
    }

    /// <summary>Plays a Library voice's own sample clip.</summary>
    private void PreviewLibraryVoice(TtsVoice voice)
    {
        if (Uri.TryCreate(voice.PreviewUrl, UriKind.Absolute, out Uri? sample)) PlayTtsPreview(sample);
        else LogTts($"{voice.Name} has no sample to play.");
    }

    private void ProcessTtsMessage(string username, string userId, string message,
        int memberLevel, bool isSubscriber, bool isModerator, bool badgesPresent = false)
    {
        if (!TtsEnabled || !CanTts || _tts is null) return;
        if (string.IsNullOrWhiteSpace(message)) return;

        // Ignore the chat backfill that arrives right after (re)connecting.
        if (IsInTtsConnectGrace(out double settling))
        {
            // Backfill is only logged when denials are announced.
            if (TtsAnnounceDenials)
                DebugLog($"[TTS] ignoring chat backfill from @{username} ({settling:0.#}s of settling left)");
            return;
        }

        // An early check. A message TryExtractText rejects goes no further, and the text spoken
        // comes from Evaluate's decision, not from this call.
        if (TtsAccessRules.TryExtractText(message, TtsPrefix, TtsReadEveryMessage) is null) return;

        // Skip messages the streamer posted themselves that come back through chat.
        if (IsOwnPostedMessage(message)) return;

        // Wall-clock the lookups below.
        DateTime resolveStart = DateTime.UtcNow;
        // Every lookup below uses the normalised name.
        string name = TtsUserVoice.NormalizeName(username);

        TtsUserVoice? assignment = TtsAssignments.FirstOrDefault(a => a.Username == name);

        // This must run before Evaluate, so that a message without badges is judged on the level
        // remembered for that viewer.
        memberLevel = RememberMemberLevel(name, memberLevel, badgesPresent);

        isSubscriber = RememberFlag(_ttsSeenSubscriber, name, isSubscriber);
        isModerator = RememberFlag(_ttsSeenModerator, name, isModerator);
        // Only a positive level is recorded on the assignment.
        if (assignment is not null && memberLevel > 0)
            assignment.LastSeenMemberLevel = memberLevel;

        var rules = new TtsRules(
            TtsEnabled, HasElevenLabsKey, TtsPrefix,
            TtsMinMemberLevel, TtsSubscribersOnly, TtsModeratorsOnly, TtsAssignedUsersOnly,
            TtsMaxCharacters, TtsSkipLinks, TtsReadEveryMessage, TtsReadHostMessages);

        bool isHost = IsHostHandle(name);
        var request = new TtsRequest(name, message, memberLevel, isSubscriber, isModerator, isHost);
        TtsDecision decision = TtsAccessRules.Evaluate(request, rules, assignment);
        if (!decision.Allowed)
        {
            // A denial with reason None is dropped silently.
            if (decision.Reason != TtsDenyReason.None && TtsAnnounceDenials)
                LogTts($"Skipped @{name}: {decision.Explain('@' + name)}");
            return;
        }

        // The host isn't subject to the cooldown when host messages are read.
        if (!isHost || !TtsReadHostMessages)
        {
            if (_tts.IsOnCooldown(name))
            {
                if (TtsAnnounceDenials) LogTts($"Skipped @{name}: still on cooldown.");
                return;
            }
        }

        (string voiceId, string voiceName) = ResolveVoice(name);
        // ResolveVoice returns a blank id when no default voice is set.
        if (string.IsNullOrWhiteSpace(voiceId))
        {
            LogTts($"Skipped @{name}: no voice is set. Pick a default voice on this page.");
            return;
        }

        // With the username on, "@x" is read as "x says …".
        string spoken = TtsReadUsername ? $"{name} says {decision.Text}" : decision.Text;

        NoteRecentVoice(voiceId);

        _tts.TryEnqueue(new TtsJob(name, spoken, voiceId, voiceName));

        // Lookups taking 25 ms or more are logged with the size of the voice list.
        double ms = (DateTime.UtcNow - resolveStart).TotalMilliseconds;
        if (ms >= 25) DebugLog($"[TTS] resolving @{name} took {ms:0}ms ({TtsVoices.Count:N0} voices loaded)");

        if (assignment is not null)
        {
            assignment.TimesSpoken++;
            assignment.LastSpokenUtc = DateTime.UtcNow;
            // The user id is only filled in once, and never overwritten.
            if (!string.IsNullOrWhiteSpace(userId) && string.IsNullOrWhiteSpace(assignment.UserId))
                assignment.UserId = userId;
        }
    }

    /// <summary>
    /// Resolves the member level used for a TTS rule check.
    /// <para>
    /// A level seen with badges on this message is taken as-is and remembered.
    /// A message without badges keeps the highest level remembered this session.
    /// </para>
    /// </summary>
    private int RememberMemberLevel(string name, int seenNow, bool badgesPresent)
    {
        // A blank name is never remembered.
        if (string.IsNullOrWhiteSpace(name)) return seenNow;
        // Negative levels count as 0.
        seenNow = Math.Max(0, seenNow);

        if (badgesPresent)
        {
            int previous = _ttsSeenMemberLevel.TryGetValue(name, out int p) ? p : -1;
            // A badge-backed level replaces the remembered one even when lower.
            _ttsSeenMemberLevel[name] = seenNow;

            if (previous > seenNow)
                DebugLog($"[TTS] @{name} now reads as member level {seenNow} (was {previous}) — their badge " +
                         $"says so on this message, so the lower number stands.");
            return seenNow;
        }

        // Example: remembered 12, this message without badges says 0, so 12 is used and kept.
        int remembered = _ttsSeenMemberLevel.AddOrUpdate(
            name, seenNow, (_, prev) => Math.Max(prev, seenNow));

        if (remembered > seenNow && seenNow == 0)
            DebugLog($"[TTS] @{name} arrived with no badge on this message — using the level {remembered} " +
                     $"they were seen with earlier this session.");
        return remembered;
    }

    private static bool RememberFlag(ConcurrentDictionary<string, bool> seen, string name, bool nowTrue)
    {
        if (string.IsNullOrWhiteSpace(name)) return nowTrue;
        // Once true for a viewer, the flag stays true until the next connect clears it.
        return seen.AddOrUpdate(name, nowTrue, (_, prev) => prev || nowTrue);
    }

    /// <summary>
    /// True when the message being judged was posted by the streamer themselves.
    /// </summary>
    private bool IsHostHandle(string normalizedName)
    {
        // Username may be null; an empty host name never matches.
        string host = TtsUserVoice.NormalizeName(Username ?? string.Empty);
        return !string.IsNullOrWhiteSpace(host)
            && string.Equals(host, normalizedName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when <paramref name="message"/> matches a message the player really posted,
    /// which TikTok then echoes back through the live chat.</summary>
    private bool IsOwnPostedMessage(string message)
    {
        if (_tikTokAwaitingEcho.Count == 0) return false;
        // Only the incoming text is trimmed; it must match a posted text exactly, ordinal.
        string text = message.Trim();
        foreach ((string posted, _) in _tikTokAwaitingEcho)
            if (string.Equals(posted, text, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// The viewer's own assignment wins. Otherwise, if the page is allowed to pick a
    /// voice at random, one is taken from its warm pool (already loaded).
    /// </summary>
    private (string VoiceId, string VoiceName) ResolveVoice(string username)
    {
        TtsUserVoice? assignment = TtsAssignments.FirstOrDefault(a => a.Username == username);
        // An assignment with a blank voice falls through to the random or default voice.
        if (assignment is not null && !string.IsNullOrWhiteSpace(assignment.VoiceId))
            return (assignment.VoiceId, string.IsNullOrWhiteSpace(assignment.VoiceName) ? "their voice" : assignment.VoiceName);

        // A random voice needs the option on, voices loaded and a TTS worker.
        if (TtsRandomVoice && TtsVoices.Count > 0 && _tts is not null)
        {
            // Prefer a voice the pool already has loaded.
            if (_tts.TryTakeWarmVoice(out string warmId))
            {
                // A warm id no longer in the list is passed over, and the next choices are tried.
                TtsVoice? warm = TtsVoices.FirstOrDefault(v => v.VoiceId == warmId);
                if (warm is not null) return (warm.VoiceId, warm.Name);
            }

            // Nothing warm right now: pick one of the always-warm, usable voices at random.
            var always = TtsVoices.Where(v => v.IsAlwaysWarm && v.IsUsable).ToList();
            if (always.Count > 0)
            {
                // Random.Shared can be used from any thread.
                TtsVoice pick = always[Random.Shared.Next(always.Count)];
                return (pick.VoiceId, pick.Name);
            }

            if (!string.IsNullOrWhiteSpace(TtsDefaultVoiceId))
                return (TtsDefaultVoiceId, string.IsNullOrWhiteSpace(TtsDefaultVoiceName) ? "the default voice" : TtsDefaultVoiceName);
        }

        // This may hand back a blank id; ProcessTtsMessage checks for that.
        return (TtsDefaultVoiceId, string.IsNullOrWhiteSpace(TtsDefaultVoiceName) ? "the default voice" : TtsDefaultVoiceName);
    }

    private void OnTtsSpoken(TtsJob job, ElevenLabsResult result)
    {
        // Measured from when the job was queued; the depth is read when this callback runs.
        double lateBy = (DateTime.UtcNow - job.QueuedUtc).TotalSeconds;
        int depth = _tts?.QueueLength ?? 0;
        _dispatcher.BeginInvoke(() => LogTts(result.Ok
            ? $"🔊 @{job.Username} ({job.VoiceName}) — {lateBy:0.0}s behind, {depth} waiting"
            : $"@{job.Username}: {result.Message}"));
    }

    /// <summary>
    /// Called when the TikTok connection comes up.
    /// <list type="number">
    /// <item>Note the moment — arms the <see cref="TtsConnectGrace"/> window.</item>
    /// <item>Forget remembered badge levels and roles.</item>
    /// <item>Wipe anything already queued and cut any clip already playing.</item>
    /// </list>
    /// Safe to call repeatedly.
    /// </summary>
    private void NoteTtsConnected()
    {
        // The time is noted before the clears, so messages that arrive meanwhile already fall in
        // the grace window.
        _ttsConnectedUtc = DateTime.UtcNow;
        _ttsSeenMemberLevel.Clear();
        _ttsSeenSubscriber.Clear();
        _ttsSeenModerator.Clear();
        _tts?.ClearQueue();
        StopTtsPlayback();
    }

    /// <summary>
    /// True while the settle window after connecting is still open; also reports
    /// how much of it is left.
    /// </summary>
    private bool IsInTtsConnectGrace(out double secondsRemaining)
    {
        secondsRemaining = 0;
        // Before the first connect there is no grace window.
        if (_ttsConnectedUtc == DateTime.MinValue) return false;
        TimeSpan elapsed = DateTime.UtcNow - _ttsConnectedUtc;
        if (elapsed >= TtsConnectGrace) return false;
        // Example: with a 10 s grace window and 3.5 s elapsed, 6.5 s remain.
        secondsRemaining = (TtsConnectGrace - elapsed).TotalSeconds;
        return true;
    }

    // MediaPlayer is a DispatcherObject: it is created and used on the UI thread only.
    private MediaPlayer EnsureTtsPlayer()
    {
        // Created once and reused for every clip.
        if (_ttsPlayer is not null) return _ttsPlayer;
        var player = new MediaPlayer();
        player.MediaOpened += (_, _) =>
        {
            // Logs the time from message arrival to first audio, split into dispatcher wait and
            // open time.
            if (_ttsQueuedUtc != DateTime.MinValue)
                DebugLog($"[TTS] audio started {(DateTime.UtcNow - _ttsQueuedUtc).TotalMilliseconds:0}ms " +
                         $"after the message arrived (ui-wait {_ttsUiWaitMs:0}ms, " +
                         $"open {(DateTime.UtcNow - _ttsOpenStartUtc).TotalMilliseconds:0}ms)");
        };
        // MediaEnded and MediaFailed both complete the clip, so the consumer isn't left waiting on
        // a failed file.
        player.MediaEnded += (_, _) => FinishTtsClip();
        player.MediaFailed += (_, _) => FinishTtsClip();
        _ttsPlayer = player;
        return player;
    }

    private void FinishTtsClip()
    {
        // Taken and cleared before completing, so a second event for the same clip does nothing.
        TaskCompletionSource? done = _ttsPlaybackDone;
        _ttsPlaybackDone = null;
        done?.TrySetResult();
    }

    /// <summary>Stops whatever clip is playing right now. Safe on any thread.</summary>
    private void StopTtsPlayback()
    {
        if (_dispatcher.CheckAccess()) StopTtsPlayerOnUi();
        else _dispatcher.BeginInvoke(StopTtsPlayerOnUi);
    }

    private Task PlayTtsClipAsync(string path, int volume, DateTime queuedUtc)
    {
        // RunContinuationsAsynchronously keeps the awaiting worker from resuming inline inside the
        // UI thread's media event.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Used to measure how long the dispatcher queue held the clip.
        DateTime handoffStart = DateTime.UtcNow;
        _dispatcher.BeginInvoke(() =>
        {
            double waitedMs = (DateTime.UtcNow - handoffStart).TotalMilliseconds;
            DateTime openStart = DateTime.UtcNow;
            try
            {
                MediaPlayer player = EnsureTtsPlayer();
                // Volume is 0–100 mapped to 0–1. For example, 80 gives 0.8 and 150 gives 1.0.
                player.Volume = Math.Clamp(volume, 0, 100) / 100d;
                // Set before Open so that an early MediaEnded or MediaFailed finds the task.
                _ttsPlaybackDone = done;
                _ttsOpenStartUtc = openStart;
                _ttsQueuedUtc = queuedUtc;
                _ttsUiWaitMs = waitedMs;
                // A path that isn't absolute throws here, and the catch completes the clip.
                player.Open(new Uri(path, UriKind.Absolute));
                player.Play();
            }
            catch (Exception ex)
            {
                DebugLog($"[TTS] playback failed: {ex.Message}");
                done.TrySetResult();
            }
        });
        // Audio output can stop reporting MediaEnded (device loss, a corrupt file)
        // and would then wedge the consumer. A hard ceiling of a minute keeps one
        // bad file from killing the feature.
        return Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(60)));
    }

    /// <summary>Releases the player and stops the worker. Called once, at close.</summary>
    private void ShutdownTts()
    {
        try
        {
            // Invoke waits, so each player is closed before the worker is disposed. Every step has
            // its own try so the later ones still run.
            _dispatcher.Invoke(() =>
            {
                _ttsPlayer?.Stop();
                _ttsPlayer?.Close();
                _ttsPlayer = null;
            });
        }
        catch { /* dispatcher already gone */ }
        try
        {
            _dispatcher.Invoke(() =>
            {
                _ttsPreviewPlayer?.Stop();
                _ttsPreviewPlayer?.Close();
                _ttsPreviewPlayer = null;
            });
        }
        catch { /* dispatcher already gone */ }

        try { _tts?.Dispose(); }
        catch (Exception ex) { DebugLog($"[TTS] worker shutdown: {ex.Message}"); }
        try { _elevenLabs?.Dispose(); }
        catch { }
        try { _ttsStore.Dispose(); }
        catch (Exception ex) { DebugLog($"[TTS] store shutdown: {ex.Message}"); }
    }

    private void LogTts(string line)
    {
        // Stamped in local time for display.
        string stamped = $"[{DateTime.Now:HH:mm:ss}] {line}";
        if (_dispatcher.CheckAccess())
        {
            // Only the newest 25 lines are kept; the oldest are dropped first.
            _ttsLog.Add(stamped);
            while (_ttsLog.Count > 25) _ttsLog.RemoveAt(0);
        }
        else
        {
            _dispatcher.BeginInvoke(() =>
            {
                _ttsLog.Add(stamped);
                while (_ttsLog.Count > 25) _ttsLog.RemoveAt(0);
            });
        }
        // The debug log is written on the calling thread.
        DebugLog($"[TTS] {line}");
    }

    public RelayCommand PreviewWheelOverlayCommand { get; private set; }

    public RelayCommand TestWheelJackpotCommand { get; private set; }

    public RelayCommand<WheelStyleConfig> EndWheelSaleCommand { get; private set; }

    private void InitializeWheelShow()
    {
        PreviewWheelOverlayCommand = new RelayCommand(PreviewWheelOverlay);
        TestWheelJackpotCommand    = new RelayCommand(() =>
        {
            // CanTestJackpot posts its own status line when it refuses.
            if (CanTestJackpot(WheelStyle, WheelGiftId))
                TriggerWheel("You (test)", 1, true, null, null, false, true, false, false);
        });
        EndWheelSaleCommand        = new RelayCommand<WheelStyleConfig>(s => { if (s is not null) EndWheelSale(s, true); });
        // Only the main wheel's style is hooked up here.
        foreach (WheelStyleConfig styleConfig in new[] { WheelStyle })
        {
            // The same handler goes on every sub-part, so a change anywhere in the look refreshes
            // the summaries.
            styleConfig.PropertyChanged               += OnWheelStyleChanged;
            styleConfig.SplitSides.PropertyChanged    += OnWheelStyleChanged;
            styleConfig.SplitCenter.PropertyChanged   += OnWheelStyleChanged;
            styleConfig.Sides.PropertyChanged         += OnWheelStyleChanged;
            styleConfig.Jackpot.PropertyChanged       += OnWheelStyleChanged;
            styleConfig.RightSide.PropertyChanged     += OnWheelStyleChanged;
            styleConfig.SplitRight.PropertyChanged    += OnWheelStyleChanged;
        }
        PropertyChanged += (_, e) =>
        {
            // Anything that can change what a wheel's prize rows say.
            switch (e.PropertyName)
            {
                case nameof(WheelGiftId):
                case nameof(CanRageMode2):
                case nameof(CanRageMode3):
                case nameof(CurrentPage):
                case nameof(WheelGiftName):
                case nameof(RageModeEnabled):
                case nameof(CanRageMode):
                case nameof(CanDoubleTrouble):
                    RefreshWheelPrizeSummaries();
                    break;
            }
        };
    }

    private bool CanTestJackpot(WheelStyleConfig style, int mainGiftId)
    {
        if (!style.IsGameShow)
        {
            StatusMessage = "🎡 The jackpot is part of the Game show look — pick that first.";
            return false;
        }
        if (ResolveSplit(style, mainGiftId, out string why) is null)
        {
            StatusMessage = $"🎡 Can't land the jackpot: {why}.";
            return false;
        }
        return true;
    }

    // Re-describe the prize rows whenever a wheel's look or gift changes; runtime-only
    // properties are ignored and don't mark the settings for saving.
    private void OnWheelStyleChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not null && WheelStyleRuntimeProps.Contains(e.PropertyName)) return;
        RefreshWheelPrizeSummaries();
        // While settings are being applied the summaries still refresh, but nothing is saved.
        if (_isApplyingSettings) return;
        SaveSettingsDebounced();
    }

    /// <summary>
    /// The wheel pages available to effects and the levels-wheel settings tab.
    /// </summary>
    public ObservableCollection<WheelChoice> WheelChoices => _wheelChoices ??= BuildWheelChoices();

    private ObservableCollection<WheelChoice> BuildWheelChoices()
    {
        // Wheel 1 is the main wheel and always comes first.
        var choices = new ObservableCollection<WheelChoice>
        {
            new(1, WheelDisplayName),
        };
        foreach (ExtraWheel wheel in ExtraWheels)
            choices.Add(new WheelChoice(wheel.Id, wheel.Name));
        return choices;
    }

    /// <summary>
    /// Brings <see cref="WheelChoices"/> back in step with
    /// <see cref="WheelDisplayName"/> and <see cref="ExtraWheels"/>.
    /// </summary>
    private void SyncWheelChoices()
    {
        // Not built yet: WheelChoices will build it from current state when first read.
        if (_wheelChoices is null) return;

        var want = new List<(int Id, string Name)> { (1, WheelDisplayName) };
        want.AddRange(ExtraWheels.Select(w => (w.Id, w.Name)));

        // Walked backwards so RemoveAt doesn't skip the next item.
        for (int i = _wheelChoices.Count - 1; i >= 0; i--)
            if (!want.Any(x => x.Id == _wheelChoices[i].Id))
                _wheelChoices.RemoveAt(i);

        // Existing entries are renamed in place rather than replaced, so items already bound stay
        // the same objects. Example: with [1, 7] present and [1, 4, 7] wanted, 4 is inserted at
        // index 1.
        for (int i = 0; i < want.Count; i++)
        {
            WheelChoice? existing = _wheelChoices.FirstOrDefault(c => c.Id == want[i].Id);
            if (existing is null) _wheelChoices.Insert(Math.Min(i, _wheelChoices.Count), new WheelChoice(want[i].Id, want[i].Name));
            else existing.Name = want[i].Name;
        }
    }

    private IEnumerable<WheelStyleConfig> AllWheelStyles()
    {
        yield return WheelStyle;
        foreach (ExtraWheel wheel in _extraWheelSnapshot) yield return wheel.Style;
    }

    private (int Number, string Name, int GiftId, string GiftName) WheelOfStyle(
        WheelStyleConfig style)
    {
        if (ReferenceEquals(style, WheelStyle))
            return (1, WheelDisplayName, WheelGiftId, WheelGiftName);
        foreach (ExtraWheel wheel in _extraWheelSnapshot)
            if (ReferenceEquals(style, wheel.Style))
                return (wheel.Id, wheel.Name, wheel.Config.GiftId, wheel.Config.GiftName);
        // A style that belongs to no known wheel is described as the main wheel.
        return (1, WheelDisplayName, WheelGiftId, WheelGiftName);
    }

    private void RefreshWheelPrizeSummaries()
    {
        // Give every split part without a target wheel a default one.
        foreach (WheelStyleConfig style in AllWheelStyles())
        {
            // The main wheel's split parts default to the first extra wheel, or to 1 when there is
            // none; an extra wheel's parts default to wheel 1.
            int ownWheel = ReferenceEquals(style, WheelStyle)
                ? (_extraWheelSnapshot.Length > 0 ? _extraWheelSnapshot[0].Id : 1)
                : 1;
            foreach (WheelSplitPart part in new[] { style.Sides, style.Jackpot, style.RightSide })
                if (part.TargetWheel == 0) part.TargetWheel = ownWheel;
        }
        // Resolve each style's sale gift to a catalogue item once.
        foreach (WheelStyleConfig style in AllWheelStyles())
        {
            // A resolved pick is kept and is never re-resolved here.
            if (style.SalePick is not null) continue;
            GiftCatalogItem? pick = null;
            // A name is only used when exactly one non-duplicate gift answers to it.
            if (style.SaleGiftId > 0)
                pick = GiftCatalogItems.FirstOrDefault(g => g.GiftId == style.SaleGiftId);
            else if (style.SaleGiftName.Length > 0)
            {
                var named = GiftCatalogItems
                    .Where(g => g.GiftId > 0 && !_duplicateGiftIds.Contains(g.GiftId)
                        && string.Equals(g.Name?.Trim(), style.SaleGiftName, StringComparison.OrdinalIgnoreCase))
                    .Take(2).ToList();
                // With no match or an ambiguous name, the pick stays null and is tried again on
                // the next refresh.
                if (named.Count == 1) pick = named[0];
            }
            if (pick is not null) style.SalePick = pick;
        }
        foreach (WheelStyleConfig style in AllWheelStyles())
        {
            (_, _, int mainGiftId, string mainGiftName) = WheelOfStyle(style);
            style.PrizeSummary = DescribeSplit(style, mainGiftId, mainGiftName);
        }
    }

    private string DescribeSplit(WheelStyleConfig style, int mainGiftId, string mainGiftName)
    {
        (WheelSegment Sides, WheelSegment Center, WheelSegment Right)? split
            = ResolveSplit(style, mainGiftId, out string why);
        // Any part that fails to resolve turns the whole summary into a warning.
        if (split is not var (sides, center, right))
            return $"⚠ {why} — the split wedge is left off the wheel until it is.";

        // When the sides match, the right side is the left side's segment and isn't listed.
        string line = style.SidesMatch
            ? $"Sides: {GameShowLabel(sides)}. Jackpot: {GameShowLabel(center)}."
            : $"Left: {GameShowLabel(sides)}. Jackpot: {GameShowLabel(center)}. Right: {GameShowLabel(right)}.";
        if (style.UsesSale)
            line += $" A sale lasts {SaleLength(style)}: {SaleGiftLabel(style)} spins this wheel as well as {(string.IsNullOrWhiteSpace(mainGiftName) ? "its own gift" : mainGiftName)}" +
                    (style.SaleIsUnlimited ? "." : ", and landing a sale again restarts the clock.");
        return line;
    }

    private string SaleGiftLabel(WheelStyleConfig style)
    {
        // The stored name wins over the catalogue name. The cost is appended only when the sale
        // gift's id has a known cost.
        string name = !string.IsNullOrWhiteSpace(style.SaleGiftName)
            ? style.SaleGiftName
            : ResolveCatalogName(style.SaleGiftId) ?? "the sale gift";
        return _catalogCostById.TryGetValue(style.SaleGiftId, out int cost) ? $"{name} ({cost})" : name;
    }

    /// <summary>
    /// Whether an extra level is allowed to fire right now: the config's Enabled
    /// switch (or the main switch) together with the matching availability flag.
    /// </summary>
    private bool RageSlotAvailable(int slot) => slot switch
    {
        2 => RageMode2Config.Enabled && CanRageMode2,
        3 => RageMode3Config.Enabled && CanRageMode3,
        _ => RageModeEnabled && CanRageMode,
    };

    /// <summary>
    /// Resolves a split's live segments, or null when one of them can't be resolved;
    /// <paramref name="why"/> is what the streamer is shown.
    /// </summary>
    private (WheelSegment Sides, WheelSegment Center, WheelSegment Right)?
        ResolveSplit(WheelStyleConfig style, int mainGiftId, out string why)
    {
        WheelSegment? sides = ResolveSplitPart(style, style.Sides, style.SplitSides, mainGiftId, out why);
        // Each failure is prefixed with the part that failed. On success, `why` holds whatever the
        // last part reported.
        if (sides is null) { why = (style.SidesMatch ? "Sides" : "Left side") + ": " + why; return null; }
        WheelSegment? center = ResolveSplitPart(style, style.Jackpot, style.SplitCenter, mainGiftId, out why);
        if (center is null) { why = "Jackpot: " + why; return null; }
        // When the sides match, the right side reuses the left side's segment.
        WheelSegment resolvedRight = sides;
        if (!style.SidesMatch)
        {
            WheelSegment? right = ResolveSplitPart(style, style.RightSide, style.SplitRight, mainGiftId, out why);
            if (right is null) { why = "Right side: " + why; return null; }
            resolvedRight = right;
        }
        return (sides, center, resolvedRight);
    }
}
