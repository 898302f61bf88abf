/*
 * Two coroutines check the island's people and its police in the running game, and each result
 * goes to Util.R as a line starting with PASS, FAIL or INFO. Each Run starts Island.Load only when
 * there is no island root. It then waits up to 400 seconds of real time for loading and NPC
 * readiness before testing anything. PeopleTest moves the player and the game clock between its
 * steps, so each step sets both before it measures. PoliceTest changes Gate.DevBypass and
 * IslandPolice.ClockOverride and puts both back at its end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using IL2 = Il2CppScheduleOne;

namespace Breakwater;

public static class PeopleTest
{
    /// <summary>
    /// Callers pass the time as hours and minutes in one integer, such as 1030 for 10:30. A failure
    /// is logged rather than thrown, so the coroutine keeps going.
    /// </summary>
    public static void Clock(int hhmm)
    {
        try { IL2.DevUtilities.NetworkSingleton<IL2.GameTime.TimeManager>.Instance.SetTime(hhmm); }
        catch (System.Exception e) { Util.R("set time: " + e.Message); }
    }
    /// <summary>
    /// The facing direction drops the height difference before normalizing, so the view turns only
    /// around the vertical axis and never tilts. Any failure to teleport is swallowed.
    /// </summary>
    static void Go(Vector3 eye, Vector3 at)
    {
        try
        {
            var m = IL2.DevUtilities.PlayerSingleton<IL2.PlayerScripts.PlayerMovement>.Instance;
            m.Teleport(eye, Quaternion.LookRotation(new Vector3(at.x - eye.x, 0, at.z - eye.z).normalized), true);
        }
        catch { }
    }

    public static IEnumerator Run()
    {
        float t0 = Time.realtimeSinceStartup;
        if (Island.Root == null) yield return Island.Load();
        while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready) && Time.realtimeSinceStartup - t0 < 400f) yield return Util.Wait(1f);
        yield return Util.Wait(3f);
        Util.R(IslandNpcs.Report);
        Util.R(IslandNpcs.SpawnReport);
        Util.R(IslandNpcs.PlaceReport);

        // Officers are spawned but are not in All, so the network target is All plus the officers:
        // 40 people and 4 officers need 44 spawned.
        int all = IslandNpcs.All.Count, made = IslandNpcs.Made, spawned = IslandNpcs.Spawned;
        int registered = 0;
        foreach (var r in IslandNpcs.All)
        {
            // A lookup that throws is counted as not registered.
            try { if (IL2.NPCs.NPCManager.GetNPC(r.id) != null) registered++; }
            catch { }
        }
        Util.R((made == all && registered == all && spawned == all + IslandNpcs.Officers.Count ? "PASS" : "FAIL") + $" the game's own NPCs: {made} of {all} people made, {registered} registered with the game by id, {spawned} of {all + IslandNpcs.Officers.Count} on the network (with {IslandNpcs.Officers.Count} officers)");

        var ds = new StringBuilder(); int dcount = 0;
        foreach (var r in IslandNpcs.All)
        {
            if (r.role != "dealer") continue;
            dcount++;
            try
            {
                // TryCast gives null when the NPC is not a Dealer, and each field below then falls
                // back to none, false or a fee of -1.
                var dl = r.npc.TryCast<IL2.Economy.Dealer>();
                ds.Append($" [{r.Name}: dealer {dl != null}, home '{(dl != null && dl.Home != null ? dl.Home.BuildingName : "none")}', recruited {dl != null && dl.IsRecruited}, fee {(dl != null ? dl.DealerData.SigningFee : -1f):F0}, at home {r.npc.isInBuilding}]");
            }
            catch (System.Exception e) { ds.Append($" [{r.Name}: {e.Message.Split(':')[0]}]"); }
        }
        // At least one dealer is required, so an island with no dealers fails instead of passing 0
        // of 0.
        Util.R((IslandNpcs.Dealers == dcount && dcount > 0 ? "PASS" : "FAIL") + $" the island's dealers are the game's dealers: {IslandNpcs.Dealers} of {dcount};" + ds);

        int gn, gc;
        string g = Graffiti.NetCheck(out gn, out gc);
        Util.R((gn > 0 && gc == gn ? "PASS" : "FAIL") + " " + g);

        IslandNpcs.Rec c = null;
        foreach (var r in IslandNpcs.All)
        {
            // Only the first customer that has an NPC is inspected.
            if (r.npc != null && r.role == "customer") { c = r; break; }
        }
        if (c != null)
        {
            var n = c.npc;
            var cs = new StringBuilder();
            try
            {
                // The description is built apart from the verdict, so a throw while describing
                // still lets the verdict be computed.
                cs.Append($"id {n.ID}, name {n.FullName}, awareness {n.Awareness != null}, behaviour {n.Behaviour != null}, responses {n.Responses != null}, dialogue {n.DialogueHandler != null}, health {n.Health != null}, inventory {n.Inventory != null}, voice {n.VoiceOverEmitter != null}, customer {n.GetComponent<IL2.Economy.Customer>() != null}, messages {n.MSGConversation != null}, relation {n.RelationData != null}");
            }
            catch (System.Exception e) { cs.Append(e.Message); }
            bool ok = false;
            try
            {
                // Six parts are required. Inventory, voice, messages and relation appear in the
                // report but do not decide the result.
                ok = n.Awareness != null && n.Behaviour != null && n.Responses != null && n.DialogueHandler != null
                    && n.Health != null && n.GetComponent<IL2.Economy.Customer>() != null;
            }
            catch { }
            Util.R((ok ? "PASS" : "FAIL") + $" a resident is a whole native NPC: {cs}");
        }

        int total = 0, reach = 0, free = 0;
        var miss = new StringBuilder();
        var bad = new Dictionary<string, int>();
        var path = new NavMeshPath();
        var links = new List<Vector3>();
        // Five fixed points along the island are snapped to the navmesh within 6 m. A point with
        // no navmesh nearby is dropped, so links can hold fewer than five.
        foreach (var p in new[] {
                new Vector3(128, -3.5f, 408), new Vector3(58, -3.5f, 412), new Vector3(-20, -3.5f, 400),
                new Vector3(-75, -3.5f, 410), new Vector3(-90, -3.5f, 440) })
            if (NavMesh.SamplePosition(p, out var hit, 6f, NavMesh.AllAreas)) links.Add(hit.position);
        var lk = new StringBuilder();
        // Each neighbouring pair adds "=" for a complete path or "X" otherwise, so five points
        // give four marks, such as "==X=".
        for (int i = 0; i + 1 < links.Count; i++)
        {
            bool linked = NavMesh.CalculatePath(links[i], links[i + 1], NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete;
            lk.Append(linked ? "=" : "X");
        }
        // These values are built as minutes after midnight, so 03:30 becomes 210 and 21:30 becomes
        // 1290.
        foreach (int hhmm in new[] { 3 * 60 + 30, 10 * 60 + 30, 13 * 60 + 30, 17 * 60 + 30, 21 * 60 + 30 })
            foreach (var (r, spot) in IslandNpcs.Targets(hhmm))
            {
                // Only spots on the island side of the bridge are counted.
                if (BridgeWalkers.SideOf(spot) != BridgeWalkers.Side.Island) continue;
                total++;
                bool fine = false;
                // A spot counts as reachable if it lies within 1.5 m of the navmesh and any link
                // point has a complete path to it.
                if (NavMesh.SamplePosition(spot, out var hit, 1.5f, NavMesh.AllAreas))
                    foreach (var l in links)
                        if (NavMesh.CalculatePath(l, hit.position, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete) { fine = true; break; }
                // Spots inside a gas mart, or within about 0.55 m (the square root of 0.3) of an
                // Enclosed point, also count. They are tallied in free as well.
                if (!fine && GasMarts.Inside(spot)) { fine = true; free++; }
                if (!fine)
                    foreach (var cp in IslandNpcs.Enclosed) if ((cp - spot).sqrMagnitude < 0.3f) { fine = true; free++; break; }
                if (fine) reach++;
                else { string w = Util.V(spot); bad[w] = bad.TryGetValue(w, out int k) ? k + 1 : 1; }
            }
        // Misses are grouped by their Util.V text, so a spot missed at several times shows once
        // with its count.
        foreach (var e in bad) miss.Append($" [{e.Value}x {e.Key}]");
        Util.R((reach == total ? "PASS" : "FAIL") + $" places of the day reachable on foot: {reach} of {total} ({free} of them behind a closed counter or desk; island east-to-west links {lk}){miss}");
        Util.R(Island.LastLoadSummary);
        Util.R(LoadHold.Report);

        // Each pair is a camera position and the point it looks at.
        var eyes = new[] {
            (new Vector3(118f, -2.3f, 412f), new Vector3(131f, -2.3f, 405f)),
            (new Vector3(100f, -2.3f, 418f), new Vector3(140f, -2.3f, 423f)),
            (new Vector3(-10f, -2.3f, 398f), new Vector3(20f,  -2.3f, 402f)) };
        Go(eyes[0].Item1, eyes[0].Item2);
        Clock(1030);
        yield return Util.Wait(1f);
        // EnforceAll runs one second after the clock change, and the 8-second wait gives people
        // time to move.
        IslandNpcs.EnforceAll();
        yield return Util.Wait(8f);
        // resOut counts every resident and is reused as the denominator for the 03:00 check.
        int resOut = IslandNpcs.Count("resident", r => true), out1030 = IslandNpcs.Count("resident", r => !IslandNpcs.Indoors(r));
        // Integer division sets the bar: 20 residents need at least 6 outdoors.
        Util.R((out1030 >= resOut / 3 ? "PASS" : "FAIL") + $" residents out at 10:30: {out1030} of {resOut};" + IslandNpcs.Detail());
        for (int i = 0; i < eyes.Length; i++)
        {
            Go(eyes[i].Item1, eyes[i].Item2);
            yield return Util.Wait(4f);
            yield return Util.ScreenShot("people-morning-" + i);
        }
        // Whole looks and clothes share one dictionary. Clothes keys carry an "o:" prefix to sit
        // beside the whole-look keys.
        var seenLook = new Dictionary<string, string>();
        var twins = new StringBuilder(); int looks = 0;
        foreach (var r in IslandNpcs.All)
        {
            if (!r.hasLook) continue;
            looks++;
            string whole = r.naked.GetRawText() + "|" + r.outfit.GetRawText() + "|" + string.Join(",", r.extra);
            string clothes = r.outfit.GetRawText() + "|" + string.Join(",", r.extra);
            // The first person with a given look is remembered, and each later match adds a pair
            // naming both people.
            if (seenLook.TryGetValue(whole, out var other)) twins.Append($" [{other} = {r.Name}]");
            else seenLook[whole] = r.Name;
            if (seenLook.TryGetValue("o:" + clothes, out var same)) twins.Append($" [same clothes: {same}, {r.Name}]");
            else seenLook["o:" + clothes] = r.Name;
        }
        Util.R((twins.Length == 0 ? "PASS" : "FAIL") + $" no two of the {looks} island people look alike or wear the same clothes:" + (twins.Length == 0 ? " none" : twins.ToString()));
        string surfaces = IslandNpcs.SurfaceCheck(out int problems, out int people);
        Util.R((problems == 0 && people > 0 ? "PASS" : "FAIL") + " character surfaces: " + surfaces);
        // Vector3.zero doubles as "nobody found", which skips the close-up.
        Vector3 best = Vector3.zero; float bestd = float.MaxValue;
        var me = IL2.PlayerScripts.Player.Local.transform.position;
        foreach (var r in IslandNpcs.All)
        {
            if (r.npc == null || r.role == "office") continue;
            bool safe = true;
            // If isInBuilding throws, safe stays true and the person is skipped.
            try { safe = r.npc.isInBuilding; } catch { }
            if (safe) continue;
            var p = r.go.transform.position;
            float dd = (p - me).sqrMagnitude;
            if (dd < bestd) { bestd = dd; best = p; }
        }
        if (best != Vector3.zero)
        {
            // The camera goes at an offset of (2, 0.05, 1.4) from the chosen person and looks at
            // them.
            Go(best + new Vector3(2.0f, 0.05f, 1.4f), best);
            yield return Util.Wait(3f);
            yield return Util.ScreenShot("people-closeup");
        }
        Go(eyes[0].Item1, eyes[0].Item2);
        // Quiet is set and the part timers are reset before sampling, so the report covers only
        // this window.
        AutoTest.Quiet = true;
        yield return Util.Wait(3f);
        BreakwaterMod.ResetParts();
        var ft = new List<float>();
        float f0 = Time.realtimeSinceStartup;
        // One frame time in milliseconds is taken per frame for 12 seconds of real time.
        while (Time.realtimeSinceStartup - f0 < 12f) { ft.Add(Time.unscaledDeltaTime * 1000f); yield return null; }
        ft.Sort();
        // After sorting, 720 samples give the median at index 360 and the 99th percentile at index
        // 712. The check passes when that value is under 33 ms.
        float med = ft[ft.Count / 2], p99 = ft[(int)(ft.Count * 0.99f)];
        Util.R((p99 < 33f ? "PASS" : "FAIL") + $" frame times on the Strip with {IL2.NPCs.NPCManager.NPCRegistry.Count} NPCs in the game: median {med:F1} ms ({1000f / med:F0} fps), 99th percentile {p99:F1} ms, worst {ft[ft.Count - 1]:F1} ms");
        AutoTest.Quiet = false;
        Util.R("the mod's own frame work on the Strip:" + BreakwaterMod.PartsReport() + " | island parts: " + Island.PerfReport());

        Clock(1625);
        yield return Util.Wait(1f);
        IslandNpcs.EnforceAll();
        yield return Util.Wait(6f);
        // Enforcing at 16:25 and then setting 16:32 lets the post-16:30 schedule start while the
        // residents are watched.
        Clock(1632);
        int maxWalk = 0;
        float w0 = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup - w0 < 30f)
        {
            // Moving residents are counted every half second for 30 seconds, and only the highest
            // count is kept.
            maxWalk = Mathf.Max(maxWalk, IslandNpcs.Count("resident", IslandNpcs.Moving));
            yield return Util.Wait(0.5f);
        }
        yield return Util.ScreenShot("people-afternoon");
        Util.R((maxWalk > 0 ? "PASS" : "FAIL") + $" residents walking after 16:30: up to {maxWalk} at once");
        // No door opened yet is reported as INFO, not FAIL.
        Util.R((Doors.NpcOpened > 0 ? "PASS" : "INFO") + $" doors opened for people walking up to them so far: {Doors.NpcOpened}; people put right by the safety net: {IslandNpcs.Unstuck}");

        IslandNpcs.Rec cust = null;
        foreach (var r in IslandNpcs.All)
        {
            if (r.npc == null || r.role != "customer") continue;
            bool safe = true;
            try { safe = r.npc.isInBuilding; } catch { }
            // The first customer not in a building is chosen, so the reaction can be seen
            // outdoors.
            if (!safe) { cust = r; break; }
        }
        if (cust != null)
        {
            string before = "?", after = "?";
            float hp0 = -1f, hp1 = -1f;
            // If reading throws, the "?" names and -1 health stay. With both health values at -1,
            // hp1 < hp0 fails.
            try { before = cust.npc.Behaviour.activeBehaviour != null ? cust.npc.Behaviour.activeBehaviour.Name : "none"; hp0 = cust.npc.Health.Health; } catch { }
            Go(cust.go.transform.position + new Vector3(1.6f, 0.05f, 1.2f), cust.go.transform.position);
            yield return Util.Wait(1.5f);
            try
            {
                // The player stands next to the customer first. The damage and the panic are then
                // applied, and 3 seconds pass before reading the result.
                cust.npc.Health.TakeDamage(25f, true);
                cust.npc.SetPanicked_Server();
            }
            catch (System.Exception e) { Util.R("hit: " + e.Message); }
            yield return Util.Wait(3f);
            bool panic = false;
            try { after = cust.npc.Behaviour.activeBehaviour != null ? cust.npc.Behaviour.activeBehaviour.Name : "none"; hp1 = cust.npc.Health.Health; panic = cust.npc.IsPanicked; } catch { }
            yield return Util.ScreenShot("people-reaction");
            // Passing needs the health to drop and either a change of behaviour or the panicked
            // flag.
            Util.R((hp1 < hp0 && (after != before || panic) ? "PASS" : "FAIL") + $" a resident reacts like the game's people when hurt: {cust.Name} health {hp0:F0} -> {hp1:F0}, behaviour '{before}' -> '{after}', panicked {panic}");
            // The customer is revived and calmed so later steps see them in their normal state.
            try { cust.npc.Health.Revive(); cust.npc.RemovePanicked(); } catch { }
        }

        string down = IslandNpcs.Curfew(true);
        yield return Util.Wait(1.5f);
        string up = IslandNpcs.Curfew(false);
        yield return Util.Wait(1f);
        // A "[" anywhere in either curfew report is treated as a problem.
        Util.R((!down.Contains("[") && !up.Contains("[") ? "PASS" : "FAIL") + $" curfew on and off again: on {down}; off {up}");
        Clock(300);
        yield return Util.Wait(1f);
        IslandNpcs.EnforceAll();
        yield return Util.Wait(10f);
        int indoors = IslandNpcs.Count("resident", IslandNpcs.Indoors);
        // At least half of resOut must be indoors, so 20 residents need 10.
        Util.R((indoors >= resOut / 2 ? "PASS" : "FAIL") + $" residents indoors at 03:00: {indoors} of {resOut}");
        // The clock is left at 20:00 for the rest of the run.
        Clock(2000);
        yield return Util.Wait(1f);
        IslandNpcs.EnforceAll();
        yield return Util.Wait(3f);

        try { IL2.DevUtilities.Singleton<IL2.Persistence.SaveManager>.Instance.Save(); }
        catch (System.Exception e) { Util.R("save: " + e.Message); }
        // The 6-second wait gives the save time to write NPCs.json before it is read.
        yield return Util.Wait(6f);
        try
        {
            string npath = System.IO.Path.Combine(IL2.DevUtilities.Singleton<IL2.Persistence.LoadManager>.Instance.LoadedGameFolderPath, "NPCs.json");
            string text = System.IO.File.Exists(npath) ? System.IO.File.ReadAllText(npath) : "";
            int hit = 0;
            // The pattern is each id followed by a backslash and a quote, as the id appears inside
            // a JSON string escaped within the file. A missing file gives empty text and zero
            // hits.
            foreach (var r in IslandNpcs.All) if (text.Contains(r.id + "\\\"")) hit++;
            Util.R((hit == all ? "PASS" : "FAIL") + $" the game's save has them: {hit} of {all} in NPCs.json");
        }
        catch (System.Exception e) { Util.R("FAIL save check: " + e.Message); }
    }
}


/// <summary>
/// The island police: the station and its own officers, the patrols by shift (noon and 03:00 on
/// the overridden clock), and a pursuit on the island answered from the island station.
/// </summary>
public static class PoliceTest
{
    static string Where(Vector3 p) => Util.V(p);

    /// <summary>
    /// Unlike PeopleTest.Go, the player is placed with no particular facing.
    /// </summary>
    static void Go(Vector3 feet)
    {
        try { IL2.DevUtilities.PlayerSingleton<IL2.PlayerScripts.PlayerMovement>.Instance.Teleport(feet, Quaternion.identity, true); }
        catch { }
    }

    /// <summary>
    /// Gives "none" when no behaviour is active and "?" when reading throws. Callers compare the
    /// result with names such as "Foot Patrol".
    /// </summary>
    static string Doing(IL2.Police.PoliceOfficer o)
    {
        try { return o.Behaviour.activeBehaviour != null ? o.Behaviour.activeBehaviour.Name : "none"; }
        catch { return "?"; }
    }

    /// <summary>The routes in PatrolReport with their head counts.</summary>
    static Dictionary<string, int> OnPatrol()
    {
        var d = new Dictionary<string, int>();
        // An entry such as "[Breakwater Cliff Road: 3 on patrol]" becomes Cliff Road mapped to 3.
        // A repeated route name keeps its last count.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(IslandPolice.PatrolReport, @"\[Breakwater ([^:\]]+): (\d+) on patrol\]"))
            d[m.Groups[1].Value] = int.Parse(m.Groups[2].Value);
        return d;
    }

    /// <summary>
    /// Two wrappers are the same station when they point at the same native object. A null on
    /// either side never matches.
    /// </summary>
    static bool Same(IL2.Map.PoliceStation a, IL2.Map.PoliceStation b) => a != null && b != null && a.Pointer == b.Pointer;

    public static IEnumerator Run()
    {
        float t0 = Time.realtimeSinceStartup;
        if (Island.Root == null) yield return Island.Load();
        while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready) && Time.realtimeSinceStartup - t0 < 400f) yield return Util.Wait(1f);
        yield return Util.Wait(3f);
        Util.R(IslandPolice.Report);
        var st = IslandPolice.Station;
        var main = IslandPolice.Mainland;
        // The run starts and ends downtown on the mainland, wherever the world left the player.
        var home = new Vector3(40f, 1f, 25f);
        Go(home);
        try
        {
            int listed = 0, inIsland = 0, inMain = 0;
            // The island station must appear exactly once in the game's list of stations.
            foreach (var s in IL2.Map.PoliceStation.PoliceStations) if (Same(s, st)) listed++;
            foreach (var o in IslandPolice.Moved)
            {
                if (st.OfficerPool.Contains(o)) inIsland++;
                if (main.OfficerPool.Contains(o)) inMain++;
            }
            // Passing needs the island to have at least one officer of its own, as many as
            // IslandNpcs.Officers, all in its pool and none in the mainland's, plus at least one
            // route.
            int n = IslandPolice.Moved.Count;
            // Every island officer is in the island pool and none is left in the mainland's.
            Util.R((listed == 1 && n > 0 && n == IslandNpcs.Officers.Count && inIsland == n && inMain == 0 && IslandPolice.Routes.Count > 0 ? "PASS" : "FAIL")
                + $" the island station '{st.BuildingName}' at {Where(st.transform.position)}: listed {listed} time(s), {n} of {IslandNpcs.Officers.Count} officers its own ({inIsland} in its pool, {inMain} still in the mainland's {main.OfficerPool.Count}), {IslandPolice.Routes.Count} patrol routes");
        }
        catch (System.Exception e) { Util.R("FAIL station: " + e.Message); }

        // At noon the Strip, Cliff Road, Quay Street and Motel Mews are walked.
        IslandPolice.ClockOverride = 12 * 60;
        // The 5-second wait lets the clock override take effect before the report is read.
        yield return Util.Wait(5f);
        var noon = OnPatrol();
        var from = new List<Vector3>();
        // Start positions are stored by index, with zero for a null officer, so they line up with
        // Moved below.
        foreach (var o in IslandPolice.Moved) from.Add(o != null ? o.transform.position : Vector3.zero);
        yield return Util.Wait(10f);
        int heads = 0, walking = 0;
        foreach (var v in noon.Values) heads += v;
        var ws = new StringBuilder();
        // Only officers on Foot Patrol are measured, and more than 2 m in 10 seconds counts as
        // walking. Passing needs walkers to equal the head count from the report.
        for (int i = 0; i < IslandPolice.Moved.Count; i++)
        {
            var o = IslandPolice.Moved[i];
            if (o == null || Doing(o) != "Foot Patrol") continue;
            float d = (o.transform.position - from[i]).magnitude;
            if (d > 2f) walking++;
            ws.Append($" [{o.LastName} {d:F0} m to {Where(o.transform.position)}]");
        }
        var want = new[] { "Breakwater Strip", "Cliff Road", "Quay Street", "Motel Mews" };
        // Exactly the four day routes must be listed, each with at least one officer.
        Util.R((noon.Count == want.Length && want.All(w => noon.ContainsKey(w) && noon[w] > 0) && heads > 0 && walking == heads ? "PASS" : "FAIL")
            + $" patrols at 12:00:{IslandPolice.PatrolReport}; {walking} of {heads} walking their route in 10 s;{ws}");

        // At 03:00 only the night roads are walked; the day's patrols are over.
        IslandPolice.ClockOverride = 3 * 60;
        yield return Util.Wait(5f);
        var night = OnPatrol();
        // Exactly two night routes, Dock Lane and North Crescent, must remain.
        Util.R((night.Count == 2 && night.ContainsKey("Dock Lane") && night.ContainsKey("North Crescent") ? "PASS" : "FAIL")
            + $" patrols at 03:00:{IslandPolice.PatrolReport}");

        // A pursuit on the island: the island station goes first and sends its own officers.
        int d0 = IslandPolice.Dispatches, s0 = IslandPolice.StationSwaps;
        // The gate would send the player back off a closed island; the bypass lets them stay.
        bool bypass = Gate.DevBypass;
        // The old bypass value is kept and put back at the end of the run.
        Gate.DevBypass = true;
        Go(new Vector3(40f, -3.5f, 404f));
        yield return Util.Wait(3f);
        var me = IL2.PlayerScripts.Player.Local;
        // Setting the level to Arresting starts the pursuit that should trigger one dispatch.
        try { me.CrimeData.SetPursuitLevel(IL2.PlayerScripts.PlayerCrimeData.EPursuitLevel.Arresting); }
        catch (System.Exception e) { Util.R("pursuit: " + e.Message); }
        yield return Util.Wait(5f);
        try
        {
            var closest = IL2.Map.PoliceStation.GetClosestPoliceStation(me.transform.position);
            var first = IL2.Map.PoliceStation.PoliceStations[0];
            var cs = new StringBuilder(); int chasing = 0;
            foreach (var o in IslandPolice.Moved)
                if (o != null && Doing(o) == "Pursuit") { chasing++; cs.Append($" [{o.LastName} {(o.transform.position - me.transform.position).magnitude:F0} m]"); }
            // Passing needs exactly one new dispatch and one station swap, the island station both
            // nearest and first in the list, and at least one island officer pursuing.
            Util.R((IslandPolice.Dispatches == d0 + 1 && Same(closest, st) && Same(first, st) && IslandPolice.StationSwaps == s0 + 1 && chasing > 0 ? "PASS" : "FAIL")
                + $" a pursuit at {Where(me.transform.position)}: dispatches {d0} -> {IslandPolice.Dispatches}, closest station '{closest?.BuildingName}', first in the list '{first?.BuildingName}', swaps {s0} -> {IslandPolice.StationSwaps}, {chasing} island officers in pursuit;{cs}");
        }
        catch (System.Exception e) { Util.R("FAIL dispatch: " + e.Message); }

        // Back on the mainland with the pursuit over, the mainland's station goes first again.
        try { me.CrimeData.SetPursuitLevel(IL2.PlayerScripts.PlayerCrimeData.EPursuitLevel.None); } catch { }
        Go(home);
        yield return Util.Wait(3f);
        try
        {
            var closest = IL2.Map.PoliceStation.GetClosestPoliceStation(me.transform.position);
            var first = IL2.Map.PoliceStation.PoliceStations[0];
            // The dispatch count must not have risen since the island pursuit, and the mainland
            // station must again be nearest and first.
            Util.R((Same(closest, main) && Same(first, main) && IslandPolice.Dispatches == d0 + 1 ? "PASS" : "FAIL")
                + $" back at {Where(me.transform.position)}: closest station '{closest?.BuildingName}', first in the list '{first?.BuildingName}', swaps {IslandPolice.StationSwaps}, dispatches {IslandPolice.Dispatches}");
        }
        catch (System.Exception e) { Util.R("FAIL mainland: " + e.Message); }
        Gate.DevBypass = bypass;
        // A value of -1 ends the clock override.
        IslandPolice.ClockOverride = -1;
    }
}
