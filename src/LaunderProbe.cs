/*
 * Waits six seconds, then looks up the laundering station's buildable definition and logs its
 * built prefab through Util.R: the prefab's components, the LaunderingInterface's camera point,
 * interaction object and canvas, an indented dump of the prefab's object tree, and the canvas
 * corners and camera point in the station root's local space. Tree calls Comps for each object and
 * writes one line per object.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using Il2CppTMPro;

namespace Breakwater;

// Read-only mapping of the laundering station interface: the object tree of the
// placeable station prefab (names, components, rect transforms and positions, both
// absolute and relative to the station root) and the interface's own world-space
// layout.
public static class LaunderProbe
{
    /// <summary>
    /// Lists the Il2Cpp type name of each non-null component on the object, separated by spaces.
    /// </summary>
    static string Comps(GameObject g)
    {
        var sb = new StringBuilder();
        foreach (var c in g.GetComponents<Component>())
        {
            if (c != null) sb.Append(c.GetIl2CppType().Name).Append(' ');
        }
        return sb.ToString().Trim();
    }

    static void Tree(Transform t, Transform rel, int depth, int max, StringBuilder sb, ref int n)
    {
        // n is passed by ref through the whole recursion, so the cap applies to the entire tree.
        // Because the check reads n before incrementing it, objects are written while n is 0 to
        // 260, which gives at most 261 lines.
        if (n++ > 260) return;
        var rect = t.GetComponent<RectTransform>();
        string rectInfo = rect != null
            ? $" rect {rect.rect.width:F0}x{rect.rect.height:F0} anchors ({rect.anchorMin.x:F2},{rect.anchorMin.y:F2})-({rect.anchorMax.x:F2},{rect.anchorMax.y:F2}) pos ({rect.anchoredPosition.x:F0},{rect.anchoredPosition.y:F0})"
            : "";
        var text = t.GetComponent<TextMeshProUGUI>();
        string textInfo = text != null ? $" text '{(text.text ?? "").Replace("\n", " | ")}' size {text.fontSize:F0} col {text.color}" : "";
        var image = t.GetComponent<Image>();
        string imageInfo = image != null ? $" image {(image.sprite != null ? image.sprite.name : "-")} col {image.color}" : "";
        // Position in rel's local space; Run passes the root as rel, so the root itself reads
        // (0,0,0).
        var r = rel.InverseTransformPoint(t.position);
        sb.Append(' ', depth * 2)
          .Append(t.name)
          .Append(" [").Append(Comps(t.gameObject)).Append("]")
          .Append(t.gameObject.activeSelf ? "" : " (inactive)")
          .Append($" rel ({r.x:F3},{r.y:F3},{r.z:F3}) scale {t.lossyScale.x:F4}")
          .Append(rectInfo).Append(textInfo).Append(imageInfo).Append('\n');
        // With max 9 from Run, objects at depth 9 are still printed but their children are not.
        if (depth < max)
            for (int i = 0; i < t.childCount; i++)
                Tree(t.GetChild(i), rel, depth + 1, max, sb, ref n);
    }

    public static IEnumerator Run()
    {
        yield return Util.Wait(6f);
        // A missing item or one that is not a BuildableItemDefinition both end up null here and
        // take the same FAIL path.
        var def = Registry.GetItem("launderingstation")?.TryCast<BuildableItemDefinition>();
        if (def == null || def.BuiltItem == null) { Util.R("FAIL no laundering station definition"); yield break; }
        var station = def.BuiltItem.gameObject;
        // The true argument also searches inactive children.
        var li = station.GetComponentInChildren<LaunderingInterface>(true);
        Util.R($"station prefab {station.name} [{Comps(station)}]; interface on {(li != null ? Util.Path(li.transform) : "-")}");
        // Without an interface the run stops, but the prefab line above has already been logged.
        if (li == null) yield break;
        Util.R($"interface: camera point {(li.cameraPosition != null ? Util.Path(li.cameraPosition) : "-")}, intObj {(li.intObj != null ? Util.Path(li.intObj.transform) : "-")}, canvas {(li.canvas != null ? Util.Path(li.canvas.transform) + " mode " + li.canvas.renderMode : "-")}");
        var sb = new StringBuilder();
        int n = 0;
        Tree(station.transform, station.transform, 0, 9, sb, ref n);
        Util.R("TREE station prefab (positions relative to the station root):\n" + sb);
        if (li.canvas != null)
        {
            var canvasRect = li.canvas.GetComponent<RectTransform>();
            // In Unity, GetWorldCorners fills the four slots in this order: bottom-left, top-left,
            // top-right, bottom-right.
            var corners = new Il2CppStructArray<Vector3>(4);
            canvasRect.GetWorldCorners(corners);
            var t = station.transform;
            // In Unity, InverseTransformDirection ignores position and scale, so the canvas
            // forward shows only rotation relative to the station.
            Util.R($"canvas world corners rel: {Util.V(t.InverseTransformPoint(corners[0]))} {Util.V(t.InverseTransformPoint(corners[1]))} {Util.V(t.InverseTransformPoint(corners[2]))} {Util.V(t.InverseTransformPoint(corners[3]))}; canvas forward rel {Util.V(t.InverseTransformDirection(li.canvas.transform.forward))}");
        }
        if (li.cameraPosition != null)
            Util.R($"camera point rel {Util.V(station.transform.InverseTransformPoint(li.cameraPosition.position))}, forward rel {Util.V(station.transform.InverseTransformDirection(li.cameraPosition.forward))}, FoV {LaunderingInterface.FoV}");
        Util.R("launderprobe done");
    }
}
