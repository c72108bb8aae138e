using System.IO;
using System.Text.Json;
using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>
/// Loads and saves the app's settings as <c>%LocalAppData%\FenroDex\settings.json</c>.
/// Secrets never go here (see <see cref="SecureSecretsService"/>).
/// </summary>
public sealed class LocalSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly SemaphoreSlim _writeGate = new(1, 1);

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDex", "settings.json");

    /// <summary>The saved settings, or the defaults when there are none or the file can't be read.</summary>
    public SettingsModel Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<SettingsModel>(File.ReadAllText(SettingsPath), JsonOptions) ?? new SettingsModel();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        return new SettingsModel();
    }

    /// <summary>Writes the settings through a temp file and a move, one save at a time,
    /// so a crash mid-write never leaves a half-written settings file.</summary>
    public async Task SaveAsync(SettingsModel settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var temp = SettingsPath + ".tmp";
            await File.WriteAllTextAsync(temp, json).ConfigureAwait(false);
            File.Move(temp, SettingsPath, overwrite: true);
        }
        finally
        {
            _writeGate.Release();
        }
    }
}
