/*
 * Dumps diagnostics about the loaded game world to the log through Util.R and to TSV and text
 * files in BreakwaterMod.Dir. Run covers the player's controller and layers, the loaded scenes,
 * roots listed in probe-roots.txt, objects whose names match a regex, a raycast ground grid, fog
 * and physics settings, NavMesh agent types and surfaces, and a census of materials. NavProbe
 * covers the Overpass hierarchy, NavMesh coverage and the surface under the ramp after a teleport.
 * NavDebug waits for Island.Load and then tests NavMesh samples, paths and the temporary links
 * that Approach adds. All three use Bounds, and each `yield return` hands control back so the work
 * is spread across frames.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppScheduleOne.PlayerScripts;
namespace Breakwater;

public static class Probe
{
    /// <summary>
    /// Every output goes into BreakwaterMod.Dir, and File.WriteAllText replaces any file left by an
    /// earlier run.
    /// </summary>
    static string Out(string f) => Path.Combine(BreakwaterMod.Dir, f);

    /// <summary>
    /// Runs as a coroutine, and each `yield return null` ends a section so that the next one runs
    /// on a later frame.
    /// </summary>
    public static IEnumerator Run()
    {
        // Expects a local player to exist, because its transform is read straight away.
        var pl = Player.Local;
        Util.R("player pos " + Util.V(pl.transform.position));
        var cc = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerMovement>.Instance
                     .GetComponent<CharacterController>();
        // Uses the CharacterController's layer when one is found, otherwise the player's own
        // layer; the layer table below is tested against this layer.
        int playerLayer = cc != null ? cc.gameObject.layer : pl.gameObject.layer;
        // A Unity object converts to false when it is missing, so -1 in these fields means no
        // CharacterController was found.
        Util.R($"player CC layer {playerLayer} {LayerMask.LayerToName(playerLayer)} radius={(cc?cc.radius:-1)} height={(cc?cc.height:-1)} slope={(cc?cc.slopeLimit:-1)} step={(cc?cc.stepOffset:-1)}");
        var lines = new System.Text.StringBuilder();
        // Unity has 32 layers and only named ones are listed, as entries like "3:Name", with
        // "(ignored by player)" added when physics ignores collisions between that layer and the
        // player layer.
        for (int i = 0; i < 32; i++)
        {
            string name = LayerMask.LayerToName(i);
            if (!string.IsNullOrEmpty(name))
                lines.Append($"{i}:{name}{(Physics.GetIgnoreLayerCollision(playerLayer,i)?"(ignored by player)":"")} ");
        }
        Util.R("layers " + lines);

        // Logs each loaded scene's root count, but names at most the first 80 roots.
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            var s = SceneManager.GetSceneAt(i);
            var roots = s.GetRootGameObjects();
            Util.R($"scene {s.name} roots={roots.Length}: " +
                   string.Join(", ", roots.Take(80).Select(r => r.name)));
        }
        yield return null;

        // Roots listed one path per line in probe-roots.txt: found flag, position and bounds.
        string rootsFile = Out("probe-roots.txt");
        // A row whose path is not found has only the path and a 0; found rows carry the position
        // and the combined bounds to three decimals.
        var calib = new System.Text.StringBuilder("path\tfound\tposX\tposY\tposZ\tminX\tminY\tminZ\tmaxX\tmaxY\tmaxZ\n");
        if (File.Exists(rootsFile))
        {
            // Blank lines are skipped and each path is trimmed for the lookup, but the untrimmed
            // line is what gets written. GameObject.Find returns only active objects, so an
            // inactive root is reported as not found.
            foreach (var line in File.ReadAllLines(rootsFile).Where(l => l.Trim().Length > 0))
            {
                var root = GameObject.Find(line.Trim());
                if (root == null) calib.AppendLine(line + "\t0");
                else
                {
                    // Passing true takes in renderers or colliders on all descendants, inactive
                    // ones included.
                    var rb = Bounds(root, true);
                    var rp = root.transform.position;
                    calib.AppendLine($"{line}\t1\t{rp.x:F3}\t{rp.y:F3}\t{rp.z:F3}\t{rb.min.x:F3}\t{rb.min.y:F3}\t{rb.min.z:F3}\t{rb.max.x:F3}\t{rb.max.y:F3}\t{rb.max.z:F3}");
                }
            }
        }
        // Written even when probe-roots.txt does not exist, in which case it holds only the
        // header.
        File.WriteAllText(Out("probe-calibration.tsv"), calib.ToString());
        Util.R("calibration roots written");
        yield return null;

        // The match can occur anywhere in the name and ignores case; "sea\b" needs a word boundary
        // after "sea", and "fence_?block" matches both "fenceblock" and "fence_block".
        const string shoreNames = @"bridge|water|ocean|sea\b|boundary|barrier|border|kill|wall_|invisible|road|terrain|cone|blocker|fence_?block";
        var rx = new System.Text.RegularExpressions.Regex(shoreNames,
                 System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        var procNamed = new System.Text.StringBuilder(
            "path\tactive\tlayer\tposX\tposY\tposZ\tminX\tminY\tminZ\tmaxX\tmaxY\tmaxZ\tcolliders\trenderers\tmat\n");
        int named = 0;
        // FindObjectsOfTypeAll also returns inactive objects and assets, so the scene-validity
        // check below drops transforms that belong to no scene.
        var all = Resources.FindObjectsOfTypeAll<Transform>();
        Util.R("transforms (incl. inactive/assets) " + all.Length);
        foreach (var t in all)
        {
            if (t == null || !t.gameObject.scene.IsValid()) continue;   // skip prefab assets
            if (!rx.IsMatch(t.name)) continue;
            // The count goes up before the cap test, so when the cap is hit the 6001st match
            // breaks the loop and "named objects" logs 6001 while 6000 rows were written.
            if (++named > 6000) break;
            var go = t.gameObject;
            // Only this object's own components are measured, not its children's.
            var b = Bounds(go, false);
            var cols = go.GetComponents<Collider>();
            var r = go.GetComponent<Renderer>();
            string mat = r != null && r.sharedMaterial != null
                ? r.sharedMaterial.name + "|" + (r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "")
                : "";
            // The colliders column lists collider type names, with "(trig)" on triggers; renderers
            // is 1 or 0; mat is material name and shader name joined by "|".
            procNamed.AppendLine($"{Util.Path(t)}\t{go.activeInHierarchy}\t{go.layer}\t{t.position.x:F2}\t{t.position.y:F2}\t{t.position.z:F2}\t{b.min.x:F2}\t{b.min.y:F2}\t{b.min.z:F2}\t{b.max.x:F2}\t{b.max.y:F2}\t{b.max.z:F2}\t{string.Join(",",cols.Select(c=>c.GetIl2CppType().Name + (c.isTrigger?"(trig)":"")))}\t{(r!=null?1:0)}\t{mat}");
        }
        File.WriteAllText(Out("probe-named.tsv"), procNamed.ToString());
        Util.R("named objects " + named);
        yield return null;

        // Renderer world bounds over everything in-game
        var renderers = UnityEngine.Object.FindObjectsOfType<Renderer>();
        Bounds wb = new Bounds();
        bool first = true;
        foreach (var r in renderers)
        {
            if (r == null || !r.enabled) continue;
            var b = r.bounds;
            // Any renderer whose bounds diagonal is longer than 5000 units is left out so that it
            // cannot swamp the union.
            if (b.size.magnitude > 5000f) continue;  // skip skybox-ish huge
            // The first kept bounds seeds the union so the default zero box at the origin is not
            // merged in; if nothing passes the filters, wb stays that zero box.
            if (first) { wb = b; first = false; }
            else wb.Encapsulate(b);
        }
        Util.R("renderer world bounds min " + Util.V(wb.min) + " max " + Util.V(wb.max));

        // Seaward ground survey.
        var grid = new System.Text.StringBuilder("x\tz\thit\ty\tlayer\tcollider\tmaterial\n");
        // Start values are floored to a multiple of 10 so the grid lines fall on round numbers (a
        // min.x of -347.2 gives -350), and z runs 600 units past the renderer bounds in +z.
        float x0 = Mathf.Floor(wb.min.x / 10f) * 10f, x1 = wb.max.x;
        float z0 = Mathf.Floor(wb.min.z / 10f) * 10f, z1 = wb.max.z + 600f;
        int n = 0;
        for (float x = x0; x <= x1; x += 10f)
        {
            for (float z = z0; z <= z1; z += 10f)
            {
                // The ray starts at y=600 and reaches down to y=-600, hits every layer and ignores
                // triggers; a miss writes a row with hit 0 and empty fields.
                if (Physics.Raycast(new Vector3(x, 600f, z), Vector3.down, out var hit, 1200f,
                                    ~0, QueryTriggerInteraction.Ignore))
                {
                    var rr = hit.collider.GetComponent<Renderer>();
                    grid.AppendLine($"{x}\t{z}\t1\t{hit.point.y:F3}\t{hit.collider.gameObject.layer}\t{hit.collider.name}\t" +
                                    $"{(rr != null && rr.sharedMaterial != null ? rr.sharedMaterial.name : "")}");
                }
                else grid.AppendLine($"{x}\t{z}\t0\t\t\t\t");
                n++;
            }
            // x moves in steps of 10 from a multiple of 10, so this yields after every tenth
            // column, at x values such as -300, -200 and 0.
            if ((int)x % 100 == 0) yield return null;
        }
        File.WriteAllText(Out("probe-ground.tsv"), grid.ToString());
        Util.R("ground samples " + n);

        var cam = Camera.main;
        Util.R($"camera far={(cam!=null?cam.farClipPlane:-1)} fog={RenderSettings.fog} mode={RenderSettings.fogMode} start={RenderSettings.fogStartDistance} end={RenderSettings.fogEndDistance} density={RenderSettings.fogDensity}");
        Util.R($"physics gravity {Util.V(Physics.gravity)} timeScale={Time.timeScale}");

        // NavMesh: settings per agent type + all NavMeshSurface components
        {
            // Logs the build settings for each registered agent type, looking up each name from
            // its ID.
            int cnt = UnityEngine.AI.NavMesh.GetSettingsCount();
            for (int i = 0; i < cnt; i++)
            {
                var s = UnityEngine.AI.NavMesh.GetSettingsByIndex(i);
                Util.R($"navmesh agent {i}: id={s.agentTypeID} name={UnityEngine.AI.NavMesh.GetSettingsNameFromID(s.agentTypeID)} r={s.agentRadius} h={s.agentHeight} slope={s.agentSlope} climb={s.agentClimb} voxel={s.voxelSize} overrideVoxel={s.overrideVoxelSize}");
            }
        }
        // Any exception while listing NavMeshSurface components is logged, and the census below
        // still runs.
        try
        {
            var surfaces = UnityEngine.Object.FindObjectsOfType<Unity.AI.Navigation.NavMeshSurface>();
            foreach (var srf in surfaces)
            {
                Util.R($"navmesh surface {Util.Path(srf.transform)} agent={srf.agentTypeID} collect={srf.collectObjects} layers={srf.layerMask.value} geom={srf.useGeometry} data={(srf.navMeshData!=null?srf.navMeshData.sourceBounds.ToString():"null")}");
            }
            Util.R("navmesh surfaces " + surfaces.Length);
        }
        catch (Exception e) { Util.R("navmesh surface enumerate failed: " + e.Message); }

        // Materials census (MeshRenderer only)
        var mats = new System.Collections.Generic.Dictionary<string, int>();
        // Counts material slots on active MeshRenderers, keyed by material name plus shader name
        // ("?" if it has none), and the file lists them from most used to least.
        foreach (var mr in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
            foreach (var m in mr.sharedMaterials)
            {
                if (m == null) continue;
                string k = m.name + " | " + (m.shader != null ? m.shader.name : "?");
                mats[k] = mats.TryGetValue(k, out var v) ? v + 1 : 1;
            }
        File.WriteAllLines(Out("probe-materials.txt"),
            mats.OrderByDescending(k => k.Value).Select(k => k.Value + "\t" + k.Key));
        Util.R("materials " + mats.Count);
        yield return null;
    }

    public static IEnumerator NavProbe()
    {
        // Writes one row for each direct child of the Overpass root, with the bounds over its
        // whole subtree and its collider count, inactive colliders included.
        var cols = new System.Text.StringBuilder("segment\tminX\tminY\tminZ\tmaxX\tmaxY\tmaxZ\tcolliders\tlayer\n");
        // If this path is not found, the overpass file holds only its header and the collider
        // inventory below stays empty.
        var ov = UnityEngine.GameObject.Find("Map/Hyland Point/Overpass");
        if (ov == null) Util.R("NAVPROBE: no Overpass root"); else
        {
            for (int i = 0; i < ov.transform.childCount; i++)
            {
                var seg = ov.transform.GetChild(i).gameObject;
                var b = Probe.Bounds(seg, true);
                var cs = seg.GetComponentsInChildren<UnityEngine.Collider>(true);
                cols.AppendLine($"{seg.name}\t{b.min.x:F1}\t{b.min.y:F1}\t{b.min.z:F1}\t{b.max.x:F1}\t{b.max.y:F1}\t{b.max.z:F1}\t{cs.Length}\t{seg.layer}");
            }
            Util.R($"NAVPROBE: overpass children {ov.transform.childCount}");
        }
        File.WriteAllText(Out("navprobe-overpass.tsv"), cols.ToString());
        yield return null;

        // NavMesh samples: does Unity already have a surface under the ramp / deck?
        var nm = new System.Text.StringBuilder("x\tz\tlevel\thit\tnx\tny\tnz\tdist\tarea\n");
        // x takes 31 values and z takes 27 (from -40 to 168), and with two levels for each point
        // that gives 1674 rows.
        for (float x = -120f; x <= 120f; x += 8f)
        for (float z = -40f; z <= 170f; z += 8f)
        {
            foreach (var (level, lo) in new[] { ("ground", 0f), ("deck", 10.6f) })
            {
                // Looks within 4 units of ground height 0 or deck height 10.6; the area column is
                // the hit's area mask.
                bool ok = UnityEngine.AI.NavMesh.SamplePosition(new Vector3(x, lo, z), out var h, 4f, UnityEngine.AI.NavMesh.AllAreas);
                nm.AppendLine($"{x}\t{z}\t{level}\t{(ok ? 1:0)}\t{(ok? h.position.x.ToString("F1"):"")}\t{(ok? h.position.y.ToString("F2"):"")}\t{(ok? h.position.z.ToString("F1"):"")}\t{(ok?h.distance.ToString("F2"):"")}\t{(ok?h.mask.ToString():"")}");
            }
        }
        File.WriteAllText(Out("navprobe-samples.tsv"), nm.ToString());
        Util.R("NAVPROBE: navmesh samples written");
        yield return null;

        // Teleport to the ramp foot, then sample the ground surface and the navmesh under it.
        try { Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance
              .Teleport(new Vector3(-4f, 1.0f, -40f), Quaternion.identity, true); } catch { }
        yield return Util.Wait(4f);
        var surf = new System.Text.StringBuilder("x\tz\tsurfY\tcollider\tpath\tnativeNav\tnavY\tnavDist\n");
        // Covers the ramp area on a 2-unit grid, with 26 x values and 46 z values.
        for (float x = -36f; x <= 14f; x += 2f)
        for (float z = -116f; z <= -26f; z += 2f)
        {
            // Leaves out layers 4, 6 and 11 and keeps every other layer.
            int mask = ~((1 << 4) | (1 << 6) | (1 << 11));
            // Rays start at y=25 and reach down to y=-25; a point where the ray hits nothing is
            // skipped with no row written.
            if (!UnityEngine.Physics.Raycast(new Vector3(x, 25f, z), Vector3.down, out var hit, 50f, mask, UnityEngine.QueryTriggerInteraction.Ignore))
                continue;
            // nativeNav is 1 only when NavMesh lies within 0.6 units of the surface point that was
            // hit.
            bool ok = UnityEngine.AI.NavMesh.SamplePosition(hit.point, out var h, 0.6f,
                UnityEngine.AI.NavMesh.AllAreas);
            surf.AppendLine($"{x}\t{z}\t{hit.point.y:F2}\t{hit.collider.name}\t{Util.Path(hit.collider.transform)}" +
                            $"\t{(ok?1:0)}\t{(ok?h.position.y.ToString("F2"):"")}\t{(ok?h.distance.ToString("F2"):"")}");
        }
        File.WriteAllText(Out("navprobe-ramp.tsv"), surf.ToString());
        // Collider inventory for the whole ramp tree: readable meshes, types, layers.
        var inv = new System.Text.StringBuilder("path\ttype\tenabled\tlayer\tmesh\treadable\tsize\n");
        if (ov != null)
            foreach (var c in ov.GetComponentsInChildren<UnityEngine.Collider>(true))
            {
                // TryCast returns null when the collider is not of that type, so the mesh columns
                // fill only for MeshColliders and size only for BoxColliders.
                var mc = c.TryCast<UnityEngine.MeshCollider>();
                var bc = c.TryCast<UnityEngine.BoxCollider>();
                // The enabled column is the collider's enabled flag, then its GameObject's
                // activeInHierarchy.
                inv.AppendLine($"{Util.Path(c.transform)}\t{c.GetIl2CppType().Name}\t{c.enabled}/{c.gameObject.activeInHierarchy}\t{c.gameObject.layer}\t{(mc!=null && mc.sharedMesh!=null?mc.sharedMesh.name:"")}\t{(mc!=null && mc.sharedMesh!=null?mc.sharedMesh.isReadable.ToString():"")}\t{(bc!=null?Util.V(bc.size):"")}");
            }
        File.WriteAllText(Out("navprobe-colliders.tsv"), inv.ToString());
        Util.R("NAVPROBE: ramp + collider inventory written");
    }

    // Rebuild the ramp, then test the local NavMesh: anchor samples and paths,
    // trial links, per-agent-type queries and a covered-grid dump.
    public static IEnumerator NavDebug()
    {
        // Waits for Island.Load to finish, then two more seconds, before logging Approach.Report
        // and sampling.
        yield return Island.Load();
        yield return Util.Wait(2f);
        Util.R(Approach.Report);

        // The anchors run in order from the street up the ramp and along the deck, and a path is
        // computed between each neighbouring pair.
        var anchors = new (string Name, UnityEngine.Vector3 Pos)[]
        {
            ("street",      new UnityEngine.Vector3(-3f,  0.3f,  -43f)),
            ("rampLow",     new UnityEngine.Vector3(-4f,  2.88f, -54f)),
            ("rampMid",     new UnityEngine.Vector3(-4f,  6f,    -65f)),
            ("rampTop",     new UnityEngine.Vector3(-4f,  10.3f, -80f)),
            ("landing",     new UnityEngine.Vector3(-5.5f,10.6f, -87.5f)),
            ("deckAtLanding",new UnityEngine.Vector3(-18.5f,10.6f,-87.5f)),
            ("deckS",       new UnityEngine.Vector3(-18.5f,10.6f,-42f)),
            ("deckN",       new UnityEngine.Vector3(-18.5f,10.6f,  60f)),
            ("deckEnd",     new UnityEngine.Vector3(-18.5f,10.6f, 142f)),
        };
        // An entry is null when there is no NavMesh within 1.5 units of its anchor.
        var snap = new UnityEngine.Vector3?[anchors.Length];
        for (int i = 0; i < anchors.Length; i++)
        {
            bool ok = UnityEngine.AI.NavMesh.SamplePosition(anchors[i].Pos, out var h, 1.5f, UnityEngine.AI.NavMesh.AllAreas);
            snap[i] = ok ? h.position : null;
            Util.R($"navdebug sample {anchors[i].Name} {Util.V(anchors[i].Pos)} -> {(ok ? Util.V(h.position) + $" d{h.distance:F2}" : "NONE")}");
        }
        var path = new UnityEngine.AI.NavMeshPath();
        // One NavMeshPath object is reused, and a pair is skipped unless both of its anchors
        // snapped.
        for (int i = 1; i < anchors.Length; i++)
            if (snap[i-1] != null && snap[i] != null)
            {
                UnityEngine.AI.NavMesh.CalculatePath(snap[i-1].Value, snap[i].Value, UnityEngine.AI.NavMesh.AllAreas, path);
                var corners = path.corners;
                Util.R($"navdebug path {anchors[i-1].Name}->{anchors[i].Name}: {path.status} corners {corners.Length} end {(corners.Length>0?Util.V(corners[corners.Length-1]):"-")}");
            }

        // The ramp link is removed first, so that each trial link below is measured on its own.
        Approach.RemoveRampLink();
        // These fixed points are used in place of any anchor that did not snap.
        var street = snap[0] ?? new UnityEngine.Vector3(-3f, 0f, -43f);
        var rampLow = snap[1] ?? new UnityEngine.Vector3(-4f, 2.9f, -54f);
        var shapes = new[]
        {
            ("w6 street->rampLow", street, rampLow, 6f),
            ("w0 street->rampLow", street, rampLow, 0f),
            ("w0 groundBeside->rampLow", new UnityEngine.Vector3(2.5f,0.2f,-54f), rampLow, 0f),
            ("w0 street->rampMid", street, snap[2] ?? new UnityEngine.Vector3(-4f,6f,-65f), 0f),
        };
        // For each shape, the start is snapped within 2 units, a link of width w is added, one
        // frame passes, a path from the street is computed, and the link is removed, so no trial
        // link is still present when the next one is tested.
        foreach (var (name, a, b, w) in shapes)
        {
            UnityEngine.AI.NavMesh.SamplePosition(a, out var s, 2f, UnityEngine.AI.NavMesh.AllAreas);
            var link = Approach.AddTestLink(s.position, b, w);
            yield return null;
            // Every path starts at the street point, whatever start the link was given.
            UnityEngine.AI.NavMesh.CalculatePath(street, b, UnityEngine.AI.NavMesh.AllAreas, path);
            var corners = path.corners;
            Util.R($"navdebug link {name}: start {Util.V(s.position)} valid={link.valid} -> path {path.status} corners {corners.Length} end {(corners.Length>0?Util.V(corners[corners.Length-1]):"-")}");
            UnityEngine.AI.NavMesh.RemoveLink(link);
        }

        // Per agent type: sample the ramp-foot points with an agent-filtered query.
        for (int i = 0; i < UnityEngine.AI.NavMesh.GetSettingsCount(); i++)
        {
            var s = UnityEngine.AI.NavMesh.GetSettingsByIndex(i);
            // The filter limits each sample to NavMesh built for this agent type, with every area
            // allowed.
            var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = s.agentTypeID, areaMask = UnityEngine.AI.NavMesh.AllAreas };
            var sb = new System.Text.StringBuilder();
            foreach (var pt in new[]
            {
                new UnityEngine.Vector3(-3f,0.3f,-43f), new UnityEngine.Vector3(-4f,0.3f,-46f),
                new UnityEngine.Vector3(2f,0.3f,-50f), new UnityEngine.Vector3(-12f,0.3f,-50f),
                new UnityEngine.Vector3(-3f,0.3f,-36f), new UnityEngine.Vector3(-4f,2.9f,-54f),
            })
            {
                bool ok = UnityEngine.AI.NavMesh.SamplePosition(pt, out var h, 3f, filter);
                sb.Append(ok ? $" {Util.V(pt)}->{Util.V(h.position)}" : $" {Util.V(pt)}->none");
            }
            Util.R($"navdebug agent {UnityEngine.AI.NavMesh.GetSettingsNameFromID(s.agentTypeID)} ({s.agentTypeID}):" + sb);
        }
        // Agent type ID 0 is Unity's default Humanoid type; this repeats the link test on that
        // type only, with width 4 and a 6-unit search.
        var hf = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = 0, areaMask = UnityEngine.AI.NavMesh.AllAreas };
        if (UnityEngine.AI.NavMesh.SamplePosition(new UnityEngine.Vector3(-3f,0.3f,-43f), out var hs, 6f, hf))
        {
            var link = Approach.AddTestLink(hs.position, rampLow, 4f);
            yield return null;
            UnityEngine.AI.NavMesh.CalculatePath(hs.position, rampLow, hf, path);
            var corners = path.corners;
            Util.R($"navdebug link humanoid-filtered start {Util.V(hs.position)} -> path {path.status} corners {corners.Length} end {(corners.Length>0?Util.V(corners[corners.Length-1]):"-")}");
            UnityEngine.AI.NavMesh.RemoveLink(link);
        }
        else Util.R("navdebug: no Humanoid navmesh within 6 m of the ramp foot street");

        // Grid samples over the approach area at deck and ramp height, kept where the
        // navmesh lies directly under the sample.
        var tris = new System.Text.StringBuilder("x\tz\tlevel\tnavY\n");
        // Covers 45 by 71 points one unit apart, with two heights tested at each point.
        int tn = 0;
        for (float x = -34f; x <= 10f; x += 1f)
            for (float z = -100f; z <= -30f; z += 1f)
            {
                // A straight slope of height against z, 10.57 at z=-82 and falling 0.2747 per unit
                // of z; at z=-54 it gives 10.57-7.69=2.88, the rampLow height, and at z=-30 the
                // result is -3.71, clamped up to 1.2.
                float rampY = UnityEngine.Mathf.Clamp(10.57f + (z + 82f) * -0.2747059f, 1.2f, 10.57f);
                foreach (var (level, lo) in new[] { ("deck", 10.6f), ("ramp", rampY) })
                {
                    // A hit counts only if it lies within 0.6 units of the sample in both x and z,
                    // so samples that snap to NavMesh off to one side are not counted as covered.
                    if (UnityEngine.AI.NavMesh.SamplePosition(new UnityEngine.Vector3(x, lo, z), out var h, 0.7f, UnityEngine.AI.NavMesh.AllAreas)
                        && UnityEngine.Mathf.Abs(h.position.x - x) < 0.6f && UnityEngine.Mathf.Abs(h.position.z - z) < 0.6f)
                    { tris.AppendLine($"{x}\t{z}\t{level}\t{h.position.y:F2}"); tn++; }
                }
            }
        File.WriteAllText(Out("navdebug-triangles.tsv"), tris.ToString());
        Util.R($"navdebug: {tn} covered grid samples in approach area");
    }

    /// <summary>
    /// Merges renderer bounds, or collider bounds when there are no renderers, and returns a
    /// zero-size box at the object's position when there are neither; with children true, inactive
    /// descendants are included too.
    /// </summary>
    public static UnityEngine.Bounds Bounds(GameObject go, bool children)
    {
        var b = new UnityEngine.Bounds(go.transform.position, Vector3.zero);
        bool any = false;
        var rends = children ? go.GetComponentsInChildren<Renderer>(true) : go.GetComponents<Renderer>();
        foreach (var r in rends) { if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
        if (!any)
        {
            var cs = children ? go.GetComponentsInChildren<Collider>(true) : go.GetComponents<Collider>();
            foreach (var c in cs) { if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds); }
        }
        return b;
    }
}
