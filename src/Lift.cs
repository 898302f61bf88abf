using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;

namespace Breakwater;

// The lift: a paired call point at ground level in the lobby and at the penthouse
// landing (anchors lift_call / lift_call_lower and lift_arrival in properties.json).
// Looking at a call point and pressing E swaps the player to the matching coordinates,
// facing toward the lift. The penthouse's upper floor (anchor lift_call_upper) rides
// down to the lobby as well. No animation.
public static class Lift
{
    static readonly List<Stop> stops = new List<Stop>();
    static Stop near;
    /// <summary>
    /// Starts well in the past so the 1.2 s cooldown does not swallow the first press after
    /// loading.
    /// </summary>
    static float lastRide = -10f;

    public class Stop
    {
        public string name;     // "lobby", "penthouse", "penthouse upper floor"
        public string label;    // ride action text shown at the call point
        public string to;       // name of the stop on the far side
        public Vector3 call;
        public Vector3 arrive;
        public float arriveYaw; // world yaw in degrees the player is turned to face
    }

    static bool Anchor(JsonElement unit, string name, out Vector3 p, out float yaw)
    {
        p = Vector3.zero;
        yaw = 0f;
        if (!unit.TryGetProperty("anchors", out var anchors) || anchors.ValueKind != JsonValueKind.Array) return false;
        foreach (var a in anchors.EnumerateArray())
        {
            // An anchor without "name" or "position" throws here; Load's catch turns that into the
            // report.
            if (a.GetProperty("name").GetString() != name) continue;
            var pos = a.GetProperty("position");
            // Anchor positions are stored in Blender axes and converted before use.
            p = Util.FromBlender(new Vector3(pos[0].GetSingle(), pos[1].GetSingle(), pos[2].GetSingle()));
            // yawDeg is optional and defaults to 0.
            yaw = a.TryGetProperty("yawDeg", out var y) ? y.GetSingle() : 0f;
            return true;
        }
        return false;
    }

    // Yaw 0 faces +X, and world yaw in these scenes is the rotation about Y.
    static Quaternion Facing(float yawDeg)
    {
        float r = yawDeg * Mathf.Deg2Rad;
        // Yaw 0 looks along +X and yaw 90 along +Z, so the angle turns from +X toward +Z.
        return Quaternion.LookRotation(new Vector3(Mathf.Cos(r), 0f, Mathf.Sin(r)));
    }

    public static string Report = "lift not loaded";

    public static void Load(string islandDir)
    {
        // Cleared first so a reload replaces the stops instead of adding a second set.
        stops.Clear();
        near = null;
        string path = Path.Combine(islandDir, "properties.json");
        if (!File.Exists(path)) { Report = "no properties.json"; return; }
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            var units = root.GetProperty("units");
            // Both units are required; with either missing, the lift has no stops and Update does
            // nothing.
            if (!units.TryGetProperty("signal-ground", out var ground) || !units.TryGetProperty("signal-penthouse", out var pent))
            { Report = "properties.json has no Breakwater One units"; return; }
            if (!Anchor(ground, "lift_call", out var call, out float callYaw)
                || !Anchor(ground, "lift_arrival", out var landing, out float landingYaw)
                || !Anchor(pent, "lift_call_lower", out var callLo, out float callLoYaw)
                || !Anchor(pent, "lift_arrival", out var penthouseArr, out float penthouseYaw))
            { Report = "lift markers missing in properties.json"; return; }
            stops.Add(new Stop { name = "lobby", label = "Lift to the penthouse", to = "penthouse", call = call, arrive = landing, arriveYaw = landingYaw });
            stops.Add(new Stop { name = "penthouse", label = "Lift to the lobby", to = "lobby", call = callLo, arrive = penthouseArr, arriveYaw = penthouseYaw });
            // Optional stop. No stop rides to it, so it only departs, always to the lobby.
            if (Anchor(pent, "lift_call_upper", out var callUp, out float callUpYaw))
                stops.Add(new Stop { name = "penthouse upper floor", label = "Lift to the lobby", to = "lobby", call = callUp, arrive = callUp, arriveYaw = callUpYaw + 180f });
            Report = $"lift: {stops.Count} stops (lobby at {Util.V(call)}, penthouse at {Util.V(callLo)})";
        }
        catch (Exception ex) { Report = "properties.json: " + ex.Message; BreakwaterMod.Log.Warning(Report); }
    }

    public static void Update()
    {
        near = null;
        if (stops.Count == 0) return;
        var player = Player.Local;
        if (player == null) return;
        var pos = player.transform.position;
        // Squared distances throughout: only call points within 1.7 m horizontally count, and the
        // nearest wins.
        float best = 1.7f * 1.7f;     // radius around the call point
        foreach (var s in stops)
        {
            // Height is replaced by the player's own, giving a horizontal distance. Height is
            // checked separately within 1.6 m, so call points stacked on different floors never
            // both match.
            float d = (new Vector3(s.call.x, pos.y, s.call.z) - pos).sqrMagnitude;
            if (d < best && Mathf.Abs(pos.y - s.call.y) < 1.6f) { best = d; near = s; }
        }
        // Same 1.2 s cooldown as OnGUI: the prompt stays hidden and E is ignored just after
        // arriving.
        if (near == null || Time.unscaledTime - lastRide < 1.2f) return;
        var kb = Keyboard.current;
        if (kb != null && kb.eKey.wasPressedThisFrame && Allowed(near)) Ride(near);
    }

    // The ride up to the penthouse is for residents only: once the penthouse unit
    // exists, it has to be owned before the lift goes there.
    public static bool Allowed(Stop s) => s.to != "penthouse" || Properties.Find("signal-penthouse") == null
        || Properties.IsOwned("signal-penthouse");
    public static bool AllowedFrom(string stop) { var s = Find(stop); return s != null && Allowed(s); }

    static Stop Find(string name)
    {
        foreach (var s in stops) if (s.name == name) return s;
        return null;
    }

    // Swap to the far-side stop's coordinates, facing toward the lift there.
    static bool Ride(Stop from)
    {
        var to = Find(from.to);
        if (to == null) return false;
        try
        {
            // The arrival is placed 0.05 m above the anchor.
            PlayerSingleton<PlayerMovement>.Instance.Teleport(to.arrive + Vector3.up * 0.05f, Facing(to.arriveYaw), true);
            // Set only after a successful teleport; a failed one starts no cooldown.
            lastRide = Time.unscaledTime;
            Rides++;
            BreakwaterMod.Log.Msg("lift: " + from.name + " -> " + to.name);
            return true;
        }
        catch (Exception ex) { BreakwaterMod.Log.Warning("lift: " + ex.Message); return false; }
    }

    // Rides from the named stop.
    public static bool RideFrom(string stop)
    {
        var s = Find(stop);
        return s != null && Ride(s);
    }

    public static IEnumerable<(string name, Vector3 call, Vector3 arrive, string to)> All()
    {
        foreach (var s in stops) yield return (s.name, s.call, s.arrive, s.to);
    }
    public static int Rides;

    public static string Near => near?.name ?? "";

    static GUIStyle style;

    public static void OnGUI()
    {
        if (near == null || Time.unscaledTime - lastRide < 1.2f) return;
        // Built lazily because GUI.skin is only usable inside OnGUI.
        if (style == null) { style = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter }; style.normal.textColor = Color.white; }
        // Shadowed text rather than a box, so it reads on every backdrop; a stop the
        // player may not ride says why instead of staying silent.
        string text = Allowed(near) ? "E   " + near.label : "Penthouse - residents only (buy it from Ray's Real Estate)";
        // A 600 x 36 box, centred horizontally, 63% of the way down the screen.
        var r = new Rect(Screen.width / 2f - 300f, Screen.height * 0.63f, 600f, 36f);
        var prev = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.75f);
        // The dark copy is drawn 1.5 px down-right first, so the white text lands on top of its
        // shadow.
        GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, style);
        GUI.color = prev;
        GUI.Label(r, text, style);
    }

    public static void Clear()
    {
        stops.Clear();
        near = null;
        Report = "lift not loaded";
    }
}
