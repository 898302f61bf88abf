/*
 * Builds a runtime NavMesh over the overpass from the overpass's solid box colliders plus boxes
 * laid along the ramp profile, then adds paired NavMesh links from the road to the ramp and from
 * the ramp top to the deck. The state lives in static fields: data, inst, the rampLinks list and
 * the Report text. Build always calls Remove first, which drops the links and the navmesh and
 * restores OverpassSurface, so repeated builds do not stack. AddRampLinks can also be called by
 * itself, and it needs inst to be valid.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;

namespace Breakwater;

public static class Approach
{
    public static string Report = "";
    static NavMeshData data;
    static NavMeshDataInstance inst;

    /// <summary>
    /// Makes a slab whose long local z axis runs from top to bottom. The centre is lowered by half
    /// the thickness along the slab's own up axis, so the walkable top face lies on the top-bottom
    /// line. The extra 0.12 m of length makes consecutive segments overlap by about 0.06 m at each
    /// end. For example, top (0,1,0), bottom (0,1,10) and th 0.35 give a centre of (0,0.825,5) and
    /// a size of (width,0.35,10.12).
    /// </summary>
    static NavMeshBuildSource Box(Vector3 top, Vector3 bottom, float width, float th)
    {
        var d = bottom - top;
        var rot = Quaternion.LookRotation(d.normalized, Vector3.up);
        var c = (top + bottom) / 2f - rot * Vector3.up * (th / 2f);
        return new NavMeshBuildSource
        {
            shape = NavMeshBuildSourceShape.Box,
            size = new Vector3(width, th, d.magnitude + 0.12f),
            transform = Matrix4x4.TRS(c, rot, Vector3.one),
            area = 0
        };
    }

    public static void Build()
    {
        Remove();
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        GameObject root = GameObject.Find("Map/Hyland Point/Overpass");
        if (root == null) { Report = "approach: Overpass root not found"; BreakwaterMod.Log.Warning(Report); return; }
        // Lower the deck slabs to the visible road bed.
        OverpassSurface.Apply(Island.Root != null ? Island.Root.transform : null);
        // Collect navmesh-modifier box colliders (the road-fence fix).
        var sources = new Il2CppSystem.Collections.Generic.List<NavMeshBuildSource>();
        // Only added, junction and the two skipped counters appear in Report; boxes dropped by the
        // area check are not counted anywhere.
        int added = 0, junction = 0, skippedBlocker = 0, skippedRamp = 0;
        // The true argument also collects colliders on inactive children.
        foreach (var col in root.GetComponentsInChildren<BoxCollider>(true))
        {
            if (col == null || col.isTrigger) continue;
            if (IsBlocker(col.transform)) { skippedBlocker++; continue; }
            // Ramp boxes are replaced by the profile segments added below; only the ones named
            // Concrete are kept.
            if (Under(col.transform, "Overpass Ramp") && col.gameObject.name != "Concrete") { skippedRamp++; continue; }
            var wc = col.transform.TransformPoint(col.center);
            // The test uses the collider centre in world space, so a box that is partly inside
            // this rectangle is kept or dropped as a whole.
            if (wc.z < -100f || wc.z > 147f || wc.x < -34f || wc.x > 8f) continue;
            // Raised boxes inside this small x/z window are left out, which keeps an opening in
            // the walkable surface there.
            if (wc.x > -14f && wc.x < -8f && wc.z > -95f && wc.z < -80f && wc.y > 10f) { junction++; continue; }
            sources.Add(new NavMeshBuildSource
            {
                shape = NavMeshBuildSourceShape.Box,
                size = col.size,
                transform = col.transform.localToWorldMatrix * Matrix4x4.Translate(col.center),
                area = 0
            });
            added++;
        }
        // Approach road ribbons along the ramp profile.
        foreach (var (a, b) in OverpassSurface.RampSegments)
        {
            sources.Add(Box(a, b, 9.8f, 0.35f));
        }
        var settings = NavMesh.GetSettingsByID(0);
        // The bounds span x -36..10, y -13..17 and z -106..150, which contains the x -34..8 and z
        // -100..147 collider filter above.
        var bounds = new Bounds(new Vector3(-13f, 2f, 22f), new Vector3(46f, 30f, 256f));
        // The sources are already in world space, so the mesh is built with a zero position and
        // identity rotation.
        data = NavMeshBuilder.BuildNavMeshData(settings, sources, bounds, Vector3.zero, Quaternion.identity);
        // If the build returns null, inst keeps its default value, and both Report and
        // AddRampLinks see it as not valid.
        if (data != null) inst = NavMesh.AddNavMeshData(data);
        // The links are added after the navmesh, because AddRampLinks samples positions on it.
        string links = AddRampLinks();
        sw.Stop();
        Report = $"approach navmesh: {added} overpass boxes ({OverpassSurface.SlabsLowered} deck slabs at visible road height, {junction} junction parapet boxes left open, {skippedBlocker} road-blocker and {skippedRamp} native ramp boxes excluded) + {OverpassSurface.RampSegments.Count} ramp profile segments, valid={inst.valid}, {links}, {sw.ElapsedMilliseconds} ms";
        BreakwaterMod.Log.Msg(Report);
    }

    static bool Under(Transform t, string name)
    {
        for (var u = t; u != null; u = u.parent) if (u.name == name) return true;
        return false;
    }

    static bool IsBlocker(Transform t)
    {
        for (var u = t; u != null; u = u.parent) if (u.name.StartsWith("RoadBlocker4")) return true;
        return false;
    }

    // Ramp access: runtime NavMesh links between the road and the ramp, and between the ramp top and the deck.
    static readonly List<NavMeshLinkInstance> rampLinks = new List<NavMeshLinkInstance>();

    /// <summary>
    /// Adds two links, one in each direction, even though each is marked bidirectional, and keeps
    /// both instances so RemoveRampLink can delete them. A costModifier of -1 makes the links use
    /// the area's own cost.
    /// </summary>
    static void Pair(Vector3 a, Vector3 b)
    {
        var d = new NavMeshLinkData { startPosition = a, endPosition = b, width = 2.0f, costModifier = -1f, bidirectional = true, area = 0, agentTypeID = 0 };
        rampLinks.Add(NavMesh.AddLink(d));
        var r = d;
        r.startPosition = b;
        r.endPosition = a;
        rampLinks.Add(NavMesh.AddLink(r));
        LinkTraverser.Register(a, b);
    }

    public static string AddRampLinks()
    {
        // Clears earlier links first, so calling this again replaces the links instead of adding
        // more.
        RemoveRampLink();
        // Withheld while the bridge is not repaired.
        if (!Gate.S.bridgeRepaired) return "ramp link withheld (bridge closed: NPCs stay off the overpass)";
        if (!inst.valid) return "approach navmesh missing";
        var f = new NavMeshQueryFilter { agentTypeID = 0, areaMask = -1 };
        // Snaps a fixed point at the ramp foot onto any navmesh area within 1.5 m, for agent type
        // 0. The ramp end itself is used without sampling.
        if (!NavMesh.SamplePosition(new Vector3(-3f, 0.05f, -42.5f), out var road, 1.5f, f)) return "no native Humanoid road at the ramp foot";
        var rampEnd = new Vector3(-3f, 0.1f, -46.5f);
        Pair(road.position, rampEnd);
        var msg = "";
        // Both ends must be found within 2 m. Otherwise only the road-ramp pair exists, and the
        // count reads 2/2 at most instead of 4/4.
        if (NavMesh.SamplePosition(new Vector3(-6.5f, 10.2f, -86.5f), out var top, 2f, f) && NavMesh.SamplePosition(new Vector3(-14.5f, 10.2f, -86.5f), out var deck, 2f, f))
        {
            Pair(top.position, deck.position);
            msg = "; ramp top " + Util.V(top.position) + " <-> deck " + Util.V(deck.position);
        }
        else msg = "; ramp top link: no navmesh at one end";
        int valid = 0;
        foreach (var l in rampLinks) if (l.valid) valid++;
        return $"ramp links {valid}/{rampLinks.Count} valid: road {Util.V(road.position)} <-> ramp {Util.V(rampEnd)}{msg}";
    }

    public static void RemoveRampLink()
    {
        foreach (var l in rampLinks) if (l.valid) NavMesh.RemoveLink(l);
        rampLinks.Clear();
    }

    public static NavMeshLinkInstance AddTestLink(Vector3 a, Vector3 b, float width)
    {
        return NavMesh.AddLink(new NavMeshLinkData { startPosition = a, endPosition = b, width = width, costModifier = -1f, bidirectional = true, area = 0, agentTypeID = 0 });
    }

    public static void Remove()
    {
        RemoveRampLink();
        // Order matters here: the links go first, then the navmesh instance, whose handle is reset
        // so that valid reads false, then the data asset, and last the deck slabs are put back.
        if (inst.valid) NavMesh.RemoveNavMeshData(inst);
        inst = default;
        if (data != null) { UnityEngine.Object.Destroy(data); data = null; }
        OverpassSurface.Restore();
    }
}
