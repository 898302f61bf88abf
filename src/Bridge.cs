/*
 * Builds a sloped deck span across the gap between the native bridge deck and a deck under the
 * island parent, and switches the crossing between closed and repaired. RequestBuild only sets a
 * flag, and Update consumes it and calls Build. Build measures both gap ends with downward
 * raycasts along the lane, using calibrated values when the native deck is not hit. It then
 * creates the span mesh and the mainland-side barrier props and calls Apply with the saved repair
 * state. Apply toggles the overpass roadblocks, span, barrier and navmesh links, and Destroy
 * undoes all of it, all through shared static fields.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace Breakwater;

// Repair span for the gap between the native bridge deck and the island's own deck. The gap ends are
// measured with downward rays. Unrepaired, the mainland end is closed with barriers and cones and the
// native overpass roadblocks stay; repaired, they are hidden and navmesh links join both decks.
public static class Bridge
{
    /// <summary>
    /// Lane edges, 8.7 m apart; DeckMesh also uses them as the span's side faces.
    /// </summary>
    public const float X0 = -22.85f, X1 = -14.15f; // crossing lane x inside the guardrails
    public static readonly Vector3 Foot = new Vector3(-18.5f, 10.0f, 150f);
    public const float NativeEndProbeZ = 138f;   // probe below the native deck's closed end
    public const float NewStartProbeZ = 168f;    // probe below the repair deck's island end
    /// <summary>
    /// Four slots, filled by Apply when repaired: two lanes, each added forward and reversed. Apply
    /// and Destroy remove and reset every valid slot.
    /// </summary>
    static readonly NavMeshLinkInstance[] links = new NavMeshLinkInstance[4];
    /// <summary>
    /// NaN until Build measures them; Apply substitutes the calibrated constants for any that are
    /// still NaN.
    /// </summary>
    public static float NativeDeckY = float.NaN, NewDeckY = float.NaN;
    public static float GapStartZ = float.NaN, GapEndZ = float.NaN;
    public static string Report = "";
    /// <summary>
    /// Cache filled by FindBlockers; it is searched again only after Destroy clears it or
    /// EnforceBlockers prunes it to empty.
    /// </summary>
    static readonly List<GameObject> nativeBlockers = new();
    const float LaneX = -15.5f;
    // Gap used when the native deck colliders are inactive or nothing was measured yet.
    public const float CalibratedNativeDeckY = 10.08f, CalibratedNativeEndZ = 146f;
    public const float CalibratedNewDeckY = 9.994f, CalibratedNewStartZ = 166f;

    public static GameObject Span, Barrier;
    public static int BlockersHidden;
    /// <summary>
    /// Set by RequestBuild and by a failed Build, cleared only by Update.
    /// </summary>
    static bool pending;

    public static void RequestBuild() { pending = true; }
    public static bool Pending => pending;

    public static void Update(Transform parent)
    {
        // The flag is cleared before Build runs. Build sets it again when the new deck is not hit,
        // so the next Update retries.
        if (!pending || parent == null) return;
        pending = false;
        // Pushes transform changes into the physics scene so the probe rays hit colliders where
        // they now are, not where the last physics step left them.
        Physics.SyncTransforms();
        Build(parent);
    }

    /// <summary>
    /// Casts from height top straight down for up to 30 m, ignoring trigger colliders, at the given
    /// lane x and z.
    /// </summary>
    static bool Hit(float x, float z, float top, out RaycastHit h)
        => Physics.Raycast(new Vector3(x, top, z), Vector3.down, out h, 30f, -2129, QueryTriggerInteraction.Ignore);

    // Find both gap ends with downward rays, then build the span and the barriers under the parent.
    public static void Build(Transform parent)
    {
        // Clears the previous span, barrier and links and restores the roadblocks, so repeated
        // builds never stack.
        Destroy();
        Gate.EnsureFresh();
        float lx = -18.5f;
        // The native deck counts as present only if the probe hits something above y 8; a lower
        // hit is treated like no collider.
        bool nativeActive = Hit(LaneX, NativeEndProbeZ, 14f, out var hn) && hn.point.y > 8f;
        if (!Hit(lx, NewStartProbeZ, 14f, out var hg))
        {
            Report = "bridge: new deck collider missing";
            BreakwaterMod.Log.Warning(Report);
            // Leaves GapStartZ and the other fields from any previous build, and asks Update to
            // try again.
            pending = true;
            return;
        }
        NewDeckY = hg.point.y;
        string source;
        if (nativeActive)
        {
            NativeDeckY = hn.point.y;
            GapStartZ = NativeEndProbeZ;
            // Walks toward the island in 0.25 m steps while the surface stays within 0.3 m of the
            // native deck height. If the deck ends at z 146.1, z 146.0 is accepted and z 146.25
            // breaks, so GapStartZ is 146.
            for (float z = NativeEndProbeZ; z < NewStartProbeZ; z += 0.25f)
            {
                if (!Hit(LaneX, z, 14f, out var h) || Mathf.Abs(h.point.y - NativeDeckY) >= 0.3f) break;
                GapStartZ = z;
            }
            source = "measured live";
        }
        else
        {
            // Without the native colliders the calibrated gap is used, so the span still gets built.
            NativeDeckY = CalibratedNativeDeckY;
            GapStartZ = CalibratedNativeEndZ;
            source = "calibrated (native colliders inactive)";
        }
        GapEndZ = NewStartProbeZ;
        // Walks back toward the mainland from the island probe. A step counts only if the hit lies
        // within 0.6 m of the new deck height and belongs to the parent's hierarchy, so native
        // geometry below the gap cannot extend the new deck.
        for (float z = NewStartProbeZ; z > GapStartZ; z -= 0.25f)
        {
            if (!Hit(lx, z, 14f, out var h) || Mathf.Abs(h.point.y - NewDeckY) >= 0.6f ||
                !h.collider.transform.IsChildOf(parent)) break;
            GapEndZ = z;
        }
        Report = $"bridge ({source}): native deck y {NativeDeckY:F3} ends z {GapStartZ:F2}; " +
                 $"new deck y {NewDeckY:F3} starts z {GapEndZ:F2}; gap {GapEndZ - GapStartZ:F2} m";
        BreakwaterMod.Log.Msg(Report);

        // The span overlaps each deck by 1 m so no seam is left at either end.
        float z0 = GapStartZ - 1f, z1 = GapEndZ + 1f;
        Span = new GameObject("BW_BridgeRepairSpan");
        Span.transform.SetParent(parent, false);
        Span.layer = 0;
        // Slopes from the native deck height at z0 to the new deck height at z1, 1.1 m thick.
        var mesh = DeckMesh(X0, X1, z0, z1, NativeDeckY, NewDeckY, 1.1f);
        mesh.name = "BW_BridgeRepairSpan";
        Island.Own(mesh);
        Span.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = Span.AddComponent<MeshRenderer>();
        var rn = hg.collider.GetComponentInParent<Renderer>();
        // Material from the renderer of the surveyed native deck, else from the new deck.
        var dr = nativeActive
            ? hn.collider.GetComponent<Renderer>() ?? hn.collider.GetComponentInParent<Renderer>()
            : null;
        // Order: the native deck's renderer, then the new deck's renderer, then the search below.
        Material deckMaterial = dr != null ? dr.sharedMaterial : rn != null ? rn.sharedMaterial : null;
        if (deckMaterial == null)
        {
            // Fall back to a road-like material from the overpass, else its first material.
            var built = GameObject.Find("Map/Hyland Point/Overpass");
            Material fallback = null;
            // Takes the first overpass material with a road-like name. Otherwise it takes the
            // first non-null material seen, and the material stays null if the overpass is
            // missing.
            if (built)
                foreach (var r in built.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var m = r != null ? r.sharedMaterial : null;
                    if (m == null) continue;
                    if (fallback == null) fallback = m;
                    string lower = m.name.ToLowerInvariant();
                    if (lower.Contains("road") || lower.Contains("asphalt") || lower.Contains("tarmac"))
                    {
                        deckMaterial = m;
                        break;
                    }
                }
            if (deckMaterial == null) deckMaterial = fallback;
            Report += "; span material " + (deckMaterial != null ? deckMaterial.name : "none");
        }
        mr.sharedMaterial = deckMaterial;
        var mc = Span.AddComponent<MeshCollider>();
        mc.sharedMesh = mesh;

        // While unrepaired, the mainland end of the gap is closed with safety barriers and cones.
        Barrier = new GameObject("BW_BridgeClosedBarrier");
        Barrier.transform.SetParent(parent, false);
        var safety = GameObject.Find("Map/Hyland Point/Region_Uptown/Pier/Road barriers/Road safety barrier");
        var cone = GameObject.Find("Map/Hyland Point/Region_Westville/Construction Site/TrafficCone (1)");
        float barrierY = NativeDeckY;
        // With GapStartZ 146 the barriers stand at z 143.5 and the cones at z 141.5.
        float gapFacingZ = GapStartZ - 2.5f; // mainland side, facing away from the gap
        int livePieces = 0;
        if (safety)
            foreach (float x in new[] { lx - 2.2f, lx + 2.2f })
            {
                var b = Object.Instantiate(safety, Barrier.transform);
                b.transform.position = new Vector3(x, barrierY, gapFacingZ);
                b.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
                livePieces++;
            }
        if (cone)
            for (int i = 0; i < 4; i++)
            {
                var c = Object.Instantiate(cone, Barrier.transform);
                // Four cones at x -21.65, -19.55, -17.45 and -15.35. Missing source objects just
                // leave fewer pieces, and the report records the count.
                c.transform.position = new Vector3(-21.65f + i * 2.1f, barrierY, gapFacingZ - 2f);
                livePieces++;
            }
        Report += $"; native barrier pieces {livePieces}";

        // Sets the visibility of everything just built to match the saved repair state.
        Apply(Gate.S.bridgeRepaired);
    }

    // The native roadblocks on the overpass, collected once and re-asserted by EnforceBlockers.
    static void FindBlockers()
    {
        // Searches only when the cache is empty, including inactive children, so hidden blockers
        // are still found.
        if (nativeBlockers.Count > 0) return;
        var overpass = GameObject.Find("Map/Hyland Point/Overpass");
        if (overpass == null) return;
        foreach (var t in overpass.GetComponentsInChildren<Transform>(true))
            if (t != null && t.name.StartsWith("RoadBlocker4_LOD"))
                nativeBlockers.Add(t.gameObject);
    }

    public static void SetNativeBlockers(bool active)
    {
        FindBlockers();
        // Recounted on each call, so it stays 0 when the blockers are shown.
        BlockersHidden = 0;
        foreach (var b in nativeBlockers)
            if (b != null)
            {
                b.SetActive(active);
                if (!active) BlockersHidden++;
            }
    }

    public static void EnforceBlockers(bool active)
    {
        // Drops destroyed entries first; if none remain, FindBlockers searches the overpass again.
        nativeBlockers.RemoveAll(g => g == null);
        FindBlockers();
        // A single piece in the wrong state resets all of them and logs once.
        foreach (var b in nativeBlockers)
            if (b != null && b.activeSelf != active)
            {
                SetNativeBlockers(active);
                BreakwaterMod.Log.Msg("overpass barriers " + (active ? "restored" : "cleared") +
                                      $" ({nativeBlockers.Count} pieces)");
                break;
            }
    }

    public static void Apply(bool repaired)
    {
        // Roadblocks are shown only while the bridge is unrepaired.
        SetNativeBlockers(!repaired);
        if (Span != null)
        {
            Span.SetActive(repaired);
            // The span is hidden and not collidable while the island reaches below z 130.
            bool playerOnIsland = Island.Root != null && Island.WorldBounds.min.z < 130f;
            var smr = Span.GetComponent<MeshRenderer>();
            if (smr != null) smr.enabled = !playerOnIsland;
            var smc = Span.GetComponent<MeshCollider>();
            if (smc != null) smc.enabled = !playerOnIsland;
        }
        if (Barrier != null) Barrier.SetActive(!repaired);
        // Old links are removed on each call, so toggling the state never adds duplicates.
        for (int i = 0; i < links.Length; i++)
        {
            if (links[i].valid) NavMesh.RemoveLink(links[i]);
            links[i] = default;
        }
        if (repaired)
        {
            // Apply can run before any Build has measured, so each missing value falls back to its
            // calibrated constant.
            float ny = float.IsNaN(NativeDeckY) ? CalibratedNativeDeckY : NativeDeckY;
            float nz = float.IsNaN(GapStartZ) ? CalibratedNativeEndZ : GapStartZ;
            float sy = float.IsNaN(NewDeckY) ? CalibratedNewDeckY : NewDeckY;
            float sz = float.IsNaN(GapEndZ) ? CalibratedNewStartZ : GapEndZ;
            int k = 0;
            float homeX = -18.5f;
            // Each link starts 3 m before the native deck end and ends 3 m past the new deck
            // start, pulled halfway toward x -18.5. Near x -21 ends at x -19.75 and near x -16 at
            // x -17.25. A negative costModifier leaves the area cost in effect.
            foreach (float near in new[] { -21f, -16f })
            {
                var a = new NavMeshLinkData
                {
                    startPosition = new Vector3(near, ny, nz - 3f),
                    endPosition = new Vector3(homeX + (near - homeX) * 0.5f, sy, sz + 3f),
                    width = 3f,
                    costModifier = -1f,
                    bidirectional = true,
                    area = 0,
                    agentTypeID = 0
                };
                // Also adds a reversed copy of each link, so the two lanes fill all four slots.
                var b = a;
                b.startPosition = a.endPosition;
                b.endPosition = a.startPosition;
                links[k++] = NavMesh.AddLink(a);
                links[k++] = NavMesh.AddLink(b);
                // Only the forward endpoints of each lane are registered.
                LinkTraverser.Register(a.startPosition, a.endPosition);
            }
        }
    }

    public static int LinkCount()
    {
        int n = 0;
        foreach (var l in links) if (l.valid) n++;
        return n;
    }

    public static void Destroy()
    {
        // Puts the roadblocks back before forgetting them, so they are not left hidden.
        SetNativeBlockers(true);
        // Emptying the cache makes the next FindBlockers search the overpass again.
        nativeBlockers.Clear();
        for (int i = 0; i < links.Length; i++)
        {
            if (links[i].valid) NavMesh.RemoveLink(links[i]);
            links[i] = default;
        }
        if (Span != null) Object.Destroy(Span);
        if (Barrier != null) Object.Destroy(Barrier);
        Span = null;
        Barrier = null;
    }

    // A closed box sloping from (z0, y0) to (z1, y1), th thick.
    static Mesh DeckMesh(float x0, float x1, float z0, float z1, float y0, float y1, float th)
    {
        // Indices 0 to 3 run around the top face and 4 to 7 lie directly beneath them, lowered by
        // th.
        var v = new[] // corners: top face, then bottom face
        {
            new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1),
            new Vector3(x0, y0 - th, z0), new Vector3(x1, y0 - th, z0), new Vector3(x1, y1 - th, z1), new Vector3(x0, y1 - th, z1)
        };
        var quads = new[] // top, bottom, z0 end, z1 end, x0 side, x1 side
        {
            new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
            new[] { 3, 7, 6, 2 }, new[] { 0, 4, 7, 3 }, new[] { 1, 2, 6, 5 }
        };
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        float u = Mathf.Abs(z1 - z0), vv = Mathf.Abs(x1 - x0);
        // Each face gets its own four vertices, so RecalculateNormals gives flat faces instead of
        // averaging across edges: 24 vertices and 36 indices in all.
        foreach (var q in quads)
        {
            int b = verts.Count;
            foreach (int i in q) verts.Add(v[i]);
            // One texture repeat per 4 m. For the 8.7 m lane width the u coordinate reaches 2.175.
            uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(0, u / 4f)); uvs.Add(new Vector2(vv / 4f, u / 4f)); uvs.Add(new Vector2(vv / 4f, 0));
            // Two triangles per quad, sharing its first and third corners.
            tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
        }
        var m = new Mesh { vertices = verts.ToArray(), uv = uvs.ToArray(), triangles = tris.ToArray() };
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}
