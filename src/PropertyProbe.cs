/*
 * Builds text reports about the game's registered properties and passes each line to Util.R. Run
 * and Experiment are coroutines, and each first yields Util.Wait(8f). Run walks
 * Property.Properties, dumping network state, placeholder transforms, grids and each grid's first
 * tile. It then dumps hierarchy trees for three property codes and the dialogue of every
 * DialogueHandler_EstateAgent found. Experiment scans Conversation assets and samples spawnable
 * prefabs, then clones the storage unit, spawns it, marks it owned, saves and reads back the save
 * folder. The two coroutines share no state beyond the static helpers Comps, P and Tree.
 */
using System.Collections;
using System.Text;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tiles;
using UnityEngine;
using Grid = Il2CppScheduleOne.Tiles.Grid;

namespace Breakwater;

/// <summary>Properties probe: lists every registered property with its placeholder
/// transforms, related network registries, and any estate agents found in the scene.
/// The experiment copies the storage unit, spawns it, marks it owned and saves.</summary>
public static class PropertyProbe
{
    /// <summary>
    /// Joins the IL2CPP type names of all components on g, separated by spaces. It uses
    /// GetIl2CppType rather than GetType so the game's own class names appear. Null entries are
    /// skipped, and the final Trim drops the trailing space, so an object with no readable
    /// components yields an empty string.
    /// </summary>
    private static string Comps(GameObject g)
    {
        StringBuilder b = new();
        foreach (UnityEngine.Component c in g.GetComponents<UnityEngine.Component>())
            if (c != null) b.Append(c.GetIl2CppType().Name).Append(' ');
        return b.ToString().Trim();
    }

    /// <summary>
    /// Formats a transform as its Util.Path, its world position and its Y rotation to one decimal
    /// place. A null transform gives "-", so callers can pass optional placeholder points without
    /// checking them first.
    /// </summary>
    private static string P(Transform t) => t == null ? "-" : $"{Util.Path(t)} @{Util.V(t.position)} rotY {t.eulerAngles.y:F1}";

    /// <summary>Recursive dump of each child's name, component types, layer and local position,
    /// down to maxDepth and about 400 lines. Tile children past the first two are counted
    /// rather than listed.</summary>
    private static void Tree(Transform t, int depth, int maxDepth, StringBuilder sb, ref int lines)
    {
        // The budget is checked only on entry, so siblings already in progress can still add their
        // own line and their "... children" or "more tiles" lines. The output can therefore run
        // slightly past 400 lines.
        if (lines > 400) return;
        sb.Append(' ', depth * 2).Append(t.name).Append(" [").Append(Comps(t.gameObject))
            .Append("] layer ").Append(t.gameObject.layer).Append(t.gameObject.activeSelf ? "" : " (inactive)")
            .Append(" lp ").Append(Util.V(t.localPosition)).Append('\n');
        lines++;
        // With maxDepth 4 as called from Run, nodes at depths 0 to 4 are printed in full. A node
        // at depth 4 prints only a count of its children.
        if (depth >= maxDepth)
        {
            if (t.childCount > 0) { sb.Append(' ', depth * 2 + 2).Append("... ").Append(t.childCount).Append(" children\n"); lines++; }
            return;
        }
        int tiles = 0;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform c = t.GetChild(i);
            // Post-increment lets tile children 0 and 1 recurse, and from the third tile on they
            // are skipped. tiles still counts every tile, and non-tile children are never skipped.
            if (c.GetComponent<Tile>() != null) { if (tiles++ >= 2) continue; }
            Tree(c, depth + 1, maxDepth, sb, ref lines);
        }
        // With five tile children, tiles ends at 5, and this prints "... 3 more tiles".
        if (tiles > 2) { sb.Append(' ', depth * 2 + 2).Append("... ").Append(tiles - 2).Append(" more tiles\n"); lines++; }
    }

    public static IEnumerator Run()
    {
        yield return Util.Wait(8f);
        var props = Property.Properties;
        // The null-conditional counts print as blank when a list is null. Only Properties being
        // null stops the coroutine, on the next line.
        Util.R($"properties {props?.Count}, unowned {Property.UnownedProperties?.Count}, owned {Property.OwnedProperties?.Count}; businesses {Business.Businesses?.Count}");
        if (props == null) yield break;
        foreach (Property p in props)
        {
            if (p == null) continue;
            string net = "";
            // Reading NetworkObject members can throw through interop, so the error message is
            // kept in net. The PROPERTY line is then still written.
            try
            {
                NetworkObject no = p.NetworkObject;
                net = no == null ? "no NetworkObject" : $"spawned {no.IsSpawned} id {no.ObjectId} scene {no.IsSceneObject} sceneId {no.SceneId} prefab {no.PrefabId} nested {no.IsNested}";
            }
            catch (Exception e) { net = "net? " + e.Message; }
            Util.R($"PROPERTY '{p.PropertyName}' code {p.PropertyCode} class {p.GetIl2CppType().Name} price {p.Price} owned {p.IsOwned} ownedByDefault {p.OwnedByDefault} var '{p.IsOwnedVariable}' staff {p.EmployeeCapacity} defaultRot {p.DefaultRotation} grids {p.Grids?.Count} docks {p.LoadingDocks?.Length} idle {p.EmployeeIdlePoints?.Length} | {net}");
            Util.R($"   root {P(p.transform)} | comps {Comps(p.gameObject)}");
            Util.R($"   spawn {P(p.SpawnPoint)} | interior {P(p.InteriorSpawnPoint)} | npc {P(p.NPCSpawnPoint)} | sign {(p.ForSaleSign != null ? P(p.ForSaleSign.transform) + " [" + Comps(p.ForSaleSign) + "]" : "-")} | poster {P(p.ListingPoster)} | box {(p.BoundingBox != null ? P(p.BoundingBox.transform) : "-")} | container {(p.Container != null ? P(p.Container.transform) : "-")} | poi {(p.PoI != null ? P(p.PoI.transform) : "-")}");
            try
            {
                // Only the first bounds collider is described, and only when the array is
                // non-empty and its first entry is non-null. Any exception becomes a "bounds?"
                // line, and the loop moves on to the next property.
                var bounds = p.propertyBoundsColliders;
                Util.R($"   bounds colliders {bounds?.Length}" + (bounds != null && bounds.Length > 0 && bounds[0] != null ? $" first {P(bounds[0].transform)} size {Util.V(bounds[0].size)} centre {Util.V(bounds[0].center)}" : ""));
            }
            catch (Exception e) { Util.R("   bounds? " + e.Message); }
            if (p.Grids != null)
                foreach (Grid g in p.Grids)
                {
                    if (g == null) continue;
                    Util.R($"   GRID {P(g.transform)} w {g.Width} h {g.Height} tiles {g.Tiles?.Count} pairs {g.CoordinateTilePairs?.Count} parent '{g.ParentProperty?.PropertyName}' guid {g.GUID} container {P(g.Container)} children {g.transform.childCount} comps {Comps(g.gameObject)}");
                    // Only Tiles[0] is inspected per grid, as a sample of tile layout, layer and
                    // collider setup.
                    if (g.Tiles != null && g.Tiles.Count > 0)
                    {
                        Tile t = g.Tiles[0];
                        var col = t.GetComponent<Collider>();
                        // The cast is null for non-box colliders. Size and centre are then left
                        // out, but the collider type and trigger flag are still printed.
                        var box = col as BoxCollider;
                        Util.R($"      tile0 {t.name} [{Comps(t.gameObject)}] layer {t.gameObject.layer} x {t.x} y {t.y} offset {t.AvailableOffset} owner '{t.OwnerGrid?.name}' indoor {t.IsIndoorTile()} parent {t.transform.parent?.name} lp {Util.V(t.transform.localPosition)} collider {(col == null ? "-" : col.GetIl2CppType().Name + (box != null ? " size " + Util.V(box.size) + " c " + Util.V(box.center) : "") + " trigger " + col.isTrigger)}");
                    }
                }
        }
        // For each hint, the first property whose lower-cased code contains it gets a tree dump.
        // The break leaves only the inner loop, so there is at most one tree per hint.
        foreach (string hint in new[] { "sweatshop", "laundromat", "motel" })
        foreach (Property p in props)
        {
            if (p == null || p.PropertyCode == null || !p.PropertyCode.ToLower().Contains(hint)) continue;
            StringBuilder sb = new();
            int lines = 0;
            Tree(p.transform, 0, 4, sb, ref lines);
            Util.R($"TREE {p.PropertyCode}:\n{sb}");
            break;
        }
        var agents = UnityEngine.Object.FindObjectsOfType<DialogueHandler_EstateAgent>();
        Util.R($"estate agents {agents?.Length}");
        // For every estate agent, each dialogue container is written out as dialogue nodes with
        // their choices, then branches, then links. This is the same layout DumpConversation uses,
        // with text cut to 90 characters instead of 100.
        if (agents != null) foreach (DialogueHandler_EstateAgent a in agents)
        {
            Util.R($"AGENT {P(a.transform)} npc '{a.NPC?.FullName}'");
            var containers = a.dialogueContainers;
            if (containers != null) foreach (Conversation c in containers)
            {
                if (c == null) continue;
                Util.R($"  CONVERSATION {c.name}: nodes {c.DialogueNodeData?.Count} branches {c.BranchNodeData?.Count} links {c.NodeLinks?.Count}");
                if (c.DialogueNodeData != null) foreach (DialogueNodeData n in c.DialogueNodeData)
                {
                    StringBuilder choices = new();
                    if (n.choices != null) foreach (DialogueChoiceData choice in n.choices)
                        choices.Append($" [{choice.ChoiceLabel} | {choice.ChoiceText} | {choice.Guid}]");
                    string txt = n.DialogueText ?? "";
                    // Long dialogue text is cut to its first 90 characters so each node stays on
                    // one report line.
                    if (txt.Length > 90) txt = txt.Substring(0, 90);
                    Util.R($"    node '{n.DialogueNodeLabel}' {n.Guid}: \"{txt}\" choices{choices}");
                }
                if (c.BranchNodeData != null) foreach (BranchNodeData b in c.BranchNodeData)
                    Util.R($"    branch {b.BranchLabel} {b.Guid}");
                if (c.NodeLinks != null) foreach (NodeLinkData l in c.NodeLinks)
                    Util.R($"    link {l.BaseDialogueOrBranchNodeGuid} / {l.BaseChoiceOrOptionGUID} -> {l.TargetNodeGuid}");
            }
        }
        Util.R("propprobe done");
    }

    /// <summary>
    /// Writes a conversation's node, branch and link data as separate lines. Unlike the inline dump
    /// in Run, it also lists each branch's option guids, and it truncates text at 100 characters.
    /// Experiment calls it for conversations judged relevant.
    /// </summary>
    private static void DumpConversation(Conversation c)
    {
        Util.R($"  CONVERSATION {c.name}: nodes {c.DialogueNodeData?.Count} branches {c.BranchNodeData?.Count} links {c.NodeLinks?.Count}");
        if (c.DialogueNodeData != null) foreach (DialogueNodeData n in c.DialogueNodeData)
        {
            StringBuilder choices = new();
            if (n.choices != null) foreach (DialogueChoiceData choice in n.choices)
                choices.Append($" [{choice.ChoiceLabel} | {choice.ChoiceText} | {choice.Guid}]");
            string txt = n.DialogueText ?? "";
            if (txt.Length > 100) txt = txt.Substring(0, 100);
            Util.R($"    node '{n.DialogueNodeLabel}' {n.Guid}: \"{txt}\" choices{choices}");
        }
        if (c.BranchNodeData != null) foreach (BranchNodeData b in c.BranchNodeData)
        {
            StringBuilder o = new();
            if (b.options != null) foreach (BranchOptionData opt in b.options) o.Append($" [{opt.Guid}]");
            Util.R($"    branch '{b.BranchLabel}' {b.Guid} options{o}");
        }
        if (c.NodeLinks != null) foreach (NodeLinkData l in c.NodeLinks)
            Util.R($"    link {l.BaseDialogueOrBranchNodeGuid} / {l.BaseChoiceOrOptionGUID} -> {l.TargetNodeGuid}");
    }

    public static IEnumerator Experiment()
    {
        yield return Util.Wait(8f);

        // 1. Conversation assets that mention estates or properties.
        var convos = Resources.FindObjectsOfTypeAll<Conversation>();
        Util.R($"conversations loaded {convos?.Length}");
        int shown = 0;
        if (convos != null) foreach (Conversation c in convos)
        {
            if (c == null) continue;
            // A conversation counts if its name matches one of the keywords. Otherwise its node
            // texts and choice labels are searched, and the first text match stops the node scan.
            bool interesting = c.name.ToLower().Contains("estate") || c.name.ToLower().Contains("ray") || c.name.ToLower().Contains("propert");
            if (!interesting && c.DialogueNodeData != null)
                foreach (DialogueNodeData n in c.DialogueNodeData)
                {
                    string t = (n.DialogueText ?? "").ToLower();
                    if (t.Contains("storage unit") || t.Contains("property") || t.Contains("business")) { interesting = true; break; }
                    if (n.choices != null) foreach (DialogueChoiceData ch in n.choices)
                        if ((ch.ChoiceText ?? "").ToLower().Contains("propert") || (ch.ChoiceLabel ?? "").ToLower().Contains("propert")) interesting = true;
                }
            // shown is incremented only for interesting conversations. The first eight are dumped
            // in full, and later matches are named on a "(more)" line.
            if (interesting && shown++ < 8) DumpConversation(c);
            else if (interesting) Util.R("  (more) " + c.name);
        }

        // 2. A sample of the spawnable prefabs.
        try
        {
            var prefabs = InstanceFinder.NetworkManager.SpawnablePrefabs;
            int count = prefabs.GetObjectCount();
            Util.R($"spawnable prefabs {count}");
            // Only these fixed indices are sampled, and those at or beyond the registry's object
            // count are skipped. The whole section is in try/catch, so a missing NetworkManager
            // reports "prefabs?" and the experiment continues.
            foreach (int i in new[] { 0, 14, 15, 45, 100, 122, 208, 219, 240 })
            {
                if (i >= count) continue;
                NetworkObject o = prefabs.GetObject(true, i);
                Util.R($"  prefab {i}: {(o == null ? "null" : o.name + " [" + Comps(o.gameObject) + "] children " + o.transform.childCount)}");
            }
        }
        catch (Exception e) { Util.R("prefabs? " + e.Message); }

        // 3. Clone the storage unit property.
        Property su = null;
        // There is no break, so if several properties have this code the last one wins.
        foreach (Property p in Property.Properties) if (p != null && p.PropertyCode == "storageunit") su = p;
        if (su == null) { Util.R("FAIL no storage unit"); yield break; }
        int before = Property.Properties.Count;
        int unBefore = Property.UnownedProperties.Count;
        var holder = new GameObject("BW holder");
        // The holder is deactivated before instantiation. The clone is therefore created inactive
        // in the hierarchy, and Unity does not run its Awake or OnEnable until it is reparented.
        // That gives room to strip children and change fields first.
        holder.SetActive(false);
        var clone = UnityEngine.Object.Instantiate(su.gameObject, holder.transform);
        clone.name = "BW test property";
        // Keep the placeholder trees (spawn/NPC/bounds points, sign); clear the built contents.
        var keep = new HashSet<string> { "SpawnPoint", "InteriorSpawnPoint", "NPCSpawn", "BoundingBox", "PoI", "Grid", "ForSaleSign" };
        // The loop runs backwards because DestroyImmediate removes a child at once, which would
        // shift the indices of the children still to be visited.
        for (int i = clone.transform.childCount - 1; i >= 0; i--)
        {
            Transform c = clone.transform.GetChild(i);
            if (!keep.Contains(c.name)) UnityEngine.Object.DestroyImmediate(c.gameObject);
        }
        Property cp = clone.GetComponent<Property>();
        cp.propertyCode = "bw_test";
        cp.propertyName = "BW Test";
        cp.Price = 10f;
        clone.transform.position = Util.FromBlender(new Vector3(-31.5f, 392f, -3.4f));
        string errBefore = "";
        // Reparenting to the scene root with worldPositionStays true keeps the position set above.
        // Because the clone is now outside the inactive holder, it can become active. Any
        // exception is kept in errBefore for the report.
        try { clone.transform.SetParent(null, true); } catch (Exception e) { errBefore = e.Message; }
        yield return Util.Wait(1.5f);
        // The before/after counts show whether activating the clone added it to the static
        // property lists. listed checks that reference directly.
        Util.R($"copy active {clone.activeInHierarchy} {errBefore}: properties {before} -> {Property.Properties.Count}, unowned {unBefore} -> {Property.UnownedProperties.Count}, listed {Property.Properties.Contains(cp)}, code {cp.PropertyCode}, grids {cp.Grids?.Count}");

        // 4. Unsaved clone network state and the grid's guid key.
        try
        {
            var no = cp.NetworkObject;
            Util.R($"copy network: spawned {no.IsSpawned} id {no.ObjectId} scene {no.IsSceneObject} sceneId {no.SceneId}");
        }
        catch (Exception e) { Util.R("copy network? " + e.Message); }
        try
        {
            Grid g0 = cp.Grids[0];
            // The clone's grid is reported next to the original's, to compare the guids copied by
            // Instantiate.
            Util.R($"copy grid {g0.name} tiles {g0.Tiles?.Count} guid {g0.GUID} (original {su.Grids[0].GUID}) parent '{g0.ParentProperty?.PropertyName}' at {Util.V(g0.transform.position)}");
        }
        catch (Exception e) { Util.R("copy grid? " + e.Message); }
        try
        {
            // Give the clone's grid its own guid.
            Grid g0 = cp.Grids[0];
            // A fixed guid is assigned so that the clone's grid and the storage unit's grid no
            // longer share one. The next line reports both to confirm the change.
            g0.SetGUID(Il2CppSystem.Guid.Parse("b0a1d2e3-0000-4000-8000-000000000001"));
            Util.R($"copy grid guid now {g0.GUID}, original {su.Grids[0].GUID}");
        }
        catch (Exception e) { Util.R("SetGUID? " + e.Message); }
        try
        {
            var pm = Il2CppScheduleOne.DevUtilities.Singleton<PropertyManager>.Instance;
            // The result is compared by reference with cp, so "the copy" appears only when the
            // manager returns this exact clone for "bw_test".
            Util.R("PropertyManager.GetProperty(bw_test) -> " + (pm?.GetProperty("bw_test") == cp ? "the copy" : "not found"));
        }
        catch (Exception e) { Util.R("GetProperty? " + e.Message); }

        // 5. Attempt the real networked spawn.
        try
        {
            // Spawning comes before SetOwned, and the network state is read again after the 1.5 s
            // wait to see whether the spawn took effect.
            InstanceFinder.ServerManager.Spawn(clone);
            Util.R("Spawn called");
        }
        catch (Exception e) { Util.R("Spawn threw: " + e.Message); }
        yield return Util.Wait(1.5f);
        try
        {
            var no = cp.NetworkObject;
            Util.R($"after spawn: spawned {no.IsSpawned} id {no.ObjectId} scene {no.IsSceneObject}");
        }
        catch (Exception e) { Util.R("after spawn? " + e.Message); }

        // 6. Mark the copy owned, falling back to RecieveOwned.
        try { cp.SetOwned(); Util.R("SetOwned called"); }
        catch (Exception e) { Util.R("SetOwned threw: " + e.Message); }
        yield return Util.Wait(2f);
        Util.R($"owned after SetOwned: {cp.IsOwned}; owned list has it {Property.OwnedProperties.Contains(cp)}");
        // RecieveOwned is tried only when IsOwned is still false after the two-second wait
        // following SetOwned.
        if (!cp.IsOwned)
        {
            try { cp.RecieveOwned(); } catch (Exception e) { Util.R("RecieveOwned threw: " + e.Message); }
            yield return Util.Wait(1f);
            Util.R($"owned after RecieveOwned: {cp.IsOwned}; owned list has it {Property.OwnedProperties.Contains(cp)}");
        }
        // Checks that the original storage unit's ownership was not changed through the clone.
        Util.R($"storage unit itself still unowned: {!su.IsOwned}");

        // 7. Save and look where the game wrote it.
        var lm = Il2CppScheduleOne.DevUtilities.Singleton<LoadManager>.Instance;
        string folder = lm?.LoadedGameFolderPath;
        try { Il2CppScheduleOne.DevUtilities.Singleton<SaveManager>.Instance.Save(); Util.R("Save called, folder " + folder); }
        catch (Exception e) { Util.R("Save threw: " + e.Message); }
        // There is a fixed 2 s wait, then IsSaving is polled every 0.5 s until the save finishes
        // or 30 s of real time have passed since t0. Time.realtimeSinceStartup is used, so the
        // limit holds even if the game is paused or time-scaled.
        float t0 = Time.realtimeSinceStartup;
        yield return Util.Wait(2f);
        while (Il2CppScheduleOne.DevUtilities.Singleton<SaveManager>.Instance.IsSaving && Time.realtimeSinceStartup - t0 < 30f)
            yield return Util.Wait(0.5f);
        try
        {
            // A null folder falls back to an empty string, so the combined path becomes the
            // relative "Properties".
            string propDir = System.IO.Path.Combine(folder ?? "", "Properties");
            if (System.IO.Directory.Exists(propDir))
                foreach (string f in System.IO.Directory.GetFileSystemEntries(propDir))
                    Util.R("  saved: Properties/" + System.IO.Path.GetFileName(f));
            else Util.R("no Properties folder at " + propDir);
            // Only subdirectories whose names contain "bw", in any case, are opened. Every file
            // under them, at any depth, is read in full.
            foreach (string d in System.IO.Directory.GetDirectories(propDir))
                if (System.IO.Path.GetFileName(d).ToLower().Contains("bw"))
                    foreach (string file in System.IO.Directory.GetFiles(d, "*", System.IO.SearchOption.AllDirectories))
                    {
                        string text = System.IO.File.ReadAllText(file).Replace('\n', ' ');
                        // Newlines are flattened and each file is cut to 300 characters. The
                        // printed path is made relative to propDir, so it begins with a directory
                        // separator.
                        Util.R("  bw file " + file.Substring(propDir.Length) + ": " + text.Substring(0, Math.Min(300, text.Length)));
                    }
        }
        catch (Exception e) { Util.R("save folder? " + e.Message); }
        Util.R("propexp done");
    }
}
