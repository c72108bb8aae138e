/*
 * Runs the Emoji Hunt chat game, in which viewers guess the answer behind a row of emojis, and
 * manages the set of extra prize wheels. Chat messages arrive through ProcessEmojiHuntGuess and
 * are passed to the dispatcher, where guesses, hints and skip votes change the current
 * EmojiHuntRound and the per-round fields. A solve or give-up sets _ehSolvedFlash, which blocks
 * further input until ScheduleNextEmojiPuzzle builds the next round after a delay. Every change
 * ends in WriteEmojiHuntState, which sends one snapshot of the round to the overlay. Extra wheels
 * are wired by HookExtraWheel, and lookups by id or gift walk _extraWheelSnapshot, which is
 * rebuilt on every collection change.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FenroDex.Models;
using FenroDex.Services;
using System.Net.WebSockets;
using System.Threading.Channels;
using Microsoft.Win32;
using OverlayServer = FenroDex.Services.OverlayServer;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Interop;
using WpfApp = System.Windows.Application;
using Button = System.Windows.Controls.Button;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    // ---------------------------------------------------------------- state

    private bool _ehRunning;
    /// <summary>
    /// Ticks once a second while a run is active, created on first Start and reused by later runs.
    /// </summary>
    private DispatcherTimer? _ehTimer;
    /// <summary>
    /// The live round, which keeps its solved or given-up state until the next round replaces it.
    /// Scheduled callbacks compare against this reference to tell whether their round is still
    /// current.
    /// </summary>
    private EmojiHuntRound? _ehRound;
    /// <summary>
    /// Wrong guesses on the current puzzle; a correct guess is not counted. Hint pacing and the
    /// overlay's stuck flag read it.
    /// </summary>
    private int _ehGuesses;
    /// <summary>
    /// True from a solve or give-up until the next round starts; guesses, hints, votes and timer
    /// writes all stop while it is set.
    /// </summary>
    private bool _ehSolvedFlash;
    private bool _ehGaveUp;
    private bool _ehGameWon;
    /// <summary>
    /// A short message shown on the overlay until _ehFlashUntilUtc passes, and hidden once the
    /// answer is shown.
    /// </summary>
    private string _ehFlash = string.Empty;
    private DateTime _ehFlashUntilUtc;
    /// <summary>
    /// Guess count and time of the last paced hint (or of round start), which EmojiHintAvailable
    /// measures from.
    /// </summary>
    private int _ehHintBaseGuesses;
    private DateTime _ehHintBaseUtc;
    /// <summary>
    /// Solves in this run; drives the difficulty tier and the end-of-run check.
    /// </summary>
    private int _ehSolvedTotal;
    /// <summary>
    /// The escalating percentage as a double, kept between steps and penalties and only rounded
    /// when read.
    /// </summary>
    private double _ehEscalationPct;
    /// <summary>
    /// Case-insensitive, so one viewer adds one vote however they write their name.
    /// </summary>
    private readonly HashSet<string> _ehSkipVoters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Times of queued shocks, pruned to the last hour by IsEmojiShockCapped.
    /// </summary>
    private readonly List<DateTime> _ehShockTimes = new();
    /// <summary>
    /// Per-viewer solve counts, read to name the top guesser in the overlay state.
    /// </summary>
    private readonly Dictionary<string, int> _ehSolveCounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A version counter shared by the emoji state and the idle state writes, always raised with
    /// Interlocked so each write gets a new, higher id.
    /// </summary>
    private long _ehStateId;

    /// <summary>The latest chat guesses, newest first.</summary>
    public ObservableCollection<EmojiHuntGuess> EmojiHuntRecentGuesses { get; } = new();

    /// <summary>The % the next solve is worth.</summary>
    public int EmojiHuntCurrentPercent => string.Equals(EmojiHuntIntensityMode, "flat", StringComparison.OrdinalIgnoreCase)
        ? EmojiHuntFlatIntensity
        : (int)Math.Round(_ehEscalationPct);

    /// <summary>The puzzle's emojis on the Emoji Hunt page.</summary>
    public string EmojiHuntCardEmojis => _ehRound is null ? string.Empty : string.Join(" ", _ehRound.Puzzle.Emojis);

    /// <summary>The answer's shape, found parts filled in.</summary>
    public string EmojiHuntCardShape => _ehRound is null ? string.Empty : _ehRound.ShapeText();

    /// <summary>Guesses and hints so far on this puzzle.</summary>
    public string EmojiHuntCardProgress => _ehRound is null
        ? string.Empty
        : $"{_ehGuesses} guess(es) · {_ehRound.HintsUsed}/{Math.Max(0, EmojiHuntMaxHints)} hint(s)" + (EmojiHintAvailable() ? " · !hint is open" : string.Empty);

    /// <summary>
    /// Raises change notices for every card property that is worked out from _ehRound and the
    /// counters, since none of them have backing fields of their own.
    /// </summary>
    private void RefreshEmojiCard()
    {
        OnPropertyChanged(nameof(EmojiHuntCardEmojis));
        OnPropertyChanged(nameof(EmojiHuntCardShape));
        OnPropertyChanged(nameof(EmojiHuntCardProgress));
        OnPropertyChanged(nameof(EmojiHuntCurrentPercent));
    }

    /// <summary>
    /// Upper-cases only the first character, so "easy" becomes "Easy"; null or empty gives an empty
    /// string.
    /// </summary>
    private static string Cap(string? text) =>
        string.IsNullOrEmpty(text) ? string.Empty : char.ToUpperInvariant(text[0]) + text[1..];

    // ---------------------------------------------------------------- settings

    public enum EmojiHuntGameModeId { Puzzle }

    /// <summary>
    /// Puzzle is the only defined mode, so ScheduleNextEmojiPuzzle takes its puzzle branch.
    /// </summary>
    private EmojiHuntGameModeId _emojiHuntGameMode = EmojiHuntGameModeId.Puzzle;
    public EmojiHuntGameModeId EmojiHuntGameMode
    {
        get => _emojiHuntGameMode;
        set => SetField(ref _emojiHuntGameMode, value);
    }

    private bool _emojiHuntAutoAdvance;
    /// <summary>A finished word round moves on within the looping set instead of ending the game.</summary>
    public bool EmojiHuntAutoAdvance
    {
        get => _emojiHuntAutoAdvance;
        set => SetField(ref _emojiHuntAutoAdvance, value);
    }

    /// <summary>
    /// A comma-separated category filter; blank means no filter, as ParseEmojiCategories turns it
    /// into null.
    /// </summary>
    private string _emojiHuntCategories = string.Empty;
    public string EmojiHuntCategories { get => _emojiHuntCategories; set => SetField(ref _emojiHuntCategories, value ?? string.Empty); }

    /// <summary>
    /// When on, the tier comes from the solve count and the four tier counts; when off,
    /// EmojiHuntStartDifficulty alone picks the tier.
    /// </summary>
    private bool _emojiHuntProgressiveDifficulty = true;
    public bool EmojiHuntProgressiveDifficulty { get => _emojiHuntProgressiveDifficulty; set => SetField(ref _emojiHuntProgressiveDifficulty, value); }

    private string _emojiHuntStartDifficulty = "easy";
    /// <summary>
    /// Stored lower-cased, with blank values falling back to "easy", so the tier string matches the
    /// lower-case names ComputeEmojiDifficulty returns.
    /// </summary>
    public string EmojiHuntStartDifficulty
    {
        get => _emojiHuntStartDifficulty;
        set => SetField(ref _emojiHuntStartDifficulty, string.IsNullOrWhiteSpace(value) ? "easy" : value.ToLowerInvariant());
    }

    /// <summary>
    /// Each tier count is clamped to 0..1000; a count of 0 skips that tier, so an easy count of 0
    /// starts the run on medium.
    /// </summary>
    private int _emojiHuntEasyCount = 10;
    public int EmojiHuntEasyCount { get => _emojiHuntEasyCount; set => SetField(ref _emojiHuntEasyCount, Math.Clamp(value, 0, 1000)); }

    private int _emojiHuntMediumCount = 15;
    public int EmojiHuntMediumCount { get => _emojiHuntMediumCount; set => SetField(ref _emojiHuntMediumCount, Math.Clamp(value, 0, 1000)); }

    private int _emojiHuntHardCount = 15;
    public int EmojiHuntHardCount { get => _emojiHuntHardCount; set => SetField(ref _emojiHuntHardCount, Math.Clamp(value, 0, 1000)); }

    private int _emojiHuntExtremeCount = 10;
    public int EmojiHuntExtremeCount { get => _emojiHuntExtremeCount; set => SetField(ref _emojiHuntExtremeCount, Math.Clamp(value, 0, 1000)); }

    /// <summary>
    /// When on, the run ends once the solve total reaches the sum of the four tier counts.
    /// </summary>
    private bool _emojiHuntEndAfterRun = true;
    public bool EmojiHuntEndAfterRun { get => _emojiHuntEndAfterRun; set => SetField(ref _emojiHuntEndAfterRun, value); }

    /// <summary>
    /// Shape display is chosen per puzzle: easy-side puzzles use this flag, hard-tier puzzles use
    /// EmojiHuntShapeHard.
    /// </summary>
    private bool _emojiHuntShapeEasy = true;
    public bool EmojiHuntShapeEasy { get => _emojiHuntShapeEasy; set => SetField(ref _emojiHuntShapeEasy, value); }

    private bool _emojiHuntShapeHard;
    public bool EmojiHuntShapeHard { get => _emojiHuntShapeHard; set => SetField(ref _emojiHuntShapeHard, value); }

    private bool _emojiHuntPartLockIn = true;
    public bool EmojiHuntPartLockIn { get => _emojiHuntPartLockIn; set => SetField(ref _emojiHuntPartLockIn, value); }

    private bool _emojiHuntUseTwemoji = true;
    public bool EmojiHuntUseTwemoji { get => _emojiHuntUseTwemoji; set => SetField(ref _emojiHuntUseTwemoji, value); }

    private string _emojiHuntActionType = "Shock";
    public string EmojiHuntActionType { get => _emojiHuntActionType; set => SetField(ref _emojiHuntActionType, value ?? "Shock"); }

    private string _emojiHuntTargetDevice = "All";
    public string EmojiHuntTargetDevice { get => _emojiHuntTargetDevice; set => SetField(ref _emojiHuntTargetDevice, value ?? "All"); }

    private double _emojiHuntDurationSeconds = 3.0;
    public double EmojiHuntDurationSeconds
    {
        get => _emojiHuntDurationSeconds;
        // Clamped to 0.1..15 seconds; OnEmojiSolved clamps the same range again before queuing a
        // shock.
        set => SetField(ref _emojiHuntDurationSeconds, Math.Clamp(value, 0.1, 15));
    }

    // "flat" = one constant intensity; "escalating" = rising intensity.
    private string _emojiHuntIntensityMode = "escalating";
    public string EmojiHuntIntensityMode
    {
        get => _emojiHuntIntensityMode;
        set
        {
            // The current percent switches between the flat value and the escalation value with
            // this mode, so it is re-announced only when the mode actually changed.
            if (SetField(ref _emojiHuntIntensityMode, string.IsNullOrWhiteSpace(value) ? "escalating" : value))
                OnPropertyChanged(nameof(EmojiHuntCurrentPercent));
        }
    }

    /// <summary>
    /// Flat intensity is kept at 1..100, while the start, step and penalty values allow 0.
    /// </summary>
    private int _emojiHuntFlatIntensity = 50;
    public int EmojiHuntFlatIntensity { get => _emojiHuntFlatIntensity; set => SetField(ref _emojiHuntFlatIntensity, Math.Clamp(value, 1, 100)); }

    private int _emojiHuntStartIntensity = 2;
    /// <summary>
    /// Starting escalation is 0..100; ComputeEmojiIntensity still raises a shock below 1 up to 1.
    /// </summary>
    public int EmojiHuntStartIntensity { get => _emojiHuntStartIntensity; set => SetField(ref _emojiHuntStartIntensity, Math.Clamp(value, 0, 100)); }

    private int _emojiHuntStepIntensity = 2;
    public int EmojiHuntStepIntensity { get => _emojiHuntStepIntensity; set => SetField(ref _emojiHuntStepIntensity, Math.Clamp(value, 0, 100)); }

    private int _emojiHuntMaxIntensity = 100;
    /// <summary>
    /// The escalation ceiling, 1..100; solves stop raising the percentage here and give-ups cannot
    /// push it past it.
    /// </summary>
    public int EmojiHuntMaxIntensity { get => _emojiHuntMaxIntensity; set => SetField(ref _emojiHuntMaxIntensity, Math.Clamp(value, 1, 100)); }

    private int _emojiHuntGiveUpPenalty = 10;
    public int EmojiHuntGiveUpPenalty { get => _emojiHuntGiveUpPenalty; set => SetField(ref _emojiHuntGiveUpPenalty, Math.Clamp(value, 0, 100)); }

    /// <summary>
    /// When on, medium, hard and extreme puzzles add one, two or three steps to the shock on top of
    /// the base intensity.
    /// </summary>
    private bool _emojiHuntTieToDifficulty;
    public bool EmojiHuntTieToDifficulty { get => _emojiHuntTieToDifficulty; set => SetField(ref _emojiHuntTieToDifficulty, value); }

    /// <summary>
    /// Hint pacing: a hint opens after this many wrong guesses or this many seconds since the last
    /// paced hint; 0 turns that condition off, and both at 0 leave hints open at all times.
    /// </summary>
    private int _emojiHuntGuessesPerHint = 6;
    public int EmojiHuntGuessesPerHint { get => _emojiHuntGuessesPerHint; set => SetField(ref _emojiHuntGuessesPerHint, Math.Clamp(value, 0, 1000)); }

    private int _emojiHuntSecondsPerHint = 60;
    public int EmojiHuntSecondsPerHint { get => _emojiHuntSecondsPerHint; set => SetField(ref _emojiHuntSecondsPerHint, Math.Clamp(value, 0, 3600)); }

    private int _emojiHuntMaxHints = 3;
    public int EmojiHuntMaxHints { get => _emojiHuntMaxHints; set => SetField(ref _emojiHuntMaxHints, Math.Clamp(value, 0, 100)); }

    /// <summary>
    /// At least one vote is always needed to give up by chat.
    /// </summary>
    private int _emojiHuntSkipVotes = 3;
    public int EmojiHuntSkipVotes { get => _emojiHuntSkipVotes; set => SetField(ref _emojiHuntSkipVotes, Math.Clamp(value, 1, 100)); }

    private int _emojiHuntRoundCooldownSeconds = 5;
    public int EmojiHuntRoundCooldownSeconds { get => _emojiHuntRoundCooldownSeconds; set => SetField(ref _emojiHuntRoundCooldownSeconds, Math.Clamp(value, 0, 3600)); }

    private bool _emojiHuntShocksEnabled = true;
    /// <summary>Games run shock-free when off.</summary>
    public bool EmojiHuntShocksEnabled { get => _emojiHuntShocksEnabled; set => SetField(ref _emojiHuntShocksEnabled, value); }

    private bool _emojiHuntShowGuesserNames = true;
    public bool EmojiHuntShowGuesserNames { get => _emojiHuntShowGuesserNames; set => SetField(ref _emojiHuntShowGuesserNames, value); }

    /// <summary>
    /// Shock cap per rolling hour; 0 means no cap.
    /// </summary>
    private int _emojiHuntMaxShocksPerHour;
    public int EmojiHuntMaxShocksPerHour { get => _emojiHuntMaxShocksPerHour; set => SetField(ref _emojiHuntMaxShocksPerHour, Math.Clamp(value, 0, 1000)); }

    /// <summary>
    /// The tick rewrites the overlay state every second so the time-based hint opening and the
    /// five-second flash expiry show up without a chat message. It stays quiet during a solved or
    /// given-up round so the result view is not overwritten.
    /// </summary>
    private DispatcherTimer CreateEmojiHuntTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        t.Tick += (_, _) =>
        {
            if (!_ehRunning || _ehSolvedFlash) return;
            WriteEmojiHuntState(false, string.Empty, 0);
            OnPropertyChanged(nameof(EmojiHuntCardProgress));
        };
        return t;
    }

    // ---------------------------------------------------------------- game flow

    /// <summary>Start Emoji Hunt. One puzzle at a time; clicking Start resets the run.</summary>
    private void StartEmojiHunt()
    {
        // Later steps assume the feature is allowed and the bank has puzzles; either failure
        // leaves the run stopped and says why.
        if (!CanEmojiHunt) { StatusMessage = "Emoji Hunt is an Elite feature."; return; }
        RefreshEmojiBankStatus();
        if (EmojiBank.Count == 0) { StatusMessage = "Emoji Hunt: the emoji bank is empty."; return; }
        // Emoji Hunt owns the playfield — stop any other running game first.
        if (_wordGameRunning) StopWordGame();
        // Other word games are stopped first so only one game drives the shared overlay state.
        if (_hmRunning) StopHangman();
        if (!EmojiHuntEnabled) EmojiHuntEnabled = true;

        // Run counters are reset before the first puzzle is picked, because the tier depends on
        // _ehSolvedTotal and the status line shows the percent taken from _ehEscalationPct.
        _ehRunning = true;
        OnPropertyChanged(nameof(EmojiHuntRunning));
        _ehSolvedTotal = 0;
        _ehGameWon = false;
        _ehSolveCounts.Clear();
        _ehEscalationPct = EmojiHuntStartIntensity;
        RefreshEmojiHuntLeaderboard();
        // The timer is created once and reused, so repeated Start presses never stack tick
        // handlers.
        _ehTimer ??= CreateEmojiHuntTimer();
        _ehTimer.Start();
        StartNextEmojiPuzzle();
        StatusMessage = "🧩 EMOJI HUNT started.";
    }

    /// <summary>Stop the run and leave the overlay on an idle state.</summary>
    private void StopEmojiHunt()
    {
        // _ehRound is not cleared, so the card and the overlay keep showing the last puzzle.
        _ehRunning = false;
        OnPropertyChanged(nameof(EmojiHuntRunning));
        _ehTimer?.Stop();
        // After a won run the winning status text is kept instead of being replaced with the idle
        // text.
        if (!_ehGameWon) EmojiHuntStatus = "Idle — press Start.";
        WriteEmojiHuntState(false, string.Empty, 0);
        RefreshEmojiCard();
        StatusMessage = _ehGameWon ? "🏆 EMOJI HUNT — run complete." : "🧩 EMOJI HUNT stopped.";
    }

    /// <summary>
    /// A streamer skip changes neither the solve total nor the escalation.
    /// </summary>
    private void SkipEmojiPuzzle()
    {
        if (!_ehRunning) return;
        // Clearing the flag lets the new round take input at once; any delayed callback from the
        // old round then finds a different _ehRound and does nothing.
        _ehSolvedFlash = false;
        StartNextEmojiPuzzle();
        StatusMessage = "🧩 EMOJI HUNT — skipped to a new puzzle.";
    }

    /// <summary>
    /// Picks the next puzzle (filtered by the current progressive difficulty tier and any
    /// category filter) and builds a fresh round for it.
    /// </summary>
    private void StartNextEmojiPuzzle()
    {
        // Tier and category filter are read fresh for every puzzle, so setting changes take effect
        // on the next round.
        var tier = ComputeEmojiDifficulty();
        var cats = ParseEmojiCategories();
        var puzzle = EmojiBank.Pick(tier, cats, null);
        // With no matching puzzle the run cannot go on, so it is stopped rather than left running
        // with an old round.
        if (puzzle == null)
        {
            StatusMessage = "Emoji Hunt: no puzzles available for that filter.";
            StopEmojiHunt();
            return;
        }

        // IsHardTier picks which of the two shape settings applies to this puzzle.
        var shapeOn = puzzle.IsHardTier ? EmojiHuntShapeHard : EmojiHuntShapeEasy;
        _ehRound = new EmojiHuntRound(puzzle, shapeOn, EmojiHuntPartLockIn);
        // Every per-round field is reset here; leftover skip votes, flash text or give-up state
        // would otherwise carry into the new puzzle.
        _ehGuesses = 0;
        _ehSolvedFlash = false;
        _ehGaveUp = false;
        _ehFlash = string.Empty;
        _ehSkipVoters.Clear();
        _ehHintBaseGuesses = 0;
        // The hint pacing clock starts at round start, so with 60 seconds per hint the first !hint
        // opens a minute into the puzzle.
        _ehHintBaseUtc = DateTime.UtcNow;
        EmojiHuntRecentGuesses.Clear();

        // With default counts, after 12 solves this reads "Medium · … · 12/50 solved · next solve
        // = …%".
        EmojiHuntStatus = $"Now playing: {Cap(puzzle.Difficulty)} · {puzzle.Category} · {_ehSolvedTotal}/{EmojiHuntRunLength()} solved · next solve = {EmojiHuntCurrentPercent}%";
        RefreshEmojiCard();
        RefreshEmojiBankStatus();
        WriteEmojiHuntState(false, string.Empty, 0);
    }

    /// <summary>
    /// Returns null instead of an empty array when nothing usable is set, and Pick receives that
    /// null as the filter.
    /// </summary>
    private string[]? ParseEmojiCategories()
    {
        if (string.IsNullOrWhiteSpace(EmojiHuntCategories)) return null;
        // " Food, ,Animals " splits into ["Food", "Animals"]; blank entries are dropped and the
        // rest are trimmed.
        var parts = EmojiHuntCategories
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 ? parts : null;
    }

    /// <summary>
    /// Easy → Extreme progression. When disabled, sticks to the single configured tier.
    /// </summary>
    private string ComputeEmojiDifficulty()
    {
        // With progression off the configured tier is used for the whole run.
        if (!EmojiHuntProgressiveDifficulty) return (EmojiHuntStartDifficulty ?? "easy").ToLowerInvariant();

        var solved = _ehSolvedTotal;
        // The counts are turned into running totals: with 10, 15 and 15 the limits are 10, 25 and
        // 40 solves.
        var easyN = Math.Max(0, EmojiHuntEasyCount);
        var medN = easyN + Math.Max(0, EmojiHuntMediumCount);
        var hardN = medN + Math.Max(0, EmojiHuntHardCount);
        // Tracing those limits, 0 to 9 solves give easy, 12 gives medium, 30 gives hard and 40 or
        // more gives extreme; the extreme count only matters for the run length.
        if (solved < easyN) return "easy";
        if (solved < medN) return "medium";
        if (solved < hardN) return "hard";
        return "extreme";
    }

    /// <summary>
    /// The total puzzles in a run, for example 10 + 15 + 15 + 10 = 50 with the defaults.
    /// </summary>
    private int EmojiHuntRunLength() =>
        Math.Max(0, EmojiHuntEasyCount) + Math.Max(0, EmojiHuntMediumCount)
        + Math.Max(0, EmojiHuntHardCount) + Math.Max(0, EmojiHuntExtremeCount);

    /// <summary>
    /// Works out the shock percentage for the current solve from either the flat value or the
    /// escalation value.
    /// </summary>
    private int ComputeEmojiIntensity()
    {
        var flat = string.Equals(EmojiHuntIntensityMode, "flat", StringComparison.OrdinalIgnoreCase);
        var val = flat ? (double)EmojiHuntFlatIntensity : _ehEscalationPct;
        // Tie the intensity to the puzzle tier: harder puzzles earn a bigger shock on top.
        if (EmojiHuntTieToDifficulty && _ehRound != null)
        {
            // A step of 0 still adds at least 1 per tier level here, because of Math.Max(1, …).
            var step = Math.Max(1, EmojiHuntStepIntensity);
            // Example: escalation at 6, step 2 and a hard puzzle give 6 + 4 = 10; a puzzle with
            // any other difficulty string adds nothing.
            val += _ehRound.Puzzle.Difficulty switch
            {
                "medium" => step,
                "hard" => 2 * step,
                "extreme" => 3 * step,
                _ => 0,
            };
        }
        // Flat mode caps only at 100, so flat 98 plus an extreme bonus of 6 comes out at 100,
        // while escalating mode is capped at the configured maximum.
        var max = flat ? 100 : Math.Clamp(EmojiHuntMaxIntensity, 1, 100);
        // The floor of 1 means an escalation of 0 still yields a 1% shock.
        return Math.Clamp((int)Math.Round(val), 1, max);
    }

    // ---------------------------------------------------------------- guesses & hints

    private bool EmojiHintAvailable()
    {
        // No hint while there is no round or the round is already finished.
        if (_ehRound == null || _ehSolvedFlash) return false;
        if (_ehRound.HintsUsed >= Math.Max(0, EmojiHuntMaxHints)) return false;
        // PeekHint returning None means the round has nothing left to reveal, whatever the limit
        // says.
        if (_ehRound.PeekHint() == EmojiHuntRound.HintKind.None) return false;
        if (EmojiHuntGuessesPerHint <= 0 && EmojiHuntSecondsPerHint <= 0) return true; // no pacing → always on
        // Guesses are counted from the last paced hint: with 6 per hint and a base of 4, the hint
        // opens at the 10th wrong guess.
        var guessReached = EmojiHuntGuessesPerHint > 0 && (_ehGuesses - _ehHintBaseGuesses) >= EmojiHuntGuessesPerHint;
        // Either condition alone opens the hint.
        var timeReached = EmojiHuntSecondsPerHint > 0 &&
                          (DateTime.UtcNow - _ehHintBaseUtc).TotalSeconds >= EmojiHuntSecondsPerHint;
        return guessReached || timeReached;
    }

    /// <summary>
    /// Takes raw chat text and hands the work to the dispatcher, so all game state changes on the
    /// dispatcher thread while this entry point only filters the text.
    /// </summary>
    private void ProcessEmojiHuntGuess(string username, string message)
    {
        // Checked here to drop messages early; the dispatched handlers check again because the
        // state can change before they run.
        if (!_ehRunning || !CanEmojiHunt) return;
        var raw = message?.Trim();
        // Empty messages and anything over 200 characters after trimming are ignored.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 200) return;

        // Any message starting with '!' is treated as a command and never as a guess, even an
        // unknown one.
        if (raw.StartsWith('!'))
        {
            // All leading '!' are stripped before taking the first word, so "!!hint" and "! hint"
            // both count as !hint.
            var word = raw.TrimStart('!').Split(' ', StringSplitOptions.RemoveEmptyEntries)
                          .FirstOrDefault();
            if (string.Equals(word, "hint", StringComparison.OrdinalIgnoreCase))
            {
                // Each command runs inside EmojiHuntSafe so an exception in it is logged instead
                // of escaping the dispatcher callback.
                _dispatcher.BeginInvoke(() => EmojiHuntSafe(() => TryEmojiHint(username)));
                return;
            }
            if (string.Equals(word, "skipword", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(word, "skip", StringComparison.OrdinalIgnoreCase))
            {
                _dispatcher.BeginInvoke(() => EmojiHuntSafe(() => RegisterEmojiSkipVote(username)));
                return;
            }
            return;
        }

        // The trimmed text is what gets checked as the guess.
        _dispatcher.BeginInvoke(() => EmojiHuntSafe(() => ApplyEmojiGuess(username, raw)));
    }

    /// <summary>Wraps an emoji-hunt dispatcher callback so one failing triggered action can't take down the app.</summary>
    private void EmojiHuntSafe(Action work)
    {
        // Any exception is logged by type and message and then dropped, so the chat message is
        // simply lost.
        try { work(); }
        catch (Exception ex) { DebugLog($"[EmojiHunt] Ignored a chat message that could not be checked: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Runs on the dispatcher for each plain chat guess, in arrival order.
    /// </summary>
    private void ApplyEmojiGuess(string username, string msg)
    {
        // The round may have been solved, given up or replaced since the message was queued, so
        // the state is checked again.
        if (!_ehRunning || !CanEmojiHunt || _ehRound == null || _ehSolvedFlash) return;

        // The newest guess goes on top and the list is trimmed to 12 entries.
        EmojiHuntRecentGuesses.Insert(0, new EmojiHuntGuess { User = username, Text = msg });
        while (EmojiHuntRecentGuesses.Count > 12) EmojiHuntRecentGuesses.RemoveAt(EmojiHuntRecentGuesses.Count - 1);

        // A full answer ends the round through the same path as a streamer award, with no "via"
        // text.
        if (_ehRound.IsCorrect(msg))
        {
            OnEmojiSolved(username, null);
            return;
        }

        // Only wrong guesses count toward hint pacing and the stuck flag.
        _ehGuesses++;
        // TryLockParts reports parts newly found by this guess, and through almost whether the
        // guess came close without locking anything.
        var newParts = _ehRound.TryLockParts(msg, out var almost);
        // A guess that locks parts updates the shape on the overlay and returns, so it never also
        // gives the "almost" message.
        if (newParts.Count > 0)
        {
            var who = EmojiHuntShowGuesserNames ? username : "chat";
            SetEmojiFlash($"🔥 {who} found {string.Join(" + ", newParts)}!");
            EmojiHuntStatus = $"{username} locked in {string.Join(", ", newParts)} — {_ehRound.ShapeText()}";
            WriteEmojiHuntState(false, string.Empty, 0);
            RefreshEmojiCard();
            return;
        }

        // A near miss only shows a flash; the card counts stay as they were apart from the guess
        // count.
        if (almost)
        {
            var who = EmojiHuntShowGuesserNames ? username : "someone";
            SetEmojiFlash($"👀 {who} is onto something — put it together!");
            WriteEmojiHuntState(false, string.Empty, 0);
            return;
        }

        // A plain miss writes nothing to the overlay; the card's guess count is the only update.
        OnPropertyChanged(nameof(EmojiHuntCardProgress));
    }

    private void SetEmojiFlash(string text)
    {
        _ehFlash = text;
        // The flash stays visible for five seconds after it is set.
        _ehFlashUntilUtc = DateTime.UtcNow.AddSeconds(5);
    }

    /// <param name="force">Streamer clicked the button — bypass the pacing requirements.</param>
    /// <param name="bypassMax">Gifter purchase — give another hint even past the hint limit, and keep the per-guess/time pacing clock untouched so a paid hint doesn't disturb it.</param>
    private void TryEmojiHint(string? who, bool force = false, bool bypassMax = false)
    {
        // A finished round or a stopped run takes no hints on any path.
        if (!_ehRunning || _ehRound == null || _ehSolvedFlash) return;
        // The hint limit gates the normal !hint button and the streamer button; paid gift deliveries bypass it.
        if (!bypassMax && !force && _ehRound.HintsUsed >= Math.Max(0, EmojiHuntMaxHints)) return;
        // A gifter who paid for a hint shouldn't have it refused just because the normal
        // guess/time pacing hasn't elapsed yet.
        if (!force && !bypassMax && !EmojiHintAvailable()) return;

        // ApplyHint picks and applies the next reveal; None means the round had nothing left.
        var kind = _ehRound.ApplyHint();
        if (kind == EmojiHuntRound.HintKind.None)
        {
            StatusMessage = "🧩 EMOJI HUNT — no hints left for this puzzle.";
            return;
        }

        // A bought hint keeps the pacing baseline, so the next free !hint stays on its own
        // schedule; any other hint restarts the guess and time count.
        if (!bypassMax)
        {
            _ehHintBaseGuesses = _ehGuesses;
            _ehHintBaseUtc = DateTime.UtcNow;
        }

        var label = _ehRound.HintLabel(kind);
        // Reading and Part hints show the revealed detail when it is there; other kinds, or an
        // empty detail, show the label.
        var flash = (kind == EmojiHuntRound.HintKind.Reading || kind == EmojiHuntRound.HintKind.Part)
                    && _ehRound.LastHintDetail.Length > 0
            ? _ehRound.LastHintDetail
            : label;
        // The flash and status name the buyer only for a bought hint.
        SetEmojiFlash(bypassMax ? $"🎁 {who} bought a hint: {flash}!" : $"💡 Hint: {flash}");
        EmojiHuntStatus = bypassMax
            ? $"🎁 {who} gifted a hint — {label}."
            : $"Hint given ({_ehRound.HintsUsed}): {label}.";
        WriteEmojiHuntState(false, string.Empty, 0);
        RefreshEmojiCard();
    }

    /// <summary>
    /// Counts one vote per viewer name and gives the puzzle up once the set reaches the needed
    /// size.
    /// </summary>
    private void RegisterEmojiSkipVote(string? username)
    {
        if (!_ehRunning || _ehRound == null || _ehSolvedFlash) return;
        // Votes are a set, so a repeat vote from the same viewer changes nothing.
        _ehSkipVoters.Add(username!);
        var need = Math.Max(1, EmojiHuntSkipVotes);
        // Example: with 3 needed and 2 votes the status reads "need 1 more"; the third different
        // voter triggers the give-up.
        if (_ehSkipVoters.Count >= need)
        {
            GiveUpEmojiPuzzle($"chat vote ({_ehSkipVoters.Count})");
            return;
        }
        EmojiHuntStatus = $"!skipword {_ehSkipVoters.Count}/{need} — need {need - _ehSkipVoters.Count} more to give up.";
        WriteEmojiHuntState(false, string.Empty, 0);
    }

    /// <summary>
    /// Ends the round as a loss, reveals the answer, lowers escalation and schedules the next
    /// puzzle.
    /// </summary>
    private void GiveUpEmojiPuzzle(string reason)
    {
        if (!_ehRunning || _ehRound == null || _ehSolvedFlash) return;
        _ehSolvedFlash = true;         // treat as "finished" so guessing & timers stop
        _ehGaveUp = true;              // render as a loss, not an undefined solved view
        // RevealAll fills in the whole round so the overlay can show the full answer.
        _ehRound.RevealAll();
        var answer = _ehRound.Puzzle.Answer;

        // Give-ups take some escalation back.
        if (!string.Equals(EmojiHuntIntensityMode, "flat", StringComparison.OrdinalIgnoreCase))
        {
            // Only escalating mode loses ground. Example: escalation 8 with penalty 10 would be -2
            // but is clamped up to 1; flat mode is left as it is.
            var maxPct = Math.Clamp(EmojiHuntMaxIntensity, 1, 100);
            _ehEscalationPct = Math.Clamp(_ehEscalationPct - Math.Max(0, EmojiHuntGiveUpPenalty), 1d, maxPct);
        }

        EmojiHuntStatus = $"Gave up ({reason}) — it was '{answer}'. Escalation now {EmojiHuntCurrentPercent}%.";
        StatusMessage = "🧩 " + EmojiHuntStatus;
        // The trigger feed records the give-up with no shock and zero intensity and duration.
        AddTriggerFeedItem("chat", $"🧩 EMOJI HUNT — gave up '{answer}'", "no shock", 0, 0, false);
        WriteEmojiHuntState(false, string.Empty, 0);
        RefreshEmojiCard();

        // The next puzzle comes after the cooldown plus 3.5 seconds, 8500 ms with a 5-second
        // cooldown, which leaves the reveal on screen.
        ScheduleNextEmojiPuzzle(Math.Max(0, EmojiHuntRoundCooldownSeconds) * 1000 + 3500);
    }

    /// <summary>Streamer manually awards the win to the given viewer.</summary>
    private void AwardEmojiHunt(string? username)
    {
        // Nothing to award when there is no open round, and the streamer is told so.
        if (!_ehRunning || _ehRound == null || _ehSolvedFlash)
        {
            StatusMessage = "🧩 No Emoji Hunt puzzle is waiting to be solved.";
            return;
        }
        // The award goes through the same solve path as a chat answer, with the reason appended to
        // the status text.
        OnEmojiSolved(username, "awarded by the streamer");
    }

    /// <summary>
    /// Ends a round as a solve: possibly queues a shock, records the solve, raises escalation, then
    /// either schedules the next puzzle or ends the run.
    /// </summary>
    private void OnEmojiSolved(string? username, string? via)
    {
        // The check and flag set right after make a second solve for the same round return here,
        // so a round pays out at most once.
        if (!_ehRunning || _ehRound == null || _ehSolvedFlash) return;
        _ehSolvedFlash = true;
        _ehRound.RevealAll();

        var answer = _ehRound.Puzzle.Answer;
        // The intensity is taken before escalation rises below, so this solve pays the current
        // percent and the raise applies to the next one: at 2% with step 2, this shock is 2% and
        // the next solve pays 4%.
        var intensity = ComputeEmojiIntensity();
        var action = EmojiHuntActionType ?? "Shock";
        var target = EmojiHuntTargetDevice ?? "All";
        var duration = Math.Clamp(EmojiHuntDurationSeconds, 0.1, 15);

        // The cap check also prunes old shock times, so it runs on every solve even when shocks
        // are off.
        var emojiCapped = IsEmojiShockCapped();
        var shockServed = false;
        if (!emojiCapped && !DisablePiShockTriggers && EmojiHuntShocksEnabled)
        {
            // The pending count is raised before the write so the job is counted while it sits in
            // the queue; if the queue refuses the job, the count is put back.
            Interlocked.Increment(ref _piShockQueuePending);
            if (!_piShockQueue.Writer.TryWrite(() =>
                    ExecutePiShockActionAsync(action, intensity, duration, target, false)))
                Interlocked.Decrement(ref _piShockQueuePending);
            else
            {
                // Only a queued shock counts toward the hourly cap and as served.
                shockServed = true;
                _ehShockTimes.Add(DateTime.UtcNow);
            }
            // The recent-shock list and the action stats are updated whenever the shock was
            // attempted, even if the queue refused it.
            RecordRecentShock(username, "🧩 EMOJI HUNT", action, intensity, duration, true, false);
            RecordActionStat(action, intensity, duration);
        }

        // The announcement sends zero intensity and duration when no shock was queued.
        AnnounceToTikTok(TikTokAnnounceKind.EmojiHunt, username, null, action,
            shockServed ? intensity : 0, shockServed ? duration : 0, answer);

        // The solve total rises before the end-of-run check, so the solve that reaches the run
        // length ends the run.
        _ehSolvedTotal++;
        RecordEmojiHuntSolve(username);

        // Each solve raises the escalation for the next puzzle.
        if (!string.Equals(EmojiHuntIntensityMode, "flat", StringComparison.OrdinalIgnoreCase))
        {
            var maxPct = Math.Clamp(EmojiHuntMaxIntensity, 1, 100);
            // Escalation goes up by the step and stops at the maximum: 98 + 5 with a maximum of
            // 100 gives 100.
            _ehEscalationPct = Math.Min(maxPct, _ehEscalationPct + Math.Max(0, EmojiHuntStepIntensity));
        }

        var solvedText = via == null ? "solved" : $"solved ({via})";
        // The status names the reason there was no shock: the hourly cap first, then shocks being
        // turned off.
        EmojiHuntStatus = emojiCapped
            ? $"{username} {solvedText} '{answer}' — shock skipped (hourly cap). {_ehSolvedTotal} this session."
            : DisablePiShockTriggers || !EmojiHuntShocksEnabled
            ? $"{username} {solvedText} '{answer}' — no shock. {_ehSolvedTotal} this session."
            : $"{username} {solvedText} '{answer}'! {action} {intensity}% / {duration:0.#}s. {_ehSolvedTotal} this session.";
        StatusMessage = "🧩 " + EmojiHuntStatus;
        AddTriggerFeedItem(username, $"🧩 EMOJI HUNT — {answer}", shockServed ? action : "solved",
            shockServed ? intensity : 0, shockServed ? duration : 0, false);
        RefreshEmojiCard();

        var runLength = EmojiHuntRunLength();
        // A run length of 0 never ends the run, whatever the end-after-run setting says.
        if (EmojiHuntEndAfterRun && runLength > 0 && _ehSolvedTotal >= runLength)
        {
            _ehGameWon = true;
            WriteEmojiHuntState(true, username, shockServed ? intensity : 0);
            // The winning reveal stays for the cooldown plus 4 seconds before the run stops; the
            // stop runs on the dispatcher and is skipped during shutdown.
            _ = Task.Run(async () =>
            {
                await Task.Delay(EmojiHuntRoundCooldownSeconds * 1000 + 4000);
                if (!_isShuttingDown) _dispatcher.Invoke(() => StopEmojiHunt());
            });
            return;
        }

        // Not the last puzzle: show the solved state, then move on after the same delay used for
        // give-ups.
        WriteEmojiHuntState(true, username, shockServed ? intensity : 0);
        ScheduleNextEmojiPuzzle(Math.Max(0, EmojiHuntRoundCooldownSeconds) * 1000 + 3500);
    }

    /// <summary>
    /// Waits off the dispatcher thread and then advances on it, as long as the round it was
    /// scheduled for is still the current one.
    /// </summary>
    private void ScheduleNextEmojiPuzzle(int delayMs)
    {
        // Captured before the delay: until the next round actually begins, _ehRound is
        // still the solved/given-up one, even after StopEmojiHunt() has already cleared
        // "_ehRunning" — so only this cycle's own timer is permitted to finish the stop.
        var round = _ehRound;
        _ = Task.Run(async () =>
        {
            // The wait happens on a pool thread so the dispatcher stays free while the reveal is
            // shown.
            await Task.Delay(delayMs);
            // Nothing is touched once shutdown has begun.
            if (_isShuttingDown) return;
            _dispatcher.Invoke(() =>
            {
                // User press, or another timer when an earlier cycle already ran —
                // progression must not happen twice.
                if (!ReferenceEquals(_ehRound, round)) return;
                // In puzzle mode a stopped run keeps its finished round on screen and does not
                // start another.
                if (EmojiHuntGameMode == EmojiHuntGameModeId.Puzzle)
                {
                    if (_ehRunning) StartNextEmojiPuzzle();
                    return;
                }
                // A word round just finished — advance within the looping set or shut
                // the game off if the loop is not on (e.g. it was switched off while a
                // word was still being held).
                if (!EmojiHuntAutoAdvance) StopEmojiHunt();
            });
        });
    }

    /// <summary>
    /// Keeps the shock list to the last hour and reports whether it is already full.
    /// </summary>
    private bool IsEmojiShockCapped()
    {
        // A cap of 0 turns limiting off, and the list is not pruned.
        if (EmojiHuntMaxShocksPerHour <= 0) return false;
        var cutoff = DateTime.UtcNow.AddHours(-1);
        // Example: with a cap of 5 and five shocks in the past hour the next solve is capped; once
        // the oldest is over an hour old, it is pruned and shocks resume.
        _ehShockTimes.RemoveAll(t => t < cutoff);
        return _ehShockTimes.Count >= EmojiHuntMaxShocksPerHour;
    }

    // ---------------------------------------------------------------- overlay state

    /// <summary>
    /// Clears the word-game JSON the overlay polls, so a stopped game doesn't leave the
    /// overlay stuck on the last puzzle image. No-op while a game is still running.
    /// </summary>
    private void ClearWordGameStateIfIdle(bool force = false)
    {
        // force writes the idle state even while one of the word games is running.
        if (!force && (_wordGameRunning || _hmRunning || _ehRunning)) return;
        try
        {
            var folder = GetOverlayFolder();
            Directory.CreateDirectory(folder);
            // The idle id comes from the same counter as the emoji state, so an idle write always
            // has a newer id than any earlier game state.
            var idle = new { id = Interlocked.Increment(ref _ehStateId), status = "idle", won = false };
            // Write failures are logged and otherwise ignored, so a bad overlay folder never stops
            // a game from starting or stopping.
            File.WriteAllText(Path.Combine(folder, "wordhunt-state.json"), JsonSerializer.Serialize(idle));
        }
        catch (Exception ex) { DebugLog($"[WordGames] overlay idle write failed: {ex.Message}"); }
    }

    /// <summary>
    /// Builds one snapshot of the game for the overlay; solved, solver and intensity describe the
    /// result of a just-finished round and are false, empty and 0 otherwise.
    /// </summary>
    private void WriteEmojiHuntState(bool solved, string solver, int intensity)
    {
        // The round and give-up flag are read once so the whole snapshot describes one round.
        var round = _ehRound;
        var givenUp = _ehGaveUp;
        var version = Interlocked.Increment(ref _ehStateId);
        // The answer, breakdown and tip are shown after a solve, a give-up or a won run.
        var showAnswer = solved || givenUp || _ehGameWon;
        var canHint = !showAnswer && EmojiHintAvailable();
        // The stuck flag marks a round with no hint open and none left to give, no skip votes yet,
        // and 8 or more wrong guesses.
        var stuck = !showAnswer && !canHint && _ehSkipVoters.Count == 0 && round != null
                    && (round.HintsUsed >= Math.Max(0, EmojiHuntMaxHints) || round.PeekHint() == EmojiHuntRound.HintKind.None)
                    && _ehGuesses >= 8;
        // The viewer with the most solves; with no solves the default pair gives an empty name and
        // 0 solves.
        var topGuesser = _ehSolveCounts.Count > 0
            ? _ehSolveCounts.OrderByDescending(kv => kv.Value).First() : default;
        // The flash is sent only inside its five-second window and never on top of a revealed
        // answer.
        var flash = !showAnswer && DateTime.UtcNow < _ehFlashUntilUtc ? _ehFlash : string.Empty;
        // Guesser and top-guesser names are blanked when names are hidden; wonMax is true when the
        // winning shock reached the clamped maximum.
        var state = new
        {
            id = version,
            game = "emoji",
            running = _ehRunning,
            category = round?.Puzzle.Category ?? string.Empty,
            difficulty = round?.Puzzle.Difficulty ?? string.Empty,
            emojis = round?.Puzzle.Emojis ?? Array.Empty<string>(),
            twemojiBase = EmojiHuntUseTwemoji
                ? "https://cdn.jsdelivr.net/gh/jdecked/twemoji@15.1.0/assets/svg/"
                : string.Empty,
            shapeVisible = round?.ShapeVisible ?? false,
            shape = round != null
                ? round.BuildShape().Select(row => row.Select(c => new { g = c.C, k = c.K })) : Enumerable.Empty<object>(),
            lockedParts = round?.LockedParts ?? Array.Empty<string>(),
            readings = round?.RevealedReadings ?? Array.Empty<string>(),
            tip = (round?.TipRevealed ?? false) || showAnswer ? (round?.TipText ?? string.Empty) : string.Empty,
            flash,
            canHint,
            stuck,
            skipVotes = _ehSkipVoters.Count,
            skipNeeded = Math.Max(1, EmojiHuntSkipVotes),
            solved,
            gaveUp = givenUp,
            won = _ehGameWon,
            wonMax = _ehGameWon && intensity >= Math.Clamp(EmojiHuntMaxIntensity, 1, 100),
            solver = EmojiHuntShowGuesserNames ? solver : string.Empty,
            intensity,
            solvedTotal = _ehSolvedTotal,
            runLength = EmojiHuntRunLength(),
            nextPct = EmojiHuntCurrentPercent,
            topGuesser = EmojiHuntShowGuesserNames ? topGuesser.Key ?? string.Empty : string.Empty,
            topGuesserSolves = topGuesser.Value,
            answer = showAnswer && round != null ? round.Puzzle.Answer : string.Empty,
            answerBreakdown = showAnswer && round != null
                ? round.Breakdown.Select(b => new { emoji = b.emoji, answer = b.answer }) : Enumerable.Empty<object>(),
            updatedAt = DateTime.Now.ToString("HH:mm:ss")
        };
        // The snapshot is passed on as an anonymous object; its field names are what the overlay
        // receives.
        WriteEmojiHuntOverlay(state);
    }

    // ---------------------------------------------------------------- extra wheels

    /// <summary>The wheels beyond the built-in one (ids 2 and up).</summary>
    public ObservableCollection<ExtraWheel> ExtraWheels { get; } = new();

    /// <summary>The wheel queues are running; a wheel added later starts its own at once.</summary>
    private bool _wheelQueuesStarted;

    /// <summary>
    /// Assigned in InitializeExtraWheels, which has to run before the command is used.
    /// </summary>
    public RelayCommand AddExtraWheelCommand { get; private set; } = null!;

    /// <summary>The most wheels there can be, the main wheel included.</summary>
    private const int MaxWheels = 10;

    /// <summary>
    /// The main wheel counts toward MaxWheels, so at most 9 extra wheels can exist: with 9, 9 + 1
    /// &lt; 10 is false.
    /// </summary>
    public bool CanAddExtraWheel => ExtraWheels.Count + 1 < MaxWheels;

    public bool AnyExtraWheelOn => ExtraWheels.Any(w => w.Config.Enabled);

    private void InitializeExtraWheels()
    {
        // CanExecute follows CanAddExtraWheel and is re-checked on every collection change below.
        AddExtraWheelCommand = new RelayCommand(() => AddExtraWheel(), () => CanAddExtraWheel);
        ExtraWheels.CollectionChanged += (_, _) =>
        {
            // Every add or remove replaces the snapshot array, so lookups walk a fixed array
            // instead of the live collection.
            _extraWheelSnapshot = ExtraWheels.ToArray();
            SyncWheelChoices();
            OnPropertyChanged(nameof(CanAddExtraWheel));
            OnPropertyChanged(nameof(AnyExtraWheelOn));
            AddExtraWheelCommand.RaiseCanExecuteChanged();
            // The wheel index is rewritten on every change to the set of wheels.
            WriteWheelIndex();
        };
    }

    /// <summary>
    /// Wires a wheel's commands and change handlers; each wheel has to pass through here once
    /// before it is added to ExtraWheels.
    /// </summary>
    private void HookExtraWheel(ExtraWheel w)
    {
        // Test spins run as "You (test)" with a count of 1; the dry variant passes true for the
        // flag that the jackpot test also passes.
        w.TestCommand = new RelayCommand(() => TriggerExtraWheel(w, "You (test)", 1, false));
        w.TestDryCommand = new RelayCommand(() => TriggerExtraWheel(w, "You (test)", 1, true));
        // The jackpot test does nothing when CanTestJackpot reports that this wheel's style and
        // gift cannot land on one.
        w.TestJackpotCommand = new RelayCommand(() =>
        {
            // Only test the jackpot when this wheel's face can actually land on one.
            if (CanTestJackpot(w.Style, w.Config.GiftId))
                TriggerExtraWheel(w, "You (test)", 1, true, forceJackpot: true);
        });
        w.RemoveCommand = new RelayCommand(() => RemoveExtraWheel(w));
        // A new slice takes the wheel's current duration and target device at the moment it is
        // added.
        w.AddSegmentCommand = new RelayCommand<string>(kind =>
        {
            w.CustomSegments.Add(BuildWheelSegment(kind, w.Config.ShockDurationSeconds, w.Config.TargetDevice));
            RefreshExtraWheelSummary(w);
        });
        w.RemoveSegmentCommand = new RelayCommand<WheelSegment>(seg =>
        {
            if (seg != null) w.CustomSegments.Remove(seg);
        });

        // Any config change refreshes this wheel's summary, pushes to the overlay server and saves
        // with a debounce; saving is skipped while settings are being applied.
        w.Config.PropertyChanged += (_, e) =>
        {
            RefreshExtraWheelSummary(w);
            // A wheel's gift or on/off state changes what every wheel's prize summary shows.
            if (e.PropertyName is nameof(WheelConfig.GiftId) or nameof(WheelConfig.GiftName)
                or nameof(WheelConfig.Enabled))
                RefreshWheelPrizeSummaries();
            // Only on/off changes alter AnyExtraWheelOn, and only a rename changes the wheel
            // choices.
            if (e.PropertyName is nameof(WheelConfig.Enabled)) OnPropertyChanged(nameof(AnyExtraWheelOn));
            if (e.PropertyName is nameof(WheelConfig.Name)) SyncWheelChoices();
            UpdateOverlayServer();
            if (!_isApplyingSettings) SaveSettingsDebounced();
        };
        // Adding or removing slices refreshes the summary and saves, under the same settings-apply
        // guard.
        w.CustomSegments.CollectionChanged += (_, _) =>
        {
            RefreshExtraWheelSummary(w);
            if (!_isApplyingSettings) SaveSettingsDebounced();
        };

        // Watch this wheel's style and its sections for changes, like the built-in wheel.
        foreach (INotifyPropertyChanged cfg in new INotifyPropertyChanged[]
                     { w.Style, w.Style.SplitSides, w.Style.SplitCenter, w.Style.Sides, w.Style.Jackpot, w.Style.RightSide, w.Style.SplitRight })
            cfg.PropertyChanged += OnWheelStyleChanged;

        // The summary is filled once at hook time so a new wheel does not start blank.
        RefreshExtraWheelSummary(w);

        // A wheel added after the queues started gets its own queue right away.
        if (_wheelQueuesStarted) StartExtraWheelQueue(w);
    }

    /// <summary>
    /// Starts one background queue per wheel.
    /// </summary>
    private void StartExtraWheelQueue(ExtraWheel w)
    {
        // An existing Runner means the queue is already running, so repeat calls do nothing.
        if (w.Runner != null) return;
        // With no shared queue source nothing starts yet; StartExtraWheelQueues starts the wheel
        // later.
        if (_queueCts == null) return;
        // The token is linked to the shared source, so cancelling that source stops every wheel
        // queue, while cancelling Runner stops just this wheel.
        w.Runner = CancellationTokenSource.CreateLinkedTokenSource(_queueCts.Token);
        var token = w.Runner.Token;
        // Job errors inside the queue are logged with the wheel's name.
        _ = Task.Run(() => w.Queue.RunAsync(m => DebugLog($"[{w.Name}] queue job error: {m}"), token));
    }

    /// <summary>
    /// Starts the queues for every wheel currently in the snapshot.
    /// </summary>
    private void StartExtraWheelQueues()
    {
        // The flag is set first, so any wheel hooked after this point starts its queue straight
        // away in HookExtraWheel.
        _wheelQueuesStarted = true;
        foreach (var w in _extraWheelSnapshot)
            StartExtraWheelQueue(w);
    }

    /// <summary>
    /// Returns the new wheel, or null when the limit is reached.
    /// </summary>
    private ExtraWheel? AddExtraWheel()
    {
        if (!CanAddExtraWheel)
        {
            StatusMessage = $"🎡 {MaxWheels} wheels is the most there can be.";
            return null;
        }
        // New wheels take the next id after the highest one in use; id 1 is the built-in wheel.
        var nextId = Math.Max(1, ExtraWheels.Select(x => x.Id).DefaultIfEmpty(1).Max()) + 1;
        // Example: no extra wheels gives id 2, and extra wheels with ids 2 and 5 give id 6, so ids
        // are never reused while a higher one exists.
        var w = new ExtraWheel(new WheelConfig { Id = nextId });
        // Hooked before being added, so the collection handler and queue start see a fully wired
        // wheel.
        HookExtraWheel(w);
        ExtraWheels.Add(w);
        SeedWheelStateIfMissing();
        SaveSettingsDebounced();
        StatusMessage = $"🎡 Added {w.Name}. Give it a name and a gift, then tick Enable.";
        return w;
    }

    /// <summary>
    /// Asks for confirmation, then stops the wheel's queue and removes it.
    /// </summary>
    private void RemoveExtraWheel(ExtraWheel w)
    {
        if (MessageBox.Show(
                $"Delete \"{w.Name}\" and all of its slices?\n\nThis can't be undone.",
                "Delete wheel", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Stop that wheel's own queue.
        try { w.Runner?.Cancel(); } catch { }
        // Any failure from cancelling is swallowed so the removal still goes ahead.
        ExtraWheels.Remove(w);
        // Removing a wheel changes what every remaining wheel's prize summary shows.
        RefreshWheelPrizeSummaries();
        SaveSettingsDebounced();
        StatusMessage = $"🎡 Deleted {w.Name}.";
    }

    private ExtraWheel? FindExtraWheel(int id)
    {
        // A linear search of the snapshot; an unknown id returns null.
        foreach (var w in _extraWheelSnapshot) if (w.Id == id) return w;
        return null;
    }

    /// <summary>
    /// Id 1 is the main wheel; an id with no matching wheel still gets a name such as "Wheel 7".
    /// </summary>
    private string WheelNameById(int id) =>
        id == 1 ? WheelDisplayName : FindExtraWheel(id)?.Name ?? $"Wheel {id}";

    /// <summary>
    /// When wheel spins are not allowed at all, every wheel reads as off.
    /// </summary>
    private bool WheelIsOn(int id) =>
        !CanWheelSpin ? false : id == 1 ? WheelSpinEnabled : FindExtraWheel(id)?.Config.Enabled ?? false;

    /// <summary>The first enabled extra wheel that takes this gift.</summary>
    private ExtraWheel? FindExtraWheelForGift(int giftId, string giftName, string? giftHash = null)
    {
        // Wheels are checked in snapshot order and the first enabled match wins, so two wheels on
        // the same gift never both take it.
        foreach (var w in _extraWheelSnapshot)
        {
            if (!w.Config.Enabled) continue;
            // A wheel also answers to any gift that one of its sale slices names.
            if (GiftMatchesConfig(w.Config.GiftId, w.Config.GiftName, giftId, giftName, giftHash)
                || IsWheelSaleGift(w.Style, giftId, giftName, giftHash))
                return w;
        }
        // Null means no enabled extra wheel takes this gift.
        return null;
    }
}
