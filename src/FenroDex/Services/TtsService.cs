/*
 * Queues accepted chat messages and speaks them one at a time through ElevenLabs synthesis and a
 * supplied playback callback, while a second background loop keeps a shelf of recently synthesized
 * voices. TryEnqueue stamps the per-user cooldown and signals the worker. The worker dequeues a
 * job, skips it if stale, waits out the global cooldown, uses the prefetched clip when it belongs
 * to this job, writes the clip to a temp cache and plays it, starting the next prefetch before
 * playback begins. Characters sent to the API are added to one of four counters by purpose. The
 * constructor clears the cache and starts both loops; Dispose cancels them, waits up to two
 * seconds for each and clears the cache again.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace FenroDex.Services;

/// <summary>
/// A message that's been accepted and is waiting to be spoken.
///
/// Built on whatever thread handled the chat message; the API call and the
/// cooldown wait happen on the worker.
/// </summary>
public sealed record TtsJob(string Username, string Text, string VoiceId, string VoiceName)
{
    /// <summary>
    /// Set when the record is created; the worker compares it with MaxMessageAgeSeconds, so with
    /// the default of 20 a job made 25 seconds before it is dequeued is skipped.
    /// </summary>
    public DateTime QueuedUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Owns the speech queue and everything that calls ElevenLabs.
///
/// A worker speaks queued jobs one at a time, honouring a global cooldown and
/// skipping messages that have waited too long, and fetches the next clip while
/// the current one plays. A warmer keeps a shelf of recently used voices ready.
/// The queue holds at most three jobs and drops the oldest when it overflows.
/// Every character sent to the API is counted by purpose.
/// </summary>
public sealed class TtsService : IDisposable
{
    private readonly ElevenLabsClient _api;
    private readonly Action<string> _log;
    /// <summary>
    /// Receives the clip path, the volume and a UTC timestamp; the worker awaits it before stamping
    /// the global cooldown.
    /// </summary>
    private readonly Func<string, int, DateTime, Task> _play;
    private readonly Task _worker;
    private readonly Task _warmer;

    /// <summary>
    /// Read and written with Interlocked because the worker, the warmer and callers of
    /// SpeakNowAsync touch them from different threads.
    /// </summary>
    private long _charsSpoken;
    private long _charsWarmed;
    private long _charsDiscarded;
    private long _charsPreview;

    /// <summary>
    /// Warming sends this two-character line, so each warm call costs two characters.
    /// </summary>
    private const string WarmText = "hi";
    private const int ReadyTarget = 8;
    private const int MaxWarmConcurrency = 4;
    private static readonly TimeSpan WarmFor = TimeSpan.FromMinutes(15);

    // The clip for the job at the head of the queue, requested while the current one plays.
    private Task<(ElevenLabsResult, byte[])>? _prefetch;
    /// <summary>
    /// Compared by reference in the worker, so a different job with the same contents does not
    /// count as a hit.
    /// </summary>
    private TtsJob? _prefetchFor;

    /// <summary>
    /// Under the system temp folder; deleted at construction and again in Dispose.
    /// </summary>
    private static string CacheFolder => Path.Combine(Path.GetTempPath(), "FenroDexTts");

    /// <summary>
    /// Released once per enqueued job; jobs removed by overflow or ClearQueue still leave their
    /// release behind.
    /// </summary>
    private readonly SemaphoreSlim _queueSignal = new(0);
    private readonly ConcurrentQueue<TtsJob> _queue = new();

    // When each user last had a message accepted into the queue; checked by IsOnCooldown.
    private readonly object _cooldownLock = new();
    /// <summary>
    /// Case-insensitive keys, so "Name" and "name" share one cooldown.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastSpokenByUser = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first global wait hugely negative, so the first job never waits.
    /// </summary>
    private DateTime _lastSpokenAnyUtc = DateTime.MinValue;

    private readonly CancellationTokenSource _shutdown = new();

    public string ApiKey { get; set; } = string.Empty;
    public string ModelId { get; set; } = "eleven_flash_v2_5";
    public int Volume { get; set; } = 80;
    public int PerUserCooldownSeconds { get; set; } = 60;
    public int GlobalCooldownSeconds { get; set; } = 1;

    /// <summary>Speaking rate passed to ElevenLabs.</summary>
    public double Speed { get; set; } = 1.0;

    public bool Enabled { get; set; } = true;

    /// <summary>Messages that waited longer than this are skipped. 0 turns the check off.</summary>
    public int MaxMessageAgeSeconds { get; set; } = 20;

    // Voices that were synthesized recently enough to answer quickly.
    private readonly ConcurrentQueue<string> _ready = new();
    private readonly ConcurrentDictionary<string, DateTime> _warmUntil = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts top-up requests; the warmer drains extra releases, so a burst of requests causes one
    /// warming round.
    /// </summary>
    private readonly SemaphoreSlim _topUpSignal = new(0);

    public TtsService(ElevenLabsClient api, Action<string> log, Func<string, int, DateTime, Task> play)
    {
        _api = api;
        _log = log;
        _play = play;
        // The cache is cleared before either loop starts, so a leftover folder cannot be deleted
        // under a clip that is being written.
        TryClearCache();
        _worker = Task.Run(WorkerLoopAsync);
        _warmer = Task.Run(WarmerLoopAsync);
    }

    public int QueueLength => _queue.Count;

    public long CharactersSpoken => Interlocked.Read(ref _charsSpoken);
    public long CharactersWarmed => Interlocked.Read(ref _charsWarmed);
    public long CharactersDiscarded => Interlocked.Read(ref _charsDiscarded);
    public long CharactersPreview => Interlocked.Read(ref _charsPreview);
    public long CharactersTotal => CharactersSpoken + CharactersWarmed + CharactersDiscarded + CharactersPreview;

    public event Action? SpendChanged;

    private void Spend(ref long counter, long characters)
    {
        // Zero or negative amounts are ignored and raise no event.
        if (characters <= 0) return;
        Interlocked.Add(ref counter, characters);
        // Raised on whichever thread did the spending.
        SpendChanged?.Invoke();
    }

    /// <summary>Supplies up to the requested number of voice ids for the warmer to try.</summary>
    public Func<int, IReadOnlyList<string>>? RandomCandidateSource { get; set; }

    public int ReadyCount => _ready.Count;

    public bool IsWarm(string voiceId) =>
        _warmUntil.TryGetValue(voiceId, out var until) && DateTime.UtcNow < until;

    private void MarkWarm(string voiceId) => _warmUntil[voiceId] = DateTime.UtcNow + WarmFor;

    /// <summary>Takes a still-warm voice off the shelf, and asks the warmer to top it up.</summary>
    public bool TryTakeWarmVoice(out string voiceId)
    {
        // Expired voices are thrown away here; every dequeue releases the top-up signal so the
        // warmer can replace what was taken.
        while (_ready.TryDequeue(out var candidate))
        {
            _topUpSignal.Release();
            if (IsWarm(candidate))
            {
                voiceId = candidate;
                return true;
            }
        }

        // Released even when the shelf is empty, so a miss still asks the warmer to refill.
        _topUpSignal.Release();
        voiceId = string.Empty;
        return false;
    }

    public void PrimeWarmShelf() => _topUpSignal.Release();

    private async Task WarmerLoopAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            try
            {
                await _topUpSignal.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                // Swallows any releases that piled up, so they collapse into this one round.
                while (_topUpSignal.Wait(0)) { }

                // When off or unconfigured, the round is skipped and the loop goes back to waiting
                // for a signal.
                if (!Enabled || string.IsNullOrWhiteSpace(ApiKey) || RandomCandidateSource is null) continue;

                // For example, with 3 voices on the shelf, 5 are wanted, capped to 4; afterwards
                // the loop waits for the next signal rather than topping up further.
                var wanted = ReadyTarget - _ready.Count;
                if (wanted <= 0) continue;
                wanted = Math.Min(wanted, MaxWarmConcurrency);

                var candidates = RandomCandidateSource(wanted);
                if (candidates.Count == 0) continue;

                var started = DateTime.UtcNow;
                var results = await Task.WhenAll(candidates.Select(async id =>
                {
                    // A voice that is still warm counts as success without any API call.
                    if (IsWarm(id)) return (id, true);
                    // Charged before the call, so a failed synthesis is still counted.
                    Spend(ref _charsWarmed, WarmText.Length);
                    // Only success matters here; the audio itself is discarded.
                    var (result, _) = await _api.SynthesizeAsync(ApiKey, id, WarmText, ModelId, Speed, _shutdown.Token).ConfigureAwait(false);
                    return (id, result.Ok);
                })).ConfigureAwait(false);

                var warmed = 0;
                foreach (var (id, ok) in results)
                {
                    if (!ok) continue;
                    MarkWarm(id);
                    _ready.Enqueue(id);
                    warmed++;
                }

                if (warmed > 0)
                    _log($"[TTS] warmed {warmed} voices in parallel in {(DateTime.UtcNow - started).TotalSeconds:0.0}s ({_ready.Count} on the shelf)");
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop; any other exception is logged and the loop keeps
                // waiting.
                break;
            }
            catch (Exception ex)
            {
                _log("[TTS] warmer error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Raised for every dequeued job that reaches synthesis, failures included; stale jobs and jobs
    /// cleared while disabled never raise it.
    /// </summary>
    public event Action<TtsJob, ElevenLabsResult>? Spoken;

    public bool IsOnCooldown(string username)
    {
        // Zero or negative turns the per-user cooldown off.
        if (PerUserCooldownSeconds <= 0) return false;
        lock (_cooldownLock)
        {
            // With 60 seconds, a user last queued 45 seconds ago is still on cooldown, and one
            // queued 61 seconds ago is not.
            return _lastSpokenByUser.TryGetValue(username, out var last)
                && DateTime.UtcNow - last < TimeSpan.FromSeconds(PerUserCooldownSeconds);
        }
    }

    /// <summary>Queues a job, dropping the oldest ones while more than three are waiting.</summary>
    public bool TryEnqueue(TtsJob job)
    {
        lock (_cooldownLock)
        {
            // Stamped on enqueue rather than on speaking, so a message later dropped or skipped
            // still starts the user's cooldown.
            _lastSpokenByUser[job.Username] = DateTime.UtcNow;
        }

        _queue.Enqueue(job);
        // When a fourth job arrives with three waiting, the count is 4, the oldest is removed and
        // the three newest remain.
        while (_queue.Count > 3 && _queue.TryDequeue(out var dropped))
            _log("[TTS] queue full — dropped " + dropped.Username + "'s message");

        _queueSignal.Release();
        return true;
    }

    public void ClearQueue()
    {
        var cleared = 0;
        while (_queue.TryDequeue(out _)) cleared++;
        // A pending prefetch is abandoned too, and its characters move to the discarded counter.
        DropPrefetch();
        if (cleared > 0) _log($"[TTS] cleared {cleared} queued message(s)");
    }

    public void ResetCooldowns()
    {
        lock (_cooldownLock)
        {
            _lastSpokenByUser.Clear();
            // Resets the global cooldown as well, so the next job plays without waiting.
            _lastSpokenAnyUtc = DateTime.MinValue;
        }
    }

    /// <summary>Speaks a line straight away, outside the queue and its cooldowns.</summary>
    public async Task<ElevenLabsResult> SpeakNowAsync(string text, string voiceId, CancellationToken ct = default)
    {
        // Charged before the call, so a failed preview is still counted.
        Spend(ref _charsPreview, text.Length);
        var (result, audio) = await _api.SynthesizeAsync(ApiKey, voiceId, text, ModelId, Speed, ct).ConfigureAwait(false);
        if (!result.Ok || audio is null) return result;

        try
        {
            var path = await WriteClipAsync(audio, voiceId, text, ct).ConfigureAwait(false);
            await _play(path, Volume, DateTime.UtcNow).ConfigureAwait(false);
            // Success is reported with an empty message.
            return ElevenLabsResult.Success("");
        }
        catch (Exception ex)
        {
            return ElevenLabsResult.Fail("Couldn't play the clip: " + ex.Message);
        }
    }

    private void StartPrefetch()
    {
        // Only one prefetch is in flight at a time.
        if (_prefetch is not null) return;
        if (!Enabled || string.IsNullOrWhiteSpace(ApiKey)) return;
        // Peeks without removing; the job stays queued and is matched when the worker dequeues it.
        if (!_queue.TryPeek(out var next) || next is null) return;

        _prefetchFor = next;
        _prefetch = _api.SynthesizeAsync(ApiKey, next.VoiceId, next.Text, ModelId, Speed, _shutdown.Token);
        // Counted as spoken when requested; DropPrefetch moves the count if the clip never plays.
        Spend(ref _charsSpoken, next.Text.Length);
    }

    // A prefetched clip that will never play moves its characters from spoken to discarded.
    private void DropPrefetch()
    {
        if (_prefetch is not null && _prefetchFor is not null)
        {
            // Subtracted directly because Spend ignores negative amounts; the Spend call that
            // follows raises SpendChanged once for the move.
            Interlocked.Add(ref _charsSpoken, -_prefetchFor.Text.Length);
            Spend(ref _charsDiscarded, _prefetchFor.Text.Length);
        }
        _prefetch = null;
        _prefetchFor = null;
    }

    private async Task WorkerLoopAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            try
            {
                await _queueSignal.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                // Skips wake-ups whose job was already removed by overflow or ClearQueue.
                if (!_queue.TryDequeue(out var job)) continue;

                // Enabled is checked before the cooldown wait, after it and after synthesis, so
                // switching TTS off at any of those points clears the queue instead of speaking.
                if (!Enabled)
                {
                    ClearQueue();
                    continue;
                }

                var age = DateTime.UtcNow - job.QueuedUtc;
                if (MaxMessageAgeSeconds > 0 && age.TotalSeconds > MaxMessageAgeSeconds)
                {
                    _log($"[TTS] skipped {job.Username}: {age.TotalSeconds:0}s behind, chat has moved on");
                    continue;
                }

                if (GlobalCooldownSeconds > 0)
                {
                    TimeSpan wait;
                    lock (_cooldownLock)
                    {
                        // With a one-second cooldown and the last clip finishing 0.4 seconds ago,
                        // the wait is 0.6 seconds; a negative result means no wait.
                        wait = TimeSpan.FromSeconds(GlobalCooldownSeconds) - (DateTime.UtcNow - _lastSpokenAnyUtc);
                    }
                    if (wait > TimeSpan.Zero)
                        await Task.Delay(wait, _shutdown.Token).ConfigureAwait(false);
                }

                if (!Enabled)
                {
                    ClearQueue();
                    continue;
                }

                var synthStart = DateTime.UtcNow;
                ElevenLabsResult result;
                byte[]? audio;
                bool prefetchHit;
                // A hit needs a prefetch for exactly this job; otherwise any prefetch is dropped,
                // its characters become discarded, and this job is synthesized now.
                if (_prefetch is not null && ReferenceEquals(_prefetchFor, job))
                {
                    // Its characters were already counted when the prefetch started.
                    prefetchHit = true;
                    (result, audio) = await _prefetch.ConfigureAwait(false);
                    _prefetch = null;
                    _prefetchFor = null;
                }
                else
                {
                    prefetchHit = false;
                    DropPrefetch();
                    Spend(ref _charsSpoken, job.Text.Length);
                    (result, audio) = await _api.SynthesizeAsync(ApiKey, job.VoiceId, job.Text, ModelId, Speed, _shutdown.Token).ConfigureAwait(false);
                }

                // Logged only when other jobs were waiting, since a lone job has nothing to
                // prefetch from.
                if (!prefetchHit && _queue.Count > 0)
                    _log($"[TTS] prefetch missed — paid {(DateTime.UtcNow - synthStart).TotalMilliseconds:0}ms " + $"with {_queue.Count} queued");

                if (!Enabled)
                {
                    ClearQueue();
                    continue;
                }

                if (result.Ok && audio is not null)
                {
                    try
                    {
                        MarkWarm(job.VoiceId);
                        var writeStart = DateTime.UtcNow;
                        var path = await WriteClipAsync(audio, job.VoiceId, job.Text, _shutdown.Token).ConfigureAwait(false);
                        var writeMs = (DateTime.UtcNow - writeStart).TotalMilliseconds;
                        if (writeMs >= 20)
                            _log($"[TTS] clip write took {writeMs:0}ms ({audio.Length / 1024}KB)");

                        // Started after the clip is written and before playback, so the next
                        // synthesis overlaps the current clip.
                        StartPrefetch();
                        await _play(path, Volume, DateTime.UtcNow).ConfigureAwait(false);
                        lock (_cooldownLock)
                        {
                            // The global cooldown counts from when the awaited play task finishes.
                            _lastSpokenAnyUtc = DateTime.UtcNow;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Write or playback errors become a failed result, so they are logged and
                        // passed to Spoken like synthesis failures.
                        result = ElevenLabsResult.Fail("Couldn't play the clip: " + ex.Message);
                    }
                }

                if (!result.Ok)
                    _log("[TTS] " + job.Username + ": " + result.Message);

                Spoken?.Invoke(job, result);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log("[TTS] worker error: " + ex.Message);
                try
                {
                    // A one-second pause after an unexpected error keeps a repeating failure from
                    // looping without rest.
                    await Task.Delay(TimeSpan.FromSeconds(1), _shutdown.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    // Clips are named after the voice and text, so a repeated line reuses its file.
    private static async Task<string> WriteClipAsync(byte[] audio, string voiceId, string text, CancellationToken ct)
    {
        Directory.CreateDirectory(CacheFolder);
        // Hashes the voice id, a NUL separator and the text, keeping the first 24 hex characters;
        // the separator keeps voice "ab" with text "c" apart from voice "a" with text "bc".
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(voiceId + "\0" + text)))[..24];
        var path = Path.Combine(CacheFolder, name + ".mp3");
        // An existing file with the same name is reused rather than rewritten.
        if (!File.Exists(path))
            await File.WriteAllBytesAsync(path, audio, ct).ConfigureAwait(false);
        return path;
    }

    private static void TryClearCache()
    {
        try
        {
            // Any deletion error is ignored.
            if (Directory.Exists(CacheFolder))
                Directory.Delete(CacheFolder, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cancels both loops, waits up to two seconds for each, disposes the token source and signals,
    /// then deletes the clip cache.
    /// </summary>
    public void Dispose()
    {
        try { _shutdown.Cancel(); } catch { }
        try { _worker.Wait(TimeSpan.FromSeconds(2)); } catch { }
        try { _warmer.Wait(TimeSpan.FromSeconds(2)); } catch { }
        try { _shutdown.Dispose(); } catch { }
        try { _queueSignal.Dispose(); } catch { }
        try { _topUpSignal.Dispose(); } catch { }
        TryClearCache();
    }
}
