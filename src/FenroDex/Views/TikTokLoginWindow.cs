using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using FenroDex.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FenroDex.Views;

/// <summary>
/// TikTok's own login page, in a WebView2 on the persistent TikTok profile, so the session cookie it
/// sets is the one TikTokSessionService reads. The window closes itself once the session cookie is
/// there (LoggedIn, with the @name read from the page when it shows one). With clearFirst it opens
/// TikTok's logout page instead, so the session also ends on TikTok's side, and closes after it loads.
/// </summary>
public sealed class TikTokLoginWindow : Window
{
    private const string LoginUrl = "https://www.tiktok.com/login";
    private const string LogoutUrl = "https://www.tiktok.com/logout";

    private readonly TikTokSessionService _session;
    private readonly bool _clearFirst;
    private readonly WebView2 _web = new();
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(1) };

    public TikTokLoginWindow(TikTokSessionService session, bool clearFirst)
    {
        _session = session;
        _clearFirst = clearFirst;
        Title = clearFirst ? "FenroDex — logging out of TikTok" : "FenroDex — log in to TikTok";
        Width = 480;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = _web;
        Loaded += async (_, _) => await StartAsync();
        // Stopping the timer first keeps a pending tick from reaching the disposed WebView2.
        Closed += (_, _) => { _poll.Stop(); _web.Dispose(); };
        _poll.Tick += async (_, _) => await CheckLoginAsync();
    }

    /// <summary>Why the page couldn't open (WebView2 failed to start), or null.</summary>
    public string? Error { get; private set; }

    /// <summary>The session cookie was set while the window was open.</summary>
    public bool LoggedIn { get; private set; }

    /// <summary>The @username the logged-in page showed, when it could be read.</summary>
    public string? DetectedUsername { get; private set; }

    private async Task StartAsync()
    {
        try
        {
            var env = await _session.GetEnvironmentAsync();
            await _web.EnsureCoreWebView2Async(env);
            if (_clearFirst)
            {
                // Subscribing before Navigate means the logout page's completion closes the
                // window.
                _web.CoreWebView2.NavigationCompleted += (_, _) => Close();
                _web.CoreWebView2.Navigate(LogoutUrl);
                return;
            }
            _web.CoreWebView2.Navigate(LoginUrl);
            // Only login mode polls; logout mode closes on navigation instead.
            _poll.Start();
        }
        catch (Exception ex)
        {
            // The window closes with Error set, and LoggedIn stays false.
            Error = ex.Message;
            Close();
        }
    }

    private async Task CheckLoginAsync()
    {
        if (_web.CoreWebView2 is null) return;
        // The timer stays stopped during the async cookie read so ticks never overlap. Each path
        // below either restarts it or closes the window.
        _poll.Stop();
        try
        {
            var cookies = await _web.CoreWebView2.CookieManager.GetCookiesAsync("https://www.tiktok.com");
            // A session cookie with a blank value still counts as logged out.
            if (!cookies.Any(c => c.Name == TikTokSessionService.SessionCookie && !string.IsNullOrWhiteSpace(c.Value)))
            {
                _poll.Start();
                return;
            }
            LoggedIn = true;
            DetectedUsername = await ReadUsernameAsync(_web.CoreWebView2);
            Close();
        }
        catch (Exception)
        {
            // A failed cookie read is retried on the next one-second tick.
            _poll.Start();
        }
    }

    // The logged-in page links the profile as "/@name"; the first such link is the account's own.
    private static async Task<string?> ReadUsernameAsync(CoreWebView2 core)
    {
        // ExecuteScriptAsync returns the result JSON-encoded, quotes included, so the regex
        // extracts the name instead of using the raw string.
        string json = await core.ExecuteScriptAsync(
            "(Array.from(document.querySelectorAll('a[href*=\"/@\"]')).map(a => a.getAttribute('href'))[0]) || ''");
        // The match stops at any character outside letters, digits, dot and underscore, such as
        // "?" or "/". No link gives '' and so null.
        var m = Regex.Match(json, @"/@([A-Za-z0-9._]+)");
        return m.Success ? m.Groups[1].Value : null;
    }
}
