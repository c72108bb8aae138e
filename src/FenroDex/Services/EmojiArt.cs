using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenroDex.Services;

/// <summary>
/// Colour emoji artwork for the visual editor, since WPF cannot draw colour glyphs.
/// Images come from the Twemoji CDN and are cached as data/emoji-art/&lt;code&gt;.png;
/// null is returned when the PNG is missing and cannot be fetched.
/// </summary>
public static class EmojiArtCache
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly ConcurrentDictionary<string, Task<ImageSource?>> Loaded =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Lowercase hex code points joined by '-', matching the cache file name and CDN path. For
    /// example, U+2764 U+FE0F gives "2764", while a ZWJ sequence keeps its FE0F.
    /// </summary>
    public static string Code(string emoji)
    {
        // Variation selectors are dropped, except in ZWJ sequences where removing them
        // would break the sequence.
        var raw = emoji.Contains('\u200D') ? emoji : emoji.Replace("\uFE0F", string.Empty);
        var parts = new System.Text.StringBuilder();
        foreach (var rune in raw.EnumerateRunes())
        {
            if (parts.Length > 0) parts.Append('-');
            parts.Append(rune.Value.ToString("x"));
        }
        return parts.ToString();
    }

    /// <summary>The cached (downloading on a miss) artwork, or null when unavailable.</summary>
    public static Task<ImageSource?> GetAsync(string emoji, string dataFolder)
    {
        var code = Code(emoji ?? string.Empty);
        // An empty code is neither fetched nor cached.
        if (code.Length == 0) return Task.FromResult<ImageSource?>(null);
        // A null result is dropped from the cache so a later call can try again.
        var task = Loaded.GetOrAdd(code, c => LoadAsync(c, dataFolder));
        // t.Result cannot throw here because LoadAsync catches everything and so never faults.
        _ = task.ContinueWith(t => { if (t.Result == null) Loaded.TryRemove(code, out _); },
                              TaskScheduler.Default);
        return task;
    }

    private static async Task<ImageSource?> LoadAsync(string code, string dataFolder)
    {
        try
        {
            var dir = Path.Combine(dataFolder, "emoji-art");
            var file = Path.Combine(dir, code + ".png");
            byte[] bytes;
            if (File.Exists(file))
            {
                bytes = await File.ReadAllBytesAsync(file).ConfigureAwait(false);
            }
            else
            {
                bytes = await Http.GetByteArrayAsync(
                    "https://cdn.jsdelivr.net/gh/jdecked/twemoji@15.1.0/assets/72x72/" + code + ".png")
                    .ConfigureAwait(false);
                // Checked before saving, so a non-PNG response is never written to disk and is
                // retried on a later call.
                if (bytes.Length < 8 || bytes[0] != 0x89 || bytes[1] != 0x50) return null; // not a PNG
                Directory.CreateDirectory(dir);
                await File.WriteAllBytesAsync(file, bytes).ConfigureAwait(false);
            }

            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;   // decode now; the stream isn't needed afterwards
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            // Freezing lets an image decoded off the UI thread be used by WPF on the UI thread.
            image.Freeze();
            return image;
        }
        catch
        {
            // Network, disk and decode failures all become null, which GetAsync then evicts from
            // the cache.
            return null;
        }
    }
}
