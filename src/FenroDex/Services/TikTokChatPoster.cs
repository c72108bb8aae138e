using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace FenroDex.Services;

/// <summary>
/// Posts announcements into the streamer's own TikTok LIVE chat, as the account logged in
/// through <see cref="TikTokSessionService"/>: a hidden WebView2 on that profile opens
/// <c>tiktok.com/@user/live</c>, focuses the chat box and types the line with trusted input
/// events. Posts go one at a time and are held to a minimum gap, a per-minute ceiling and a
/// duplicate window. UI thread only (WebView2).
/// </summary>
public sealed class TikTokChatPoster : IDisposable
{
    /// <summary>Outcome of a post. <see cref="Throttled"/>: held by the rate limits, try later.</summary>
    public sealed record PostResult(bool Success, bool Throttled, string Detail);

    private const string ChatBox = "[data-e2e='comment-input'] [contenteditable], div[contenteditable='plaintext-only'], div[contenteditable='true']";
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(30);
    private static readonly Regex RoomIdRx = new("\"roomId\"\\s*:\\s*\"(\\d+)\"", RegexOptions.Compiled);

    private readonly TikTokSessionService _session;
    private readonly Action<string> _log;
    private readonly SemaphoreSlim _queue = new(1, 1);
    private readonly List<DateTime> _sentUtc = new();
    private readonly Dictionary<string, DateTime> _lastTextUtc = new(StringComparer.Ordinal);
    private CoreWebView2Controller? _controller;
    private string? _loadedTarget;
    private bool _disposed;

    public TikTokChatPoster(TikTokSessionService session, Action<string> log)
    {
        _session = session;
        _log = log;
    }

    /// <summary>Minimum seconds between two posts (0 = none).</summary>
    public int MinIntervalSeconds { get; set; }

    /// <summary>Most posts in any 60 seconds (0 = no ceiling).</summary>
    public int MaxPerMinute { get; set; }

    /// <summary>Seconds an identical line is held back for (0 = never).</summary>
    public int DuplicateWindowSeconds { get; set; }

    /// <summary>The room the app is connected to; a LIVE page showing another room is not posted to.</summary>
    public string? ExpectedRoomId { get; set; }

    /// <summary>Posts one announcement, within the rate limits.</summary>
    public Task<PostResult> EnqueueAsync(string target, string text) => PostAsync(target, text, limited: true);

    /// <summary>Posts a test line now, past the rate limits (it still counts toward them).</summary>
    public Task<PostResult> SendTestAsync(string target, string text) => PostAsync(target, text, limited: false);

    private async Task<PostResult> PostAsync(string target, string text, bool limited)
    {
        var user = (target ?? string.Empty).Trim().TrimStart('@');
        text = (text ?? string.Empty).Trim();
        if (user.Length == 0) return new PostResult(false, false, "no TikTok username to post to");
        if (text.Length == 0) return new PostResult(false, false, "empty message");

        await _queue.WaitAsync().ConfigureAwait(true);
        try
        {
            if (_disposed) return new PostResult(false, false, "poster closed");
            var now = DateTime.UtcNow;
            if (limited && HeldBack(text, now) is { } held) return held;

            var result = await SendAsync(user, text).ConfigureAwait(true);
            if (result.Success)
            {
                _sentUtc.Add(DateTime.UtcNow);
                _lastTextUtc[text] = DateTime.UtcNow;
            }
            return result;
        }
        catch (Exception ex)
        {
            _log("[TikTok] post failed: " + ex.Message);
            CloseWindow();
            return new PostResult(false, false, ex.Message);
        }
        finally
        {
            _queue.Release();
        }
    }

    /// <summary>The rate-limit verdict for a line now, or null when it may go.</summary>
    private PostResult? HeldBack(string text, DateTime now)
    {
        if (DuplicateWindowSeconds > 0 && _lastTextUtc.TryGetValue(text, out var last)
            && (now - last).TotalSeconds < DuplicateWindowSeconds)
            return new PostResult(false, false, $"same message sent {(now - last).TotalSeconds:0}s ago");
        if (MinIntervalSeconds > 0 && _sentUtc.Count > 0)
        {
            var wait = MinIntervalSeconds - (now - _sentUtc[^1]).TotalSeconds;
            if (wait > 0) return new PostResult(false, true, $"rate limit: next post in {Math.Ceiling(wait):0}s");
        }
        _sentUtc.RemoveAll(t => now - t >= TimeSpan.FromMinutes(1));
        if (MaxPerMinute > 0 && _sentUtc.Count >= MaxPerMinute)
            return new PostResult(false, true, $"rate limit: {MaxPerMinute} posts a minute");
        return null;
    }

    private async Task<PostResult> SendAsync(string user, string text)
    {
        var core = await OpenLiveAsync(user).ConfigureAwait(true);

        if (!string.IsNullOrEmpty(ExpectedRoomId))
        {
            var html = JsonSerializer.Deserialize<string>(
                await core.ExecuteScriptAsync("document.documentElement.outerHTML").ConfigureAwait(true)) ?? string.Empty;
            var m = RoomIdRx.Match(html);
            if (m.Success && m.Groups[1].Value != ExpectedRoomId)
                return new PostResult(false, false, $"@{user}'s LIVE page shows room {m.Groups[1].Value}, not the connected room {ExpectedRoomId}");
        }

        if (!await FocusChatBoxAsync(core).ConfigureAwait(true))
            return new PostResult(false, false, "the LIVE chat box wasn't found (is the stream live and the account logged in?)");

        await core.CallDevToolsProtocolMethodAsync("Input.insertText", JsonSerializer.Serialize(new { text })).ConfigureAwait(true);
        const string enter = "\"key\":\"Enter\",\"code\":\"Enter\",\"windowsVirtualKeyCode\":13";
        await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyDown\",\"text\":\"\\r\"," + enter + "}").ConfigureAwait(true);
        await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyUp\"," + enter + "}").ConfigureAwait(true);

        // The box empties once TikTok has taken the line.
        for (var i = 0; i < 20; i++)
        {
            await Task.Delay(150).ConfigureAwait(true);
            var left = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(
                $"(document.querySelector(\"{ChatBox}\")?.innerText ?? '').trim()").ConfigureAwait(true));
            if (string.IsNullOrEmpty(left)) return new PostResult(true, false, "sent");
        }
        await core.ExecuteScriptAsync($"(() => {{ const b = document.querySelector(\"{ChatBox}\"); if (b) b.textContent = ''; }})()").ConfigureAwait(true);
        return new PostResult(false, false, "TikTok didn't take the message (chat muted or a slow-mode limit?)");
    }

    /// <summary>The hidden page on @user's LIVE, loaded once and reused.</summary>
    private async Task<CoreWebView2> OpenLiveAsync(string user)
    {
        if (_controller is null)
        {
            var env = await _session.GetEnvironmentAsync().ConfigureAwait(true);
            _controller = await env.CreateCoreWebView2ControllerAsync(HeadlessHost.Handle).ConfigureAwait(true);
            _controller.IsVisible = false;
            _controller.CoreWebView2.IsMuted = true;
            _loadedTarget = null;
        }
        var core = _controller.CoreWebView2;
        if (string.Equals(_loadedTarget, user, StringComparison.OrdinalIgnoreCase)) return core;

        var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnDone(object? s, CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult(e.IsSuccess);
        core.NavigationCompleted += OnDone;
        try
        {
            core.Navigate("https://www.tiktok.com/@" + Uri.EscapeDataString(user) + "/live");
            var done = await Task.WhenAny(loaded.Task, Task.Delay(LoadTimeout)).ConfigureAwait(true);
            if (done != loaded.Task || !loaded.Task.Result)
                throw new InvalidOperationException($"@{user}'s LIVE page didn't load");
        }
        finally
        {
            core.NavigationCompleted -= OnDone;
        }
        _loadedTarget = user;
        _log($"[TikTok] chat poster opened @{user}'s LIVE");
        return core;
    }

    /// <summary>Waits for the chat box to render, then focuses it.</summary>
    private static async Task<bool> FocusChatBoxAsync(CoreWebView2 core)
    {
        var until = DateTime.UtcNow + LoadTimeout;
        while (DateTime.UtcNow < until)
        {
            var found = await core.ExecuteScriptAsync(
                $"(() => {{ const b = document.querySelector(\"{ChatBox}\"); if (!b) return false; b.focus(); return true; }})()").ConfigureAwait(true);
            if (found == "true") return true;
            await Task.Delay(500).ConfigureAwait(true);
        }
        return false;
    }

    /// <summary>Closes the hidden page; the next post opens it again.</summary>
    public void CloseWindow()
    {
        try
        {
            _controller?.Close();
        }
        catch
        {
            // Best-effort cleanup.
        }
        _controller = null;
        _loadedTarget = null;
    }

    public void Dispose()
    {
        _disposed = true;
        CloseWindow();
    }
}
