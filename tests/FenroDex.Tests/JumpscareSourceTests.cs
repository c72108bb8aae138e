/*
 * Tests the two clip sources directly against a temporary folder. The loose folder source lists
 * video files, takes display names and volumes from its JSON manifest, and writes the manifest
 * back with one entry per listed file. It leaves a manifest it cannot parse untouched. The pack
 * source reads clips from its manifest, drops entries whose file is missing or empty, and refuses
 * to resolve a clip it cannot decrypt.
 */
using System.Text.Json;
using FenroDex.Services;

namespace FenroDex.Tests;

public sealed class JumpscareSourceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fenrodex-js-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void LooseFolderListsVideosWithTheirManifestEntriesAndKeepsTheManifestInStep()
    {
        File.WriteAllText(Path.Combine(_dir, "spooky_ghost.mp4"), "x");
        File.WriteAllText(Path.Combine(_dir, "b.WEBM"), "x");
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "x");
        var manifest = Path.Combine(_dir, LooseFolderJumpscareSource.ManifestFileName);
        // The manifest gives b.webm a volume of 150, which is expected back as 100. Its entry for
        // gone.mp4 has no file and is expected to be dropped from the saved manifest.
        File.WriteAllText(manifest, "{\"clips\":{\"b.webm\":{\"displayName\":\"Bee\",\"volume\":150},\"gone.mp4\":{\"displayName\":\"Gone\"}}}");
        IJumpscareSource source = new LooseFolderJumpscareSource(() => _dir);

        var clips = source.Discover();

        // notes.txt is left out, and b.WEBM is listed despite its upper-case extension, so the
        // manifest key b.webm matches it regardless of case.
        Assert.Equal(new[] { "b.WEBM", "spooky_ghost.mp4" }, clips.Select(c => c.FileName));
        Assert.Equal(("Bee", 100), (clips[0].DisplayName, clips[0].DefaultVolume));
        // Without a manifest entry, the display name is built from the file name: spooky_ghost.mp4
        // becomes Spooky Ghost, and later b.WEBM becomes B.
        Assert.Equal(("Spooky Ghost", 100, "Local folder"), (clips[1].DisplayName, clips[1].DefaultVolume, clips[1].SourceName));
        Assert.Equal(clips[1].FilePath, source.ResolvePlayablePath(clips[1]));
        using var saved = JsonDocument.Parse(File.ReadAllText(manifest));
        var names = saved.RootElement.GetProperty("Clips").EnumerateObject().Select(p => p.Name).OrderBy(n => n);
        Assert.Equal(new[] { "b.webm", "spooky_ghost.mp4" }, names);

        File.Delete(manifest);
        File.Delete(clips[1].FilePath);
        Assert.Null(source.ResolvePlayablePath(clips[1]));
        Assert.Equal("B", Assert.Single(source.Discover()).DisplayName);
        Assert.True(File.Exists(manifest));

        File.WriteAllText(manifest, "{ not json");   // an unreadable manifest is not overwritten with defaults
        Assert.Equal("B", Assert.Single(source.Discover()).DisplayName);
        Assert.Equal("{ not json", File.ReadAllText(manifest));
    }

    [Fact]
    public void PackManifestIsReadIntoClipsAndAClipThatCannotBeDecryptedIsRefused()
    {
        File.WriteAllBytes(Path.Combine(_dir, "a.scj"), new byte[64]);
        File.WriteAllText(Path.Combine(_dir, EncryptedPackJumpscareSource.ManifestFileName),
            "{\"clips\":[{\"file\":\"a.scj\",\"source\":\"big_scream.webm\",\"volume\":0},"
            + "{\"file\":\"missing.scj\"},{\"file\":\"\"},{\"file\":\"a.scj\",\"displayName\":\"Loud\",\"volume\":40}]}");
        var cache = Path.Combine(_dir, "cache");
        var source = new EncryptedPackJumpscareSource(() => _dir, cache);

        var clips = source.Discover();

        // Of the four entries, missing.scj has no file and the empty name is dropped, leaving two.
        // Volume 0 is expected back as 100, and Big Scream is built from the source file name.
        Assert.Equal(2, clips.Count);
        Assert.Equal(("a.scj", "big_scream.webm", "Big Scream", 100, "Bundled"),
            (clips[0].FileName, clips[0].SourceFileName, clips[0].DisplayName, clips[0].DefaultVolume, clips[0].SourceName));
        Assert.Equal(("Loud", 40), (clips[1].DisplayName, clips[1].DefaultVolume));
        // No key ships with the source, so nothing decrypts and nothing is left in the cache.
        Assert.Null(source.ResolvePlayablePath(clips[0]));
        Assert.Empty(Directory.GetFiles(cache));
    }

    [Fact]
    public void PackWithoutAReadableManifestHasNoClips()
    {
        var source = new EncryptedPackJumpscareSource(() => _dir, Path.Combine(_dir, "cache"));
        Assert.Empty(source.Discover());

        File.WriteAllText(Path.Combine(_dir, EncryptedPackJumpscareSource.ManifestFileName), "{ not json");
        Assert.Empty(source.Discover());
    }
}
