/*
 * Runs a one-off diagnostic coroutine once the island is loaded and reports what it finds through
 * Util.R and a text file. Run first installs a Harmony postfix, Post, on
 * Customer.GetDeliveryLocation; Post writes the shared Hits and LastWho fields, and Run reads them
 * around its own calls to see which calls passed through the patch. It then dumps the map's
 * regions, one meeting place, the contacts app layout, some doors and the network transports, and
 * writes that dump to gap-probe.txt. After that it swaps the island station in as the map's police
 * station, raises a police call, reports the officers and puts the mainland station back. Last, it
 * opens the phone and contacts app, takes a screenshot, and closes them again.
 */
using System;
using System.Text;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.ContactsApp;
using Il2CppScheduleOne.UI.Relations;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne;
using MelonLoader;
using UnityEngine;

namespace Breakwater;

// Where the island's customers get their meeting places, how the contacts app lays out its regions,
// and whether a crime on the island still raises the police.
public static class GapProbe
{
    /// <summary>
    /// Counts every run of the postfix; Run takes it before and after a call, and the difference is
    /// the number of patched calls made in between.
    /// </summary>
    public static int Hits;
    public static string LastWho = "";
    /// <summary>
    /// Harmony fills __instance and __result by their names. Hits goes up before the try, so a call
    /// still counts even if building the label throws; the empty catch keeps such errors out of the
    /// game's method.
    /// </summary>
    public static void Post(Customer __instance, ref DeliveryLocation __result) { Hits++; try { LastWho = __instance.NPC.ID + " -> " + (__result != null ? __result.LocationName : "null"); } catch {} }

    /// <summary>
    /// Writes one line per transform, indented two spaces per level, then recurses into the
    /// children until depth reaches max. With max 2, the root, its children and its grandchildren
    /// get full lines, and each grandchild's children are summed up as "... n children".
    /// </summary>
    static void Tree(Transform t, int depth, int max, StringBuilder sb)
    {
        sb.Append(new string(' ', depth * 2)).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)");
        // TryCast gives null for plain transforms, so UI nodes show anchored position and rect
        // size while world objects show local position and scale.
        var rt = t.TryCast<RectTransform>();
        if (rt != null) sb.Append($" rect pos {rt.anchoredPosition.x:F0},{rt.anchoredPosition.y:F0} size {rt.rect.width:F0}x{rt.rect.height:F0} scale {rt.localScale.x:F2}");
        else sb.Append($" lp {Util.V(t.localPosition)} ls {Util.V(t.localScale)}");
        sb.Append(": ");
        foreach (var c in t.GetComponents<Component>())
        {
            if (c == null) continue;
            var n = c.GetIl2CppType().Name;
            // These are left out because every node has them and the line already shows their
            // layout data.
            if (n == "Transform" || n == "RectTransform" || n == "CanvasRenderer") continue;
            sb.Append(n).Append(' ');
            var mr = c.TryCast<MeshRenderer>();
            if (mr != null) sb.Append(mr.isPartOfStaticBatch ? "[batched] " : "[own mesh] ");
        }
        sb.AppendLine();
        // Returns at max depth without recursing. The children line is written only when there is
        // something left unshown.
        if (depth >= max) { if (t.childCount > 0) sb.Append(new string(' ', depth * 2 + 2)).AppendLine($"... {t.childCount} children"); return; }
        for (int i = 0; i < t.childCount; i++) Tree(t.GetChild(i), depth + 1, max, sb);
    }

    public static System.Collections.IEnumerator Run()
    {
        // Polls once a second for up to 400 seconds of real time. After the timeout it carries on
        // anyway, so later sections can fail into their catch blocks.
        var start = Time.realtimeSinceStartup;
        while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready) && Time.realtimeSinceStartup - start < 400) yield return Util.Wait(1f);
        yield return Util.Wait(3f);
        var b = new StringBuilder();

        // Each section has its own try and reports only the first line of the exception, so one
        // failure does not stop the sections after it.
        try
        {
            var harmony = new Harmony("breakwater.gapprobe");
            // GetMethod finds Post by name because it is public and static. The patch is not
            // removed anywhere in this code.
            harmony.Patch(AccessTools.Method(typeof(Customer), nameof(Customer.GetDeliveryLocation)), postfix: new HarmonyMethod(typeof(GapProbe).GetMethod(nameof(Post))));
            Util.R("patch on Customer.GetDeliveryLocation set");
        }
        catch (Exception e) { Util.R("patch: " + e.Message.Split('\n')[0]); }

        try
        {
            var map = Singleton<Map>.Instance;
            var regions = new StringBuilder();
            // Writes each region's enum both as a number and as a name. The ?. makes a missing
            // array print as an empty count rather than throw.
            foreach (var r in map.Regions) regions.Append($" [{(int)r.Region} {r.Region} '{r.Name}' default {r.UnlockedByDefault} unlocked {r.IsUnlocked} meeting places {r.RegionDeliveryLocations?.Length} npcs {r.StartingNPCs?.Length}]");
            Util.R("regions:" + regions + "; the map's police station '" + (map.PoliceStation != null ? map.PoliceStation.BuildingName : "none") + "'");
            // Needs at least one region with at least one meeting place; otherwise the indexing
            // throws and the catch below reports it.
            var place = map.Regions[0].RegionDeliveryLocations[0];
            b.AppendLine($"MEETING PLACE '{place.LocationName}' / '{place.LocationDescription}' guid {place.GUID} static {place.StaticGUID} path {Util.Path(place.transform)} at {Util.V(place.transform.position)} stand {(place.CustomerStandPoint != null ? Util.V(place.CustomerStandPoint.position) : "none")} teleport {(place.TeleportPoint != null ? Util.V(place.TeleportPoint.position) : "none")}");
            Tree(place.transform, 0, 2, b);
        }
        catch (Exception e) { Util.R("regions: " + e.Message.Split('\n')[0]); }

        foreach (var id in new[] { "kyle_cooley", "bw_nell_finch", "bw_otis_gale" })
        {
            try
            {
                var npc = NPCManager.GetNPC(id);
                var customer = npc.GetComponent<Customer>();
                // hits0 and hits1 bracket the direct call, so the first "patch hits" shows whether
                // the postfix ran for it.
                int hits0 = Hits;
                var place = customer.GetDeliveryLocation();
                int hits1 = Hits;
                ContractInfo contract = null;
                string err = "";
                // The inner try keeps a failed contract from skipping the report line; the error
                // text goes into that line instead.
                try { contract = customer.TryGenerateContract(null); } catch (Exception ex) { err = ex.Message.Split('\n')[0]; }
                // Hits - hits1 counts patched calls made inside TryGenerateContract, and LastWho
                // shows the most recent of them.
                Util.R($"{id} (region {npc.Region}): direct call -> '{(place != null ? place.LocationName : "null")}' (patch hits {hits1 - hits0}); the game's own contract -> {(contract != null ? $"place guid {contract.DeliveryLocationGUID} '{(contract.DeliveryLocation != null ? contract.DeliveryLocation.LocationName : "?")}'" : "none " + err)} (patch hits {Hits - hits1}, last {LastWho})");
            }
            catch (Exception e) { Util.R($"{id}: " + e.Message.Split('\n')[0]); }
        }

        try
        {
            var app = PlayerSingleton<ContactsApp>.Instance;
            b.AppendLine($"CONTACTS content {app.ContentRect.rect.width:F0}x{app.ContentRect.rect.height:F0} circles {app.RelationCircles.Count} selected {app.SelectedRegion}");
            foreach (var ru in app.RegionUIs)
                b.AppendLine($" region {ru.Region}: button '{Util.Path(ru.Button.transform)}' pos {ru.Button.GetComponent<RectTransform>().anchoredPosition} size {ru.Button.GetComponent<RectTransform>().rect.size}; container '{Util.Path(ru.Container)}' active {ru.Container.gameObject.activeSelf} pos {ru.Container.anchoredPosition} size {ru.Container.rect.size} children {ru.Container.childCount}; connections '{(ru.ConnectionsContainer != null ? ru.ConnectionsContainer.name : "none")}'");
            Tree(app.RegionSelectionContainer, 0, 2, b);
            // Needs at least one relation circle. This also guarantees the bounds loop below sees
            // a circle.
            var circle = app.RelationCircles[0];
            b.AppendLine("CIRCLE of " + circle.NPCId + " parent " + Util.Path(circle.transform.parent));
            Tree(circle.transform, 0, 3, b);
            // The starting values are far out of range, so the first circle sets all four bounds.
            float left = 1e9f, right = -1e9f, bottom = 1e9f, top = -1e9f;
            foreach (var c in app.RelationCircles) { var p = c.Rect.anchoredPosition; left = Mathf.Min(left, p.x); right = Mathf.Max(right, p.x); bottom = Mathf.Min(bottom, p.y); top = Mathf.Max(top, p.y); }
            b.AppendLine($" circle positions x {left:F0}..{right:F0} y {bottom:F0}..{top:F0}");
            Tree(app.transform, 0, 3, b);
        }
        catch (Exception e) { Util.R("contacts: " + e.Message.Split('\n')[0]); }

        try
        {
            int n = 0;
            foreach (var d in UnityEngine.Object.FindObjectsOfType<StaticDoor>())
            {
                // Only doors at z 300 or below are considered.
                if (d == null || d.transform.position.z > 300) continue;
                // The first four doors that pass the filter are dumped (n goes 0 to 3). The later
                // ones still raise n but are skipped.
                if (n++ >= 4) continue;
                b.AppendLine($"DOOR {Util.Path(d.transform)} at {Util.V(d.transform.position)} fwd {Util.V(d.transform.forward)} knock {d.CanKnock} usable {d.Usable} building '{(d.Building != null ? d.Building.BuildingName : "none")}'");
                Tree(d.transform, 0, 3, b);
            }
        }
        catch (Exception e) { Util.R("doors: " + e.Message.Split('\n')[0]); }

        // the network: which transports the manager carries, and whether this side is a host or a client only.
        try
        {
            var nm = InstanceFinder.NetworkManager;
            b.AppendLine("NETWORK MANAGER " + Util.Path(nm.transform));
            Tree(nm.transform, 0, 2, b);
            // true includes inactive children. The transport list is reported only when a
            // Multipass is found.
            var multipass = nm.GetComponentInChildren<Il2CppFishNet.Transporting.Multipass.Multipass>(true);
            if (multipass != null)
            {
                var f = new StringBuilder();
                foreach (var t in nm.GetComponentsInChildren<Il2CppFishNet.Transporting.Transport>(true)) f.Append(" " + t.GetIl2CppType().FullName);
                Util.R("transports:" + f + $"; client-only {InstanceFinder.IsClientOnly} host {InstanceFinder.IsHost}");
            }
        }
        catch (Exception e) { Util.R("network: " + e.Message.Split('\n')[0]); }

        // This line is outside any try, so if the write fails, the coroutine ends before the
        // police and phone steps.
        System.IO.File.WriteAllText(System.IO.Path.Combine(BreakwaterMod.Dir, "gap-probe.txt"), b.ToString());

        // Does committing a crime raise the police, here, and which station does one arrive from?
        // The Law Manager decides the station by the player's position and by the map's station.
        try
        {
            // Any failure of the teleport is ignored.
            PlayerSingleton<PlayerMovement>.Instance.Teleport(new Vector3(40f, -3.5f, 404f), Quaternion.identity, true);
        }
        catch {}
        yield return Util.Wait(3f);
        // Keeps the map's own station so the finally below can put it back. poolBefore stays -1 if
        // the pool count was never read.
        Il2CppScheduleOne.Map.PoliceStation stolen = null;
        int poolBefore = -1;
        try
        {
            var map = Singleton<Map>.Instance;
            stolen = map.PoliceStation;
            poolBefore = IslandPolice.Station.OfficerPool.Count;
            // Assigned before the lookup so that GetClosestPoliceStation takes the island station
            // into account.
            map.PoliceStation = IslandPolice.Station;
            var nearest = Il2CppScheduleOne.Map.PoliceStation.GetClosestPoliceStation(Player.Local.transform.position);
            // Pointer compares the native objects rather than the managed wrappers.
            Util.R($"with the island station as the map's station: closest for the player is '{nearest.BuildingName}' (ours {nearest.Pointer == IslandPolice.Station.Pointer}); pool {poolBefore}");
            Singleton<LawManager>.Instance.PoliceCalled(Player.Local, new Vandalism());
        }
        catch (Exception e) { Util.R("police called: " + e.Message.Split('\n')[0]); }
        // Gives the game four seconds to send officers before they are inspected.
        yield return Util.Wait(4f);
        try
        {
            var ts = new System.Text.StringBuilder();
            foreach (var off in IslandPolice.Moved)
            {
                if (off == null) continue;
                string behaviour = "?";
                // If the behaviour cannot be read, the entry keeps "?".
                try { behaviour = off.Behaviour.activeBehaviour != null ? off.Behaviour.activeBehaviour.Name : "none"; } catch {}
                // Distance from each moved officer to the player, rounded to whole metres.
                ts.Append($" [{off.LastName} {(off.transform.position - Player.Local.transform.position).magnitude:F0} m '{behaviour}']");
            }
            // If stolen is still null, reading its pool throws and the catch reports it. The
            // finally still runs.
            Util.R($"after the game's own police call: island pool {poolBefore} -> {IslandPolice.Station.OfficerPool.Count}, mainland pool {stolen.OfficerPool.Count}, pursuit {Player.Local.CrimeData.CurrentPursuitLevel};{ts}");
        }
        catch (Exception e) { Util.R("after police call: " + e.Message.Split('\n')[0]); }
        finally
        {
            // This restores the mainland station taken above, whether or not the report line
            // before it succeeds.
            try { Singleton<Map>.Instance.PoliceStation = stolen; } catch {}
            // Clears the pursuit that the test call may have started.
            try { Player.Local.CrimeData.SetPursuitLevel(Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.None); } catch {}
        }

        // The contacts app as the player sees it on the phone.
        try
        {
            // The phone is opened first and given time to open before the contacts app is opened
            // on it.
            PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.Instance.SetIsOpen(true);
        }
        catch (Exception e) { Util.R("phone: " + e.Message.Split('\n')[0]); }
        yield return Util.Wait(1.5f);
        try
        {
            Util.R($"phone open {PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.Instance.IsOpen}");
            PlayerSingleton<ContactsApp>.Instance.SetOpen(true);
        }
        catch (Exception e) { Util.R("contacts open: " + e.Message.Split('\n')[0]); }
        yield return Util.Wait(2.5f);
        // Taken after a 2.5-second wait so the app has time to lay itself out.
        yield return Util.ScreenShot("gap-contacts");
        try
        {
            // Closes the app and the phone in the reverse order they were opened.
            PlayerSingleton<ContactsApp>.Instance.SetOpen(false);
            PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.Instance.SetIsOpen(false);
        }
        catch {}
        yield return Util.Wait(1f);
    }
}
