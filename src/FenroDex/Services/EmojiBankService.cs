using System.IO;
using System.Reflection;
using System.Text.Json;
using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// Emoji Hunt puzzle bank ("emojibank.json"): loaded once on first use, shuffled without immediate
/// repeats. Edit that file in the data folder to add or rewrite puzzles (Reload() picks changes up).
/// </summary>
public sealed class EmojiBankService
{
    private readonly string _dataFolder;
    private readonly object _lock = new();
    private readonly List<EmojiPuzzle> _all = new();

    /// <summary>Recently played keys, oldest first. Persisted (see <see cref="SaveHistory"/>) so the "no immediate repeats" promise survives an app restart too.</summary>
    private readonly List<string> _played = new();
    private readonly HashSet<string> _playedSet = new(StringComparer.Ordinal);
    private bool _loaded;

    /// <summary>When a low-diversity pick would force a refill, preserve this many freshest repeats so they cannot immediately return.</summary>
    private const int RefillHoldBack = 25;

    /// <summary>Cap on persisted history.</summary>
    private const int MaxHistory = 50_000;

    public EmojiBankService(string dataFolder) => _dataFolder = dataFolder;

    /// <summary>How many puzzles are loaded (loads if needed). 0 if emojibank.json is missing/empty.</summary>
    public int Count
    {
        get { lock (_lock) { EnsureLoaded(); return _all.Count; } }
    }

    /// <summary>Distinct categories present in the bank, sorted; loads if needed.</summary>
    public IReadOnlyList<string> Categories
    {
        get { lock (_lock) { EnsureLoaded(); return _all.Select(p => p.Category).Distinct().OrderBy(c => c).ToList(); } }
    }

    /// <summary>Puzzle count per difficulty tier; loads if needed.</summary>
    public IReadOnlyDictionary<string, int> CountByTier
    {
        get { lock (_lock) { EnsureLoaded(); return EmojiPuzzle.Tiers.ToDictionary(t => t, t => _all.Count(p => p.Difficulty == t)); } }
    }

    /// <summary>How many of the bank's puzzles haven't been served yet (loads if needed).</summary>
    public int UnplayedCount
    {
        get { lock (_lock) { EnsureLoaded(); return _all.Count(p => !_playedSet.Contains(p.Key)); } }
    }

    /// <summary>
    /// Picks the next puzzle. Difficulty is matched against the row's own label ("mixed" or empty means
    /// any tier); a puzzle's category must be in <paramref name="allowedCategories"/> (empty/null means any).
    /// If that leaves nothing, the pool falls back to the category filter alone, then to the whole bank.
    /// Puzzles in <paramref name="avoidKeys"/> are skipped. When every puzzle in the pool has been played,
    /// the pool's history is cleared except for its freshest few entries.
    /// </summary>
    public EmojiPuzzle? Pick(string difficulty, IReadOnlyCollection<string>? allowedCategories, ISet<string>? avoidKeys = null)
    {
        lock (_lock)
        {
            EnsureLoaded();
            if (_all.Count == 0) return null;

            var pool = _all.Where(p =>
                    (string.IsNullOrWhiteSpace(difficulty) || difficulty.Equals("mixed", StringComparison.OrdinalIgnoreCase)
                        || p.Difficulty.Equals(difficulty, StringComparison.OrdinalIgnoreCase))
                    && (allowedCategories is null || allowedCategories.Count == 0 || allowedCategories.Contains(p.Category, StringComparer.OrdinalIgnoreCase)))
                .ToList();
            // Second fallback: the difficulty filter is dropped and only the category filter is
            // kept.
            if (pool.Count == 0) pool = _all.Where(p => allowedCategories is null || allowedCategories.Count == 0 || allowedCategories.Contains(p.Category, StringComparer.OrdinalIgnoreCase)).ToList();
            if (pool.Count == 0) pool = _all;

            var unplayed = pool.Where(p => !_playedSet.Contains(p.Key) && (avoidKeys is null || !avoidKeys.Contains(p.Key))).ToList();
            if (unplayed.Count == 0)
            {
                // Exhausted - declare a new round, but preserve the freshest repeats as a bounded
                // buffer so short pools cannot create immediate repeats.
                var poolKeys = pool.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
                // Hold back the freshest pool entries: min(25, pool size / 2). A pool of 10 keeps
                // 5, a pool of 100 keeps 25, and a pool of 1 keeps none, so its only puzzle can
                // come straight back.
                var offLimits = _played.Where(poolKeys.Contains)
                    .TakeLast(Math.Min(RefillHoldBack, Math.Max(0, pool.Count / 2)))
                    .ToHashSet(StringComparer.Ordinal);
                // Only this pool's keys are dropped. History for puzzles outside the pool survives
                // the new round.
                _played.RemoveAll(k => poolKeys.Contains(k) && !offLimits.Contains(k));
                _playedSet.Clear();
                foreach (var k in _played) _playedSet.Add(k);
                unplayed = pool.Where(p => !_playedSet.Contains(p.Key) && (avoidKeys is null || !avoidKeys.Contains(p.Key))).ToList();
                // If the hold-back plus avoidKeys still cover the whole pool, ignore both rather
                // than return null. The result can then be a recently played or avoided puzzle.
                if (unplayed.Count == 0) unplayed = pool;
            }

            // Pick a random CATEGORY first, then a random puzzle within it - so a category with a thin
            // bank (or a filtered-down allow-list) gets surfaced as often as one with hundreds of rows.
            var byCategory = unplayed.GroupBy(p => p.Category).ToList();
            // byCategory is never empty here: _all is non-empty, so pool is too, and unplayed
            // falls back to pool.
            var category = byCategory[Random.Shared.Next(byCategory.Count)].ToList();
            var puzzle = category[Random.Shared.Next(category.Count)];

            // Add fails when the pick came from the fallback above and is already recorded. This
            // keeps _played free of duplicate keys.
            if (_playedSet.Add(puzzle.Key))
            {
                _played.Add(puzzle.Key);
                // Only one key is added per pick, so trimming a single oldest entry keeps the
                // history at MaxHistory.
                if (_played.Count > MaxHistory)
                {
                    _playedSet.Remove(_played[0]);
                    _played.RemoveAt(0);
                }
            }
            SaveHistory();
            return puzzle;
        }
    }

    /// <summary>Reloads the bank from disk. Empties the list first so a re-load can't double entries; the played history is re-read from disk.</summary>
    public void Reload()
    {
        lock (_lock)
        {
            _loaded = false;
            _all.Clear();
            EnsureLoaded();
        }
    }

    /// <summary>Forget which puzzles have been played and start a fresh round.</summary>
    public void ResetHistory()
    {
        lock (_lock)
        {
            // Load before clearing. Otherwise a later first load would read the old history back
            // from disk.
            EnsureLoaded();
            _played.Clear();
            _playedSet.Clear();
            SaveHistory();
        }
    }

    private void EnsureLoaded()
    {
        // Not locked itself. Every caller already holds _lock.
        if (_loaded) return;
        // Set before parsing, so a failing bank is not re-read on every call. Only Reload clears
        // it.
        _loaded = true;
        try { ParseInto(ReadBankJson(), _all); }
        catch { try { ParseInto(ReadEmbeddedJson(), _all); } catch { /* nothing usable - empty game */ } }
        // A disk file that parses but yields no valid puzzles also falls back to the embedded
        // bank.
        if (_all.Count == 0) try { ParseInto(ReadEmbeddedJson(), _all); } catch { }
        LoadHistory();
    }

    /// <summary>The bank file in the data folder (editable), falling back to the copy embedded in the exe.</summary>
    private string ReadBankJson()
    {
        var diskPath = Path.Combine(_dataFolder, "emojibank.json");
        if (File.Exists(diskPath))
        {
            var json = File.ReadAllText(diskPath);
            if (!string.IsNullOrWhiteSpace(json)) return json;
        }
        return ReadEmbeddedJson();
    }

    /// <summary>The bank file that's embedded in the exe (same fallback used when the data-folder copy is missing or unreadable).</summary>
    private static string ReadEmbeddedJson()
    {
        var asm = Assembly.GetExecutingAssembly();
        // Manifest names carry a namespace and folder prefix, so match by suffix. The fixed name
        // only applies when nothing matches, and then the next line throws.
        var resource = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("emojibank.json", StringComparison.OrdinalIgnoreCase))
                       ?? "FenroDex.Assets.emojibank.json";
        using var stream = asm.GetManifestResourceStream(resource) ?? throw new InvalidOperationException("Embedded emojibank.json not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    internal static void ParseInto(string json, List<EmojiPuzzle> into)
    {
        into.Clear();
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        // Accepts either a bare array or an object with a "puzzles" array. Anything else leaves
        // the bank empty.
        var arr = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement
                  : doc.RootElement.TryGetProperty("puzzles", out var p) ? p
                  : default;
        if (arr.ValueKind != JsonValueKind.Array) return;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var el in arr.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            var answer = Str(el, "a");
            var emojis = List(el, "e");
            if (string.IsNullOrWhiteSpace(answer) || emojis.Count == 0) continue;
            var difficulty = Str(el, "d").ToLowerInvariant();
            if (difficulty == "veryhard") difficulty = "extreme"; // legacy tier name
            // Every stored difficulty is a known tier, so CountByTier sums to Count.
            if (!EmojiPuzzle.Tiers.Contains(difficulty)) difficulty = "medium";
            var category = Str(el, "c");
            var puzzle = new EmojiPuzzle
            {
                Answer = answer.Trim(),
                Category = string.IsNullOrWhiteSpace(category) ? "Mixed" : category.Trim(),
                Difficulty = difficulty,
                Emojis = emojis,
                Readings = List(el, "r"),
                Parts = List(el, "p"),
                Alternates = List(el, "alt"),
                Tip = Str(el, "tip"),
                Kinds = List(el, "t"),
            };
            // Rows with an empty Key are dropped. For duplicate Keys the first row wins.
            if (puzzle.Key.Length > 0 && seen.Add(puzzle.Key)) into.Add(puzzle);
        }
    }

    private static string Str(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

    private static List<string> List(JsonElement el, string name)
    {
        var list = new List<string>();
        if (el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array)
            foreach (var item in v.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                    list.Add(item.GetString()!.Trim());
        return list;
    }

    private void LoadHistory()
    {
        // Cleared before reading, so a missing or unreadable file starts an empty history.
        _played.Clear();
        _playedSet.Clear();
        try
        {
            var path = Path.Combine(_dataFolder, "emojihunt-played.json");
            if (!File.Exists(path)) return;
            var keys = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path));
            if (keys is null) return;
            // Blank and repeated keys are skipped. Keys no longer in the bank are kept but never
            // counted by UnplayedCount.
            foreach (var k in keys)
                if (!string.IsNullOrWhiteSpace(k) && _playedSet.Add(k)) _played.Add(k);
        }
        catch { /* corrupt/missing file - start fresh */ }
    }

    private void SaveHistory()
    {
        try
        {
            Directory.CreateDirectory(_dataFolder);
            var path = Path.Combine(_dataFolder, "emojihunt-played.json");
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_played));
            // The new history is written to a temp file first. A failed serialise or write then
            // leaves the previous file untouched.
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }
        catch { /* read-only folder etc. - game still works, history just isn't persisted */ }
    }
}
