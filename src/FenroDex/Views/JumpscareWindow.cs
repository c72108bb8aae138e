/*
 * Plays short overlay clips full-screen over the primary display and pre-buffers them while parked
 * off-screen. The first Show creates the window handle, which starts WebView2 initialisation once;
 * Play or WarmUp calls that arrive before it finishes only record the folder, file, volume or
 * prime list, and the init code replays them. Each switch of clip folder remaps the virtual host,
 * writes the player page into that folder and navigates to it; NavigationCompleted then starts the
 * waiting clip or, if none waits, the waiting prime. Every end path (page message, safety timer,
 * navigation or script failure) goes through Finish, which stops the page, hides the window and
 * raises PlaybackFinished.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace FenroDex.Views;

/// <summary>
/// Transparent, always-on-top, non-activating tool window that plays overlay clips in a WebView2.
///
/// The clip's folder is mapped to a virtual host and a small player page is written into it; a
/// clip is played by calling the page's playClip with the file name and volume. The page reports
/// the end (or an error) back, which hides the window; a safety timer does the same after the
/// maximum play time. WarmUp pre-buffers clips off-screen so the first real play is fast.
/// </summary>
public sealed class JumpscareWindow : Window
{
    /// <summary>
    /// Extended-style bits OR-ed into the window in OnSourceInitialized: a tool window stays out of
    /// Alt+Tab, and a no-activate window does not take focus from the app the user is in.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    private readonly WebView2 _web;
    /// <summary>
    /// Interval is set on every Play from maxSeconds; its tick ends playback even if the page never
    /// reports an end.
    /// </summary>
    private readonly DispatcherTimer _safety;
    /// <summary>
    /// Kept because initialisation waits until the window handle exists.
    /// </summary>
    private readonly string _userDataFolder;
    private bool _initStarted;       // InitWebViewAsync called (we call it at most once)
    private bool _playing;            // a clip is currently playing
    private bool _coreReady;          // EnsureCoreWebView2Async COMPLETED (not when it was merely called)
    private bool _initFailed;         // WebView2 runtime missing / init failed: nothing ever plays
    private bool _navigated;          // the virtual host is mapped and the player page has loaded
    private string? _currentDir;      // folder currently mapped to the virtual host
    private string? _pendingFile;     // clip waiting for the core / navigation before it can start
    /// <summary>
    /// Already clamped to 0..100; the player receives it divided by 100.
    /// </summary>
    private int _pendingVolume;
    private IReadOnlyList<string>? _pendingPrime; // clips waiting to be pre-buffered

    private const string ClipHost = "jsclip.fenrodex.local";
    /// <summary>
    /// The page is written into the clip folder itself, so clips load by relative file name from
    /// the same virtual host.
    /// </summary>
    private const string PlayerFileName = "__scplayer.html";
    /// <summary>
    /// Any failure inside playClip, a rejected play() promise, or the video's error event all post
    /// the same 'ended' message as a normal end.
    /// </summary>
    private const string PlayerHtml = """
        <!doctype html><html><head><meta charset="utf-8"><style>
          html,body{margin:0;width:100%;height:100%;background:transparent;overflow:hidden}
          #v{position:fixed;inset:0;width:100%;height:100%;object-fit:cover;background:transparent}
          #pool{position:fixed;left:-9999px;top:0;width:2px;height:2px;overflow:hidden;opacity:0}
        </style></head><body>
          <video id="v" playsinline></video>
          <div id="pool"></div>
          <script>
            var v = document.getElementById('v');
            function done(){ try{ window.chrome.webview.postMessage('ended'); }catch(e){} }
            v.addEventListener('ended', done);
            v.addEventListener('error', done);
            window.playClip = function(url, vol){
              try{
                v.pause();
                v.src = url;
                v.volume = Math.max(0, Math.min(1, vol));
                v.currentTime = 0;
                var p = v.play();
                if (p && p.catch) p.catch(function(){ done(); });
              }catch(e){ done(); }
            };
            window.stopClip = function(){ try{ v.pause(); v.removeAttribute('src'); v.load(); }catch(e){} };
            // Pre-buffer each clip in its own hidden, muted <video> so the FIRST real play doesn't pay the
            // cold cost (disk read + demux + VP9 decoder spin-up + first keyframe). Kept alive in the DOM so
            // the decoder + buffered data stay warm.
            window.primeClips = function(urls){
              try{
                var pool = document.getElementById('pool');
                pool.innerHTML = '';
                (urls||[]).forEach(function(u){
                  var pv = document.createElement('video');
                  pv.muted = true; pv.playsInline = true; pv.preload = 'auto';
                  pv.src = u;
                  try{ pv.load(); }catch(e){}
                  pool.appendChild(pv);
                });
              }catch(e){}
            };
          </script>
        </body></html>
        """;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(nint hwnd, int index, int newStyle);

    public event Action? PlaybackFinished;
    public event Action<string>? WebViewFailed;

    public JumpscareWindow(string userDataFolder)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;
        // Hidden until Play or WarmUp calls Show.
        Visibility = Visibility.Hidden;

        // With a transparent default background, the page's transparent body leaves only the video
        // frame visible.
        _web = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.Transparent };
        Content = _web;

        _safety = new DispatcherTimer();
        _safety.Tick += (_, _) => Finish();
        _userDataFolder = userDataFolder;
    }

    private async Task InitWebViewAsync(string userDataFolder)
    {
        try
        {
            if (string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null, null)))
                throw new InvalidOperationException("WebView2 Runtime is not installed.");

            Directory.CreateDirectory(userDataFolder);
            // Without this flag play() may be rejected for lacking a user gesture, and the page
            // would report an immediate end.
            var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            await _web.EnsureCoreWebView2Async(env);

            var core = _web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsZoomControlEnabled = false;

            // Any message from the page ends playback; BeginInvoke returns the handling to the UI
            // thread.
            core.WebMessageReceived += (_, _) => Dispatcher.BeginInvoke(new Action(Finish));
            core.NavigationCompleted += (_, e) =>
            {
                // A failed navigation drops both waiting requests so nothing starts later on a
                // broken page.
                if (!e.IsSuccess)
                {
                    _pendingFile = null;
                    _pendingPrime = null;
                    Finish();
                    return;
                }
                _navigated = true;
                // A waiting clip takes precedence; priming only runs when no clip is waiting.
                if (_pendingFile != null)
                {
                    var file = _pendingFile;
                    var volume = _pendingVolume;
                    _pendingFile = null;
                    StartClip(file, volume);
                    return;
                }
                if (_pendingPrime != null) RunPrime();
            };

            // Set only after the handlers are attached, then replays a request stored while
            // initialisation was running, e.g. a Play made right after the first Show.
            _coreReady = true;
            if (_pendingFile != null && _currentDir != null)
            {
                NavigateAndPlay(_currentDir, _pendingFile, _pendingVolume);
                return;
            }
            if (_pendingPrime != null && _currentDir != null)
                NavigateForPrime(_currentDir);
        }
        catch (Exception ex)
        {
            // Permanent: later Play calls end immediately and WarmUp does nothing.
            _coreReady = false;
            _initFailed = true;
            _pendingFile = null;
            _pendingPrime = null;
            try { Finish(); } catch { }
            try { Visibility = Visibility.Hidden; } catch { }
            WebViewFailed?.Invoke(ex.Message);
        }
    }

    public void Play(string filePath, int volume, int maxSeconds)
    {
        if (_initFailed)
        {
            PlaybackFinished?.Invoke();
            return;
        }

        Left = 0;
        Top = 0;
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
        Visibility = Visibility.Visible;
        // The first Show creates the handle and so triggers initialisation.
        if (!IsVisible) Show();

        _playing = true;
        // Any prime still waiting is dropped so it cannot run after this clip.
        _pendingPrime = null;
        _safety.Stop();
        // For example maxSeconds 0 gives a 1 s limit and 300 gives 120 s.
        _safety.Interval = TimeSpan.FromSeconds(Math.Clamp(maxSeconds, 1, 120));
        _safety.Start();

        var vol = Math.Clamp(volume, 0, 100);
        try
        {
            var dir = Path.GetDirectoryName(filePath) ?? string.Empty;
            var file = Path.GetFileName(filePath);
            if (!_coreReady || _web.CoreWebView2 == null)
            {
                // Started once the core is ready.
                _currentDir = dir;
                _pendingFile = file;
                _pendingVolume = vol;
                return;
            }
            // Same folder with the page loaded: the clip starts at once without reloading the
            // page.
            if (dir == _currentDir && _navigated)
                StartClip(file, vol);
            else
                NavigateAndPlay(dir, file, vol);
        }
        catch
        {
            Finish();
        }
    }

    private void NavigateAndPlay(string dir, string file, int volume)
    {
        try
        {
            var core = _web.CoreWebView2;
            if (core == null || string.IsNullOrEmpty(dir))
            {
                Finish();
                return;
            }
            // Cleared first; the clear throws nothing that matters when no mapping exists yet.
            try { core.ClearVirtualHostNameToFolderMapping(ClipHost); } catch { }
            core.SetVirtualHostNameToFolderMapping(ClipHost, dir, CoreWebView2HostResourceAccessKind.Allow);
            try { File.WriteAllText(Path.Combine(dir, PlayerFileName), PlayerHtml); } catch { }
            _currentDir = dir;
            // Reset until NavigationCompleted fires, which consumes _pendingFile and starts it.
            _navigated = false;
            _pendingFile = file;
            _pendingVolume = volume;
            core.Navigate($"https://{ClipHost}/{PlayerFileName}");
        }
        catch
        {
            Finish();
        }
    }

    private void StartClip(string file, int volume)
    {
        try
        {
            // Volume 35 becomes "0.35"; the invariant culture keeps the dot, since a comma would
            // split the JavaScript call into three arguments.
            var vol = (volume / 100d).ToString("0.###", CultureInfo.InvariantCulture);
            // The file name is URL-escaped (a space becomes %20), then quoted as a JavaScript
            // string; it resolves relative to the player page.
            var script = $"window.playClip({JsString(Uri.EscapeDataString(file))}, {vol});";
            _web.CoreWebView2?.ExecuteScriptAsync(script);
        }
        catch
        {
            Finish();
        }
    }

    /// <summary>Pre-buffers the given clips from a window parked off-screen; skipped while playing.</summary>
    public void WarmUp(string folder, IReadOnlyList<string> fileNames)
    {
        // Skipped while playing so parking the window off-screen never moves a visible clip.
        if (_initFailed || _playing || string.IsNullOrEmpty(folder) || fileNames == null || fileNames.Count == 0)
            return;

        // A 1x1 window far off-screen must still be shown so the handle and WebView2 get created.
        Left = -32000;
        Top = -32000;
        Width = 1;
        Height = 1;
        Visibility = Visibility.Visible;
        if (!IsVisible) Show();

        // Stored before branching so init or NavigationCompleted can pick it up if the page is not
        // ready.
        _pendingPrime = fileNames;
        try
        {
            if (!_coreReady || _web.CoreWebView2 == null)
            {
                _currentDir = folder;
                return;
            }
            if (folder == _currentDir && _navigated)
                RunPrime();
            else
                NavigateForPrime(folder);
        }
        catch
        {
            _pendingPrime = null;
            Visibility = Visibility.Hidden;
        }
    }

    private void NavigateForPrime(string folder)
    {
        try
        {
            var core = _web.CoreWebView2;
            if (core == null || string.IsNullOrEmpty(folder))
            {
                _pendingPrime = null;
                return;
            }
            try { core.ClearVirtualHostNameToFolderMapping(ClipHost); } catch { }
            core.SetVirtualHostNameToFolderMapping(ClipHost, folder, CoreWebView2HostResourceAccessKind.Allow);
            try { File.WriteAllText(Path.Combine(folder, PlayerFileName), PlayerHtml); } catch { }
            _currentDir = folder;
            _navigated = false;
            core.Navigate($"https://{ClipHost}/{PlayerFileName}");
        }
        catch
        {
            _pendingPrime = null;
            Visibility = Visibility.Hidden;
        }
    }

    private void RunPrime()
    {
        // Taken and cleared first, so a later navigation does not prime the same list again.
        var files = _pendingPrime;
        _pendingPrime = null;
        try
        {
            if (files != null && files.Count > 0)
            {
                var list = string.Join(",", files.Select(f => JsString(Uri.EscapeDataString(f))));
                _web.CoreWebView2?.ExecuteScriptAsync("window.primeClips && window.primeClips([" + list + "]);");
            }
        }
        catch { }
        // Re-hide only if a Play has not started in the meantime.
        if (!_playing) Visibility = Visibility.Hidden;
    }

    private void Finish()
    {
        // Finish is reached from the timer, page messages and failure paths; this guard turns
        // repeat calls after playback has ended into no-ops, so PlaybackFinished is raised once
        // per play.
        if (!_playing && Visibility == Visibility.Hidden) return;
        _playing = false;
        try { _safety.Stop(); } catch { }
        // The existence check skips the call when the player page has not loaded.
        try { _web.CoreWebView2?.ExecuteScriptAsync("window.stopClip && window.stopClip();"); } catch { }
        Visibility = Visibility.Hidden;
        PlaybackFinished?.Invoke();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        var style = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, style | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        // OnSourceInitialized can only start initialisation once, guarded by the flag.
        if (!_initStarted)
        {
            _initStarted = true;
            _ = InitWebViewAsync(_userDataFolder);
        }
    }

    public void ShutdownClose()
    {
        try { _safety.Stop(); } catch { }
        try { _web.Dispose(); } catch { }
        try { Close(); } catch { }
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the backslashes added for quotes are not doubled;
    /// a"b becomes "a\"b".
    /// </summary>
    private static string JsString(string s) =>
        "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
