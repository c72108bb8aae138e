using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// Searches and downloads sounds from myinstants.com. The JSON API serves search results;
/// listing pages (trending, categories) are rendered HTML, parsed below. Only sounds on the
/// site's own media path are returned.
/// </summary>
public sealed class MyInstantsClient
{
    private static HttpClient CreateClient()
    {
        // JSON is the default Accept type for the API; BrowseAsync swaps it for text/html on each
        // of its own requests.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FenroDex/3 (Windows)");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return client;
    }

    // A single shared HttpClient for all requests, downloads included.
    private static readonly HttpClient Http = CreateClient();
    private const string Host = "www.myinstants.com";
    /// <summary>
    /// 15 MiB is 15,728,640 bytes. The limit is checked against both Content-Length and the bytes
    /// actually read.
    /// </summary>
    private const long MaxBytes = 15 * 1024 * 1024;

    private readonly string _site;

    /// <param name="site">The site's address for searches and lists; the real one unless pointed elsewhere.</param>
    public MyInstantsClient(string site = "https://" + Host) => _site = site.TrimEnd('/');

    /// <summary>Searches the catalog. Returns matching sounds and whether another page exists.</summary>
    public async Task<(List<MyInstantsSound> Items, bool HasMore)> SearchAsync(
        string query, int page, CancellationToken ct = default)
    {
        // A page below 1 becomes 1. A blank query omits the name filter.
        var url = $"{_site}/api/v1/instants/?format=json&page={Math.Max(1, page)}"
                  + (string.IsNullOrWhiteSpace(query) ? "" : "&name=" + Uri.EscapeDataString(query.Trim()));

        using var res = await Http.GetAsync(url, ct).ConfigureAwait(false);
        // The API 404s past the last page — an empty, exhausted result, not a failure.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
            return (new List<MyInstantsSound>(), false);
        res.EnsureSuccessStatusCode();
        await using var stream = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);

        var root = doc.RootElement;
        var items = new List<MyInstantsSound>();
        if (root.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in results.EnumerateArray())
            {
                var name = r.TryGetProperty("name", out var n) ? n.GetString() : null;
                var sound = r.TryGetProperty("sound", out var s) ? s.GetString() : null;
                var slug = r.TryGetProperty("slug", out var sl) ? sl.GetString() : null;
                // Entries without a name, or whose sound is off the site's media path, are
                // skipped; a missing slug becomes empty.
                if (string.IsNullOrWhiteSpace(name) || !IsMyInstantsMedia(sound)) continue;
                items.Add(new MyInstantsSound { Name = name!.Trim(), Url = sound!, Slug = slug ?? string.Empty });
            }
        }
        // More pages exist only when "next" is a string; null or absent means this is the last
        // page.
        var hasMore = root.TryGetProperty("next", out var nextEl) && nextEl.ValueKind == JsonValueKind.String;
        return (items, hasMore);
    }

    // A listing = a region + a kind of list. Regions are the site's real per-country pages;
    // the newest list and search are global, the rest take a region.
    public static readonly IReadOnlyList<SoundRegion> Regions = new[]
    {
        new SoundRegion("au", "Australia"), new SoundRegion("us", "United States"),
        new SoundRegion("gb", "United Kingdom"), new SoundRegion("ca", "Canada"),
        new SoundRegion("nz", "New Zealand"), new SoundRegion("in", "India"),
        new SoundRegion("ph", "Philippines"), new SoundRegion("br", "Brazil"),
        new SoundRegion("mx", "Mexico"), new SoundRegion("de", "Germany"),
        new SoundRegion("fr", "France"), new SoundRegion("es", "Spain"), new SoundRegion("it", "Italy"),
    };

    public static readonly IReadOnlyList<SoundBrowseSource> BrowseSources = new[]
    {
        new SoundBrowseSource("trending", "🔥 Trending"),
        new SoundBrowseSource("best", "🏆 Best of all time"),
        new SoundBrowseSource("newest", "🆕 Newest"),
        new SoundBrowseSource("cat:memes", "Memes"),
        new SoundBrowseSource("cat:sound effects", "Sound effects"),
        new SoundBrowseSource("cat:reactions", "Reactions"),
        new SoundBrowseSource("cat:tiktok trends", "TikTok trends"),
        new SoundBrowseSource("cat:viral", "Viral"),
        new SoundBrowseSource("cat:games", "Games"),
        new SoundBrowseSource("cat:anime & manga", "Anime & manga"),
        new SoundBrowseSource("cat:movies", "Movies"),
        new SoundBrowseSource("cat:television", "Television"),
        new SoundBrowseSource("cat:music", "Music"),
        new SoundBrowseSource("cat:pranks", "Pranks"),
        new SoundBrowseSource("cat:sports", "Sports"),
        new SoundBrowseSource("cat:politics", "Politics"),
        new SoundBrowseSource("cat:whatsapp audios", "WhatsApp audios"),
    };

    public const string KeyTrending = "trending", KeyBest = "best", KeyNewest = "newest", KeySearch = "search";
    public const string CategoryPrefix = "cat:";

    /// <summary>
    /// Captures the site-relative /media/ path and the third quoted argument of play(), which
    /// becomes the slug.
    /// </summary>
    private static readonly Regex PlayRx = new(@"play\('(/media/[^']+)'\s*,\s*'[^']*'\s*,\s*'([^']*)'\)", RegexOptions.Compiled);
    private static readonly Regex NameRx = new(@"class=""instant-link[^""]*""[^>]*>([^<]+)</a>", RegexOptions.Compiled);
    private static readonly Regex ColorRx = new(@"background-color:\s*#([0-9a-fA-F]{6})", RegexOptions.Compiled);

    /// <summary>Lists one page of a region's list. Returns the sounds and whether another page exists.</summary>
    public async Task<(List<MyInstantsSound> Items, bool HasMore)> BrowseAsync(
        string key, string query, string region, int page, CancellationToken ct = default)
    {
        page = Math.Max(1, page);
        // Unknown region codes fall back to "us".
        var r = Regions.Any(x => x.Code == region) ? region : "us";

        string path;
        if (key == KeySearch)
            path = $"/en/search/?name={Uri.EscapeDataString((query ?? string.Empty).Trim())}&page={page}";
        else if (key == KeyTrending)
            path = page == 1 ? $"/en/index/{r}/" : $"/en/trending/{r}/?page={page}";
        else if (key == KeyBest)
            path = $"/en/best_of_all_time/{r}/?page={page}";
        else if (key == KeyNewest)
            path = $"/en/recent/?page={page}";
        else if (key.StartsWith(CategoryPrefix, StringComparison.Ordinal))
            path = $"/en/categories/{key[CategoryPrefix.Length..].Replace(" ", "%20")}/{r}/?page={page}";
        else
            throw new ArgumentException("Unknown list: " + key);

        using var req = new HttpRequestMessage(HttpMethod.Get, $"{_site}{path}");
        // The Accept header is changed on this request only; the shared client's JSON default
        // stays as it was.
        req.Headers.Accept.Clear();
        req.Headers.Accept.ParseAdd("text/html");
        using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
            return (new List<MyInstantsSound>(), false);
        res.EnsureSuccessStatusCode();
        var items = ParseListPage(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        return (items, items.Count >= 30); // full pages carry 30 sounds; a short page means the end
    }

    /// <summary>Pulls the sounds out of a myinstants listing page — each is an instant card.</summary>
    public static List<MyInstantsSound> ParseListPage(string html)
    {
        var list = new List<MyInstantsSound>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Splits on the exact opening tag of a card. Element 0 is the markup before the first
        // card, so the loop starts at 1.
        var cards = html.Split("<div class=\"instant\">");
        for (var i = 1; i < cards.Length; i++)
        {
            var card = cards[i];
            var play = PlayRx.Match(card);
            var name = NameRx.Match(card);
            // Cards that lack either the play() call or the link text are dropped.
            if (!play.Success || !name.Success) continue;
            var url = "https://" + Host + play.Groups[1].Value; // media path is site-relative
            // The first card wins when URLs repeat (compared ignoring case).
            if (!IsMyInstantsMedia(url) || !seen.Add(url)) continue;
            var color = ColorRx.Match(card);
            list.Add(new MyInstantsSound
            {
                Name = System.Net.WebUtility.HtmlDecode(name.Groups[1].Value).Trim(),
                Slug = play.Groups[2].Value,
                Url = url,
                Color = color.Success ? "#" + color.Groups[1].Value : "#64748b",
            });
        }
        return list;
    }

    /// <summary>Only sounds straight from myinstants' media host are ever fetched — the API
    /// JSON is untrusted, so this gates both search results and downloads.</summary>
    public static bool IsMyInstantsMedia(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && u.Scheme == Uri.UriSchemeHttps
           && string.Equals(u.Host, Host, StringComparison.OrdinalIgnoreCase)
           && u.AbsolutePath.StartsWith("/media/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Downloads a sound into <paramref name="folder"/> and returns the saved path
    /// (a non-empty file that already exists is reused, never re-fetched).</summary>
    public async Task<string> DownloadAsync(string url, string folder, CancellationToken ct = default)
    {
        if (!IsMyInstantsMedia(url))
            throw new InvalidOperationException("Only MyInstants sounds can be downloaded.");

        Directory.CreateDirectory(folder);
        // The saved name comes from the URL's last segment, cleaned up:
        // ".../media/sounds/boom.mp3" is saved as "mi-boom.mp3".
        var fileName = SafeFileName(Path.GetFileName(new Uri(url).AbsolutePath));
        if (!fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)) fileName += ".mp3";
        // Distinct prefix so these never collide with jumpscare video files.
        var dest = Path.Combine(folder, "mi-" + fileName);
        // A zero-length file left over from an earlier run is fetched again.
        if (File.Exists(dest) && new FileInfo(dest).Length > 0) return dest;

        using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        // A declared size over the limit is rejected before any body is read. Without a
        // Content-Length, the counting loop enforces the limit.
        if (res.Content.Headers.ContentLength is > MaxBytes)
            throw new InvalidOperationException("That sound is too big (over 15 MB).");

        // Each download writes to its own unique temp file, and only a complete file is moved onto
        // dest, so concurrent downloads of the same sound don't write into one file.
        var temp = dest + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            await using (var src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = File.Create(temp))
            {
                var buf = new byte[81920];
                long total = 0;
                int read;
                while ((read = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    if (total > MaxBytes) throw new InvalidOperationException("That sound is too big (over 15 MB).");
                    await dst.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);
                }
            }
            // Overwrite is needed because a parallel download of the same sound may have finished
            // first.
            File.Move(temp, dest, overwrite: true);
            return dest;
        }
        catch
        {
            // The temp file is removed on any failure, including cancellation and oversize. A
            // failed delete is swallowed so the original exception is rethrown.
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    public static string SafeFileName(string name)
    {
        // For example, "a:b?" becomes "a_b_". Outer dots are trimmed, the name is cut to 80
        // characters, and an empty result becomes "sound".
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim().Trim('.');
        if (name.Length > 80) name = name[..80];
        return name.Length == 0 ? "sound" : name;
    }
}
