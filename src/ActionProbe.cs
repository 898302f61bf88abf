/*
 * Waits for the island and its NPCs to finish loading, then writes diagnostic lines through
 * Util.R. It reports every location-based schedule action grouped by the shape of its start and
 * end handlers, one island customer's stand action, the bird flocks and gull assets, and the
 * quests in the Main scene. Run is the coroutine that drives all of this, and Ev turns one
 * UnityEvent's persistent handlers into the text that the grouping compares.
 */
using System.Collections;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Breakwater;

/// <summary>Logs how the location-based schedule actions are wired, grouped by the shape
/// of their persistent handlers, plus the flocks and the game's quests.</summary>
public static class ActionProbe
{
    /// <summary>
    /// Writes "TypeName:objectName.Method; " for each persistent handler, so two handlers give two
    /// such segments. It returns "-" for a null event or zero handlers and "?" when the count
    /// itself throws. A target or method name that throws stays "?" in its own segment instead of
    /// aborting the whole string.
    /// </summary>
    static string Ev(UnityEngine.Events.UnityEventBase e)
    {
        if (e == null) return "-";
        var s = new StringBuilder();
        int n;
        try { n = e.GetPersistentEventCount(); } catch { return "?"; }
        for (int i = 0; i < n; i++)
        {
            var that = "?"; var handle = "?";
            try { var tg = e.GetPersistentTarget(i);
                that = tg == null ? "null" : tg.GetIl2CppType().Name + ":" + tg.name; } catch { }
            try { handle = e.GetPersistentMethodName(i); } catch { }
            s.Append($"{that}.{handle}; ");
        }
        // Zero handlers yield "-" rather than an empty string, so the signature reads start[-] and
        // matches the null-event case.
        return n == 0 ? "-" : s.ToString();
    }

    public static IEnumerator Run()
    {
        var t0 = Time.realtimeSinceStartup;
        // Starts loading the island only if there is no root yet. The loop below then polls once a
        // second until the root exists, loading has ended and the NPCs are ready. It gives up
        // after 400 seconds and probes whatever state exists at that point.
        if (Island.Root == null) yield return Island.Load();
        while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready) && Time.realtimeSinceStartup - t0 < 400f)
            yield return Util.Wait(1f);
        yield return Util.Wait(5f);

        // Every location action in the map, with its persistent handlers, grouped by
        // wiring shape.
        var patterns = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
        // foreign counts NPCs whose pointer is not in the island set. total counts location
        // actions across every NPC, island or not.
        int foreign = 0, total = 0;
        // Match an island NPC by pointer.
        var islandPtrs = new System.Collections.Generic.HashSet<System.IntPtr>();
        foreach (var r in IslandNpcs.All)
            if (r.npc != null) islandPtrs.Add(r.npc.Pointer);
        // Passing true includes inactive NPCs.
        foreach (var npc in Object.FindObjectsOfType<Il2CppScheduleOne.NPCs.NPC>(true))
        {
            if (npc == null) continue;
            bool isIsland = islandPtrs.Contains(npc.Pointer);
            if (!isIsland) foreign++;
            foreach (var act in npc.GetComponentsInChildren<Il2CppScheduleOne.NPCs.Schedules.NPCEvent_LocationBasedAction>(true))
            {
                total++;
                var sig = (isIsland ? "ISLAND " : "native ") + $"start[{Ev(act.onStartAction)}] end[{Ev(act.onEndAction)}]";
                // Collapse object names so the same wiring shape groups.
                var key = System.Text.RegularExpressions.Regex.Replace(sig, @":[^.;\]]*\.", ":*.");
                if (!patterns.TryGetValue(key, out var eg)) patterns[key] = eg = new System.Collections.Generic.List<string>();
                // Only six examples are stored per pattern. Later matches add null, so Count
                // remains the full tally for the PATTERN line while the printing loop skips the
                // nulls.
                if (eg.Count < 6) eg.Add($"{npc.FullName}/'{act.gameObject.name}' {sig}");
                else eg.Add(null);
            }
        }
        // The "native NPCs" figure is the foreign count from above.
        Util.R($"INFO native NPCs {foreign}, location actions {total}, patterns {patterns.Count}");
        foreach (var kv in patterns)
        {
            Util.R($"PATTERN x{kv.Value.Count}: {kv.Key}");
            foreach (var eg in kv.Value) if (eg != null) Util.R("   e.g. " + eg);
        }
        // The first customer's stand action, with its components and children.
        foreach (var r in IslandNpcs.All)
        {
            // Only the first island customer with a live NPC is examined, because of the
            // unconditional break at the end of this loop body.
            if (r.npc == null || r.role != "customer") continue;
            foreach (var (slot, act) in r.actions)
            {
                if (slot.kind != "stand") continue;
                var sb = new StringBuilder($"INFO {r.Name} stand action '{act.gameObject.name}' components:");
                foreach (var c in act.GetComponents<Component>()) sb.Append(" " + c.GetIl2CppType().Name);
                for (int ci = 0; ci < act.transform.childCount; ci++) sb.Append($" child '{act.transform.GetChild(ci).name}'");
                Util.R(sb.ToString());
                // Stops after the first stand action found.
                break;
            }
            // Ends the search after one customer even when that customer had no stand action.
            break;
        }
        // The birds: the FlockController clusters, their children, and anything named gull.
        try
        {
            // FindObjectsOfTypeAll also returns inactive objects and ones outside any scene, which
            // is why the scene name is printed.
            foreach (var f in Resources.FindObjectsOfTypeAll<Il2Cpp.FlockController>())
            {
                if (f == null) continue;
                var sb = new StringBuilder($"INFO flock '{f.name}' scene '{f.gameObject.scene.name}' path {Util.Path(f.transform)} at {Util.V(f.transform.position)} amount {f._childAmount} speed {f._minSpeed}-{f._maxSpeed} scale {f._minScale}-{f._maxScale} posSphere {f._positionSphere}/{f._positionSphereHeight}/{f._positionSphereDepth} spawnSphere {f._spawnSphere}");
                var ch = f._childPrefab;
                if (ch != null) {
                    sb.Append($" child '{ch.name}':");
                    foreach (var sk in ch.GetComponentsInChildren<SkinnedMeshRenderer>(true)) sb.Append($" skinned '{sk.sharedMesh?.name}' mat '{sk.sharedMaterial?.name}'");
                    foreach (var mf in ch.GetComponentsInChildren<MeshFilter>(true)) sb.Append($" mesh '{mf.sharedMesh?.name}'");
                }
                // Prints nothing after "children" when _roamers is null.
                sb.Append($" active children {f._roamers?.Count}");
                Util.R(sb.ToString());
            }
            foreach (var a in Resources.FindObjectsOfTypeAll<Il2Cpp.FlockChild>())
                if (a != null) Util.R($"INFO flock child '{a.name}' scene '{a.gameObject.scene.name}' path {Util.Path(a.transform)}");
            foreach (var m in Resources.FindObjectsOfTypeAll<Mesh>())
                if (m != null && m.name.ToLowerInvariant().Contains("gull")) Util.R($"INFO mesh '{m.name}' verts {m.vertexCount}");
            foreach (var g in Resources.FindObjectsOfTypeAll<GameObject>())
                if (g != null && g.name.ToLowerInvariant().Contains("gull")) Util.R($"INFO object '{g.name}' scene '{g.scene.name}' path {Util.Path(g.transform)} components {string.Join(",", g.GetComponents<Component>().Select(c => c.GetIl2CppType().Name))}");
        }
        catch (System.Exception e) { Util.R("INFO birds: " + e.Message); }
        // The game's own quests in the main scene, with their autostart and PoI entries.
        try
        {
            foreach (var q in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Quests.Quest>())
            {
                // Skips quests whose scene is not named "Main".
                if (q == null || q.gameObject.scene.name != "Main") continue;
                var sb = new StringBuilder($"QUEST '{q.title}' class {q.GetIl2CppType().FullName} guid {q.StaticGUID} entries {q.Entries?.Count} autostart {q.AutoStartFirstEntry} autocomplete {q.AutoCompleteOnAllEntriesComplete} icon {(q.IconPrefab != null ? q.IconPrefab.name : "null")} state {q.State}:");
                if (q.Entries != null) foreach (var e2 in q.Entries)
                        if (e2 != null) sb.Append($" [{e2.GetIl2CppType().Name} '{e2.EntryTitle}' autoPoI {e2.AutoCreatePoI} poi {(e2.PoILocation != null ? Util.V(e2.PoILocation.position) : "-")} autocomplete {e2.AutoComplete}]");
                var cs = new StringBuilder();
                foreach (var c in q.GetComponents<Component>()) cs.Append(c.GetIl2CppType().Name + " ");
                sb.Append(" components " + cs);
                Util.R(sb.ToString());
            }
        }
        catch (System.Exception e) { Util.R("INFO quests: " + e.Message); }
        // Printed even after a birds or quests failure, since each of those sections logs its own
        // exception and continues.
        Util.R("PASS action probe done");
    }
}
