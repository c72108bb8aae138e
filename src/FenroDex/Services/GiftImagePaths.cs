using System.IO;

namespace FenroDex.Services;

/// <summary>Gift images kept on this machine, addressed as file:// URLs.</summary>
public static class GiftImagePaths
{
    /// <summary>True when a file:// image URL no longer leads to a file on this machine.</summary>
    public static bool IsDeadLocal(string url) =>
        !Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsFile || !File.Exists(uri.LocalPath);
}
