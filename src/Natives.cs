using System.IO;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace Breakwater;

/// <summary>The game's own ("native") objects cloned onto the island.</summary>
public static class Natives
{
    /// <summary>
    /// One entry of <c>natives.json</c>. The lowercase property names match the JSON keys, since
    /// System.Text.Json matches names case-sensitively by default.
    /// </summary>
    class Rec
    {
        public string name { get; set; }
        /// <summary>The game object to copy, by its path in the scene.</summary>
        public string source { get; set; }
        /// <summary>Blender point; the copy's origin goes there.</summary>
        public float[] pos { get; set; }
        public float yawDeg { get; set; }
        /// <summary>Blender direction. An entry with one sits on a wall and faces out along it.</summary>
        public float[] normal { get; set; }
    }

    class Data { public List<Rec> objects { get; set; } }

    public static int Count;
    public static string Report = "natives not loaded";
    public static List<(string name, Vector3 at, Vector3 normal)> Walls = new List<(string, Vector3, Vector3)>();

    static GameObject root;
    static readonly List<(Renderer[] rs, Vector3 at)> made = new List<(Renderer[], Vector3)>();
    static float nextCull;

    /// <summary>
    /// Reads <c>natives.json</c> in the island's folder and copies each entry's game object to its
    /// place under the island root. Called once the player exists, when the game's objects are all there.
    /// </summary>
    public static void Load(string islandDir, Transform parent)
    {
        Clear();
        string path = Path.Combine(islandDir, "natives.json");
        if (!File.Exists(path)) { Report = "no natives.json"; return; }
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path));
        root = new GameObject("Natives");
        root.transform.SetParent(parent, false);
        var missing = new StringBuilder();
        // Each source is looked up once however many copies are made of it.
        var sources = new Dictionary<string, GameObject>();
        int entries = 0;
        foreach (var r in data.objects ?? new List<Rec>())
        {
            entries++;
            // Entries without a source or three coordinates are dropped.
            if (string.IsNullOrEmpty(r.source) || r.pos == null || r.pos.Length < 3) { missing.Append($" [{r.name}: no source or place]"); continue; }
            if (!sources.TryGetValue(r.source, out var src)) sources[r.source] = src = GameObject.Find(r.source);
            if (src == null) { missing.Append($" [{r.name}: no '{r.source}']"); continue; }
            var at = Util.FromBlender(new Vector3(r.pos[0], r.pos[1], r.pos[2]));
            var rot = Quaternion.Euler(0f, r.yawDeg, 0f);
            Vector3 n = Vector3.zero;
            if (r.normal != null && r.normal.Length >= 3)
            {
                // The normal is flattened so the copy stands upright on the wall.
                n = Util.FromBlender(new Vector3(r.normal[0], r.normal[1], r.normal[2]));
                n.y = 0f;
                if (n.sqrMagnitude < 0.01f) { missing.Append($" [{r.name}: no wall normal]"); continue; }
                n.Normalize();
                rot = Quaternion.LookRotation(n, Vector3.up);
            }
            var go = UnityEngine.Object.Instantiate(src, root.transform);
            go.name = "BW native " + r.name;
            go.transform.position = at;
            go.transform.rotation = rot;
            go.SetActive(true);
            made.Add((go.GetComponentsInChildren<Renderer>(true), at));
            if (n != Vector3.zero) Walls.Add((r.name, at, n));
            Count++;
        }
        Report = $"{Count} native objects cloned from {entries} entries ({Walls.Count} on walls, from {sources.Count} sources)" + missing;
        BreakwaterMod.Log.Msg("natives: " + Report);
    }

    /// <summary>
    /// Copies far from the camera are hidden, as the island's detail chunks are. Checked every 0.4 s.
    /// </summary>
    public static void Update()
    {
        if (made.Count == 0 || Time.unscaledTime < nextCull) return;
        nextCull = Time.unscaledTime + 0.4f;
        var cam = Camera.main;
        if (cam == null) return;
        var cp = cam.transform.position;
        foreach (var (rs, at) in made)
        {
            bool show = (at - cp).sqrMagnitude < Island.DetailDistance * Island.DetailDistance;
            foreach (var r in rs)
            {
                // enabled is written only when it changes.
                if (r != null && r.enabled != show) r.enabled = show;
            }
        }
    }

    public static void Clear()
    {
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
        made.Clear();
        Walls.Clear();
        Count = 0;
        nextCull = 0f;
        Report = "natives not loaded";
    }
}
