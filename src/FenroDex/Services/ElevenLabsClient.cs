/*
 * Wraps the ElevenLabs REST API in four async calls: a key check, the account's voice list, a
 * search of the shared library, and speech synthesis. Each call reports its outcome in an
 * ElevenLabsResult tuple. The constructor builds one pooled HttpClient, and all calls share it.
 * Request attaches the key to each message, so the client itself holds no key. Each call first
 * rejects empty input, then sends the request and maps 401 and other failure codes to messages,
 * using Describe to pull text out of the error body. It then reads the JSON, with Str fetching
 * string fields. A timeout or a cancellation becomes a "timed out" failure, and any other
 * exception becomes a "couldn't reach" failure.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// Minimal client for the ElevenLabs text-to-speech API.
///
/// Everything here is best-effort: this class reports failure with an
/// <see cref="ElevenLabsResult"/> and never throws.
/// </summary>
public sealed class ElevenLabsClient : IDisposable
{
    /// <summary>
    /// The trailing slash matters because request paths are relative ("user", "voices"). Without
    /// it, Uri resolution would replace the last segment instead of appending to it.
    /// </summary>
    private const string BaseUrl = "https://api.elevenlabs.io/v1/";

    /// <summary>
    /// One client serves the instance for its whole lifetime and is shared by every call. Only the
    /// default headers live on it; keys and per-call headers go on each request message.
    /// </summary>
    private readonly HttpClient _http;

    /// <param name="baseUrl">The API's address; the real one unless pointed elsewhere.</param>
    public ElevenLabsClient(string baseUrl = BaseUrl)
    {
        // The 30-minute lifetime makes the pool replace long-lived connections, so DNS changes
        // still take effect even though this client is never recreated.
        var handler = new SocketsHttpHandler
        {
            // Keep the connection so repeated calls don't re-negotiate TLS each time.
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(30),
        };
        // A Timeout expiry raises TaskCanceledException, which each method reports as "timed out".
        // A caller's own cancellation raises the same exception and gets the same message. A
        // baseUrl that is not absolute makes new Uri throw here, outside any method's catch.
        _http = new HttpClient(handler) { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(30) };
        // JSON is the default Accept header. SynthesizeAsync replaces it on its own request to ask
        // for audio instead.
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        // Every call hits the same API host, so reuse one socket instead of closing it.
        _http.DefaultRequestHeaders.ConnectionClose = false;
    }

    /// <summary>
    /// The path is resolved against BaseAddress. The caller owns the returned message and disposes
    /// it; each caller here does so with `using`.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string path, string apiKey)
    {
        var req = new HttpRequestMessage(method, path);
        // Without validation: the key is passed through exactly as the user entered it.
        req.Headers.TryAddWithoutValidation("xi-api-key", apiKey);
        return req;
    }

    /// <summary>
    /// Cheap call that proves the key is valid and reports the plan tier and, when
    /// available, how many characters have been used this period.
    /// </summary>
    public async Task<(ElevenLabsResult Result, string Tier)> ValidateKeyAsync(
        string apiKey, CancellationToken ct = default)
    {
        // An empty key fails without any network traffic. Tier is "" on every failure path.
        if (string.IsNullOrWhiteSpace(apiKey))
            return (ElevenLabsResult.Fail("No API key set."), "");

        try
        {
            using var req = Request(HttpMethod.Get, "user", apiKey);
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // 401 is tested before the generic failure check so it gets its own hint. The body is
            // read beforehand so the generic branch can pass it to Describe.
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (ElevenLabsResult.Fail("ElevenLabs refused that key (401). Check it was copied in full."), "");
            if (!res.IsSuccessStatusCode)
                return (ElevenLabsResult.Fail($"ElevenLabs returned {(int)res.StatusCode}. {Describe(body)}"), "");

            // Best-effort: the key works, so don't let an unexpected body shape fail the test.
            var tier = "";
            // -1 means "not reported". The quota text appears only when used is 0 or more and
            // limit is above 0. For example, counts of 1234 and 10000 produce " — 1,234/10,000
            // characters used this period", with separators from the current culture.
            long used = -1, limit = -1;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("subscription", out var sub))
                {
                    // GetString throws if tier is not a string. The empty catch swallows that,
                    // which skips the remaining counts while still returning success.
                    if (sub.TryGetProperty("tier", out var t)) tier = t.GetString() ?? "";
                    if (sub.TryGetProperty("character_count", out var c) && c.TryGetInt64(out var ci)) used = ci;
                    if (sub.TryGetProperty("character_limit", out var l) && l.TryGetInt64(out var li)) limit = li;
                }
            }
            catch { }

            var quota = used >= 0 && limit > 0 ? $" — {used:N0}/{limit:N0} characters used this period" : "";
            var plan = string.IsNullOrWhiteSpace(tier) ? "" : " Plan: " + tier + ".";
            // The tier is returned separately as well, so callers need not parse it out of the
            // message.
            return (ElevenLabsResult.Success("Key works." + plan + quota), tier);
        }
        catch (TaskCanceledException) { return (ElevenLabsResult.Fail("ElevenLabs timed out."), ""); }
        catch (Exception ex) { return (ElevenLabsResult.Fail("Couldn't reach ElevenLabs: " + ex.Message), ""); }
    }

    /// <summary>
    /// The voice catalogue (GET /v1/voices) — every voice on the account, sorted by name.
    /// </summary>
    public async Task<(ElevenLabsResult Result, List<TtsVoice> Voices)> GetVoicesAsync(
        string apiKey, CancellationToken ct = default)
    {
        // The list is created before the guard so every failure path returns an empty, non-null
        // list.
        var voices = new List<TtsVoice>();
        if (string.IsNullOrWhiteSpace(apiKey))
            return (ElevenLabsResult.Fail("No API key set."), voices);

        try
        {
            using var req = Request(HttpMethod.Get, "voices", apiKey);
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (ElevenLabsResult.Fail("ElevenLabs refused that key (401)."), voices);
            if (!res.IsSuccessStatusCode)
                return (ElevenLabsResult.Fail($"ElevenLabs returned {(int)res.StatusCode}. {Describe(body)}"), voices);

            // A 200 response whose body is not JSON throws here, and the outer catch turns it into
            // "Couldn't list voices".
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("voices", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return (ElevenLabsResult.Fail("ElevenLabs sent a voice list this app didn't recognise."), voices);

            // Each entry has its own try, so one malformed voice is skipped instead of failing the
            // whole list. Entries without a voice_id are skipped as well.
            foreach (var e in arr.EnumerateArray())
            {
                try
                {
                    var id = Str(e, "voice_id");
                    if (string.IsNullOrWhiteSpace(id)) continue;

                    var labelParts = new List<string>();
                    if (e.TryGetProperty("labels", out var labels) && labels.ValueKind == JsonValueKind.Object)
                    {
                        // Only string-valued labels are kept, in the object's order. For example,
                        // {"accent":"british","age":"young"} gives "british, young"; numbers or
                        // nested objects are ignored.
                        foreach (var prop in labels.EnumerateObject())
                        {
                            var v = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : null;
                            if (!string.IsNullOrWhiteSpace(v)) labelParts.Add(v!);
                        }
                    }

                    voices.Add(new TtsVoice
                    {
                        VoiceId = id,
                        Name = Str(e, "name"),
                        Category = Str(e, "category"),
                        Description = Str(e, "description"),
                        PreviewUrl = Str(e, "preview_url"),
                        Labels = string.Join(", ", labelParts),
                    });
                }
                catch (Exception) { }
            }

            // Voices are sorted case-insensitively by Name using ordinal comparison. The count in
            // the message covers only the entries kept above.
            voices = voices.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
            return (ElevenLabsResult.Success($"Loaded {voices.Count} voices."), voices);
        }
        catch (TaskCanceledException) { return (ElevenLabsResult.Fail("ElevenLabs timed out listing voices."), voices); }
        catch (Exception ex) { return (ElevenLabsResult.Fail("Couldn't list voices: " + ex.Message), voices); }
    }

    /// <summary>
    /// One page of the shared Voice Library (GET /v1/shared-voices), including usage
    /// figures such as the cloned count and the free-tier flag.
    /// <para>
    /// <paramref name="useCases"/>, <paramref name="sort"/> and <paramref name="language"/>
    /// are passed straight through to ElevenLabs, which owns their semantics.
    /// </para>
    /// </summary>
    public async Task<(ElevenLabsResult Result, List<TtsVoice> Voices, bool HasMore)> SearchLibraryAsync(
        string apiKey, string? search, int page = 0, int pageSize = 60,
        string? useCases = null, string? sort = null, string? language = null,
        CancellationToken ct = default)
    {
        var voices = new List<TtsVoice>();
        if (string.IsNullOrWhiteSpace(apiKey))
            return (ElevenLabsResult.Fail("No API key set."), voices, false);

        try
        {
            // The page size is clamped to 1–100 and the page is floored at 0. For example,
            // pageSize 250 becomes 100 and page -3 becomes 0. The page index goes out zero-based,
            // exactly as given.
            var url = $"shared-voices?page_size={Math.Clamp(pageSize, 1, 100)}&page={Math.Max(0, page)}";
            // Search text is trimmed and escaped. The other filters below are escaped but not
            // trimmed.
            if (!string.IsNullOrWhiteSpace(search)) url += "&search=" + Uri.EscapeDataString(search.Trim());
            // Narrow on the server so results come from the right pages.
            if (!string.IsNullOrWhiteSpace(useCases)) url += "&use_cases=" + Uri.EscapeDataString(useCases);
            if (!string.IsNullOrWhiteSpace(sort)) url += "&sort=" + Uri.EscapeDataString(sort);
            if (!string.IsNullOrWhiteSpace(language)) url += "&language=" + Uri.EscapeDataString(language);

            using var req = Request(HttpMethod.Get, url, apiKey);
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (ElevenLabsResult.Fail("ElevenLabs refused that key (401)."), voices, false);
            if (!res.IsSuccessStatusCode)
                return (ElevenLabsResult.Fail($"ElevenLabs returned {(int)res.StatusCode}. {Describe(body)}"), voices, false);

            using var doc = JsonDocument.Parse(body);
            // has_more counts only when it is literally JSON true; a missing field or any other
            // type reads as false. The unrecognised-page return below reports false regardless.
            var hasMore = doc.RootElement.TryGetProperty("has_more", out var hm) && hm.ValueKind == JsonValueKind.True;
            if (!doc.RootElement.TryGetProperty("voices", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return (ElevenLabsResult.Fail("ElevenLabs sent a Library page this app didn't recognise."), voices, false);

            foreach (var e in arr.EnumerateArray())
            {
                try
                {
                    var id = Str(e, "voice_id");
                    if (string.IsNullOrWhiteSpace(id)) continue;

                    var labelParts = new List<string>();
                    // Labels are built from fixed keys in a fixed order, skipping blanks. For
                    // example, accent "american" and gender "male" give "american, male".
                    foreach (var key in new[] { "accent", "age", "gender", "descriptive", "use_case" })
                    {
                        var v = Str(e, key);
                        if (!string.IsNullOrWhiteSpace(v)) labelParts.Add(v);
                    }

                    // ClonedByCount is 0 when the field is missing or not an integer.
                    // FreeUsersAllowed stays true unless the field is exactly JSON false.
                    voices.Add(new TtsVoice
                    {
                        VoiceId = id,
                        Name = Str(e, "name"),
                        Category = Str(e, "category"),
                        Description = Str(e, "description"),
                        PreviewUrl = Str(e, "preview_url"),
                        Labels = string.Join(", ", labelParts),
                        IsLibrary = true,
                        Language = Str(e, "language"),
                        PublicOwnerId = Str(e, "public_owner_id"),
                        UseCase = Str(e, "use_case"),
                        Descriptive = Str(e, "descriptive"),
                        ClonedByCount = e.TryGetProperty("cloned_by_count", out var cc) && cc.TryGetInt64(out var ci) ? ci : 0,
                        FreeUsersAllowed = !(e.TryGetProperty("free_users_allowed", out var fu) && fu.ValueKind == JsonValueKind.False),
                    });
                }
                catch (Exception) { }
            }

            // hasMore is passed on even when the page held no usable voices, so a caller can keep
            // paging.
            var more = hasMore ? " More pages available." : "";
            return (ElevenLabsResult.Success($"Found {voices.Count} in the Voice Library.{more}"), voices, hasMore);
        }
        catch (TaskCanceledException) { return (ElevenLabsResult.Fail("ElevenLabs timed out searching the Library."), voices, false); }
        catch (Exception ex) { return (ElevenLabsResult.Fail("Couldn't search the Library: " + ex.Message), voices, false); }
    }

    /// <summary>
    /// Converts <paramref name="text"/> to a playable audio file. Returns the MP3 bytes on
    /// success, or null with an <see cref="ElevenLabsResult"/> describing why not.
    /// </summary>
    public async Task<(ElevenLabsResult Result, byte[]? Audio)> SynthesizeAsync(
        string apiKey, string voiceId, string text, string modelId,
        double speed = 1.0, CancellationToken ct = default)
    {
        // The guards run in the order key, voice, text, and the first failure wins.
        if (string.IsNullOrWhiteSpace(apiKey))
            return (ElevenLabsResult.Fail("No API key set."), null);
        if (string.IsNullOrWhiteSpace(voiceId))
            return (ElevenLabsResult.Fail("No voice chosen."), null);
        if (string.IsNullOrWhiteSpace(text))
            return (ElevenLabsResult.Fail("Nothing to say."), null);

        try
        {
            // Flash unless told otherwise: it has the lowest latency.
            var model = string.IsNullOrWhiteSpace(modelId) ? "eleven_flash_v2_5" : modelId;

            // The fastest-first-byte latency setting is only sent with the flash model.
            var latency = model == "eleven_flash_v2_5" ? "?optimize_streaming_latency=4" : string.Empty;
            // voiceId is escaped as a path segment. The latency query is appended afterwards so
            // its "?" and "=" stay literal. The model test is exact and case-sensitive, so a
            // differently cased flash id gets no latency parameter.
            using var req = Request(HttpMethod.Post, "text-to-speech/" + Uri.EscapeDataString(voiceId) + latency, apiKey);

            // ElevenLabs picks the output encoding from Accept, not from a body field.
            req.Headers.Accept.Clear();
            // Clear and Add touch only this request's headers; the shared defaults stay JSON for
            // the other calls.
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("audio/mpeg"));

            // Anonymous-object property names serialize as written, which produces the snake_case
            // fields the API reads. Stability and similarity are fixed. Speed is clamped, so 1.5
            // is sent as 1.2 and 0.5 as 0.7.
            var payload = JsonSerializer.Serialize(new
            {
                text,
                model_id = model,
                voice_settings = new
                {
                    stability = 0.5,
                    similarity_boost = 0.75,
                    // Clamped to the range the API accepts.
                    speed = Math.Clamp(speed, 0.7, 1.2),
                },
            });
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");

            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);

            // On success the whole clip is buffered in memory. A zero-length clip counts as
            // failure, so Audio is non-null only when bytes actually arrived, and the success
            // message is "".
            if (res.IsSuccessStatusCode)
            {
                var bytes = await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                if (bytes.Length == 0)
                    return (ElevenLabsResult.Fail("ElevenLabs returned an empty clip."), null);
                return (ElevenLabsResult.Success(""), bytes);
            }

            // The error body is read as text for Describe. The 401, 402 and 429 messages do not
            // include it.
            var err = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var status = (int)res.StatusCode;
            var msg = status switch
            {
                401 => "ElevenLabs refused the key (401).",
                402 => "Your ElevenLabs plan can't use that voice through the API (402). "
                     + "Free plans are limited to the built-in voices — pick one marked 'premade', or upgrade.",
                422 => "ElevenLabs rejected the request (422). " + Describe(err),
                429 => "ElevenLabs is rate-limiting this key (429). Slow the cooldowns down.",
                _ => $"ElevenLabs returned {status}. {Describe(err)}",
            };
            return (ElevenLabsResult.Fail(msg), null);
        }
        catch (TaskCanceledException)
        {
            return (ElevenLabsResult.Fail("ElevenLabs timed out."), null);
        }
        catch (Exception ex)
        {
            return (ElevenLabsResult.Fail("Couldn't reach ElevenLabs: " + ex.Message), null);
        }
    }

    /// <summary>
    /// Returns "" for a missing, null or non-string property and never returns null, so callers can
    /// assign the result directly or test it with IsNullOrWhiteSpace.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "")
            : "";

    /// <summary>
    /// Pulls a readable line out of an ElevenLabs error body, which arrives as either
    /// <c>{"detail":{"message":"..."}}</c> or <c>{"detail":"..."}</c>. Never throws.
    /// </summary>
    private static string Describe(string body)
    {
        // A blank body yields "", so the caller's message just ends after the status code.
        if (string.IsNullOrWhiteSpace(body)) return "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("detail", out var detail))
            {
                // If "message" exists but is not a string, GetString throws. The catch then falls
                // through to the raw-text path, as it also does when "detail" is missing or the
                // body is not JSON.
                if (detail.ValueKind == JsonValueKind.String) return detail.GetString() ?? "";
                if (detail.ValueKind == JsonValueKind.Object
                    && detail.TryGetProperty("message", out var msg)) return msg.GetString() ?? "";
            }
        }
        catch { }

        // The raw-text fallback flattens line breaks and caps the text at 180 characters plus "…".
        // For example, a 500-character HTML error page becomes its first 180 characters followed
        // by the ellipsis.
        var trimmed = body.Replace('\n', ' ').Replace('\r', ' ').Trim();
        return trimmed.Length <= 180 ? trimmed : trimmed[..180] + "…";
    }

    /// <summary>
    /// Disposing the client also disposes the handler it was built with. Later calls then throw
    /// ObjectDisposedException, which the methods report as "Couldn't reach" failures.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
