/*
 * Runs a chat-driven hangman game and keeps the editor list for gift-matched rage rules. Chat text
 * is parsed off the dispatcher, and each valid guess is queued to the dispatcher. There
 * ApplyHangmanGuess updates the revealed mask, the per-viewer scores and the wrong count, then
 * ends the round through OnHangmanWon or OnHangmanLost. Both of those schedule the next word after
 * a cooldown. Every state change is pushed to the overlay by WriteHangmanState, with a one-second
 * timer as a heartbeat. Rule-collection changes rebuild an array snapshot that FindMegaUltraRage
 * reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using FenroDex.Models;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // ---- Hangman round state (dispatcher thread) ----
    private bool _hmRunning;
    /// <summary>
    /// Current word; null before the first round, and the guess and end-of-round handlers refuse to
    /// act without it.
    /// </summary>
    private WordEntry? _hmWord;
    /// <summary>
    /// Normalized answer that every guess is matched against; its length sizes _hmRevealed, and
    /// StopHangman empties it.
    /// </summary>
    private string _hmAnswerNorm = string.Empty;
    /// <summary>
    /// One flag per character of _hmAnswerNorm, index-aligned with it; the masked text and the
    /// completion check both read it.
    /// </summary>
    private bool[] _hmRevealed = Array.Empty<bool>();
    /// <summary>
    /// Letters already tried on this word, right or wrong; a fresh set is made for each word, so a
    /// letter can be tried again on the next one.
    /// </summary>
    private HashSet<char> _hmGuessed = new();
    /// <summary>
    /// Wrong letters in the order they were tried, joined with spaces for the overlay.
    /// </summary>
    private readonly List<char> _hmWrongLetters = new();
    /// <summary>
    /// Wrong guesses on this word; reaching the wrong-guess limit ends the round as lost.
    /// </summary>
    private int _hmWrong;
    /// <summary>
    /// True from the moment a word is won or lost until the next word starts; it blocks further
    /// guesses and pauses the heartbeat so the overlay keeps showing the result.
    /// </summary>
    private bool _hmSolvedFlash;
    /// <summary>
    /// Wins since the last StartHangman; shown in the win status text.
    /// </summary>
    private int _hmWinsTotal;
    /// <summary>
    /// Escalating win intensity in percent, used unless the mode is "flat"; it starts at
    /// HangmanStartIntensity, rises by the step on each win and falls by the give-up penalty on
    /// each loss.
    /// </summary>
    private double _hmEscalationPct;
    /// <summary>
    /// Created once on the first start and reused by later starts and stops.
    /// </summary>
    private DispatcherTimer? _hmTimer;
    /// <summary>
    /// Incremented with Interlocked for every overlay write, so each written state carries a higher
    /// id than the one before.
    /// </summary>
    private long _hmStateId;
    /// <summary>
    /// Incremented per word and never reset; ScheduleNextHangman compares it to drop a delayed
    /// start that belongs to an earlier word.
    /// </summary>
    private int _hmRound;
    /// <summary>
    /// UTC times of shocks accepted by the queue; IsHangmanShockCapped prunes entries older than
    /// one hour before counting.
    /// </summary>
    private readonly List<DateTime> _hmShockTimes = new();
    // Letters each viewer revealed in the current word; stream and lifetime solve scores.
    private readonly Dictionary<string, int> _hmWordLetters = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _hmStreamScores = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled from the file by EnsureHangmanLeaderboardLoaded before any letters are added to it.
    /// </summary>
    private readonly Dictionary<string, int> _hmLifetimeScores = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set once the lifetime file was read or found absent; after a failed read it stays false, so
    /// SaveHangmanLeaderboard skips writing and the load is retried on the next call.
    /// </summary>
    private bool _hmLeaderboardLoaded;
    private bool _hangmanShowLifetime;

    /// <summary>
    /// Rows for the selected scope, rebuilt in place by RefreshHangmanLeaderboard.
    /// </summary>
    public ObservableCollection<WordHuntScore> HangmanLeaderboard { get; } = new();

    // ---- Mega Ultra Rage ----
    public ObservableCollection<MegaUltraRageRule> MegaUltraRages { get; } = new();
    // What FindMegaUltraRage reads off the dispatcher thread.
    private MegaUltraRageRule[] _megaUltraRageSnapshot = Array.Empty<MegaUltraRageRule>();
    private MegaUltraRageRule _selectedMegaUltraRage;
    private GiftCatalogItem _selectedAddMegaUltraRageGift;

    /// <summary>Writes a JSON state file through a temp file, keeping the previous copy as
    /// <c>.bak</c>, so a reader never sees a half-written file.</summary>
    private async Task WriteJsonWithBackupAsync(string path, string json)
    {
        // Any failure is logged and swallowed, so the caller is not told whether the write
        // happened.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temp name per call keeps two writes to the same path from sharing one temp
            // file.
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(tmp, json).ConfigureAwait(false);
            // File.Replace swaps the temp file in and moves the old file to .bak in one call, but
            // it needs an existing destination, so the first write uses Move instead; true ignores
            // metadata merge errors.
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true);
            else File.Move(tmp, path);
        }
        catch (Exception ex) { DebugLog($"[State] write of {Path.GetFileName(path)} failed: {ex.Message}"); }
    }

    // ===============================
    // Hangman 🎯
    // ===============================
    private void ApplyHangmanSettings(SettingsModel s)
    {
        // Copies each hangman setting into its bound property; CollectHangmanSettings is the exact
        // reverse, so a new setting needs a line in both methods.
        HangmanEnabled = s.HangmanEnabled;
        HangmanCommand = s.HangmanCommand;
        HangmanCategories = s.HangmanCategories;
        HangmanDifficulty = s.HangmanDifficulty;
        HangmanMaxWrong = s.HangmanMaxWrong;
        HangmanActionType = s.HangmanActionType;
        HangmanTargetDevice = s.HangmanTargetDevice;
        HangmanDurationSeconds = s.HangmanDurationSeconds;
        HangmanIntensityMode = s.HangmanIntensityMode;
        HangmanFlatIntensity = s.HangmanFlatIntensity;
        HangmanStartIntensity = s.HangmanStartIntensity;
        HangmanStepIntensity = s.HangmanStepIntensity;
        HangmanMaxIntensity = s.HangmanMaxIntensity;
        HangmanGiveUpPenalty = s.HangmanGiveUpPenalty;
        HangmanTieToDifficulty = s.HangmanTieToDifficulty;
        HangmanRoundCooldownSeconds = s.HangmanRoundCooldownSeconds;
        HangmanMaxShocksPerHour = s.HangmanMaxShocksPerHour;
        HangmanShocksEnabled = s.HangmanShocksEnabled;
        HangmanShowGuesserNames = s.HangmanShowGuesserNames;
    }

    /// <summary>
    /// Only fills _settings from the bound properties; it writes nothing to disk itself.
    /// </summary>
    private void CollectHangmanSettings()
    {
        _settings.HangmanEnabled = HangmanEnabled;
        _settings.HangmanCommand = HangmanCommand;
        _settings.HangmanCategories = HangmanCategories;
        _settings.HangmanDifficulty = HangmanDifficulty;
        _settings.HangmanMaxWrong = HangmanMaxWrong;
        _settings.HangmanActionType = HangmanActionType;
        _settings.HangmanTargetDevice = HangmanTargetDevice;
        _settings.HangmanDurationSeconds = HangmanDurationSeconds;
        _settings.HangmanIntensityMode = HangmanIntensityMode;
        _settings.HangmanFlatIntensity = HangmanFlatIntensity;
        _settings.HangmanStartIntensity = HangmanStartIntensity;
        _settings.HangmanStepIntensity = HangmanStepIntensity;
        _settings.HangmanMaxIntensity = HangmanMaxIntensity;
        _settings.HangmanGiveUpPenalty = HangmanGiveUpPenalty;
        _settings.HangmanTieToDifficulty = HangmanTieToDifficulty;
        _settings.HangmanRoundCooldownSeconds = HangmanRoundCooldownSeconds;
        _settings.HangmanMaxShocksPerHour = HangmanMaxShocksPerHour;
        _settings.HangmanShocksEnabled = HangmanShocksEnabled;
        _settings.HangmanShowGuesserNames = HangmanShowGuesserNames;
    }

    // ---- leaderboard (session + lifetime; lifetime persisted, stream is memory only) ----
    public bool HangmanShowLifetime
    {
        get => _hangmanShowLifetime;
        set
        {
            // The two derived properties are announced and the list is rebuilt only when the value
            // actually changes.
            if (SetField(ref _hangmanShowLifetime, value))
            {
                OnPropertyChanged(nameof(HangmanShowStream));
                OnPropertyChanged(nameof(HangmanLeaderboardScope));
                RefreshHangmanLeaderboard();
            }
        }
    }
    public bool HangmanShowStream => !_hangmanShowLifetime;
    public string HangmanLeaderboardScope => _hangmanShowLifetime ? "Lifetime" : "This stream";
    /// <summary>
    /// Evaluated on read; RefreshHangmanLeaderboard raises its change after each rebuild.
    /// </summary>
    public bool HangmanLeaderboardEmpty => HangmanLeaderboard.Count == 0;

    private void EnsureHangmanLeaderboardLoaded()
    {
        // The file is read at most once per session.
        if (_hmLeaderboardLoaded) return;
        try
        {
            var path = Path.Combine(GetAppDataFolder(), "hangman-leaderboard.json");
            if (File.Exists(path))
            {
                // The file maps user name to letter count; because the dictionary is
                // case-insensitive, names that differ only in case merge, and the last one read
                // wins.
                var dict = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path));
                if (dict != null)
                    foreach (var kv in dict) _hmLifetimeScores[kv.Key] = kv.Value;
            }
            // Also set when no file exists, so the first save creates the file.
            _hmLeaderboardLoaded = true;
        }
        catch (Exception ex) { DebugLog($"[Hangman] leaderboard load failed: {ex.Message}"); }
    }

    private void RecordHangmanLetters(string username, int letters)
    {
        // Blank names and zero counts are ignored, which keeps empty keys out of all three
        // tallies.
        if (string.IsNullOrWhiteSpace(username) || letters <= 0) return;
        EnsureHangmanLeaderboardLoaded();
        // The same count goes into the word, stream and lifetime tallies; for example, guessing E
        // in TEETH adds 2 to each.
        _hmWordLetters[username] = _hmWordLetters.GetValueOrDefault(username) + letters;
        _hmStreamScores[username] = _hmStreamScores.GetValueOrDefault(username) + letters;
        _hmLifetimeScores[username] = _hmLifetimeScores.GetValueOrDefault(username) + letters;
        // The lifetime file is rewritten synchronously on every scoring guess.
        SaveHangmanLeaderboard();
        // The visible list is only rebuilt while the hangman page is showing.
        if (IsHangmanPage) RefreshHangmanLeaderboard();
    }

    private void RefreshHangmanLeaderboard()
    {
        EnsureHangmanLeaderboardLoaded();
        var source = _hangmanShowLifetime ? _hmLifetimeScores : _hmStreamScores;
        // Sorts by score from high to low and breaks ties alphabetically, ignoring case; it keeps
        // 15 rows and numbers them from 1, so tied scores still get distinct ranks.
        var top = source.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                        .Take(15)
                        .Select((kv, i) => new WordHuntScore { Rank = i + 1, User = kv.Key, Solves = kv.Value })
                        .ToList();
        // Clearing and refilling the collection raises one change per row, and then the empty flag
        // is announced.
        HangmanLeaderboard.Clear();
        foreach (var row in top) HangmanLeaderboard.Add(row);
        OnPropertyChanged(nameof(HangmanLeaderboardEmpty));
    }

    private void SaveHangmanLeaderboard()
    {
        // Nothing is written until the file has been read, so an unread file is never replaced by
        // this session's counts alone.
        if (!_hmLeaderboardLoaded) return;
        try
        {
            var dir = GetAppDataFolder();
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "hangman-leaderboard.json");
            var tmp = file + ".tmp";
            // The file is written to a temp file first, then copied over the real file, then the
            // temp file is deleted.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_hmLifetimeScores));
            File.Copy(tmp, file, true);
            File.Delete(tmp);
        }
        catch (Exception ex) { DebugLog($"[Hangman] leaderboard save failed: {ex.Message}"); }
    }

    private void ResetHangmanLeaderboard()
    {
        // A lifetime reset marks the tally as loaded so the save writes an empty file even if the
        // file was never read; a stream reset touches memory only.
        if (_hangmanShowLifetime) { _hmLifetimeScores.Clear(); _hmLeaderboardLoaded = true; SaveHangmanLeaderboard(); StatusMessage = "🎯 HANGMAN — lifetime leaderboard reset."; }
        else { _hmStreamScores.Clear(); StatusMessage = "🎯 HANGMAN — this-stream leaderboard reset."; }
        RefreshHangmanLeaderboard();
    }

    // ---- game lifecycle ----
    private string TopHangmanContributor(string completer)
    {
        // With no letters recorded, the player who completed the word is credited.
        if (_hmWordLetters.Count == 0) return completer;
        // The highest letter count wins, and on a tie the completer sorts first; for example, A
        // with 3 and B with 3, where B finished the word, gives B.
        return _hmWordLetters.OrderByDescending(kv => kv.Value)
                             .ThenBy(kv => string.Equals(kv.Key, completer, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                             .First().Key;
    }

    private void StartHangman()
    {
        // All later steps need the feature gate to pass.
        if (!CanHangman) { StatusMessage = "Hangman is an Elite feature."; return; }
        RefreshWordBankStatus();
        // The bank count is refreshed before the empty check, so a bank filled since the last
        // refresh is seen.
        if (_wordBank.WordCount == 0) { StatusMessage = "Hangman: the word bank is empty."; return; }
        // The other two word games are stopped before this one starts.
        if (_wordGameRunning) StopWordGame();
        if (_ehRunning) StopEmojiHunt();
        if (!HangmanEnabled) HangmanEnabled = true;

        _hmRunning = true;
        OnPropertyChanged(nameof(HangmanRunning));
        // A new session resets the win count and the escalation to the start intensity, while
        // _hmRound keeps counting up.
        _hmWinsTotal = 0;
        _hmEscalationPct = HangmanStartIntensity;              // begin at the low end
        OnPropertyChanged(nameof(HangmanCurrentPercent));
        RefreshHangmanLeaderboard();

        if (_hmTimer == null) _hmTimer = CreateHangmanTimer();
        _hmTimer.Start();
        // The first word starts at once; later words come through ScheduleNextHangman.
        StartNextHangmanWord();
        StatusMessage = "🎯 HANGMAN started.";
    }

    private void StopHangman()
    {
        _hmRunning = false;
        OnPropertyChanged(nameof(HangmanRunning));
        // Clearing _hmRunning makes queued guesses and pending delayed starts do nothing, because
        // both check it first.
        _hmAnswerNorm = string.Empty;
        _hmTimer?.Stop();
        HangmanStatus = "Idle — press Start.";
        // The overlay receives a state with running false and no result.
        WriteHangmanState(false, false, string.Empty, 0);
        StatusMessage = "🎯 HANGMAN stopped.";
    }

    private DispatcherTimer CreateHangmanTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        t.Tick += (_, _) =>
        {
            // While a word is live, the overlay state is rewritten every second; this pauses
            // during the result flash so won or lost stays shown.
            if (_hmRunning && !_hmSolvedFlash) WriteHangmanState(false, false, string.Empty, 0); // heartbeat
        };
        return t;
    }

    private void StartNextHangmanWord()
    {
        // A null difficulty falls back to "mixed", and the value is lower-cased before picking.
        var difficulty = (HangmanDifficulty ?? "mixed").ToLowerInvariant();
        var word = _wordBank.PickWord(difficulty, ParseHangmanCategories());
        // If no word fits the filters, the whole game stops rather than waiting.
        if (word == null) { StatusMessage = "Hangman: no words available for that filter."; StopHangman(); return; }

        _hmWord = word;
        // Bumping the round makes any start already scheduled for the previous word a no-op.
        _hmRound++;
        _hmAnswerNorm = word.Normalized;
        // Per-word state is rebuilt; stream and lifetime scores carry over, and only the per-word
        // letter tallies are cleared.
        _hmRevealed = new bool[_hmAnswerNorm.Length];
        _hmGuessed = new HashSet<char>();
        _hmWrongLetters.Clear();
        _hmWordLetters.Clear();
        _hmWrong = 0;
        _hmSolvedFlash = false;
        OnPropertyChanged(nameof(HangmanCurrentPercent));
        HangmanStatus = $"Now playing: {BuildHangmanMasked(false)}  ({word.Category}, {word.Difficulty}) · win = {HangmanCurrentPercent}%";
        WriteHangmanState(false, false, string.Empty, 0);
    }

    private void SkipHangmanWord()
    {
        if (!_hmRunning) return;
        // Skipping during the result flash starts the new word immediately, and the round bump
        // cancels the scheduled start.
        _hmSolvedFlash = false;
        StartNextHangmanWord();      // no penalty for skipping
        StatusMessage = "🎯 HANGMAN — skipped to a new word (no penalty).";
    }

    private string[] ParseHangmanCategories()
    {
        // Returns null when the setting is blank or holds only commas and spaces.
        if (string.IsNullOrWhiteSpace(HangmanCategories)) return null;
        // For example, "animals, food,," becomes ["animals", "food"].
        var parts = HangmanCategories.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 ? null : parts;
    }

    // ---- guesses ----
    private void ProcessHangmanGuess(string username, string message)
    {
        // Only the parsing happens on the caller's thread; the state change is sent to the
        // dispatcher.
        if (!_hmRunning || !CanHangman) return;
        var raw = message?.Trim() ?? string.Empty;
        // Accepts only "!<command> <letter>" text; anything shorter than two characters or not
        // starting with '!' is dropped.
        if (raw.Length < 2 || raw[0] != '!') return;
        var parts = raw.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return;                                        // need a letter
        // The command word is matched against the trimmed setting, ignoring case.
        if (!string.Equals(parts[0], (HangmanCommand ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) return;
        // Only the first character of the second token counts, so "!hangman apple" guesses 'A'.
        char ch = char.ToUpperInvariant(parts[1][0]);
        // Anything outside A to Z, such as digits or accented letters, is dropped.
        if (ch < 'A' || ch > 'Z') return;

        // BeginInvoke queues the guess without waiting, and the dispatcher side re-checks every
        // condition.
        _dispatcher.BeginInvoke(() => ApplyHangmanGuess(username, ch));
    }

    private void ApplyHangmanGuess(string username, char ch)
    {
        // Re-checked because the round may have ended, or the game stopped, between queuing and
        // running.
        if (!_hmRunning || !CanHangman || _hmWord == null || _hmSolvedFlash) return;
        // A repeated letter does nothing at all and is not counted as a wrong guess.
        if (!_hmGuessed.Add(ch)) return;                                 // already guessed

        var answer = _hmAnswerNorm;
        int idx = answer.IndexOf(ch);
        if (idx >= 0)
        {
            int newly = 0; bool complete = true;
            // One pass reveals every occurrence of the letter and checks whether any position is
            // still hidden.
            for (int i = 0; i < answer.Length; i++)
            {
                if (answer[i] == ch && !_hmRevealed[i]) { _hmRevealed[i] = true; newly++; }
                if (!_hmRevealed[i]) complete = false;
            }
            // Letters are credited before the win is handled, so the completer's final letters
            // count toward the top contributor.
            RecordHangmanLetters(username, newly);
            if (complete) { OnHangmanWon(username); return; }
            HangmanStatus = $"'{ch}' is in the word — {BuildHangmanMasked(false)}";
        }
        else
        {
            _hmWrong++;
            _hmWrongLetters.Add(ch);
            // Max(1, ...) means a limit of zero or less ends the round on the first wrong guess;
            // with a limit of 6, the sixth wrong letter loses.
            if (_hmWrong >= Math.Max(1, HangmanMaxWrong)) { OnHangmanLost(); return; }
            HangmanStatus = $"'{ch}' — nope ({_hmWrong}/{HangmanMaxWrong} wrong).";
        }
        // Only guesses that do not end the round write here; the win and loss paths write their
        // own state.
        WriteHangmanState(false, false, string.Empty, 0);
    }

    private void OnHangmanWon(string username)
    {
        // The flash flag makes a second end for the same word return early.
        if (!_hmRunning || _hmWord == null || _hmSolvedFlash) return;
        _hmSolvedFlash = true;
        for (int i = 0; i < _hmRevealed.Length; i++) _hmRevealed[i] = true;
        var answer = _hmWord.Normalized;

        // Intensity is computed before the escalation step below, so this win uses the value from
        // before the step.
        int intensity = ComputeHangmanIntensity();
        var action = HangmanActionType ?? "Shock";
        var target = HangmanTargetDevice ?? "All";
        // Duration is held between 0.1 and 15 seconds.
        double duration = Math.Clamp(HangmanDurationSeconds, 0.1, 15);

        // Checked before the queue write; this call also prunes shock times older than one hour.
        bool capped = IsHangmanShockCapped();
        bool didShock = false;
        if (!capped && !DisablePiShockTriggers && HangmanShocksEnabled)
        {
            // The pending counter goes up before TryWrite and is undone if the queue refuses the
            // item; only an accepted write sets didShock and counts toward the hourly cap.
            Interlocked.Increment(ref _piShockQueuePending);
            if (!_piShockQueue.Writer.TryWrite(() => ExecutePiShockActionAsync(action, intensity, duration, target, false)))
                Interlocked.Decrement(ref _piShockQueuePending);
            else { didShock = true; _hmShockTimes.Add(DateTime.UtcNow); }

            // These two records follow the enabled branch, not didShock.
            RecordRecentShock(username, "🎯 HANGMAN", action, intensity, duration, true, false);
            RecordActionStat(action, intensity, duration);
        }

        // The announcement carries zero intensity and duration when nothing was queued, and the
        // answer as detail.
        AnnounceToTikTok(TikTokAnnounceKind.Hangman, username, action: action,
            intensity: didShock ? intensity : 0, duration: didShock ? duration : 0,
            detail: answer);

        _hmWinsTotal++;
        // Outside flat mode: new = min(max, old + step); for example, 20 with step 5 and max 30
        // goes 25, then 30, then stays at 30.
        if (!string.Equals(HangmanIntensityMode, "flat", StringComparison.OrdinalIgnoreCase))
            _hmEscalationPct = Math.Min(Math.Clamp(HangmanMaxIntensity, 1, 100), _hmEscalationPct + Math.Max(0, HangmanStepIntensity));
        OnPropertyChanged(nameof(HangmanCurrentPercent));

        var topPlayer = TopHangmanContributor(username);
        var topLetters = _hmWordLetters.GetValueOrDefault(topPlayer); // letters by the player with the most on this word
        // Hiding names changes only the display; letters still count on the leaderboards.
        var who = HangmanShowGuesserNames ? topPlayer : "chat";       // privacy toggle (letters still count regardless)
        // Three possible texts: capped, shocks off, or the queued action with its intensity and
        // duration.
        HangmanStatus = capped
            ? $"{who} won '{answer}' ({topLetters} letters) — shock skipped (hourly cap). {_hmWinsTotal} this session."
            : (!HangmanShocksEnabled || DisablePiShockTriggers)
                ? $"{who} won '{answer}' ({topLetters} letters) — no shock. {_hmWinsTotal} this session."
                : $"{who} won '{answer}' ({topLetters} letters)! {action} {intensity}% / {duration:0.#}s. {_hmWinsTotal} this session.";
        StatusMessage = "🎯 " + HangmanStatus;
        // The feed shows "won" and zeros when no shock was queued.
        AddTriggerFeedItem(topPlayer, "🎯 HANGMAN — " + answer, didShock ? action : "won", didShock ? intensity : 0, didShock ? duration : 0, false);
        // Passes an empty solver when names are hidden, and WriteHangmanState applies the same
        // rule again.
        WriteHangmanState(true, false, HangmanShowGuesserNames ? topPlayer : string.Empty, didShock ? intensity : 0);
        ScheduleNextHangman();
    }

    private void OnHangmanLost()
    {
        if (!_hmRunning || _hmWord == null || _hmSolvedFlash) return;
        _hmSolvedFlash = true;
        for (int i = 0; i < _hmRevealed.Length; i++) _hmRevealed[i] = true;
        var answer = _hmWord.Normalized;
        // Outside flat mode: clamp(old − penalty, 1, max); for example, 25 with penalty 10 gives
        // 15, and 8 with penalty 10 gives 1.
        if (!string.Equals(HangmanIntensityMode, "flat", StringComparison.OrdinalIgnoreCase))
            _hmEscalationPct = Math.Clamp(_hmEscalationPct - Math.Max(0, HangmanGiveUpPenalty), 1.0,
                                          Math.Clamp(HangmanMaxIntensity, 1, 100));
        OnPropertyChanged(nameof(HangmanCurrentPercent));
        HangmanStatus = $"💀 Hanged! The word was '{answer}'. Now back to {HangmanCurrentPercent}%.";
        StatusMessage = "🎯 " + HangmanStatus;
        AddTriggerFeedItem("chat", "🎯 HANGMAN — hanged on '" + answer + "'", "no shock", 0, 0, false);
        // lost true makes the overlay show the full word.
        WriteHangmanState(false, true, string.Empty, 0);
        ScheduleNextHangman();
    }

    private void ScheduleNextHangman()
    {
        // The cooldown plus 1800 ms for showing the result; for example, 5 seconds gives 6800 ms,
        // and a negative cooldown gives 1800 ms.
        int delayMs = Math.Max(0, HangmanRoundCooldownSeconds) * 1000 + 1800;
        // The captured round makes the delayed start a no-op if the word was skipped, the game
        // restarted, or the game stopped in the meantime.
        int round = _hmRound;
        _ = Task.Run(async () =>
        {
            await Task.Delay(delayMs);
            // Invoke blocks the pool thread until the dispatcher has run the check.
            _dispatcher.Invoke(() => { if (_hmRunning && _hmRound == round) StartNextHangmanWord(); });
        });
    }

    // ---- helpers: masking + intensity + cap ----
    private string BuildHangmanMasked(bool revealAll)
    {
        // Without a word, the masked text is empty.
        if (_hmWord == null) return string.Empty;
        var answer = _hmAnswerNorm;
        var sb = new StringBuilder(answer.Length * 2);
        for (int i = 0; i < answer.Length; i++)
        {
            if (i > 0) sb.Append(' ');
            // Hidden positions show '_', and characters are joined by spaces; for example, CAT
            // with A revealed gives "_ A _".
            sb.Append(revealAll || _hmRevealed[i] ? answer[i] : '_');
        }
        return sb.ToString();
    }

    private int ComputeHangmanIntensity()
    {
        bool flat = string.Equals(HangmanIntensityMode, "flat", StringComparison.OrdinalIgnoreCase);
        // Flat mode uses its fixed value, and every other mode uses the escalating value.
        double v = flat ? HangmanFlatIntensity : _hmEscalationPct;
        if (HangmanTieToDifficulty)
        {
            int step = Math.Max(1, HangmanStepIntensity);
            string d = _hmWord?.Difficulty ?? string.Empty;
            // Adds one step for medium and two for hard or veryhard, with a step of at least 1;
            // for example, 20 with step 5 on a hard word gives 30.
            v += d == "hard" || d == "veryhard" ? 2 * step : d == "medium" ? step : 0;
        }
        // Flat mode caps at 100, and other modes cap at the max setting held within 1 to 100; for
        // example, 30 with a max of 25 returns 25, and nothing returns below 1.
        int max = flat ? 100 : Math.Clamp(HangmanMaxIntensity, 1, 100);
        return Math.Clamp((int)Math.Round(v), 1, max);
    }

    private bool IsHangmanShockCapped()
    {
        // A limit of zero or less turns the cap off.
        if (HangmanMaxShocksPerHour <= 0) return false;
        var cutoff = DateTime.UtcNow.AddHours(-1);
        _hmShockTimes.RemoveAll(t => t < cutoff);
        // For example, a limit of 3 with three shocks in the last hour reports capped.
        return _hmShockTimes.Count >= HangmanMaxShocksPerHour;
    }

    // ---- live overlay state ----
    private void WriteHangmanState(bool won, bool lost, string solver, int intensity)
    {
        // Each write gets a higher stateId; masked reveals the whole word on won or lost, maxWrong
        // repeats the Max(1) rule, triggerWord falls back to "hangman", and updated is local clock
        // time.
        var state = new
        {
            stateId = Interlocked.Increment(ref _hmStateId),
            mode = "hangman",
            running = _hmRunning,
            category = _hmWord?.Category ?? string.Empty,
            difficulty = _hmWord?.Difficulty ?? string.Empty,
            masked = BuildHangmanMasked(won || lost),
            wrongCount = _hmWrong,
            maxWrong = Math.Max(1, HangmanMaxWrong),
            wrongLetters = string.Join(" ", _hmWrongLetters),
            triggerWord = (HangmanCommand ?? "hangman").Trim(),
            currentPercent = HangmanCurrentPercent,
            won,
            lost,
            solver = HangmanShowGuesserNames ? solver : string.Empty,
            intensity,
            updated = DateTime.Now.ToString("HH:mm:ss")
        };
        WriteHangmanOverlay(state);
    }

    // ===============================
    // MEGA ULTRA RAGE
    // ===============================

    /// <summary>The rule currently open in the editor; a newly added rule becomes the selected one.</summary>
    public MegaUltraRageRule SelectedMegaUltraRage
    {
        get => _selectedMegaUltraRage;
        set
        {
            // Nothing else happens unless the selection actually changed.
            if (!SetField(ref _selectedMegaUltraRage, value)) return;
            // The commands are null until InitializeMegaUltraRage runs, hence the null check.
            MegaUltraRageDeleteSelectedCommand?.RaiseCanExecuteChanged();
            RefreshMegaUltraRageWarnings();
        }
    }

    /// <summary>The catalogue entry chosen in the editor's "add a gift" picker — drives the MegaUltraRageAddCommand.</summary>
    public GiftCatalogItem SelectedAddMegaUltraRageGift
    {
        get => _selectedAddMegaUltraRageGift;
        set => SetField(ref _selectedAddMegaUltraRageGift, value);
    }

    /// <summary>
    /// All seven commands are assigned in InitializeMegaUltraRage, which has to run before the view
    /// binds them.
    /// </summary>
    public RelayCommand MegaUltraRageAddCommand { get; private set; }
    public RelayCommand MegaUltraRageDeleteSelectedCommand { get; private set; }
    public RelayCommand<MegaUltraRageRule> MegaUltraRageDeleteCommand { get; private set; }
    public RelayCommand<MegaUltraRageRule> MegaUltraRageTestCommand { get; private set; }
    public RelayCommand<MegaUltraRageRule> MegaUltraRageBrowseSoundCommand { get; private set; }
    public RelayCommand<MegaUltraRageRule> MegaUltraRageClearSoundCommand { get; private set; }
    public RelayCommand<MegaUltraRageRule> MegaUltraRageTestSoundCommand { get; private set; }

    private void InitializeMegaUltraRage()
    {
        MegaUltraRageAddCommand = new RelayCommand(() => AddMegaUltraRage());
        MegaUltraRageDeleteSelectedCommand = new RelayCommand(() => DeleteMegaUltraRage(SelectedMegaUltraRage),
            () => SelectedMegaUltraRage != null);
        MegaUltraRageDeleteCommand = new RelayCommand<MegaUltraRageRule>(DeleteMegaUltraRage);
        MegaUltraRageTestCommand = new RelayCommand<MegaUltraRageRule>(rule =>
        {
            if (rule == null) return;
            // A disabled rule is refused with a status message instead of being test-fired.
            if (!rule.IsEnabled)
            {
                StatusMessage = "☢ MEGA ULTRA RAGE — tick Enabled on that one before testing it.";
                return;
            }
            // A test fires the rule once, with the test flag set.
            TriggerMegaUltraRage(rule, "Test", repeatCount: 1, isTestFire: true);
        });

        MegaUltraRageBrowseSoundCommand = new RelayCommand<MegaUltraRageRule>(rule =>
        {
            if (rule == null) return;
            var path = BrowseAudioFile();
            // Only a non-null path replaces the rule's sound.
            if (path != null)
            {
                rule.SoundPath = path;
            }
        });
        MegaUltraRageClearSoundCommand = new RelayCommand<MegaUltraRageRule>(rule =>
        {
            if (rule != null) rule.SoundPath = string.Empty;
        });
        MegaUltraRageTestSoundCommand = new RelayCommand<MegaUltraRageRule>(rule =>
        {
            // Volume is passed as a function, so the value is read when the sound plays.
            if (rule != null) PlaySoundFile(rule.SoundPath, () => rule.SoundVolume);
        });

        WireMappingAutoSave(MegaUltraRages);
        // This subscription keeps the snapshot and the per-rule handlers in step with the
        // collection.
        MegaUltraRages.CollectionChanged += OnMegaUltraRagesChanged;
    }

    // Re-snapshot the rules FindMegaUltraRage reads whenever the collection changes.
    private void OnMegaUltraRagesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Handlers come off removed rules; for added rules, -= runs before += so a rule added
        // again is subscribed only once.
        if (e.OldItems != null)
            foreach (var old in e.OldItems.OfType<MegaUltraRageRule>())
                old.PropertyChanged -= OnMegaUltraRageEdited;
        if (e.NewItems != null)
            foreach (var rule in e.NewItems.OfType<MegaUltraRageRule>())
            {
                rule.PropertyChanged -= OnMegaUltraRageEdited; // never double-subscribe
                rule.PropertyChanged += OnMegaUltraRageEdited;
            }
        // A fresh array copy replaces the snapshot in one reference assignment, so readers on
        // other threads never iterate the live collection.
        _megaUltraRageSnapshot = [.. MegaUltraRages];
        RefreshMegaUltraRageWarnings();
    }

    // Recompute a rule's warning when its profile changes.
    private void OnMegaUltraRageEdited(object sender, PropertyChangedEventArgs e)
    {
        // Only a profile change recomputes that one rule's warning.
        if (e.PropertyName is nameof(MegaUltraRageRule.RageProfile)
            && sender is MegaUltraRageRule rule)
            rule.RageWarning = RageWarningFor(rule.RageProfile);
    }

    private void AddMegaUltraRage()
    {
        var rule = new MegaUltraRageRule();
        // The picker's gift, if any, fills the new rule's gift fields.
        if (SelectedAddMegaUltraRageGift != null)
        {
            rule.GiftName = SelectedAddMegaUltraRageGift.Name;
            rule.GiftId = SelectedAddMegaUltraRageGift.GiftId;
        }
        // New rules go to the top, and FindMegaUltraRage checks rules in list order.
        MegaUltraRages.Insert(0, rule);
        SelectedMegaUltraRage = rule;  // pop it open for editing — the user has to give it a gift at minimum, otherwise it never matches anything
        SelectedAddMegaUltraRageGift = null;
    }

    private void DeleteMegaUltraRage(MegaUltraRageRule rule)
    {
        if (rule == null) return;
        // The selection is cleared before removal so the editor never keeps a rule that is gone.
        if (ReferenceEquals(SelectedMegaUltraRage, rule)) SelectedMegaUltraRage = null;
        MegaUltraRages.Remove(rule);
    }

    /// <summary>The rule's profile decides which Rage Mode it pairs with, so the warning is worked out per rule.</summary>
    private string RageWarningFor(int profile)
    {
        // Profiles 2 and 3 check their own modes; any other value, including 1 or 0, checks the
        // base Rage Mode.
        bool fine = profile switch
        {
            2 => RageMode2Config.Enabled && CanRageMode2,
            3 => RageMode3Config.Enabled && CanRageMode3,
            _ => RageModeEnabled && CanRageMode,
        };
        return fine ? string.Empty : $"⚠ Rage Mode {profile} is switched off or not available on this account — only the TENS half will fire.";
    }

    private void RefreshMegaUltraRageWarnings()
    {
        // A call from another thread is queued to the dispatcher without waiting for it to run.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(RefreshMegaUltraRageWarnings);
            return;
        }
        foreach (var rule in MegaUltraRages)
            rule.RageWarning = RageWarningFor(rule.RageProfile);
    }

    /// <summary>Returns the first enabled rule with a gift set that matches the given gift, or null.</summary>
    private MegaUltraRageRule FindMegaUltraRage(int giftId, string giftName, string giftHash = null)
    {
        // Reads the snapshot, not the collection, so the first enabled match in list order wins.
        foreach (var rule in _megaUltraRageSnapshot)
        {
            if (!rule.IsEnabled) continue;
            // A rule with neither a gift id nor a gift name matches nothing.
            if (rule.GiftId <= 0 && string.IsNullOrWhiteSpace(rule.GiftName)) continue;

            if (GiftMatchesConfig(rule.GiftId, rule.GiftName, giftId, giftName, giftHash))
                return rule;
        }
        return null;
    }

    /// <summary>The TENS half of a rule, packaged as a TensPreset.</summary>
    private static TensPreset BuildMegaUltraRageTensPreset(MegaUltraRageRule rule) => new()
    {
        Id = "mega-ultra-rage",
        Name = "MEGA ULTRA RAGE",
        ProgramId = rule.TensProgramId,
        TargetIntensity = rule.TensIntensity,
        DurationSeconds = rule.TensDurationSeconds,
        CooldownSeconds = 0,
        IsEnabled = true,
    };
}
