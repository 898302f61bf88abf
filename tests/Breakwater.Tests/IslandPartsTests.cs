/*
 * Exercises what is built on top of the island load: cloned native objects and the loading hold,
 * the phone map's island sheet, the club at night, shop counters with their own stock, and
 * unloading on leaving. Tests start from Game.Play or a fresh Continue, drive frames, and change
 * static test hooks such as Gate.TestDiscovered and the day/night toggle. Those hooks are put back
 * in finally blocks, because the same game stays up for every later test in the run.
 */
using System.Text.Json;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI.Phone.MapApp;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Breakwater.Tests;

public class IslandPartsTests
{
    static JsonElement Data(string file) => JsonDocument.Parse(File.ReadAllText(Path.Combine(Island.IslandDir, file))).RootElement;

    [Fact]
    public void NativesAreClonedOntoTheIslandAndTheLoadingHoldWaitsForThem()
    {
        // A fresh load, watched frame by frame: once the game has loaded, the screen stays up
        // until the natives are in.
        Game.Start();
        // Leave, then Continue, forces a new load even when the island is already up, which
        // Game.Play would skip.
        Game.Leave();
        GameHost.Continue();
        bool early = false;
        // The condition runs after every frame. It sets early on any frame where the game reports
        // loaded and the root exists but the natives are not done, while the hold is already down.
        // It stops once the load, the natives and the hold have all finished, or after 3000
        // frames.
        Game.Frames(3000, () =>
        {
            if (Island.Root != null && !Island.NativesDone && Singleton<LoadManager>.Instance.IsGameLoaded && !LoadHold.Showing) early = true;
            return Island.LoadEnded && Island.NativesDone && !LoadHold.Showing;
        });
        Assert.False(early);
        Assert.False(LoadHold.Showing);
        var objects = Data("natives.json").GetProperty("objects").EnumerateArray().ToList();
        // One clone for each entry in natives.json, and nothing more.
        Assert.Equal(objects.Count, Natives.Count);
        Assert.Contains($"{objects.Count} native objects cloned", Island.LastLoadSummary);
        Assert.Equal(objects.Count, Island.Root.transform.Find("Natives").childCount);
        // The ones with a normal stand on walls, facing out along it.
        Assert.Equal(objects.Count(o => o.TryGetProperty("normal", out _)), Natives.Walls.Count);
        // The first wall entry; its clone is found under Natives by the "BW native " prefix
        // followed by its name.
        var (name, at, normal) = Natives.Walls[0];
        var copy = Island.Root.transform.Find("Natives/BW native " + name);
        Assert.Equal(at, copy.position);
        // Under 0.1 degrees between the clone's forward and the recorded normal means it faces out
        // along the wall.
        Assert.True(Vector3.Angle(normal, copy.forward) < 0.1f);
    }

    [Fact]
    public void TheMapSheetHasBothTabsAndGreysTheIslandUntilItIsDiscovered()
    {
        Game.Play();
        Game.Frames(300, () => MapSheet.HasTabs);
        Assert.Contains("island sheet", MapSheet.Report);
        var app = PlayerSingleton<MapApp>.Instance;
        var sheet = app.ContentRect.Find("Breakwater sheet");
        try
        {
            // 0 forces the island undiscovered and 1 forces it discovered; the finally restores
            // -1.
            Gate.TestDiscovered = 0;
            Game.Frames(10);
            Assert.False(MapSheet.ShowsIsland);
            // Invoking onClick directly acts as a tap: it shows the island sheet and hides the
            // base map image.
            app.transform.Find("Map tabs/Breakwater").GetComponent<Button>().onClick.Invoke();
            Assert.True(sheet.gameObject.activeSelf);
            Assert.False(app.MapImage.gameObject.activeSelf);
            // While undiscovered, the sheet is tinted rather than drawn white.
            Assert.NotEqual(Color.white, sheet.GetComponent<RawImage>().color);
            Gate.TestDiscovered = 1;
            Game.Frames(10);
            Assert.True(MapSheet.ShowsIsland);
            Assert.Equal(Color.white, sheet.GetComponent<RawImage>().color);
            app.transform.Find("Map tabs/Hyland Point").GetComponent<Button>().onClick.Invoke();
            Assert.False(sheet.gameObject.activeSelf);
            Assert.True(app.MapImage.gameObject.activeSelf);
        }
        finally { Gate.TestDiscovered = -1; }
    }

    [Fact]
    public void AtNightTheClubReportChangesFromFrameToFrame()
    {
        Game.Play();
        // If it is already night, no toggle happens here. Either way, the single toggle in the
        // finally leaves it day, which the last assertion needs.
        if (!DevKeys.IsNight()) DevKeys.ToggleDayNight();
        try
        {
            Game.Frames(2);
            string a = Club.Report;
            Game.Frames(1);
            Assert.Contains("spots on", Club.Report);
            // At night the report must differ between two consecutive frames.
            Assert.NotEqual(a, Club.Report);
        }
        finally { DevKeys.ToggleDayNight(); }
        Game.Frames(2);
        Assert.Contains("closed by day", Club.Report);
    }

    [Fact]
    public void ACounterWithItsOwnStockOpensAShopWithJustThoseItems()
    {
        Game.Play();
        var rec = Data("shops.json").EnumerateArray().First(s => s.TryGetProperty("stock", out _));
        string name = rec.GetProperty("name").GetString();
        // Stock is a comma list; trimming lets "a, b" match the IDs a and b, and the set ignores
        // order and duplicates.
        var stock = rec.GetProperty("stock").GetString().Split(',').Select(s => s.Trim()).ToHashSet();
        // Waits until Shops has registered this counter by name before opening it.
        Game.Frames(600, () => Shops.Lines.ContainsKey(name));
        try
        {
            Assert.True(Shops.OpenByName(name));
            // Single also asserts that exactly one shop is open.
            var open = ShopInterface.AllShops.ToArray().Single(s => s.IsOpen);
            Assert.Equal(name, open.ShopName);
            Assert.Equal(stock, open.Listings.ToArray().Select(l => l.Item.ID).ToHashSet());
            // The native shop it was copied from keeps its whole stock.
            var native = ShopInterface.AllShops.ToArray().First(s => s.ShopCode == "gas_mart_west");
            Assert.True(native.Listings.Count > stock.Count);
        }
        finally { Shops.CloseAll(); }
    }

    [Fact]
    public void LeavingUnloadsTheWholeIslandAndTheNextMainLoadBuildsItAgain()
    {
        Game.Play();
        // Load lines counted before leaving, so the second Play must add exactly one.
        int loads = Game.Log.Count(l => l.Contains(" loaded: ") && l.Contains("island r"));
        Game.Leave();
        Game.Frames(5);
        Assert.Null(Island.Root);
        // No island root is left anywhere in the loaded scenes.
        Assert.Equal(0, Island.CountRoots());
        Assert.Contains("no club", Club.Report);
        Game.Play();
        Assert.NotNull(Island.Root);
        Assert.Equal(1, Island.CountRoots());
        Assert.Equal(loads + 1, Game.Log.Count(l => l.Contains(" loaded: ") && l.Contains("island r")));
        // The rebuild must come from a fresh load, not from a reload refused as a duplicate.
        Assert.False(Game.Logged("island already loaded"));
    }
}
