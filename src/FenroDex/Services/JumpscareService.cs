using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// The jumpscare clips of every source, in source order (your folder, then the bundled pack), as
/// last listed by <see cref="Refresh"/>. Finds a clip by file name or picks one at random, and asks
/// the clip's own source for a path the player can open.
/// </summary>
public sealed class JumpscareService
{
    private readonly IReadOnlyList<IJumpscareSource> _sources;
    private IReadOnlyList<JumpscareClip> _clips = Array.Empty<JumpscareClip>();

    public JumpscareService(IReadOnlyList<IJumpscareSource> sources) => _sources = sources;

    /// <summary>
    /// Refresh swaps in a whole new list and never edits one in place, so a reader always gets a
    /// complete list.
    /// </summary>
    public IReadOnlyList<JumpscareClip> Clips => Volatile.Read(ref _clips);

    /// <summary>Lists every source's clips again and returns them.</summary>
    public IReadOnlyList<JumpscareClip> Refresh()
    {
        // If any source's Discover throws, the exception propagates and the previous list is kept.
        var clips = _sources.SelectMany(s => s.Discover()).ToList();
        Volatile.Write(ref _clips, clips);
        return clips;
    }

    /// <summary>
    /// Random placeholder entries never match. Names compare ignoring case, and the first hit in
    /// source order wins.
    /// </summary>
    public JumpscareClip? FindByFileName(string? fileName) =>
        string.IsNullOrWhiteSpace(fileName)
            ? null
            : Clips.FirstOrDefault(c => !c.IsRandom && string.Equals(c.FileName, fileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>A random clip whose file is there; null when there is none.</summary>
    public JumpscareClip? PickRandom(Random random)
    {
        // A clip must be marked Exists to be picked; null when none are.
        var playable = Clips.Where(c => !c.IsRandom && c.Exists).ToList();
        return playable.Count == 0 ? null : playable[random.Next(playable.Count)];
    }

    /// <summary>The clip's playable path, from the source it came from.</summary>
    public string? ResolvePlayablePath(JumpscareClip clip) =>
        _sources.FirstOrDefault(s => string.Equals(s.Name, clip.SourceName, StringComparison.Ordinal))?.ResolvePlayablePath(clip);
}
