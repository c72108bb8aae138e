using System.Globalization;
using System.IO;

namespace FenroDex.Models;

/// <summary>
/// One jumpscare audio file from the configured jumpscare directory.
/// </summary>
public sealed class JumpscareClip
{
    /// <summary>
    /// Sentinel FileName for the random entry, also used by JumpscareMappingRule.SelectedClipKey. A
    /// real file with this name could not be told apart from it.
    /// </summary>
    public const string RandomFileName = "__random__";

    public string FileName { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsRandom { get; init; }
    public int DefaultVolume { get; set; } = 100;
    /// <summary>
    /// Source URL or path the file was downloaded from, for traceability.
    /// Not used for playback.
    /// </summary>
    public string SourceName { get; init; } = string.Empty;

    /// <summary>
    /// Original filename on the source site before downloading.
    /// </summary>
    public string SourceFileName { get; init; } = string.Empty;

    /// <summary>
    /// The random entry always counts as existing. Any other clip checks the disk on every read.
    /// </summary>
    public bool Exists => IsRandom || (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath));

    public static string DeriveDisplayName(string fileName)
    {
        // For example, "scary_door-slam.mp3" becomes "Scary Door Slam".
        string baseName = Path.GetFileNameWithoutExtension(fileName ?? string.Empty)
            .Replace('_', ' ')
            .Replace('-', ' ')
            .Trim();

        // Names such as ".mp3" or "__.wav" reduce to empty, so the raw name is shown instead.
        if (baseName.Length == 0)
            return fileName ?? string.Empty;

        var ti = CultureInfo.CurrentCulture.TextInfo;
        // Lowercasing first matters because ToTitleCase leaves all-caps words as they are, so
        // "BOO" becomes "Boo".
        return ti.ToTitleCase(baseName.ToLowerInvariant());
    }

    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(DisplayName))
            return DisplayName;

        return FileName;
    }
}
