using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace FenroDex.Services;

/// <summary>
/// Talks to OpenShock and drives shockers over its API, authenticated with an
/// <c>OpenShockToken</c> API token. The REST calls share one <see cref="HttpClient"/>.
/// <para>
/// <b>Two entry points.</b> <c>POST /2/shockers/control</c> takes several shockers
/// per call. <b>Live</b> (<c>wss://…/1/hubs/user</c>) is a SignalR hub connection that
/// sends one frame per command for all chosen shockers; it reconnects with backoff.
/// </para>
/// </summary>
public sealed class OpenShockService : IDisposable
{
    public const string DefaultServer = "https://api.openshock.app";
    public const int MinDurationMs = 300;
    public const int MaxDurationMs = 65_535;
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan[] ReconnectDelays =
    {
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60),
    };
    /// <summary>SignalR's record terminator: every JSON message ends with this character.</summary>
    private const char RecordSeparator = '\u001E';
    /// <summary>The name this client identifies itself with (user agent and custom name).</summary>
    private const string CustomName = "FenroDex";
    /// <summary>
    /// One client is shared by every REST call, and its 10s timeout covers each whole request.
    /// </summary>
    private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;
    private string _server = DefaultServer;
    private string _token = string.Empty;
    private string _liveServer = string.Empty;
    private string _liveToken = string.Empty;
    private bool _disposed;
    private bool _intentionalDisconnect;
    private int _reconnectAttempt;
    private int _generation;
    private int _invocationId;
    /// <summary>
    /// Volatile because the listen loop writes it while IsConnected and the ping loop read it from
    /// other threads.
    /// </summary>
    private volatile bool _handshakeDone;

    /// <summary>True only once the hub handshake has been accepted.</summary>
    public bool IsConnected => _socket?.State == WebSocketState.Open && _handshakeDone;

    public event Action<string>? OnLog;
    public event Action<bool>? OnConnectionChanged;
    /// <summary>Live presence from OpenShock: (hubId, isOnline).</summary>
    public event Action<string, bool>? OnHubStatus;
    /// <summary>Controls OpenShock reported as sent: (shocker, type, intensity, durationMs).</summary>
    public event Action<IReadOnlyList<(string Shocker, string Type, int Intensity, int Duration)>>? OnControlLog;
    /// <summary>Fires when the hub refuses the token, so the UI can say so instead of reconnecting forever.</summary>
    public event Action<string>? OnAuthFailed;

    /// <summary>
    /// Trims whitespace and the trailing slash and adds <c>https://</c> when no scheme is given;
    /// empty becomes the default cloud server.
    /// </summary>
    public static string NormalizeServer(string? server)
    {
        var trimmed = (server ?? string.Empty).Trim().TrimEnd('/');
        if (trimmed.Length == 0) return DefaultServer;
        if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            trimmed = "https://" + trimmed;
        return trimmed;
    }

    /// <summary>
    /// The hubs this token owns, with their shockers.
    /// On any failure, returns null plus a short reason suitable for the status line.
    /// </summary>
    public static async Task<(List<OpenShockHub>? Hubs, string? Error)> FetchShockersAsync(
        string server,
        string token,
        CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, NormalizeServer(server) + "/1/shockers/own");
            AddHeaders(request, token);
            using var response = await s_http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status check so the error description can quote it.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (null, DescribeHttpError((int)response.StatusCode, body));
            return (ParseOwnShockers(body), null);
        }
        catch (TaskCanceledException)
        {
            return (null, "OpenShock didn't answer in time.");
        }
        catch (HttpRequestException ex)
        {
            return (null, $"Couldn't reach OpenShock: {ex.Message}");
        }
        catch (JsonException)
        {
            return (null, "OpenShock sent a reply that couldn't be read.");
        }
    }

    /// <summary>The token owner's display name (<c>/1/users/self</c>), or null when it can't be read.</summary>
    public static async Task<string?> FetchAccountNameAsync(
        string server,
        string token,
        CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, NormalizeServer(server) + "/1/users/self");
            AddHeaders(request, token);
            using var response = await s_http.SendAsync(request, ct).ConfigureAwait(false);
            // Any failure, including a thrown exception, gives null rather than an error message.
            if (!response.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return doc.RootElement.TryGetProperty("data", out var data)
                && data.TryGetProperty("name", out var name)
                    ? name.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the shocker list out of an <c>/1/shockers/own</c> reply
    /// (the wrapped <c>{"data":[…]}</c> shape or a bare array).
    /// </summary>
    public static List<OpenShockHub> ParseOwnShockers(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Both the wrapped {"data":[…]} reply and a bare array are accepted.
        var data = root.TryGetProperty("data", out var d) ? d : root;
        var hubs = new List<OpenShockHub>();
        // Any other shape yields an empty list rather than an error.
        if (data.ValueKind != JsonValueKind.Array) return hubs;
        foreach (var hub in data.EnumerateArray())
        {
            var shockers = new List<OpenShockShocker>();
            if (hub.TryGetProperty("shockers", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var sh in arr.EnumerateArray())
                {
                    var id = Str(sh, "id");
                    // Shockers without an id are skipped. Hubs are kept even when their id is
                    // empty.
                    if (id.Length == 0) continue;
                    shockers.Add(new OpenShockShocker(
                        id,
                        Str(sh, "name"),
                        Str(sh, "model"),
                        sh.TryGetProperty("isPaused", out var paused) && paused.ValueKind == JsonValueKind.True));
                }
            }
            hubs.Add(new OpenShockHub(Str(hub, "id"), Str(hub, "name"), shockers));
        }
        return hubs;
    }

    /// <summary>
    /// Numbers come back as their raw text, so 42 becomes "42". Null, objects and a missing
    /// property all give "".
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.GetRawText(),
                _ => "",
            }
            : "";

    /// <summary>
    /// Sends one control message to any number of shockers in a single request
    /// (<c>POST /2/shockers/control</c>).
    /// Returns a per-shocker success array, index-aligned with <paramref name="shockerIds"/>.
    /// <para>
    /// If the one request fails, each shocker is retried on its own to find out which
    /// couldn't take it — except for a single shocker, a 401, a 429 or an unreachable server.
    /// </para>
    /// </summary>
    public async Task<bool[]> SendControlRestAsync(IReadOnlyList<string> shockerIds, string mode, int intensity, int durationMs)
    {
        var results = new bool[shockerIds.Count];
        // An empty list or a blank token returns all false without making any request.
        if (shockerIds.Count == 0 || _token.Length == 0) return results;

        var (ok, status, reason) = await PostControlAsync(shockerIds, mode, intensity, durationMs).ConfigureAwait(false);
        if (ok)
        {
            Array.Fill(results, true);
            return results;
        }

        Log($"REST control refused ({status}): {reason}");
        // One shocker: its own report already says which. A 401 means the token is bad,
        // a 429 means OpenShock's rate limit is spent, and status 0 means the server couldn't be reached.
        if (shockerIds.Count == 1 || status == 401 || status == 429 || status == 0) return results;

        Log("Retrying one shocker at a time so the others still fire");
        // The retries run one at a time, so n shockers cost n + 1 requests in total against the
        // rate limit.
        for (var i = 0; i < shockerIds.Count; i++)
        {
            var (one, oneStatus, oneReason)
                = await PostControlAsync(new[] { shockerIds[i] }, mode, intensity, durationMs).ConfigureAwait(false);
            results[i] = one;
            if (!one) Log($"Shocker {shockerIds[i]} refused ({oneStatus}): {oneReason}");
        }
        return results;
    }

    /// <summary>
    /// One <c>/2/shockers/control</c> request.
    /// Success is any success status code, and an unreachable server reads as
    /// status 0 with the reason in the message.
    /// </summary>
    private async Task<(bool Success, int Status, string Reason)> PostControlAsync(
        IReadOnlyList<string> shockerIds, string mode, int intensity, int durationMs)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _server + "/2/shockers/control");
            AddHeaders(request, _token);
            request.Content = new StringContent(
                BuildRestControlBody(shockerIds, mode, intensity, durationMs), Encoding.UTF8, "application/json");
            // No cancellation token is passed. The shared client's 10s timeout ends up as a
            // TaskCanceledException, which is reported as status 0.
            using var response = await s_http.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return (true, (int)response.StatusCode, "");
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return (false, (int)response.StatusCode, DescribeHttpError((int)response.StatusCode, body));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, 0, ex.Message);
        }
    }

    /// <summary>
    /// Maps a mode name to OpenShock's control type
    /// ("Shock", "Vibrate", "Sound", "Stop"; default "Vibrate").
    /// </summary>
    public static string MapControlType(string? mode)
        => (mode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "shock" or "s" => "Shock",
            "vibrate" or "v" => "Vibrate",
            "sound" or "beep" or "b" => "Sound",
            "stop" or "end" => "Stop",
            _ => "Vibrate",
        };

    /// <summary>
    /// The OpenShock control-type enum value (Stop=0, Shock=1, Vibrate=2, Sound=3):
    /// REST takes the name, the realtime hub the number.
    /// </summary>
    public static int ControlTypeNumber(string type)
        => type switch
        {
            "Stop" => 0,
            "Shock" => 1,
            "Vibrate" => 2,
            "Sound" => 3,
            // Unknown types fall back to Vibrate, MapControlType's own default.
            _ => 2,
        };

    /// <summary>OpenShock's accepted duration range in milliseconds (300–65535).</summary>
    public static int ClampDuration(int durationMs)
        => Math.Clamp(durationMs, MinDurationMs, MaxDurationMs);

    /// <summary>
    /// Builds the shock list both control entry points share:
    /// type, intensity (0–100 on Shock/Vibrate — 0 for Sound and Stop), duration
    /// (clamped to 300–65535) and <c>exclusive: false</c>.
    /// <paramref name="numericType"/> is the realtime hub event's enum number.
    /// </summary>
    private static JsonArray BuildShocks(
        IReadOnlyList<string> shockerIds, string mode, int intensity, int durationMs, bool numericType)
    {
        var type = MapControlType(mode);
        // Intensity is clamped: 150 becomes 100 and -5 becomes 0. Sound and Stop always send 0.
        var i = type is "Shock" or "Vibrate" ? Math.Clamp(intensity, 0, 100) : 0;
        // Duration is clamped: 100 becomes 300 and 70000 becomes 65535.
        var d = ClampDuration(durationMs);
        var shocks = new JsonArray();
        foreach (var id in shockerIds)
        {
            shocks.Add(new JsonObject
            {
                ["id"] = id,
                ["type"] = numericType ? JsonValue.Create(ControlTypeNumber(type)) : JsonValue.Create(type),
                ["intensity"] = i,
                ["duration"] = d,
                ["exclusive"] = false,
            });
        }
        return shocks;
    }

    /// <summary>Body for <c>POST /2/shockers/control</c>: the control request plus the app's custom name.</summary>
    public static string BuildRestControlBody(
        IReadOnlyList<string> shockerIds, string mode, int intensity, int durationMs)
        => new JsonObject
        {
            ["shocks"] = BuildShocks(shockerIds, mode, intensity, durationMs, numericType: false),
            ["customName"] = CustomName,
        }.ToJsonString();

    /// <summary>
    /// The <c>ControlV2</c> invocation for the realtime hub: shocks plus the app's
    /// custom name. The <c>invocationId</c> is added only when one is given.
    /// </summary>
    public static string BuildLiveControlMessage(
        IReadOnlyList<string> shockerIds, string mode, int intensity, int durationMs,
        string? invocationId)
    {
        var message = new JsonObject
        {
            ["type"] = 1,
            ["target"] = "ControlV2",
            ["arguments"] = new JsonArray(
                BuildShocks(shockerIds, mode, intensity, durationMs, numericType: true),
                CustomName),
        };
        // Under SignalR, an invocation that carries an id gets a completion (type 3). Its error,
        // if any, is logged by HandleRecord.
        if (invocationId is not null) message["invocationId"] = invocationId;
        return message.ToJsonString();
    }

    private static void AddHeaders(HttpRequestMessage request, string token)
    {
        request.Headers.Add("OpenShockToken", token);
        request.Headers.Add("User-Agent", CustomName);
        request.Headers.Add("Accept", "application/json");
    }

    /// <summary>
    /// Turns an OpenShock error body into the status-line sentence the UI wants.
    /// Any 401 means the token was refused, so that gets a directed message instead.
    /// </summary>
    private static string DescribeHttpError(int status, string body)
    {
        string? detail = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // The order of precedence is detail, then title, then message. A non-string value
            // throws into the catch, which falls back to the raw body.
            if (root.TryGetProperty("detail", out var d)) detail = d.GetString();
            else if (root.TryGetProperty("title", out var t)) detail = t.GetString();
            else if (root.TryGetProperty("message", out var m)) detail = m.GetString();
        }
        catch
        {
            // Not JSON: keep enough of the raw body to be recognizable.
            detail = body.Length > 160 ? body[..160] : body;
        }

        return status switch
        {
            401 => "the API token was refused — check it at openshock.app → API Tokens",
            403 => $"not allowed{(detail is null ? "" : $": {detail}")} — the token needs the "
                 + "\"shockers.use\" permission",
            404 => $"not found{(detail is null ? "" : $": {detail}")}",
            412 => $"a shocker is paused on OpenShock{(detail is null ? "" : $" ({detail})")}",
            429 => "OpenShock's rate limit (120 requests a minute) was hit",
            _ => $"HTTP {status}{(string.IsNullOrWhiteSpace(detail) ? "" : $": {detail}")}",
        };
    }

    public async Task ConnectAsync(string server, string token)
    {
        server = NormalizeServer(server);
        if (IsConnected && server == _liveServer && token == _liveToken)
        {
            Log("Already connected with this token — keeping the live connection");
            return;
        }

        _server = server;
        _token = token;
        // A fresh ConnectAsync clears any earlier disconnect request and starts the backoff from
        // its first delay.
        _intentionalDisconnect = false;
        _reconnectAttempt = 0;
        await ConnectInternalAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Updates the credentials used by the next reconnect without opening a connection
    /// (the user may still be typing). An open connection keeps its own credentials
    /// until the next <see cref="ConnectAsync"/>.
    /// </summary>
    public void SetCredentials(string server, string token)
    {
        // _liveServer and _liveToken are left alone, so ConnectAsync still compares against what
        // the open connection actually uses.
        _server = NormalizeServer(server);
        _token = token;
    }

    private async Task ConnectInternalAsync()
    {
        // A blank token is the normal "not configured yet" state: nothing to authenticate with.
        if (_disposed || _token.Length == 0) return;

        // Each connect attempt takes a new generation number. The listen loop and the reconnect
        // timer compare against it, so work from a socket that a later attempt replaced stays
        // silent.
        var generation = Interlocked.Increment(ref _generation);
        _handshakeDone = false;
        if (_socket is not null)
        {
            try { _socket.Dispose(); } catch { }
            _socket = null;
        }
        // Cancelling the old source stops the previous listen and ping loops, which hold its
        // token.
        _cts?.Cancel();
        _cts?.Dispose();
        var cts = new CancellationTokenSource();
        _cts = cts;

        var scheme = _server.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            ? "ws://" + _server[7..]
            : "wss://" + _server[(_server.IndexOf("://", StringComparison.Ordinal) + 3)..];
        var uri = scheme + "/1/hubs/user";
        // These are recorded before connecting, so ConnectAsync can tell whether a later call asks
        // for the same connection.
        _liveServer = _server;
        _liveToken = _token;

        try
        {
            var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("OpenShockToken", _token);
            socket.Options.SetRequestHeader("User-Agent", CustomName);
            // This is the WebSocket-level keep-alive. It is separate from the SignalR ping that
            // PingLoopAsync sends.
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            _socket = socket;

            Log("Connecting live: " + uri);
            // Connecting is capped at 10s, and a teardown that cancels cts also aborts it.
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            connectTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            await socket.ConnectAsync(new Uri(uri), connectTimeout.Token).ConfigureAwait(false);

            // SignalR hub handshake: JSON protocol, version 1.
            await SendRawAsync(socket, "{\"protocol\":\"json\",\"version\":1}" + RecordSeparator).ConfigureAwait(false);

            // The loops receive this socket and token rather than reading the fields, so they keep
            // working on the connection they were started for.
            _ = Task.Run(() => ListenLoopAsync(socket, cts.Token, generation));
            _ = Task.Run(() => PingLoopAsync(socket, cts.Token));
        }
        catch (Exception ex) when (ex.Message.Contains("401") || ex.Message.Contains("403")
                                   || ex.InnerException?.Message.Contains("401") == true)
        {
            Log("Live connection refused: the API token was rejected (401). Not retrying until the token changes.");
            OnAuthFailed?.Invoke("the API token was refused");
            OnConnectionChanged?.Invoke(false);
        }
        catch (Exception ex)
        {
            Log("Live connection failed: " + ex.Message);
            OnConnectionChanged?.Invoke(false);
            // Only the newest attempt schedules a retry. A failure from a superseded attempt is
            // just logged.
            if (generation == Volatile.Read(ref _generation))
                _ = Task.Run(() => ReconnectAsync(generation));
        }
    }

    /// <summary>
    /// Sends one control invocation on the hub for all given shockers, tagged with a
    /// fresh <c>invocationId</c>.
    /// Returns false when there's no live connection or the frame couldn't be sent.
    /// </summary>
    public async Task<bool> SendControlLiveAsync(
        IReadOnlyList<string> shockerIds, string mode, int intensity, int durationMs)
    {
        // The socket is read into a local before the check. A reconnect that swaps _socket
        // mid-call then can't change which socket this frame goes to.
        var socket = _socket;
        if (!IsConnected || socket is null || shockerIds.Count == 0) return false;
        // Interlocked keeps ids unique across concurrent sends. They run "1", "2", … for the life
        // of this instance, across reconnects.
        var invocationId = Interlocked.Increment(ref _invocationId).ToString();
        try
        {
            await SendRawAsync(socket, BuildLiveControlMessage(shockerIds, mode, intensity, durationMs, invocationId)
                                       + RecordSeparator).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            Log("Live send failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Sends one framed message under <see cref="_sendLock"/> so frames never interleave.</summary>
    private async Task SendRawAsync(ClientWebSocket socket, string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message);
        // ClientWebSocket allows only one send at a time. Control frames, pings and the handshake
        // all pass through this lock.
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // The state is checked inside the lock because the socket can close while a caller
            // waits for its turn.
            if (socket.State != WebSocketState.Open)
                throw new InvalidOperationException("OpenShock live connection is not open");
            using var sendTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await socket.SendAsync(new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text, endOfMessage: true, sendTimeout.Token).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ListenLoopAsync(ClientWebSocket socket, CancellationToken ct, int generation)
    {
        var buffer = new byte[8192];
        var pending = new StringBuilder();
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized to the most chars 8192 bytes can decode to (8193), so GetChars never runs out of
        // room.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        string? closeReason = null;
        var reconnect = true;
        try
        {
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    closeReason = $"server closed the connection ({socket.CloseStatus} {socket.CloseStatusDescription})";
                    return;
                }

                // Decode incrementally (a multi-byte character can straddle two reads)
                // and split on SignalR's record terminator.
                var charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                pending.Append(chars, 0, charCount);
                int idx;
                // This takes every complete record out of the buffer and leaves a partial tail for
                // the next read. For example, {}␞{"type":6}␞{"ty yields two records and keeps
                // {"ty.
                while ((idx = IndexOf(pending, RecordSeparator)) >= 0)
                {
                    var record = pending.ToString(0, idx);
                    pending.Remove(0, idx + 1);
                    if (!HandleRecord(record, out var reason, out var allow))
                    {
                        closeReason = reason;
                        reconnect = allow;
                        break;
                    }
                }
                if (closeReason is not null) break;
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown or a reconnect cancelled this generation on purpose.
        }
        catch (Exception ex)
        {
            closeReason = ex.Message;
        }
        finally
        {
            // The handshake flag is cleared however the loop ends, so IsConnected turns false
            // right away.
            _handshakeDone = false;
            // Only this generation reports and reconnects — a socket abandoned by
            // a newer connect attempt must stay silent.
            if (generation == Volatile.Read(ref _generation))
            {
                OnConnectionChanged?.Invoke(false);
                if (closeReason is not null) Log("Live connection lost: " + closeReason);
                // The server's allowReconnect=false or a refused handshake stops retries here. A
                // cancelled loop with no close reason still counts as reconnectable; the
                // generation check is what silences it.
                if (!_intentionalDisconnect && !_disposed && reconnect)
                    _ = Task.Run(() => ReconnectAsync(generation));
                else if (!reconnect)
                    Log("OpenShock asked us not to reconnect — use Connect on the OpenShock tab to try again");
            }
        }
    }

    private static int IndexOf(StringBuilder sb, char c)
    {
        for (var i = 0; i < sb.Length; i++)
            if (sb[i] == c) return i;
        return -1;
    }

    /// <summary>
    /// Interprets one complete record. Returns false when the connection should end;
    /// <paramref name="closeReason"/> says why and <paramref name="allowReconnect"/>
    /// whether reconnecting is worthwhile (a refused handshake is not retried; a server
    /// close says so itself).
    /// </summary>
    private bool HandleRecord(string record, out string? closeReason, out bool allowReconnect)
    {
        closeReason = null;
        allowReconnect = true;
        // Consecutive separators produce empty records. These, unparseable text and non-object
        // JSON are all skipped without ending the connection.
        if (record.Length == 0) return true;
        JsonNode? node;
        try { node = JsonNode.Parse(record); }
        catch (JsonException) { return true; }
        if (node is not JsonObject obj) return true;

        // The first record after connecting is always read as the handshake reply, whatever it
        // contains. Any JSON object without "error" counts as accepted.
        if (!_handshakeDone)
        {
            // The first record answers the handshake: an empty object accepts it, {"error": …} refuses it.
            if (obj["error"] is not null)
            {
                closeReason = $"handshake refused: {obj["error"]}";
                allowReconnect = false;
                return false;
            }
            _handshakeDone = true;
            // The backoff counter resets only here. A socket that opens but never gets an accepted
            // handshake keeps the delays growing.
            _reconnectAttempt = 0;
            Log("Live connection open (SignalR handshake accepted)");
            OnConnectionChanged?.Invoke(true);
            return true;
        }

        // A record without a type reads as 0. It matches no case and is ignored.
        switch ((int?)obj["type"] ?? 0)
        {
            case 1: // invocation sent by the hub (DeviceStatus/Log)
                HandleInvocation(obj["target"]?.GetValue<string>() ?? "", obj["arguments"] as JsonArray);
                break;
            case 3: // completion for our own invocation — errors are logged, acks ignored
                if (obj["error"] is { } err) Log($"OpenShock refused a command: {err}");
                break;
            case 6: // ping
                break;
            case 7: // close
                closeReason = obj["error"] is { } e ? $"server closed: {e}" : "server closed the hub connection";
                allowReconnect = obj["allowReconnect"]?.GetValue<bool>() ?? true;
                return false;
        }
        return true;
    }

    /// <summary>Routes the two hub targets: live device presence and the control log.</summary>
    private void HandleInvocation(string target, JsonArray? args)
    {
        try
        {
            switch (target)
            {
                case "DeviceStatus": // first argument: [{ "device": <hubId>, "online": bool }, …]
                    if (args is { Count: > 0 } && args[0] is JsonArray items)
                    {
                        foreach (var entry in items.OfType<JsonObject>())
                        {
                            var device = entry["device"]?.ToString() ?? "";
                            var online = entry["online"]?.GetValue<bool>() ?? false;
                            // Entries without a device id are dropped.
                            if (device.Length > 0) OnHubStatus?.Invoke(device, online);
                        }
                    }
                    break;

                case "Log": // second argument: [{ "shocker", "type", "intensity", "duration" }, …]
                    if (args is { Count: > 1 } && args[1] is JsonArray controlLog)
                    {
                        var events = new List<(string Shocker, string Type, int Intensity, int Duration)>();
                        foreach (var entry in controlLog.OfType<JsonObject>())
                        {
                            // The shocker's name is preferred, then its id, then "?".
                            var shocker = entry["shocker"]?["name"]?.ToString()
                                      ?? entry["shocker"]?["id"]?.ToString() ?? "?";
                            // A numeric type maps to its name. Unknown numbers stay as their
                            // digits, and a string type passes through unchanged.
                            var type = entry["type"] is JsonValue jv && jv.TryGetValue<int>(out var n)
                                ? n switch { 0 => "Stop", 1 => "Shock", 2 => "Vibrate", 3 => "Sound", _ => n.ToString() }
                                : entry["type"]?.ToString() ?? "?";
                            // A missing intensity or duration reads as 0.
                            events.Add((shocker, type, (int?)entry["intensity"] ?? 0, (int?)entry["duration"] ?? 0));
                        }
                        if (events.Count > 0) OnControlLog?.Invoke(events);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            Log($"Couldn't read a '{target}' message: {ex.Message}");
        }
    }

    private async Task PingLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                await Task.Delay(PingInterval, ct).ConfigureAwait(false);
                // No SignalR pings go out before the handshake is accepted. The first record the
                // hub sees must stay the handshake.
                if (socket.State == WebSocketState.Open && _handshakeDone)
                    await SendRawAsync(socket, "{\"type\":6}" + RecordSeparator).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown or teardown cancelled the loop on purpose.
        }
        catch (Exception ex)
        {
            Log("Ping error: " + ex.Message);
        }
    }

    private async Task ReconnectAsync(int generation)
    {
        if (_intentionalDisconnect || _disposed) return;
        // The index is clamped to the last entry. Attempt 0 waits 1s, attempt 1 waits 2s, and so
        // on. Attempt 5 and every later attempt wait 60s, until an accepted handshake resets the
        // counter.
        var delay = ReconnectDelays[Math.Min(_reconnectAttempt, ReconnectDelays.Length - 1)];
        _reconnectAttempt++;
        Log($"Reconnecting in {delay.TotalSeconds}s (attempt {_reconnectAttempt})...");
        await Task.Delay(delay).ConfigureAwait(false);
        // Checked again after the delay. A DisconnectAsync, Dispose or newer connect that happened
        // during the wait wins, and this attempt is dropped.
        if (_intentionalDisconnect || _disposed || generation != Volatile.Read(ref _generation)) return;
        await ConnectInternalAsync().ConfigureAwait(false);
    }

    public async Task DisconnectAsync()
    {
        // This is set first so that a ReconnectAsync already waiting in its delay returns instead
        // of reopening the connection.
        _intentionalDisconnect = true;
        // Bumping the generation before cancelling means the listen loop's finally block sees a
        // stale generation. That loop then neither raises OnConnectionChanged nor reconnects, and
        // this method reports the disconnect once itself.
        Interlocked.Increment(ref _generation);
        _cts?.Cancel();
        var socket = _socket;
        _handshakeDone = false;
        // A close is attempted only on an open socket and is capped at 2s. Otherwise the cancelled
        // token has already ended the loops.
        if (socket is { State: WebSocketState.Open })
        {
            try
            {
                using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseAsync(
                    WebSocketCloseStatus.NormalClosure,
                    "Closing",
                    closeCts.Token).ConfigureAwait(false);
            }
            catch
            {
                // The connection may already be gone; disconnecting is the goal either way.
            }
        }
        OnConnectionChanged?.Invoke(false);
        Log("Live connection closed");
    }

    private void Log(string message) => OnLog?.Invoke("[OpenShock] " + message);

    public void Dispose()
    {
        if (_disposed) return;
        // The _disposed flag blocks reconnects. A listen loop of the current generation may still
        // report the disconnect as it ends.
        _disposed = true;
        _intentionalDisconnect = true;
        _cts?.Cancel();
        _cts?.Dispose();
        try { _socket?.Dispose(); }
        catch
        {
            // Nothing left to clean up.
        }
        _sendLock.Dispose();
    }
}
