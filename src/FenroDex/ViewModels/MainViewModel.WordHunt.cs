/*
 * Runs a chat word-guessing game and writes the overlay pages and state files that show it,
 * alongside roulette overlay output, theme switching, the startup registry entry, debounced
 * settings saves and jumpscare settings. Chat messages arrive on the receive thread, which only
 * reads the volatile running flag and the current answer string and queues every change of game
 * state onto the dispatcher. A run is started by StartWordGame, which resets the counters and
 * calls StartNextWord. A solve or give-up sets the flash flag, which blocks further guesses, hints
 * and votes until a delayed task starts the next word. Each state change is written as a JSON
 * snapshot with a rising id, and the HTML page polls that snapshot to redraw.
 */
using FenroDex.Models;
using FenroDex.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel
{
    // ===== WORD HUNT state =====
    private readonly WordBankService _wordBank = new(GetAppDataFolder());
    /// <summary>
    /// Rebuilt wholesale by RefreshWordHuntLeaderboard, so it holds at most 15 ranked rows and is
    /// never edited in place.
    /// </summary>
    public ObservableCollection<WordHuntScore> WordHuntLeaderboard { get; } = new();
    /// <summary>
    /// Volatile because ProcessWordGameGuess reads it on the chat receive thread while Start/Stop
    /// write it on the dispatcher.
    /// </summary>
    private volatile bool _wordGameRunning;
    /// <summary>
    /// Created lazily on first Start and reused by later runs; Stop only halts it.
    /// </summary>
    private DispatcherTimer? _wgTimer;
    /// <summary>
    /// Null until the first word is picked; most game methods return early while it is null.
    /// </summary>
    private WordEntry? _wgWord;
    /// <summary>
    /// Guesses are upper-cased before they are compared with this, and an empty value makes
    /// ProcessWordGameGuess drop every guess, which is how Stop shuts off guessing.
    /// </summary>
    private string _wgAnswerNorm = string.Empty;
    private string _wgCurrentDifficulty = string.Empty;
    /// <summary>
    /// One flag per character of the normalized word; true means BuildMaskedWord prints the
    /// character instead of an underscore.
    /// </summary>
    private bool[] _wgShown = Array.Empty<bool>();
    /// <summary>
    /// Wrong guesses in the current round only; reset for each new word.
    /// </summary>
    private int _wgGuesses;
    private int _wgHintsUsed;
    /// <summary>
    /// Wrong-guess count and time at the last normal hint (or round start); the hint gates measure
    /// progress from these, not from the round start.
    /// </summary>
    private int _wgHintBaseGuesses;
    private DateTime _wgHintBaseUtc;
    private DateTime _wgRoundStartUtc;
    /// <summary>
    /// True from a solve or give-up until the next word starts; guesses, hints, skip votes and
    /// timer ticks are all ignored while it is set.
    /// </summary>
    private bool _wgSolvedFlash;
    private bool _wgGaveUp;
    private bool _wgGameWon;
    private int _wgSolvedTotal;
    /// <summary>
    /// Shock percentage carried from word to word within a run: it starts at the start intensity,
    /// rises by the step on each solve and falls by the give-up penalty.
    /// </summary>
    private double _wgEscalationPct;
    /// <summary>
    /// Case-insensitive set, so one viewer voting twice, or with different casing, counts once.
    /// </summary>
    private readonly HashSet<string> _wgSkipVoters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Times of queued solve shocks, pruned to the last hour by IsWordShockCapped.
    /// </summary>
    private readonly List<DateTime> _wgShockTimes = new();
    /// <summary>
    /// Per-run solve counts, cleared on Start; the state snapshot reads the top entry from it.
    /// </summary>
    private readonly Dictionary<string, int> _wgSolveCounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bumped on every state snapshot so the overlay can tell a new frame from one it already drew.
    /// </summary>
    private long _wgStateId;
    private long _rouletteStateId;

    /// <summary>Build + sort the leaderboard from the active mode's scores (stream or lifetime).</summary>
    private void RefreshWordHuntLeaderboard() {
        // Called before choosing a source, so the lifetime scores are loaded before they are read.
        EnsureLeaderboardLoaded();
        var src = _wordHuntShowLifetime ? _wgLifetimeScores : _wgStreamScores;
        // Highest solve count first, ties alphabetical ignoring case, top 15 only; for example
        // {bo:3, Al:3, cy:5} ranks cy 1, Al 2, bo 3.
        var sorted = src.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Take(15)
            .Select((kv, i) => new WordHuntScore { Rank = i + 1, User = kv.Key, Solves = kv.Value }).ToList();
        WordHuntLeaderboard.Clear();
        foreach (var r in sorted) {
            WordHuntLeaderboard.Add(r);
        }
        // The empty flag is computed from the collection, so it has to be raised by hand after the
        // rebuild.
        OnPropertyChanged(nameof(WordHuntLeaderboardEmpty));
    }

    public bool WordHuntLeaderboardEmpty => WordHuntLeaderboard.Count == 0;

    /// <summary>Persist the lifetime board (atomic temp+move, matching roulette stats). Stream board is memory-only and never saved.</summary>
    private void SaveWordHuntLeaderboard() {
        // Failures are logged and swallowed; the leaderboard in memory stays as it was.
        try {
            var folder = GetAppDataFolder();
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "wordhunt-leaderboard.json");
            var tmp = path + ".tmp";
            // The JSON goes to the temporary file first, so a failed serialize or write throws
            // before the real file is touched.
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(_wgLifetimeScores));
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }
        catch (Exception ex) {
            DebugLog("[WordHunt] leaderboard save failed: " + ex.Message);
        }
    }

    /// <summary>Reset the board for the current period: stream board (session) or lifetime (all-time).</summary>
    private void ResetWordHuntLeaderboard() {
        // Only the lifetime board is written to disk; clearing the stream board needs no save.
        if (_wordHuntShowLifetime) {
            _wgLifetimeScores.Clear();
            SaveWordHuntLeaderboard();
            StatusMessage = "🔤 WORD HUNT — lifetime leaderboard reset.";
        }
        else {
            _wgStreamScores.Clear();
            StatusMessage = "🔤 WORD HUNT — this-stream leaderboard reset.";
        }
        RefreshWordHuntLeaderboard();
    }

    /// <summary>Start Word Hunt. One round at a time; clicking Start resets the run.</summary>
    private void StartWordGame() {
        // The word bank status is refreshed before the empty check, so the UI count is current
        // even when Start is refused.
        if (!CanWordGame) { StatusMessage = "Word Hunt is an Elite feature."; return; }
        RefreshWordBankStatus();
        if (_wordBank.WordCount == 0) { StatusMessage = "Word Hunt: the word bank is empty."; return; }
        // Word Hunt owns the playfield — kill any other running game first.
        if (_hmRunning) { StopHangman(); }
        if (_ehRunning) { StopEmojiHunt(); }
        if (!WordGameEnabled) { WordGameEnabled = true; }

        // The running flag is set before StartNextWord, because that method may call StopWordGame
        // when no word matches and its state write reports the active flag.
        _wordGameRunning = true;
        OnPropertyChanged(nameof(WordGameRunning));
        // The solve total is reset so ComputeWordDifficulty begins again at the first stage.
        _wgSolvedTotal = 0;
        _wgGameWon = false;
        _wgSolveCounts.Clear();
        // Each run's escalation restarts at the configured start intensity.
        _wgEscalationPct = WordGameStartIntensity;
        _wgTimer ??= CreateWordGameTimer();
        _wgTimer!.Start();
        StartNextWord();
        StatusMessage = "🔤 WORD HUNT started.";
    }

    /// <summary>Stop the run; clear the overlay (state file only — closing the window would reload the browser source and replay the intro).</summary>
    private void StopWordGame() {
        // With active and solved both false, the overlay hides its box unless runComplete is set,
        // so after a won run the final score stays on screen.
        _wordGameRunning = false;
        OnPropertyChanged(nameof(WordGameRunning));
        // An empty answer makes ProcessWordGameGuess ignore any guess already in flight.
        _wgAnswerNorm = string.Empty;
        _wgTimer?.Stop();
        // After a won run, the run-complete text set in OnWordSolved is kept instead of being
        // replaced with Idle.
        if (!_wgGameWon) {
            WordGameStatus = "Idle — press Start.";
        }
        WriteWordGameState(false, string.Empty, 0);
        StatusMessage = _wgGameWon ? "🏆 WORD HUNT — run complete." : "🔤 WORD HUNT stopped.";
    }

    private DispatcherTimer CreateWordGameTimer() {
        // Ticks run on the UI dispatcher, so the handler may read and write game fields directly.
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        t.Tick += (_, _) => {
            // Countdown-only updates during a round; word changes are immediate.
            if (!_wordGameRunning || _wgSolvedFlash) { return; }
            WriteWordGameState(false, string.Empty, 0);
        };
        return t;
    }

    private void ReloadWordBank() {
        // Reload does not change the word already in play; only later picks use the new bank.
        _wordBank.Reload();
        RefreshWordBankStatus();
        StatusMessage = "🔤 Word bank reloaded — " + WordBankStatus + ".";
    }

    private void RefreshWordBankStatus() {
        // Example output: "120 words · 6 categories".
        WordBankStatus = $"{_wordBank.WordCount} words · {_wordBank.Categories.Count} categories";
    }

    private void SkipWord() {
        // A host skip gives no shock and leaves the escalation alone; it also works in the middle
        // of a flash.
        if (!_wordGameRunning) { return; }
        _wgSolvedFlash = false;
        StartNextWord();
        StatusMessage = "🔤 WORD HUNT — skipped to a new word.";
    }

    private void StartNextWord() {
        // Difficulty comes from the solve count before this word, so the stage changes only after
        // a solve, not after a give-up or skip.
        var difficulty = ComputeWordDifficulty();
        var cats = ParseWordCategories();
        var word = _wordBank.PickWord(difficulty, cats);
        // No matching word ends the run instead of leaving the game with no answer.
        if (word is null) {
            StatusMessage = "Word Hunt: no words available for that filter.";
            StopWordGame();
            return;
        }

        _wgWord = word;
        _wgCurrentDifficulty = word.Difficulty;
        var norm = word.Normalized;
        // A fresh mask sized to the normalized word, all hidden, before any seed letters are
        // shown.
        _wgShown = new bool[norm.Length];
        _wgGuesses = 0;
        _wgHintsUsed = 0;
        _wgSolvedFlash = false;
        _wgGaveUp = false;
        _wgSkipVoters.Clear();
        // Both hint gates start counting from the start of this round.
        _wgRoundStartUtc = DateTime.UtcNow;
        _wgHintBaseGuesses = 0;
        _wgHintBaseUtc = _wgRoundStartUtc;
        // Seed revealed letters (letters + hyphens). Clamp so the word is never fully revealed already.
        var seed = Math.Clamp(WordGameSeedLetters, 0, Math.Max(0, norm.Length - 1));
        // Ordering the positions by random keys and taking the first few gives that many distinct
        // random positions.
        var indices = Enumerable.Range(0, norm.Length).OrderBy(_ => Random.Shared.Next()).Take(seed);
        foreach (var i in indices) { _wgShown[i] = true; }
        // The answer is set after the mask is ready, so a chat guess that sees the new answer
        // finds the round fully set up.
        _wgAnswerNorm = norm;

        // Shows the base level the next solve would use; the difficulty bump from
        // ComputeWordIntensity is not included.
        var nextPct = string.Equals(WordGameIntensityMode, "flat", StringComparison.OrdinalIgnoreCase) ? WordGameFlatIntensity : (int)Math.Round(_wgEscalationPct);
        WordGameStatus = $"Now playing: {BuildMaskedWord()}  ({word.Category}, {word.Difficulty}) · {_wgSolvedTotal}/{WordGameRunLength()} solved · next solve = {nextPct}%";
        WriteWordGameState(false, string.Empty, 0);
    }

    private string[]? ParseWordCategories() {
        // Null means no category filter; for example " animals, ,food " gives ["animals","food"],
        // and a value of only commas also gives null.
        if (string.IsNullOrWhiteSpace(WordGameCategories)) { return null; }
        var parts = WordGameCategories.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 ? null : parts;
    }

    /// <summary>Bucket = the current ramp stage by SOLVES so far (Easy → Medium → Hard → Very Hard); fixed tier when progression is off.</summary>
    private string ComputeWordDifficulty() {
        // With progression off, the configured tier is used in lower case, and null falls back to
        // easy.
        if (!WordGameProgressiveDifficulty) {
            return (WordGameStartDifficulty ?? "easy").ToLowerInvariant();
        }

        // Stage limits are cumulative: with Easy 3, Medium 2, Hard 2, solves 0–2 pick easy, 3–4
        // medium, 5–6 hard and 7 onward veryhard; the Very Hard count only affects run length.
        var s = _wgSolvedTotal;
        var easyEnd = Math.Max(0, WordGameEasyCount);
        var medEnd = easyEnd + Math.Max(0, WordGameMediumCount);
        var hardEnd = medEnd + Math.Max(0, WordGameHardCount);
        if (s < easyEnd) { return "easy"; }
        if (s < medEnd) { return "medium"; }
        if (s < hardEnd) { return "hard"; }
        return "veryhard";
    }

    /// <summary>Total words in a run (Easy + Medium + Hard + Very Hard); 0 = unlimited (progression repeats the last stage).</summary>
    private int WordGameRunLength() {
        // Negative counts add nothing; for example 3+2+2+1 gives a run of 8 words.
        return Math.Max(0, WordGameEasyCount) + Math.Max(0, WordGameMediumCount) + Math.Max(0, WordGameHardCount) + Math.Max(0, WordGameVeryHardCount);
    }

    /// <summary>Escalation base (persistent across rounds) + a bump for harder words, clamped to 1–max intensity (1–100 in flat mode).</summary>
    private int ComputeWordIntensity() {
        var flat = string.Equals(WordGameIntensityMode, "flat", StringComparison.OrdinalIgnoreCase);
        // Flat mode uses the fixed intensity and ignores escalation.
        var intensity = flat ? WordGameFlatIntensity : _wgEscalationPct;
        // The bump matches exact lower-case strings: "hard" adds two steps, "medium" one, and any
        // other value, veryhard included, adds none.
        if (WordGameTieToDifficulty) {
            var step = Math.Max(1, WordGameStepIntensity);
            intensity += _wgCurrentDifficulty == "hard" ? step * 2 : (_wgCurrentDifficulty == "medium" ? step : 0);
        }
        var max = flat ? 100 : Math.Clamp(WordGameMaxIntensity, 1, 100);
        // Example: escalation 42.4, step 5, a hard word gives 52.4, which rounds to 52 and is cut
        // to 50 if the maximum is 50; the floor is always 1.
        return Math.Clamp((int)Math.Round(intensity), 1, max);
    }

    /// <summary>True when the current round may reveal a hint: a round is active, below the per-word cap, and (if custom gates are on) at least one threshold reached.</summary>
    private bool HintAvailable() {
        // Checked in order: no hint during a flash or with no word, none past the cap, and never
        // one that would leave no hidden character.
        if (_wgWord is null || _wgSolvedFlash) { return false; }
        if (_wgHintsUsed >= Math.Max(0, WordGameMaxHints)) { return false; }
        if (_wgShown.Count(s => !s) <= 1) { return false; }   // never reveal the final letter (or an already-full word)
        if (WordGameGuessesPerHint <= 0 && WordGameSecondsPerHint <= 0) { return true; }   // perpetual: !hint allowed any time, chat pays the shock
        // Gates count from the last normal hint; for example with 4 guesses per hint, base 3 and 7
        // guesses now, 7−3=4 opens the gate.
        var byGuesses = WordGameGuessesPerHint > 0 && (_wgGuesses - _wgHintBaseGuesses) >= WordGameGuessesPerHint;
        // Either gate is enough; a gate set to 0 or less is off.
        var bySeconds = WordGameSecondsPerHint > 0 && (DateTime.UtcNow - _wgHintBaseUtc).TotalSeconds >= WordGameSecondsPerHint;
        return byGuesses || bySeconds;
    }

    /// <summary>Chat-command entry point (TikTok receive thread). Guesses and stray !hint chatter are ignored until a round is active.</summary>
    private void ProcessWordGameGuess(string username, string message) {
        // Runs on the chat receive thread: it reads only the volatile flag and the answer string,
        // and queues every change of state onto the dispatcher.
        if (!_wordGameRunning || !CanWordGame) { return; }
        var text = message?.Trim() ?? string.Empty;
        if (text.Length == 0) { return; }
        if (text.StartsWith('!')) {
            // The first word after the leading '!'s is the command, so "!!hint please" gives
            // "hint".
            var cmd = text.TrimStart('!').Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (string.Equals(cmd, "hint", StringComparison.OrdinalIgnoreCase)) {
                _dispatcher.BeginInvoke(() => TryRevealHint(username));
            }
            else if (string.Equals(cmd, "skipword", StringComparison.OrdinalIgnoreCase)) {
                _dispatcher.BeginInvoke(() => RegisterSkipVote(username));
            }
            return;   // other !-commands never count as guesses
        }
        // The answer is read once, so both comparisons use the same word even if a new round
        // starts on the dispatcher meanwhile.
        var ans = _wgAnswerNorm;
        if (ans.Length == 0) { return; }
        var up = text.ToUpperInvariant();
        // Either the whole message or any single space-separated word must equal the answer; "is
        // it TIGER" solves TIGER, "tigers" does not.
        var solved = up == ans || up.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(tok => tok == ans);
        if (solved) {
            // Two correct guesses that race both get queued; the flash guard in OnWordSolved lets
            // only the first one count.
            _dispatcher.BeginInvoke(() => OnWordSolved(username));
        }
        else {
            _dispatcher.BeginInvoke(() => RegisterWordGuess());
        }
    }

    /// <summary>Count a wrong guess — feeds the guesses-per-hint gate.</summary>
    private void RegisterWordGuess() {
        // Guesses during the flash are not counted, so they do not count toward the next word's
        // hint gate.
        if (!_wordGameRunning || _wgSolvedFlash) { return; }
        _wgGuesses++;
    }

    /// <summary>Reveal one random hidden letter if the hint tier allows it (or <paramref name="force"/> — a chat %-gift, which may go past the per-word cap). Safety: never the last hidden letter.</summary>
    private void TryRevealHint(string who, bool force = false, bool bypassMax = false) {
        // force skips only the availability gates and still respects the hint cap; bypassMax skips
        // both the cap and the gates.
        if (!_wordGameRunning || _wgWord is null || _wgSolvedFlash) { return; }
        if (!bypassMax && _wgHintsUsed >= Math.Max(0, WordGameMaxHints)) {
            StatusMessage = "🔤 WORD HUNT — no hints left for this word.";
            return;
        }
        if (!force && !bypassMax && !HintAvailable()) { return; }
        // Indexes that are still hidden; one is chosen at random and shown, and the last hidden
        // one is always kept back.
        var hidden = Enumerable.Range(0, _wgShown.Length).Where(i => !_wgShown[i]).ToList();
        if (hidden.Count <= 1) { return; }   // the final letter stays hidden — nobody hands out the answer
        _wgShown[hidden[Random.Shared.Next(hidden.Count)]] = true;
        _wgHintsUsed++;
        // Only a normal hint restarts the gates; a gift leaves the baseline where it was, so
        // progress toward the next earned hint is kept.
        if (!bypassMax) {   // a gift isn't a penalty: the guess-gate baseline stands
            _wgHintBaseGuesses = _wgGuesses;   // restart the optional guesses/time gates
            _wgHintBaseUtc = DateTime.UtcNow;
        }
        WordGameStatus = bypassMax
            ? "🎁 " + who + " gifted a bonus hint: " + BuildMaskedWord()
            : $"Hint revealed ({_wgHintsUsed}/{WordGameMaxHints}): {BuildMaskedWord()}";
        WriteWordGameState(false, string.Empty, 0);
    }

    /// <summary>Registers a distinct voter; at the threshold the word is given up (min 1 = any single voter).</summary>
    private void RegisterSkipVote(string username) {
        if (!_wordGameRunning || _wgWord is null || _wgSolvedFlash) { return; }
        // Adding the same name again does nothing, so repeat votes don't move the count.
        _wgSkipVoters.Add(username);
        // A setting below 1 is treated as 1, so a single vote gives up the word.
        var need = Math.Max(1, WordGameSkipVotes);
        if (_wgSkipVoters.Count >= need) {
            GiveUpWord($"chat vote ({_wgSkipVoters.Count})");
            return;
        }
        // Example: 3 votes needed and 1 cast gives "!skipword 1/3 — need 2 more to give up."
        WordGameStatus = $"!skipword {_wgSkipVoters.Count}/{need} — need {need - _wgSkipVoters.Count} more to give up.";
        WriteWordGameState(false, string.Empty, 0);
    }

    /// <summary>Chat gave up on this word: reveal it, step the escalation DOWN (floor 1), take the ordinary cooldown, next word. No shock fires.</summary>
    private void GiveUpWord(string reason) {
        if (!_wordGameRunning || _wgWord is null || _wgSolvedFlash) { return; }
        // The flash is set first so solves, hints or votes already queued behind this call return
        // at their guards.
        _wgSolvedFlash = true;
        _wgGaveUp = true;
        var revealed = _wgWord.Normalized;   // captured BEFORE the next word overwrites _wgWord
        // Escalation steps down on give-up, floored at 1%.
        if (!string.Equals(WordGameIntensityMode, "flat", StringComparison.OrdinalIgnoreCase)) {
            // Example: escalation 30 with penalty 10 becomes 20; at 5 it stops at the floor of 1;
            // the maximum clamp also applies.
            _wgEscalationPct = Math.Clamp(_wgEscalationPct - Math.Max(0, WordGameGiveUpPenalty), 1, Math.Clamp(WordGameMaxIntensity, 1, 100));
        }
        for (var i = 0; i < _wgShown.Length; i++) { _wgShown[i] = true; }   // the solved flash reveals it
        WordGameStatus = $"Gave up ({reason}) — the word was '{revealed}'. Escalation now {(int)Math.Round(_wgEscalationPct)}%.";
        StatusMessage = "🔤 " + WordGameStatus;
        AddTriggerFeedItem("chat", "🔤 WORD HUNT — gave up '" + revealed + "'", "no shock", 0, 0, false);
        WriteWordGameState(false, string.Empty, 0);

        // Cooldown seconds plus 1.5 s for the reveal flash; for example 5 s gives 6500 ms.
        var delayMs = Math.Max(0, WordGameRoundCooldownSeconds) * 1000 + 1500;
        // The wait runs off the UI thread and then returns to the dispatcher; the running check
        // stops a run that was stopped during the wait from starting a new word.
        Task.Run(async () => {
            await Task.Delay(delayMs);
            await _dispatcher.InvokeAsync(() => { if (_wordGameRunning) { StartNextWord(); } });
        });
    }

    /// <summary>Correct guess: flash the full word, fire the escalated shock through the normal gates (hourly cap / trigger switch / shocks toggle), then cooldown + next word.</summary>
    private void OnWordSolved(string username) {
        if (!_wordGameRunning || _wgWord is null || _wgSolvedFlash) { return; }
        _wgSolvedFlash = true;
        // The answer is read into a local because the next word may replace it before later code
        // or delayed work uses it.
        var answer = _wgWord.Normalized;   // captured BEFORE the next word overwrites _wgWord

        // Intensity is taken before the escalation step below, so this solve pays the current
        // level and the step applies to the next word.
        var intensity = ComputeWordIntensity();
        var action = WordGameActionType ?? "Shock";
        var target = WordGameTargetDevice ?? "All";
        // Duration is held between 0.1 and 15 seconds.
        var duration = Math.Clamp(WordGameDurationSeconds, 0.1, 15);
        // The cap check also prunes shock times older than an hour.
        var capped = IsWordShockCapped();
        var fired = false;
        if (!capped && !DisablePiShockTriggers && WordGameShocksEnabled) {
            // The pending counter goes up before the write and back down if the queue refuses it,
            // so it only counts items the queue accepted.
            Interlocked.Increment(ref _piShockQueuePending);
            // The queued item starts the action and returns a finished task at once, so the queue
            // does not wait for the device call.
            if (_piShockQueue.Writer.TryWrite(() => { LaunchPiShockAction(username, action, intensity, duration, target); return Task.CompletedTask; })) {
                fired = true;
                // Only shocks the queue accepted count toward the hourly cap.
                _wgShockTimes.Add(DateTime.UtcNow);
            }
            else {
                Interlocked.Decrement(ref _piShockQueuePending);
            }

            // Recorded whenever the three gates pass, whether or not the queue accepted the item.
            RecordRecentShock(username, "🔤 WORD HUNT", action, intensity, duration, true, false);
            RecordActionStat(action, intensity, duration);
        }

        // Public chat announcement (fires even with shocks disabled — the word was still solved).
        AnnounceToTikTok(FenroDex.Models.TikTokAnnounceKind.WordHunt, username, gift: null,
            action: action, intensity: fired ? intensity : 0, duration: fired ? duration : 0, detail: answer);

        // The total rises before the run-end check, so the solve that reaches the run length ends
        // the run.
        _wgSolvedTotal++;
        RecordWordHuntSolve(username);
        // Escalate for the NEXT word.
        if (!string.Equals(WordGameIntensityMode, "flat", StringComparison.OrdinalIgnoreCase)) {
            // Example: 40 plus a step of 10 with a maximum of 45 gives 45.
            _wgEscalationPct = Math.Min(Math.Clamp(WordGameMaxIntensity, 1, 100), _wgEscalationPct + Math.Max(0, WordGameStepIntensity));
        }
        for (var i = 0; i < _wgShown.Length; i++) { _wgShown[i] = true; }   // the solved flash reveals the full word
        // The cap message is checked first, then disabled triggers, then the normal result.
        WordGameStatus = capped ? $"{username} solved '{answer}' — shock skipped (hourly cap). Solved {_wgSolvedTotal} this session."
            : DisablePiShockTriggers ? $"{username} solved '{answer}' — triggers disabled. Solved {_wgSolvedTotal} this session."
            : $"{username} solved '{answer}'! {action} {intensity}% / {duration:0.#}s. Solved {_wgSolvedTotal} this session.";
        StatusMessage = "🔤 " + WordGameStatus;
        AddTriggerFeedItem(username, "🔤 WORD HUNT — " + answer, fired ? action : "solved", fired ? intensity : 0, fired ? duration : 0, false);

        // Run complete: show the final score, then stop the run for a fresh Start.
        var runLength = WordGameRunLength();
        // Runs end only when the option is on and the run length is above zero; for example with
        // length 10 the tenth solve ends the run.
        if (WordGameEndAfterRun && runLength > 0 && _wgSolvedTotal >= runLength) {
            _wgGameWon = true;
            // MAXED OUT means this solve's intensity reached the clamped maximum.
            var blewTheRoof = intensity >= Math.Clamp(WordGameMaxIntensity, 1, 100);
            WordGameStatus = blewTheRoof
                ? $"🏆 MAXED OUT — chat took you to {intensity}% over {_wgSolvedTotal} words! Press Start for a new run."
                : $"🏁 RUN COMPLETE — chat's score: {intensity}% over {_wgSolvedTotal} words. Press Start for a new run.";
            StatusMessage = "🔤 " + WordGameStatus;
            WriteWordGameState(solved: true, solver: username, intensity: intensity);
            // After 2.6 s StopWordGame runs; because the run is marked won, it keeps the final
            // status and the overlay keeps the run-complete frame.
            Task.Run(async () => {
                await Task.Delay(2600);   // give the win screen a moment before the intro screen is due again
                await _dispatcher.InvokeAsync(() => { if (_wordGameRunning) { StopWordGame(); } });
            });
            return;
        }
        // The overlay gets the intensity only if a shock was really queued; otherwise it shows 0.
        WriteWordGameState(solved: true, solver: username, intensity: fired ? intensity : 0);
        // Example: a 0 s cooldown still waits 1800 ms so the solve flash can play before the next
        // word.
        var delayMs = Math.Max(0, WordGameRoundCooldownSeconds) * 1000 + 1800;   // shock overlay plays out, then the cooldown (set to 0 = back-to-back words; the shock still waits for the flash)
        Task.Run(async () => {
            await Task.Delay(delayMs);
            await _dispatcher.InvokeAsync(() => { if (_wordGameRunning) { StartNextWord(); } });
        });
    }

    /// <summary>True when the per-hour shock cap is reached. The word still gets revealed; only the shock is skipped. Cap 0 = disabled.</summary>
    private bool IsWordShockCapped() {
        // A limit of zero or less switches the cap off.
        if (WordGameMaxShocksPerHour <= 0) { return false; }
        var cutoff = DateTime.UtcNow.AddHours(-1);
        // Example: limit 3, shocks 70, 20 and 5 minutes ago; the first is dropped, 2 remain, so no
        // cap.
        _wgShockTimes.RemoveAll(t => t < cutoff);
        return _wgShockTimes.Count >= WordGameMaxShocksPerHour;
    }

    /// <summary>
    /// Example: "CAT" with flags [true,false,true] gives "C _ T".
    /// </summary>
    private string BuildMaskedWord() {
        if (_wgWord is null) { return string.Empty; }
        var parts = new System.Text.StringBuilder();
        var norm = _wgWord.Normalized;
        for (var i = 0; i < norm.Length; i++) {
            // The length check treats positions beyond the flag array as hidden.
            parts.Append(_wgShown.Length > i && _wgShown[i] ? norm[i] : '_');
            if (i < norm.Length - 1) { parts.Append(' '); }
        }
        return parts.ToString();
    }

    /// <summary>Static overlay HTML written to AppData/overlay/wordhunt.html before OBS loads it.</summary>
    private void WriteWordGameHtml() {
        // Failures are logged only; a missing page shows up as a missing overlay in the streaming
        // software.
        try {
            var folder = GetOverlayFolder();
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "wordhunt.html"), BuildWordGameHtml());
        }
        catch (Exception ex) {
            DebugLog("[WordHunt] overlay html write failed: " + ex.Message);
        }
    }

    private string BuildWordGameHtml() {
        // The page polls the state file over the local overlay server every 500 ms.
        return WordGameHtmlTemplate
            .Replace("__STATE_URL__", $"http://127.0.0.1:{OverlayServerPort}/wordhunt-state.json")
            .Replace("__POLL_MS__", "500");
    }

    /// <summary>Atomic state-file write; the overlay polls it every ~500 ms. Called on Start/Stop, every countdown tick and on each solve.</summary>
    private void WriteWordGameState(bool solved, string solver, int intensity) {
        // Top solver of this run by solve count
        var top = _wgSolveCounts.Count == 0 ? default
            : _wgSolveCounts.OrderByDescending(kv => kv.Value).First();
        // The snapshot is built on the calling thread so it copies the current field values;
        // hintAvailable is forced off on solved frames, and giveUpReady needs no hints left, no
        // votes yet, the hint cap used up and at least 5 wrong guesses.
        var state = new {
            id = Interlocked.Increment(ref _wgStateId),
            game = "wordhunt",
            active = _wordGameRunning,
            category = _wgWord?.Category ?? string.Empty,
            difficulty = _wgCurrentDifficulty,
            masked = BuildMaskedWord(),
            letterCount = _wgWord?.Normalized.Length ?? 0,
            guesses = _wgGuesses,
            hintsUsed = _wgHintsUsed,
            maxHints = WordGameMaxHints,
            hintAvailable = !solved && HintAvailable(),                       // visual prompt gate (chat can use !hint only while true)
            giveUpReady = !solved && !HintAvailable() && _wgSkipVoters.Count == 0 && _wgHintsUsed >= Math.Max(0, WordGameMaxHints) && _wgGuesses >= 5,   // no hint left to curb → chat may vote !skipword
            skipVotes = _wgSkipVoters.Count,
            skipVotesNeeded = Math.Max(1, WordGameSkipVotes),
            solved = solved,
            gaveUp = _wgGaveUp,
            runComplete = _wgGameWon,
            runWon = _wgGameWon && intensity >= Math.Clamp(WordGameMaxIntensity, 1, 100),
            solver = WordGameShowGuesserNames ? solver : string.Empty,
            intensity = intensity,
            solvedCount = _wgSolvedTotal,
            runLength = WordGameRunLength(),
            nextIntensity = (int)Math.Round(_wgEscalationPct),               // the % awarded on the next solve
            topPlayer = WordGameShowGuesserNames ? (top.Key ?? string.Empty) : string.Empty,
            topSolves = top.Value,
            timestamp = DateTime.Now.ToString("HH:mm:ss")
        };
        // Serialization and the file write run on the thread pool; the rising id lets the page
        // tell frames apart.
        Task.Run(() => WriteWordGameStateFile(state));
    }

    /// <summary>Writes the Word Hunt state the overlay polls (wordhunt-state.json), atomically.</summary>
    private void WriteWordGameStateFile(object state) {
        // A failed write is only logged; the overlay keeps showing the previous frame.
        try {
            var folder = GetOverlayFolder();
            Directory.CreateDirectory(folder);
            WriteOverlayStateAtomic(Path.Combine(folder, "wordhunt-state.json"), System.Text.Json.JsonSerializer.Serialize(state));
        }
        catch (Exception ex) {
            DebugLog("[WordHunt] overlay state write failed: " + ex.Message);
        }
    }

    /// <summary>Word Hunt overlay page: polls the state file and shows the masked word, hints and the solve/give-up flash.</summary>
    private const string WordGameHtmlTemplate = """
        <!doctype html><html><head><meta charset="utf-8"><style>
          html,body{margin:0;background:transparent;font-family:Segoe UI,Arial,sans-serif;color:#fff}
          #box{display:none;margin:20px;padding:18px 24px;border-radius:16px;background:rgba(10,14,30,.85);text-align:center}
          #word{font-size:48px;letter-spacing:8px;font-weight:800;white-space:pre-wrap}
          #emo{font-size:56px}#emo img{height:56px;margin:0 4px}
          #meta,#foot,#info{font-size:18px;opacity:.85;margin-top:6px}
          #flash{font-size:26px;font-weight:700;color:#facc15;margin-top:8px}
        </style></head><body><div id="box"><div id="meta"></div><div id="emo"></div><div id="word"></div><div id="info"></div><div id="flash"></div><div id="foot"></div></div>
        <script>
          var last = -1, box = document.getElementById('box');
          function t(id, v){ document.getElementById(id).textContent = v; }
          function head(s, n, of){ return (s.category || '') + (s.difficulty ? ' · ' + s.difficulty : '') + ' · ' + n + (of ? '/' + of : '') + ' solved'; }
          function emojis(s){
            var el = document.getElementById('emo'); el.textContent = '';
            (s.emojis || []).forEach(function(e){
              if (!s.twemojiBase){ el.append(e + ' '); return; }
              var cp = Array.from(e).map(function(c){ return c.codePointAt(0).toString(16); });
              if (cp.indexOf('200d') < 0) cp = cp.filter(function(c){ return c !== 'fe0f'; });
              var i = document.createElement('img'); i.src = s.twemojiBase + cp.join('-') + '.svg'; i.alt = e; el.append(i);
            });
          }
          async function poll(){
            try{
              var s = await (await fetch('__STATE_URL__?t=' + Date.now(), {cache:'no-store'})).json(), id = (s.mode || s.game) + (s.id ?? s.stateId);
              if (id !== last){
                last = id;
                box.style.display = s.active || s.running || s.solved || s.runComplete || s.won || s.lost ? 'block' : 'none';
                emojis(s); t('info', '');
                if (s.mode === 'hangman'){
                  t('meta', (s.category || '') + (s.difficulty ? ' · ' + s.difficulty : '') + ' · Type !' + s.triggerWord + ' and a letter');
                  t('word', s.masked || '');
                  t('info', s.wrongLetters ? '❌ ' + s.wrongLetters : '');
                  t('flash', s.won ? '✅ ' + (s.solver || 'Chat') + ' got it!' + (s.intensity ? ' ⚡ ' + s.intensity + '%' : '') : s.lost ? '💀 Hanged!' : '');
                  t('foot', 'Wrong: ' + s.wrongCount + '/' + s.maxWrong + ' · Win: ' + s.currentPercent + '%');
                } else if (s.game === 'emoji'){
                  var pairs = s.answerBreakdown && s.answerBreakdown.length ? s.answerBreakdown.map(function(b){ return b.emoji + ' = ' + b.answer; })
                    : (s.readings || []).map(function(r, i){ return s.emojis[i] + ' = ' + r; });
                  t('meta', head(s, s.solvedTotal, s.runLength));
                  t('word', s.shapeVisible ? (s.shape || []).map(function(r){ return r.map(function(c){ return c.k === 'blank' ? '_' : c.g; }).join(' '); }).join('   ') : '');
                  t('info', [s.tip ? '💡 ' + s.tip : '', s.lockedParts && s.lockedParts.length ? 'Found: ' + s.lockedParts.join(', ') : ''].concat(pairs).filter(function(x){ return x; }).join(' · '));
                  t('flash', s.won ? '🏁 Run complete' + (s.wonMax ? ' at max' : '') + ' — ' + s.intensity + '%' : s.solved ? '✅ ' + (s.solver || 'Chat') + ' solved it: ' + s.answer + (s.intensity ? ' ⚡ ' + s.intensity + '%' : '') : s.gaveUp ? '🏳 Given up — ' + s.answer : s.flash || (s.canHint ? 'Type !hint for a hint' : s.stuck ? 'Stuck? !skipword (' + s.skipVotes + '/' + s.skipNeeded + ')' : ''));
                  t('foot', 'Next solve: ' + s.nextPct + '%' + (s.topGuesser ? ' · Top: ' + s.topGuesser + ' (' + s.topGuesserSolves + ')' : ''));
                } else {
                  t('meta', head(s, s.solvedCount, s.runLength));
                  t('word', s.masked || '');
                  t('flash', s.runComplete ? '🏁 Run complete — ' + s.intensity + '%' : s.solved ? '✅ ' + (s.solver || 'Chat') + ' solved it!' + (s.intensity ? ' ⚡ ' + s.intensity + '%' : '') : s.gaveUp ? '🏳 Given up' : s.hintAvailable ? 'Type !hint for a letter' : s.giveUpReady ? 'Stuck? !skipword (' + s.skipVotes + '/' + s.skipVotesNeeded + ')' : '');
                  t('foot', 'Next solve: ' + s.nextIntensity + '%' + (s.topPlayer ? ' · Top: ' + s.topPlayer + ' (' + s.topSolves + ')' : ''));
                }
              }
            }catch(e){}
            setTimeout(poll, __POLL_MS__);
          }
          poll();
        </script></body></html>
        """;

    /// <summary>Static roulette HTML → AppData/overlay/roulette.html before OBS loads it.</summary>
    private void WriteRouletteHtml() {
        // Failures are logged only.
        try {
            var folder = GetOverlayFolder();
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "roulette.html"), BuildRouletteHtml());
        }
        catch (Exception ex) {
            DebugLog("[Roulette] overlay html write failed: " + ex.Message);
        }
    }

    /// <summary>Roulette spin state → overlay/roulette-state.json; the page is re-written alongside it.</summary>
    private void WriteRouletteState(string user, bool hit, int landed, int chambers, int bullets, int[] loaded) {
        // Both files are written on the thread pool, so the caller never waits on disk.
        _ = Task.Run(() => {
            try {
                var folder = GetOverlayFolder();
                Directory.CreateDirectory(folder);
                // The page is rewritten on each spin as well as at setup.
                File.WriteAllText(Path.Combine(folder, "roulette.html"), BuildRouletteHtml());   // re-write each spin (harmless, picks up layout tweaks)
                // ts is Unix milliseconds: on its first load the page plays a spin only if that
                // spin is less than the reveal time old, so reloading the page does not replay an
                // old result.
                var state = new {
                    id = Interlocked.Increment(ref _rouletteStateId),
                    tpl = 5,
                    hit = hit,
                    landed = landed,
                    chambers = chambers,
                    bullets = bullets,
                    loaded = loaded,
                    user = user,
                    outcome = hit ? "bang" : "click",
                    timestamp = DateTime.Now.ToString("HH:mm:ss"),
                    ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                // The page shows a spin once per new id.
                File.WriteAllText(Path.Combine(folder, "roulette-state.json"), System.Text.Json.JsonSerializer.Serialize(state));
            }
            catch (Exception ex) {
                DebugLog("[Roulette] overlay write failed: " + ex.Message);
            }
        });
    }

    /// <summary>How long the roulette overlay spins before it shows the outcome.</summary>
    private const int RouletteRevealMs = 2100;

    /// <summary>Roulette overlay page: a cylinder of chambers that spins, then lands on a BANG or a click.</summary>
    private const string RouletteHtmlTemplate = """
        <!doctype html><html><head><meta charset="utf-8"><style>
          html,body{margin:0;background:transparent;font-family:Segoe UI,Arial,sans-serif;color:#fff}
          #box{display:none;margin:20px;padding:18px;border-radius:16px;background:rgba(10,14,30,.85);text-align:center;width:340px}
          #cyl{display:flex;flex-wrap:wrap;justify-content:center;gap:8px;margin:12px 0;transition:transform __SPIN_S__s ease-out}
          .c{width:34px;height:34px;border-radius:50%;background:#334155;border:2px solid #64748b}
          .c.l{background:#b45309}.c.on{border-color:#facc15;box-shadow:0 0 12px #facc15}
          #out{font-size:34px;font-weight:800;min-height:42px}
        </style></head><body data-tpl="__TPL__"><div id="box"><div id="user"></div><div id="cyl"></div><div id="out"></div></div>
        <script>
          var last = -1, box = document.getElementById('box'), hide;
          async function poll(){
            try{
              var s = await (await fetch('__STATE_URL__?t=' + Date.now(), {cache:'no-store'})).json();
              if (s.id !== last){
                var first = last === -1; last = s.id;
                if (!first || Date.now() - (s.ts || 0) < __REVEAL_MS__) show(s);
              }
            }catch(e){}
            setTimeout(poll, __POLL_MS__);
          }
          function show(s){
            clearTimeout(hide);
            var cyl = document.getElementById('cyl'), out = document.getElementById('out');
            document.getElementById('user').textContent = '🎲 ' + s.user + ' pulls the trigger…';
            cyl.innerHTML = ''; out.textContent = '';
            for (var i = 0; i < s.chambers; i++){
              var d = document.createElement('div');
              d.className = 'c' + (s.loaded.indexOf(i) >= 0 ? ' l' : '');
              cyl.appendChild(d);
            }
            box.style.display = 'block';
            cyl.style.transform = 'rotate(0deg)';
            requestAnimationFrame(function(){ cyl.style.transform = 'rotate(720deg)'; });
            setTimeout(function(){
              cyl.children[s.landed] && cyl.children[s.landed].classList.add('on');
              out.textContent = s.hit ? '💥 BANG!' : '😮‍💨 click';
              hide = setTimeout(function(){ box.style.display = 'none'; }, 5000);
            }, __REVEAL_MS__);
          }
          poll();
        </script></body></html>
        """;

    /// <summary>Roulette overlay page from the template: state URL, template size, spin time, reveal delay (<see cref="RouletteRevealMs"/>) and poll interval.</summary>
    private string BuildRouletteHtml() {
        // The 2.1 s spin matches the 2100 ms reveal delay, so the outcome appears just as the
        // rotation ends; polling every 150 ms starts each spin soon after it is written.
        return RouletteHtmlTemplate
            .Replace("__STATE_URL__", $"http://127.0.0.1:{OverlayServerPort}/roulette-state.json")
            .Replace("__TPL__", "5")
            .Replace("__SPIN_S__", "2.1")
            .Replace("__REVEAL_MS__", RouletteRevealMs.ToString())
            .Replace("__POLL_MS__", "150");
    }

    private void ApplyTheme(string theme) {
        // Invoke is blocking, so the caller waits until the palette is swapped on the UI thread.
        _dispatcher.Invoke(() => {
            var app = Application.Current;
            if (app is null) {
                return;
            }

            // An unknown or null theme name falls back to Dark.
            var safe = Array.Find(KnownThemes, t => string.Equals(t, theme, StringComparison.OrdinalIgnoreCase)) ?? "Dark";
            var dicts = app.Resources.MergedDictionaries;
            // The palette is expected at merged-dictionary index 0; with no dictionaries nothing
            // is replaced.
            if (dicts.Count <= 0) {
                DebugLog($"[Theme] Expected a palette at merged dictionary 0 but found {dicts.Count} dictionaries; skipping.");
                return;
            }

            var source = new Uri($"Theme/Palette.{safe}.xaml", UriKind.Relative);
            // Applying the same palette again does nothing, so no resources are reloaded.
            if (string.Equals(dicts[0].Source?.OriginalString, source.OriginalString, StringComparison.OrdinalIgnoreCase)) {
                return;
            }

            // Replacing index 0 updates every DynamicResource that uses the palette.
            dicts[0] = new ResourceDictionary { Source = source };
            DebugLog("[Theme] Applied " + safe + " palette");
        });
    }

    /// <summary>Register or remove this exe from the Windows user Run key (HKCU, no admin needed).</summary>
    private void ApplyLaunchOnStartup(bool enable) {
        try {
            const string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            // Opened writable under the current user, so no elevation is needed.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(runKey, true);
            if (key is null) {
                DebugLog("[Startup] Could not open Run registry key");
                return;
            }

            if (enable) {
                // Quote the path so Windows launches do not split it at spaces
                var exe = Environment.ProcessPath ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(exe)) {
                    key.SetValue("FenroDex", $"\"{exe}\"");
                    DebugLog("[Startup] Registered launch on startup: " + exe);
                }
            }
            else {
                // The false argument means a missing value does not throw.
                key.DeleteValue("FenroDex", false);
                DebugLog("[Startup] Removed launch on startup");
            }
        }
        catch (Exception ex) {
            // Registry errors are logged and swallowed.
            DebugLog("[Startup] Registry error: " + ex.Message);
        }
    }

    /// <summary>Update a backing field and notify, but only when the value actually changed.</summary>
    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) {
        // Returns false when the value is equal, so the setters below skip saves and other side
        // effects when nothing changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private DispatcherTimer? _saveSettingsTimer;

    /// <summary>Saves the settings once edits pause for a moment, so a burst of changes writes the file once.</summary>
    private void SaveSettingsDebounced() {
        // The timer belongs to the UI dispatcher, so calls from other threads are sent there
        // first.
        if (!_dispatcher.CheckAccess()) {
            _dispatcher.BeginInvoke(new Action(SaveSettingsDebounced));
            return;
        }
        if (_saveSettingsTimer is null) {
            _saveSettingsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            // The tick stops the timer so it fires once, collects the settings on the UI thread
            // and saves on the thread pool.
            _saveSettingsTimer.Tick += (_, _) => {
                _saveSettingsTimer.Stop();
                CollectSettings();
                _ = Task.Run(SaveSettingsInternalAsync);
            };
        }
        // Each call restarts the 800 ms wait; edits at 0, 300 and 600 ms give one save at about
        // 1400 ms.
        _saveSettingsTimer.Stop();
        _saveSettingsTimer.Start();
    }

    /// <summary>Runs a game's PiShock action without waiting on it; a failure lands in the log.</summary>
    private void LaunchPiShockAction(string username, string action, int intensity, double duration, string target) {
        // The continuation runs only on failure and logs the base exception's message.
        _ = ExecutePiShockActionAsync(action, intensity, duration, target).ContinueWith(
            t => DebugLog($"[PiShock] {action} for {username} failed: {t.Exception?.GetBaseException().Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private void DebugLog(string message) {
        _debugLog.Log(message);
    }

    // ===== JUMPSCARES =====
    private bool _jumpscareEnabled;
    private string _jumpscareFolderPath = string.Empty;
    private int _jumpscareMaxSeconds = 30;
    private bool _enableJumpscareBannerOverlay;
    private bool _enableJumpscareClipOverlay;
    private JumpscareMappingRule? _selectedJumpscareMapping;
    private string _jumpscareStatus = string.Empty;
    private bool _jumpscareLikesEnabled;
    private int _jumpscareLikesPerTrigger = 20000;
    private string _jumpscareLikesClipFileName = string.Empty;
    /// <summary>
    /// Enabling warms up jumpscares and disabling closes the window, each only on a real change.
    /// </summary>
    public bool JumpscareEnabled { get => _jumpscareEnabled; set { if (SetField(ref _jumpscareEnabled, value)) { if (value) { WarmUpJumpscares(); } else { CloseJumpscareWindow(); } SaveSettingsDebounced(); } } }
    /// <summary>
    /// Null becomes empty, and the effective folder and clip list are refreshed before saving.
    /// </summary>
    public string JumpscareFolderPath { get => _jumpscareFolderPath; set { if (SetField(ref _jumpscareFolderPath, value ?? string.Empty)) { OnPropertyChanged(nameof(JumpscareFolderEffectivePath)); RefreshJumpscareClips(); SaveSettingsDebounced(); } } }
    public string JumpscareFolderEffectivePath => GetJumpscaresFolder();
    /// <summary>
    /// The value is clamped before comparing, so setting 200 stores 120 and setting 120 again does
    /// nothing.
    /// </summary>
    public int JumpscareMaxSeconds { get => _jumpscareMaxSeconds; set { if (SetField(ref _jumpscareMaxSeconds, Math.Clamp(value, 1, 120))) { SaveSettingsDebounced(); } } }
    /// <summary>
    /// The overlay server is updated so it picks up the new setting.
    /// </summary>
    public bool EnableJumpscareBannerOverlay { get => _enableJumpscareBannerOverlay; set { if (SetField(ref _enableJumpscareBannerOverlay, value)) { UpdateOverlayServer(); SaveSettingsDebounced(); } } }
    public bool EnableJumpscareClipOverlay { get => _enableJumpscareClipOverlay; set { if (SetField(ref _enableJumpscareClipOverlay, value)) { UpdateOverlayServer(); SaveSettingsDebounced(); } } }
    /// <summary>
    /// Selection is not saved; it only refreshes whether Delete can run.
    /// </summary>
    public JumpscareMappingRule? SelectedJumpscareMapping { get => _selectedJumpscareMapping; set { if (SetField(ref _selectedJumpscareMapping, value)) { DeleteJumpscareMappingCommand.RaiseCanExecuteChanged(); } } }
    public string JumpscareStatus { get => _jumpscareStatus; private set => SetField(ref _jumpscareStatus, value); }

    // ===== RECEIVED LIKES TAB =====
    public bool JumpscareLikesEnabled { get => _jumpscareLikesEnabled; set { if (SetField(ref _jumpscareLikesEnabled, value)) { SaveSettingsDebounced(); } } }
    /// <summary>
    /// Values below 1 are stored as 1.
    /// </summary>
    public int JumpscareLikesPerTrigger { get => _jumpscareLikesPerTrigger; set { if (SetField(ref _jumpscareLikesPerTrigger, Math.Max(1, value))) { SaveSettingsDebounced(); } } }
    public string JumpscareLikesClipFileName { get => _jumpscareLikesClipFileName; set { if (SetField(ref _jumpscareLikesClipFileName, value ?? string.Empty)) { SaveSettingsDebounced(); } } }
}
