/*
 * Runs a loopback HTTP endpoint for the TikFinity plugin through LoopbackWebHost, sending GET
 * /actions to the getActions callback and POST /exec to the exec callback given by the owner.
 * Start and Stop share one lock, so only one host is created or torn down at a time, and a failed
 * start leaves LastError set and the service not running. Each request first passes the origin
 * check, then is routed by method and path; anything else gets 404.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenroDex.Services;

/// <summary>
/// The local endpoint the TikFinity plugin calls, on <c>http://127.0.0.1:{port}</c>:
/// <c>GET /actions</c> lists this program's actions (<c>{"actions":[{"id","name"}]}</c>) and
/// <c>POST /exec</c> with <c>{"actionId","username","coins"}</c> runs one. A browser request
/// is answered only when its Origin is on <see cref="AllowedOrigins"/>; the last origin seen
/// is kept so it can be allow-listed in one click.
/// </summary>
public sealed class TikFinityServerService : IDisposable
{
    public sealed record ActionInfo(string Id, string Name);

    public sealed record ExecResult(bool Ok, string? Error = null);

    public sealed record ExecContext(string? Username, int Coins);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Func<IReadOnlyList<ActionInfo>> _getActions;
    private readonly Func<string, ExecContext, ExecResult> _exec;
    private readonly object _gate = new();
    private WebApplication? _app;
    private int _port;

    public TikFinityServerService(Func<IReadOnlyList<ActionInfo>> getActions, Func<string, ExecContext, ExecResult> exec)
    {
        _getActions = getActions;
        _exec = exec;
    }

    /// <summary>Browser origins allowed to call (scheme://host[:port], no trailing slash).</summary>
    public IReadOnlyCollection<string> AllowedOrigins { get; set; } = Array.Empty<string>();

    /// <summary>The Origin of the last browser request, allowed or not.</summary>
    public string? LastSeenOrigin { get; private set; }

    public bool IsRunning => _app is not null;

    public string? LastError { get; private set; }

    /// <summary>Starts on the port; a no-op when already running there, a restart when the port changed.</summary>
    public void Start(int port)
    {
        lock (_gate)
        {
            // Running on a different port stops the old host first, which releases its port before
            // the new one is bound.
            if (_app is not null && _port == port) return;
            StopCore();
            try
            {
                _app = LoopbackWebHost.Start(port, HandleAsync);
                // _port is set only after a successful start; when Start throws, _app stays null,
                // so the next Start call tries again.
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
        var req = ctx.Request;
        var res = ctx.Response;
        // A request with no Origin header skips the allow-list entirely and gets no CORS headers.
        string? origin = req.Headers.Origin;
        if (!string.IsNullOrEmpty(origin))
        {
            LastSeenOrigin = origin.TrimEnd('/');
            if (!AllowedOrigins.Contains(LastSeenOrigin, StringComparer.OrdinalIgnoreCase))
            {
                // The check comes before OPTIONS handling, so a preflight from an origin not on
                // the list also gets this 403.
                await Reply(res, StatusCodes.Status403Forbidden, new ExecResult(false, "Origin not allowed in FenroDex: " + LastSeenOrigin));
                return;
            }
            res.Headers["Access-Control-Allow-Origin"] = origin;
            res.Headers["Access-Control-Allow-Private-Network"] = "true";
            // The allowed-origin header changes with each caller, so caches must key the response
            // on Origin.
            res.Headers.Vary = "Origin";
        }

        if (HttpMethods.IsOptions(req.Method))
        {
            res.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            res.Headers["Access-Control-Allow-Headers"] = "Content-Type";
            res.StatusCode = StatusCodes.Status204NoContent;
            return;
        }

        if (HttpMethods.IsGet(req.Method) && req.Path == "/actions")
        {
            await Reply(res, StatusCodes.Status200OK, new { actions = _getActions() });
            return;
        }

        if (HttpMethods.IsPost(req.Method) && req.Path == "/exec")
        {
            ExecRequest? body;
            try
            {
                // Web defaults read camelCase names like "actionId"; a missing "coins" becomes 0,
                // and malformed or empty JSON throws and ends up as the 400 below.
                body = await JsonSerializer.DeserializeAsync<ExecRequest>(req.Body, Json);
            }
            catch (JsonException)
            {
                body = null;
            }
            if (string.IsNullOrWhiteSpace(body?.ActionId))
            {
                await Reply(res, StatusCodes.Status400BadRequest, new ExecResult(false, "actionId is required."));
                return;
            }
            var result = _exec(body.ActionId, new ExecContext(body.Username, body.Coins));
            // A callback that reports failure maps to 409, with the callback's error message in
            // the body.
            await Reply(res, result.Ok ? StatusCodes.Status200OK : StatusCodes.Status409Conflict, result);
            return;
        }

        res.StatusCode = StatusCodes.Status404NotFound;
    }

    private static Task Reply<T>(HttpResponse res, int status, T value)
    {
        res.StatusCode = status;
        // Uses the same Web options, so an ExecResult goes out as camelCase JSON, such as
        // {"ok":false,"error":"..."}.
        return res.WriteAsJsonAsync(value, Json);
    }

    private sealed record ExecRequest(string? ActionId, string? Username, int Coins);

    public void Dispose() => Stop();
}
