/*
 * Checks that settings saved by one LocalSettingsService load back in a fresh instance with their
 * gift mapping rules, and that an unparsable settings file loads as defaults. Both tests sit in
 * the AppData collection, so xUnit does not run them in parallel with other tests in that
 * collection.
 */
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.Tests;

[Collection("AppData")]
public class LocalSettingsServiceTests
{
    [Fact]
    public async Task SavedSettingsLoadBackWithTheirGiftMappings()
    {
        using var scope = new AppDataScope();
        var store = new LocalSettingsService();
        Assert.Empty(store.Load().GiftMappings);

        var settings = new SettingsModel { OverlayServerPort = 9100 };
        settings.GiftMappings.Add(new GiftMappingRule { GiftName = "Rose", GiftId = 5655, ActionType = "Vibrate", Intensity = 40 });
        await store.SaveAsync(settings);

        var loaded = new LocalSettingsService().Load();
        Assert.Equal(9100, loaded.OverlayServerPort);
        var rule = Assert.Single(loaded.GiftMappings);
        Assert.Equal(("Rose", 5655, "Vibrate", 40), (rule.GiftName, rule.GiftId, rule.ActionType, rule.Intensity));
    }

    [Fact]
    public void AnUnreadableFileGivesTheDefaults()
    {
        using var scope = new AppDataScope();
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroDex", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ not json");
        // 8911 is the default overlay port expected when the file cannot be parsed.
        Assert.Equal(8911, new LocalSettingsService().Load().OverlayServerPort);
    }
}
