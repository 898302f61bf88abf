/*
 * Runs in-game coroutine tests of a one-time visitor group whose departure repairs the bridge to
 * the island, and of the routes that repair opens. Run loads the island and checks that a fresh
 * world is neither repaired nor queued. It then writes a completed story quest and a group visit
 * count into the native special-customer manager and triggers sleep night by night until the group
 * is announced, arrives and departs. After that it checks navmesh paths, an NPC walk and the saved
 * variables. RunRoute checks the routes on an already repaired layout. Every check goes through P,
 * F or W, which update static counters shared by both entry points and reported in a closing
 * SUMMARY line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.SpecialCustomers;
using UnityEngine;
using UnityEngine.AI;

namespace Breakwater;

/// <summary>
/// All state is static, so a second run started while one is still going would mix its counts and
/// log with the first.
/// </summary>
public static class BuildersTests
{
    /// <summary>
    /// Both entry points reset these counters at the start and print them in their SUMMARY line.
    /// </summary>
    private static int pass, fail, warn;
    /// <summary>
    /// Tab-separated night log that Run writes to builders.tsv; the header row is the only content
    /// before the first night.
    /// </summary>
    private static readonly StringBuilder log = new("night\tstatus\n");

    /// <summary>
    /// P, F and W each bump their own counter and forward the message with a PASS, FAIL or WARN
    /// prefix, so the summary counts always match the printed lines.
    /// </summary>
    private static void P(string s) { pass++; Util.R("PASS " + s); }
    private static void F(string s) { fail++; Util.R("FAIL " + s); }
    private static void W(string s) { warn++; Util.R("WARN " + s); }

    /// <summary>
    /// Read from the singleton on every access, so calls after a scene load reach the current
    /// manager instance.
    /// </summary>
    private static SpecialCustomerManager Mgr => NetworkSingleton<SpecialCustomerManager>.Instance;

    /// <summary>
    /// Needs a disposable world that has not been repaired, because it changes quest state, visitor
    /// data and the save itself.
    /// </summary>
    public static IEnumerator Run()
    {
        pass = fail = warn = 0;
        // Clearing and then re-adding the header keeps rows from an earlier run out of the new
        // builders.tsv.
        log.Clear().Append("night\tstatus\n");
        yield return Island.Load();
        // Polls NativeState.Ready for up to 100 × 0.2 s = 20 s, then carries on whether or not it
        // became ready.
        for (int i = 0; i < 100 && !NativeState.Ready; i++) yield return Util.Wait(0.2f);
        yield return Util.Wait(3f);
        Util.R(NativeState.RestoreReport);
        Util.R(Approach.Report);
        // Every later step assumes the bridge is still broken, so an already repaired world ends
        // the test here.
        if (Gate.S.bridgeRepaired) { F("world already repaired; builders test needs a fresh disposable world"); yield break; }
        // Passes only if the group is both ineligible and not already queued in the native
        // variables.
        if (!Builders.Eligible(out var why) && !NativeState.Get("Breakwater_Builders_Queued"))
            P($"fresh world not eligible, builders not queued ({why})");
        else F("builders eligible/queued on a fresh world: " + why);

        // Native-pathing prerequisites: the approach is walkable, the island is not reachable yet.
        PathCheck("street->overpass deck (approach navmesh)", Street, OverpassMid, true);
        // With false as the expectation, PathCheck passes when the path is incomplete or an
        // endpoint is off the navmesh.
        PathCheck("street->island square before repair", Street, Square, false);

        // Simulate the two hard gates: complete the story, visit Businessmen once.
        try
        {
            // Matches the quest by its title. If none matches, quest is null, SetQuestState
            // throws, and the catch below records a failure and ends the run.
            var quest = Il2CppScheduleOne.Quests.Quest.Quests.ToArray()
                .FirstOrDefault(x => x != null && x.GetQuestTitle() == "Finishing the Job");
            quest.SetQuestState(Il2CppScheduleOne.Quests.EQuestState.Completed, true);
            Util.R("stand-in: quest 'Finishing the Job' set Completed");
        }
        catch (Exception e) { F("could not complete story quest: " + e.Message); yield break; }
        // After one second the quest alone must still leave the group ineligible.
        yield return Util.Wait(1f);
        if (!Builders.Eligible(out why)) P("story complete alone is not enough (" + why + ")");
        else F("eligible without a Businessmen visit");

        try
        {
            var m = Mgr;
            // Rebuilds the group list, copying each non-null group unchanged except the
            // businessmen group, whose days since last visit becomes 9 and visit count becomes 1.
            var data = m._currentData;
            var groups = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.SpecialCustomers.SpecialCustomerGroupSaveData>();
            foreach (var g in data.GroupData.ToArray())
                if (g != null) groups.Add(new Il2CppScheduleOne.SpecialCustomers.SpecialCustomerGroupSaveData(
                    g.GroupId, g.GroupId == "businessmen" ? 9 : g.DaySinceLastVisit,
                    g.GroupId == "businessmen" ? 1 : g.VisitCount));
            // Replaces the manager data with an empty current group id in the Not_Placed phase,
            // the arguments 2 and 0, the existing appear chance, an empty string list and the
            // rebuilt groups. The test's own messages treat the 2 as two days left of the ordinary
            // visitor wait.
            m.SetData(new Il2CppScheduleOne.SpecialCustomers.SpecialCustomerSaveData(
                "", Il2CppScheduleOne.SpecialCustomers.SpecialCustomerPhase.Not_Placed, 2, 0, data.ChanceToAppear,
                new Il2CppSystem.Collections.Generic.List<string>(), groups));
            Util.R("stand-in: Businessmen visit count 1, no group current");
        }
        catch (Exception e) { F("could not set Businessmen visit: " + e.Message); yield break; }
        yield return Util.Wait(3f);
        Util.R("after prerequisites: " + Builders.Status());
        // Both prerequisites now hold, but the queued flag must stay unset until that wait has
        // passed.
        if (!NativeState.Get("Breakwater_Builders_Queued")) P("eligible, but the ordinary visitor wait (2 days left) is respected: not queued yet");
        else F("builders queued before the ordinary wait elapsed");

        // Each flag latches on the first night its condition appears, so each milestone is
        // reported and photographed only once.
        bool announced = false, arrived = false, departed = false, queued = false;
        int night = 0;
        // Simulates at most 30 nights and stops after the night departure is seen. The for
        // increment runs once more on exit, so departing on night 5 leaves night at 6, and the
        // report later subtracts one.
        for (night = 1; night <= 30 && !departed; night++)
        {
            // Calls the manager's sleep handler directly to run the overnight visitor logic. If it
            // throws, the loop ends and the later arrival and departure checks fail.
            try { Mgr.OnSleepStart(); } catch (Exception e) { F("OnSleepStart: " + e.Message); break; }
            yield return Util.Wait(2f);
            string s = Builders.Status();
            log.AppendLine($"{night}\t{s}");
            // The whole table is rewritten each night, so the file holds every night so far even
            // if a later night stalls.
            File.WriteAllText(Path.Combine(BreakwaterMod.Dir, "builders.tsv"), log.ToString());
            // Read after the two-second wait so the phase reflects the sleep that just ran.
            var data = Mgr._currentData;
            if (!queued && NativeState.Get("Breakwater_Builders_Queued"))
            { queued = true; P($"night {night}: builders took the next free visitor slot ({Builders.LastEligibility})"); }
            if (!announced && data.GroupId == "breakwater_builders" &&
                data.Phase == Il2CppScheduleOne.SpecialCustomers.SpecialCustomerPhase.Waiting_For_Accept)
            {
                announced = true; P($"night {night}: builders announced via native visitor pipeline ({s})");
                yield return Util.ScreenShot("builders_announced");
            }
            if (!arrived && data.GroupId == "breakwater_builders" &&
                data.Phase == Il2CppScheduleOne.SpecialCustomers.SpecialCustomerPhase.Arrived)
            {
                arrived = true;
                yield return Util.Wait(2f);
                s = Builders.Status();
                P($"night {night}: builders arrived ({s})");
                var leader = Mgr._leaderInstance;
                // Polls up to 40 × 0.5 s = 20 s for a leader instance carrying the expected name,
                // re-reading the instance each time because it may be replaced.
                for (int i = 0; i < 40 && (leader == null || Builders.SafeName(leader) != "Bob"); i++)
                { yield return Util.Wait(0.5f); leader = Mgr._leaderInstance; }
                string crew = Mgr._customerInstances != null
                    ? string.Join(", ", Mgr._customerInstances.ToArray().Where(c => c != null).Select(c => Builders.SafeName(c)))
                    : "";
                // A missing leader name is only a warning; the rename does not decide whether the
                // visit works.
                if (leader != null && Builders.SafeName(leader) == "Bob") P($"leader is Bob; crew: {crew} ({Mgr._customerInstances.Count} customers)");
                else W("leader name not applied: " + (leader != null ? Builders.SafeName(leader) : "none") + "; crew: " + crew);
                Util.R("camp status: " + Builders.Status());
                // The repair must not land while they are still working.
                if (Gate.S.bridgeRepaired) F("bridge opened while builders still present");
                else P("bridge still closed while builders are in town");
                // The camera target falls back from the camp object to the origin, and the
                // leader's position overrides both when a leader exists.
                var camp = Mgr._currentCamp != null ? Mgr._currentCamp.transform.position : Vector3.zero;
                if (leader != null) camp = leader.transform.position;
                try
                {
                    // Places the player 4 m off on x and z and 0.5 m up, facing back toward the
                    // camp. Exceptions are ignored because this only frames a screenshot.
                    PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance.Teleport(
                        camp + new Vector3(4, 0.5f, 4), Quaternion.LookRotation(-new Vector3(4, 0, 4)), true);
                }
                catch { }
                yield return Util.Wait(3f);
                try
                {
                    // Look down across the camp so tents/people fill the frame.
                    PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance.LookAt(
                        camp + Vector3.up * 1.4f, 0.01f);
                }
                catch { }
                yield return Util.Wait(1f);
                yield return Util.ScreenShot("builders_camp_bob");
            }
            // Departure comes from the native variable, not the manager phase, and ends the night
            // loop.
            departed = NativeState.Get("Breakwater_Builders_Departed");
        }
        // Skipping the announcement only warns, since arrival alone still proves the visit.
        if (!announced) W("no separate announcement night observed (group may have gone straight to arrival)");
        if (!arrived) F("builders never arrived within 30 nights");
        if (departed) P($"builders departed overnight after {night - 1} night(s); bridge repaired={Gate.S.bridgeRepaired}");
        else F("builders never departed");
        // Every later check needs the repaired bridge, so the run ends if it is missing.
        if (!Gate.S.bridgeRepaired) { F("bridge not repaired after departure"); yield break; }

        // Post-repair: discovery stays gated on a real crossing; bridge, nav and walking.
        if (!Gate.S.discovered) P("repair did not reveal the island (discovery still requires a crossing)");
        else F("repair set discovery");
        // The group id must be absent from the manager's group list for the visit to count as
        // one-time.
        bool inRotation = false;
        foreach (var g in Mgr._specialCustomerGroups.ToArray())
            if (g != null && g.GroupId == "breakwater_builders") inRotation = true;
        if (!inRotation) P("builders removed from the visitor rotation (one-time visit)");
        else F("builders still in visitor rotation");

        // Walk side: let the bridge spans spawn/align, recheck nav.
        try
        {
            // Moves the player near the bridge; the loop below waits up to 200 × 0.1 s = 20 s for
            // the span to appear.
            PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance.Teleport(
                new Vector3(-20f, -3f, 119f), Quaternion.identity, true);
        }
        catch { }
        for (int i = 0; i < 200 && Bridge.Span == null; i++) yield return Util.Wait(0.1f);
        // Applies the repaired state whether or not the span turned up, so the following check
        // judges the result.
        Bridge.Apply(repaired: true);
        Util.R(Bridge.Report);
        if (Bridge.Span != null && Bridge.Span.activeSelf) P("repair span present after builders left");
        else F("repair span missing");
        yield return Util.Wait(1f);
        // These paths were checked as incomplete before the repair and must now be complete,
        // including the return direction.
        PathCheck("street->island square after repair", Street, Square, true);
        PathCheck("downtown mainland->island square after repair", new Vector3(40f, 1f, 25f), Square, true);
        PathCheck("island square->mainland street (return)", Square, Street, true);

        // Native NPC walk with the repaired bridge.
        yield return NpcWalk();

        // Saves natively, waits six seconds, then searches Variables.json as plain text for both
        // variable names.
        try { Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance.Save(); }
        catch (Exception e) { F("save: " + e.Message); }
        yield return Util.Wait(6f);
        try
        {
            var folder = Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.LoadedGameFolderPath;
            var vars = File.ReadAllText(Path.Combine(folder, "Variables.json"));
            if (vars.Contains("Breakwater_Builders_Departed") && vars.Contains("Breakwater_Bridge_Repaired")) P("builders/bridge variables written by native save");
            else F("variables missing in save");
        }
        catch (Exception e) { F("variables check: " + e.Message); }

        Util.R($"SUMMARY pass={pass} fail={fail} warn={warn}");
    }

    private static readonly Vector3 Street = new(-3f, 0.5f, -42f);
    /// <summary>
    /// Converted with Util.FromBlender, unlike the other two points, which are given directly in
    /// world coordinates.
    /// </summary>
    private static readonly Vector3 Square = Util.FromBlender(new Vector3(30f, 433.6f, -3.6f));
    private static readonly Vector3 OverpassMid = new(-18.5f, 10.6f, 60f);

    /// Route-only regression: load the disposable save, enter the repaired route layout and
    /// verify the reachability network converges again, the player can walk the ramp and
    /// native NPCs reach the island.
    public static IEnumerator RunRoute()
    {
        // Resets only the counters; the night log belongs to Run and is left untouched here.
        pass = fail = warn = 0;
        yield return Island.Load();
        for (int i = 0; i < 100 && !NativeState.Ready; i++) yield return Util.Wait(0.2f);
        yield return Util.Wait(3f);
        // Forces the repaired state if needed, so this check also works on a world that never had
        // the visit.
        if (!Gate.S.bridgeRepaired) { Util.R("stand-in: world not repaired; setting repaired"); Gate.SetRepaired(true); }
        Util.R(Approach.Report);
        Util.R($"player at {Util.V(Player.Local.transform.position)}, bridge links {Bridge.LinkCount()}");
        // The 25-second pause lets link refreshes happen; their count is printed before and after
        // the walks for comparison.
        yield return Util.Wait(25f);
        Util.R($"link refreshes so far: {Island.LinkRefreshes} ({Island.LinkReport})");
        PathCheck("street->overpass deck", Street, OverpassMid, true);
        PathCheck("street->island square", Street, Square, true);
        PathCheck("downtown mainland->island square", new Vector3(40, 1, 25), Square, true);
        PathCheck("island square->mainland street", Square, Street, true);
        // Adds an island-to-mainland route that Run does not check.
        PathCheck("island docks->downtown", Util.FromBlender(new Vector3(68f, 339.7f, -4.3f)), new Vector3(40, 1, 25), true);
        yield return PlayerRampWalk();
        yield return NpcWalk();
        Util.R($"link refreshes total: {Island.LinkRefreshes} ({Island.LinkReport})");
        Util.R($"SUMMARY pass={pass} fail={fail} warn={warn}");
    }

    private static IEnumerator PlayerRampWalk()
    {
        // Includes inactive children when looking for the controller.
        var cc = Player.Local.GetComponentInChildren<CharacterController>(true);
        if (cc == null) { F("no CharacterController"); yield break; }
        Util.R($"overpass: {OverpassSurface.SlabsLowered} deck slabs aligned, ramp segments {OverpassSurface.RampSegments.Count}, native blockers hidden {Bridge.BlockersHidden}");
        // Start on the mainland road at the foot of the overpass and walk onto the ramp.
        try { PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance.Teleport(
            new Vector3(-3, 0.3f, -37), Quaternion.LookRotation(Vector3.back), true); } catch { }
        yield return Util.Wait(2f);
        // Waypoints are walked in order, with z running from -44 to -80.
        var targets = new[] { new Vector3(-3, 0, -44), new Vector3(-3, 0, -52), new Vector3(-4, 0, -66), new Vector3(-4, 0, -80) };
        // Highest height reached, reported on both success and failure.
        float maxY = cc.transform.position.y;
        string stuck = null;
        foreach (var target in targets)
        {
            float t = 0f;
            // best is the smallest horizontal distance so far. Only an improvement of more than
            // 0.2 m counts as progress and moves lastProg to the current time.
            float best = 1e9f;
            float lastProg = 0f;
            while (true)
            {
                var pos = cc.transform.position;
                // Flattened so that climbing the ramp does not count as distance; a waypoint is
                // reached within 0.6 m horizontally.
                var to = target - pos; to.y = 0;
                if (to.magnitude < 0.6f) break;
                // Simulate walking input: the game's move loop runs the same CharacterController.
                cc.Move(to.normalized * 3.2f * Time.deltaTime + Vector3.down * 0.05f);
                maxY = Mathf.Max(maxY, cc.transform.position.y);
                if (to.magnitude < best - 0.2f) { best = to.magnitude; lastProg = t; }
                t += Time.deltaTime;
                // Two and a half seconds without progress counts as stuck and triggers the
                // diagnostics.
                if (t - lastProg > 2.5f)
                {
                    // Capsule from 0.3 m to 1.6 m above the controller with a 0.6 m radius, on
                    // every layer except 4, 6 and 11, and ignoring triggers.
                    var touching = Physics.OverlapCapsule(cc.transform.position + Vector3.up * 0.3f,
                        cc.transform.position + Vector3.up * 1.6f, 0.6f, ~((1 << 4) | (1 << 6) | (1 << 11)), QueryTriggerInteraction.Ignore); // non-trigger overlaps
                    // Casts 3 m down from 1 m above the controller, with the same layer mask, to
                    // name the collider underfoot and its height.
                    string under = Physics.Raycast(cc.transform.position + Vector3.up, Vector3.down, out var hit, 3f, ~((1 << 4) | (1 << 6) | (1 << 11)), QueryTriggerInteraction.Ignore)
                        ? $"{Util.Path(hit.collider.transform)}@{hit.point.y:F2}" : "nothing";
                    stuck = $"stuck at {Util.V(cc.transform.position)} heading to z {target.z}; standing on {under}; touching {string.Join(", ", touching.Select(h => Util.Path(h.transform) + "(" + h.GetIl2CppType().Name + ")"))}";
                    break;
                }
                yield return null;
            }
            // Once stuck, the remaining waypoints are skipped.
            if (stuck != null) break;
            // Takes the screenshot only after the -52 waypoint.
            if (Mathf.Abs(target.z + 52f) < 0.1f) yield return Util.ScreenShot("player_ramp_foot");
        }
        // Do not hard-teleport the player up the ramp: test the ramp surface with CharacterController.
        var end = cc.transform.position;
        // Passes only if no stall happened and the controller ended more than 9 m up.
        if (stuck == null && end.y > 9f)
            P($"player walked from the road up the overpass ramp to {Util.V(end)} (no ledge; max y {maxY:F1})");
        else F("player ramp walk failed: " + (stuck ?? $"ended at {Util.V(end)}"));
    }

    /// <summary>
    /// Records a pass when the path's completeness matches expectComplete; with false, an
    /// incomplete path is the expected result.
    /// </summary>
    private static void PathCheck(string what, Vector3 from, Vector3 to, bool expectComplete)
    {
        var path = new NavMeshPath();
        // Uses agent type 0 and every area, so area costs and masks do not block a route.
        var filter = new NavMeshQueryFilter { agentTypeID = 0, areaMask = NavMesh.AllAreas };
        // Each endpoint must snap to the navmesh within 4 m. If either fails, that is a fail when
        // a complete path was expected and a pass otherwise.
        bool a = NavMesh.SamplePosition(from, out var fromHit, 4f, filter);
        bool b = NavMesh.SamplePosition(to, out var toHit, 4f, filter);
        if (!a || !b) { (expectComplete ? (Action<string>)F : P)($"{what}: endpoints not on navmesh (from={a} to={b})"); return; }
        NavMesh.CalculatePath(fromHit.position, toHit.position, filter, path);
        float len = 0;
        var corners = path.corners;
        // Length is the sum of distances between corners. For example, corners (0,0,0), (3,0,4)
        // and (3,0,10) give 5 + 6 = 11 m.
        for (int i = 1; i < corners.Length; i++) len += Vector3.Distance(corners[i - 1], corners[i]);
        bool complete = path.status == NavMeshPathStatus.PathComplete;
        // An incomplete path also reports its last corner, or the origin if there are no corners.
        var summary = $"{what}: {path.status}, {len:F0} m, {corners.Length} corners" +
                      (complete ? "" : ", ends at " + Util.V(corners.Length > 0 ? corners[corners.Length - 1] : Vector3.zero));
        if (complete == expectComplete) P(summary);
        else F(summary);
    }

    /// Native NPC walk: the game's own pathing must walk the NPC nearest the street over the
    /// repaired bridge to the island square while the player follows behind it.
    private static IEnumerator NpcWalk()
    {
        // The log calls 1200 noon. A failure is only logged and the walk still runs.
        try { NetworkSingleton<TimeManager>.Instance.SetTime(1200); Util.R("clock set to 12:00 for the walk (was night after the builders' visit)"); }
        catch (Exception e) { Util.R("SetTime failed: " + e.Message); }
        yield return Util.Wait(1f);
        Util.R($"native road blockers hidden: {Bridge.BlockersHidden}");
        // Pick the native conscious NPC nearest the street.
        Il2CppScheduleOne.NPCs.NPC npc = null;
        float best = 1e9f;
        // Picks the conscious, active NPC with a Movement component nearest the street; if none
        // qualifies, the test fails and ends.
        foreach (var n in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.NPCs.NPC>())
        {
            if (n == null || n.Movement == null || !n.IsConscious || !n.gameObject.activeInHierarchy) continue;
            float d = Vector3.Distance(n.transform.position, Street);
            if (d < best) { best = d; npc = n; }
        }
        if (npc == null) { F("no native NPC available for walk test"); yield break; }
        var mv = npc.Movement;
        bool canReach = false;
        // An exception is logged and leaves canReach false, which counts as a failure.
        try { canReach = mv.CanGetTo(Square, 3f); } catch (Exception e) { Util.R("CanGetTo threw: " + e.Message); }
        Util.R($"NPC walk test: {npc.FullName} (was {best:F0} m away); native CanGetTo(island square)={canReach}");
        if (canReach) P("native NPC pathing reports " + npc.FullName + " can reach the island square");
        else F("native CanGetTo(island square) false");

        // Disable the NPC's behaviour for the walk so it does not override the destination,
        // put it on the street, then let native movement walk it; the trail is written each step.
        bool behaviourWasEnabled = npc.Behaviour != null && npc.Behaviour.enabled;
        // The earlier enabled state is kept and restored after the walk.
        if (npc.Behaviour != null) npc.Behaviour.enabled = false;
        try
        {
            // Places the NPC on the street so every walk starts from the same point, wherever the
            // chosen NPC was.
            mv.Warp(Street);
        }
        catch { }
        yield return Util.Wait(1f);
        // Uses real time since startup, so the 420-second limit is wall-clock time rather than
        // game time.
        float t0 = Time.realtimeSinceStartup;
        float maxZ = npc.transform.position.z;
        float lastIssue = -10f;
        bool reachedIsland = false, reachedSquare = false;
        bool shotRamp = false, shotBridge = false, shotIsland = false;
        var trail = new StringBuilder("t\tx\ty\tz\n");
        var pm = PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance;
        while (Time.realtimeSinceStartup - t0 < 420f)
        {
            // Reissues the destination every six seconds. lastIssue starts at -10, so the first
            // pass issues it at once.
            if (Time.realtimeSinceStartup - lastIssue > 6f)
            {
                try { mv.SetDestination(Square); } catch { }
                lastIssue = Time.realtimeSinceStartup;
            }
            var p = npc.transform.position;
            maxZ = Mathf.Max(maxZ, p.z);
            trail.AppendLine($"{Time.realtimeSinceStartup - t0:F0}\t{p.x:F1}\t{p.y:F2}\t{p.z:F1}");
            // Rewrites the whole trail after each sample, so a stalled walk still leaves its full
            // path on disk.
            File.WriteAllText(Path.Combine(BreakwaterMod.Dir, "npc-trail.tsv"), trail.ToString());
            // The island is the island region, past the bridge. The square counts as reached
            // within 6 m, and that ends the walk.
            if (IslandRegion.OnIsland(p)) reachedIsland = true;
            // Reaching within 6 m of the square ends the walk before the follow camera moves.
            if (Vector3.Distance(p, Square) < 6f) { reachedSquare = true; break; }
            // Follow six metres behind the NPC, looking the way it walks.
            try { pm.Teleport(p - npc.transform.forward * 6f + Vector3.up * 0.3f, Quaternion.LookRotation(npc.transform.forward), true); }
            catch { }
            // Samples every 1.5 s, so the screenshot bands below are checked against the position
            // taken before this wait.
            yield return Util.Wait(1.5f);
            // Each screenshot fires once, at the first sample inside its position band.
            if (!shotRamp && p.y > 4 && p.z < -40) { shotRamp = true; yield return Util.ScreenShot("npc_walk_ramp"); }
            if (!shotBridge && p.z > 175 && p.z < 300) { shotBridge = true; yield return Util.ScreenShot("npc_walk_bridge"); }
            if (!shotIsland && p.z > 380) { shotIsland = true; yield return Util.ScreenShot("npc_walk_island"); }
        }
        var end = npc.transform.position;
        Util.R($"NPC walk: {Time.realtimeSinceStartup - t0:F0} s, end {Util.V(end)}, max z {maxZ:F0}, links traversed {LinkTraverser.Completed}");
        // Reaching the square passes, reaching only the island region warns, and anything else
        // fails.
        if (reachedSquare) P("native NPC " + npc.FullName + " walked from the mainland street up the overpass, over the repaired bridge and to the island square");
        else if (reachedIsland) W("native NPC reached the island but not the square within 420 s (end " + Util.V(end) + ")");
        else F($"native NPC did not reach the island (max z {maxZ:F0}, end {Util.V(end)})");
        yield return Util.ScreenShot("npc_walk_end");
        // Restores the behaviour state recorded before the walk.
        if (npc.Behaviour != null) npc.Behaviour.enabled = behaviourWasEnabled;
    }
}
