using System.IO;
using FenroDex.Models;
using FenroDex.Views;

namespace FenroDex.Services;

/// <summary>
/// The WebView2 jumpscare host: plays clips in the jumpscare window and pre-buffers the bundled
/// pack's clips there (decrypted first) so the first trigger starts at once. The window is the
/// view model's, made on first use; the pack only closes it when told to.
/// </summary>
public sealed class JumpscarePack
{
    private readonly Func<JumpscareWindow> _host;
    private readonly JumpscareService _clips;
    private readonly EncryptedPackJumpscareSource _pack;
    private readonly Func<int> _maxSeconds;
    private bool _disposed;

    public JumpscarePack(Func<JumpscareWindow> host, EncryptedPackJumpscareSource pack, JumpscareService clips, Func<int> maxSeconds)
    {
        _host = host;
        _pack = pack;
        _clips = clips;
        _maxSeconds = maxSeconds;
    }

    /// <summary>The pack's clips are decrypted and buffered in the window.</summary>
    public bool IsWarmed { get; private set; }

    /// <summary>Decrypts the pack's clips (on the calling thread), then has the window pre-buffer them.</summary>
    public async Task WarmUpAsync()
    {
        // Only the pack's own non-random clips are pre-buffered, and only those whose decrypted
        // file already exists on disk.
        var paths = _clips.Clips
            .Where(c => !c.IsRandom && string.Equals(c.SourceName, _pack.Name, StringComparison.OrdinalIgnoreCase))
            .Select(_clips.ResolvePlayablePath)
            .Where(p => !string.IsNullOrEmpty(p) && File.Exists(p))
            .Select(p => p!)
            .ToList();
        if (paths.Count == 0 || _disposed) return;

        // The window gets a single folder, taken from the first path, plus bare file names, so
        // every pack clip is expected to resolve into that one folder.
        var folder = Path.GetDirectoryName(paths[0]) ?? string.Empty;
        var files = paths.Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList();
        var app = System.Windows.Application.Current;
        if (app is null) return;
        // _disposed is checked again on the UI thread because Dispose can run while this call
        // waits; IsWarmed stays false if that happens.
        await app.Dispatcher.InvokeAsync(() => { if (!_disposed) _host().WarmUp(folder, files); });
        IsWarmed = !_disposed;
    }

    /// <summary>Starts the clip in the window (on the UI thread); false when it couldn't be started.</summary>
    public async Task<bool> PlayAsync(string path, int volume)
    {
        if (_disposed) return false;
        var app = System.Windows.Application.Current;
        if (app is null) return false;
        try
        {
            // The length cap is clamped to 1..120 seconds, so 0 becomes 1 and 300 becomes 120.
            await app.Dispatcher.InvokeAsync(() => _host().Play(path, volume, Math.Clamp(_maxSeconds(), 1, 120)));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Stops using the window; <paramref name="closeHost"/> also closes it.</summary>
    public void Dispose(bool closeHost)
    {
        _disposed = true;
        IsWarmed = false;
        // The window belongs to the view model and can outlive the pack, so it is closed only on
        // request.
        if (closeHost) _host().ShutdownClose();
    }
}
