using System.IO;
using System.Text.Json;
using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// Persistence for the Shock Pass grant list — mirrors shock-pass.json. Saves are debounced like
/// the other stores, so granting/revoking from the widget persists a beat later, and a failed
/// write keeps the data dirty for the next cycle.
///
/// Identity matching note (unlike the rest of the app, which is username-only): when the target
/// has a stable ID (Enhanced EventSub only), the first chat message is matched against the grant
/// list by ID; otherwise by username. See <see cref="ShockPassGrant.UserId"/>.
/// </summary>
public sealed class ShockPassService : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDex");
    private static string FilePath => Path.Combine(Folder, "shock-pass.json");

    private readonly object _lock = new();
    private List<ShockPassGrant> _snapshot = new();
    private readonly Timer _flushTimer;
    private bool _dirty;

    public ShockPassService()
    {
        // The callback runs every five seconds, starting five seconds after construction. It reads
        // _dirty without the lock only as a cheap pre-check, because FlushNow checks the flag
        // again under the lock.
        _flushTimer = new Timer(_ =>
        {
            if (_dirty) FlushNow();
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    public List<ShockPassGrant> Load()
    {
        try
        {
            // On first run there is no file yet, so an empty grant list is the normal result here,
            // not an error.
            if (!File.Exists(FilePath)) return new List<ShockPassGrant>();
            var json = File.ReadAllText(FilePath);
            var file = JsonSerializer.Deserialize<ShockPassFile>(json, JsonOptions) ?? new ShockPassFile();
            var list = new List<ShockPassGrant>();
            foreach (var g in file.Grants ?? new List<ShockPassGrant>())
            {
                try
                {
                    // An entry without a username is dropped entirely, because Match falls back to
                    // the username whenever no confirmed ID applies.
                    if (string.IsNullOrWhiteSpace(g.Username)) continue;
                    g.Normalize();
                    list.Add(g);
                }
                catch (Exception) { /* skip one bad entry, keep the rest */ }
            }
            return list;
        }
        catch (Exception) { return new List<ShockPassGrant>(); }
    }

    /// <summary>Record a copy of the current grant list; the debounced flush persists it later.</summary>
    public void SaveSnapshot(IEnumerable<ShockPassGrant> grants)
    {
        // The grants are copied before the lock is taken, so the caller can keep changing its live
        // objects (use counts, last-used time) without changing what gets written.
        var copy = grants.Select(Copy).ToList();
        lock (_lock)
        {
            _snapshot = copy;
            _dirty = true;
        }
    }

    private static ShockPassGrant Copy(ShockPassGrant g) => new()
    {
        Id = g.Id, Username = g.Username, DisplayName = g.DisplayName, UserId = g.UserId,
        IsEnabled = g.IsEnabled, GrantedUtc = g.GrantedUtc,
        MaxIntensity = g.MaxIntensity, MaxDurationSeconds = g.MaxDurationSeconds,
        AllowShock = g.AllowShock, AllowVibrate = g.AllowVibrate, AllowBeep = g.AllowBeep,
        AllowTens = g.AllowTens, AllowSpin = g.AllowSpin,
        UsesThisStream = g.UsesThisStream, LifetimeUses = g.LifetimeUses, LastUsedUtc = g.LastUsedUtc,
        TargetDevice = g.TargetDevice, Notes = g.Notes,
    };

    /// <summary>
    /// Resolve a chatter to a grant. An ID-confirmed grant matches by ID only (an attacker can
    /// rename into the username, so username matching must never override an identity); otherwise
    /// username.
    /// </summary>
    public static ShockPassGrant? Match(IEnumerable<ShockPassGrant> grants, string userId, string username)
    {
        var norm = ShockPassGrant.Normalize(username);
        // A user ID of "unknown" is treated the same as no ID, so such a chatter is matched by
        // username only.
        var byId = !string.IsNullOrWhiteSpace(userId) && userId != "unknown";
        var list = grants as IList<ShockPassGrant> ?? grants.ToList();
        if (byId)
        {
            var idMatch = list.FirstOrDefault(g => g.IsIdentityConfirmed &&
                string.Equals(g.UserId, userId, StringComparison.Ordinal));
            if (idMatch != null) return idMatch;
            // A chatter with an ID but no confirmed match can still claim an unconfirmed grant by
            // username. A confirmed grant is never returned through the username path.
            if (!string.IsNullOrEmpty(norm))
                return list.FirstOrDefault(g => !g.IsIdentityConfirmed && g.Username == norm);
            return null;
        }
        return string.IsNullOrEmpty(norm) ? null : list.FirstOrDefault(g => !g.IsIdentityConfirmed && g.Username == norm);
    }

    /// <summary>Write dirty data synchronously — called on app exit. Mirrors
    /// SettingsService.FlushNow: no-op while clean, so check-then-write under one lock prevents
    /// a timer flush and the exit flush double-writing in parallel.</summary>
    public void FlushNow()
    {
        string json;
        lock (_lock)
        {
            if (!_dirty) return; // safety-net flush no-ops when clean
            // The flag is cleared before writing, so a SaveSnapshot that arrives during the write
            // marks the data dirty again and is picked up by the next cycle.
            _dirty = false;
            json = JsonSerializer.Serialize(new ShockPassFile { Grants = _snapshot }, JsonOptions);
        }
        try
        {
            Directory.CreateDirectory(Folder);
            // Writing to a temp file and then moving it keeps a failed or interrupted write from
            // leaving a half-written shock-pass.json.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception)
        {
            lock (_lock) { _dirty = true; }
        }
    }

    public void Dispose()
    {
        // The timer is stopped first so the periodic flush ends. The final FlushNow then writes
        // anything still pending, and its lock keeps a callback that is still running from writing
        // at the same time.
        _flushTimer.Dispose();
        FlushNow();
    }

    private sealed class ShockPassFile
    {
        public List<ShockPassGrant> Grants { get; set; } = new();
    }
}
