using System;
using System.IO;
using System.Text.Json;
using FenroDex.Models;

namespace FenroDex.Services;

/// <summary>Reads the saved settings (settings.json in the app's data folder).</summary>
public static class SettingsService
{
    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDex", "settings.json");

    /// <summary>The saved settings; the defaults when there is no file or it can't be read.</summary>
    public static SettingsModel Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<SettingsModel>(File.ReadAllText(SettingsPath)) ?? new SettingsModel();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A corrupt or locked file starts from the defaults.
        }
        return new SettingsModel();
    }
}
