using System.Collections;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.AI;

namespace Breakwater;

/// <summary>
/// AutoTest mode "overpass", a bare mode (no island): builds the approach over the game's overpass
/// and reports the deck slabs, the ramp profile segments, paths from the street onto the deck and
/// a walk up the ramp. Results go through Util.R as PASS/FAIL lines and end with a SUMMARY
/// line.
/// </summary>
public static class OverpassTests
{
    private static int pass, fail;

    private static void P(string s) { pass++; Util.R("PASS " + s); }
    private static void F(string s) { fail++; Util.R("FAIL " + s); }

    private static readonly Vector3 Street = new(-3f, 0.5f, -42f);
    private static readonly Vector3 OverpassMid = new(-18.5f, 10.6f, 60f);
    private static readonly Vector3 RampTop = new(-6.5f, 10.2f, -86.5f);

    public static IEnumerator Run()
    {
        pass = fail = 0;
        Util.R(OverpassCollision.ResurfaceReport);
        Approach.Build();
        Util.R(Approach.Report);
        yield return Util.Wait(1f);

        // Every lowered slab's box now tops out at its road.
        int slabs = OverpassSurface.SlabsLowered, off = 0;
        var overpass = GameObject.Find("Map/Hyland Point/Overpass");
        if (overpass != null)
            foreach (var col in overpass.GetComponentsInChildren<BoxCollider>(true))
            {
                var mf = col.GetComponent<MeshFilter>();
                var mr = col.GetComponent<MeshRenderer>();
                if (mf != null && mf.sharedMesh != null && mr != null && Mathf.Abs(col.bounds.max.y - mr.bounds.max.y) > 0.01f) off++;
            }
        if (slabs > 0 && off == 0) P($"{slabs} deck slabs lowered to the visible road bed");
        else F($"deck slabs: {slabs} lowered, {off} off their road bed");

        // The ramp profile: a chain of segments from the road foot up to the ramp top.
        var segs = OverpassSurface.RampSegments;
        int breaks = 0, falls = 0;
        for (int i = 0; i < segs.Count; i++)
        {
            if (i > 0 && (segs[i].a - segs[i - 1].b).sqrMagnitude > 1e-4f) breaks++;
            if (segs[i].b.y < segs[i].a.y - 0.01f) falls++;
        }
        string profile = segs.Count > 0
            ? $"{segs.Count} ramp segments from {Util.V(segs[0].a)} to {Util.V(segs[segs.Count - 1].b)}, {breaks} breaks, {falls} falling"
            : "no ramp segments";
        if (segs.Count > 0 && breaks == 0 && falls == 0 && segs[0].a.y < 1f && Mathf.Abs(segs[0].a.z + 42.5f) < 1f
            && Mathf.Abs(segs[segs.Count - 1].b.y - 10.2f) < 0.5f && Mathf.Abs(segs[segs.Count - 1].b.z + 86.5f) < 1f) P(profile);
        else F(profile);

        PathCheck("street->overpass deck", Street, OverpassMid);
        PathCheck("ramp top->overpass deck", RampTop, OverpassMid);
        yield return RampWalk();

        // Removing the approach puts the slabs back where the game had them.
        Approach.Remove();
        int raised = 0;
        if (overpass != null)
            foreach (var col in overpass.GetComponentsInChildren<BoxCollider>(true))
            {
                var mr = col.GetComponent<MeshRenderer>();
                if (col.GetComponent<MeshFilter>() != null && mr != null && col.bounds.max.y > mr.bounds.max.y + 0.01f) raised++;
            }
        if (OverpassSurface.SlabsLowered == 0 && OverpassSurface.RampSegments.Count == 0 && raised == slabs) P($"approach removed: {raised} deck slabs back at the game's height");
        else F($"approach removed: {raised} of {slabs} deck slabs back at the game's height, {OverpassSurface.RampSegments.Count} ramp segments left");
        Util.R($"SUMMARY pass={pass} fail={fail}");
    }

    /// <summary>
    /// From the mainland road at the foot of the overpass up the ramp to the landing, moving the
    /// player's CharacterController as walking input would. Stuck means 2.5 s without getting 0.2 m
    /// closer to the next point.
    /// </summary>
    private static IEnumerator RampWalk()
    {
        var cc = Player.Local.GetComponentInChildren<CharacterController>(true);
        if (cc == null) { F("no CharacterController"); yield break; }
        try { PlayerSingleton<PlayerMovement>.Instance.Teleport(new Vector3(-3, 0.3f, -37), Quaternion.LookRotation(Vector3.back), true); } catch { }
        yield return Util.Wait(1f);
        float maxY = cc.transform.position.y;
        string stuck = null;
        foreach (var target in new[] { new Vector3(-3, 0, -44), new Vector3(-3, 0, -52), new Vector3(-4, 0, -66), new Vector3(-4, 0, -84) })
        {
            float t = 0f, best = 1e9f, lastProg = 0f;
            while (true)
            {
                var to = target - cc.transform.position; to.y = 0;
                if (to.magnitude < 0.6f) break;
                cc.Move(to.normalized * 3.2f * Time.deltaTime + Vector3.down * 0.05f);
                maxY = Mathf.Max(maxY, cc.transform.position.y);
                if (to.magnitude < best - 0.2f) { best = to.magnitude; lastProg = t; }
                t += Time.deltaTime;
                if (t - lastProg > 2.5f) { stuck = $"stuck at {Util.V(cc.transform.position)} heading to z {target.z}"; break; }
                yield return null;
            }
            if (stuck != null) break;
        }
        var end = cc.transform.position;
        if (stuck == null && end.y > 9f) P($"player walked from the road up the ramp to {Util.V(end)} (max y {maxY:F1})");
        else F("ramp walk failed: " + (stuck ?? $"ended at {Util.V(end)}"));
    }

    private static void PathCheck(string what, Vector3 from, Vector3 to)
    {
        var path = new NavMeshPath();
        var filter = new NavMeshQueryFilter { agentTypeID = 0, areaMask = NavMesh.AllAreas };
        if (!NavMesh.SamplePosition(from, out var a, 4f, filter) || !NavMesh.SamplePosition(to, out var b, 4f, filter))
        { F($"{what}: endpoints not on navmesh"); return; }
        NavMesh.CalculatePath(a.position, b.position, filter, path);
        var corners = path.corners;
        float len = 0;
        for (int i = 1; i < corners.Length; i++) len += Vector3.Distance(corners[i - 1], corners[i]);
        var summary = $"{what}: {path.status}, {len:F0} m, {corners.Length} corners";
        if (path.status == NavMeshPathStatus.PathComplete) P(summary);
        else F(summary);
    }
}
