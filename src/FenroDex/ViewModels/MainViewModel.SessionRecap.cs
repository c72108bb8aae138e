using System;
using System.ComponentModel;
using System.Linq;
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
    // ===== Session recap =====
    // This stream's tallies: set on go-live, read when the stream ends.
    private DateTime? _sessionStartUtc;
    private int _sessionActions;
    private int _sessionRage;
    private long _sessionLikes;
    private int _recapGiftCount;
    private readonly object _sessionGiftersLock = new();
    private readonly Dictionary<string, (int Count, long Diamonds)> _sessionGifters = new(StringComparer.OrdinalIgnoreCase);

    private bool _enableSessionRecap = true;
    private bool _isRecapVisible;
    private string _recapDurationText = string.Empty;
    private string _recapGiftsText = string.Empty;
    private string _recapActionsText = string.Empty;
    private string _recapRageText = string.Empty;
    private string _recapLikesText = string.Empty;
    private string _recapTopGifterText = string.Empty;

    public bool EnableSessionRecap
    {
        get => _enableSessionRecap;
        set => SetField(ref _enableSessionRecap, value);
    }

    /// <summary>Backs the recap overlay visibility. Bindable, driven by the toggle and the session lifecycle.</summary>
    public bool IsRecapVisible
    {
        get => _isRecapVisible;
        set => SetField(ref _isRecapVisible, value);
    }

    public string RecapDurationText
    {
        get => _recapDurationText;
        private set => SetField(ref _recapDurationText, value);
    }

    public string RecapGiftsText
    {
        get => _recapGiftsText;
        private set => SetField(ref _recapGiftsText, value);
    }

    public string RecapActionsText
    {
        get => _recapActionsText;
        private set => SetField(ref _recapActionsText, value);
    }

    public string RecapRageText
    {
        get => _recapRageText;
        private set => SetField(ref _recapRageText, value);
    }

    public string RecapLikesText
    {
        get => _recapLikesText;
        private set => SetField(ref _recapLikesText, value);
    }

    public string RecapTopGifterText
    {
        get => _recapTopGifterText;
        private set => SetField(ref _recapTopGifterText, value);
    }

    /// <summary>Starts a fresh "This Stream" session on go-live: zeroed session counters + leaderboards.</summary>
    private void BeginSessionIfNeeded()
    {
        // Only the first go-live of a session resets anything. Later calls return until
        // EndSessionAndShowRecap clears the start time.
        if (_sessionStartUtc != null) return;
        _sessionStartUtc  = DateTime.UtcNow;
        _sessionActions   = 0;
        _sessionRage      = 0;
        _sessionLikes     = 0;
        Volatile.Write(ref _lastTotalLikes, 0);  // the new LIVE's like total seeds the likes triggers again
        _recapGiftCount   = 0;
        // Cleared under the same lock that TallySessionGifter and the recap use.
        lock (_sessionGiftersLock) _sessionGifters.Clear();
        _stats.BeginSession();
        _stats.RecordSession();  // counts this go-live toward the session count
        _wgStreamScores.Clear();
        ResetShockPassStreamUses();
        if (IsWordHuntPage && !_wordHuntShowLifetime) RefreshWordHuntLeaderboard();
        if (IsStatsPage && !_statsShowLifetime) RefreshStatsView();
    }

    /// <summary>Tally a gift into this-stream session totals for the recap overlay (distinct per gifter).</summary>
    private void TallySessionGifter(string username, int count, int diamondsPerUnit)
    {
        // Blank names and zero or negative counts are ignored.
        if (string.IsNullOrWhiteSpace(username) || count <= 0) return;
        _recapGiftCount += count;
        lock (_sessionGiftersLock)
        {
            _sessionGifters.TryGetValue(username, out var cur);
            // A new gifter starts from (0, 0). For example, 3 gifts at 5 diamonds each adds (3,
            // 15), while a negative per-unit price adds no diamonds.
            _sessionGifters[username] = (cur.Count + count, cur.Diamonds + (long)Math.Max(0, diamondsPerUnit) * count);
        }
    }

    /// <summary>Builds and shows the recap overlay — fires on the live→offline transition, but only for a real ≥1-min stream.</summary>
    private void EndSessionAndShowRecap()
    {
        if (_sessionStartUtc is not { } start) return;
        // Cleared first, so a repeated offline event returns at the check above and the next
        // go-live starts a fresh session.
        _sessionStartUtc = null;
        _stats.FlushNow();
        if (!EnableSessionRecap) return; // stats already flushed above — only the overlay pop-up box is skipped
        // Recap is only for an actual stream — require at least a minute, else a quick test/disconnect skips it.
        var durationSeconds = (DateTime.UtcNow - start).TotalSeconds;
        if (durationSeconds < 60) return;

        string topGifter;
        int topGifterGifts;
        long topGifterDiamonds;
        lock (_sessionGiftersLock)
        {
            // Most diamonds wins, with ties going to more gifts. With no gifters, FirstOrDefault
            // yields a null key and zero counts, which shows as "—" below.
            var top = _sessionGifters.OrderByDescending(kv => kv.Value.Diamonds).ThenByDescending(kv => kv.Value.Count).FirstOrDefault();
            topGifter = top.Key;
            topGifterDiamonds = top.Value.Diamonds;
            topGifterGifts = top.Value.Count;
        }

        // Tallies are copied into locals before the dispatcher call builds the texts.
        var gifts = _recapGiftCount;
        var actions = _sessionActions;
        var rage = _sessionRage;
        var likes = _sessionLikes;
        _dispatcher.Invoke(() =>
        {
            RecapDurationText = FormatDuration(durationSeconds);
            RecapGiftsText = $"{gifts:N0}";
            RecapActionsText = $"{actions:N0}";
            RecapRageText = $"{rage:N0}";
            RecapLikesText = $"{likes:N0}";
            RecapTopGifterText = string.IsNullOrWhiteSpace(topGifter) || topGifterGifts <= 0
                ? "—"
                : $"@{topGifter.TrimStart('@')} ({topGifterDiamonds:N0} 💎)";
            IsRecapVisible = true;
        });
    }
}
