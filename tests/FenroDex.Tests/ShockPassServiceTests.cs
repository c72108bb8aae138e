/*
 * Tests ShockPassService. Match finds which grant a chat user holds, by user id or normalized
 * name. SaveSnapshot and Load keep grants in shock-pass.json under the AppDataScope root, and Load
 * fixes or drops bad entries.
 */
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.Tests;

/// <summary>
/// This class is in the same "AppData" collection as other tests that redirect the app-data folder,
/// so they do not run together.
/// </summary>
[Collection("AppData")]
public class ShockPassServiceTests
{
    private static string FilePath(AppDataScope scope) => Path.Combine(scope.Root, "FenroDex", "shock-pass.json");

    [Fact]
    public void GrantedPassIsUsedAndReadBackFromItsFile()
    {
        using var scope = new AppDataScope();
        // Normalize strips the @ and the trailing space and lowercases the name, giving
        // "ann_live".
        var grant = new ShockPassGrant { Username = ShockPassGrant.Normalize("@Ann_Live "), MaxIntensity = 40, MaxDurationSeconds = 5, AllowTens = false };
        var grants = new List<ShockPassGrant> { grant };

        using (var store = new ShockPassService())
        {
            // With an empty user id, the match is made by name, compared without case.
            var holder = ShockPassService.Match(grants, "", "ANN_live");
            Assert.Same(grant, holder);
            holder!.UsesThisStream++;
            holder.LifetimeUses++;
            holder.LastUsedUtc = new DateTime(2025, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            holder.NotifyLedgerChanged();
            // The save is queued, and disposing the service at the end of the block writes it.
            store.SaveSnapshot(grants);
        }   // closing flushes the pending save

        // A new instance reads back the file the first one wrote.
        using var reopened = new ShockPassService();
        var back = Assert.Single(reopened.Load());
        Assert.Equal((grant.Id, "ann_live", 40, 5.0, false), (back.Id, back.Username, back.MaxIntensity, back.MaxDurationSeconds, back.AllowTens));
        Assert.Equal((1, 1, grant.LastUsedUtc), (back.UsesThisStream, back.LifetimeUses, back.LastUsedUtc));
    }

    [Fact]
    public void AConfirmedIdentityCannotBeTakenByRenaming()
    {
        var ann = new ShockPassGrant { Username = "ann", UserId = "111" };
        var bob = new ShockPassGrant { Username = "bob" };
        var grants = new[] { ann, bob };

        // Ann's pass is bound to id 111, so a different id under her name is refused.
        Assert.Null(ShockPassService.Match(grants, "999", "ann"));        // someone renamed into @ann
        Assert.Same(ann, ShockPassService.Match(grants, "111", "ann_new"));  // ann under a new name
        Assert.Null(ShockPassService.Match(grants, "unknown", "@Ann"));      // no id in chat: a confirmed pass needs one
        // Bob's grant has no id, so any id with his name matches him.
        Assert.Same(bob, ShockPassService.Match(grants, "222", "bob"));
        Assert.Null(ShockPassService.Match(grants, "", "carol"));
        Assert.Equal([false, true, true], new[] { ann.Matches("ann", "999"), ann.Matches("x", "111"), bob.Matches("@BOB", "222") });
    }

    [Fact]
    public void LoadKeepsTheGoodEntriesOfADamagedFile()
    {
        using var scope = new AppDataScope();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath(scope))!);
        // The first grant has no name; the second has an out-of-range intensity and an empty
        // target.
        File.WriteAllText(FilePath(scope), """
            { "grants": [ { "username": "" }, { "username": "@Bob ", "maxIntensity": 500, "targetDevice": "" } ] }
            """);
        using var store = new ShockPassService();
        var bob = Assert.Single(store.Load());
        // The nameless grant is dropped, the intensity is clamped to 100, and the empty target
        // becomes any device.
        Assert.Equal(("bob", 100, ShockPassGrant.TargetDeviceAny), (bob.Username, bob.MaxIntensity, bob.TargetDevice));

        File.WriteAllText(FilePath(scope), "{not json");
        // A file that is not JSON loads as no grants, and the same instance rereads the file on
        // each Load.
        Assert.Empty(store.Load());
    }
}
