using System.IO;
using System.Text.Json;
using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// Lifetime statistics, persisted to <c>%LocalAppData%\StreamerControl\lifetime-stats.json</c>.
/// Survives app restarts, so over time the widget tells a real story
/// ("14,237 shocks delivered across 92 sessions").
///
/// Writes are debounced (flushed at most once every five seconds) so this never thrashes the disk.
/// </summary>
public sealed class StatsService : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDex");
    private static string FilePath => Path.Combine(Folder, "lifetime-stats.json");

    private readonly object _lock = new();
    private LifetimeStats _stats = new();
    private LifetimeStats _session = new();
    private bool _dirty;
    private readonly Timer _flushTimer;

    public StatsService()
    {
        // Debounced save: anything that changed stats marks dirty; the timer flushes at most once
        // every five seconds.
        _flushTimer = new Timer(_ =>
        {
            // This read of _dirty is unlocked and only skips idle ticks. FlushNow repeats the
            // check under the lock before writing.
            if (_dirty) FlushNow();
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>Load from disk (or start fresh). Call once at startup.</summary>
    public void Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                _stats = new LifetimeStats();
                return;
            }
            var json = File.ReadAllText(FilePath);
            _stats = JsonSerializer.Deserialize<LifetimeStats>(json, JsonOptions) ?? new LifetimeStats();
            // A file without a GiftCounts entry would leave the dictionary null, and both Copy and
            // TopGiftsOf enumerate it.
            _stats.GiftCounts ??= new Dictionary<string, int>();
        }
        catch (Exception)
        {
            // A corrupt file mustn't crash the app or wipe future saves — start fresh in memory.
            _stats = new LifetimeStats();
        }
    }

    /// <summary>Start a fresh session bucket. The session accumulates via the same Record* methods
    /// as lifetime, so every counter feeds both buckets without duplicating the recording sites.</summary>
    public void BeginSession()
    {
        // Only _stats is serialized, so the session bucket never survives a restart. It also
        // starts empty at construction, even if this method is never called.
        lock (_lock) _session = new LifetimeStats();
    }

    /// <summary>Thread-safe copy for the snapshot broadcaster (lifetime).</summary>
    public LifetimeStats Snapshot()
    {
        lock (_lock) return Copy(_stats);
    }

    /// <summary>Thread-safe copy of this session's stats — matches the in-app End Session recap.</summary>
    public LifetimeStats SessionSnapshot()
    {
        lock (_lock) return Copy(_session);
    }

    /// <summary>
    /// GiftCounts gets its own dictionary so a snapshot does not change with later gifts, and the
    /// broadcaster is never enumerating it while a gift is being added.
    /// </summary>
    private static LifetimeStats Copy(LifetimeStats s) => new()
    {
        TotalShocks = s.TotalShocks,
        TotalVibrates = s.TotalVibrates,
        TotalBeeps = s.TotalBeeps,
        TotalShockSeconds = s.TotalShockSeconds,
        TotalActionSeconds = s.TotalActionSeconds,
        HighestShockIntensity = s.HighestShockIntensity,
        RageModeActivations = s.RageModeActivations,
        RageModeSeconds = s.RageModeSeconds,
        RouletteSpins = s.RouletteSpins,
        RouletteHits = s.RouletteHits,
        RouletteSurvives = s.RouletteSurvives,
        PlinkoRounds = s.PlinkoRounds,
        PlinkoBalls = s.PlinkoBalls,
        PlinkoJackpots = s.PlinkoJackpots,
        TotalGiftsReceived = s.TotalGiftsReceived,
        TotalLikesReceived = s.TotalLikesReceived,
        SessionsStreamed = s.SessionsStreamed,
        GiftCounts = new Dictionary<string, int>(s.GiftCounts),
        FirstRecorded = s.FirstRecorded,
        LastUpdated = s.LastUpdated,
    };

    /// <summary>Top-N gifts by lifetime count, for the stats panel's mini leaderboard.</summary>
    public List<KeyValuePair<string, int>> TopGifts(int n)
    {
        lock (_lock) return TopGiftsOf(_stats, n);
    }

    public List<KeyValuePair<string, int>> SessionTopGifts(int n)
    {
        lock (_lock) return TopGiftsOf(_session, n);
    }

    /// <summary>
    /// Ties are broken by name, ignoring case, so equal counts keep a stable order. For example,
    /// {Rose:5, Lion:5, GG:9} with n=2 gives GG, then Lion.
    /// </summary>
    private static List<KeyValuePair<string, int>> TopGiftsOf(LifetimeStats s, int n) =>
        s.GiftCounts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Take(n).ToList();

    /// <summary>
    /// A shock, vibrate, or beep action finished. <paramref name="seconds"/> is the duration the
    /// device actually did.
    /// <paramref name="intensity"/> only matters for shocks; for vibrate/beep it's informational
    /// and does NOT update the highest-shock record.
    /// </summary>
    public void RecordAction(string actionType, int intensity, double seconds)
    {
        lock (_lock)
        {
            ApplyAction(_stats, actionType, intensity, seconds);
            ApplyAction(_session, actionType, intensity, seconds);
            MarkDirty();
        }
    }

    private static void ApplyAction(LifetimeStats t, string actionType, int intensity, double seconds)
    {
        // A null or unrecognised action type counts as a shock. Case and surrounding spaces are
        // ignored, so " Vibrate" counts as a vibrate.
        switch ((actionType ?? "Shock").Trim().ToLowerInvariant())
        {
            case "vibrate":
                t.TotalVibrates++;
                break;
            case "beep":
                t.TotalBeeps++;
                break;
            default:
                t.TotalShocks++;
                // Negative durations are clamped to zero so a bad timing report can never lower a
                // total.
                t.TotalShockSeconds += Math.Max(0, seconds);
                if (intensity > t.HighestShockIntensity) t.HighestShockIntensity = intensity;
                break;
        }
        // Every kind of action counts toward the total time spent under a command.
        t.TotalActionSeconds += Math.Max(0, seconds);
    }

    /// <summary>Rage mode ran to its trailing edge (or was interrupted by PAUSE/panic).</summary>
    public void RecordRage(double seconds, int peakIntensity)
    {
        lock (_lock)
        {
            ApplyRage(_stats, seconds, peakIntensity);
            ApplyRage(_session, seconds, peakIntensity);
            MarkDirty();
        }
    }

    private static void ApplyRage(LifetimeStats t, double seconds, int peakIntensity)
    {
        t.RageModeActivations++;
        t.RageModeSeconds += Math.Max(0, seconds);
        // Also feed the raw-seconds ledgers: Rage is continuous shock output, and folding it in
        // here (not at each producer) means it is counted exactly once.
        t.TotalActionSeconds += Math.Max(0, seconds);
        // Rage adds shock time and can raise the peak, but it does not increment TotalShocks. It
        // is counted only in RageModeActivations.
        t.TotalShockSeconds += Math.Max(0, seconds);
        if (peakIntensity > t.HighestShockIntensity) t.HighestShockIntensity = peakIntensity;
    }

    public void RecordPlinkoRound()
    {
        lock (_lock)
        {
            _stats.PlinkoRounds++;
            _session.PlinkoRounds++;
            MarkDirty();
        }
    }

    /// <summary>A reward ball round finished and paid out.</summary>
    public void RecordPlinkoBall(bool jackpot)
    {
        lock (_lock)
        {
            _stats.PlinkoBalls++;
            _session.PlinkoBalls++;
            if (jackpot)
            {
                _stats.PlinkoJackpots++;
                _session.PlinkoJackpots++;
            }
            MarkDirty();
        }
    }

    public void RecordRouletteSpin(bool hit)
    {
        lock (_lock)
        {
            ApplyRoulette(_stats, hit);
            ApplyRoulette(_session, hit);
            MarkDirty();
        }
    }

    private static void ApplyRoulette(LifetimeStats t, bool hit)
    {
        t.RouletteSpins++;
        if (hit) t.RouletteHits++; else t.RouletteSurvives++;
    }

    /// <summary>One chat gift arrived (counted whether or not a shock followed). <paramref name="count"/>
    /// is the gift count, not the diamond value.</summary>
    public void RecordGift(string giftName, int count)
    {
        // An empty name would create a meaningless leaderboard key, and a zero or negative count
        // would shrink the totals, so both are ignored.
        if (string.IsNullOrWhiteSpace(giftName) || count <= 0) return;
        lock (_lock)
        {
            ApplyGift(_stats, giftName, count);
            ApplyGift(_session, giftName, count);
            MarkDirty();
        }
    }

    private static void ApplyGift(LifetimeStats t, string giftName, int count)
    {
        t.TotalGiftsReceived += count;
        // When the gift is new, TryGetValue leaves existing at 0, so the first sighting stores
        // count as it is.
        t.GiftCounts.TryGetValue(giftName, out var existing);
        t.GiftCounts[giftName] = existing + count;
    }

    /// <summary>Heart traffic off TikTok — the zero-cost "chat loves you" counter.</summary>
    public void RecordLikes(long count)
    {
        if (count <= 0) return;
        lock (_lock)
        {
            _stats.TotalLikesReceived += count;
            _session.TotalLikesReceived += count;
            MarkDirty();
        }
    }

    public void RecordSession()
    {
        lock (_lock)
        {
            // Session counting feeds only the lifetime bucket, so a session snapshot's
            // SessionsStreamed stays at zero.
            _stats.SessionsStreamed++;
            MarkDirty();
        }
    }

    /// <summary>Wipe everything (settings → advanced reset). Saves immediately.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            // Only the lifetime bucket is wiped, and the current session bucket keeps its counts.
            // MarkDirty then stamps a new FirstRecorded, because the fresh object has none.
            _stats = new LifetimeStats();
            MarkDirty();
        }
        FlushNow();
    }

    private void MarkDirty()
    {
        _dirty = true;
        // FirstRecorded is set only once, on the first change after a load or reset, while
        // LastUpdated moves on every change. The "o" format with the invariant culture gives a
        // round-trippable ISO 8601 timestamp whatever the machine's locale.
        if (string.IsNullOrEmpty(_stats.FirstRecorded))
            _stats.FirstRecorded = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        _stats.LastUpdated = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Write dirty data to disk synchronously. Called from the debounce timer, on reset,
    /// and on dispose. Writing while not dirty is a cheap no-op.</summary>
    public void FlushNow()
    {
        string json;
        lock (_lock)
        {
            if (!_dirty) return;
            // The flag is cleared before the write so a Record* call made during the write is not
            // lost. The catch below sets it again if the write fails.
            _dirty = false;
            json = JsonSerializer.Serialize(_stats, JsonOptions);
        }
        try
        {
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, FilePath, overwrite: true); // atomic within the same volume
        }
        catch (Exception)
        {
            // Disk full / locked — keep the dirty flag so the next flush retries; never crash.
            lock (_lock) _dirty = true;
        }
    }

    public void Dispose()
    {
        // The timer is stopped first, and this final flush writes whatever changed since the last
        // tick.
        _flushTimer.Dispose();
        FlushNow();
    }
}
