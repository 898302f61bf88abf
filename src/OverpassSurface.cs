using UnityEngine;

namespace Breakwater;

/// <summary>Lowers the overpass deck slabs to the visible road bed and gives the ramp profile.</summary>
public static class OverpassSurface
{
    public static List<(Vector3 a, Vector3 b)> RampSegments = new List<(Vector3 a, Vector3 b)>();
    public static int SlabsLowered;
    // Each lowered slab's box and the centre it had, so Restore can put it back.
    static readonly List<(BoxCollider col, Vector3 centre)> lowered = new List<(BoxCollider col, Vector3 centre)>();
    // The ramp's centre line is sampled every 4 m, from the road foot to the ramp top.
    const float RampX = -4f, FootZ = -42.5f, TopZ = -86.5f, RampStep = 4f;

    public static void Apply(Transform root)
    {
        // Undoes a previous Apply first, so a slab is never lowered twice.
        Restore();
        var overpass = GameObject.Find("Map/Hyland Point/Overpass");
        if (overpass == null) return;
        Transform ramp = null;
        foreach (var t in overpass.GetComponentsInChildren<Transform>(true))
            if (t.name == "Overpass Ramp") { ramp = t; break; }
        foreach (var col in overpass.GetComponentsInChildren<BoxCollider>(true))
        {
            if (col == null || col.isTrigger || (ramp != null && col.transform.IsChildOf(ramp))) continue;
            // A deck slab is a box with its own road mesh; the top of that mesh is the visible road bed.
            var mf = col.GetComponent<MeshFilter>();
            var mr = col.GetComponent<MeshRenderer>();
            if (mf == null || mf.sharedMesh == null || mr == null) continue;
            float top = col.bounds.max.y, bed = mr.bounds.max.y;
            // Where the island's own ground lies under the slab, that ground is the road bed, so
            // the approach boxes meet the new surface.
            if (root != null && Highest(new Vector3(col.bounds.center.x, top + 5f, col.bounds.center.z), root, out var ground)) bed = ground.y;
            // Slabs are only lowered, never raised; a centimetre is taken as level.
            if (top - bed <= 0.01f) continue;
            lowered.Add((col, col.center));
            col.center += col.transform.InverseTransformVector(Vector3.down * (top - bed));
        }
        SlabsLowered = lowered.Count;
        if (ramp == null) return;
        // Each sample is the highest ramp surface under the centre line; a miss breaks the chain.
        int n = Mathf.RoundToInt((FootZ - TopZ) / RampStep);
        Vector3? prev = null;
        for (int i = 0; i <= n; i++)
        {
            Vector3? p = Highest(new Vector3(RampX, 30f, FootZ - i * RampStep), ramp, out var hit) ? hit : null;
            if (prev.HasValue && p.HasValue) RampSegments.Add((prev.Value, p.Value));
            prev = p;
        }
    }

    /// <summary>
    /// The nearest hit straight down from a point, within 40 m, on a collider under the given
    /// transform. RaycastAll returns its hits in no particular order.
    /// </summary>
    static bool Highest(Vector3 from, Transform under, out Vector3 point)
    {
        point = default;
        float best = float.PositiveInfinity;
        foreach (var h in Physics.RaycastAll(from, Vector3.down, 40f, -1, QueryTriggerInteraction.Ignore))
            if (h.collider != null && h.collider.transform.IsChildOf(under) && h.distance < best) { best = h.distance; point = h.point; }
        return best < float.PositiveInfinity;
    }

    public static void Restore()
    {
        foreach (var (col, centre) in lowered)
            if (col != null) col.center = centre;
        lowered.Clear();
        SlabsLowered = 0;
        RampSegments.Clear();
    }
}
