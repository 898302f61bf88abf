/*
 * Clones the first flock controller found in the Main scene once for each entry in Places, then
 * moves, resizes and reparents each clone. It keeps the clones in flocks for counting, centre
 * lookup and cleanup. Setup clears earlier flocks first, and a place that fails is noted in Report
 * without stopping the other places.
 */
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2Cpp;

namespace Breakwater;

// Seagulls cloned from the base game's own FlockController (Il2Cpp.FlockController).

public static class Birds
{
    public static string Report = "no birds";
    private static readonly List<GameObject> flocks = [];

    // Gull flocks: slot 0 docks, slot 1 beach (Blender coordinates).
    static readonly (string name, Vector3 blender, float spread, int n)[] Places =
    [
        ("docks", new Vector3(80f, 345f, 6f), 45f, 6),
        ("beach", new Vector3(200f, 430f, 8f), 50f, 5),
    ];

    public static void Setup(Transform parent)
    {
        Clear();
        FlockController src = null;
        foreach (var f in Resources.FindObjectsOfTypeAll<FlockController>())
            if (f != null && f.gameObject.scene.name == "Main" && f._childPrefab != null) { src = f; break; }
        if (src == null) { Report = "birds: no flock in the game"; return; }
        var sb = new System.Text.StringBuilder($"birds from '{src.name}' (bird '{src._childPrefab.name}', sphere {src._positionSphere}):");
        foreach (var (name, blender, spread, n) in Places)
        {
            try
            {
                // Instantiate under an inactive holder so the clone is configured before it becomes active, then detach.
                var holder = new GameObject("BW holder (birds)");
                holder.SetActive(false);
                var go = UnityEngine.Object.Instantiate(src.gameObject, holder.transform);
                go.name = "BW gulls " + name;
                // Walks backwards because children are destroyed while indexing.
                for (int i = go.transform.childCount - 1; i >= 0; i--)
                {
                    var ch = go.transform.GetChild(i);
                    if (ch.name.EndsWith("(Clone)")) UnityEngine.Object.DestroyImmediate(ch.gameObject); // stale Awake clones
                }
                var fc = go.GetComponent<FlockController>();
                go.transform.position = Util.FromBlender(blender);
                fc._childAmount = n;
                fc._positionSphere = spread;
                fc._birdAvoid = false;
                // Caps the spawn sphere at 10 and keeps any smaller value.
                fc._spawnSphere = Mathf.Min(fc._spawnSphere, 10f);
                // the clone's roamer list still refers to the source flock's birds
                try { fc._roamers?.Clear(); } catch { }
                // worldPositionStays keeps the converted world position when the clone moves under
                // the parent.
                go.transform.SetParent(parent, true);
                UnityEngine.Object.Destroy(holder);
                flocks.Add(go);
                sb.Append($" {name} at {Util.V(go.transform.position)} x{n};");
            }
            catch (Exception e) { sb.Append($" {name}: {e.Message.Split('\n')[0]};"); }
        }
        Report = sb.ToString();
        BreakwaterMod.Log.Msg(Report);
    }
    /// <summary>
    /// For each flock still alive, counts its FlockChild components, inactive ones included, and
    /// measures the largest distance from the flock's origin. The counts are added into total.
    /// </summary>
    public static string Count(out int total)
    {
        total = 0; var sb = new System.Text.StringBuilder();
        foreach (var go in flocks)
        {
            if (go == null) continue;
            int n = 0; float far = 0f;
            foreach (var child in go.GetComponentsInChildren<FlockChild>(true)) { n++; far = Mathf.Max(far, (child.transform.position - go.transform.position).magnitude); }
            total += n; sb.Append($" [{go.name}: {n} birds, farthest {far:F0} m]");
        }
        return sb.ToString();
    }
    /// <summary>
    /// An index past the end, or a flock that was destroyed, gives Vector3.zero.
    /// </summary>
    public static Vector3 Centre(int i) => i < flocks.Count && flocks[i] != null ? flocks[i].transform.position : Vector3.zero;
    public static void Clear()
    {
        // Destroy takes effect at the end of the frame, but the list and Report are reset at once.
        foreach (var go in flocks) if (go != null) UnityEngine.Object.Destroy(go);
        flocks.Clear(); Report = "no birds";
    }
}
