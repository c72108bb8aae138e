using FenroDex.Services;
using Xunit;

namespace FenroDex.Tests;

[Collection("AppData")]
public class SettingsServiceTests
{
    [Fact]
    public void Load_reads_the_saved_settings()
    {
        using var scope = new AppDataScope();
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsService.SettingsPath)!);
        File.WriteAllText(SettingsService.SettingsPath, "{\"LikesPerShock\":250,\"ObsEnabled\":true,\"PiShock2Enabled\":true}");

        var settings = SettingsService.Load();

        Assert.Equal(250, settings.LikesPerShock);
        Assert.True(settings.ObsEnabled);
        Assert.True(settings.PiShock2Enabled);
    }

    [Fact]
    public void Load_falls_back_to_the_defaults_when_the_file_is_corrupt()
    {
        using var scope = new AppDataScope();
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsService.SettingsPath)!);
        File.WriteAllText(SettingsService.SettingsPath, "{ not json");

        var settings = SettingsService.Load();

        Assert.Equal(5000, settings.LikesPerShock);
        Assert.True(settings.AutoReconnectEnabled);
    }
}
