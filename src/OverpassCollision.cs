using System.Text.Json;
using UnityEngine;

namespace Breakwater;

/// <summary>The overpass collision from the data folder's overpass/; resurfaced only while the island reaches
/// below z 100.</summary>
public static class OverpassCollision
{
    public static string ResurfaceReport = "overpass collision not applied";
    // The old deck's and the centre wall's colliders, each with the state the game gave it.
    static readonly List<(Collider col, bool enabled)> old = new List<(Collider col, bool enabled)>();

    /// <summary>
    /// Finds the colliders of the parts that overpass/colliders.json names (paths under the game's
    /// overpass) and keeps each one's state. The previous scene's colliders went with it.
    /// </summary>
    public static void Apply()
    {
        old.Clear();
        var root = GameObject.Find("Map/Hyland Point/Overpass");
        if (root == null) { ResurfaceReport = "overpass collision: Overpass root not found"; BreakwaterMod.Log.Warning(ResurfaceReport); return; }
        var parts = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(Path.Combine(BreakwaterMod.Dir, "overpass", "colliders.json")));
        var missing = new List<string>();
        foreach (var part in parts)
        {
            var t = root.transform.Find(part);
            if (t == null) { missing.Add(part); continue; }
            foreach (var c in t.GetComponentsInChildren<Collider>(true))
                if (c != null && !c.isTrigger) old.Add((c, c.enabled));
        }
        ResurfaceReport = $"overpass not resurfaced: {old.Count} old deck and centre wall colliders as the game has them";
        BreakwaterMod.Log.Msg($"overpass collision applied: {old.Count} colliders of {parts.Count - missing.Count}/{parts.Count} parts in overpass/colliders.json"
            + (missing.Count > 0 ? " (not found: " + string.Join(", ", missing) + ")" : ""));
    }

    /// <summary>Puts every collider back as the game had it and forgets them.</summary>
    public static void Restore()
    {
        foreach (var (c, enabled) in old)
            if (c != null) c.enabled = enabled;
        old.Clear();
        ResurfaceReport = "overpass collision not applied";
    }

    /// <summary>
    /// On: the old deck's and the centre wall's colliders are off, so the lanes meet the island's
    /// own ground. Off: each is back as the game had it.
    /// </summary>
    public static void SetResurfaced(bool on)
    {
        int n = 0;
        foreach (var (c, enabled) in old)
            if (c != null) { c.enabled = !on && enabled; n++; }
        ResurfaceReport = on
            ? $"overpass resurfaced: {n} old deck and centre wall colliders off, the lanes run on the island's ground"
            : $"overpass not resurfaced: {n} old deck and centre wall colliders as the game has them";
        BreakwaterMod.Log.Msg(ResurfaceReport);
    }
}
