using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.ViewModels;

public sealed partial class MainViewModel
{
    // ===== Stats =====
    private readonly StatsService _stats = new();
    /// <summary>
    /// Starts in Lifetime mode. Setting it false through StatsShowLifetime re-renders every tile
    /// from the current session's snapshot instead.
    /// </summary>
    private bool _statsShowLifetime = true;

    // Backing fields for each tile.
    private int _statTotalShocks;
    private int _statTotalVibrates;
    private int _statTotalBeeps;
    private string _statShockTimeDisplay = "0s";
    private string _statActionTimeDisplay = "0s";
    private int _statHighestIntensity;
    private int _statRageActivations;
    private string _statRageTimeDisplay = "0s";
    private int _statRouletteSpins;
    private int _statRouletteHits;
    private int _statRouletteSurvives;
    private long _statTotalGifts;
    private long _statTotalLikes;
    private string _statBookkeepingValue = string.Empty;
    private string _statBookkeepingLabel = string.Empty;
    private string _statTrackingLine = string.Empty;
    private bool _statHasGifts;
    private string _statsScopeTitle = string.Empty;
    private string _statsScopeSubtitle = string.Empty;

    /// <summary>The most-received gifts for the current scope, ranked.</summary>
    public System.Collections.ObjectModel.ObservableCollection<GiftStatRow> TopGifts { get; } = new();

    public int StatTotalShocks { get => _statTotalShocks; private set => SetField(ref _statTotalShocks, value); }
    public int StatTotalVibrates { get => _statTotalVibrates; private set => SetField(ref _statTotalVibrates, value); }
    public int StatTotalBeeps { get => _statTotalBeeps; private set => SetField(ref _statTotalBeeps, value); }
    public string StatShockTimeDisplay { get => _statShockTimeDisplay; private set => SetField(ref _statShockTimeDisplay, value); }
    /// <summary>Total actual duration across all actions — like Shock time, but for vibrate/beep too.</summary>
    public string StatActionTimeDisplay { get => _statActionTimeDisplay; private set => SetField(ref _statActionTimeDisplay, value); }
    public int StatHighestIntensity { get => _statHighestIntensity; private set => SetField(ref _statHighestIntensity, value); }
    public int StatRageActivations { get => _statRageActivations; private set => SetField(ref _statRageActivations, value); }
    public string StatRageTimeDisplay { get => _statRageTimeDisplay; private set => SetField(ref _statRageTimeDisplay, value); }
    public int StatRouletteSpins { get => _statRouletteSpins; private set => SetField(ref _statRouletteSpins, value); }
    public int StatRouletteHits { get => _statRouletteHits; private set => SetField(ref _statRouletteHits, value); }
    public int StatRouletteSurvives { get => _statRouletteSurvives; private set => SetField(ref _statRouletteSurvives, value); }
    public long StatTotalGifts { get => _statTotalGifts; private set => SetField(ref _statTotalGifts, value); }
    public long StatTotalLikes { get => _statTotalLikes; private set => SetField(ref _statTotalLikes, value); }

    /// <summary>Bookkeeping tile — "Sessions streamed" in Lifetime mode, "Stream length" in This Stream mode.</summary>
    public string StatBookkeepingValue { get => _statBookkeepingValue; private set => SetField(ref _statBookkeepingValue, value); }
    public string StatBookkeepingLabel { get => _statBookkeepingLabel; private set => SetField(ref _statBookkeepingLabel, value); }

    /// <summary>The footnote under the grid — tracking-since (Lifetime) or this stream's start (This Stream).</summary>
    public string StatTrackingLine { get => _statTrackingLine; private set => SetField(ref _statTrackingLine, value); }

    /// <summary>True when at least one gift has been received, driving the top-gifts list vs. the empty state.</summary>
    public bool StatHasGifts { get => _statHasGifts; private set => SetField(ref _statHasGifts, value); }

    /// <summary>Heading + subtitle for the current scope, so the page reads as either "Lifetime" or "This Stream".</summary>
    public string StatsScopeTitle { get => _statsScopeTitle; private set => SetField(ref _statsScopeTitle, value); }
    public string StatsScopeSubtitle { get => _statsScopeSubtitle; private set => SetField(ref _statsScopeSubtitle, value); }

    /// <summary>Lifetime vs This Stream — backs the stats scope pill toggle. Flipping it re-renders the grid.</summary>
    public bool StatsShowLifetime
    {
        get => _statsShowLifetime;
        set { if (SetField(ref _statsShowLifetime, value)) { OnPropertyChanged(nameof(StatsShowStream)); RefreshStatsView(); } }
    }
    public bool StatsShowStream => !_statsShowLifetime;

    private void RefreshStatsView()
    {
        // The scope is read once and both snapshots are taken before the dispatcher hop, so every
        // tile and the gift list come from the same scope even if the toggle flips mid-refresh.
        var lifetime = _statsShowLifetime;
        var s = lifetime ? _stats.Snapshot() : _stats.SessionSnapshot();
        var top = lifetime ? _stats.TopGifts(10) : _stats.SessionTopGifts(10);
        // Copied once so the stream-length tile and the "started at" line are both computed from
        // the same start value.
        var sessionStart = _sessionStartUtc;
        // Invoke is synchronous: the caller waits until every tile and the gift list have been
        // updated on the UI thread.
        _dispatcher.Invoke(() =>
        {
            StatTotalShocks = s.TotalShocks;
            StatTotalVibrates = s.TotalVibrates;
            StatTotalBeeps = s.TotalBeeps;
            StatShockTimeDisplay = FormatDuration(s.TotalShockSeconds);
            StatActionTimeDisplay = FormatDuration(s.TotalActionSeconds);
            StatHighestIntensity = s.HighestShockIntensity;
            StatRageActivations = s.RageModeActivations;
            StatRageTimeDisplay = FormatDuration(s.RageModeSeconds);
            StatRouletteSpins = s.RouletteSpins;
            StatRouletteHits = s.RouletteHits;
            StatRouletteSurvives = s.RouletteSurvives;
            StatTotalGifts = s.TotalGiftsReceived;
            StatTotalLikes = s.TotalLikesReceived;
            StatsScopeTitle      = lifetime ? "Lifetime Stats" : "This Stream";
            StatsScopeSubtitle   = lifetime
                ? "Cumulative totals across every session."
                : "Totals for your current live session — resets each time you go live.";
            // The bookkeeping tile and the footnote are the only tiles whose meaning changes with
            // the scope. The rest show the same fields from either snapshot.
            if (lifetime)
            {
                // "N0" adds culture-specific thousands separators and no decimals, e.g. 1234 shows
                // as "1,234" under en-US.
                StatBookkeepingValue = s.SessionsStreamed.ToString("N0");
                StatBookkeepingLabel = "Sessions streamed";
                StatTrackingLine     = "Tracking since " + FormatFirstRecorded(s.FirstRecorded);
            }
            else
            {
                // Live length ticks up off the session start; before going live there's nothing yet.
                StatBookkeepingValue = sessionStart is null
                    ? "—"
                    : FormatDuration((DateTime.UtcNow - sessionStart.Value).TotalSeconds);
                StatBookkeepingLabel = "Stream length";
                // The start is kept in UTC and shown in local 24-hour time. Unlike the length
                // tile, this line does not change between refreshes.
                StatTrackingLine     = sessionStart is { } t
                    ? $"This stream started at {t.ToLocalTime():HH:mm}"
                    : "Not live — go live to start tracking this stream.";
            }
            // Rebuilt from scratch on every refresh. Ranks are 1-based and follow the order
            // TopGifts returned, with at most 10 rows.
            TopGifts.Clear();
            var rank = 1;
            foreach (var g in top)
                TopGifts.Add(new GiftStatRow { Rank = rank++, Name = g.Key, Count = g.Value });
            // Read from the rebuilt list, so a scope with no gifts always shows the empty state.
            StatHasGifts = TopGifts.Count > 0;
        });
    }

    private void RecordActionStat(string actionType, int intensity, double seconds)
    {
        _stats.RecordAction(actionType, intensity, seconds);
        // Counted on every action whatever page is showing. The grid is only re-rendered while the
        // stats page is open.
        _sessionActions++;
        if (IsStatsPage) RefreshStatsView();
    }

    private void ResetLifetimeStats()
    {
        _stats.Reset();
        // Re-renders whichever scope is currently selected, so a This Stream view is refreshed
        // after the reset as well.
        RefreshStatsView();
        _dispatcher.Invoke(() => StatusMessage = "Lifetime stats reset.");
    }

    /// <summary>
    /// Format a seconds count into a stat-tile label. Only whole seconds are shown, so a fractional total
    /// reads as "5s" rather than "5.500000002s".
    /// </summary>
    private static string FormatDuration(double totalSeconds)
    {
        // Anything under one second, including zero and negative totals, reads "0s".
        if (totalSeconds < 1) return "0s";
        var t = TimeSpan.FromSeconds(totalSeconds);
        // Hours are not folded into days: 90061 s gives TotalHours 25.02, which shows as "25h 1m
        // 1s".
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes}m {t.Seconds}s";
        // The fraction is dropped, not rounded: 125.7 s shows as "2m 5s".
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds}s";
        return $"{t.Seconds}s";
    }

    /// <summary>Short "d MMM yyyy" for the lifetime-stats "Tracking since" footnote — empty input shows a placeholder.</summary>
    private static string FormatFirstRecorded(string iso)
    {
        // Null, empty and whitespace-only input all show the placeholder.
        if (string.IsNullOrWhiteSpace(iso)) return "—";
        // RoundtripKind keeps the UTC or local kind that a trailing "Z" or offset implies. A
        // string with no zone parses as Unspecified, and ToLocalTime then treats it as UTC.
        // Unparsable text shows the same placeholder as empty input.
        if (!DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)) return "—";
        // Month abbreviations follow the current culture.
        return dt.ToLocalTime().ToString("d MMM yyyy");
    }
}
