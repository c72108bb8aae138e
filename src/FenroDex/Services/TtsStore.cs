/*
 * Persists per-user voice assignments and a cached voice catalog as JSON files in the local
 * application data folder. Assignments are written lazily: SaveSnapshot copies the list and marks
 * it dirty, and a five-second timer or an explicit FlushNow writes it out. Dispose stops the timer
 * and flushes whatever is still pending. The voice catalog is written at once when saved. Loads
 * return an empty list instead of throwing when a file is missing or unreadable.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using FenroDex.Models;

namespace FenroDex.Services;

public sealed class TtsStore : IDisposable
{
    /// <summary>
    /// Enums are read and written as their names, and property names match regardless of case when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDex");

    private static string FilePath => Path.Combine(Folder, "tts-voices.json");
    private static string CachePath => Path.Combine(Folder, "tts-voice-catalog.json");

    private readonly object _lock = new();
    /// <summary>
    /// Latest copied assignments awaiting a write; it is replaced whole under _lock and never
    /// changed in place, so FlushNow can serialize it outside the lock.
    /// </summary>
    private List<TtsUserVoice> _snapshot = new();
    private readonly Timer _flushTimer;
    private bool _dirty;

    public TtsStore()
    {
        // The callback runs on a thread-pool thread every five seconds, starting five seconds
        // after construction; FlushNow rechecks the flag under the lock.
        _flushTimer = new Timer(_ => { if (_dirty) FlushNow(); }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    public List<TtsUserVoice> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new();
            var json = File.ReadAllText(FilePath);
            var file = System.Text.Json.JsonSerializer.Deserialize<TtsFile>(json, JsonOptions) ?? new TtsFile();
            List<TtsUserVoice> good = new();
            // Rows with a blank username are dropped, and a row whose Normalize throws is skipped
            // alone rather than failing the whole load.
            foreach (var a in file.Assignments ?? new())
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(a.Username)) continue;
                    a.Normalize();
                    good.Add(a);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[TTS] Load: skipped corrupt row - " + ex.Message);
                }
            }
            return good;
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[TTS] Load failed: " + ex.Message);
            return new();
        }
    }

    public void SaveSnapshot(IEnumerable<TtsUserVoice> assignments)
    {
        // Only the first 500 entries are kept, copied field by field so later changes to the
        // caller's objects can't alter a pending write; a property added to TtsUserVoice must also
        // be added here to be saved.
        var copy = assignments.Take(500).Select(a => new TtsUserVoice
        {
            Username = a.Username,
            UserId = a.UserId,
            VoiceId = a.VoiceId,
            VoiceName = a.VoiceName,
            IsBlocked = a.IsBlocked,
            AlwaysAllow = a.AlwaysAllow,
            TimesSpoken = a.TimesSpoken,
            LastSpokenUtc = a.LastSpokenUtc,
            LastSeenMemberLevel = a.LastSeenMemberLevel
        }).ToList();

        lock (_lock)
        {
            _snapshot = copy;
            _dirty = true;
        }
    }

    public void FlushNow()
    {
        List<TtsUserVoice> copy;
        lock (_lock)
        {
            if (!_dirty) return;
            copy = _snapshot;
            // Clearing the flag before writing means a SaveSnapshot made during the write marks
            // the store dirty again, and a later flush picks it up.
            _dirty = false;
        }
        try
        {
            Directory.CreateDirectory(Folder);
            var json = System.Text.Json.JsonSerializer.Serialize(new TtsFile { Assignments = copy }, JsonOptions);
            // Writing to a temp file and then moving it over the target keeps a partly written
            // file from replacing the previous good one.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[TTS] FlushNow failed: " + ex.Message);
            // Marking the store dirty again lets the timer retry on its next tick.
            lock (_lock) _dirty = true;
        }
    }

    public List<TtsVoice> LoadVoiceCache()
    {
        try
        {
            if (!File.Exists(CachePath)) return new();
            var json = File.ReadAllText(CachePath);
            var file = System.Text.Json.JsonSerializer.Deserialize<VoiceCacheFile>(json, JsonOptions) ?? new VoiceCacheFile();
            // Entries without a VoiceId are dropped.
            return (file.Voices ?? new()).Where(v => !string.IsNullOrWhiteSpace(v.VoiceId)).ToList();
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[TTS] LoadVoiceCache failed: " + ex.Message);
            return new();
        }
    }

    public void SaveVoiceCache(IEnumerable<TtsVoice> voices)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var file = new VoiceCacheFile
            {
                Voices = voices.ToList(),
                SavedUtc = DateTime.UtcNow
            };
            var json = System.Text.Json.JsonSerializer.Serialize(file, JsonOptions);
            var tmp = CachePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, CachePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Unlike assignments, a failed catalog save is not retried.
            Debug.WriteLine("[TTS] SaveVoiceCache failed: " + ex.Message);
        }
    }

    public void Dispose()
    {
        // Stopping the timer before the final flush means no new ticks are scheduled; FlushNow
        // returns at once if nothing is pending.
        try { _flushTimer.Dispose(); } catch { }
        FlushNow();
    }

    private sealed class TtsFile
    {
        public List<TtsUserVoice> Assignments { get; set; } = new();
    }

    private sealed class VoiceCacheFile
    {
        public List<TtsVoice> Voices { get; set; } = new();
        public DateTime SavedUtc { get; set; }
    }
}
