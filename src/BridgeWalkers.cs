/*
 * Steers chosen islanders, and any visitors added later, across the repaired bridge. Each
 * destination they are given is rewritten into the next point of a fixed chain that runs from the
 * mainland road up the ramp, across the overpass and onto the island deck. Setup collects the
 * commuters from IslandNpcs.All, and OnSetDestination does the rewriting: it snaps each target
 * onto the navmesh and warps a mover that has stalled on the same target for a minute. Tick, at
 * most every two seconds, tracks which side each commuter is on, counts crossings and ends the
 * speed boost that a redirect turns on. Clear resets all of this shared state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using UnityEngine.AI;

namespace Breakwater
{
    // Islanders who work on the mainland. Once the bridge is repaired, their destinations are steered along a
    // chain of points over the ramp and the bridge deck, one point at a time.
    public static class BridgeWalkers
    {
        /// <summary>
        /// SideOf checks z first and height second, so Overpass means any raised point south of the
        /// island line.
        /// </summary>
        public enum Side { Island = 0, Overpass = 1, Mainland = 2 }

        /// <summary>
        /// Minutes past midnight; the Setup report divides by 60, so 420 prints as 07:00 and 960 as
        /// 16:00.
        /// </summary>
        public const int WorkStart = 420;
        public const int WorkEnd = 960;

        /// <summary>
        /// Setup matches IslandNpcs records against these by exact name to decide who is a
        /// commuter.
        /// </summary>
        public static readonly string[] Names = { "Otis Gale", "Mara Venn", "Rosa Kett", "Nia Holt", "Arlo Beck", "Lena Shore" };

        /// <summary>
        /// Setup only checks each position against the navmesh for its report, and Clear empties
        /// it.
        /// </summary>
        public static readonly Dictionary<string, Vector3> Work = new Dictionary<string, Vector3>();

        public static readonly Vector3 DeckIsland = new Vector3(-18.5f, 10.1f, 178f);
        public static readonly Vector3 DeckMain = new Vector3(-18.5f, 10.6f, 136f);
        public static readonly Vector3 OverMid = new Vector3(-18.5f, 10.6f, 20f);
        public static readonly Vector3 RampRoad = new Vector3(-3f, 0.05f, -40.5f);
        public static readonly Vector3 RampMid = new Vector3(-3.1f, 5f, -64f);
        public static readonly Vector3 RampTop = new Vector3(-3.1f, 10.17f, -86f);
        public static readonly Vector3 Junction = new Vector3(-17f, 10.17f, -87f);

        public static int Redirects;
        public static int Crossings;
        public static int WarpAssists;
        public static string Report = "bridge walkers not set up";
        public static string LastRedirect = "";

        private static float nextTick;
        /// <summary>
        /// Commuters found by Setup, keyed by their movement component's pointer, which is the key
        /// OnSetDestination looks up.
        /// </summary>
        private static readonly Dictionary<nint, IslandNpcs.Rec> movers = new Dictionary<nint, IslandNpcs.Rec>();
        /// <summary>
        /// Visitors from AddVisitor; they are redirected like commuters, but Tick does not track
        /// them and Setup does not clear them.
        /// </summary>
        private static readonly Dictionary<nint, IslandNpcs.Rec> extra = new Dictionary<nint, IslandNpcs.Rec>();
        // Per mover: last target, position when it was given, and when.
        private static readonly Dictionary<nint, (Vector3, Vector3, float)> repeats = new Dictionary<nint, (Vector3, Vector3, float)>();
        /// <summary>
        /// NPC pointers whose speed multiplier is currently raised, so Speed only calls the game
        /// when the state changes.
        /// </summary>
        private static readonly HashSet<nint> fast = new HashSet<nint>();
        /// <summary>
        /// Side seen on the previous Tick for each NPC pointer, used to notice a mover leaving the
        /// overpass.
        /// </summary>
        private static readonly Dictionary<nint, Side> lastSide = new Dictionary<nint, Side>();

        /// <summary>
        /// Ordered from the mainland road (index 0) to the island deck (index 6); Progress returns
        /// indices into it, and every access builds a new array.
        /// </summary>
        public static Vector3[] Chain => new[] { RampRoad, RampMid, RampTop, Junction, OverMid, DeckMain, DeckIsland };

        public static void AddVisitor(IslandNpcs.Rec r)
        {
            if (r?.npc != null) extra[r.npc.Movement.Pointer] = r;
        }

        public static Side SideOf(Vector3 p)
        {
            // Any point beyond z 158 counts as island, whatever its height.
            if (p.z > 158f) return Side.Island;
            return p.y >= 4f ? Side.Overpass : Side.Mainland;
        }

        public static Vector3 WorkSpot(int k)
        {
            // Lays spots out three to a row: k 4 gives column 1 and row 1, an offset of (7.2, 0,
            // 6.4), so the spot is (4.2, 0.05, -34.1).
            return RampRoad + new Vector3(5f + k % 3 * 2.2f, 0f, 4f + k / 3 * 2.4f);
        }

        public static bool IsCommuter(string name) => Array.IndexOf(Names, name) >= 0;

        public static void Setup()
        {
            movers.Clear();
            var sb = new StringBuilder();
            foreach (var c in IslandNpcs.All)
                if (c.npc != null && IsCommuter(c.Name)) movers[c.npc.Movement.Pointer] = c;
            foreach (var w in Work)
            {
                // Only for the report: a spot with no navmesh within 3 units is flagged, and the
                // stored value is left unchanged.
                var ok = NavMesh.SamplePosition(w.Value, out var hit, 3f, NavMesh.AllAreas);
                sb.Append($" [{w.Key}: {Util.V(ok ? hit.position : w.Value)}{(ok ? "" : " off the navmesh")}]");
            }
            Report = $"bridge walkers: {movers.Count} islanders work on the mainland {WorkStart / 60:00}:00-{WorkEnd / 60:00}:00 (bridge repaired {Gate.S.bridgeRepaired}):" + sb;
            BreakwaterMod.Log.Msg(Report);
        }

        public static void Clear()
        {
            repeats.Clear();
            WarpAssists = 0;
            lastSide.Clear();
            fast.Clear();
            movers.Clear();
            extra.Clear();
            Work.Clear();
            Redirects = Crossings = 0;
            LastRedirect = "";
            Report = "bridge walkers not set up";
        }

        // Index of the chain point a position is at.
        private static int Progress(Vector3 p)
        {
            var chain = Chain;
            var side = SideOf(p);
            // Anything on the island maps to the last chain point, the deck end.
            if (side == Side.Island) return chain.Length - 1;
            // Mainland positions outside the box under the ramp count as the road start; positions
            // inside it fall through to the ramp search.
            if (side == Side.Mainland && !(p.x > -9f && p.x < 3f && p.z < -44f && p.z > -95f)) return 0;
            // East of x -9.5 only the two ramp points are candidates; otherwise the candidates are
            // the junction, the overpass middle and the deck's mainland end, and the nearest z
            // wins. Example: (-18, 10.5, 100) is 187, 80 and 36 from those three, so it gets point
            // 5.
            int first = p.x > -9.5f ? 1 : 3;
            int lastIdx = p.x > -9.5f ? 2 : chain.Length - 2;
            int best = first;
            float bestDist = 1e9f;
            for (int i = first; i <= lastIdx; i++)
            {
                var dz = Mathf.Abs(chain[i].z - p.z);
                if (dz < bestDist) { bestDist = dz; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Rewrites a tracked mover's destination only when its position and the destination map to
        /// different chain points; otherwise dest is left untouched and redirected stays false.
        /// </summary>
        public static void OnSetDestination(NPCMovement m, ref Vector3 dest, ref bool redirected)
        {
            redirected = false;
            if ((movers.Count == 0 && extra.Count == 0) || !Gate.S.bridgeRepaired) return;
            if (!movers.TryGetValue(m.Pointer, out var rec) && !extra.TryGetValue(m.Pointer, out rec)) return;
            var pos = m.transform.position;
            var chain = Chain;
            int last = chain.Length - 1;
            int from = Progress(pos);
            // Any island destination targets the deck end, so the walker heads for the bridge
            // rather than straight at the target.
            int to = SideOf(dest) == Side.Island ? last : Progress(dest);
            if (from == to || (to == 0 && from == 0)) return;
            var next = to > from ? chain[from + 1] : chain[from - 1];
            // Away from the current point and not yet nearer the next one: go back to the current point first.
            if (to > from && from > 0 && from + 1 <= last
                && (pos - chain[from]).sqrMagnitude > 9f
                && (pos - chain[from + 1]).sqrMagnitude > (chain[from] - chain[from + 1]).sqrMagnitude)
                next = chain[from];
            // The same rule applies going down: the mover is more than 3 units (squared 9) from
            // the current point and farther from the previous point than the two points are apart.
            if (to < from
                && (pos - chain[from]).sqrMagnitude > 9f
                && (pos - chain[from - 1]).sqrMagnitude > (chain[from] - chain[from - 1]).sqrMagnitude)
                next = chain[from];
            // One step short of a destination that is not the deck end, the real destination is
            // used instead of the chain point.
            if (to == from + 1 && to < last) next = dest;
            // Snaps the target onto the navmesh within 3 units; if no navmesh is found, the raw
            // point is kept.
            if (NavMesh.SamplePosition(next, out var hit, 3f, NavMesh.AllAreas)) next = hit.position;

            var key = m.Pointer;
            // A target within 1 unit of the recorded one keeps the old timestamp and position, so
            // the minute counts from when that target was first given.
            if (repeats.TryGetValue(key, out var prev) && (prev.Item1 - next).sqrMagnitude < 1f)
            {
                // Same target for over a minute without moving: put them there.
                if (Time.unscaledTime - prev.Item3 > 60f)
                {
                    // Warps only if the mover moved less than 3 units in that minute; the record
                    // is renewed either way, so the next check comes a minute later.
                    if ((pos - prev.Item2).magnitude < 3f)
                    {
                        // A warp that throws is ignored but still counted below.
                        try { m.Warp(next); } catch { }
                        WarpAssists++;
                        BreakwaterMod.Log.Msg($"bridge walkers: {rec.Name} made no progress towards {Util.V(next)} for a minute - put there");
                    }
                    repeats[key] = (next, pos, Time.unscaledTime);
                }
            }
            else repeats[key] = (next, pos, Time.unscaledTime);

            dest = next;
            redirected = true;
            Redirects++;
            // Every redirect turns the speed boost on; Tick turns it off away from the bridge
            // ends.
            Speed(rec, true);
            LastRedirect = $"{rec.Name} at {Util.V(pos)} (point {from}) going to point {to}: next {Util.V(next)}";
        }

        public static void Speed(IslandNpcs.Rec r, bool on)
        {
            nint key = r.npc.Pointer;
            if (on == fast.Contains(key)) return;
            try
            {
                r.npc.Movement.SpeedController.SetSpeedMultiplier(on ? 2.2f : 1f);
                // The set changes only if the multiplier call did not throw, so a failed call is
                // tried again next time.
                if (on) fast.Add(key); else fast.Remove(key);
            }
            catch { }
        }

        public static void Tick()
        {
            // Runs at most every two seconds of unscaled time, and only for commuters, not
            // visitors.
            if (movers.Count == 0 || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 2f;
            foreach (var r in movers.Values)
            {
                if (r?.go == null) continue;
                var pos = r.go.transform.position;
                var side = SideOf(pos);
                nint key = r.npc.Pointer;
                // A crossing is counted whenever a mover last seen on the overpass is now off it,
                // at either end.
                if (lastSide.TryGetValue(key, out var prev) && prev != side && side != Side.Overpass && prev == Side.Overpass)
                {
                    Crossings++;
                    BreakwaterMod.Log.Msg($"bridge walkers: {r.Name} crossed to the {side} at {Util.V(pos)}");
                }
                // After every tick the stored side equals the current one.
                if (side != Side.Overpass || !lastSide.ContainsKey(key)) lastSide[key] = side;
                else if (prev != Side.Overpass) lastSide[key] = Side.Overpass;
                // Back to normal speed once clear of both ends of the bridge.
                if (side != Side.Overpass && (pos - DeckIsland).sqrMagnitude > 1600f && (pos - RampRoad).sqrMagnitude > 625f)
                    Speed(r, false);
            }
        }

        /// <summary>
        /// Lists each commuter with the side it stands on now; visitors are left out.
        /// </summary>
        public static IEnumerable<(IslandNpcs.Rec, Side)> Where()
        {
            foreach (var r in movers.Values)
                yield return (r, SideOf(r.go.transform.position));
        }
    }
}
