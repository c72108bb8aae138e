/*
 * Loads a clip list from a JSON manifest in a folder and decrypts each clip into a cache folder
 * only when it is played. The folder comes from a delegate that is called again on each Discover.
 * The clip's FilePath points at the encrypted file. ResolvePlayablePath decrypts it, using the
 * first 16 bytes as the IV and the rest as AES-CBC data, or it reuses a cached copy. ClearCache
 * removes the whole cache folder.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using FenroDex.Models;

namespace FenroDex.Services;

public sealed class EncryptedPackJumpscareSource : IJumpscareSource
{
    public const string ManifestFileName = "jumpscares-pack.json";
    private const string KeyBase64 = "REPLACE_WITH_BASE64_AES_KEY";

    private readonly Func<string> _packFolderProvider;
    private readonly string _cacheDir;

    public string Name => "Bundled";

    public EncryptedPackJumpscareSource(Func<string> packFolderProvider, string cacheDir)
    {
        _packFolderProvider = packFolderProvider;
        _cacheDir = cacheDir;
    }

    public IReadOnlyList<JumpscareClip> Discover()
    {
        string folder = _packFolderProvider();
        var list = new List<JumpscareClip>();
        string manifestPath = Path.Combine(folder, ManifestFileName);
        // A missing manifest, unreadable or malformed JSON, or a null clip list each yields an
        // empty list rather than an exception.
        if (!File.Exists(manifestPath)) return list;

        PackManifest? manifest;
        try
        {
            string json = File.ReadAllText(manifestPath);
            manifest = JsonSerializer.Deserialize<PackManifest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch
        {
            return list;
        }

        if (manifest?.Clips == null) return list;

        foreach (PackEntry e in manifest.Clips)
        {
            if (string.IsNullOrWhiteSpace(e.File)) continue;
            string enc = Path.Combine(folder, e.File);
            // Entries with a blank file name or with no encrypted file on disk are skipped without
            // notice.
            if (!File.Exists(enc)) continue;
            // The display name falls back to Source and then to File. A volume of zero or less
            // becomes 100, and a volume above 100 is clamped, so 150 becomes 100.
            list.Add(new JumpscareClip
            {
                FileName = e.File,
                FilePath = enc,
                SourceFileName = string.IsNullOrWhiteSpace(e.Source) ? e.File : e.Source,
                DisplayName = string.IsNullOrWhiteSpace(e.DisplayName)
                    ? JumpscareClip.DeriveDisplayName(string.IsNullOrWhiteSpace(e.Source) ? e.File : e.Source)
                    : e.DisplayName,
                DefaultVolume = e.Volume <= 0 ? 100
                    : Math.Clamp(e.Volume, 0, 100),
                SourceName = Name
            });
        }
        return list;
    }

    public string? ResolvePlayablePath(JumpscareClip clip)
    {
        if (clip == null || string.IsNullOrEmpty(clip.FilePath) || !File.Exists(clip.FilePath)) return null;
        try
        {
            Directory.CreateDirectory(_cacheDir);
            string ext = Path.GetExtension(clip.SourceFileName);
            // The extension comes from the source name, so the cached file keeps a playable type.
            // For example, File "a.scj" with Source "x.mp4" is cached as "a.mp4".
            if (string.IsNullOrEmpty(ext)) ext = ".webm";
            string outPath = Path.Combine(_cacheDir, Path.GetFileNameWithoutExtension(clip.FileName) + ext);
            FileInfo src = new(clip.FilePath);
            if (File.Exists(outPath))
            {
                FileInfo dst = new(outPath);
                // A cached copy is reused only if it is non-empty and not older than the encrypted
                // file. Otherwise the clip is decrypted again.
                if (dst.Length > 0 && dst.LastWriteTimeUtc >= src.LastWriteTimeUtc) return outPath;
            }
            DecryptFile(clip.FilePath, outPath);
            return outPath;
        }
        catch
        {
            // Any failure in creating the folder, decrypting or moving the file is reported as
            // null.
            return null;
        }
    }

    public void ClearCache()
    {
        try
        {
            if (Directory.Exists(_cacheDir)) Directory.Delete(_cacheDir, true);
        }
        catch { }
    }

    private static void DecryptFile(string encPath, string outPath)
    {
        byte[] key = Convert.FromBase64String(KeyBase64);
        using FileStream fs = new(encPath, FileMode.Open, FileAccess.Read);
        byte[] iv = new byte[16];
        if (fs.Read(iv, 0, iv.Length) != iv.Length) throw new InvalidDataException("Truncated .scj (no IV).");

        using Aes aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        // Decrypting into a temporary file and then moving it keeps a half-written output from
        // sitting at outPath, where the freshness check would accept it.
        string tmpPath = outPath + ".tmp";
        using (FileStream outFs = new(tmpPath, FileMode.Create, FileAccess.Write))
        using (CryptoStream cs = new(fs, aes.CreateDecryptor(), CryptoStreamMode.Read))
        {
            cs.CopyTo(outFs);
        }
        if (File.Exists(outPath)) File.Delete(outPath);
        File.Move(tmpPath, outPath);
    }

    private sealed class PackManifest
    {
        public List<PackEntry> Clips { get; set; } = new();
    }

    private sealed class PackEntry
    {
        public string File { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// A manifest entry with no volume keeps 100.
        /// </summary>
        public int Volume { get; set; } = 100;
    }
}
