/*
 * Checks the mod's start-up through the loader: Game.Start must leave the mod enabled, pointed at
 * its data folder, and with Harmony patches on game methods. The second test builds a throwaway
 * folder tree and uses reflection to point the loader's UserData directory and the mod assembly's
 * reported location into it. It then calls the private FindDataDir search, and both settings are
 * restored before the tree is deleted.
 */
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using MelonLoader;
using MelonLoader.Utils;
using Xunit;

namespace Breakwater.Tests;

public class StartTests
{
    [Fact]
    public void TheLoaderStartsTheModWithItsDataFolderAndPatches()
    {
        Game.Start();
        Assert.Equal(Game.DataDir, BreakwaterMod.Dir);
        Assert.True(BreakwaterMod.Enabled);
        Assert.True(Game.Logged("[Breakwater] ENABLED: release build"));
        // The always-on patches sit on the game's own methods.
        foreach (var m in new[] { AccessTools.Method(typeof(Customer), "GetDeliveryLocation"), AccessTools.Method(typeof(NPCHealth), "TakeDamage") })
            Assert.Contains("breakwater.island", Harmony.GetPatchInfo(m).Owners);
    }

    [Fact]
    public void WithoutUserDataBreakwaterTheDataFolderIsFoundInAUserDataAboveTheMod()
    {
        Game.Start();
        var tmp = Path.Combine(Path.GetTempPath(), "bw-find-" + Guid.NewGuid().ToString("N"));
        // The data folder sits in game/UserData/Breakwater and holds island/manifest.json and an
        // overpass folder, while the mod sits in game/Mods/Breakwater, so the search has to climb
        // from the mod folder to the game folder.
        var data = Path.Combine(tmp, "game", "UserData", "Breakwater");
        Directory.CreateDirectory(Path.Combine(data, "island"));
        Directory.CreateDirectory(Path.Combine(data, "overpass"));
        File.WriteAllText(Path.Combine(data, "island", "manifest.json"), "{}");
        var modDir = Path.Combine(tmp, "game", "Mods", "Breakwater");
        Directory.CreateDirectory(modDir);
        // The loader's UserData points at an empty folder elsewhere, so only the search above the
        // mod can find the data.
        var emptyUserData = Path.Combine(tmp, "elsewhere", "UserData");
        Directory.CreateDirectory(emptyUserData);

        var mod = BreakwaterMod.I;
        // Location is set through the assembly object's runtime type, which changes where the mod
        // appears to be loaded from.
        var location = mod.MelonAssembly.GetType().GetProperty("Location")!;
        string oldLoc = mod.MelonAssembly.Location, oldUser = MelonEnvironment.UserDataDirectory;
        try
        {
            MelonEnvironment.UserDataDirectory = emptyUserData;
            location.SetValue(mod.MelonAssembly, Path.Combine(modDir, "Breakwater.dll"));
            var find = typeof(BreakwaterMod).GetMethod("FindDataDir", BindingFlags.NonPublic | BindingFlags.Static)!;
            Assert.Equal(data, find.Invoke(null, null));
            // Nothing anywhere: the expected place beside the loader's UserData is reported.
            Directory.Delete(Path.Combine(data, "overpass"));
            // With overpass removed the folder no longer qualifies, and the result falls back to
            // Breakwater inside the loader's UserData even though that folder was never created.
            Assert.Equal(Path.Combine(emptyUserData, "Breakwater"), find.Invoke(null, null));
        }
        finally
        {
            location.SetValue(mod.MelonAssembly, oldLoc);
            MelonEnvironment.UserDataDirectory = oldUser;
            Directory.Delete(tmp, true);
        }
    }
}
