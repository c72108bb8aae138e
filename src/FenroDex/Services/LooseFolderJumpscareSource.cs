/*
 * Lists the video clips in a folder and keeps a JSON manifest in step with them. Discover gets the
 * folder from the supplied function on each call and creates it if missing. It then loads the
 * manifest and matches supported files to entries by name, ignoring case. New files get a derived
 * name and volume 100, and entries for vanished files are dropped. The manifest is rewritten only
 * if something changed and it was read without error. ResolvePlayablePath checks again, at play
 * time, that the clip's file still exists.
 */
using System.IO;
using System.Text.Json;
using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// The default jumpscare source: a plain folder of video files the user dropped there
/// (any readable video format). A JSON manifest sits alongside the files and keeps each
/// clip's display name and 0-100 volume; unknown files are added automatically, so
/// dropping a video in is all it takes to use it.
/// </summary>
public sealed class LooseFolderJumpscareSource : IJumpscareSource
{
    public const string ManifestFileName = "jumpscares.json";

    /// <summary>
    /// These are matched against the lowercased extension, so entries must stay lowercase; the
    /// .json manifest is never listed as a clip.
    /// </summary>
    private static readonly string[] SupportedExtensions =
        { ".mp4", ".webm", ".mov", ".mkv", ".avi", ".gif", ".wmv" };

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// This is called on every Discover, so a changed folder takes effect on the next discovery.
    /// </summary>
    private readonly Func<string> _folderProvider;

    public LooseFolderJumpscareSource(Func<string> folderProvider)
    {
        _folderProvider = folderProvider;
    }

    public string Name => "Local folder";

    public IReadOnlyList<JumpscareClip> Discover()
    {
        var folder = _folderProvider();
        var results = new List<JumpscareClip>();
        if (string.IsNullOrWhiteSpace(folder))
            return results;

        try
        {
            // Any failure to create the folder, such as an invalid path, yields an empty list.
            Directory.CreateDirectory(folder);
        }
        catch { return results; }

        Dictionary<string, ManifestEntry> manifest;
        var manifestReadable = true;
        try
        {
            manifest = LoadManifest(folder);
        }
        catch
        {
            manifest = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
            // With an unreadable or malformed manifest, clips still get derived names and volume
            // 100 for this call, and the file is not overwritten.
            manifestReadable = false;
        }
        // Files are sorted by name so the list order stays stable between calls.
        var files = Directory.EnumerateFiles(folder)
            .Where(f => SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var manifestChanged = false;
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file);
            seenNames.Add(fileName);

            if (!manifest.TryGetValue(fileName, out var entry))
            {
                entry = new ManifestEntry
                {
                    DisplayName = JumpscareClip.DeriveDisplayName(fileName),
                    Volume = 100,
                };
                manifest[fileName] = entry;
                manifestChanged = true;
            }

            results.Add(new JumpscareClip
            {
                FileName = fileName,
                FilePath = file,
                DisplayName = string.IsNullOrWhiteSpace(entry.DisplayName)
                    ? JumpscareClip.DeriveDisplayName(fileName)
                    : entry.DisplayName,
                DefaultVolume = Math.Clamp(entry.Volume, 0, 100),
                SourceName = Name,
            });
        }

        // Drop manifest entries for files that no longer exist.
        foreach (var stale in manifest.Keys.Where(k => !seenNames.Contains(k)).ToList())
        {
            manifest.Remove(stale);
            manifestChanged = true;
        }

        // Skipping the save after a failed load keeps a damaged file from being replaced by
        // defaults alone.
        if (manifestChanged && manifestReadable)
            TrySaveManifest(folder, manifest);

        return results;
    }

    public string? ResolvePlayablePath(JumpscareClip clip)
    {
        // Returns null when the clip is null or its file was deleted after discovery.
        return clip != null && File.Exists(clip.FilePath) ? clip.FilePath : null;
    }

    private static Dictionary<string, ManifestEntry> LoadManifest(string folder)
    {
        var path = Path.Combine(folder, ManifestFileName);
        if (File.Exists(path))
        {
            var json = File.ReadAllText(path);
            var parsed = JsonSerializer.Deserialize<ManifestFile>(json, JsonOpts);
            if (parsed?.Clips != null)
                return new Dictionary<string, ManifestEntry>(parsed.Clips, StringComparer.OrdinalIgnoreCase);
        }
        return new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
    }

    private static void TrySaveManifest(string folder, Dictionary<string, ManifestEntry> manifest)
    {
        // Save failures are ignored; the same changes are found and the save retried on the next
        // Discover.
        try
        {
            var path = Path.Combine(folder, ManifestFileName);
            var file = new ManifestFile { Clips = manifest };
            File.WriteAllText(path, JsonSerializer.Serialize(file, JsonOpts));
        }
        catch { }
    }

    private sealed class ManifestFile
    {
        public Dictionary<string, ManifestEntry> Clips { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class ManifestEntry
    {
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// This default applies when a manifest entry omits the volume.
        /// </summary>
        public int Volume { get; set; } = 100;
    }
}
