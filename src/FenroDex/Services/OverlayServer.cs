using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

namespace FenroDex.Services.OverlayServer;

/// <summary>
/// Serves the overlay folder (the pages and the <c>*-state.json</c> files the app writes there)
/// on <c>http://127.0.0.1:{port}/</c> for OBS / TikTok Studio browser sources. Also serves the
/// cached gift icons at <c>/gift-icon/{file}</c> and the current jumpscare clip at
/// <c>/jumpscare-media</c>. Loopback only; nothing outside the two folders is served.
/// </summary>
public sealed class OverlayServer : IDisposable
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();
    private readonly string _root;
    private readonly string _giftIconFolder;
    private readonly object _gate = new();
    private WebApplication? _app;
    private int _port;
    private long _plinkoReads;

    public OverlayServer(string overlayFolder, string giftIconFolder)
    {
        _root = Path.GetFullPath(overlayFolder);
        _giftIconFolder = Path.GetFullPath(giftIconFolder);
    }

    public bool IsRunning => _app is not null;

    /// <summary>Why the last start failed; null once it runs.</summary>
    public string? LastError { get; private set; }

    /// <summary>The playable local clip of the current jumpscare, served at /jumpscare-media.</summary>
    public string? JumpscareMediaPath { get; set; }

    /// <summary>When an overlay last read plinko-state.json (UTC), and how often it has.</summary>
    public DateTime? LastPlinkoReadUtc { get; private set; }
    public long PlinkoReads => Interlocked.Read(ref _plinkoReads);
    public DateTime? LastFishingReadUtc { get; private set; }
    public DateTime? LastShockBoxReadUtc { get; private set; }

    /// <summary>Starts on the port; a no-op when already running there, a restart when the port changed.</summary>
    public void Start(int port)
    {
        lock (_gate)
        {
            if (_app is not null && _port == port) return;
            StopCore();
            try
            {
                Directory.CreateDirectory(_root);
                _app = LoopbackWebHost.Start(port, HandleAsync);
                _port = port;
                LastError = null;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
        }
    }

    public void Stop()
    {
        lock (_gate) StopCore();
    }

    private void StopCore()
    {
        LoopbackWebHost.Stop(_app);
        _app = null;
    }

    private async Task HandleAsync(HttpContext ctx)
    {
        var res = ctx.Response;
        // The hosted overlay pages (https://…/overlays/x.html?port=N) read the state from here.
        res.Headers["Access-Control-Allow-Origin"] = "*";
        res.Headers["Access-Control-Allow-Private-Network"] = "true";
        res.Headers.CacheControl = "no-store";
        if (HttpMethods.IsOptions(ctx.Request.Method))
        {
            res.StatusCode = StatusCodes.Status204NoContent;
            return;
        }
        if (!HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method))
        {
            res.StatusCode = StatusCodes.Status405MethodNotAllowed;
            return;
        }

        var path = Uri.UnescapeDataString(ctx.Request.Path.Value ?? "/").TrimStart('/');
        if (path == "jumpscare-media")
        {
            var media = JumpscareMediaPath;
            if (string.IsNullOrEmpty(media) || !File.Exists(media))
            {
                res.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            await Results.File(media, ContentTypeOf(media), enableRangeProcessing: true).ExecuteAsync(ctx);
            return;
        }

        var file = path.StartsWith("gift-icon/", StringComparison.Ordinal)
            ? Inside(_giftIconFolder, path["gift-icon/".Length..])
            : Inside(_root, path);
        if (file is null || !File.Exists(file))
        {
            res.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        CountRead(Path.GetFileName(file));
        byte[] body;
        // Shared read: the app replaces these files by an atomic move while overlays poll them.
        await using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            body = new byte[fs.Length];
            await fs.ReadExactlyAsync(body);
        }
        res.ContentType = ContentTypeOf(file);
        res.ContentLength = body.Length;
        if (!HttpMethods.IsHead(ctx.Request.Method))
            await res.Body.WriteAsync(body);
    }

    /// <summary>The full path of a request inside a folder, or null when it points outside it.</summary>
    private static string? Inside(string folder, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(folder, relative));
        return full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    private void CountRead(string fileName)
    {
        var now = DateTime.UtcNow;
        switch (fileName.ToLowerInvariant())
        {
            case "plinko-state.json":
                LastPlinkoReadUtc = now;
                Interlocked.Increment(ref _plinkoReads);
                break;
            case "fishing-state.json":
                LastFishingReadUtc = now;
                break;
            case "shockbox-state.json":
                LastShockBoxReadUtc = now;
                break;
        }
    }

    private static string ContentTypeOf(string path)
    {
        if (!ContentTypes.TryGetContentType(path, out var type)) return "application/octet-stream";
        return type.StartsWith("text/", StringComparison.Ordinal) || type == "application/json" ? type + "; charset=utf-8" : type;
    }

    public void Dispose() => Stop();
}
