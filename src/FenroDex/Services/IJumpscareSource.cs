using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// Where jumpscare clips come from: a loose folder of videos or an encrypted pack.
/// </summary>
public interface IJumpscareSource
{
    /// <summary>Shown beside each clip as its origin.</summary>
    string Name { get; }

    /// <summary>Lists the clips this source holds right now.</summary>
    IReadOnlyList<JumpscareClip> Discover();

    /// <summary>A file path the player can open for the clip, or null when it can't be played.</summary>
    string? ResolvePlayablePath(JumpscareClip clip);
}
