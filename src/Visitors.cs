/*
 * Host-side daily trips that send up to ten mainland residents marked "visitor" to stand around
 * the Square Cafe once the bridge is repaired. Setup picks the residents, gives each a departure
 * time and builds standing spots around the cafe. Every two seconds Tick runs Step for each record
 * through Home, Going, AtCafe, Returning and Done, and Done goes back to Home on a new day. Send
 * and Keep issue walk orders, Release returns control to the NPC's schedule, and Clear undoes a
 * session. Game times are handled as minutes since midnight.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using UnityEngine.AI;

namespace Breakwater;

public static class Visitors
{
    public enum St { Home, Going, AtCafe, Returning, Done }

    /// <summary>
    /// Caps both visitors and spots. With the times below the tenth visitor leaves at 480 + 9 × 40
    /// = 840, which is 14:00.
    /// </summary>
    public const int   Count      = 10;
    public const int   FirstLeave = 480;   // the first of them 08:00, once the bridge has opened; then every Spacing
    public const int   Spacing    = 40;    // minutes game time between one set of departures and the next
    public const int   Stay       = 60;    // game minutes in the cafe

    /// <summary>
    /// Report and Last are status text for display: the setup summary and the latest event.
    /// </summary>
    public static string         Report = "visitors not set up";
    public static string         Last   = "";
    public static int            Trips, Arrivals, Returns;            // counted on the host

    /// <summary>
    /// Opposite corners of the cafe's rectangle in x and z at one height; their midpoint is the
    /// centre that spots face.
    /// </summary>
    static readonly Vector3 CafeMin = new Vector3(-10.65f, -3.65f, 417.99f);
    static readonly Vector3 CafeMax = new Vector3( 1.91f, -3.65f, 434.06f);

    /// <summary>
    /// Per-visitor state: leave and arrivedAt are minutes since midnight, from is where the trip
    /// began and is the target for the return, lastSend is the unscaled time of the last walk
    /// order, and why holds the last problem for Where.
    /// </summary>
    public class V
    {
        public IslandNpcs.Rec r;
        public int    leave;
        public St     st;
        public int    day = -1;        // the day whose trip this was, so they make one trip a day
        public Vector3 from;
        public Vector3 spot;
        public Quaternion face;
        public int    arrivedAt;
        public float  lastSend;
        public string why = "";
    }

    public static readonly List<V> All = new List<V>();
    static readonly List<(Vector3 p, Quaternion f)> spots = new List<(Vector3, Quaternion)>();
    public static int TestDayShift = 0;       // test only: pretends the days have passed

    /// <summary>
    /// Falls back to 1200 when the time manager can't be read, and Day falls back to 0.
    /// </summary>
    static int Clock { get { try { return NetworkSingleton<TimeManager>.Instance.CurrentTime; } catch { return 1200; } } }
    /// <summary>
    /// Converts hhmm to minutes: 1930 gives 19 × 60 + 30 = 1170.
    /// </summary>
    static int Minutes(int hhmm) => hhmm / 100 * 60 + hhmm % 100;
    public static int NowMinutes() => Minutes(Clock);
    static int Day { get { try { return NetworkSingleton<TimeManager>.Instance.ElapsedDays; } catch { return 0; } } }

    /// <summary>Host: take mainland residents that have no place on the island, set where they stand.</summary>
    public static void Setup()
    {
        // Both lists are cleared first, so calling Setup again rebuilds instead of adding
        // duplicates.
        All.Clear();
        spots.Clear();
        var lines = new System.Text.StringBuilder();
        foreach (var r in IslandNpcs.All)
        {
            if (r.role != "visitor" || r.npc == null) continue;
            // Extra visitors past the cap are skipped. Each accepted one gets its leave time from
            // its index, so the order in IslandNpcs.All sets who leaves first.
            if (All.Count >= Count) continue;
            var v = new V { r = r, leave = FirstLeave + All.Count * Spacing, st = St.Home };
            All.Add(v);
            BridgeWalkers.AddVisitor(r);
            bool was = false;
            // Still having a Customer component is only flagged in the log.
            try { was = r.go.GetComponent<Il2CppScheduleOne.Economy.Customer>() != null; } catch { }
            // Formats leave as hh:mm, so 520 prints 08:40.
            lines.Append($" {r.Name} ({v.leave/60:00}:{v.leave%60:00}{(was ? ", STILL A CUSTOMER" : "")});");
        }

        MakeSpots();
        // Spots are shared round-robin if there are fewer than visitors; with no spots at all
        // nobody gets one, but Tick then does nothing.
        for (int i = 0; i < All.Count && spots.Count > 0; i++)
        {
            All[i].spot = spots[i % spots.Count].p;
            All[i].face = spots[i % spots.Count].f;
        }
        Report = $"visitors: {All.Count} mainland residents visit the Square Cafe ({spots.Count} spots; {IslandNpcs.VisitorReport}):{lines}";
        BreakwaterMod.Log.Msg(Report);
    }

    /// <summary>Spots around the cafe at set distances from its walls, on the navmesh, facing in.</summary>
    static void MakeSpots()
    {
        // Tries rings at 2.2, 4.3 and 6.4 units from the walls (the next, 8.5, is past 6.5), with
        // 24 evenly spaced samples round each ring, until ten spots are found.
        var centre = (CafeMin + CafeMax) * 0.5f;
        var chosen = new List<(Vector3, Quaternion)>();
        for (float off = 2.2f; off <= 6.5f && chosen.Count < Count; off += 2.1f)
        {
            for (int i = 0; i < 24; i++)
            {
                // walk the perimeter at this distance from the wall
                float f = CafeMax.x - CafeMin.x, g = CafeMax.z - CafeMin.z, per = 2f * (f + g);
                // t runs along the perimeter: width f is about 12.56 and depth g about 16.07, so
                // the perimeter is about 57.3 and the samples fall about 2.4 apart.
                float t = i / 24f * per;
                Vector3 outside;
                // The four branches trace the low-z side, then the high-x side, then the high-z
                // side running back in x, then the low-x side, each pushed out by off.
                if (t < f) outside = new Vector3(CafeMin.x + t,           centre.y, CafeMin.z - off);
                else if (t < f + g) outside = new Vector3(CafeMax.x + off, centre.y, CafeMin.z + (t - f));
                else if (t < 2 * f + g) outside = new Vector3(CafeMax.x - (t - f - g), centre.y, CafeMax.z + off);
                else outside = new Vector3(CafeMin.x - off, centre.y, CafeMax.z - (t - 2 * f - g));
                // Snaps the sample to the navmesh within 1.2 units; samples with no walkable
                // ground nearby are dropped.
                if (!NavMesh.SamplePosition(outside + Vector3.up * 0.5f, out var hit, 1.2f, NavMesh.AllAreas)) continue;
                // Rejects navmesh more than 1.5 units above or below the cafe's height, such as a
                // roof or a lower street.
                if (Mathf.Abs(hit.position.y - centre.y) > 1.5f) continue;
                bool near = false;
                // Keeps chosen spots at least 2.2 apart, so visitors don't stand in one another.
                foreach (var c in chosen) if ((c.Item1 - hit.position).sqrMagnitude < 2.2f * 2.2f) near = true;
                if (near) continue;
                // Faces the cafe centre horizontally; a spot almost at the centre falls back to
                // world forward.
                var inward = centre - hit.position; inward.y = 0;
                chosen.Add((hit.position, Quaternion.LookRotation(inward.sqrMagnitude > 0.01f ? inward.normalized : Vector3.forward)));
                if (chosen.Count >= Count) break;
            }
        }
        spots.AddRange(chosen);
    }

    /// <summary>
    /// Unscaled time of the next allowed Tick.
    /// </summary>
    static float next;

    /// <summary>Host, every couple of seconds: send them out in order as their time comes, keep them at the cafe, bring them home.</summary>
    public static void Tick()
    {
        // Only the host runs the trips, at most once every two seconds.
        if (All.Count == 0 || !Coop.IsHost || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 2f;
        // While the bridge is unrepaired no record advances, including ones already on their way.
        if (!Gate.S.bridgeRepaired || spots.Count == 0) return;

        int now = Minutes(Clock);
        // TestDayShift is added so tests can force a new day.
        int day = Day + TestDayShift;
        foreach (var v in All)
        {
            // Each visitor is stepped on its own, so one failure is stored in its why text without
            // stopping the rest.
            try { Step(v, now, day); }
            catch (Exception e) { v.why = e.Message; }
        }
    }

    static void Step(V v, int now, int day)
    {
        var npc = v.r.npc;
        if (npc == null) return;
        bool dead = false;
        // If health can't be read, the NPC is treated as alive.
        try { dead = npc.Health.IsDead || npc.Health.IsKnockedOut; } catch { }

        // A new day puts them back at home, ready for the next trip.
        if (v.day != day && v.st == St.Done) v.st = St.Home;

        switch (v.st)
        {
            case St.Home:
                // Departure window is leave to leave + 120 minutes: a 480 leave departs on a tick
                // between 08:00 and 10:00, otherwise not that day. v.day == day stops a second
                // trip on the same day.
                if (dead || now < v.leave || now > v.leave + 120 || v.day == day) return;
                bool inside = false;
                try { inside = npc.isInBuilding || npc.IsInVehicle; } catch { }
                // Stays Home and is tried again on later ticks while the window is open.
                if (inside) { v.why = "inside / driving at their time"; return; }
                v.day  = day;
                v.from = npc.transform.position;
                v.st   = St.Going;
                Trips++;
                // The schedule is switched off so it does not override the walk order.
                try { v.r.sched?.DisableSchedule(); } catch { }
                Send(v, v.spot);
                Last = v.r.Name + " leaves " + Util.V(v.from) + " for the Square Cafe";
                BreakwaterMod.Log.Msg("visitors: " + Last);
                break;

            case St.Going:
                if (dead) { Release(v); break; }
                // Counts as arrived within 2.5 units of the spot.
                if ((npc.transform.position - v.spot).sqrMagnitude < 2.5f * 2.5f)
                {
                    v.st    = St.AtCafe;
                    v.arrivedAt = now;
                    Arrivals++;
                    BridgeWalkers.Speed(v.r, false);
                    try { npc.Movement.FaceDirection(v.face * Vector3.forward, 0.5f); } catch { }
                    Last = v.r.Name + " is at the Square Cafe";
                    BreakwaterMod.Log.Msg("visitors: " + Last);
                }
                else Keep(v, v.spot);
                break;

            case St.AtCafe:
                if (dead) { Release(v); break; }
                // Wraps over midnight: arriving at 1410 (23:30) and checking at 20 gives 20 − 1410
                // + 1440 = 50 minutes.
                int spent = now - v.arrivedAt; if (spent < 0) spent += 1440;
                if (spent < Stay) return;
                v.st = St.Returning;
                Send(v, v.from);
                Last = v.r.Name + " heads back to the mainland";
                BreakwaterMod.Log.Msg("visitors: " + Last);
                break;

            case St.Returning:
                // Home within 4 units, or dead or knocked out, ends the trip; only the living
                // count as returns.
                if (dead || (npc.transform.position - v.from).sqrMagnitude < 4f * 4f)
                {
                    if (!dead) Returns++;
                    Release(v);
                    Last = v.r.Name + " is back on the mainland";
                    BreakwaterMod.Log.Msg("visitors: " + Last);
                }
                else Keep(v, v.from);
                break;
        }
    }

    static void Send(V v, Vector3 to)
    {
        // The time is stamped even if the order throws, so Keep waits before re-sending.
        v.lastSend = Time.unscaledTime;
        try { v.r.npc.Movement.SetDestination(to); }
        catch (Exception e) { v.why = "walk: " + e.Message; }
    }

    /// <summary>Sent again only if they have stopped but have not got there, or every so often in case the walk broke.</summary>
    static void Keep(V v, Vector3 to)
    {
        bool moving = false;
        try { moving = v.r.npc.Movement.IsMoving; } catch { }
        // Re-sends when the NPC has stopped short, or 45 s after the last order in case the walk
        // broke without stopping.
        if (!moving || Time.unscaledTime - v.lastSend > 45f) Send(v, to);
    }

    /// <summary>Hands a visitor back to their own schedule and stops speeding them up.</summary>
    static void Release(V v)
    {
        // Done holds until Step sees a different day and resets it to Home.
        v.st = St.Done;
        BridgeWalkers.Speed(v.r, false);
        try { v.r.sched?.EnableSchedule(); } catch { }
    }

    /// <summary>
    /// One entry per visitor: first name, state, which side BridgeWalkers.SideOf reports, and the
    /// last problem if there is one.
    /// </summary>
    public static string Where()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var v in All)
            sb.Append($" {v.r.first} {v.st} {BridgeWalkers.SideOf(v.r.go.transform.position)}{(v.why != "" ? " (" + v.why + ")" : "")};");
        return sb.ToString();
    }

    public static void Clear()
    {
        // Only mid-trip visitors have their schedule switched off, so only they get it turned back
        // on.
        foreach (var v in All)
            try { if (v.st == St.Going || v.st == St.AtCafe || v.st == St.Returning) v.r.sched?.EnableSchedule(); } catch { }
        All.Clear();
        spots.Clear();
        // Counters and the test day shift are reset along with the lists, so a new session starts
        // from zero.
        Returns = Arrivals = Trips = 0;
        TestDayShift = 0;
        Report = "visitors not set up";
        Last = "";
    }
}
