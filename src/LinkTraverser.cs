using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Il2CppInterop.Runtime;
using Object = UnityEngine.Object;

namespace Breakwater;

// Walks the agents that are on one of our off-mesh links and drives them as their
// feet move. A detached mesh component, whatever its link settings say, never moves an
// NPC across the link: the agent stops there for good. So for every on-link agent on a
// segment of our registry, advance transform.position along the segment ourselves, at
// the agent's own speed, and call CompleteOffMeshLink when they arrive. Only our own
// segments are touched: an island that registers none moves nobody.
public static class LinkTraverser
{
    public struct Seg
    {
        public Vector3 a, b;
        public Seg(Vector3 a, Vector3 b)
        { this.a = a; this.b = b; }
    }
    readonly static List<Seg> ours = new List<Seg>();
    /// <summary>
    /// Keyed by the agent's native pointer, so one IL2CPP object maps to one trip whichever managed
    /// wrapper is seen.
    /// </summary>
    readonly static Dictionary<nint, Trip> active = new Dictionary<nint, Trip>();
    static NavMeshAgent[] agents = new NavMeshAgent[0];
    static float nextScan;

    class Trip
    {
        public NavMeshAgent agent;
        public Vector3 from, to;
        public float t, len;
    }

    public static int Completed;

    // True while any agent is being walked across one of our links.
    public static bool Busy
    {
        get { return active.Count > 0; }
    }

    public static void Register(Vector3 a, Vector3 b)
    {
        foreach (var s in ours)
            if (Near(s.a, a) && Near(s.b, b)) return;   // idempotent
        ours.Add(new Seg(a, b));
    }
    public static void Clear() { ours.Clear(); active.Clear(); }

    static bool IsOurs(Vector3 s, Vector3 e)
    {
        foreach (var seg in ours) if (Near(s, seg.a) && Near(e, seg.b) || Near(s, seg.b) && Near(e, seg.a)) return true;
        return false;
    }

    static bool Near(Vector3 p, Vector3 q)
    {
        var d = p - q;
        // Height differences count half, so the 5 m tolerance reaches 10 m vertically.
        d.y *= 0.5f;
        return d.magnitude < 5f;
    }

    public static void Update()
    {
        if (ours.Count == 0) return;
        // The scene scan runs every 6 s at most; agents spawned in between are picked up at the
        // next scan.
        if (Time.unscaledTime > nextScan)
        {
            agents = Object.FindObjectsOfType<NavMeshAgent>();
            nextScan = Time.unscaledTime + 6f;
        }
        foreach (var a in agents)
        {
            if (a == null || !a.isActiveAndEnabled || !a.isOnNavMesh || !a.isOnOffMeshLink) continue;
            var p = a.Pointer;
            if (active.ContainsKey(p)) continue;
            var data = a.currentOffMeshLinkData;
            if (!IsOurs(data.startPos, data.endPos)) continue;
            var from = a.transform.position;
            // Link ends lie on the mesh surface, so the target is raised by baseOffset to match
            // the transform's height.
            active[p] = new Trip { agent = a, from = from, to = data.endPos + Vector3.up * a.baseOffset,
                                   len = Mathf.Max(0.5f, Vector3.Distance(from, data.endPos)) };
        }
        if (active.Count == 0) return;
        // Removals wait until after the loop because the dictionary cannot change while it is
        // enumerated.
        var done = new List<nint>();
        foreach (var kv in active)
        {
            var t = kv.Value;
            // A destroyed agent or one that left the link some other way drops its trip without
            // completing.
            if (t.agent == null || !t.agent.isOnOffMeshLink) { done.Add(kv.Key); continue; }
            float spd = Mathf.Max(1.4f, t.agent.speed);
            // Example: len 7 m at speed 3.5 adds 0.5 per second, so the crossing takes 2 s.
            t.t += Time.deltaTime * spd / t.len;
            t.agent.transform.position = Vector3.Lerp(t.from, t.to, Mathf.Clamp01(t.t));
            if (t.t >= 1f) { t.agent.CompleteOffMeshLink(); Completed++; done.Add(kv.Key); }
        }
        foreach (var k in done) active.Remove(k);
    }
}
