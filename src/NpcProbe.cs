/*
 * Run makes one pass over the NPC registry to build a tab-separated table and a tally of schedule
 * action types, chooses a customer example and the first police officer, and writes a detail file
 * for each. NetOf, DataOf, ActionLine and Tree are text builders that Run calls for each NPC. Each
 * one catches its own exceptions, so a failed lookup becomes text in the output and the dump
 * continues. Run then clones each example, gives the clone its own identity, spawns it on the
 * server and warps it in front of the local player. Last, it triggers a save and lists the save
 * folder's NPCs directory, with yields between the steps so the work spreads over frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;

namespace Breakwater;

/// <summary>
/// Dump what makes an NPC count as an NPC. Writes npc-list.tsv (every registry
/// entry), then a tree listing (components and children, two levels deep) plus the
/// schedule for one customer and one officer to npc-detail-*.txt. Then copies both,
/// spawns the copies, saves and checks whether the copies were saved.
/// </summary>
public static class NpcProbe
{
    /// <summary>
    /// Summarises the NetworkObject on the given root object, or says it has none; any exception is
    /// returned as text instead of propagating.
    /// </summary>
    private static string NetOf(GameObject g)
    {
        try
        {
            var n = g.GetComponent<NetworkObject>();
            if (n == null) return "no NetworkObject";
            // Counts NetworkObjects in the whole hierarchy, inactive ones included, minus the
            // root's own. The null check above guarantees the root has one, so a root with two
            // networked children reports nested 2.
            int nested = g.GetComponentsInChildren<NetworkObject>(true).Length - 1;
            // SceneId is printed in hex, and a null NetworkBehaviours array prints as an empty
            // field because of the null-conditional access.
            return $"scene {n.IsSceneObject} sceneId {n.SceneId:X} objId {n.ObjectId} spawned {n.IsSpawned} " +
                   $"behaviours {n.NetworkBehaviours?.Length} nested {nested} networked {n.IsNetworked}";
        }
        catch (Exception e)
        {
            return "net: " + e.Message;
        }
    }

    /// <summary>
    /// Builds one line for any action: the common fields first, then extra fields for each known
    /// subtype. TryCast returns null when the Il2Cpp object is not of that type, so only the
    /// matching blocks append. If something throws, the message is appended in brackets after
    /// whatever text was already written.
    /// </summary>
    private static string ActionLine(NPCAction a)
    {
        var sb = new StringBuilder();
        try
        {
            sb.Append($"{a.GetIl2CppType().Name} '{a.gameObject.name}' start {a.StartTime} end {a.GetEndTime()} prio {a.Priority} active {a.gameObject.activeSelf}");
            var walk = a.TryCast<NPCSignal_WalkToLocation>();
            if (walk != null && walk.Destination != null)
            {
                sb.Append($" dest {Util.V(walk.Destination.position)} ({Util.Path(walk.Destination)})");
            }
            var building = a.TryCast<NPCEvent_StayInBuilding>();
            if (building != null)
            {
                sb.Append($" building '{(building.Building != null ? building.Building.BuildingName : "null")}' door {(building.Door != null ? building.Door.name : "null")}");
            }
            var loc = a.TryCast<NPCEvent_LocationDialogue>();
            if (loc != null && loc.Destination != null)
            {
                sb.Append($" dest {Util.V(loc.Destination.position)}");
            }
            var sit = a.TryCast<NPCEvent_Sit>();
            if (sit != null && sit.SeatSet != null)
            {
                sb.Append($" seats {Util.Path(sit.SeatSet.transform)} at {Util.V(sit.SeatSet.transform.position)}");
            }
            var based = a.TryCast<NPCEvent_LocationBasedAction>();
            if (based != null && based.Destination != null)
            {
                sb.Append($" dest {Util.V(based.Destination.position)}");
            }
        }
        catch (Exception e)
        {
            sb.Append(" [" + e.Message + "]");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes one indented line per transform, two spaces per depth level, listing component type
    /// names. NetworkBehaviours are marked with '*'. With max 2, the root, its children and its
    /// grandchildren are listed, and below that only a child count is given.
    /// </summary>
    private static void Tree(Transform t, int depth, int max, StringBuilder sb)
    {
        sb.Append(new string(' ', depth * 2)).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)").Append(": ");
        foreach (var c in t.GetComponents<Component>())
        {
            // Null component entries are skipped before their type is read.
            if (c == null) continue;
            var n = c.GetIl2CppType().Name;
            // Transform is present on every GameObject, so it is left out to keep the lines short.
            if (n == "Transform") continue;
            sb.Append(n);
            if (c.TryCast<NetworkBehaviour>() != null) sb.Append('*');
            sb.Append(' ');
        }
        sb.AppendLine();
        if (depth >= max)
        {
            if (t.childCount > 0) sb.Append(new string(' ', depth * 2 + 2)).AppendLine($"... {t.childCount} children");
            return;
        }
        for (int i = 0; i < t.childCount; i++)
        {
            Tree(t.GetChild(i), depth + 1, max, sb);
        }
    }

    /// <summary>
    /// Describes the NPC's default data asset in sections. Each section has its own try, so one
    /// failing section is tagged in brackets and the rest still print. The voice section's catch is
    /// empty, so a failure there just leaves voice out. The outer catch covers fetching the
    /// original data and the header.
    /// </summary>
    private static string DataOf(NPC n)
    {
        try
        {
            var data = n._defaultNPCData;
            if (data == null) return "no data object";
            var d = data.GetOriginalData();
            var sb = new StringBuilder($"data '{data.name}' ({data.GetIl2CppType().Name})");
            try { sb.Append($" id {d.BasicInfo.ID} name {d.BasicInfo.FirstName} {d.BasicInfo.LastName}"); } catch (Exception e) { sb.Append(" [basic " + e.Message + "]"); }
            try
            {
                var a = d.Appearance;
                sb.Append($" appearance {(a.DefaultAppearance != null ? a.DefaultAppearance.name : "null")} outfit {(a.DefaultOutfit != null ? "yes" : "null")} mug {(a.Mugshot != null ? a.Mugshot.name : "null")} impostor {(a.Impostor != null ? a.Impostor.name : "null")}");
            }
            catch (Exception e) { sb.Append(" [appearance " + e.Message + "]"); }
            try { sb.Append($" voice {(d.Voice.VoiceDatabase != null ? d.Voice.VoiceDatabase.name : "null")} pitch {d.Voice.VoicePitch}"); } catch { }
            try { sb.Append($" known {d.Messaging.IsKnownByDefault} conv {d.Messaging.CreateConversationOnStart} rel {d.Relationship.DefaultRelationshipValue} callPolice {d.Behaviour.CanCallPolice} aggr {d.Behaviour.DefaultAggression} walk {d.Movement.WalkSpeed} doors {d.Movement.CanOpenDoors}"); }
            catch (Exception e) { sb.Append(" [misc " + e.Message + "]"); }
            return sb.ToString();
        }
        catch (Exception e)
        {
            return "data: " + e.Message;
        }
    }

    /// <summary>
    /// Run is an iterator, so it must be driven as a coroutine. It assumes a loaded game with a
    /// local player and a running server, because it later spawns, warps relative to the player and
    /// reads the loaded save folder.
    /// </summary>
    public static IEnumerator Run()
    {
        Il2CppSystem.Collections.Generic.List<NPC> all = NPCManager.NPCRegistry;
        // The header names thirteen columns, matching the thirteen tab-separated fields appended
        // for each NPC below; the two must be kept in step.
        var tsv = new StringBuilder("id\tname\ttype\tregion\tparent\tactive\tpos\tcustomer\tdealer\tinBuilding\tactions\tnet\tdata\n");
        var actionTypes = new Dictionary<string, int>();
        NPC example = null;
        int customers = 0;
        foreach (var n in all)
        {
            if (n == null) continue;
            string actions = "";
            try
            {
                var mgr = n.GetComponentInChildren<NPCScheduleManager>(true);
                if (mgr != null)
                {
                    var list = mgr.ActionList;
                    // The actions column holds the schedule's action count, "0" when the list is
                    // null, or an exception message if reading it failed.
                    actions = (list != null ? list.Count : 0).ToString();
                    if (list != null)
                    {
                        foreach (var a in list)
                        {
                            var t = a.GetIl2CppType().Name;
                            // Tallies action type names across all NPCs; the first sighting of a
                            // type stores 1.
                            actionTypes[t] = actionTypes.TryGetValue(t, out int c) ? c + 1 : 1;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                actions = e.Message;
            }
            var customer = n.GetComponent<Customer>();
            // Customer is looked up as a component, while Dealer is a cast of the NPC object
            // itself.
            var dealer = n.TryCast<Dealer>();
            if (customer != null) customers++;
            // The preferred example is the first customer that is not a dealer, is active in the
            // hierarchy and is outside any building.
            if (example == null && customer != null && dealer == null && n.gameObject.activeInHierarchy && !n.isInBuilding)
            {
                example = n;
            }
            tsv.Append($"{n.ID}\t{n.FullName}\t{n.GetIl2CppType().Name}\t{n.Region}\t{(n.transform.parent != null ? Util.Path(n.transform.parent) : "-")}\t" +
                       $"{n.gameObject.activeInHierarchy}\t{Util.V(n.transform.position)}\t{customer != null}\t{dealer != null}\t{n.isInBuilding}\t{actions}\t{NetOf(n.gameObject)}\t{DataOf(n)}\n");
        }
        File.WriteAllText(Path.Combine(BreakwaterMod.Dir, "npc-list.tsv"), tsv.ToString());
        var at = new StringBuilder();
        foreach (var kv in actionTypes) at.Append($"{kv.Key} {kv.Value}; ");
        Util.R($"NPCs registered {all.Count}, customers {customers}, officers {PoliceOfficer.Officers.Count}; action types: {at}");

        // A customer and an officer, expanded two levels deep.
        if (example == null)
        {
            // Fallback when no customer met those conditions: the first customer of any kind. If
            // there is none, example stays null and its detail file and copy are skipped.
            foreach (var n in all)
            {
                if (n != null && n.GetComponent<Customer>() != null)
                {
                    example = n;
                    break;
                }
            }
        }
        // The first registered officer, or null when there are none.
        var officer = PoliceOfficer.Officers.Count > 0 ? PoliceOfficer.Officers[0] : null;
        // Null entries are skipped, so a missing example or officer only drops its own detail
        // file.
        foreach (var target in new[] { example, officer })
        {
            if (target == null) continue;
            var sb = new StringBuilder();
            sb.AppendLine($"==== {target.ID} {target.FullName} ({target.GetIl2CppType().Name}) {NetOf(target.gameObject)}");
            sb.AppendLine(DataOf(target));
            Tree(target.transform, 0, 2, sb);
            try
            {
                var mgr = target.GetComponentInChildren<NPCScheduleManager>(true);
                if (mgr != null)
                {
                    sb.AppendLine($"schedule on '{mgr.gameObject.name}' enabled {mgr.ScheduleEnabled} active {(mgr.ActiveAction != null ? mgr.ActiveAction.gameObject.name : "none")}");
                    foreach (var a in mgr.ActionList)
                    {
                        sb.AppendLine("  " + ActionLine(a));
                    }
                }
            }
            catch (Exception e)
            {
                sb.AppendLine("schedule: " + e.Message);
            }
            // The file name uses the NPC's ID, giving npc-detail-<id>.txt.
            File.WriteAllText(Path.Combine(BreakwaterMod.Dir, "npc-detail-" + target.ID + ".txt"), sb.ToString());
            Util.R($"detail of {target.ID} written ({sb.Length} chars)");
        }

        try
        {
            var ls = Singleton<LoadingScreen>.Instance;
            // A missing CanvasGroup shows as alpha -1, which keeps it apart from a real alpha of
            // 0.
            Util.R("loading screen: " + (ls != null ? $"open {ls.IsOpen} canvas {(ls.Canvas != null ? ls.Canvas.enabled + " order " + ls.Canvas.sortingOrder : "null")} alpha {(ls.Group != null ? ls.Group.alpha : -1f)} path {Util.Path(ls.transform)}" : "null"));
        }
        catch (Exception e)
        {
            Util.R("loading screen: " + e.Message);
        }

        // Can one more NPC of the same class be made now, and will it spawn, run and
        // save? One copy of each example, with its own id and a GUID that does not
        // clobber a real file.
        int slot = 0;
        foreach (var target in new[] { example, officer })
        {
            // slot is raised before the null check, so the example is always slot 1 and the
            // officer slot 2, even when one of them is missing. Copy ids, names and positions
            // follow from this.
            slot++;
            if (target == null) continue;
            GameObject copy = null;
            NPC copyNpc = null;
            string copyId = "bw_probe_" + slot;
            try
            {
                // The copy starts life as a child of an inactive holder.
                var holder = new GameObject("BW npc holder");
                // Because the holder is inactive before Instantiate, the copy is created inactive.
                // Its Awake is held back until it is reparented, so the id and data edits below
                // are in place by then.
                holder.SetActive(false);
                copy = UnityEngine.Object.Instantiate(target.gameObject, holder.transform);
                copy.name = "BW npc " + copyId;
                copyNpc = copy.GetComponent<NPC>();
                // Give the copy its own copy of the data object, carrying the copy's id.
                // The data asset is instantiated so that the copy's id and name edits go to its
                // own asset.
                var dataCopy = UnityEngine.Object.Instantiate(target._defaultNPCData);
                dataCopy.name = "BW data " + copyId;
                var oc = dataCopy.GetOriginalData();
                oc.BasicInfo.ID = copyId;
                oc.BasicInfo.FirstName = "Probe" + slot;
                oc.BasicInfo.LastName = "Breakwater";
                // Logs the template's ID, read back after the copy's data was edited, to show
                // whether the edit reached the template's data as well.
                Util.R($"copy {slot}: template id after editing the copy's data: {target._defaultNPCData.GetOriginalData().BasicInfo.ID} (template {target.ID})");
                copyNpc._defaultNPCData = dataCopy;
                // The slot fills the last digit of the final group. With slots 1 and 2 that group
                // has twelve hex digits, which holds only while slot stays a single digit.
                copyNpc.BakedGUID = $"b0e1a2c3-0000-4000-9000-00000000000{slot}";
                // Adding the slot to a fixed base gives the two copies different scene ids.
                copy.GetComponent<NetworkObject>().SceneId = 0xB0EB_0000_0000_0000UL + (ulong)slot;
                // Moving the copy out of the holder keeps its world position. The copy becomes
                // active, and Awake runs, if the template's parent is active. The empty holder is
                // destroyed afterwards.
                copy.transform.SetParent(target.transform.parent, true);
                UnityEngine.Object.Destroy(holder);
                // Shows whether the registry grew and whether a lookup by the new id finds the
                // copy.
                Util.R($"copy {slot} awake: id {copyNpc.ID} name {copyNpc.FullName} guid {copyNpc.GUID} registry {NPCManager.NPCRegistry.Count} get {NPCManager.GetNPC(copyId) != null} {NetOf(copy)}");
            }
            catch (Exception e)
            {
                Util.R($"copy {slot} build: {e}");
            }
            // One frame passes before spawning. A copy is null only when the build threw before
            // Instantiate finished; a failure after that still goes on to spawn.
            yield return null;
            if (copy == null) continue;
            try
            {
                InstanceFinder.ServerManager.Spawn(copy);
            }
            catch (Exception e)
            {
                var msg = e.Message;
                int cut = msg.IndexOf('\n');
                // Only the first line of the message is logged. If the message starts with a
                // newline (cut 0), it is logged whole.
                Util.R($"copy {slot} spawn: {(cut > 0 ? msg.Substring(0, cut) : msg)}");
            }
            yield return Util.Wait(1f);
            Util.R($"copy {slot} after spawn: {NetOf(copy)}");
            // Put it into the world in front of the local player.
            try
            {
                var pl = Player.Local.transform;
                // Slot 1 lands 3.5 units ahead and 1 to the player's left, and slot 2 lands 4.5
                // ahead and 1 to the right, so the two copies don't overlap. Both are then moved 1
                // unit down on y.
                var spot = pl.position + pl.forward * (2.5f + slot) + pl.right * (slot == 1 ? -1f : 1f);
                spot.y -= 1f;
                var off = copyNpc.TryCast<PoliceOfficer>();
                if (off != null)
                {
                    // Officers leave any building, are activated and have auto-deactivation turned
                    // off. The empty catch keeps a failed building exit from stopping the
                    // activation.
                    try { if (off.isInBuilding) off.ExitBuilding(off.CurrentBuilding); } catch { }
                    off.Activate();
                    off.AutoDeactivate = false;
                }
                // Every copy, officer or not, leaves any building and is made visible before it is
                // warped.
                try { if (copyNpc.isInBuilding) copyNpc.ExitBuilding(copyNpc.CurrentBuilding); } catch { }
                copyNpc.SetVisible(true, false);
                copyNpc.Movement.Warp(spot);
            }
            catch (Exception e)
            {
                Util.R($"copy {slot} warp: {e.Message}");
            }
            yield return Util.Wait(4f);
            try
            {
                var mgr = copyNpc.GetComponentInChildren<NPCScheduleManager>(true);
                // Taken after a four-second wait. onNavMesh prints empty when the copy has no
                // NavMeshAgent.
                Util.R($"copy {slot} state: pos {Util.V(copy.transform.position)} active {copy.activeInHierarchy} visible {copyNpc.isVisible} conscious {copyNpc.IsConscious} onNavMesh {copyNpc.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(true)?.isOnNavMesh} schedule {(mgr != null ? mgr.ScheduleEnabled + " / " + (mgr.ActiveAction != null ? mgr.ActiveAction.gameObject.name : "none") : "none")} behaviour {(copyNpc.Behaviour.activeBehaviour != null ? copyNpc.Behaviour.activeBehaviour.Name : "none")}");
            }
            catch (Exception e)
            {
                Util.R($"copy {slot} state: {e.Message}");
            }
            // Leave the copy in the world.
            copy = null;
            copyNpc = null;
        }
        yield return Util.Wait(2f);
        // The screenshot comes after a further two-second wait, so both copies should be in view.
        yield return Util.ScreenShot("npcprobe-copies");

        // Save, then see whether the copies' files exist.
        try
        {
            // If the save throws, the message is logged and the folder check below still runs.
            Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance.Save();
        }
        catch (Exception e)
        {
            Util.R("save: " + e.Message);
        }
        // A fixed six-second wait comes before the folder is read.
        yield return Util.Wait(6f);
        try
        {
            string dir = System.IO.Path.Combine(Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.LoadedGameFolderPath, "NPCs");
            int total = 0;
            string probes = "";
            if (System.IO.Directory.Exists(dir))
            {
                foreach (string e in System.IO.Directory.GetFileSystemEntries(dir))
                {
                    total++;
                    // Entries are matched on the "bw_probe" prefix of the copy ids. Both files and
                    // directories are counted, and a missing folder reports 0 entries and an empty
                    // list.
                    if (System.IO.Path.GetFileName(e).Contains("bw_probe")) probes += System.IO.Path.GetFileName(e) + " ";
                }
            }
            Util.R($"save: NPCs folder has {total} entries; probe copies saved: '{probes.Trim()}'");
        }
        catch (Exception e)
        {
            Util.R("save check: " + e.Message);
        }
    }
}
