/*
 * Runs an in-game test coroutine for the repaired bridge and reports PASS or FAIL lines through
 * Util.R. Run waits for the island and its NPCs, checks each navmesh leg of the commuter route,
 * then moves the game clock with PeopleTest.Clock. One commuter is followed out in the morning and
 * home in the evening, with position sampled every 5 s up to a real-time limit. Unless the
 * visitors setting is 0, Visit follows the first visitor who sets off to the cafe and back. Tp
 * moves the player so the screenshots show the walker.
 */
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.AI;
using Il2CppScheduleOne.DevUtilities;
using Object = UnityEngine.Object;
using PlayerMovement = Il2CppScheduleOne.PlayerScripts.PlayerMovement;

namespace Breakwater;

public static class BridgeTest
{
    /// <summary>
    /// Teleports the player to eye, facing at along the horizontal only. If the two points are
    /// nearly stacked vertically, it faces +z. Exceptions are swallowed so a failed teleport does
    /// not stop the test.
    /// </summary>
    static void Tp(Vector3 eye, Vector3 at)
    {
        var flat = at - eye; flat.y = 0f;
        try { PlayerSingleton<PlayerMovement>.Instance.Teleport(eye, Quaternion.LookRotation(flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.forward), true); } catch { }
    }

    // A route leg between two points sampled onto the navmesh: its path status and length.
    static string Leg(string what, Vector3 a, Vector3 b)
    {
        var p = new NavMeshPath();
        // Both ends are snapped to the navmesh within 3 m; a miss on either fails the leg without
        // a path query.
        bool fa = NavMesh.SamplePosition(a, out var sa, 3f, NavMesh.AllAreas);
        bool fb = NavMesh.SamplePosition(b, out var sb, 3f, NavMesh.AllAreas);
        if (!fa || !fb) return $"FAIL {what}: not on the navmesh ({fa}/{fb})";
        NavMesh.CalculatePath(sa.position, sb.position, NavMesh.AllAreas, p);
        float len = 0f;
        // Length is the sum of straight runs between path corners. For a failed path, the last
        // corner shows where the route stopped, or zero when there are no corners.
        for (int i = 1; i < p.corners.Length; i++) len += Vector3.Distance(p.corners[i - 1], p.corners[i]);
        string t = p.status == NavMeshPathStatus.PathComplete ? "PASS" : "FAIL";
        return $"{t} {what}: {p.status}, {len:F0} m" + (p.status != NavMeshPathStatus.PathComplete
            ? $", ends at {Util.V(p.corners.Length > 0 ? p.corners[p.corners.Length - 1] : Vector3.zero)} (from {Util.V(sa.position)} to {Util.V(sb.position)})"
            : "");
    }

    public static IEnumerator Run()
    {
        float t0 = Time.realtimeSinceStartup;
        if (Island.Root == null) yield return Island.Load();
        while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready) && Time.realtimeSinceStartup - t0 < 400f) yield return Util.Wait(1f);
        yield return Util.Wait(8f);

        Util.R(BridgeWalkers.Report);
        Util.R("links: " + Island.LinkReport);
        // The commuters follow the repair; a save without it has no island end to walk to.
        if (!Gate.S.bridgeRepaired)
        {
            Util.R("FAIL the bridge is not repaired in this save");
            yield break;
        }

        // Each leg of the walkers' chain, then the ramp foot to the work spot.
        var w = BridgeWalkers.Chain;
        string[] nm = { "ramp-foot road", "ramp middle", "ramp top", "deck junction", "overpass middle",
                        "bridge mainland end", "bridge island end" };
        // Pairs consecutive chain points, each named from nm by its index.
        for (int i = 0; i + 1 < w.Length; i++)
            Util.R(Leg("leg " + nm[i] + " -> " + nm[i + 1], w[i], w[i + 1]));
        var at = BridgeWalkers.WorkSpot(0);
        Util.R(Leg("leg ramp foot -> work spot", BridgeWalkers.RampRoad, at));

        // The first commuter, out to the mainland in the morning and home in the evening.
        IslandNpcs.Rec commuter = null;
        // Takes the first commuter Where yields.
        foreach (var (r, s) in BridgeWalkers.Where()) { commuter = r; break; }
        if (commuter == null) { Util.R("FAIL no commuter"); yield break; }
        // Clock values are HHMM: 700 is 07:00 and 1600 is 16:00.
        yield return Trip(commuter, 700, BridgeWalkers.Side.Mainland, "morning: island -> mainland");
        yield return Trip(commuter, 1600, BridgeWalkers.Side.Island, "evening: mainland -> island");

        if (AutoTest.Cfg("visitors", "1") == "0") yield break;
        yield return Visit();
    }

    // Each visitor is tried at their leave time; the first one who sets off is followed to the cafe
    // and, after the stay, back to where they left on the mainland.
    static IEnumerator Visit()
    {
        // The visitor count must be exactly 10 to pass.
        Util.R((Visitors.All.Count == 10 ? "PASS" : "FAIL") + " " + Visitors.Report);
        if (Visitors.All.Count == 0) yield break;
        Visitors.V v = null;
        string tried = "";
        foreach (var c in Visitors.All)
        {
            // Converts minutes to HHMM and adds one minute. A leave of 540 sets the clock to 901,
            // just past the departure.
            PeopleTest.Clock(c.leave / 60 * 100 + c.leave % 60 + 1);
            yield return Util.Wait(6f);
            tried += $" {c.r.first} {c.st}{(c.why != "" ? " (" + c.why + ")" : "")};";
            // Follows the first visitor whose state becomes Going; the other tries are only
            // listed.
            if (c.st == Visitors.St.Going) { v = c; break; }
        }
        Util.R((v != null ? "PASS" : "FAIL") + " a visitor sets off at their time:" + tried);
        if (v == null) yield break;

        float t0 = Time.realtimeSinceStartup;
        bool shot = false;
        var track = new StringBuilder();
        // Samples every 5 s for up to 600 s real time while the visitor is still on the way.
        while (Time.realtimeSinceStartup - t0 < 600f && v.st == Visitors.St.Going)
        {
            yield return Util.Wait(5f);
            var p = v.r.go.transform.position;
            track.Append($" {Time.realtimeSinceStartup - t0:F0}s:{p.z:F0}");
            // One screenshot, taken the first time the visitor is on the overpass beyond z 60.
            if (!shot && BridgeWalkers.SideOf(p) == BridgeWalkers.Side.Overpass && p.z > 60f)
            {
                shot = true;
                Tp(p + new Vector3(4f, 1.5f, 8f), p);
                yield return Util.Wait(1.5f);
                yield return Util.ScreenShot("visitor-on-bridge");
            }
            // Keep the clock from running far past the departure while the walk is still on.
            if (Visitors.NowMinutes() > v.leave + 600)
                PeopleTest.Clock((v.leave + 30) / 60 * 100 + (v.leave + 30) % 60);
        }
        Util.R((v.st == Visitors.St.AtCafe ? "PASS" : "FAIL") +
               $" {v.r.Name} walks from the mainland to the Square Cafe: {v.st} after" +
               $" {Time.realtimeSinceStartup - t0:F0} s, {BridgeWalkers.SideOf(v.r.go.transform.position)} at" +
               $" {Util.V(v.r.go.transform.position)};{track}");

        if (v.st == Visitors.St.AtCafe)
        {
            var p = v.r.go.transform.position;
            // The camera offset is rotated by the visitor's facing, so it sits 4 m back and 1.4 m
            // up from them.
            Tp(p + v.face * new Vector3(0f, 1.4f, -4f), p + Vector3.up);
            yield return Util.Wait(2f);
            yield return Util.ScreenShot("visitor-at-cafe");

            // Move the clock past the stay so the visitor heads back.
            int t = v.arrivedAt + 60 + 2;
            PeopleTest.Clock(t / 60 * 100 + t % 60);
            yield return Util.Wait(6f);
            t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < 600f && v.st == Visitors.St.Returning) yield return Util.Wait(5f);
            bool schedOn = false;
            try { schedOn = v.r.sched.ScheduleEnabled; } catch { }
            // Passing needs state Done, at least one return counted, and the visitor's schedule
            // switched back on.
            bool back = v.st == Visitors.St.Done && Visitors.Returns >= 1 && schedOn;
            Util.R((back ? "PASS" : "FAIL") + $" {v.r.Name} walks back to where they left on the mainland and" +
                   $" their own day goes on: {v.st} after {Time.realtimeSinceStartup - t0:F0} s at" +
                   $" {Util.V(v.r.go.transform.position)} ({(v.r.go.transform.position - v.from).magnitude:F1} m from" +
                   $" {Util.V(v.from)}), schedule on {schedOn}");
            Util.R("visitors now:" + Visitors.Where());
        }
    }

    static IEnumerator Trip(IslandNpcs.Rec r, int clock, BridgeWalkers.Side want, string what)
    {
        // Set the clock five minutes before the departure hour, then follow the walk.
        PeopleTest.Clock((clock / 100 - 1) * 100 + 55);
        yield return Util.Wait(8f);
        // Counters are read now so the report shows only what changed during this trip.
        int red0 = BridgeWalkers.Redirects, link0 = LinkTraverser.Completed;
        float t0 = Time.realtimeSinceStartup;
        bool shot = false;
        var track = new StringBuilder();
        var side = BridgeWalkers.SideOf(r.go.transform.position);
        // Where the walker's day sends them from the departure hour, for the island end of the trip.
        Vector3 goal = Vector3.zero;
        // Targets takes minutes of the day, so 700 becomes 420. If the walker has no target, goal
        // stays at the origin.
        foreach (var (tr, at) in IslandNpcs.Targets(clock / 100 * 60)) if (tr == r) goal = at;
        // Samples every 5 s for up to 330 s real time.
        while (Time.realtimeSinceStartup - t0 < 330f)
        {
            yield return Util.Wait(5f);
            var p = r.go.transform.position;
            side = BridgeWalkers.SideOf(p);
            track.Append($" {Time.realtimeSinceStartup - t0:F0}s:{p.z:F0}/{p.y:F0}");
            if (!shot && side == BridgeWalkers.Side.Overpass)
            {
                shot = true;
                // The camera sits 8 m along z from the walker, toward +z on the way out and toward
                // -z on the way home.
                Tp(p + new Vector3(4f, 1.5f, want == BridgeWalkers.Side.Mainland ? 8f : -8f), p);
                yield return Util.Wait(1.5f);
                yield return Util.ScreenShot("bridge-commuter-" +
                                             (want == BridgeWalkers.Side.Mainland ? "out" : "home"));
            }
            if (side == want)
            {
                bool moving = false;
                try { moving = r.npc.Movement.IsMoving; } catch { }
                // The trip ends as soon as the mainland is reached. On the island it ends within 6
                // m of where their day sends them or once the walker stops.
                if (want == BridgeWalkers.Side.Mainland ||
                    (p - goal).magnitude < 6f || !moving) break;
            }
        }
        Vector3 pos = r.go.transform.position;
        string extra = "";
        // Diagnostics are read inside a try so an exception here still lets the result line go
        // out.
        try
        {
            extra = $" [in building {r.npc.isInBuilding}, action '" +
                    $"{(r.sched?.ActiveAction != null ? r.sched.ActiveAction.gameObject.name : "none")}', schedule on " +
                    $"{r.sched?.ScheduleEnabled}, behaviour '{r.npc.Behaviour.activeBehaviour?.Name}']";
        }
        catch { }
        string detail = want == BridgeWalkers.Side.Mainland
            ? $", {(pos - BridgeWalkers.WorkSpot(0)).magnitude:F1} m from the work spot"
            : "";
        // The verdict uses the side from the last sample, so a timed-out trip is judged by where
        // the walker was last seen.
        Util.R((side == want ? "PASS" : "FAIL") +
               $" {what}: {r.Name} ended on the {side} at {Util.V(pos)}{detail} after" +
               $" {Time.realtimeSinceStartup - t0:F0} s{extra}; redirects {BridgeWalkers.Redirects - red0}, links walked" +
               $" {LinkTraverser.Completed - link0}, put over a stuck stretch {BridgeWalkers.WarpAssists};" +
               $" last: {BridgeWalkers.LastRedirect}; z/y track:{track}");
        if (want == BridgeWalkers.Side.Mainland && side == BridgeWalkers.Side.Mainland)
        {
            Tp(pos + new Vector3(3f, 1.5f, 5f), pos);
            yield return Util.Wait(2f);
            yield return Util.ScreenShot("bridge-commuter-at-work");
        }
    }
}
