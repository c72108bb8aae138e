/*
 * Builds a service over a loose folder and an encrypted pack in two temporary folders. It checks
 * that Refresh lists clips from each source in the order the sources were given, and that lookup
 * by file name ignores case. It also checks that resolving a clip goes through the clip's own
 * source and that a clip whose file is deleted is no longer picked.
 */
using FenroDex.Services;

namespace FenroDex.Tests;

public sealed class JumpscareServiceTests : IDisposable
{
    private readonly string _mine = Directory.CreateTempSubdirectory("fenrodex-jsm-").FullName;
    private readonly string _pack = Directory.CreateTempSubdirectory("fenrodex-jsp-").FullName;

    public void Dispose()
    {
        Directory.Delete(_mine, recursive: true);
        Directory.Delete(_pack, recursive: true);
    }

    [Fact]
    public void ListsEverySourceFindsPicksAndResolvesThroughTheClipsOwnSource()
    {
        File.WriteAllText(Path.Combine(_mine, "boo.mp4"), "x");
        // The pack manifest lists one clip whose file exists but holds contents that cannot be
        // decrypted.
        File.WriteAllText(Path.Combine(_pack, EncryptedPackJumpscareSource.ManifestFileName), "{\"clips\":[{\"file\":\"a.scj\",\"source\":\"a.webm\"}]}");
        File.WriteAllText(Path.Combine(_pack, "a.scj"), "not a real pack");
        var service = new JumpscareService(new IJumpscareSource[]
        {
            new LooseFolderJumpscareSource(() => _mine),
            new EncryptedPackJumpscareSource(() => _pack, Path.Combine(_pack, "cache")),
        });
        // Before the first Refresh the service knows no clips, so nothing is picked.
        Assert.Null(service.PickRandom(new Random(1)));

        var clips = service.Refresh();

        Assert.Equal(new[] { "boo.mp4", "a.scj" }, clips.Select(c => c.FileName));
        var boo = service.FindByFileName("BOO.mp4");
        Assert.Same(clips[0], boo);
        Assert.Null(service.FindByFileName(""));
        Assert.Equal(boo!.FilePath, service.ResolvePlayablePath(boo));
        Assert.Null(service.ResolvePlayablePath(clips[1])); // the pack clip can't be decrypted: refused

        File.Delete(boo.FilePath);
        Assert.Same(clips[1], service.PickRandom(new Random(1))); // only clips still on disk are picked
    }
}
