using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace FenroDex.Services;

/// <summary>
/// Client of the licence server (the Settings "Discord base URL"). Linking opens the Discord
/// authorization in the browser and waits for the server to hand back a token, kept in the
/// encrypted secrets; validating sends that token and returns the tier and flags the server
/// read from the user's Discord roles. When the server can't be reached or answers with
/// something unusable, the result's tier is <c>"unknown"</c> with an error code
/// (network, timeout, bad_json, http_NNN): the tier only ever comes from the server.
/// Routes: POST /link/start gives {session, url}; GET /link/poll?session= answers
/// {error:"pending"} until done, then {ok, token, tier, flags, username, avatarUrl};
/// POST /validate with the token as a Bearer header answers {ok, tier, flags, username, avatarUrl, error}.
/// </summary>
public sealed class DiscordLicenseService
{
    /// <summary>The server's verdict. <see cref="Tier"/> is "unknown" when it couldn't be had.</summary>
    public sealed record LicenseResult(
        bool Ok,
        string? Tier,
        string[]? Flags = null,
        string? Username = null,
        string? AvatarUrl = null,
        string? Error = null);

    private const string TokenSecret = "license_token";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan LinkTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly Func<string> _baseUrl;
    private readonly Func<string, Task<string?>> _loadSecret;
    private readonly Func<string, string, Task> _saveSecret;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <param name="baseUrl">The licence server's address, read on every call.</param>
    /// <param name="loadSecret">Reads a secret by name (the encrypted secrets store).</param>
    /// <param name="saveSecret">Writes a secret by name; an empty value deletes it.</param>
    public DiscordLicenseService(Func<string> baseUrl, Func<string, Task<string?>> loadSecret, Func<string, string, Task> saveSecret)
    {
        _baseUrl = baseUrl;
        _loadSecret = loadSecret;
        _saveSecret = saveSecret;
    }

    public Task<string?> GetStoredTokenAsync() => _loadSecret(TokenSecret);

    /// <summary>Forgets the stored token (unlink on this machine).</summary>
    public Task ClearAsync() => _saveSecret(TokenSecret, string.Empty);

    /// <summary>Asks the server to re-check the stored token against Discord.</summary>
    public async Task<LicenseResult> ValidateAsync()
    {
        var token = await GetStoredTokenAsync().ConfigureAwait(false);
        if (string.IsNullOrEmpty(token))
            return new LicenseResult(false, "none", Error: "not_linked");

        return await SendAsync(HttpMethod.Post, "/validate", token).ConfigureAwait(false);
    }

    /// <summary>Opens the Discord authorization in the browser and waits until the server
    /// reports the link done (or failed, or the wait runs out). On success the token is stored.</summary>
    public async Task<LicenseResult> LinkAsync()
    {
        LinkStart? start;
        try
        {
            using var resp = await _http.PostAsync(Url("/link/start"), null).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return new LicenseResult(false, null, Error: $"The license server returned an error ({(int)resp.StatusCode}).");
            start = await resp.Content.ReadFromJsonAsync<LinkStart>(Json).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            return new LicenseResult(false, null, Error: "Couldn't reach the license server.");
        }
        if (string.IsNullOrEmpty(start?.Session) || string.IsNullOrEmpty(start.Url))
            return new LicenseResult(false, null, Error: "The license server sent an unexpected reply.");

        Process.Start(new ProcessStartInfo(start.Url) { UseShellExecute = true })?.Dispose();

        var until = DateTime.UtcNow + LinkTimeout;
        while (DateTime.UtcNow < until)
        {
            await Task.Delay(PollInterval).ConfigureAwait(false);
            var r = await SendRawAsync(HttpMethod.Get, "/link/poll?session=" + Uri.EscapeDataString(start.Session), null).ConfigureAwait(false);
            if (r.Error == "pending" || r.Tier == "unknown") continue;   // not authorized yet, or a blip
            if (!r.Ok || string.IsNullOrEmpty(r.Token))
                return new LicenseResult(false, null, Error: r.Error ?? "Link failed.");
            await _saveSecret(TokenSecret, r.Token).ConfigureAwait(false);
            return r.ToResult();
        }
        return new LicenseResult(false, null, Error: "Timed out waiting for Discord authorization.");
    }

    private async Task<LicenseResult> SendAsync(HttpMethod method, string path, string? token) =>
        (await SendRawAsync(method, path, token).ConfigureAwait(false)).ToResult();

    private async Task<ServerReply> SendRawAsync(HttpMethod method, string path, string? token)
    {
        try
        {
            using var req = new HttpRequestMessage(method, Url(path));
            if (token is not null)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            ServerReply? reply = null;
            try { reply = JsonSerializer.Deserialize<ServerReply>(body, Json); }
            catch (JsonException) { }

            // A refused token is a verdict, whatever the status code.
            if (reply?.Error is "unknown_token" or "revoked")
                return reply with { Ok = false, Tier = reply.Tier is null or "unknown" ? "none" : reply.Tier };
            if (!resp.IsSuccessStatusCode)
                return ServerReply.Unknown("http_" + (int)resp.StatusCode);
            return reply ?? ServerReply.Unknown("bad_json");
        }
        catch (TaskCanceledException)
        {
            return ServerReply.Unknown("timeout");
        }
        catch (Exception ex) when (ex is HttpRequestException or UriFormatException or InvalidOperationException)
        {
            return ServerReply.Unknown("network");
        }
    }

    private Uri Url(string path) => new((_baseUrl() ?? string.Empty).TrimEnd('/') + path);

    private sealed record LinkStart(string? Session, string? Url);

    /// <summary>What the server sends back from /validate and /link/poll.</summary>
    private sealed record ServerReply(
        bool Ok,
        string? Tier,
        string[]? Flags,
        string? Username,
        string? AvatarUrl,
        string? Error,
        string? Token)
    {
        public static ServerReply Unknown(string error) => new(false, "unknown", null, null, null, error, null);

        public LicenseResult ToResult() => new(Ok, Tier, Flags, Username, AvatarUrl, Error);
    }
}
