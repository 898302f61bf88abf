using System.Linq;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.ContactsApp;

namespace Breakwater;

// AutoTest mode "region": the island's meeting places, the police station the game is given for a
// point on the island and off it, and the Breakwater tab of the phone's contacts. Go is its helper
// that teleports the local player.
public static class RegionTest
{
    // Puts the player's feet at a point, facing level towards another.
    private static void Go(Vector3 feet, Vector3 at)
    {
        // Any failure, such as no local player yet, is swallowed and the player stays put.
        try
        {
            var b = PlayerSingleton<PlayerMovement>.Instance;
            // The look direction drops its height, so the player turns only around the vertical
            // axis.
            b.Teleport(feet, Quaternion.LookRotation(new Vector3(at.x - feet.x, 0, at.z - feet.z).normalized), true);
        }
        catch {}
    }

    public static System.Collections.IEnumerator Run()
    {
        float t0 = Time.realtimeSinceStartup;
        while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready) && Time.realtimeSinceStartup - t0 < 400f)
            yield return Util.Wait(1f);
        yield return Util.Wait(2f);
        Util.R(IslandRegion.PatchReport);
        Util.R(IslandRegion.Report);

        // An islander customer is sent to one of the island's places; a mainland one keeps the
        // game's own.
        var who = IslandNpcs.All.FirstOrDefault(r => r.npc != null && r.customer != null);
        var other = UnityEngine.Object.FindObjectsOfType<Customer>().FirstOrDefault(c => c.NPC != null && !IslandNpcs.IsIslander(c.NPC.ID));
        int hits = IslandRegion.MeetHits, island = IslandRegion.MeetIsland;
        DeliveryLocation mine = null, theirs = null;
        try { mine = who?.customer.GetDeliveryLocation(); theirs = other?.GetDeliveryLocation(); }
        catch (System.Exception e) { Util.R("meeting place: " + e.Message.Split('\n')[0]); }
        bool ours = mine != null && IslandRegion.IsOurs(mine.GUID.ToString());
        bool kept = theirs != null && !IslandRegion.IsOurs(theirs.GUID.ToString());
        Util.R((ours && kept && IslandRegion.MeetIsland - island == 1 ? "PASS" : "FAIL")
            + $" meeting places: {IslandRegion.Places.Count} on the island; {who?.Name ?? "no islander customer"} is sent to '{mine?.LocationName}', "
            + $"{other?.NPC.FullName ?? "no mainland customer"} to '{theirs?.LocationName}'; asked {IslandRegion.MeetHits - hits}, answered with ours {IslandRegion.MeetIsland - island}");

        // The station: standing on the island, the island's; downtown on the mainland, not the
        // island's. The gate is lifted meanwhile, so a closed bridge does not send the player back.
        Vector3 home = new Vector3(40f, 1f, 25f);
        Vector3 there = mine != null ? mine.transform.position : new Vector3(40f, 0f, 410f);
        int asked = IslandRegion.StationHits, onIsland = IslandRegion.StationIsland;
        bool bypass = Gate.DevBypass;
        Gate.DevBypass = true;
        Go(there, there + Vector3.forward);
        yield return Util.Wait(2f);
        PoliceStation near = null, far = null;
        try { near = PoliceStation.GetClosestPoliceStation(Player.Local.transform.position); } catch { }
        Go(home, home + Vector3.forward);
        yield return Util.Wait(2f);
        try { far = PoliceStation.GetClosestPoliceStation(Player.Local.transform.position); } catch { }
        Gate.DevBypass = bypass;
        var ourStation = IslandPolice.Station;
        bool right = ourStation != null && near != null && near.Pointer == ourStation.Pointer && far != null && far.Pointer != ourStation.Pointer;
        Util.R((right && IslandRegion.StationIsland - onIsland == 1 ? "PASS" : "FAIL")
            + $" police station: at {Util.V(there)} '{near?.BuildingName}', at {Util.V(home)} '{far?.BuildingName}' (island station {(ourStation != null ? "'" + ourStation.BuildingName + "'" : "none")}); "
            + $"asked {IslandRegion.StationHits - asked}, answered with the island's {IslandRegion.StationIsland - onIsland}");

        // The contacts app: the Breakwater tab shows a circle for each islander, a click on one
        // keeps the tab, and closing the app hides it.
        ContactsApp app = null;
        try
        {
            PlayerSingleton<Phone>.Instance.SetIsOpen(true);
            app = PlayerSingleton<ContactsApp>.Instance;
            app.SetOpen(true);
        }
        catch (System.Exception e) { Util.R("contacts open: " + e.Message.Split('\n')[0]); }
        yield return Util.Wait(4f);
        Util.R(IslandRegion.ContactsReport);
        IslandRegion.ShowTab();
        yield return Util.Wait(1f);
        bool shown = IslandRegion.TabShown;
        Util.R((shown && IslandRegion.Circles > 0 && IslandRegion.CirclesAssigned == IslandRegion.Circles ? "PASS" : "FAIL")
            + $" contacts tab: shown {shown}, {IslandRegion.CirclesAssigned} of {IslandRegion.Circles} circles show their islander");
        yield return Util.ScreenShot("region-contacts");
        try { IslandRegion.ClickFirst(); } catch (System.Exception e) { Util.R("click: " + e.Message.Split('\n')[0]); }
        yield return Util.Wait(1f);
        bool stays = IslandRegion.TabShown;
        try { app?.SetOpen(false); PlayerSingleton<Phone>.Instance.SetIsOpen(false); } catch { }
        yield return Util.Wait(4f);
        Util.R((shown && stays && !IslandRegion.TabShown ? "PASS" : "FAIL")
            + $" contacts tab: after a click on the first circle shown {stays}, after the app closes shown {IslandRegion.TabShown}");
    }
}
