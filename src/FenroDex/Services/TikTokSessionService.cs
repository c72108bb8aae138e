using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;

namespace FenroDex.Services;

/// <summary>
/// The login state of the TikTok session: whether we are logged in and, when
/// we are, which datacenter the session belongs to.
/// </summary>
/// <param name="IsLoggedIn">Whether a <c>sessionid</c> exists.</param>
/// <param name="TargetIdc">
/// The session's <c>tt-target-idc</c> datacenter, or <c>null</c> if it's missing.
/// </param>
/// <param name="Detail">Short, human-readable status line for the Settings UI.</param>
public sealed record TikTokSessionState(bool IsLoggedIn, string? TargetIdc, string Detail)
{
    public static TikTokSessionState LoggedOut(string detail) => new(false, null, detail);
}

/// <summary>
/// Owns the TikTok login session: a persistent WebView2 profile, whose cookies
/// (<c>sessionid</c>, <c>tt-target-idc</c>) we read so the Settings tab can
/// show the login state.
/// </summary>
public sealed class TikTokSessionService : IDisposable
{
    public const string SessionCookie = "sessionid";
    public const string TargetIdcCookie = "tt-target-idc";

    /// <summary>User-data folder for the persistent TikTok profile.</summary>
    public static string ProfileFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FenroDex",
        "tiktok-profile");

    private CoreWebView2Environment? _environment;

    /// <summary>One hidden controller, kept for the service lifetime and reused
    /// for every cookie read and delete.</summary>
    private CoreWebView2Controller? _cookieController;

    private bool _disposed;

    /// <summary>True when the WebView2 runtime is present.</summary>
    public static bool IsRuntimeAvailable
    {
        get
        {
            try
            {
                // This throws when no runtime is installed, so any exception counts as
                // unavailable.
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Creates (once) and returns the CoreWebView2 environment for the
    /// TikTok profile folder.
    /// </summary>
    public async Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        if (_environment is not null)
        {
            return _environment;
        }

        Directory.CreateDirectory(ProfileFolder);

        var options = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments =
                "--disable-features=msWebOOUI,msPdfOOUI,msSmartScreenProtection " +
                "--disable-background-timer-throttling " +
                "--disable-backgrounding-occluded-windows " +
                "--disable-renderer-backgrounding",
        };

        // A null executable folder uses the installed runtime. ConfigureAwait(true) keeps the
        // continuation on the UI thread, where the WebView2 objects created from this environment
        // have to be used.
        _environment = await CoreWebView2Environment
            .CreateAsync(null, ProfileFolder, options)
            .ConfigureAwait(true);
        return _environment;
    }

    /// <summary>
    /// Reads the TikTok session cookies from the profile and reports
    /// whether we're logged in.
    /// </summary>
    public async Task<TikTokSessionState> GetStateAsync()
    {
        if (!IsRuntimeAvailable)
        {
            return TikTokSessionState.LoggedOut(
                "WebView2 runtime isn't installed — TikTok login is unavailable.");
        }

        try
        {
            var cookies = await GetTikTokCookiesAsync().ConfigureAwait(true);
            var session = Find(cookies, SessionCookie);
            // A sessionid that is present but blank counts as logged out.
            if (string.IsNullOrWhiteSpace(session?.Value))
            {
                return TikTokSessionState.LoggedOut("Not logged in.");
            }

            var dc = Find(cookies, TargetIdcCookie)?.Value;
            // A blank datacenter value is reported as null, never as an empty string.
            return new TikTokSessionState(true, string.IsNullOrWhiteSpace(dc) ? null : dc, "Logged in.");
        }
        catch (Exception ex)
        {
            // This method never throws. Any failure is reported as logged out, with the exception
            // message.
            return TikTokSessionState.LoggedOut("Couldn't read the TikTok session: " + ex.Message);
        }
    }

    /// <summary>
    /// Wipes every cookie in the TikTok profile (clears the login).
    /// </summary>
    public async Task ClearSessionAsync()
    {
        var core = await GetCookieCoreAsync().ConfigureAwait(true);
        core.CookieManager.DeleteAllCookies();
        // DeleteAllCookies returns nothing to await. The pause gives the delete time before a
        // caller reads cookies again.
        await Task.Delay(150).ConfigureAwait(true);
    }

    /// <summary>
    /// Deletes only the <c>ttwid</c> cookies of www.tiktok.com, leaving the
    /// <c>sessionid</c> in place.
    /// </summary>
    public async Task ClearStuckLoginCookiesAsync()
    {
        var core = await GetCookieCoreAsync().ConfigureAwait(true);
        var cookies = await core.CookieManager.GetCookiesAsync("https://www.tiktok.com").ConfigureAwait(true);
        foreach (var cookie in System.Linq.Enumerable.Where(
                     cookies, c => string.Equals(c.Name, "ttwid", StringComparison.OrdinalIgnoreCase)))
        {
            core.CookieManager.DeleteCookie(cookie);
        }
        await Task.Delay(100).ConfigureAwait(true);
    }

    /// <summary>
    /// "Log out / switch account": closes the cookie controller, drops the
    /// environment, releases the hidden host window and then deletes the
    /// profile folder, retrying until it is free or the timeout runs out.
    /// </summary>
    public async Task<bool> DeleteProfileFolderAsync(TimeSpan timeout, Action<string>? log = null)
    {
        // Order matters: the controller, environment and host window are released before the
        // delete, because WebView2's processes keep files in the profile folder locked while they
        // run.
        CloseCookieController();
        // With the environment cleared, the next GetEnvironmentAsync recreates the profile folder
        // and a new environment.
        _environment = null;
        HeadlessHost.Release();
        return await DeleteFolderWithRetryAsync(ProfileFolder, timeout, log).ConfigureAwait(true);
    }

    /// <summary>Retries the delete until WebView2's native processes release
    /// their profile locks (bounded; logs only on the losing path or retries).</summary>
    public static async Task<bool> DeleteFolderWithRetryAsync(
        string folder, TimeSpan timeout, Action<string>? log = null)
    {
        var deadline = DateTime.UtcNow + timeout;
        var attempt = 0;
        Exception? last = null;
        while (true)
        {
            attempt++;
            try
            {
                // A missing folder counts as success. This also covers a folder that an earlier,
                // partly failed attempt finished removing.
                if (!Directory.Exists(folder))
                {
                    return true;
                }
                Directory.Delete(folder, recursive: true);
                // Only a success after retries is logged. A first-try success stays silent.
                if (attempt > 1)
                {
                    log?.Invoke($"[TikTok] profile deleted on attempt {attempt}");
                }
                return true;
            }
            catch (Exception ex)
            {
                last = ex;
                if (DateTime.UtcNow >= deadline)
                {
                    break;
                }
                // Each failure waits 250 ms, so a 5 s timeout gives about 20 retries after the
                // first attempt. The deadline is only checked after a failure, so at least one
                // attempt always runs, even with a zero timeout.
                await Task.Delay(250);
            }
        }
        log?.Invoke($"[TikTok] profile still locked after {timeout.TotalSeconds:0}s " +
                    $"({attempt} attempts): {last?.Message}");
        return false;
    }

    /// <summary>Marks the profile for deletion on the NEXT app start (the marker
    /// file survives this run; <see cref="TryDeleteMarkedProfileAtStartup"/>
    /// honours it).</summary>
    public static void MarkProfileForDeletionAtStartup() => MarkForDeletion(PendingResetMarker);

    /// <summary>Writes a marker file at the given path.</summary>
    public static void MarkForDeletion(string markerPath)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
            // Only the file's existence is checked. The timestamp is just its content.
            File.WriteAllText(markerPath, DateTime.UtcNow.ToString("o"));
        }
        catch
        {
            // Best-effort marker.
        }
    }

    /// <summary>Deletes the profile now if a previous run marked it (startup).</summary>
    public static bool TryDeleteMarkedProfileAtStartup() =>
        TryDeleteMarked(PendingResetMarker, ProfileFolder);

    /// <summary>Honours a marker file: delete the marker, then the folder.</summary>
    public static bool TryDeleteMarked(string markerPath, string folder)
    {
        try
        {
            if (!File.Exists(markerPath))
            {
                return false;
            }
            // The marker goes first, so a folder delete that throws leaves no marker behind and
            // the next start does not try again.
            File.Delete(markerPath);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The marker sits next to the profile folder, not inside it, so deleting the folder leaves the
    /// marker untouched.
    /// </summary>
    private static string PendingResetMarker => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FenroDex",
        "tiktok-profile-reset.pending");

    private async Task<System.Collections.Generic.IReadOnlyList<CoreWebView2Cookie>> GetTikTokCookiesAsync()
    {
        var core = await GetCookieCoreAsync().ConfigureAwait(true);
        return await core.CookieManager.GetCookiesAsync("https://www.tiktok.com").ConfigureAwait(true);
    }

    private static CoreWebView2Cookie? Find(
        System.Collections.Generic.IReadOnlyList<CoreWebView2Cookie> cookies, string name) =>
        System.Linq.Enumerable.FirstOrDefault(
            cookies,
            c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A single, reusable hidden controller for cookie
    /// reads/deletes (see <see cref="_cookieController"/>).</summary>
    private async Task<CoreWebView2> GetCookieCoreAsync()
    {
        if (_cookieController is not null)
        {
            return _cookieController.CoreWebView2;
        }
        var env = await GetEnvironmentAsync().ConfigureAwait(true);
        _cookieController = await env.CreateCoreWebView2ControllerAsync(HeadlessHost.Handle).ConfigureAwait(true);
        // The controller is used only for its CookieManager and is never shown.
        _cookieController.IsVisible = false;
        return _cookieController.CoreWebView2;
    }

    private void CloseCookieController()
    {
        try
        {
            _cookieController?.Close();
        }
        catch
        {
            // Best-effort cleanup.
        }
        _cookieController = null;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so repeated Dispose calls do nothing.
        _disposed = true;
        CloseCookieController();
        _environment = null;
        HeadlessHost.Release();
    }
}

/// <summary>
/// A process-wide, never-shown 1×1 WPF <see cref="HwndSource"/> that parents
/// the hidden WebView2 controllers.
/// </summary>
internal static class HeadlessHost
{
    /// <summary>
    /// The flag has the top bit set and does not fit in int. The unchecked cast keeps the bit
    /// pattern as a negative value.
    /// </summary>
    private const int WS_POPUP    = unchecked((int)0x80000000);

    private static HwndSource? _source;

    public static nint Handle
    {
        get
        {
            if (_source is not null)
            {
                return _source.Handle;
            }

            var parameters = new HwndSourceParameters("FenroDex.TikTokHeadless")
            {
                Width      = 1,
                Height     = 1,
                PositionX  = -32000,
                PositionY  = -32000,
                WindowStyle = WS_POPUP,
            };

            _source = new HwndSource(parameters);
            return _source.Handle;
        }
    }

    public static void Release()
    {
        try
        {
            _source?.Dispose();
        }
        catch
        {
            // Best-effort cleanup.
        }

        // Once released, the next Handle read creates a fresh window.
        _source = null;
    }
}
