using System.Collections.Generic;
using UnityEngine;

namespace Breakwater;

/// <summary>A turning wheel and the cabins riding it. The wheel turns about its axle on one clock;
/// the cabins follow the rim without turning themselves.</summary>
public static class Wheel
{
    public static string Report = "no wheel";

    static Transform spin;          // the object that turns
    /// <summary>
    /// Cabin pivots are world points in the wheel's unturned pose.
    /// </summary>
    static readonly List<(Transform t, Vector3 pivot)> cabins = new List<(Transform t, Vector3 pivot)>();
    static Vector3 centre;          // where the rotation axis crosses the wheel plane
    static Vector3 axis;            // along the axle
    static float period = 300f;     // seconds per full turn
    static float angle;             // degrees, accumulated rather than read off the clock, so it never jumps
    static bool ready;

    /// <summary>
    /// c and a need three values each; a turn time of 10 s or less becomes 300 s; null input leaves
    /// the wheel not ready.
    /// </summary>
    public static void Setup(float[] c, float[] a, float secondsPerTurn)
    {
        if (c == null || a == null) return;
        centre = new Vector3(c[0], c[1], c[2]);
        axis = new Vector3(a[0], a[1], a[2]).normalized;
        period = secondsPerTurn > 10f ? secondsPerTurn : 300f;
        ready = true;
        Report = $"wheel: axle at {Util.V(centre)}, one turn in {period:F0} s";
    }

    public static void RegisterSpin(GameObject go) { if (go != null) spin = go.transform; }

    public static void RegisterCabin(GameObject go, float[] pivot)
    {
        if (go != null && pivot != null) cabins.Add((go.transform, new Vector3(pivot[0], pivot[1], pivot[2])));
    }

    public static int Cabins => cabins.Count;
    public static float Angle => angle;

    public static void Update()
    {
        if (!ready || spin == null) return;
        // clamped so a slow frame does not spin the wheel on by its whole missed time at once
        angle = (angle + 360f / period * Mathf.Min(Time.deltaTime, 0.1f)) % 360f;
        var rot = Quaternion.AngleAxis(angle, axis);
        spin.rotation = rot;
        // With centre (0,10,0) and a half turn about z, the position is (0,20,0), so the model's
        // ground point ends up at the top.
        spin.position = centre - rot * centre;          // so the pieces turn on the axle
        foreach (var (t, pivot) in cabins)
            if (t != null) t.position = centre + rot * (pivot - centre) - pivot;
    }

    public static void Clear()
    {
        // Resets the angle so the next wheel starts unturned.
        spin = null; cabins.Clear(); ready = false; angle = 0f;
        Report = "no wheel";
    }
}
