/*
 * Supplies random words for a word game from a bank of categories and difficulty tiers, avoiding
 * recently used words. The bank loads lazily on first use. It comes from wordbank.json in the data
 * folder when that file is present and non-blank, otherwise from an embedded resource. PickWord
 * narrows the bank by difficulty and category and prefers a word not among the last 250 picked. It
 * records each pick in a recent-word list that is saved to disk after each new entry. PickWord,
 * Reload and both properties take one lock, and the private helpers assume it is held.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using FenroDex.Models;

namespace FenroDex.Services;

public sealed class WordBankService
{
    /// <summary>
    /// Maximum number of recent words kept; when a 251st distinct word is remembered, the oldest
    /// drops out and can be picked again.
    /// </summary>
    private const int RecentMemory = 250;
    private const string RecentFile = "wordhunt-recent.json";

    private readonly string _dataFolder;
    private bool _loaded;
    private readonly object _lock = new();
    private readonly List<WordEntry> _all = new();

    /// <summary>
    /// The queue keeps recent words oldest first for eviction, while the case-insensitive set
    /// answers membership checks; both hold the same words.
    /// </summary>
    private readonly Queue<string> _recent = new();
    private readonly HashSet<string> _recentSet = new(StringComparer.OrdinalIgnoreCase);

    public WordBankService(string dataFolder)
    {
        _dataFolder = dataFolder;
    }
    public IReadOnlyList<string> Categories
    {
        get
        {
            lock (_lock) { EnsureLoaded(); return _all.Select(w => w.Category).Distinct().OrderBy(c => c).ToList(); }
        }
    }

    public int WordCount
    {
        get { lock (_lock) { EnsureLoaded(); return _all.Count; } }
    }

    public void Reload()
    {
        lock (_lock)
        {
            // Clearing _loaded makes EnsureLoaded read the bank and the recent-word file again.
            _loaded = false;
            _all.Clear();
            EnsureLoaded();
        }
    }
    public WordEntry? PickWord(string? difficulty, IReadOnlyCollection<string>? allowedCategories)
    {
        lock (_lock)
        {
            EnsureLoaded();
            if (_all.Count == 0) return null;

            // A blank difficulty or "mixed" matches every tier; a null or empty category list
            // matches every category.
            bool IsEligible(WordEntry w) =>
                (string.IsNullOrWhiteSpace(difficulty) || difficulty!.Equals("mixed", StringComparison.OrdinalIgnoreCase)
                 || w.Difficulty.Equals(difficulty, StringComparison.OrdinalIgnoreCase))
                && (allowedCategories == null || allowedCategories.Count == 0
                    || allowedCategories.Contains(w.Category, StringComparer.OrdinalIgnoreCase));

            bool CategoryOk(WordEntry w) =>
                allowedCategories == null || allowedCategories.Count == 0
                || allowedCategories.Contains(w.Category, StringComparer.OrdinalIgnoreCase);

            var pool = _all.Where(IsEligible).ToList();

            // The pool widens step by step. For example, with difficulty "hard" and only "Animals"
            // allowed, if no hard Animals words exist it uses Animals words of any tier, and if no
            // Animals words exist at all it uses the whole bank.
            if (pool.Count == 0)
                pool = _all.Where(CategoryOk).ToList();

            if (pool.Count == 0) pool = _all;

            var groups = pool
                .GroupBy(w => w.Category)
                .ToDictionary(g => g.Key, g => g.ToList());
            // Categories are shuffled and the first one holding a fresh word wins, so each
            // category has the same chance to be tried first whatever its size.
            var order = groups.Keys.OrderBy(_ => Random.Shared.Next()).ToList();

            WordEntry? pick = null;
            foreach (var category in order)
            {
                var fresh = groups[category].Where(w => !_recentSet.Contains(w.Normalized)).ToList();
                if (fresh.Count > 0)
                {
                    pick = fresh[Random.Shared.Next(fresh.Count)];
                    break;
                }
            }

            // When every pooled word is recent, a random word is picked anyway rather than
            // returning null; order can't be empty here because the pool holds at least one word.
            if (pick == null)
            {
                var fallbackGroup = groups[order[Random.Shared.Next(order.Count)]];
                pick = fallbackGroup[Random.Shared.Next(fallbackGroup.Count)];
            }

            // Fallback picks that were already recent reach here too; RememberInternal ignores
            // them.
            RememberInternal(pick.Normalized);
            return pick;
        }
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set before reading so a failed load isn't retried on every call; only Reload
        // starts another attempt.
        _loaded = true;
        try
        {
            // Invalid JSON in the user file lands in the catch and falls back to the embedded
            // copy; a missing or blank user file reaches the embedded copy through ReadBankJson.
            ParseInto(ReadBankJson(), _all);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[WordBank] Load failed, falling back to embedded copy: {ex.Message}");
            // If the embedded copy also fails, the bank may stay empty and PickWord then returns
            // null.
            try { ParseInto(ReadEmbeddedJson(), _all); } catch { /* nothing we can do */ }
        }
        LoadRecent();
    }

    private string ReadBankJson()
    {
        var userFile = Path.Combine(_dataFolder, "wordbank.json");
        if (File.Exists(userFile))
        {
            var json = File.ReadAllText(userFile);
            if (!string.IsNullOrWhiteSpace(json)) return json;
        }
        return ReadEmbeddedJson();
    }

    private static string ReadEmbeddedJson()
    {
        var asm = Assembly.GetExecutingAssembly();
        // Takes the first resource whose name ends in wordbank.json and tries a fixed name only
        // when none matches; a missing stream throws to the caller.
        var name = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("wordbank.json", StringComparison.OrdinalIgnoreCase))
            ?? "FenroDex.Assets.wordbank.json";
        using var s = asm.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Embedded wordbank.json not found.");
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    private static void ParseInto(string json, List<WordEntry> into)
    {
        // Clearing first keeps a failed earlier attempt from leaving entries that the fallback
        // parse would duplicate.
        into.Clear();
        using var doc = JsonDocument.Parse(json);
        // The root object maps category names to objects whose keys are tier names and whose
        // values are arrays of word strings. Keys starting with an underscore, unknown tiers and
        // non-string items are skipped, and tier names are lowercased before matching.
        foreach (var cat in doc.RootElement.EnumerateObject())
        {
            if (cat.Name.StartsWith('_')) continue;
            if (cat.Value.ValueKind != JsonValueKind.Object) continue;

            var catName = cat.Name;
            foreach (var tier in cat.Value.EnumerateObject())
            {
                var tierName = tier.Name.ToLowerInvariant();
                if (!WordEntry.Tiers.Contains(tierName)) continue;
                if (tier.Value.ValueKind != JsonValueKind.Array) continue;

                foreach (var item in tier.Value.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.String) continue;
                    var word = item.GetString();
                    if (string.IsNullOrWhiteSpace(word)) continue;
                    into.Add(new WordEntry { Word = word.Trim(), Category = catName, Difficulty = tierName });
                }
            }
        }
    }
    #region Recent-word memory (persisted)

    private void RememberInternal(string normalized)
    {
        // An already remembered word keeps its place in the queue, so picking it again does not
        // extend its stay.
        if (_recentSet.Contains(normalized)) return;
        _recent.Enqueue(normalized);
        _recentSet.Add(normalized);
        while (_recent.Count > RecentMemory)
        {
            var old = _recent.Dequeue();
            _recentSet.Remove(old);
        }
        // The file is rewritten after each new word.
        SaveRecent();
    }

    private void LoadRecent()
    {
        _recent.Clear();
        _recentSet.Clear();
        try
        {
            var path = Path.Combine(_dataFolder, RecentFile);
            if (!File.Exists(path)) return;
            var words = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path));
            if (words == null) return;
            foreach (var w in words)
            {
                if (string.IsNullOrWhiteSpace(w)) continue;
                // Loaded words are uppercased and duplicates dropped; if the file holds more than
                // 250, the earliest entries are trimmed.
                var n = w.ToUpperInvariant();
                if (_recentSet.Add(n)) _recent.Enqueue(n);
            }
            while (_recent.Count > RecentMemory) _recentSet.Remove(_recent.Dequeue());
        }
        catch { /* fresh memory */ }
    }

    private void SaveRecent()
    {
        try
        {
            Directory.CreateDirectory(_dataFolder);
            var path = Path.Combine(_dataFolder, RecentFile);
            var tmp = path + ".tmp";
            // Serialized oldest first, the same order in which LoadRecent rebuilds the queue.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_recent.ToList()));
            // The target is only overwritten from a fully written temp file; failures are ignored,
            // and the next new word tries again.
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }
        catch { /* transient file lock */ }
    }
    #endregion
}
