/*
 * A coroutine probe that waits for the island and its NPCs, then checks each gas-mart copy: how
 * far its clerk stands from the till, camera shots of it, and whether its shop opens at the till.
 * It then measures frame times on the Strip while the copies' lights, colliders and whole objects
 * are switched off stage by stage and restored. After that it dumps door access, the game's own
 * gas shops, clerk NPCs and their enclosing map groups, shop-like buildings, NPC classes,
 * reference store layouts, and objects named like workers or gas/mart. Every result is passed as a
 * string to Util.R, and the steps run in a fixed order that shares GasMarts.All and the live
 * scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Breakwater;

public static class GasProbe
{
    /// <summary>
    /// Yields Util.Wait objects and, in the timing loop, null to step one frame at a time, so it
    /// has to be driven as a Unity coroutine.
    /// </summary>
    public static IEnumerator Run()
    {
        // Real time is used so the 400 s cap on waiting does not depend on the game's time scale.
        float t0 = Time.realtimeSinceStartup;
        // A load is started only when there is no root yet; the loop below also waits out a load
        // that is already running, and it stops after 400 s even if things are still not ready.
        if (Island.Root == null) yield return Island.Load();
        while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready) && Time.realtimeSinceStartup - t0 < 400f) yield return Util.Wait(1f);
        // Whether the wait finished or timed out, the probe carries on after this extra 10 s
        // settle.
        yield return Util.Wait(10f);

        Util.R(Island.RoadReport);
        Util.R("shops: " + Shops.Report);
        // PASS needs at least two gas-mart copies; the loops below iterate however many exist.
        Util.R((GasMarts.All.Count >= 2 ? "PASS" : "FAIL") + " " + GasMarts.Report);
        PeopleTest.Clock(1200);
        // The per-mart till checks that follow are labelled 12:00 and run only after this 25 s
        // wait following the clock call.
        yield return Util.Wait(25f);

        for (int i = 0; i < GasMarts.All.Count; i++)
        {
            var m = GasMarts.All[i];
            // Clerks are paired with marts by index; a mart past the end of Clerks gets the name
            // "?".
            string clerkName = i < GasMarts.Clerks.Count ? GasMarts.Clerks[i].who : "?";
            IslandNpcs.Rec clerk = null;
            // No break, so if several records share the name, the last one wins; if none match,
            // clerk stays null.
            foreach (var rec in IslandNpcs.All) if (rec.Name == clerkName) clerk = rec;
            // 999 makes a missing clerk fail the 2.5 m test; a clerk 1.8 m from the stand passes,
            // and one 3.1 m away fails.
            float dist = clerk == null ? 999f : (clerk.go.transform.position - m.stand).magnitude;
            Util.R((dist < 2.5f ? "PASS" : "FAIL") + $" {clerkName} works the {m.name} till at 12:00: {dist:F1} m from it ({(clerk != null ? Util.V(clerk.go.transform.position) : "no clerk")}, till {Util.V(m.stand)})");
            // Turns the till's rotation into a world direction; the till shot and the teleport are
            // both placed along it.
            var face = m.face * Vector3.forward;
            var mt = m.go.transform;
            // The outside shot sits 18 m along the root's forward, 9 m to its right and 6 m up,
            // aimed 1.5 m above the root; the back shot negates the forward and right offsets.
            Util.CamShot("gasmart" + i + "-outside", mt.position + mt.forward * 18f + mt.right * 9f + Vector3.up * 6f, mt.position + Vector3.up * 1.5f);
            Util.CamShot("gasmart" + i + "-outside-back", mt.position - mt.forward * 18f - mt.right * 9f + Vector3.up * 6f, mt.position + Vector3.up * 1.5f);
            Util.CamShot("gasmart" + i + "-till", m.stand + face * 2.6f + Vector3.up * 1.6f, m.stand + Vector3.up * 1.3f);
            // The player is placed 1.9 m out from the stand, looking back toward it; any exception
            // is swallowed so a failed teleport does not end the coroutine.
            try { PlayerSingleton<PlayerMovement>.Instance.Teleport(m.stand + face * 1.9f, Quaternion.LookRotation(-face), true); } catch { }
            yield return Util.Wait(2f);

            // Both the open call's result and a later IsOpen read, taken 2 s apart, must be true
            // for a PASS.
            bool opened = Shops.OpenByName(m.name);
            yield return Util.Wait(2f);
            bool isOpen = Shops.IsOpen(m.name);
            // Only the first mart gets a screenshot of its open shop.
            if (i == 0) yield return Util.ScreenShot("gasmart-shop-open");
            Util.R((opened && isOpen ? "PASS" : "FAIL") + $" the {m.name} shop opens at the till (the game's Gas-Mart stock): opened {opened}, open {isOpen}");
            // Shops are closed before the next mart so each open is tested from a closed state.
            Shops.CloseAll();
            yield return Util.Wait(1f);
        }

        // The source station, shot the same way for comparison.
        var srcRoot = GameObject.Find("Map/Hyland Point/Region_Westville/Slums Gas Station");
        // If the source station path is not found, its shots are skipped without a report.
        if (srcRoot != null)
        {
            var t = srcRoot.transform;
            Util.CamShot("gasmart-source-outside", t.position + t.forward * 18f + t.right * 9f + Vector3.up * 6f, t.position + Vector3.up * 1.5f);
            Util.CamShot("gasmart-source-outside-back", t.position - t.forward * 18f - t.right * 9f + Vector3.up * 6f, t.position + Vector3.up * 1.5f);
        }
        Util.R("lines: " + Shops.LineReport);

        // A fixed viewpoint for the timing runs; a failed teleport is ignored. Quiet is set here
        // and is not reset later in this method.
        try { PlayerSingleton<PlayerMovement>.Instance.Teleport(new Vector3(118f, -3.5f, 412f), Quaternion.LookRotation(new Vector3(13f, 0f, -7f)), true); } catch { }
        AutoTest.Quiet = true;
        yield return Util.Wait(5f);

        // Frame times on the Strip while parts of the gas-mart copies are switched off stage by stage,
        // then all switched back on.
        string[] stages = { "as built", "their lights off", "their colliders off too", "copies off", "as built again" };
        // Stages add to each other: colliders go off while lights stay off, then whole copies are
        // deactivated; the last stage reactivates each copy and enables every Light and Collider
        // under it.
        for (int k = 0; k < stages.Length; k++)
        {
            string label = stages[k];
            foreach (var g in GasMarts.All)
            {
                // Copies whose object is gone are skipped, both here and in the light count below.
                if (g.go == null) continue;
                // Passing true includes components on inactive children.
                if (label == "their lights off") foreach (var lt in g.go.GetComponentsInChildren<Light>(true)) lt.enabled = false;
                if (label == "their colliders off too") foreach (var cc in g.go.GetComponentsInChildren<Collider>(true)) cc.enabled = false;
                if (label == "copies off") g.go.SetActive(false);
                if (label == "as built again")
                {
                    g.go.SetActive(true);
                    foreach (var lt in g.go.GetComponentsInChildren<Light>(true)) lt.enabled = true;
                    foreach (var cc in g.go.GetComponentsInChildren<Collider>(true)) cc.enabled = true;
                }
            }
            // A 4 s settle after each change, before the counters are read.
            yield return Util.Wait(4f);
            // GC counters and heap size cover the managed .NET side only; the game's own IL2CPP
            // collection count is read separately and stays 0 if that call throws.
            long heapBefore = GC.GetTotalMemory(false);
            int gen0 = GC.CollectionCount(0), gen2 = GC.CollectionCount(2);
            int il2cppGen0 = 0;
            try { il2cppGen0 = Il2CppSystem.GC.CollectionCount(0); } catch { }
            int slow = 0, n = 0;
            float worst = 0f;
            // Samples one frame per loop for 20 s; a frame counts as slow above 40 ms. For
            // example, 1100 frames with 15 over 40 ms are reported as "15 of 1100".
            float until = Time.realtimeSinceStartup + 20f;
            while (Time.realtimeSinceStartup < until)
            {
                float ms = Time.unscaledDeltaTime * 1000f;
                n++;
                if (ms > 40f) slow++;
                worst = Mathf.Max(worst, ms);
                yield return null;
            }
            // Counts lights that are enabled and whose object is active in the hierarchy, so the
            // count is 0 in the "their lights off" and "copies off" stages.
            int lights = 0;
            foreach (var g in GasMarts.All)
                if (g.go != null)
                    foreach (var lt in g.go.GetComponentsInChildren<Light>(true))
                        if (lt.enabled && lt.gameObject.activeInHierarchy) lights++;
            int il2cppGen0After = 0;
            try { il2cppGen0After = Il2CppSystem.GC.CollectionCount(0); } catch { }
            // MB values use integer division by 1048576 and truncate, so 157,286,400 bytes prints
            // as 150.
            Util.R($"frames on the Strip, gas marts {label}: {slow} of {n} over 40 ms, worst {worst:F0} ms (copies' lights on {lights}); .NET collections {GC.CollectionCount(0) - gen0} (full {GC.CollectionCount(2) - gen2}), game (IL2CPP) collections {il2cppGen0After - il2cppGen0}, .NET heap {heapBefore / 1048576} MB -> {GC.GetTotalMemory(false) / 1048576} MB");
        }

        // Door access report.
        int open = 0, closed = 0, prop = 0;
        var doorDump = new StringBuilder();
        foreach (var pair in Doors.Access())
        {
            // Item3 starting with "property" marks a property door; Item4 decides open or locked,
            // and Item5 adds "flipped".
            if (pair.Item3.StartsWith("property")) prop++;
            if (pair.Item4) open++; else closed++;
            // The text stops growing once it reaches 3000 characters, but the counts still cover
            // every door; only the last 14 characters of Item1 are shown.
            if (doorDump.Length < 3000) doorDump.Append($" [{pair.Item1.Substring(Math.Max(0, pair.Item1.Length - 14))} {pair.Item2} {pair.Item3} {(pair.Item4 ? "open" : "LOCKED")}{(pair.Item5 ? " flipped" : "")}]");
        }
        Util.R($"doors: {open} may open, {closed} locked ({prop} in properties); handles found {Doors.HandleFound}, hinges moved {Doors.Flipped}:" + doorDump);

        // Gas shops in the main scene: their parents and the interactables and NPCs in reach.
        foreach (var sh in Resources.FindObjectsOfTypeAll<ShopInterface>())
        {
            // Keeps only shops in the scene named Main whose name contains "gas" in any case; a
            // null name becomes empty and is skipped.
            if (sh == null || sh.gameObject.scene.name != "Main") continue;
            string sn = sh.ShopName ?? "";
            if (!sn.ToLowerInvariant().Contains("gas")) continue;
            var shopInfo = new StringBuilder($"shop '{sn}' code '{sh.ShopCode}' at {Util.V(sh.transform.position)} path {Util.Path(sh.transform)}; ");
            var up = sh.transform;
            // Walks at most six parents up, stopping early at the root.
            for (int i = 0; i < 6 && up.parent != null; i++) { up = up.parent; shopInfo.Append($"\n   up {i + 1}: {up.name} at {Util.V(up.position)} children {up.childCount}"); }
            // Without an include-inactive flag this finds active interactables only; the 15 m
            // radius is compared squared to skip a square root.
            foreach (var io in UnityEngine.Object.FindObjectsOfType<InteractableObject>())
            {
                if (io == null) continue;
                var d = (io.transform.position - sh.transform.position);
                if (d.sqrMagnitude > 15f * 15f) continue;
                shopInfo.Append($"\n   interactable '{io.name}' at {Util.V(io.transform.position)} msg '{io.message}' path {Util.Path(io.transform)}");
            }
            foreach (var npc in NPCManager.NPCRegistry)
            {
                if (npc == null) continue;
                var d = (npc.transform.position - sh.transform.position);
                if (d.sqrMagnitude > 20f * 20f) continue;
                shopInfo.Append($"\n   npc {npc.FirstName} {npc.LastName} ({npc.GetIl2CppType().Name}) at {Util.V(npc.transform.position)}");
            }
            Util.R(shopInfo.ToString());
        }
        // The clerk NPCs and the smallest map groups that enclose them.
        foreach (var npc in NPCManager.NPCRegistry)
        {
            if (npc == null) continue;
            string cls = npc.GetIl2CppType().Name;
            // Only NPCs whose IL2CPP class is Fiona or Steve are treated as clerks.
            if (cls != "Fiona" && cls != "Steve") continue;
            var p = npc.transform.position;
            var clerkInfo = new StringBuilder($"clerk {npc.FirstName} {npc.LastName} ({cls}) at {Util.V(p)} rot {npc.transform.eulerAngles.y:F0}, in building {npc.isInBuilding}");
            try { npc.GetIl2CppType().GetField("Shop"); } catch { }
            // Tuple holds volume, path, bounds size, bounds centre, renderer count and y rotation,
            // in that order.
            var big = new List<(float, string, Vector3, Vector3, int, float)>();
            var mapRoot = GameObject.Find("Map");
            if (mapRoot != null)
            {
                foreach (var tr in mapRoot.GetComponentsInChildren<Transform>(true))
                {
                    // Groups with 1 to 400 direct children and at least 5 renderers below them are
                    // considered.
                    if (tr.childCount == 0 || tr.childCount > 400) continue;
                    var rs = tr.GetComponentsInChildren<Renderer>(true);
                    if (rs.Length < 5) continue;
                    // Bounds start from the first renderer and grow to enclose all of them.
                    var b = rs[0].bounds;
                    foreach (var r in rs) b.Encapsulate(r.bounds);
                    // Tests a point 1 m above the NPC's position, so a group counts only if its
                    // bounds contain that point.
                    if (!b.Contains(p + Vector3.up)) continue;
                    float vol = b.size.x * b.size.y * b.size.z;
                    // 60000 cubic metres is, for example, a 40 by 15 by 100 m box.
                    if (vol > 60000f) continue; // not a building
                    big.Add((vol, Util.Path(tr), b.size, b.center, rs.Length, tr.eulerAngles.y));
                }
            }
            // Ascending volume puts the tightest enclosing groups first; the loop below lists at
            // most 8 of them.
            big.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            int listed = 0;
            foreach (var e in big)
            {
                if (listed++ >= 8) break;
                clerkInfo.Append($"\n   {e.Item2} size {Util.V(e.Item3)} centre {Util.V(e.Item4)} renderers {e.Item5} rot {e.Item6:F0}");
            }
            Util.R(clerkInfo.ToString());
        }
        // Buildings on the map whose names hint at a shop, across Hyland Point.
        var hyland = GameObject.Find("Map/Hyland Point");
        var buildings = new StringBuilder("map buildings:");
        if (hyland != null)
            foreach (var tr in hyland.GetComponentsInChildren<Transform>(true))
            {
                // Keeps only grandchildren of Hyland Point, one level below its direct children.
                if (tr.parent == null || tr.parent.parent != hyland.transform) continue;
                string n = tr.name.ToLowerInvariant();
                if (!(n.Contains("store") || n.Contains("station") || n.Contains("shop") || n.Contains("mart") || n.Contains("market") || n.Contains("convenience") || n.Contains("fuel") || n.Contains("petrol"))) continue;
                buildings.Append($"\n   {Util.Path(tr)} at {Util.V(tr.position)} rot {tr.eulerAngles.y:F0}");
            }
        Util.R(buildings.ToString());
        // NPC classes other than the common ones.
        var classes = new StringBuilder("npc classes:");
        foreach (var npc in NPCManager.NPCRegistry)
        {
            if (npc == null) continue;
            string cls = npc.GetIl2CppType().Name;
            // The three most common classes are left out so the rarer ones stand out.
            if (cls == "NPC" || cls == "PoliceOfficer" || cls == "Customer") continue;
            classes.Append($" {npc.FirstName} {npc.LastName}={cls}@{Util.V(npc.transform.position)};");
        }
        Util.R(classes.ToString());
        // Layout of the reference stores and the NPCs inside them.
        foreach (var path in new[] { "Map/Hyland Point/Region_Westville/Corner Store", "Map/Hyland Point/Region_Downtown/GroceryStore", "Map/Hyland Point/Region_Westville/Slums Gas Station" })
        {
            var sr = GameObject.Find(path);
            if (sr == null) { Util.R("no " + path); continue; }
            var rends = sr.GetComponentsInChildren<Renderer>(true);
            // With no renderers the bounds fall back to a 1 m cube at the store root.
            var b = rends.Length > 0 ? rends[0].bounds : new Bounds(sr.transform.position, Vector3.one);
            foreach (var r in rends) b.Encapsulate(r.bounds);
            var storeInfo = new StringBuilder($"store {path}: at {Util.V(sr.transform.position)} rot {sr.transform.eulerAngles.y:F0} bounds {Util.V(b.min)}-{Util.V(b.max)} renderers {rends.Length} static {sr.isStatic}; children:");
            for (int i = 0; i < sr.transform.childCount; i++) { var c = sr.transform.GetChild(i); storeInfo.Append($" [{c.name} {c.GetComponentsInChildren<Renderer>(true).Length}r]"); }
            foreach (var io in sr.GetComponentsInChildren<InteractableObject>(true))
                storeInfo.Append($"\n   interactable {Util.Path(io.transform).Replace(path, "")} msg '{io.message}'");
            // Expand adds to the full size, so the box grows 1 m each way horizontally and 2 m up
            // and down.
            var grown = b; grown.Expand(new Vector3(2f, 4f, 2f));
            foreach (var npc in NPCManager.NPCRegistry)
                if (npc != null && grown.Contains(npc.transform.position))
                {
                    var comps = new StringBuilder(); foreach (var c in npc.GetComponents<Component>()) comps.Append(c.GetIl2CppType().Name + ",");
                    storeInfo.Append($"\n   npc {npc.FirstName} {npc.LastName} ({npc.GetIl2CppType().Name}) at {Util.V(npc.transform.position)}: {comps}");
                }
            Util.R(storeInfo.ToString());
        }
        // Objects named like workers, cashiers or tills in the main scene, including inactive ones.
        var workers = new StringBuilder("workers/cashiers/clerks:");
        foreach (var tr in Resources.FindObjectsOfTypeAll<Transform>())
        {
            // FindObjectsOfTypeAll also returns inactive objects and objects outside any scene;
            // the scene name check keeps only those in Main.
            if (tr == null || tr.gameObject.scene.name != "Main") continue;
            string n = tr.name.ToLowerInvariant();
            if (!(n.Contains("worker") || n.Contains("cashier") || n.Contains("clerk") || n.Contains("attendant") || n.Contains("shopkeep") || n.Contains("register") || n.Contains("till"))) continue;
            // Drops names containing "mixamo" or "until", the latter because it contains "till".
            if (n.Contains("mixamo") || n.Contains("until")) continue;
            var comps = new StringBuilder(); foreach (var c in tr.GetComponents<Component>()) comps.Append(c.GetIl2CppType().Name + ",");
            workers.Append($"\n   {Util.Path(tr)} at {Util.V(tr.position)} active {tr.gameObject.activeInHierarchy} children {tr.childCount}: {comps}");
        }
        var slums = GameObject.Find("Map/Hyland Point/Region_Westville/Slums Gas Station");
        if (slums != null)
        {
            workers.Append("\n slums gas station tree (2 levels):");
            foreach (var tr in slums.GetComponentsInChildren<Transform>(true))
            {
                // Depth counts parent steps up to the station root; only depths 1 and 2 are
                // listed, and the root itself is skipped.
                int depth = 0; var up = tr;
                while (up != null && up != slums.transform) { depth++; up = up.parent; }
                if (depth == 0 || depth > 2) continue;
                // Transform, MeshFilter and MeshRenderer are left out of the component list.
                var comps = new StringBuilder(); foreach (var c in tr.GetComponents<Component>()) { string cn = c.GetIl2CppType().Name; if (cn != "Transform" && cn != "MeshFilter" && cn != "MeshRenderer") comps.Append(cn + ","); }
                workers.Append($"\n   {new string(' ', depth * 2)}{tr.name} active {tr.gameObject.activeSelf} at {Util.V(tr.position)} {comps}");
            }
        }
        Util.R(workers.ToString());
        // Topmost objects in the main scene whose names say gas/mart.
        var named = new StringBuilder("scene objects named gas/mart:");
        foreach (var tr in Resources.FindObjectsOfTypeAll<Transform>())
        {
            if (tr == null || tr.gameObject.scene.name != "Main") continue;
            string n = tr.name.ToLowerInvariant();
            if (!(n.Contains("gas") || n.Contains("mart"))) continue;
            // An object is skipped when its direct parent's name also says gas or mart; only the
            // parent is checked, not higher ancestors.
            if (tr.parent != null && (tr.parent.name.ToLowerInvariant().Contains("gas") || tr.parent.name.ToLowerInvariant().Contains("mart"))) continue;
            var rs = tr.GetComponentsInChildren<Renderer>(true);
            // Bounds start at the object's position with zero size, so an object with no renderers
            // reports size zero.
            var b = new Bounds(tr.position, Vector3.zero);
            foreach (var r in rs) b.Encapsulate(r.bounds);
            // Appending stops once the text reaches 6000 characters.
            if (named.Length < 6000) named.Append($"\n   {Util.Path(tr)} at {Util.V(tr.position)} rot {tr.eulerAngles.y:F0} children {tr.childCount} renderers {rs.Length} size {Util.V(b.size)} static {tr.gameObject.isStatic}");
        }
        Util.R(named.ToString());
        // A last 2 s wait before the coroutine ends.
        yield return Util.Wait(2f);
    }
}
