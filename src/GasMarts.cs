using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Il2CppFishNet.Object;
using Il2CppSystem.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Il2Collections = Il2CppSystem.Collections.Generic;

namespace Breakwater;

/// Gas marts you can walk into. The game's *Gas-Mart* is copied to each site, stripped of its scripts and
/// network objects, and its statically batched meshes are rebuilt or redrawn so the copy shows where it stands.
public static class GasMarts
{
    public const string Source = "Map/Hyland Point/Region_Westville/Slums Gas Station";

    /// Where a copy goes, and the way it faces. Height is wherever the ground is under that spot.
    public static readonly (string name, Vector3 place, float yaw)[] Sites =
    {
        ("Gas-Mart (Lantern Pier)", new Vector3(180, 0, 392), 180),
        ("Gas-Mart (Foundry)", new Vector3(-76, 0, 361), 90),
    };

    //                       clerk name   shift start and end, in minutes of the day
    public static readonly List<(string who, int start, int end)> Clerks = new();

    public static readonly List<Mart> All = new();
    static readonly Dictionary<int, float> siteY = new();
    public static string Report = "gas marts not built";

    public class Mart
    {
        public string name;
        public GameObject go;
        public Vector3 stand, counter, home;
        public Quaternion face;
    }
    /// A submesh taken out of the copy's batches and drawn by us each frame.
    struct Draw
    {
        public Mesh mesh;
        public int sub;
        public Material mat;
        public Matrix4x4 m;
        public int layer;
        public int mart;
        public Bounds b;
        public bool shadow;
        public float range2;
    }
    public const float DrawDistance = 140;
    static readonly List<Draw> draws = new();
    /// Per mart, "are you within `DrawDistance` of it", refreshed once a frame in `Update`.
    static readonly bool[] near = new bool[8];
    static readonly Plane[] planes = new Plane[6];

    static bool shown = true;
    public static bool DrawsOff;
    /// One moved batch root per source batch root, for the renderers drawn from a moved root.
    static readonly Dictionary<nint, Transform> roots = new();
    /// Each mesh's vertex data, read once per source mesh instead of once per renderer.
    static readonly Dictionary<nint,
        (Vector3[] v, Vector3[] n, Vector2[] uv, Vector4[] t)> arrays = new();
    static readonly Dictionary<(int mesh, int sub), Mesh> cut = new();
    static int extracted;
    static int rerooted;

    /// The first transform by that name in the hierarchy.
    static Transform Deep(Transform t, string name)
    {
        Transform best = null;
        // Includes t itself and inactive children. Returns null when no match is found.
        foreach (var c in t.GetComponentsInChildren<Transform>(true))
            if (c.name == name) { best = c; break; }
        return best;
    }
    /// The ground height under a spot, or the fallback if nothing is hit.
    static float GroundY(Vector3 p, float fallback)
    {
        // A 60 m ray down from y = 30, so only ground between 30 and -30 is found.
        if (Physics.Raycast(new Vector3(p.x, 30, p.z), Vector3.down, out var hit, 60,
                1 << Island.Config.groundLayer | 1 << Island.Config.solidLayer, QueryTriggerInteraction.Ignore))
            return hit.point.y;
        return fallback;
    }
    /// One shop, in the world as this copy stands, or false if it cannot be found.
    public static bool Spots(int k, out Vector3 stand, out Quaternion face, out Vector3 home)
    {
        stand = home = Vector3.zero; face = Quaternion.identity;
        var src = GameObject.Find(Source);
        if (src == null || k >= Sites.Length) return false;
        var sp = Deep(src.transform, "Gas station worker stand point");
        var counter = Deep(src.transform, "Counter");
        var door = Deep(src.transform, "Classical Wooden door");
        if (sp == null) return false;
        var (r, pos) = Place(src, k);
        // The source's points are moved into the copy by the copy's matrix against the source's.
        var m = Matrix4x4.TRS(pos, r, src.transform.lossyScale) * src.transform.worldToLocalMatrix;
        stand = m.MultiplyPoint3x4(sp.position);
        Vector3 to = (counter != null ? m.MultiplyPoint3x4(counter.position) : stand + r * Vector3.forward) - stand;
        // Flattened so only yaw remains. When the counter is within about 0.1 m of the stand
        // point, the site's forward is used.
        to.y = 0; face = Quaternion.LookRotation(to.sqrMagnitude > 0.01f ? to.normalized : r * Vector3.forward);
        home = door != null ? m.MultiplyPoint3x4(door.position) : stand;
        return true;
    }
    static (Quaternion, Vector3) Place(GameObject src, int k)
    {
        var (_, pos, yaw) = Sites[k];
        var r = Quaternion.Euler(0, yaw, 0) * src.transform.rotation;
        float gy;
        // Cached per site so Build and Spots place the copy at the same height and cast the ray
        // only once. Clear empties the cache.
        if (!siteY.TryGetValue(k, out gy))
            { gy = GroundY(pos, -3.65f) - 0.35f; siteY[k] = gy; }
        return (r, new Vector3(pos.x, gy, pos.z));
    }

    public static void Build(Transform parent)
    {
        Clear();
        var report = new StringBuilder();
        var src = GameObject.Find(Source);
        if (src == null) { Report = "gas marts: no " + Source; BreakwaterMod.Log.Warning(Report); return; }
        for (int k = 0; k < Sites.Length; k++) try
        {
        var (rot, pos) = Place(src, k);
        // Each copy gets its own moved roots and counts. Otherwise a second site would reuse the
        // first site's roots.
        roots.Clear(); extracted = rerooted = 0;

        // Instantiated under an inactive holder so nothing runs before we have stripped it: instantiating an
        // active object fires its Awake/OnEnable.
        var holder = new GameObject("BW holder (gas mart)"); holder.SetActive(false);
        // Instantiated with DestroyImmediate below rather than Destroy, because Destroy is
        // deferred to the end of the frame and the scripts would still be present when the copy
        // turns active.
        var go = UnityEngine.Object.Instantiate(src, holder.transform);
        go.name = "BW " + Sites[k].name;

        foreach (var n in go.GetComponentsInChildren<NetworkObject>(true))
            if (n != null) UnityEngine.Object.DestroyImmediate(n.gameObject);
        foreach (var bad in new[] { "Fences", "Proximity trigger" })
        {
            var t = Deep(go.transform, bad);
            if (t != null) UnityEngine.Object.DestroyImmediate(t.gameObject);
        }
        int stripped = 0;
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (mb == null) continue;
            string tn = mb.GetIl2CppType().Name;
            // These two stay on the copy.
            if (tn == "MaterialTag" || tn == "UniversalAdditionalLightData") continue;
            UnityEngine.Object.DestroyImmediate(mb); stripped++;
        }
        var content = Deep(go.transform, "Shop (Content Disabler)");
        // Turned on here, because the copy keeps no script that could turn it on later.
        if (content != null) content.gameObject.SetActive(true);

        go.transform.SetParent(parent, true);
        go.transform.SetPositionAndRotation(pos, rot);
        go.transform.localScale = src.transform.lossyScale;
        // The copy has already left the holder, so this destroys only the empty holder.
        UnityEngine.Object.Destroy(holder);
        go.SetActive(true);

        // The copy's batched renderers still draw the source's combined geometry, so each is either cut out
        // into a mesh of its own, put under a moved batch root, or disabled and drawn by `Update`.
        var m = go.transform.localToWorldMatrix * src.transform.worldToLocalMatrix;
        int kept = 0;
        foreach (var t in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (!t.isPartOfStaticBatch) continue;
            var mf = t.GetComponent<MeshFilter>(); if (mf == null || mf.sharedMesh == null) continue;
            var mats = t.sharedMaterials;
            int start = t.subMeshStartIndex;
            if (Extract(t, mf, m, mats, start))
            {
                t.enabled = false;
                kept++; extracted++;
            }
            else if (Reroot(go, t, mf, m, mats, start))
            {
                kept++; rerooted++;
            }
            else
            {
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || start + i >= mf.sharedMesh.subMeshCount) continue;
                    var sm = mf.sharedMesh.GetSubMesh(start + i);
                    var b = sm.bounds;
                    Bounds box = new(m.MultiplyPoint3x4(b.center), Vector3.zero);
                    // The 8 corners of the submesh box, one sign per bit of c, moved by m and
                    // wrapped in a world box.
                    for (int c = 0; c < 8; c++) box.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1))));
                    draws.Add(new() { mesh = mf.sharedMesh, sub = start + i, mat = mats[i], m = m,
                        layer = t.gameObject.layer, mart = All.Count, b = box, shadow = box.size.magnitude > 4,
                        range2 = Mathf.Pow(Mathf.Clamp(box.size.magnitude * 12, 15, DrawDistance), 2) });
                }
                t.enabled = false;
                kept++;
            }
        }
        // Pins the highest detail level on every LOD group.
        foreach (var l in go.GetComponentsInChildren<LODGroup>(true)) l.ForceLOD(0);

        // Runs after Place has cached this site's height, so the spots match the copy.
        Spots(k, out var stand, out var face, out var home);
        var ct = Deep(go.transform, "Counter");
        All.Add(new() { name = Sites[k].name, go = go, stand = stand,
            counter = ct != null ? ct.position : stand, home = home, face = face });

        int cols = go.GetComponentsInChildren<Collider>(true).Length;
        report.Append($" [{Sites[k].name} at {Util.V(pos)} yaw {Sites[k].yaw}: {kept} baked renderers" +
            $" ({extracted} cut out of the batch, {rerooted} drawn from a moved batch root, the rest redrawn)," +
            $" {cols} colliders, {stripped} scripts left out, till {Util.V(stand)}]");
        } catch (System.Exception e) { report.Append($" [{Sites[k].name}: {e.Message.Split('\n')[0]}]"); }

        // The vertex cache and roots are needed only while building.
        arrays.Clear(); roots.Clear();
        Report = $"gas marts: {All.Count} copies of the game's Gas-Mart:" + report;
        BreakwaterMod.Log.Msg(Report);
    }

    public static void SetShown(bool on)
    {
        shown = on;
        foreach (var m in All) if (m.go != null) m.go.SetActive(on);
    }

    /// Puts a batched renderer under a batch root moved with the copy, gives it bounds from its own
    /// submeshes moved by `m`, and turns it back on.
    static bool Reroot(GameObject holder, MeshRenderer t, MeshFilter mf, Matrix4x4 m, Material[] mats, int start)
    {
        try
        {
            var rt = t.staticBatchRootTransform;
            // Renderers with no batch root share the IntPtr.Zero key.
            var key = rt != null ? rt.Pointer : IntPtr.Zero;
            // A root destroyed by Unity compares equal to null and is made again.
            if (!roots.TryGetValue(key, out var root) || root == null)
            {
                var wm = m * (rt != null ? rt.localToWorldMatrix : Matrix4x4.identity);
                var r = new GameObject("BW batch root"); r.transform.SetParent(holder.transform, true);
                r.transform.SetPositionAndRotation(wm.MultiplyPoint3x4(Vector3.zero), wm.rotation);
                root = r.transform; roots[key] = root;
            }
            t.staticBatchRootTransform = root;
            var mesh = mf.sharedMesh; var bb = default(Bounds); bool any = false;
            for (int i = 0; i < mats.Length && start + i < mesh.subMeshCount; i++)
            {
                var b = mesh.GetSubMesh(start + i).bounds;
                for (int c = 0; c < 8; c++)
                {
                    var p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1)));
                    if (!any) { bb = new Bounds(p, Vector3.zero); any = true; } else bb.Encapsulate(p);
                }
            }
            // Set here because the renderer's own bounds would still describe the source's spot.
            if (any) t.bounds = bb;
            t.enabled = true;
            return true;
        }
        catch { return false; }
    }

    /// Reads one baked renderer's submeshes back out of the batch and rebuilds them as a `Mesh` of its own,
    /// on a child of the renderer. False when the source's vertex data is not readable.
    static bool Extract(MeshRenderer mr, MeshFilter mf, Matrix4x4 M, Material[] mats, int start)
    {
        var m = mf.sharedMesh;
        if (!m.isReadable) return false;
        try
        {
            // The batched vertices are in the source's world space: move them into the copy, then into the
            // renderer's local space.
            var L = mr.transform.worldToLocalMatrix * M;
            // Many renderers share one combined mesh, so its arrays are read once per mesh
            // pointer.
            if (!arrays.TryGetValue(m.Pointer, out var d))
                arrays[m.Pointer] = d = ((Vector3[])m.vertices, (Vector3[])m.normals, (Vector2[])m.uv, (Vector4[])m.tangents);
            var (pos, nor, uv, tan) = d;
            var ver = new List<Vector3>(); var nrm = new List<Vector3>(); var uvs = new List<Vector2>(); var tng = new List<Vector4>();
            // One map across all submeshes, so a vertex shared between submeshes is written once.
            var map = new Dictionary<int, int>(); var tris = new List<int[]>();
            for (int i = 0; i < mats.Length; i++)
            {
                int sub = start + i;
                // An empty slot keeps submesh i paired with material i.
                if (sub >= m.subMeshCount) { tris.Add(Array.Empty<int>()); continue; }
                var idx = m.GetTriangles(sub);
                var outTris = new int[idx.Length];
                for (int t = 0; t < idx.Length; t++)
                {
                    int src = idx[t], dst;
                    if (!map.TryGetValue(src, out dst))
                    {
                        dst = ver.Count; map[src] = dst;
                        ver.Add(L.MultiplyPoint3x4(pos[src]));
                        // Renormalized because L carries the renderer's scale.
                        if (nor.Length > src) nrm.Add(L.MultiplyVector(nor[src]).normalized);
                        if (uv.Length > src) uvs.Add(uv[src]);
                        // The w sign is copied unchanged, since the matrix moves only xyz.
                        if (tan.Length > src) { var w = L.MultiplyVector(new Vector3(tan[src].x, tan[src].y, tan[src].z)).normalized; tng.Add(new(w.x, w.y, w.z, tan[src].w)); }
                    }
                    outTris[t] = dst;
                }
                tris.Add(outTris);
            }
            if (ver.Count == 0) return false;
            var baked = new Mesh { name = "BW gas mart " + mr.name };
            // 16-bit indices reach only 65535, so larger meshes need 32-bit indices.
            if (ver.Count > 65000) baked.indexFormat = IndexFormat.UInt32;
            baked.SetVertices(Il(ver));
            if (nrm.Count == ver.Count) baked.SetNormals(Il(nrm));
            if (uvs.Count == ver.Count) { var l = new Il2Collections.List<Vector2>(uvs.Count); foreach (var u in uvs) l.Add(u); baked.SetUVs(0, l); }
            if (tng.Count == ver.Count) { var l = new Il2Collections.List<Vector4>(tng.Count); foreach (var tg in tng) l.Add(tg); baked.SetTangents(l); }
            baked.subMeshCount = tris.Count;
            for (int i = 0; i < tris.Count; i++) baked.SetTriangles(tris[i], i);
            baked.RecalculateBounds();
            var go = new GameObject(mr.name + " (cut)") { layer = mr.gameObject.layer };
            go.transform.SetParent(mr.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = baked;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = mats;
            r.shadowCastingMode = mr.shadowCastingMode;
            r.receiveShadows = mr.receiveShadows;
            Island.Own(baked);
            return true;
        }
        catch { return false; }
    }

    static Il2Collections.List<Vector3> Il(List<Vector3> l)
    {
        var o = new Il2Collections.List<Vector3>(l.Count);
        foreach (var v in l) o.Add(v);
        return o;
    }

    public static void Update()
    {
        if (draws.Count == 0 || !shown || DrawsOff) return;
        // With no camera the eye is the origin, and view culling is skipped.
        var cam = Camera.main; var eye = cam != null ? cam.transform.position : Vector3.zero;
        for (int i = 0; i < All.Count && i < near.Length; i++)
            near[i] = All[i].go != null && (All[i].go.transform.position - eye).sqrMagnitude < DrawDistance * DrawDistance;
        if (cam != null) GeometryUtility.CalculateFrustumPlanes(cam, planes);
        foreach (var d in draws)
        {
            if (d.mart >= near.Length || !near[d.mart]) continue;
            var b = d.b; if ((b.center - eye).sqrMagnitude > d.range2) continue;
            // Out of view only the shadow casters are still drawn.
            if (cam != null && !GeometryUtility.TestPlanesAABB(planes, d.b) && !d.shadow) continue;
            Graphics.DrawMesh(d.mesh, d.m, d.mat, d.layer, null, d.sub, null, d.shadow, true);
        }
    }

    public static bool Inside(Vector3 p)
    {
        foreach (var m in All)
            if (m.go != null && new Vector2(p.x - m.go.transform.position.x, p.z - m.go.transform.position.z).sqrMagnitude < 9.5f * 9.5f)
                return true;
        return false;
    }

    public static void Clear()
    {
        // Destroy is deferred, so the old copies remain until the end of the frame.
        foreach (var m in All) if (m.go != null) UnityEngine.Object.Destroy(m.go);
        All.Clear(); draws.Clear(); siteY.Clear(); Report = "gas marts not built";
    }
}
