/*
 * Diagnostic coroutine for graffiti surfaces: it waits until the island is loaded and its NPCs are
 * ready, then finds the surface nearest the player and teleports the player to face it. It writes
 * that surface's facts and component tree, plus the facts of the first six surfaces in the list,
 * to spray-probe.txt in the mod directory. Finally it logs the nearest surface, takes a screenshot
 * and logs the camera pose. Facts builds the one-line summary and Tree the indented hierarchy
 * dump.
 */
using System;
using System.Collections;
using System.Text;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Breakwater;

public static class SprayProbe
{
    /// <summary>
    /// Writes one line per object, indented two spaces per depth level, marking inactive ones
    /// "(off)" and listing every component except Transform, with '*' after network behaviours.
    /// Recursion stops at depth max, so max 3 prints four levels.
    /// </summary>
    static void Tree(Transform t, int depth, int max, StringBuilder sb)
    {
        sb.Append(new string(' ', depth * 2)).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)")
          .Append($" lp {Util.V(t.localPosition)} lr {Util.V(t.localEulerAngles)} ls {Util.V(t.localScale)}: ");
        foreach (var c in t.GetComponents<Component>())
            if (c != null)
            {
                // The components arrive as Component wrappers, so the real type name is read from
                // the Il2Cpp side.
                var n = c.GetIl2CppType().Name;
                if (n == "Transform") continue;
                sb.Append(n);
                // TryCast gives null when the component is not a NetworkBehaviour, so only those
                // get the star.
                if (c.TryCast<Il2CppFishNet.Object.NetworkBehaviour>() != null) sb.Append('*');
                sb.Append(' ');
            }
        sb.AppendLine();
        if (depth < max) for (int i = 0; i < t.childCount; i++) Tree(t.GetChild(i), depth + 1, max, sb);
    }

    /// <summary>
    /// All reads sit in one try, so a failing property keeps the text gathered before it and
    /// appends the first line of the error in brackets.
    /// </summary>
    static string Facts(WorldSpraySurface s)
    {
        var sb = new StringBuilder();
        try
        {
            var t = s.transform;
            var net = s.GetComponent<Il2CppFishNet.Object.NetworkObject>();
            sb.Append($"'{Util.Path(t)}' pos {Util.V(t.position)} rot {Util.V(t.eulerAngles)} scale {Util.V(t.lossyScale)} " +
                $"size {s.Width}x{s.Height} px (pixel {SpraySurface.PIXEL_SIZE}) editable {s.Editable} vandalism {s.IsVandalismSurface} " +
                $"region {s.Region} npc {s.CanBeSprayedByNPCs} guid {s.GUID} baked {s.BakedGUID} strokes {s.DrawingStrokeCount}");
            // The bottom-left point is a Transform; its position and its three axes are printed so
            // the surface's orientation can be checked.
            sb.Append($" centre {Util.V(s.CenterPoint)} topRight {Util.V(s.TopRightPoint)} bottomLeft {(s.BottomLeftPoint != null ? Util.V(s.BottomLeftPoint.position) + " fwd " + Util.V(s.BottomLeftPoint.forward) + " right " + Util.V(s.BottomLeftPoint.right) + " up " + Util.V(s.BottomLeftPoint.up) : "none")}");
            sb.Append($" stand {(s.NPCStandPoint != null ? Util.V(s.NPCStandPoint.position) : "none")} offset {s.StandPointWallOffset}");
            if (s.Projector != null) sb.Append($" projector at {Util.V(s.Projector.transform.position)} fwd {Util.V(s.Projector.transform.forward)} size {Util.V(s.Projector.size)} pivot {Util.V(s.Projector.pivot)}");
            // SceneId is printed in hex.
            if (net != null) sb.Append($" net scene {net.IsSceneObject} id {net.SceneId:X} spawned {net.IsSpawned} behaviours {net.NetworkBehaviours?.Length}");
            // which way is the wall? Raycast forward/back, right/left and up/down from the centre point.
            foreach (var (name, dir) in new[] { ("+fwd", t.forward), ("-fwd", -t.forward), ("+right", t.right), ("-right", -t.right), ("+up", t.up), ("-up", -t.up) })
                if (Physics.Raycast(s.CenterPoint - dir * 0.5f, dir, out var hit, 1.2f, ~0x850, QueryTriggerInteraction.Ignore))
                    sb.Append($" wall {name} at {hit.distance - 0.5f:F2}");
        }
        catch (Exception e) { sb.Append(" [" + e.Message.Split('\n')[0] + "]"); }
        return sb.ToString();
    }

    public static IEnumerator Run()
    {
        // The wait below polls once a second and gives up after 400 s of real time, after which
        // the probe runs anyway with whatever state exists.
        float t0 = Time.realtimeSinceStartup;
        while ((Island.Root == null || Island.Loading || !IslandNpcs.Ready) && Time.realtimeSinceStartup - t0 < 400f) yield return Util.Wait(1f);
        // Two more seconds after the conditions hold, before the list is read.
        yield return Util.Wait(2f);

        var gm = GraffitiManager.Instance;
        var list = gm != null ? gm.WorldSpraySurfaces : null;
        // Logs -1 when the manager or its list is missing, apart from an empty list.
        Util.R($"graffiti walls in the game: {list?.Count ?? -1}");
        if (list == null || list.Count == 0) yield break;

        // Nearest is picked by squared distance, which ranks the same as true distance without
        // square roots; null entries are skipped.
        WorldSpraySurface near = null; float best = float.MaxValue;
        Vector3 p = Player.Local.transform.position;
        foreach (var s in list)
        {
            if (s == null) continue;
            float d = (s.transform.position - p).sqrMagnitude;
            if (d < best) { best = d; near = s; }
        }
        // Places the player 2.5 units along the surface forward and 1.2 below its centre, looking
        // back toward it. Any failure is swallowed so the dump still happens.
        try
        {
            // step back along the wall normal (+forward) so the player stands in front
            PlayerSingleton<PlayerMovement>.Instance.Teleport(near.CenterPoint + near.transform.forward * 2.5f - Vector3.up * 1.2f,
                Quaternion.LookRotation(-near.transform.forward), true);
        }
        catch { }
        // Waits three seconds after the teleport before the facts are gathered and the screenshot
        // is taken.
        yield return Util.Wait(3f);

        var sb = new StringBuilder();
        sb.AppendLine(Facts(near));
        Tree(near.transform, 0, 3, sb);
        int n = 0;
        foreach (var s in list)
        {
            if (s == null) continue;
            // Counts only non-null surfaces, so at most the first six are written; the nearest one
            // may appear again among them.
            if (n++ >= 6) break;
            sb.AppendLine(Facts(s));
        }
        // Overwrites the file on every run.
        System.IO.File.WriteAllText(System.IO.Path.Combine(BreakwaterMod.Dir, "spray-probe.txt"), sb.ToString());
        Util.R("nearest: " + Facts(near));
        yield return Util.ScreenShot("spray-native");
        try
        {
            // Camera.main can be missing; the empty catch just skips this line of the log.
            var cam = Camera.main;
            Util.R($"camera at {Util.V(cam.transform.position)} looking {Util.V(cam.transform.forward)}; surface forward {Util.V(near.transform.forward)}");
        }
        catch { }
    }
}
