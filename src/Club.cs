using System.IO;
using System.Text.Json;
using UnityEngine;

namespace Breakwater;

/// <summary>The club in the Union building.</summary>
public static class Club
{
    public static string Report = "no club";

    /// <summary>The rig of coloured spots under the ceiling, turning while it is night.</summary>
    static GameObject root;
    static Transform rig;
    static readonly List<Light> spots = new List<Light>();
    static string where = "";

    static readonly Color[] Colours =
    {
        new Color(1f, 0.2f, 0.8f), new Color(0.2f, 0.9f, 1f),
        new Color(1f, 0.7f, 0.2f), new Color(0.4f, 1f, 0.3f),
    };

    /// <summary>Degrees a second the rig turns, and beats a minute its colours step on.</summary>
    public const float TurnSpeed = 60f, Bpm = 120f;

    /// <summary>
    /// Puts the club in the Union building of <c>island-buildings.json</c>: a rig of spots 3 m above
    /// the building's ground, in the middle of its footprint, under the island root.
    /// </summary>
    public static void Load(string islandDir)
    {
        Clear();
        var f = Path.Combine(islandDir, "island-buildings.json");
        if (!File.Exists(f)) { Report = "club: no island-buildings.json"; return; }
        using var doc = JsonDocument.Parse(File.ReadAllText(f));
        var all = doc.RootElement;
        // Buildings may sit under "buildings" or at the root, as Doors reads them.
        if (all.TryGetProperty("buildings", out var buildings)) all = buildings;
        if (!all.TryGetProperty("union", out var u)) { Report = "club: no union building"; return; }
        var lo = u.GetProperty("lo");
        var hi = u.GetProperty("hi");
        float ground = u.TryGetProperty("ground", out var g) ? g.GetSingle() : 0f;
        where = u.TryGetProperty("name", out var nm) ? nm.GetString() : "union";
        var centre = new Vector3((lo[0].GetSingle() + hi[0].GetSingle()) * 0.5f, ground + 3f,
            (lo[1].GetSingle() + hi[1].GetSingle()) * 0.5f);

        root = new GameObject("BW club");
        if (Island.Root != null) root.transform.SetParent(Island.Root.transform, false);
        root.transform.position = centre;
        rig = new GameObject("rig").transform;
        rig.SetParent(root.transform, false);
        for (int i = 0; i < Colours.Length; i++)
        {
            // Four spots a quarter turn apart, 1.5 m out from the middle, each tipped 35° out from
            // straight down, so the beams sweep the dance floor as the rig turns.
            var go = new GameObject("spot " + i);
            go.transform.SetParent(rig, false);
            go.transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f);
            go.transform.localPosition = go.transform.localRotation * new Vector3(0f, 0f, 1.5f);
            go.transform.localRotation *= Quaternion.Euler(55f, 0f, 0f);
            var l = go.AddComponent<Light>();
            l.type = LightType.Spot;
            l.spotAngle = 40f;
            l.range = 8f;
            l.intensity = 4f;
            l.color = Colours[i];
            l.enabled = false;
            spots.Add(l);
        }
        Report = $"club in {where} at {Util.V(centre)}: {spots.Count} spots, closed";
        BreakwaterMod.Log.Msg(Report);
    }

    /// <summary>By night the spots are on, the rig turns and the colours step round on the beat.</summary>
    public static void Update()
    {
        if (root == null || rig == null) return;
        bool night = DevKeys.IsNight();
        foreach (var l in spots)
        {
            // Enabled is written only when it changes.
            if (l != null && l.enabled != night) l.enabled = night;
        }
        if (!night)
        {
            Report = $"club in {where}: {spots.Count} spots, closed by day";
            return;
        }
        float angle = Time.time * TurnSpeed % 360f;
        rig.localRotation = Quaternion.Euler(0f, angle, 0f);
        // Each beat moves every spot on to the next colour.
        int beat = (int)(Time.time * Bpm / 60f);
        for (int i = 0; i < spots.Count; i++)
            if (spots[i] != null) spots[i].color = Colours[(i + beat) % Colours.Length];
        Report = $"club in {where}: {spots.Count} spots on, rig at {angle:F1} deg, beat {beat}";
    }

    public static void Clear()
    {
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null;
        rig = null;
        spots.Clear();
        Report = "no club";
    }
}
